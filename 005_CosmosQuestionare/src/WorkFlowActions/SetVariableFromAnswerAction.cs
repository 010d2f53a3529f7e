/*
 * Copies the value of a question's "Answer" variable into the variable VariableName of the
 * questionnaire's variable manager. DoRun uses its own Questionare, or else the current step's
 * questionnaire, and finds the question by QuestionId. It reports Failed when the question or its
 * answer is missing. DoReadXml and WriteXml carry both settings as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Sets the variable VariableName to the answer of the question QuestionId (its proposed
    /// answer while the answer is not yet committed).
    /// </summary>
    public class SetVariableFromAnswerAction : QuestionareWorkFlowAction
    {
        public SetVariableFromAnswerAction()
        {
            _stage = WorkFlowRuleStage.Run | WorkFlowRuleStage.PostRun;
        }

        public string VariableName { get; set; }

        public Guid QuestionId { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            IQuestionare questionare = Questionare ?? inWorkFlow.CurrentStep.Questionare;
            // The as-cast gives null when the id matches an item that is not a
            // QuestionareQuestion, so that case also ends in Failed, the same as an unknown id.
            QuestionareQuestion question = questionare.FindQuestion(QuestionId) as QuestionareQuestion;
            IVariable answer = question == null ? null : question.ResolveVariableName("Answer");
            if (answer == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            ((VariableManager)questionare.VariableManager).SetVariable(VariableName, answer.Value, DateTime.UtcNow);
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            VariableName = reader.GetAttribute("VariableName");
            string value = reader.GetAttribute("QuestionId");
            // A missing or empty QuestionId attribute leaves the current QuestionId as it is,
            // which is Guid.Empty on a new instance. A malformed value makes the Guid constructor
            // throw FormatException.
            if (!string.IsNullOrEmpty(value))
            {
                QuestionId = new Guid(value);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("VariableName", VariableName);
            writer.WriteAttributeString("QuestionId", QuestionId.ToString());
        }
    }
}
