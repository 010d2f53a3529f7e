namespace Cosmos.Questionare
{
    /* the idea is that this question will load one questionare template into selectable options
     * and having selected one, it will load the questionare answer for that questionare template.
     * each item also can serve as a workflow loading instruction for the questionare.
     */
    public interface IIncludeChecklistQuestionareQuestion
        : IQuestionareQuestion
    {
        /// <summary>
        /// Each item names one template; the list is read-only, so callers change its contents
        /// rather than replace it.
        /// </summary>
        IncludeChecklistQuestionareQuestionItemList Items { get; }
    }
}
