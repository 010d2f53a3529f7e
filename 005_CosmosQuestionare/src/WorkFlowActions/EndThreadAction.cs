using System.Collections.Generic;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Ends the branch of steps the workflow is in and carries on in the step that opened it.
    /// </summary>
    public class EndThreadAction : QuestionareWorkFlowAction
    {
        public EndThreadAction()
        {
            _stage = WorkFlowRuleStage.Run;
        }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            inWorkFlow.EndCurrentWorkFlow();
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.WorkFlowThreadEnded };
        }
    }
}
