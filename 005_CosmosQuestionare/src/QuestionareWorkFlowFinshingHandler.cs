namespace Cosmos.Questionare
{
    /// <summary>
    /// handler for when the workflow is about to finish.
    /// providers can cancel the finishing on the StepChangedArgs
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void QuestionareWorkFlowFinshingHandler(object sender, QuestionareWorkFlowFinishingArgs e);
}
