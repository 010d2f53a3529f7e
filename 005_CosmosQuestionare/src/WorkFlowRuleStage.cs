using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Powers of two so a rule can run in several stages, for example PreRun | PostRun gives 5.
    /// </summary>
    [Flags]
    //determines when a rule will run
    public enum WorkFlowRuleStage
    {
        None = 0,
        /// <summary>
        /// the rule will run just before the step becomes the current step in the workflow
        /// this is where you would want to change things like questions, etc
        /// these changes will be reflect by the time the step gets looked at through the workflow
        /// </summary>
        PreRun = 1,
        /// <summary>
        /// the rule will run after the step becomes the current step in the workflow
        /// </summary>
        Run = 2,
        /// <summary>
        /// the rule will be run once the step has been looked at via the workflow
        /// by this time, the variables set by the user will have been set
        /// </summary>
        PostRun = 4,
        /// <summary>
        /// answers committed while the workflow finishes
        /// </summary>
        RunOnFinish = 8
    }
}
