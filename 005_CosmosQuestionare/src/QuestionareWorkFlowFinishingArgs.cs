using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// The workflow about to finish; the handler sets Cancel to stop the finish.
    /// </summary>
    public class QuestionareWorkFlowFinishingArgs : EventArgs
    {
        public IQuestionareWorkFlow WorkFlow { get; set; }
        public bool Cancel { get; set; }
    }
}
