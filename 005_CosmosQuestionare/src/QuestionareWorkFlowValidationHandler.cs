namespace Cosmos.Questionare
{
    /// <summary>
    /// handler for when a step instructs to validate. always means process input.
    /// the handler sets the result and message for the validation
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void QuestionareWorkFlowValidationHandler(object sender, QuestionareWorkFlowValidationArgs e);
}
