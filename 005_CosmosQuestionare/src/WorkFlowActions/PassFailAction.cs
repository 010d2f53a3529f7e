/*
 * Copies each rule outcome onto the question that rule examined, in both the Run and PostRun
 * stages, and never moves the workflow.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Marks each question the rules looked at as passed when its rule passed and failed when it
    /// did not.
    /// </summary>
    public class PassFailAction : QuestionareWorkFlowAction
    {
        public PassFailAction()
        {
            _stage = WorkFlowRuleStage.Run | WorkFlowRuleStage.PostRun;
        }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            foreach (QuestionareWorkFlowRuleResult ruleResult in inRuleResults)
            {
                // Rule results without conditional-step data, or whose question isn't a
                // QuestionareQuestion, are skipped.
                QuestionareWorkFlowConditionalStepRuleResultData data = ruleResult.Data as QuestionareWorkFlowConditionalStepRuleResultData;
                QuestionareQuestion question = data == null ? null : data.Question as QuestionareQuestion;
                if (question != null)
                {
                    // Later results overwrite earlier ones: a question that appears first as
                    // passed and then as failed ends up Failed.
                    question.AnswerStatus = ruleResult.Passed ? QuestionareQuestionAnswerStatus.Passed : QuestionareQuestionAnswerStatus.Failed;
                }
            }
            return new QuestionareWorkFlowActionResult { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }
    }
}
