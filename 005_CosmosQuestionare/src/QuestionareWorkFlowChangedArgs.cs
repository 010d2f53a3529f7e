using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// The step left, the step now current and the kind of move; a Before handler sets Cancel to
    /// stop the move.
    /// </summary>
    public class QuestionareWorkFlowChangedArgs : EventArgs
    {
        public QuestionareWorkFlowChangedArgs(QuestionareStep inPreviousStep, QuestionareStep inCurrentStep, WorkFlowChangedType inChangeType)
        {
            PreviousStep = inPreviousStep;
            CurrentStep = inCurrentStep;
            ChangeType = inChangeType;
        }

        public QuestionareStep PreviousStep { get; private set; }
        public QuestionareStep CurrentStep { get; private set; }
        public WorkFlowChangedType ChangeType { get; private set; }
        public bool Cancel { get; set; }
    }
}
