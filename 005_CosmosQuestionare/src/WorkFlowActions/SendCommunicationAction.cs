namespace Cosmos.Questionare.WorkFlowActions
{
    /// <summary>
    /// Activates the communication result ResultId, so its message is sent when the checklist is
    /// sent; the activation is the same as DynamicQuestionareAction's.
    /// </summary>
    public class SendCommunicationAction : DynamicQuestionareAction
    {
    }
}
