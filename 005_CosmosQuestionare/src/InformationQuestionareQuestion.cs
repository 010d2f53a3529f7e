/*
 * Models a question that only shows HTML text and takes no answer. Every answer member is a fixed
 * no-op: the answer text is empty, there is never a proposed answer, setting, merging and clearing
 * do nothing, and validation always passes with an empty message. HtmlText is another name for
 * DetailHtml. Comparisons are all false, and CalculateReport returns null.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    /// <summary>
    /// A question that only shows text (its HTML is kept per language, as DetailHtml). It takes no
    /// answer, always validates, and is left out of the report.
    /// </summary>
    public class InformationQuestionareQuestion : QuestionareQuestion, IInformationQuestionareQuestion
    {
        public InformationQuestionareQuestion()
            : base()
        {
        }

        public InformationQuestionareQuestion(string inText)
            : base(inText)
        {
        }

        public string HtmlText
        {
            get { return DetailHtml; }
            set { DetailHtml = value; }
        }

        public override string AnswerAsString
        {
            get { return string.Empty; }
        }

        public override AnswerValueTextPair ProposedAnswerStrings
        {
            get { return new AnswerValueTextPair(); }
        }

        protected override string QuestionType
        {
            // The type id is looked up from the runtime type, so a subclass gets its own id.
            get { return AvailableQuestionManager.Current.GetUniqueIdForType(this.GetType()); }
        }

        public override void SetProposedAnswerFromString(string inValue)
        {
        }

        public override void Merge(IQuestionareQuestion inQuestion)
        {
        }

        public override bool HasProposedAnswer()
        {
            return false;
        }

        protected override string ResolveAnswerForVariable(string inVariableName)
        {
            return string.Empty;
        }

        protected override ValidationResult DoValidate()
        {
            // Always valid with an empty message, so this question never blocks moving on.
            return new ValidationResult(true, string.Empty);
        }

        protected override void DoPassFail()
        {
        }

        /// <summary>
        /// There is no answer, so no comparison holds.
        /// </summary>
        public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
        {
            // These comparisons are false for any value, whether the given or the proposed answer
            // is tested.
            return false;
        }

        public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
        {
            return false;
        }

        public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
        {
            return false;
        }

        public override void Clear(QuestionareQuestionAnswerType inType)
        {
        }

        protected override void DoSetAnswer()
        {
        }

        public override IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
        {
            // No reported result is produced, so the question adds nothing to the report or to its
            // parents' scores.
            return null;
        }

        protected override void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements)
        {
        }
    }
}
