using System;
// ReSharper disable once RedundantUsingDirective

namespace Cosmos.Questionare
{
    /// <summary>
    /// This interface represents a question with possible answers.
    /// It implements IXmlSerializeable, allowing us to serialize this interface.
    /// </summary>
    public interface IQuestionareQuestion
        : IIndexedDictionaryItem, IReportedElement, IWorkFlowComparable
    {
        /// <summary>
        /// Text follows the selected language; SetText writes the text for one given language.
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// Sets the text for the question in the language specified
        /// </summary>

        void SetText(string text, string language);

        string DisplayText { get; }
        string Tags { get; set; }
        string Description { get; set; }
        string SupportingText { get; set; }
        bool FlaggedForAdditionalComments { get; set; }

        /// <summary>
        /// While locked, a question is expected to keep its answer.
        /// </summary>
        bool IsLocked { get; set; }

        /// <summary>
        /// Clears all the answers of the question
        /// </summary>
        void Clear();

        /// <summary>
        /// Merges the answer of that question with this one.
        /// </summary>
        void Merge(IQuestionareQuestion inQuestion);

        /// <summary>
        /// Clears the answers according to a certain type
        /// </summary>
        void Clear(QuestionareQuestionAnswerType inType);

        /// <summary>
        /// Applies the answer for the given workflow stage, so it can be called several times as
        /// one step goes through its stages.
        /// </summary>
        void SetAnswer(WorkFlowRuleStage inStage);
        IQuestionareQuestion Copy();
        /// <summary>
        /// Copy(true) returns the question with its answers cleared, ready to be used as a
        /// template.
        /// </summary>
        IQuestionareQuestion Copy(bool inClear);

        //used to convert a multilingual to a single language question set
        void ConvertToSingleLanguage(string language);

        ValidatorList Validators { get; }

        /// <summary>
        /// Runs the validators and always returns one result for the whole question.
        /// </summary>
        ValidationResult Validate();

        /// <summary>
        /// None means not yet judged, which is not the same as Failed.
        /// </summary>
        QuestionareQuestionAnswerStatus AnswerStatus { get; }

        string AnswerAsString { get; }

        string PlatformAnsweredOn { get; set; }

        string AnswerSource { get; set; }

        /// <summary>
        /// False for questions such as information text that take no input, so they are left out of
        /// answer checks.
        /// </summary>
        bool RequiresAnswerInput { get; }
    }

    /// <summary>
    /// a validator used to validate a user's input for determining if a question is passed or failed, or if the score is correct
    /// </summary>
    public interface IQuestionareQuestionValidator
    {
        /// <summary>
        /// Is the input valid or not?
        /// </summary>
        /// <returns>The Result will always return a value and never null. This prevents us from having to check if the result is null.</returns>
        ValidationResult IsValid(string inValue);
    }

    /// <summary>
    /// an interface that we can use to mark a validator as having a score.
    /// This is how a question gets a score if PassScoreValidators establishes a tru condition when the input is validated.
    /// </summary>
    public interface IQuestionareQuestionValidatorWithScore
        : IQuestionareQuestionValidator
    {
        /// <summary>
        /// the score that is given to a question when the input is valid.
        /// </summary>
        Decimal Score { get; }
    }
}
