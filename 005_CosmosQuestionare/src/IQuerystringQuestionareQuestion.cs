/*
 * Extends the multi-answer question with a Url string and a ShowAnswer flag.
 */
namespace Cosmos.Questionare
{
    public interface IQuerystringQuestionareQuestion
        : IMultiAnswerQuestionareQuestion
    {
        string Url { get; set; }
        bool ShowAnswer { get; set; }
    }
}
