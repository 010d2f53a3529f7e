/*
 * Declares a free-text question with string answers, PasswordProtected, IsMultiline and
 * TrimFromEnd settings, and separate pass/fail and scoring validator lists.
 */
namespace Cosmos.Questionare
{
    public interface IFreeTextQuestionareQuestion
        : IQuestionareQuestion
    {
        string Answer { get; set; }
        string ProposedAnswer { get; set; }
        bool PasswordProtected { get; set; }
        bool IsMultiline { get; set; }
        string TrimFromEnd { get; set; }
        /// <summary>
        /// Both validator lists are get-only, so callers fill the existing list and cannot assign a
        /// new one.
        /// </summary>
        ValidatorList PassFailValidators { get; }
        ValidatorList ScoringValidators { get; }
    }
}
