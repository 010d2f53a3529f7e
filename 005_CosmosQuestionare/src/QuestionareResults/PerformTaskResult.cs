namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// A task for the server to perform once the checklist is finished.
    /// </summary>
    public class PerformTaskResult : QuestionareResult
    {
        public static string ResultType = "PerformTask";

        public PerformTaskResult()
            : base()
        {
            this._resultType = PerformTaskResult.ResultType;
        }
    }
}
