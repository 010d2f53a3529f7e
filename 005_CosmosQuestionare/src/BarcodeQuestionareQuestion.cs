using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Represents a promo  question.
    /// Note that the proposed answer must be the same as the barcode in the promo that this question is associated with.
    /// </summary>
    /// <remarks>
    /// This is a subclass of FreeTextQuestionareQuestion, so the functionality is very similar when rendering and validating.
    /// </remarks>
    public class BarcodeQuestionareQuestion : FreeTextQuestionareQuestion
    {                
        /// <summary>
        /// The manual source answer to allow distinguishing manual from scanned answer source types.
        /// </summary>
        public const string ManualAnswerSource = "manual";
        /// <summary>
        /// The scanner source answer to allow distinguishing manual from scanned answer source types.
        /// </summary>
        public const string ScannerAnswerSource = "scanner";

        /// <summary>
        /// Constructor
        /// </summary>
        public BarcodeQuestionareQuestion()
        {
            
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inText">The text for the question.</param>
        public BarcodeQuestionareQuestion(string inText)
            :base(inText)
        {
        }

        /// <summary>
        /// Returns whether or not the question has a proposed answer.
        /// </summary>
        /// <returns>Whether or not the question has a proposed answer.</returns>
        public override bool HasProposedAnswer()
        {
            // Null and an empty string both count as no proposed answer.
            return !string.IsNullOrEmpty(_proposedAnswer);
        }
    }
}
