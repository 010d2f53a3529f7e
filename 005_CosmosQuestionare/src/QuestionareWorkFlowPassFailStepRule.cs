/*
 * Judges a workflow condition on whether questions passed, either the one attached question or all
 * questions of the current step. It puts the deciding question into the result's Data, which the
 * controller hands to its actions with the matching results.
 */
using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Rule on pass/fail status: with an attached question it passes when that question passed;
    /// without one it passes when no question of the current step failed.
    /// </summary>
    public class QuestionareWorkFlowPassFailStepRule : ConditionalQuestionareWorkFlowRuleAttachedToQuestionBase
    {
        public override QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage)
        {
            if (!inWorkFlow.HasCurrentStep)
            {
                // With no current step, or when the attached question is not in the step, the rule
                // passes with a message instead of failing.
                return new QuestionareWorkFlowRuleResult(true, "No current step");
            }
            if (_attachedToQuestion == Guid.Empty)
            {
                // The first failed question, in Values order, decides the result; a step with no
                // failed question passes.
                foreach (QuestionareQuestion aQuestion in inWorkFlow.CurrentStep.Questions.Values)
                {
                    if (aQuestion.AnswerStatus == QuestionareQuestionAnswerStatus.Failed)
                    {
                        return new QuestionareWorkFlowRuleResult(false) { Data = new QuestionareWorkFlowConditionalStepRuleResultData { Question = aQuestion } };
                    }
                }
                return new QuestionareWorkFlowRuleResult(true);
            }
            QuestionareQuestion question;
            if (!inWorkFlow.CurrentStep.Questions.TryGetValue(_attachedToQuestion, out question))
            {
                return new QuestionareWorkFlowRuleResult(true, "Question could not be found");
            }
            // Any status other than Passed fails the rule.
            bool passed = question.AnswerStatus == QuestionareQuestionAnswerStatus.Passed;
            return new QuestionareWorkFlowRuleResult(passed) { Data = new QuestionareWorkFlowConditionalStepRuleResultData { Question = question } };
        }
    }
}
