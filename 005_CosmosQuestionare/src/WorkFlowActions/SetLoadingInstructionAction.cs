/*
 * A PreRun action that records on its questionnaire that item ItemId is to be skipped, or to
 * contribute only its children, during loading. Instruction defaults to DoNotLoad. ItemId and
 * Instruction round-trip as XML attributes, the instruction as its integer value.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// A loading controller's action: tells the questionnaire being read not to load the step or
    /// question ItemId, or to load only its children.
    /// </summary>
    public class SetLoadingInstructionAction : QuestionareWorkFlowAction
    {
        public SetLoadingInstructionAction()
        {
            _stage = WorkFlowRuleStage.PreRun;
            Instruction = QuestionareItemLoadingInstruction.DoNotLoad;
        }

        public Guid ItemId { get; set; }

        public QuestionareItemLoadingInstruction Instruction { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // Only the action's own Questionare is used, with no fallback to the workflow's
            // current step, and it must be the concrete Questionare; otherwise Failed is returned.
            Questionare questionare = Questionare as Questionare;
            if (questionare == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            // Any other instruction value adds nothing to either list and still returns None.
            if (Instruction == QuestionareItemLoadingInstruction.DoNotLoad)
            {
                questionare.AddDoNotLoadItem(ItemId);
            }
            else if (Instruction == QuestionareItemLoadingInstruction.LoadChildrenOnly)
            {
                questionare.AddLoadChildrenOnlyItem(ItemId);
            }
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("ItemId");
            if (!string.IsNullOrEmpty(value))
                ItemId = new Guid(value);
            value = reader.GetAttribute("Instruction");
            if (!string.IsNullOrEmpty(value))
                Instruction = (QuestionareItemLoadingInstruction)int.Parse(value);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("ItemId", ItemId.ToString());
            writer.WriteAttributeString("Instruction", ((int)Instruction).ToString());
        }
    }
}
