/*
 * Declares one selectable option with text, value, an optional Score, and two flags for adding it
 * to possible and actual scores.
 */
namespace Cosmos.Questionare
{
    public interface IMultiChoiceQuestionareOption
        : IIndexedDictionaryItem
    {
        string Text { get; set; }
        string Value { get; set; }
        decimal? Score { get; set; }
        bool AppendScoreToPossibleScore { get; set; }
        bool AppendScoreToActualScore { get; set; }
    }
}
