using System.Collections.Generic;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Moves to the next step of the current list. On the last step it ends the open branch, or
    /// finishes the workflow when no branch is open. The rule runner does this by default.
    /// </summary>
    public class NextStepAction : QuestionareWorkFlowAction
    {
        public NextStepAction()
        {
            _stage = WorkFlowRuleStage.Run;
        }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            if (!inWorkFlow.HasCurrentStep)
            {
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }
            int index = inWorkFlow.CurrentStep.Index;
            if (index >= 0 && index < inWorkFlow.Steps.Count - 1)
            {
                inWorkFlow.CurrentStep = inWorkFlow.Steps[index + 1];
                return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.WorkFlowForwards };
            }
            QuestionareWorkFlow workFlow = inWorkFlow as QuestionareWorkFlow;
            if (workFlow != null && workFlow.IsAtEndOfWorkFlow)
            {
                return new FinishWorkFlowAction().DoRun(inWorkFlow, inStage, inRuleResults);
            }
            return new EndThreadAction().DoRun(inWorkFlow, inStage, inRuleResults);
        }
    }
}
