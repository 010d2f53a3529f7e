namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// Reports the result per reporting category of the questionnaire's resources.
    /// </summary>
    public class ReportingCategoryResult : QuestionareResult
    {
        public static string ResultType = "ReportingCategory";

        public ReportingCategoryResult()
            : base()
        {
            this._resultType = ReportingCategoryResult.ResultType;
        }
    }
}
