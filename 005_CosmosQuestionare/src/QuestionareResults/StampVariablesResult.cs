namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// Asks the server to keep the questionnaire's variable values with the finished checklist.
    /// </summary>
    public class StampVariablesResult : QuestionareResult
    {
        public static string ResultType = "StampVariables";

        public StampVariablesResult()
            : base()
        {
            this._resultType = StampVariablesResult.ResultType;
        }
    }
}
