/*
 * Declares a question with several answers, keeping options, proposed answers and answers as three
 * get-only lists.
 */
namespace Cosmos.Questionare
{
    public interface IMultiAnswerQuestionareQuestion
        : IQuestionareQuestion
    {
        MultiAnswerQuestionareAnswerList Options { get; }
        MultiAnswerQuestionareAnswerList ProposedAnswers { get; }
        MultiAnswerQuestionareAnswerList Answers { get; }
    }
}
