/*
 * Collects the questions activated by conditional-step rules into the questionnaire's additional
 * comments result after the workflow has run.
 */
using System.Collections.Generic;
using Cosmos.Questionare.QuestionareResults;

namespace Cosmos.Questionare.WorkFlowActions
{
    public class AdditionalCommentsAction : QuestionareWorkFlowAction
    {
        /// <summary>
        /// Sets the action's stage to PostRun; DoRun itself also does nothing at other stages.
        /// </summary>
        public AdditionalCommentsAction()
        {
            //constructor
            _stage = WorkFlowRuleStage.PostRun;
        }

        public override QuestionareWorkFlowActionResult DoRun(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage, List<QuestionareWorkFlowRuleResult> inRuleResults)
        {
            //this makes this action a poststep
            if (inStage != WorkFlowRuleStage.PostRun)
                return new QuestionareWorkFlowActionResult() { ActionTaken = QuestionareWorkFlowActionTaken.None };

            AdditionalCommentsResult theAddCommentsResult = null;
            // Only the first AdditionalCommentsResult is used; without one the action logs a
            // warning and reports Failed.
            foreach(var result in inWorkFlow.Results.Values)
            {
                if(result is AdditionalCommentsResult)
                {
                    theAddCommentsResult = (AdditionalCommentsResult)result;
                    break;
                }
            }
            if(theAddCommentsResult == null)
            {
                Log.Warn("Could not find the additional comments result in the questionnaire");
                return new QuestionareWorkFlowActionResult() { ActionTaken = QuestionareWorkFlowActionTaken.Failed };
            }



            //raise questions for all activated steps
            foreach (QuestionareWorkFlowRuleResult aRuleResult in inRuleResults)
            {
                // Rule results carrying other kinds of data are skipped.
                if (aRuleResult.Data is QuestionareWorkFlowConditionalStepRuleResultData)
                {
                    theAddCommentsResult.AddActivatedQuestion(((QuestionareWorkFlowConditionalStepRuleResultData)aRuleResult.Data).Question);
                }

            }
            

            // Reports None even when questions were added.
            return new QuestionareWorkFlowActionResult() { ActionTaken = QuestionareWorkFlowActionTaken.None };
        }

        protected static readonly SimpleLog Log = new SimpleLog();
    }
}
