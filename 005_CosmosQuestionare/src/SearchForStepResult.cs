namespace Cosmos.Questionare
{
    /// <summary>
    /// A step found below another step, with the step whose list holds it.
    /// </summary>
    public class SearchForStepResult
    {
        public QuestionareStep ParentStep { get; set; }
        public QuestionareStep Step { get; set; }
    }
}
