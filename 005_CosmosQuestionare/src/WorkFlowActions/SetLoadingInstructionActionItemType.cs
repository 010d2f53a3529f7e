/*
 * Lists whether a loading-instruction action targets a step or a question.
 */
namespace Cosmos.Questionare.WorkFlowActions
{
    public enum SetLoadingInstructionActionItemType
    {
        Step,
        Question
    }
}
