/*
 * Base class for workflow actions. Each action gets a fresh id, also used as its name, and
 * priority 100. Run is the entry point: it records flagged questions at PostRun and filters by
 * stage before delegating to the subclass's DoRun. The stage flags in _stage are not set here.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Cosmos.Questionare.Interfaces;
using Cosmos.Questionare.QuestionareResults;

namespace Cosmos.Questionare
{
    public abstract class QuestionareWorkFlowAction : IndexDictionaryItemBase, IQuestionareWorkFlowAction
    {
        protected WorkFlowRuleStage _stage;
        protected int _priority;


        /// <summary>
        /// Constructor
        /// </summary>
        public QuestionareWorkFlowAction() :base()
        {
            Id = Guid.NewGuid();
            Name = Id.ToString();
            _priority = 100;
        }



        /// <summary>
        /// At PostRun, before stage filtering, every action adds the current step's questions that
        /// are flagged for additional comments to the questionnaire's AdditionalCommentsResult,
        /// whatever the action's own stages.
        /// </summary>
        public virtual QuestionareWorkFlowActionResult Run(IQuestionareWorkFlow inWorkFlow, 
            WorkFlowRuleStage inStage, 
            System.Collections.Generic.List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            if (inStage == WorkFlowRuleStage.PostRun)
            {
                AdditionalCommentsResult addCommentResults = AdditionalCommentsResult.FindAdditionalCommentsResults(inWorkFlow.CurrentStep.Questionare);
                foreach (IQuestionareQuestion question in inWorkFlow.CurrentStep.Questions.Values)
                {
                    if (question.FlaggedForAdditionalComments)
                    {
                        addCommentResults.AddActivatedQuestion(question);
                    }
                }
            }

            // The action proceeds only when every bit of inStage is in _stage. For example, with
            // _stage = Run | PostRun a Run call proceeds, while any other stage returns a result
            // with ActionTaken None.
            if ((inStage & _stage) != inStage) //we don't have to run
            {
                return new QuestionareWorkFlowActionResult{ActionTaken = QuestionareWorkFlowActionTaken.None};
            }
            return DoRun(inWorkFlow, inStage, inRuleResults);
        }


        public abstract QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, 
            WorkFlowRuleStage inStage, 
            System.Collections.Generic.List<QuestionareWorkFlowRuleResult> inRuleResults);

        #region Serialization

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);
            SerializationContext context = SerializationContext.GetContext(reader);
            if (context != null)
            {
                // Takes the questionnaire from the serialization context when one is available.
                Questionare = context.Questionare;
            }
        }

        #endregion

        public IQuestionare Questionare { get; set; }

        public WorkFlowRuleStage Stages
        {
            get
            {
                return _stage;
            }
        }

        public int Priority
        {
            get
            {
                return _priority;
            }
        }
    }
}
