namespace Cosmos.Questionare
{
    /// <summary>
    /// The outcome of validating one answer: valid or not, the message to show, and the question
    /// it belongs to.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(bool inIsValid, string inMessage)
        {
            IsValid = inIsValid;
            Message = inMessage;
        }

        public bool IsValid { get; set; }
        public string Message { get; set; }
        public IQuestionareQuestion Question { get; set; }
    }
}
