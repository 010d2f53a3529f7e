/*
 * Lists loading instructions returned for an item; None is the default zero value.
 */
namespace Cosmos.Questionare
{
    public enum QuestionareItemLoadingInstruction
    {
        None,
        LoadChildrenOnly,
        DoNotLoad
    }
}
