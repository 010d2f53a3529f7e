using System;

namespace Cosmos.Questionare
{
    /// <summary>
    /// the reason why we do not use "TRUE" and "FALSE" for the question answerstatus is because in the future
    /// vwe might need to add additional status. 
    /// examples: pending, please answer me
    /// </summary>
    public enum QuestionareQuestionAnswerStatus
    {
        None,
        Passed,
        Failed,
        ShortCutDone,
        NotAnswered = None,
        Unanswered = None
    }

    /// <summary>
    /// Flags, so both can be cleared at once with ProposedAnswer | Answer, giving 3.
    /// </summary>
    [Flags]
    public enum QuestionareQuestionAnswerType
    {
        /// <summary>
        /// Values must stay powers of two so they can be combined.
        /// </summary>
        ProposedAnswer = 1,
        Answer = 2
    }
}
