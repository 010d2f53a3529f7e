namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// Collects the questions that raise action plan items; written only from compatibility
    /// level 5.
    /// </summary>
    public class ActionPlanQuestionareResult : ActivatedByQyestionsQuestionareResult
    {
        public static string ResultType = "ActionPlan";

        public ActionPlanQuestionareResult()
            : base()
        {
            this._resultType = ActionPlanQuestionareResult.ResultType;
        }
    }
}
