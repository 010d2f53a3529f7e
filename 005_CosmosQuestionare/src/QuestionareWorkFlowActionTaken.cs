namespace Cosmos.Questionare
{
    public enum QuestionareWorkFlowActionTaken
    {
        None,
        Failed, //this action has failed
        WorkFlowBackwards,
        WorkFlowForwards,
        WorkFlowThreadEnded, //this action concludes a thread
        WorkFlowEnded, //this action concludes the questionare
    }
}
