/*
 * During PostRun, hands the configured checklist ids to the first PublishChecklistsResult among
 * the workflow's results; the ids round-trip as one comma-separated attribute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Cosmos.Questionare.QuestionareResults;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Adds the checklist templates ChecklistIds to the questionnaire's publish checklists result,
    /// which activates it. Runs while the workflow finishes.
    /// </summary>
    public class PublishChecklistsAction : QuestionareWorkFlowAction
    {
        public PublishChecklistsAction()
        {
            _stage = WorkFlowRuleStage.PostRun;
            ChecklistIds = new List<int>();
        }

        public List<int> ChecklistIds { get; private set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // Only the first matching result receives the ids; if there is none, the action
            // reports Failed.
            PublishChecklistsResult result = inWorkFlow.Results.Values.OfType<PublishChecklistsResult>().FirstOrDefault();
            if (result == null)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            result.AddChecklistIds(ChecklistIds);
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("ChecklistIds");
            if (!string.IsNullOrEmpty(value))
            {
                // The attribute "3,7,12" becomes [3, 7, 12] and replaces the list; any entry
                // int.Parse can't read, including an empty one left by a trailing comma, throws.
                ChecklistIds = value.Split(',').Select(int.Parse).ToList();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // An empty list writes an empty attribute, which DoReadXml skips, so the constructor's
            // empty list stays.
            writer.WriteAttributeString("ChecklistIds", string.Join(",", ChecklistIds));
        }
    }
}
