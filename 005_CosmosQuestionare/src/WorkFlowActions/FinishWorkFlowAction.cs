/*
 * Asks the workflow to finish during the Run stage and reports whether it really ended.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Finishes the workflow.
    /// </summary>
    public class FinishWorkFlowAction : QuestionareWorkFlowAction
    {
        public FinishWorkFlowAction()
        {
            _stage = WorkFlowRuleStage.Run;
        }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            // IsFinished is checked after Finish, so a workflow that stays open reports Failed
            // rather than WorkFlowEnded.
            inWorkFlow.Finish();
            return new QuestionareWorkFlowActionResult
            {
                ActionTaken = inWorkFlow.IsFinished ? QuestionareWorkFlowActionTaken.WorkFlowEnded : QuestionareWorkFlowActionTaken.Failed
            };
        }
    }
}
