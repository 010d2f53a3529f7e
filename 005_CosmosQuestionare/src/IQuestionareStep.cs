using System.Collections.Generic;
namespace Cosmos.Questionare
{
    /// <summary>
    /// the step that the user is currently in.
    /// It plays a role as a module that can contain all the questions that can be answered.
    /// </summary>
    public interface IQuestionareStep
        : IIndexedDictionaryItem
    {
        string Description { get; set; }

        /// <summary>
        /// The position within the parent list; it has no setter, so it changes only when the list
        /// is reordered.
        /// </summary>
        int Index { get; }

        string DisplayName { get; }

        void Clear();

        void Merge(IQuestionareStep inStep);

        void Clear(QuestionareQuestionAnswerType inType);

        void SetAnswers(WorkFlowRuleStage inStage);

        IQuestionare Questionare { get; }

        QuestionareQuestionList Questions { get; }

        /// <summary>
        /// Steps can nest; AllChildSteps walks the whole tree below this step.
        /// </summary>
        QuestionareStepList Steps { get; }

        IEnumerable<IQuestionareStep> AllChildSteps();

        int GetQuestionCount(bool inIncludeSubSteps);

        /// <summary>
        /// Searches this step and the steps below it for the given Id.
        /// </summary>
        SearchForStepResult SearchForStep(System.Guid inId);

        /// <summary>
        /// A controller for loading lazy items
        /// </summary>
        QuestionareWorkFlowControllerList WorkFlowControllers { get; }

        /// <summary>
        /// Validates the questions in this step and returns a list of result.
        /// </summary>
        List<ValidationResult> Validate();

        IQuestionareStep Copy();

        IQuestionareStep Copy(bool inClear);

        /// <summary>
        /// These flags let a step block moving back or leaving the run part way.
        /// </summary>
        bool AllowMovingBack { get; }

        bool AllowExit { get; }
    }
}
