namespace Cosmos.Questionare
{
    /// <summary>
    /// What an action did to the workflow.
    /// </summary>
    public class QuestionareWorkFlowActionResult
    {
        public QuestionareWorkFlowActionTaken ActionTaken { get; set; }

        /// <summary>
        /// True when the action moved the workflow, so later actions and controllers wait.
        /// </summary>
        public bool MovedWorkFlow
        {
            get { return ActionTaken != QuestionareWorkFlowActionTaken.None && ActionTaken != QuestionareWorkFlowActionTaken.Failed; }
        }
    }
}
