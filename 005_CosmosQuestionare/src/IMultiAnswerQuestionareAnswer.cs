namespace Cosmos.Questionare
{
    /// <summary>
    /// One answer in a multi answer question; IsCorrect marks it as part of the expected set.
    /// </summary>
    public interface IMultiAnswerQuestionareAnswer
        : IIndexedDictionaryItem
    {
        string Text { get; set; }
        string Value { get; set; }
        bool IsCorrect { get; set; }

        //used to convert a multilingual to a single language question set
        void ConvertToSingleLanguage(string lang);
    }
}
