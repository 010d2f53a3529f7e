/*
 * Declares a controller that holds rules and two action lists, one for passing rules and one for
 * failing rules. UseAnd selects how the rule results combine, and Run returns the action results
 * for one stage.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public interface IQuestionareWorkFlowController
    {
        int Index { get; }
        bool UseAnd { get; set; }
        List<QuestionareWorkFlowActionResult> Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage);
        QuestionareWorkFlowRuleList Rules { get; }
        QuestionareWorkFlowActionList ActionsWhenRulesPass { get; }
        QuestionareWorkFlowActionList ActionsWhenRulesFail { get; }
    }
}
