namespace Cosmos.Questionare
{
    /// <summary>
    /// We ignore the questionare type because the same Id is used for the Questionare Type,
    /// For a QuestionareTemplate and for a QuestionareAnswer
    /// </summary>
    public enum IncludeChecklistQuestionareQuestionItemStatus
    {
        /// <summary>
        /// The same Id is used for the type, the template and the answer, so only the progress is
        /// tracked here.
        /// </summary>
        NotStarted,
        Started,
        Finished,
        InProgress = Started,
        Complete = Finished,
    }
}
