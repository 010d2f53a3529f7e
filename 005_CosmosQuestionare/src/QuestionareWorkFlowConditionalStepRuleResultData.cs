namespace Cosmos.Questionare
{
    /// <summary>
    /// The question a conditional rule compared.
    /// </summary>
    public class QuestionareWorkFlowConditionalStepRuleResultData
    {
        public IQuestionareQuestion Question { get; set; }
    }
}
