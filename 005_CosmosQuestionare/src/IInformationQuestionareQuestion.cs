/*
 * Declares a question type that adds an HtmlText string to the base question.
 */
namespace Cosmos.Questionare
{
    public interface IInformationQuestionareQuestion
        : IQuestionareQuestion
    {
        string HtmlText { get; set; }
    }
}
