/*
 * Declares a question whose Answer and ProposedAnswer each hold a single option object, not a
 * list. Separate settable lists hold correct and incorrect options, and Options is get-only.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public interface IMultiChoiceQuestionareQuestion
        : IQuestionareQuestion
    {
        MultiChoiceQuestionareOptionList Options { get; }
        IMultiChoiceQuestionareOption Answer { get; set; }
        IMultiChoiceQuestionareOption ProposedAnswer { get; set; }
        IList<IMultiChoiceQuestionareOption> CorrectAnswers { get; set; }
        IList<IMultiChoiceQuestionareOption> IncorrectAnswers { get; set; }
    }
}
