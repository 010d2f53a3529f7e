/*
 * Sets one questionnaire variable in the PreRun and Run stages, from Value after its variable
 * references have been replaced.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Sets the variable VariableName to Value, after replacing the variables in Value.
    /// </summary>
    public class SetVariableAction : QuestionareWorkFlowAction
    {
        public SetVariableAction()
        {
            _stage = WorkFlowRuleStage.PreRun | WorkFlowRuleStage.Run;
        }

        public string VariableName { get; set; }

        public string Value { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // The action's own questionnaire is preferred; the current step's is used only when it
            // is null.
            IQuestionare questionare = Questionare ?? inWorkFlow.CurrentStep.Questionare;
            VariableManager variables = (VariableManager)questionare.VariableManager;
            // Replacement happens on every run, so references in Value take their current values;
            // a null Value is treated as empty, and the time stamp is UTC.
            variables.SetVariable(VariableName, variables.ParseAndReplaceVariables(Value ?? string.Empty, false), DateTime.UtcNow);
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            VariableName = reader.GetAttribute("VariableName");
            Value = reader.GetAttribute("Value");
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("VariableName", VariableName);
            writer.WriteAttributeString("Value", Value);
        }
    }
}
