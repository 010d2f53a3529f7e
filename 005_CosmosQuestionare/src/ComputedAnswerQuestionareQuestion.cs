using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// A question that presents the UI for a computed question type.
    /// </summary>
    [System.Serializable]
    public class ComputedAnswerQuestionareQuestion : QuestionareQuestion
    {
        #region Fields

        /// <summary>
        /// The proposed answer stored as a string.
        /// </summary>
        protected string _proposedAnswer;

        /// <summary>
        /// The answer - stored as a string.
        /// </summary>
        protected string _answer = "";

        /// <summary>
        /// The initial values of this question, per language.
        /// </summary>
        protected Dictionary<string, string> _initialValues = new Dictionary<string, string>();

        /// <summary>
        /// The initial value of this question.
        /// </summary>
        /// <remarks>This is used to allow resetting a question to it's 'initial' value.</remarks>
        protected string _initialValue = "";
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the ComputedAnswerQuestionareQuestion class.
        /// </summary>
        public ComputedAnswerQuestionareQuestion()
        {
            // A computed question needs no input from the user, so it starts out as passed.
            AnswerStatus = QuestionareQuestionAnswerStatus.Passed;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inText">The text for the question.</param>
        public ComputedAnswerQuestionareQuestion(string inText) : base(inText)
        {
            AnswerStatus = QuestionareQuestionAnswerStatus.Passed;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Resolves the specified variable for the current context.
        /// </summary>
        /// <param name="inVariableName">The variable to resolve.</param>
        /// <returns>The variable with the correct values set.</returns>
        protected override string ResolveAnswerForVariable(string inVariableName)
        {
            // Only the variable "Answer" is served here; every other name yields an empty string
            // rather than null.
            if (inVariableName != "Answer")
            {
                return string.Empty;
            }

            // A set answer takes precedence, and an empty answer falls back to the proposed
            // answer, which may be null.
            if (!string.IsNullOrEmpty(_answer))
            {
                return _answer;
            }

            return _proposedAnswer;
        }

        /// <summary>
        /// Converts the multilanguage question to single language.
        /// </summary>
        /// <param name="language">The language to convert to.</param>
        public override void ConvertToSingleLanguage(string language)
        {
            base.ConvertToSingleLanguage(language);
            // Takes the initial value for the requested language, otherwise the first entry in the
            // dictionary, otherwise null. Both the proposed answer and the reset value are
            // overwritten.
            var val = _initialValues.Where(q => q.Key == language).Select(s => s.Value).FirstOrDefault();
            if (val == null)
            {
                val = _initialValues.Select(s => s.Value).FirstOrDefault();
            }

            _proposedAnswer = val;
            _initialValue = val;
        }

        /// <summary>
        /// Gets or sets the multilingual initial keypad value, could contain multiple translations.
        /// </summary>
        public Dictionary<string, string> InitialValues
        {
            get
            {
                return _initialValues;
            }

            set
            {
                _initialValues = value;
                RaisePropertyChangedEvent("InitialValues");
            }
        }

        /// <summary>
        /// Gets or sets the initial value.
        /// </summary>
        public string InitialValue
        {
            get
            {
                return _initialValue;
            }

            set
            {
                _initialValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the actual/quistioned answer.
        /// </summary>
        public string Answer
        {
            get { return _answer; }
            set
            {
                _answer = value;
                RaisePropertyChangedEvent("Answer");
            }
        }

        /// <summary>
        /// Gets the ans.
        /// </summary>      
        public override string AnswerAsString
        {
            get { return _answer; }
        }

        /// <summary>
        /// Stores the Proposed Answer for the question. This is what the question should be answered with.
        /// </summary>
        public override AnswerValueTextPair ProposedAnswerStrings
        {
            get
            {
                return new AnswerValueTextPair { Text = _proposedAnswer, Value = _proposedAnswer };
            }
        }      
     
        /// <summary>
        /// Determines if the answer is is equal to the specified value.  In a UI, displays a message to notify the validation issue.
        /// </summary>
        /// <param name="inValue">The value to compare against.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param>
        /// <returns>A bool indicating whether or the proposed value matches the actual value.</returns>        
        public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
        {
            if (inTestProposedAnswer)
            {
                // Case-insensitive comparison in the current culture, with null treated as an
                // empty string, so null equals "".
                return (ProposedAnswer ?? "").ToLower() == (inValue ?? "").ToLower();
            }

            return (Answer ?? "").ToLower() == (inValue ?? "").ToLower();
        }

        /// <summary>
        /// Determines if the answer is is less than the specified value.
        /// </summary>
        /// <param name="inValue">The value to compare against.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param>
        public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
        {
            decimal inputValue = default(decimal);
            decimal questionAnswerValue = default(decimal);

            // Any value that cannot be parsed makes the comparison false, so "less than" and
            // "greater than" can both be false for the same input.
            if (!Utils.ParseDecimal(inValue, out inputValue))
            {
                return false;
            }

            if (inTestProposedAnswer)
            {
                if (!Utils.ParseDecimal(ProposedAnswer, out questionAnswerValue))
                {
                    return false;
                }
            }
            else
            {
                if (!Utils.ParseDecimal(Answer, out questionAnswerValue))
                {
                    return false;
                }
            }

            return questionAnswerValue < inputValue;
        }

        /// <summary>
        /// Determines if the answer is is greater than the specified value.
        /// </summary>
        /// <param name="inValue">The value to compare against.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param>         
        public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
        {
            decimal inputValue = default(decimal);
            decimal questionAnswerValue = default(decimal);

            if (!Utils.ParseDecimal(inValue, out inputValue))
            {
                return false;
            }

            if (inTestProposedAnswer)
            {
                if (!Utils.ParseDecimal(ProposedAnswer, out questionAnswerValue))
                {
                    return false;
                }
            }
            else
            {
                if (!Utils.ParseDecimal(Answer, out questionAnswerValue))
                {
                    return false;
                }
            }

            return questionAnswerValue > inputValue;
        }

        /// <summary>
        /// Merges another question into this one.
        /// </summary>
        /// <param name="inQuestion">The question to merge into this one.</param>
        public override void Merge(IQuestionareQuestion inQuestion)
        {
            // Questions of any other type are ignored without an error.
            if (!(inQuestion is ComputedAnswerQuestionareQuestion))
            {
                return;
            }

            var q = (ComputedAnswerQuestionareQuestion)inQuestion;
            _answer = q.Answer;
            _proposedAnswer = q._proposedAnswer;
        }

        /// <summary>
        /// Returns whether or not the question has a proposed answer.
        /// </summary>
        /// <returns>Whether or not the question has a proposed answer.</returns>
        public override bool HasProposedAnswer()
        {
            return !string.IsNullOrEmpty(_proposedAnswer);
        }

        /// <summary>
        /// Sets the proposed answer from string.
        /// </summary>
        /// <param name="inString">The in string.</param>
        public override void SetProposedAnswerFromString(string inString)
        {
            _proposedAnswer = inString;
        }

        /// <summary>
        /// Gets or sets the questioned answer value.
        /// </summary>
        public string ProposedAnswer
        {
            get { return _proposedAnswer; }
            set
            {
                _proposedAnswer = value;
                RaisePropertyChangedEvent("ProposedAnswer");
                // Setting a new proposed answer always empties the actual answer, so DoSetAnswer
                // has to run again before Answer holds a value.
                Answer = string.Empty;
            }
        }

        /// <summary>
        /// Returns whether or not the question requires an answer. Used in validation.
        /// </summary>
        /// <remarks>Override to return true if the question requires a specific answer input, like text question, barcode questions, etc.</remarks>
        public override bool RequiresAnswerInput
        {
            get
            {
                return false;
            }
        }
        
        #endregion

        #region Private methods

        /// <summary>
        /// Writes the attributes.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // The per-language values are written as sub-elements, and only at compatibility level
            // 4 or higher.
            writer.WriteAttributeString("InitialValue", _initialValue);
        }

        /// <summary>
        /// Reads the attributes.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);

            var v = reader.GetAttribute("InitialValue");
            // A missing or empty attribute keeps the current initial value.
            if (!string.IsNullOrEmpty(v))
            {
                _initialValue = v;
            }
        }

        /// <summary>
        /// Reads the sub elements.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected override void ReadSubElements(XmlReader reader)
        {
            base.ReadSubElements(reader);

            // Reads sibling elements until the reader reaches a node that is not an element, such
            // as the parent's end tag. Unknown elements are skipped one node at a time.
            while (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "ProposedAnswer":
                        reader.Read();
                        _proposedAnswer = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        break;                  
                    case "Answer":
                        reader.Read();
                        // An empty Answer element is followed directly by the next element, so no
                        // content is read and the answer keeps its current value.
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            _answer = reader.ReadContentAsString();
                        }
                        reader.ReadEndElement();
                        break;
                    case "InitialValues":
                        reader.Read();

                        // Each entry is added with Dictionary.Add, so reading a duplicate Lang, or
                        // reading into a dictionary that already holds that key, throws.
                        while (reader.Name == "InitialValue")
                        {
                            var lang = reader.GetAttribute("Lang");
                            reader.Read();
                            string content = reader.ReadContentAsString();
                            _initialValues.Add(lang, content);
                            reader.ReadEndElement();
                        }

                        if (reader.Name == "InitialValues" && reader.NodeType == XmlNodeType.EndElement)
                        {
                            reader.ReadEndElement();
                        }
                        break;
                    default:
                        reader.Read();
                        break;
                }
            }           
        }

        /// <summary>
        /// Writes the sub elements.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void WriteSubElements(XmlWriter writer)
        {
            base.WriteSubElements(writer);

            // Null values are stored back as "" so that they can be written as CDATA; after
            // writing, the fields hold "" instead of null.
            if (_proposedAnswer == null)
            {
                _proposedAnswer = "";
            }

            writer.WriteStartElement("ProposedAnswer");
            writer.WriteCData(_proposedAnswer);
            writer.WriteEndElement();

            if (_answer == null)
            {
                _answer = "";
            }

            writer.WriteStartElement("Answer");
            writer.WriteCData(_answer);
            writer.WriteEndElement();

            // Older compatibility levels leave out InitialValues, so files written at those levels
            // lose the per-language values.
            if (SerializationContext.GetReadWriteCompatibilityLevel(writer) >= 4)
            {
                writer.WriteStartElement("InitialValues");
                foreach (var q in _initialValues)
                {
                    writer.WriteStartElement("InitialValue");
                    writer.WriteAttributeString("Lang", q.Key);
                    writer.WriteCData(q.Value);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Performs the actual question validation check.
        /// </summary>
        /// <returns>The results from the validation check.</returns>
        protected override ValidationResult DoValidate()
        {
            return new ValidationResult(true, string.Empty);
        }

        /// <summary>
        /// Performs the actual question pass/fail check.
        /// </summary>
        protected override void DoPassFail()
        {
            // A computed answer is never judged, so it always passes.
            _answerStatus = QuestionareQuestionAnswerStatus.Passed;
        }

        /// <summary>
        /// Clears the specified answer.
        /// </summary>
        /// <param name="inType">The type of answer to clear. Supports bit manipulation.</param>
        public override void Clear(QuestionareQuestionAnswerType inType)
        {
            // Clearing resets to the initial value rather than to empty. Both flags can be set at
            // the same time.
            if ((inType & QuestionareQuestionAnswerType.Answer) == QuestionareQuestionAnswerType.Answer)
            {
                _answer = _initialValue;
            }

            if ((inType & QuestionareQuestionAnswerType.ProposedAnswer) == QuestionareQuestionAnswerType.ProposedAnswer)
            {
                _proposedAnswer = _initialValue;
            }
        }

        /// <summary>
        /// Copies the proposed answer to the actual answer.
        /// </summary>
        protected override void DoSetAnswer()
        {
            Answer = ProposedAnswer;
        }

        /// <summary>
        /// Gets the question type.
        /// This is currently used for serialization/deserialization.  This should be changed.
        /// </summary>
        /// <value>The question type.</value>
        protected override string QuestionType
        {
            get { return AvailableQuestionManager.Current.GetUniqueIdForType(GetType()); }
        }

        /// <summary>
        /// Configures the reported result.
        /// </summary>
        /// <param name="inResult">The result to configure.</param>
        /// <param name="inParentScoreElements">The parent score of the result.</param>
        protected override void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements)
        {
            inResult.Value = AnswerAsString;
        }
        #endregion
    }
}
