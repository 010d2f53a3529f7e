using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Represents a date/time question.
    /// </summary>
    public class DateTimeQuestionareQuestion : QuestionareQuestion, IDateTimeQuestionareQuestion
    {
        #region Constants

        /// <summary>
        /// The formatting string for how Date Time should be formatted
        /// </summary>
        public const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";

        /// <summary>
        /// Magic token for the variable substitution into Promo UI View Min/Max
        /// </summary>
        public const string UIMinMaxLimitsCurrentDateToken = "[CURRENTDATE]";
        #endregion

        #region Fields

        /// <summary>
        /// The actual answer for the question, a copy of the proposed answer once it is set.
        /// </summary>
        protected DateTime? _answer;
        
        /// <summary>
        /// The proposed answer to this question.
        /// </summary>
        protected DateTime? _proposedAnswer;

        /// <summary>
        /// Determines if answer takes time
        /// </summary>
        protected bool _useTime;

        /// <summary>
        /// Determines if answer takes date
        /// </summary>
        protected bool _useDate;

        /// <summary>
        /// The minimum date of the value, with any variable tokens in the value (can be a variable or a date).  Resolve through a variable manager.
        /// </summary>
        protected string _minimumDateValue;

        /// <summary>
        /// The maximum date of the value, with any variable tokens in the value (can be a variable or a date).  Resolve through a variable manager.
        /// </summary>
        protected string _maximumDateValue;

        /// <summary>
        /// The pass/fail validator(s) for the question.
        /// This property exists in addition to inherited classes from QuestionareQuestion
        /// </summary>
        protected ValidatorList _passFailValidators;

        /// <summary>
        /// The scoring validator(s) for the question.
        /// </summary>
        protected ValidatorList _scoringValidators;

        #endregion

        #region Public methods

        /// <summary>
        /// Constructor
        /// </summary>
        public DateTimeQuestionareQuestion()
        {
            _passFailValidators = new ValidatorList();
            _scoringValidators = new ValidatorList();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inText">The text for the question.</param>
        public DateTimeQuestionareQuestion(string inText) : base(inText)
        {
            _passFailValidators = new ValidatorList();
            _scoringValidators = new ValidatorList();
        }

        /// <summary>
        /// Gets or sets the actual/questioned answer.
        /// </summary>
        public DateTime? Answer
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
            get
            {
                if(!_answer.HasValue) return string.Empty;
                return _answer.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Stores the Proposed Answer for the question. This is what the question should be answered with.
        /// </summary>
        public override AnswerValueTextPair ProposedAnswerStrings
        {
            get
            {
                if (_proposedAnswer.HasValue)
                {
                    var s = _proposedAnswer.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    return new AnswerValueTextPair { Text = s, Value = s };
                }

                return new AnswerValueTextPair();                
            }
        }

        /// <summary>
        /// Sets the proposed answer from string.
        /// </summary>
        /// <param name="inString">The in string.</param>
        public override void SetProposedAnswerFromString(string inString)
        {
            DateTime d;
            if(DateTime.TryParse(inString, out d))
            {
                _proposedAnswer = d;
            }
        }
        
        /// <summary>
        /// Returns whether or not the question has a proposed answer.
        /// </summary>
        /// <returns>Whether or not the question has a proposed answer.</returns>
        public override bool HasProposedAnswer()
        {
            return _proposedAnswer.HasValue;
        }

        /// <summary>
        /// Gets or sets whether or not to show the time part.
        /// </summary>
        public bool UseTime
        {
            get { return _useTime; }
            set
            {
                _useTime = value;
                RaisePropertyChangedEvent("UseTime");
            }
        }

        /// <summary>
        /// Gets or sets whether or not to show the date part of the date.
        /// </summary>
        public bool UseDate
        {
            get { return _useDate; }
            set
            {
                _useDate = value;
                RaisePropertyChangedEvent("UseDate");
            }
        }

        /// <summary>
        /// Gets or sets the minimum date value for the question.
        /// </summary>
        public string MinimumDateValue
        {
            get
            {
                // Tokens are resolved only when the question belongs to a questionnaire that has a
                // variable manager; otherwise the raw text is returned.
                if (this._minimumDateValue == null || this.Questionare == null || this.Questionare.VariableManager == null)
                {
                    return _minimumDateValue;
                }
                return this.Questionare.VariableManager.ParseAndReplaceVariablesText(this._minimumDateValue ?? "", true);
            }
            set
            {
                _minimumDateValue = value;
                RaisePropertyChangedEvent("MinimumDateValue");
            }
        }

        /// <summary>
        /// Gets or sets the maximum date value for the question.
        /// </summary>
        public string MaximumDateValue
        {
            get
            {
                if (this._maximumDateValue == null || this.Questionare == null || this.Questionare.VariableManager == null)
                {
                    return _maximumDateValue;
                }
                return this.Questionare.VariableManager.ParseAndReplaceVariablesText(this._maximumDateValue ?? "", true);
            }
            set
            {
                _maximumDateValue = value;
                RaisePropertyChangedEvent("MaximumDateValue");
            }
        }

        /// <summary>
        /// Gets the question prompt label.
        /// </summary>
        /// <value>The question prompt label.</value>
        public string QuestionPromptLabel
        {
            get
            {
                if (UseDate && UseTime)
                {
                    return "Answer";
                }
                else if(UseTime)
                {
                    return "Time";
                }
                else
                {
                    return "Date";
                }
            }
        }

        /// <summary>
        /// Gets the pass/fail validators.
        /// </summary>
        public ValidatorList PassFailValidators
        {
            get { return _passFailValidators; }
        }

        /// <summary>
        /// Gets the scoring validators.
        /// </summary>
        public ValidatorList ScoringValidators
        {
            get { return _scoringValidators; }
        }

        /// <summary>
        /// Merges another question into this one.
        /// </summary>
        /// <param name="inQuestion">The question to merge into this one.</param>
        public override void Merge(IQuestionareQuestion inQuestion)
        {
            if  (!(inQuestion is DateTimeQuestionareQuestion))
            {
                return;
            }

            var q = (DateTimeQuestionareQuestion)inQuestion;
            _answer = q.Answer;
            _proposedAnswer = q._proposedAnswer;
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
        /// Resolves the specified variable for the current context.
        /// </summary>
        /// <param name="inVariableName">The variable to resolve.</param>
        /// <returns>The variable with the correct values set.</returns>
        protected override string ResolveAnswerForVariable(string inVariableName)
        {
            // Uses the actual answer if it is set, otherwise the proposed answer, otherwise an
            // empty string. Output is invariant DateTimeFormat.
            if(inVariableName != "Answer")
            {
                return string.Empty;
            }

            if (!_answer.HasValue)
            {
                if (!_proposedAnswer.HasValue)
                {
                    return string.Empty;
                }
                return _proposedAnswer.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }

            if (!_answer.HasValue)
            {
                return string.Empty;
            }
            else
            {
                return _answer.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Reads the attributes.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);

            var v = reader.GetAttribute("UseTime");
            if(v != null)
            {
                // bool.Parse throws on anything except "True" or "False", in any letter case.
                _useTime = bool.Parse(v);
            }

            v = reader.GetAttribute("UseDate");
            if (v != null)
            {
                // Without a UseDate attribute the value defaults to true.
                _useDate = bool.Parse(v);
            }
            else
            {
                // Assume old definition, just has time
                _useDate = true;
            }

            _answer = null;
            v = reader.GetAttribute("Answer");
            if (v != null)
            {
                try
                {
                    // Tries the invariant format first and falls back to a culture-dependent
                    // DateTime.Parse, which throws if that also fails.
                    _answer = DateTime.ParseExact(v, DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture);
                }
                catch(FormatException)
                {
                    // Can happen due to legacy serialization.
                    _answer = DateTime.Parse(v);
                }
            }

            v = reader.GetAttribute("ProposedAnswer");
            if (v != null)
            {
                try
                {
                    // Assigned through the setter, so the value is trimmed to date or time
                    // according to UseTime and UseDate; those are read first for that reason.
                    ProposedAnswer = DateTime.ParseExact(v, DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    ProposedAnswer = DateTime.Parse(v);
                }                
            }

            v = reader.GetAttribute("MinimumDate");
            if (v != null)
            {
                _minimumDateValue = v;
            }
            else
            {
                _minimumDateValue = null;
            }

            v = reader.GetAttribute("MaximumDate");
            if (v != null)
            {
                _maximumDateValue = v;
            }
            else
            {
                _maximumDateValue = null;
            }
        }

        /// <summary>
        /// Writes the attributes.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            writer.WriteAttributeString("UseTime", _useTime.ToString());
            writer.WriteAttributeString("UseDate", _useDate.ToString());
            
            if (_answer != null && _answer.HasValue)
            {
                // Written with InvariantCulture, matching the format ParseExact expects on reading.
                writer.WriteAttributeString("Answer", _answer.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture));
            }

            if (_proposedAnswer != null && _proposedAnswer.HasValue)
            {
                writer.WriteAttributeString("ProposedAnswer", _proposedAnswer.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrEmpty(_minimumDateValue))
            {
                writer.WriteAttributeString("MinimumDate", _minimumDateValue);
            }

            if (!string.IsNullOrEmpty(_maximumDateValue))
            {
                writer.WriteAttributeString("MaximumDate", _maximumDateValue);
            }
        }

        /// <summary>
        /// Writes the sub-elements.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void WriteSubElements(XmlWriter writer)
        {
            base.WriteSubElements(writer);

            writer.WriteStartElement("PassFailValidators");
            _passFailValidators.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("ScoringValidators");
            _scoringValidators.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the sub elements.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected override void ReadSubElements(XmlReader reader)
        {
            base.ReadSubElements(reader);

            // Each validator list is read only if its element comes next, in this order.
            if (reader.Name == "PassFailValidators")
            {
                _passFailValidators.ReadXml(reader);
            }

            if (reader.Name == "ScoringValidators")
            {
                _scoringValidators.ReadXml(reader);                
            }
        }

        /// <summary>
        /// Parses the date time for comparison.
        /// </summary>
        /// <param name="inValue">The value.</param>
        /// <returns></returns>
        protected DateTime? ParseDateTimeForComparison(string inValue)
        {
            var d = DateTime.MinValue;
            if(!Utils.ParseDate(inValue, out d))
            {
                return null;
            }
            return d;
        }

        /// <summary>
        /// Performs the actual question validation check.
        /// </summary>
        /// <returns>The results from the validation check.</returns>
        protected override ValidationResult DoValidate()
        {
            foreach (IQuestionareQuestionValidator v in Validators.Values)
            {
                // Plain validators get the value in the current culture's default format, while
                // pass/fail validators get DateTimeFormat.
                var result = v.IsValid(ProposedAnswer.HasValue ? ProposedAnswer.Value.ToString() : string.Empty);
                if (!result.IsValid)
                {
                    result.Question = this;
                    return result;
                }
            }

            return new ValidationResult(true, string.Empty);
        }

        /// <summary>
        /// Performs the actual question pass/fail check.
        /// </summary>
        protected override void DoPassFail()
        {
            // With no pass/fail validators, any proposed answer passes. A failing validator marks
            // the question failed even if it has no answer.
            _answerStatus = HasProposedAnswer() ? QuestionareQuestionAnswerStatus.Passed : QuestionareQuestionAnswerStatus.NotAnswered;

            if (PassFailValidators.Count == 0)
            {
                return;
            }

            foreach (IQuestionareQuestionValidator v in PassFailValidators.Values)
            {
                var result = v.IsValid(ProposedAnswer.HasValue ? ProposedAnswer.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat) : string.Empty);
                if (!result.IsValid)
                {
                    _answerStatus = QuestionareQuestionAnswerStatus.Failed;
                    return;
                }
            }
        }

        /// <summary>
        /// Determines if the actual or proposed answer is equal to the specified value.
        /// </summary>
        /// <param name="inValue">The value - string - to compare.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param>       
        /// <returns></returns>
        public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
        {
            // Throws InvalidOperationException if inValue does not parse as a date or if the
            // compared answer is null.
            var d = ParseDateTimeForComparison(inValue);

            if (inTestProposedAnswer)
            {
                return ProposedAnswer.Value == d.Value;
            }

            return Answer.Value == d.Value;
        }

        /// <summary>
        /// Determines if the actual or proposed answer is less than the specified value.
        /// </summary>
        /// <param name="inValue">The value - string - to compare.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param> 
        /// <returns></returns>
        public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
        {
            var d = ParseDateTimeForComparison(inValue);

            if (inTestProposedAnswer)
            {
                return ProposedAnswer.Value < d.Value;
            }

            return Answer.Value < d.Value;
        }

        /// <summary>
        /// Determines if the actual or proposed answer is greater than the specified value.
        /// </summary>
        /// <param name="inValue">The value - string - to compare.</param>
        /// <param name="inTestProposedAnswer">Whether or not to test the proposed answer or the actual answer.</param> 
        /// <returns></returns>
        public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
        {
            var d = ParseDateTimeForComparison(inValue);

            if (inTestProposedAnswer)
            {
                return ProposedAnswer.Value > d.Value;
            }

            return Answer.Value > d.Value;
        }

        /// <summary>
        /// Clears the specified answer.
        /// </summary>
        /// <param name="inType">The type of answer to clear. Supports bit manipulation.</param>
        public override void Clear(QuestionareQuestionAnswerType inType)
        {
            if ((inType & QuestionareQuestionAnswerType.Answer) == QuestionareQuestionAnswerType.Answer)
            {
                _answer = null;
            }

            if ((inType & QuestionareQuestionAnswerType.ProposedAnswer) == QuestionareQuestionAnswerType.ProposedAnswer)
            {
                _proposedAnswer = null;
            }
        }

        /// <summary>
        /// Resolves the variable name.
        /// </summary>
        /// <param name="inVariableName">Name of the in variable.</param>
        /// <returns></returns>
        public override IVariable ResolveVariableName(string inVariableName)
        {
            IVariable variable;
            if (inVariableName == "Answer")
            {
                variable = new Variable("Answer", ResolveAnswerForVariable(inVariableName), VariableType.DateTime);
            }
            else
            {
                variable = base.ResolveVariableName(inVariableName);
            }

            return variable;
        }

        /// <summary>
        /// Gets or sets the questioned answer value.
        /// </summary>
        public DateTime? ProposedAnswer
        {
            get { return _proposedAnswer; }
            set
            {
                // With only the time shown, the date becomes 0001-01-01; with only the date, the
                // time becomes midnight. For example, 2024-03-05 14:07:30 is stored as 0001-01-01
                // 14:07:30 when only the time is used. With neither flag set, the date part is
                // kept.
                if (!value.HasValue)
                {
                    _proposedAnswer = null;
                }
                else if (UseDate && UseTime)
                {
                    _proposedAnswer = value;
                }
                else if (UseTime)
                {
                    // Use the time part only
                    _proposedAnswer = new DateTime(1,1,1,value.Value.Hour, value.Value.Minute, value.Value.Second);
                }
                else
                {
                    // Use the date part only
                    _proposedAnswer = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day);
                }
                RaisePropertyChangedEvent("ProposedAnswer");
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
        /// Configures the reported result.
        /// </summary>
        /// <param name="inResult">The result to configure.</param>
        /// <param name="inParentScoreElements">The parent score of the result.</param>
        protected override void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements)
        {
            // InvariantCulture, as in WriteAttributes; null when there is no answer.
            inResult.Value = Answer.HasValue ? Answer.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture) : null;
        }
        #endregion
    }
}
