namespace Cosmos.Questionare
{
    /// <summary>
    /// Whether a rule passed, why, and what it found (for example the question it looked at).
    /// </summary>
    public class QuestionareWorkFlowRuleResult
    {
        public QuestionareWorkFlowRuleResult(bool inPassed)
            : this(inPassed, string.Empty)
        {
        }

        public QuestionareWorkFlowRuleResult(bool inPassed, string inMessage)
        {
            Passed = inPassed;
            Message = inMessage;
        }

        public bool Passed { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
