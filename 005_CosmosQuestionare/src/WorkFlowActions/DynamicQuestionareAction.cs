/*
 * A PostRun action that looks up ResultId in the workflow's Results and sets that result's
 * Activated flag; the id round-trips as an XML attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Activates the follow-up checklist result ResultId, so the follow-up is published when the
    /// checklist is sent. Runs while the workflow finishes, for the steps that were visited.
    /// </summary>
    public class DynamicQuestionareAction : QuestionareWorkFlowAction
    {
        public DynamicQuestionareAction()
        {
            _stage = WorkFlowRuleStage.PostRun;
        }

        public Guid ResultId { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            QuestionareResult result;
            // An id that isn't among the workflow's results reports Failed and activates nothing.
            if (!inWorkFlow.Results.TryGetValue(ResultId, out result))
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            result.Activated = true;
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("ResultId");
            if (!string.IsNullOrEmpty(value))
            {
                // new Guid throws FormatException on a malformed id; a missing attribute leaves
                // ResultId unchanged.
                ResultId = new Guid(value);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // Guid.ToString gives the hyphenated form, which new Guid parses back in DoReadXml.
            writer.WriteAttributeString("ResultId", ResultId.ToString());
        }
    }
}
