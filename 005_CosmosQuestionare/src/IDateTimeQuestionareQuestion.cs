/*
 * Declares a date/time question with nullable answer and proposed answer, plus UseDate and UseTime
 * flags.
 */
using System;

namespace Cosmos.Questionare
{
    public interface IDateTimeQuestionareQuestion
        : IQuestionareQuestion
    {
        bool UseTime { get; set; }
        bool UseDate { get; set; }

        DateTime? Answer { get; set; }
        DateTime? ProposedAnswer { get; set; }
    }
}
