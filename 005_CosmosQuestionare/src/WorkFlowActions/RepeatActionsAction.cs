/*
 * Holds a nested list of actions and, on each call, runs all of them in list order RepeatCount
 * times, in whatever stage it was called. The nested results are discarded, and the container
 * returns None. The nested list is stored inside an Actions child element, which DoReadXml reads
 * after the RepeatCount attribute.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Runs its own actions RepeatCount times.
    /// </summary>
    public class RepeatActionsAction : QuestionareWorkFlowAction
    {
        private QuestionareWorkFlowActionList _actions;

        public RepeatActionsAction()
        {
            // All three stages are set so the container is called in each one and passes that
            // stage on to its children.
            _stage = WorkFlowRuleStage.PreRun | WorkFlowRuleStage.Run | WorkFlowRuleStage.PostRun;
            _actions = new QuestionareWorkFlowActionList();
        }

        public int RepeatCount { get; set; }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // A RepeatCount of zero or less runs nothing; a count of 3 with actions A and B runs
            // A, B, A, B, A, B.
            for (int i = 0; i < RepeatCount; i++)
            {
                RunActions(inWorkFlow, inStage, inRuleResults);
            }
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        /// <summary>
        /// Each child is started through Run with the same stage and rule results; its own result
        /// is never looked at, so a failing child does not stop the loop.
        /// </summary>
        protected void RunActions(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            foreach (QuestionareWorkFlowAction action in _actions.Values)
            {
                action.Run(inWorkFlow, inStage, inRuleResults);
            }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // Attributes are read first, while the reader is still on this element;
            // ReadStartElement below moves it into the children.
            string value = reader.GetAttribute("RepeatCount");
            if (!string.IsNullOrEmpty(value))
            {
                RepeatCount = int.Parse(value, CultureInfo.InvariantCulture);
            }
            // An empty element has no children, and reading on would run past its end into the
            // nodes that follow.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Children other than Actions are skipped.
                if (reader.Name == "Actions")
                    _actions.ReadXml(reader);
                else
                    reader.Skip();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("RepeatCount", RepeatCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("Actions");
            _actions.WriteXml(writer);
            writer.WriteEndElement();
        }
    }
}
