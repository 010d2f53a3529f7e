/*
 * During PostRun, finds the questionnaire's include-follow-up result and adds ChecklistId to its
 * activated ids; ChecklistId round-trips as an invariant-culture integer attribute.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Cosmos.Questionare.QuestionareResults;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Adds the checklist template ChecklistId to the questionnaire's included follow-up result,
    /// which activates it. Runs while the workflow finishes.
    /// </summary>
    public class IncludeFollowupQuestionareAction : QuestionareWorkFlowAction
    {
        public IncludeFollowupQuestionareAction()
        {
            _stage = WorkFlowRuleStage.PostRun;
        }

        public int ChecklistId { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // The questionnaire is reached through the workflow's current step; if it has no such
            // result, the action reports Failed and changes nothing.
            IncludeFollowupQuestionareResult result = IncludeFollowupQuestionareResult.FindIncludeFollowupQuestionareResults(inWorkFlow.CurrentStep.Questionare);
            if (result == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            // Running the action again passes the same id to AddActivatedChecklistId once more;
            // that method decides how repeats are kept.
            result.AddActivatedChecklistId(ChecklistId);
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("ChecklistId");
            if (!string.IsNullOrEmpty(value))
            {
                // The invariant culture on both sides keeps the number independent of the
                // machine's culture; a non-numeric value makes int.Parse throw.
                ChecklistId = int.Parse(value, CultureInfo.InvariantCulture);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("ChecklistId", ChecklistId.ToString(CultureInfo.InvariantCulture));
        }
    }
}
