using System.Globalization;
using System.Xml;
using Cosmos.Questionare.WorkFlowActions;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Runs a list of controllers in order for one stage. When an action moves the workflow the
    /// runner stops and remembers where it was, so a branch that ends can run it again to carry on
    /// with the controllers after (a runner is made for each run of a step). In the Run stage, if
    /// no controller moved the workflow, it goes to the next step (or ends the branch, or
    /// finishes) as a Next Step action would.
    /// </summary>
    public class QuestionareWorkFlowRuleRunner
    {
        private readonly QuestionareWorkFlowControllerList _controllers;
        private int _nextControllerIndex;

        public QuestionareWorkFlowRuleRunner(QuestionareWorkFlowControllerList inControllers)
        {
            _controllers = inControllers;
        }

        public QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            while (_controllers != null && _nextControllerIndex < _controllers.Count)
            {
                QuestionareWorkFlowController controller = _controllers[_nextControllerIndex];
                ++_nextControllerIndex;
                foreach (QuestionareWorkFlowActionResult actionResult in controller.Run(inWorkFlow, inStage))
                {
                    if (actionResult.MovedWorkFlow)
                    {
                        return new QuestionareWorkFlowRuleResult(true) { Data = actionResult };
                    }
                }
            }

            QuestionareWorkFlowActionResult result = new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
            if (inStage == WorkFlowRuleStage.Run)
            {
                result = new NextStepAction().DoRun(inWorkFlow, inStage, null);
            }
            return new QuestionareWorkFlowRuleResult(true) { Data = result };
        }

        /// <summary>
        /// Reads the position from the (empty) Runner element and leaves the reader on it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            string value = reader.GetAttribute("NextController");
            if (!string.IsNullOrEmpty(value))
            {
                _nextControllerIndex = int.Parse(value, CultureInfo.InvariantCulture);
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("NextController", _nextControllerIndex.ToString(CultureInfo.InvariantCulture));
        }
    }
}
