using System.Collections.Generic;

namespace Cosmos.Questionare
{
   /// <summary>
    /// Handles the various methods to setup and manipulate the resolution of questionares.
    /// </summary>

    public interface IQuestionareWorkFlowAction
    {


        /// <summary>
        /// Sets the order in which actions run under one controller.
        /// </summary>
        int Priority { get; }
        QuestionareWorkFlowActionResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage,
            List<QuestionareWorkFlowRuleResult> inRuleResults);

        /// <summary>
        /// A flag set; the action is run only for the stages it includes.
        /// </summary>
        WorkFlowRuleStage Stages { get; }
    }
}
