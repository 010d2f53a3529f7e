/*
 * In the PreRun and Run stages, reads a variable's value and offers it to one question as a
 * proposed answer. The question and the variable are both looked up in the action's own
 * questionnaire or, if that is null, in the current step's questionnaire.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Proposes the value of the variable VariableName as the answer of the question QuestionId.
    /// </summary>
    public class SetAnswerFromVariableAction : QuestionareWorkFlowAction
    {
        public SetAnswerFromVariableAction()
        {
            _stage = WorkFlowRuleStage.PreRun | WorkFlowRuleStage.Run;
        }

        public string VariableName { get; set; }

        public Guid QuestionId { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            IQuestionare questionare = Questionare ?? inWorkFlow.CurrentStep.Questionare;
            QuestionareQuestion question = questionare.FindQuestion(QuestionId) as QuestionareQuestion;
            IVariable variable = questionare.VariableManager.ResolveVariableName(VariableName);
            // If either lookup fails, nothing is proposed and Failed is returned, so a missing
            // variable leaves the question untouched.
            if (question == null || variable == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            // The value is passed as text; SetProposedAnswerFromString turns it into the
            // question's answer.
            question.SetProposedAnswerFromString(variable.Value);
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            VariableName = reader.GetAttribute("VariableName");
            string value = reader.GetAttribute("QuestionId");
            if (!string.IsNullOrEmpty(value))
            {
                // A malformed id makes new Guid throw; a missing one leaves QuestionId unchanged.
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
