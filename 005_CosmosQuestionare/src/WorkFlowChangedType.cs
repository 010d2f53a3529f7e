/*
 * Lists the workflow change kinds: Forward, Back, and Finishing.
 */
namespace Cosmos.Questionare
{
    public enum WorkFlowChangedType
    {
        Forward,
        Back,
        Finishing
    }
}
