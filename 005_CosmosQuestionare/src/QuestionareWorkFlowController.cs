/*
 * Evaluates one workflow decision. It runs the rules that apply to the current stage, decides pass
 * or fail, then runs the matching action list in priority order until an action moves the
 * workflow, and returns each action's result. It keeps a back-reference to its owning list for
 * Index and passes the step to its action lists on Initialise. Its rules and both action lists are
 * read and written as child elements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Checks its rules (all of them with UseAnd, any one without) and runs the actions for the
    /// outcome in priority order, stopping after an action that moves the workflow.
    /// </summary>
    public class QuestionareWorkFlowController : IndexDictionaryItemBase, IQuestionareWorkFlowController, IQuestionareStepDependant
    {
        private QuestionareWorkFlowRuleList _rules;
        private QuestionareWorkFlowActionList _actionsWhenRulesPass;
        private QuestionareWorkFlowActionList _actionsWhenRulesFail;

        public QuestionareWorkFlowController()
        {
            Name = Id.ToString();
            UseAnd = true;
            _rules = new QuestionareWorkFlowRuleList();
            _actionsWhenRulesPass = new QuestionareWorkFlowActionList();
            _actionsWhenRulesFail = new QuestionareWorkFlowActionList();
        }

        internal QuestionareWorkFlowControllerList List { get; set; }

        public int Index
        {
            // Returns -1 when the controller belongs to no list or the list cannot find it.
            get { return List == null ? -1 : List.IndexForItem(this) ?? -1; }
        }

        public bool UseAnd { get; set; }

        public QuestionareWorkFlowRuleList Rules
        {
            get { return _rules; }
        }

        public QuestionareWorkFlowActionList ActionsWhenRulesPass
        {
            get { return _actionsWhenRulesPass; }
        }

        public QuestionareWorkFlowActionList ActionsWhenRulesFail
        {
            get { return _actionsWhenRulesFail; }
        }

        public List<QuestionareWorkFlowActionResult> Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            List<QuestionareWorkFlowRuleResult> ruleResults = new List<QuestionareWorkFlowRuleResult>();
            foreach (QuestionareWorkFlowRule rule in _rules.Values)
            {
                // A rule runs only when its Stages include every flag of inStage; other rules
                // neither pass nor fail.
                if ((rule.Stages & inStage) == inStage)
                {
                    ruleResults.Add(rule.Run(inWorkFlow, inStage));
                }
            }
            // A controller with no rule for this stage takes its pass actions.
            bool passed = ruleResults.Count == 0 || (UseAnd ? ruleResults.All(r => r.Passed) : ruleResults.Any(r => r.Passed));

            // Each action sees the rule results that agree with the outcome, for example the
            // questions whose condition held.
            List<QuestionareWorkFlowRuleResult> matching = ruleResults.Where(r => r.Passed == passed).ToList();
            List<QuestionareWorkFlowActionResult> actionResults = new List<QuestionareWorkFlowActionResult>();
            QuestionareWorkFlowActionList actions = passed ? _actionsWhenRulesPass : _actionsWhenRulesFail;
            // OrderBy keeps list order for equal priorities, and ToList takes a snapshot, so the
            // actions run over a fixed sequence.
            foreach (QuestionareWorkFlowAction action in actions.Values.OrderBy(a => a.Priority).ToList())
            {
                QuestionareWorkFlowActionResult result = action.Run(inWorkFlow, inStage, matching);
                actionResults.Add(result);
                // Actions after one that moved the workflow do not run. The returned list holds
                // only the results up to and including that action.
                if (result.MovedWorkFlow)
                {
                    break;
                }
            }
            return actionResults;
        }

        /// <summary>
        /// Only the action lists take the step; rules receive the workflow when Run is called.
        /// </summary>
        public void Initialise(IQuestionareStep inStep)
        {
            _actionsWhenRulesPass.Initialise(inStep);
            _actionsWhenRulesFail.Initialise(inStep);
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("UseAnd");
            if (!string.IsNullOrEmpty(value))
            {
                UseAnd = bool.Parse(value);
            }
            // An empty element has no children, and returning here keeps the loop from running
            // into the nodes after it.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.ReadStartElement();
            // Each child list's ReadXml must leave the reader past its own element, because this
            // loop stops only on the controller's end tag. That end tag is left for the caller,
            // and unknown children are skipped.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                switch (reader.Name)
                {
                    case "Rules":
                        _rules.ReadXml(reader);
                        break;
                    case "ActionsWhenRulesPass":
                        _actionsWhenRulesPass.ReadXml(reader);
                        break;
                    case "ActionsWhenRulesFail":
                        _actionsWhenRulesFail.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("UseAnd", UseAnd.ToString());
            // All three child elements are written even when they are empty, so reading always
            // finds the same structure.
            writer.WriteStartElement("Rules");
            _rules.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("ActionsWhenRulesPass");
            _actionsWhenRulesPass.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("ActionsWhenRulesFail");
            _actionsWhenRulesFail.WriteXml(writer);
            writer.WriteEndElement();
        }
    }
}
