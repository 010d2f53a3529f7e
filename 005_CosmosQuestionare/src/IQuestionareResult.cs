namespace Cosmos.Questionare
{
    /// <summary>
    /// what to do if a answer has passed
    /// </summary>
    public interface IQuestionareResult
        : IIndexedDictionaryItem
    {
        /// <summary>
        /// A string type name, so new kinds of result can be added without changing this contract.
        /// </summary>
        string ResultType { get; }
        bool Activated { get; set; }
    }
}
