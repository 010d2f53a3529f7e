/*
 * Declares a sub-action with a nullable Index, so the index may be unset.
 */
namespace Cosmos.Questionare.WorkFlowActions
{
    public interface IRepeatActionsSubAction
    {
        int? Index { get; set; }
    }
}
