/*
 * Runs the inherited nested actions once per item of a list variable, and does not use
 * RepeatCount. The list is resolved by name in the action's own questionnaire or, when that is
 * null, in the current step's questionnaire. Before each pass, the item is written as text into
 * ItemVariableName, so the nested actions can read it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Runs its own actions once for each item of the list variable VariableName, putting the
    /// item into the variable ItemVariableName first when that is given.
    /// </summary>
    public class RepeatListVariableAction : RepeatActionsAction
    {
        public string VariableName { get; set; }

        public string ItemVariableName { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            IQuestionare questionare = Questionare ?? inWorkFlow.CurrentStep.Questionare;
            // A name that resolves to nothing, or to a variable that isn't a list, reports Failed
            // and runs nothing.
            IListVariable list = questionare.VariableManager.ResolveVariableName(VariableName) as IListVariable;
            if (list == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            list.Enumerate(delegate (object inItem)
            {
                // For items a, b, c the item variable is set to "a" and the actions run, then "b",
                // then "c"; the cast needs the concrete VariableManager and throws
                // InvalidCastException for any other implementation.
                if (!string.IsNullOrEmpty(ItemVariableName))
                {
                    ((VariableManager)questionare.VariableManager).SetVariable(ItemVariableName, Convert.ToString(inItem), DateTime.UtcNow);
                }
                RunActions(inWorkFlow, inStage, inRuleResults);
            });
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            // These attributes are read before base.DoReadXml, which moves the reader into the
            // child elements, after which they can no longer be fetched.
            VariableName = reader.GetAttribute("VariableName");
            ItemVariableName = reader.GetAttribute("ItemVariableName");
            base.DoReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("VariableName", VariableName);
            if (!string.IsNullOrEmpty(ItemVariableName))
            {
                writer.WriteAttributeString("ItemVariableName", ItemVariableName);
            }
        }
    }
}
