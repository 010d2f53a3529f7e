/*
 * Holds a free-text answer, keeping the proposed answer being entered apart from the committed
 * answer that DoSetAnswer copies across. Three validator sets drive different outcomes: the base
 * Validators choose the keypad hint and decide validity, PassFailValidators set the pass/fail
 * status, and ScoringValidators give the report score. Numeric comparisons depend on the same
 * validator scan as the keypad hint, so adding an integer or decimal validator changes both. State
 * is persisted through the base class's attribute and sub-element hooks, and the read order must
 * mirror the write order.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using Cosmos.Questionare.Interfaces;
using Cosmos.Questionare.Validators;

namespace Cosmos.Questionare
{
	[Serializable]
	public class FreeTextQuestionareQuestion : QuestionareQuestion, IFreeTextQuestionareQuestion
	{
		#region Member fields

		protected bool _passwordProtected;
		protected string _proposedAnswer;
		/// <summary>
		/// Starts as an empty string rather than null, so Answer and AnswerAsString return "" on a
		/// new question.
		/// </summary>
		protected string _answer="";
		/// <summary>
		/// Characters stripped from the end of each proposed answer set through ProposedAnswer;
		/// null or empty turns trimming off.
		/// </summary>
		protected string _trimFromEnd;
		protected bool _isMultiline;

		/// <summary>
		/// Decide Passed or Failed in DoPassFail, separately from the base Validators that
		/// DoValidate uses.
		/// </summary>
		protected ValidatorList _passFailValidators;
		/// <summary>
		/// Supply the report score in ConfigureReportResult and the maximum in GetMaximumScore.
		/// </summary>
		protected ValidatorList _scoringValidators;

		#endregion

		#region Construction

		public FreeTextQuestionareQuestion() 
			: base()
		{
			_passFailValidators = new ValidatorList();
			_scoringValidators = new ValidatorList();
		}

		public FreeTextQuestionareQuestion(string inText) 
			: base(inText)
		{
			_passFailValidators = new ValidatorList();
			_scoringValidators = new ValidatorList();
		}

		#endregion

		#region Properties

		public string Answer
		{
			get { return _answer; }
			set
			{
				_answer = value;
				RaisePropertyChangedEvent("Answer");
			}
		}

		public override string AnswerAsString
		{
			get { return _answer; }
		}

		public override AnswerValueTextPair ProposedAnswerStrings
		{
			get
			{
				// Value is normalised for numeric questions: under a culture with a decimal comma,
				// a proposed "3,50" gives Text "3,50" and Value "3.50". Non-numeric input keeps
				// Value equal to Text.
				AnswerValueTextPair aPair = new AnswerValueTextPair();
				aPair.Text = _proposedAnswer ?? "";
				aPair.Value = _proposedAnswer ?? "";

				if (this.ExpectsANumber)
				{
					decimal result = new decimal();
					if (decimal.TryParse(aPair.Text, out result))
						aPair.Value = result.ToString(System.Globalization.CultureInfo.InvariantCulture);
				}

				return aPair;
			}
		}

		public override void SetProposedAnswerFromString(string inString)
		{
			_proposedAnswer = inString;
		}

		/// <summary>
		/// True when SuggestedInputType picks any of the four numeric keypads; each comparison
		/// reruns the full validator scan.
		/// </summary>
		bool ExpectsANumber
		{
			get
			{
				return ( this.SuggestedInputType() == Cosmos.Questionare.InputUIType.DecimalKeypad
				 || this.SuggestedInputType() == Cosmos.Questionare.InputUIType.IntegerKeypad
				 || this.SuggestedInputType() == Cosmos.Questionare.InputUIType.PositiveDecimalKeypad
				 || this.SuggestedInputType() == Cosmos.Questionare.InputUIType.PositiveIntegerKeypad );
			}
		}

		public ValidatorList PassFailValidators
		{
			get { return _passFailValidators; }
		}

		public ValidatorList ScoringValidators
		{
			get { return _scoringValidators; }
		}

		/// <summary>
		/// Scans the base Validators for integer and decimal validators, and counts one as positive
		/// when its MinValue is set and is 0 or more. Integer wins over decimal and positive wins
		/// over plain, so an IntegerValidator with MinValue 0 plus any DecimalValidator gives
		/// PositiveIntegerKeypad.
		/// </summary>
		public InputUIType SuggestedInputType()
		{
			if (this.Validators.Count == 0)
				return InputUIType.Default;

			InputUIType retval = InputUIType.Default;
			bool integer = false, positiveInteger = false, decimals = false, positiveDecimals = false;
			foreach (ValidatorBase aVal in this.Validators.Values)
			{
				if (aVal is IntegerValidator)
				{
					integer = true;
					IntegerValidator iVal = aVal as IntegerValidator;
					if (iVal.MinValue.HasValue && iVal.MinValue >= 0)
						positiveInteger = true;
				}
				else if (aVal is DecimalValidator)
				{
					decimals = true;
					DecimalValidator dVal = aVal as DecimalValidator;
					if (dVal.MinValue.HasValue && dVal.MinValue >= 0)
						positiveDecimals = true;
				}
			}

			// A positive validator of one kind overrides a plain validator of the same kind. For
			// example, one IntegerValidator with MinValue 5 and another with no minimum still give
			// the positive keypad.
			if (positiveDecimals && decimals)
				decimals = false;
			if (positiveInteger && integer)
				integer = false;

			if (positiveInteger)
				retval = InputUIType.PositiveIntegerKeypad;
			else if( integer )
				retval = InputUIType.IntegerKeypad;
			else if( positiveDecimals )
				retval = InputUIType.PositiveDecimalKeypad;
			else if (decimals)
				retval = InputUIType.DecimalKeypad;

			return retval;
		}

		protected override string QuestionType
		{
			get { return AvailableQuestionManager.Current.GetUniqueIdForType(this.GetType()); }
		}

		/// <summary>
		/// Only the variable "Answer" resolves. The committed answer is preferred, and the proposed
		/// answer, which may be null, is the fallback.
		/// </summary>
		protected override string ResolveAnswerForVariable(string inVariableName)
		{
			if (inVariableName != "Answer")
				return string.Empty;

			if (!string.IsNullOrEmpty(_answer))
				return _answer;
			return _proposedAnswer;
		}

		#endregion

		#region Overridable Methods

		/// <summary>
		/// Takes both answers only from another free-text question and ignores other question
		/// types; validators and attributes are left as they are.
		/// </summary>
		public override void Merge(IQuestionareQuestion inQuestion)
		{
			if (inQuestion is FreeTextQuestionareQuestion)
			{
				FreeTextQuestionareQuestion question = (FreeTextQuestionareQuestion)inQuestion;
				_answer = question.Answer;
				_proposedAnswer = question._proposedAnswer;
			}
		}

		protected override void ReadSubElements(XmlReader reader)
		{
			// Reads this class's elements in the order WriteSubElements writes them:
			// ProposedAnswer, Answer, PassFailValidators, ScoringValidators.
			base.ReadSubElements(reader);

			if (reader.Name == "ProposedAnswer")
			{
				reader.Read();
				_proposedAnswer = reader.ReadContentAsString();
				reader.ReadEndElement();
			}

			// Steps into the Answer element without checking its name. Its content is read unless
			// the next node is an element, and ReadEndElement then leaves the reader on the
			// validator elements.
			reader.Read();
			if( reader.NodeType != XmlNodeType.Element )
				_answer = reader.ReadContentAsString();
			reader.ReadEndElement();

			if (reader.Name == "PassFailValidators")
				_passFailValidators.ReadXml(reader);

			if (reader.Name == "ScoringValidators")
				_scoringValidators.ReadXml(reader);
		}

		protected override void WriteSubElements(XmlWriter writer)
		{
			base.WriteSubElements(writer);

			// Null answers are written as empty CDATA, and the fields themselves become "" after a
			// write.
			if (_proposedAnswer == null)
			    _proposedAnswer = "";

			    writer.WriteStartElement("ProposedAnswer");
			    writer.WriteCData(_proposedAnswer);
			    writer.WriteEndElement();

			    if (_answer == null)
			    _answer = "";
            
			    writer.WriteStartElement("Answer");
			    writer.WriteCData(_answer);
			    writer.WriteEndElement();

			// Both validator lists are written even when empty, so ReadSubElements finds them by
			// name.
			writer.WriteStartElement("PassFailValidators");
			_passFailValidators.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("ScoringValidators");
			_scoringValidators.WriteXml(writer);
			writer.WriteEndElement();
		}

		protected override void WriteAttributes(XmlWriter writer)
		{
			base.WriteAttributes(writer);
            
			// bool.ToString writes "True" or "False", which bool.Parse in ReadAttributes accepts.
			writer.WriteAttributeString("PasswordProtected", _passwordProtected.ToString());

			// Omitted when empty, so reading leaves the TrimFromEnd field at its current value.
			if( !string.IsNullOrEmpty(_trimFromEnd ))
				writer.WriteAttributeString("TrimFromEnd", _trimFromEnd);
			
			writer.WriteAttributeString("IsMultiline", _isMultiline.ToString());
		}

		protected override void ReadAttributes(XmlReader reader)
		{
			base.ReadAttributes(reader);

			string val = reader.GetAttribute("PasswordProtected");
			if (!string.IsNullOrEmpty(val))
				_passwordProtected = bool.Parse(val);

			val = reader.GetAttribute("TrimFromEnd");
			if( !string.IsNullOrEmpty(val))
				_trimFromEnd = val;

			// A missing IsMultiline attribute means multiline, whereas a missing PasswordProtected
			// leaves the current value.
			val = reader.GetAttribute("IsMultiline");
			if (!string.IsNullOrEmpty(val))
				_isMultiline = bool.Parse(val);
            else
				_isMultiline = true;
		}


		/// <summary>
		/// Compares numerically when inValue parses through Utils.ParseDecimal, the question
		/// expects a number, and the stored answer parses with decimal.TryParse, so "2" equals
		/// "2.00". Otherwise, including when the stored answer is not numeric, it falls back to a
		/// case-insensitive string match, with null treated as "".
		/// </summary>
		public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
		{
            decimal valueAsNumber = new decimal();
            if (Utils.ParseDecimal(inValue, out valueAsNumber) && ExpectsANumber)
            {
            decimal result = new decimal();
				string str = inTestProposedAnswer ? ( this.ProposedAnswer ?? "") : ( this.Answer ?? "" );
				if (decimal.TryParse(str, out result))
					return result.Equals(valueAsNumber);
					
				}

			if (inTestProposedAnswer)
				return (this.ProposedAnswer ?? "").ToLower() == (inValue ?? "").ToLower();
			return (this.Answer ?? "").ToLower() == (inValue ?? "").ToLower();
		}

		/// <summary>
		/// Returns false when either side fails to parse, so a non-numeric answer is neither less
		/// than nor greater than any value.
		/// </summary>
		public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
		{
			decimal actual = new decimal();
			decimal value = new decimal();

			if (!Utils.ParseDecimal(inValue, out value))
				return false;

			if (!(inTestProposedAnswer ? decimal.TryParse(this.ProposedAnswer, out actual) : decimal.TryParse(this.Answer, out actual)))
				return false;

			return (actual < value);
		}

		public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
		{
			decimal actual = new decimal();
			decimal value = new decimal();

			if (!Utils.ParseDecimal(inValue, out value))
				return false;

			if( !(inTestProposedAnswer ? decimal.TryParse(this.ProposedAnswer, out actual) : decimal.TryParse(this.Answer, out actual)))
				return false;

			return (actual > value);
		}

		/// <summary>
		/// inType is a flag set, so passing both flags clears both answers. The fields are written
		/// directly, so no change events are raised.
		/// </summary>
		public override void Clear(QuestionareQuestionAnswerType inType)
		{
			if((inType & QuestionareQuestionAnswerType.Answer) == QuestionareQuestionAnswerType.Answer)
				_answer = string.Empty;

			if ((inType & QuestionareQuestionAnswerType.ProposedAnswer) == QuestionareQuestionAnswerType.ProposedAnswer)
				_proposedAnswer = string.Empty;
		}

		public override bool HasProposedAnswer()
		{
			return !string.IsNullOrEmpty(_proposedAnswer);
		}

		/// <summary>
		/// Tests the proposed answer, not the committed one, and returns the first failing result
		/// in Values order, tagged with this question.
		/// </summary>
		protected override ValidationResult DoValidate()
		{
			foreach (IQuestionareQuestionValidator validator in this.Validators.Values)
			{
				ValidationResult result = validator.IsValid(this.ProposedAnswer);
				if (!result.IsValid)
				{
					result.Question = this;
					return result;
				}
			}
			return new ValidationResult(true, string.Empty);
		}

		/// <summary>
		/// Status starts as Passed or NotAnswered, depending on whether a proposed answer exists.
		/// Any failing pass/fail validator then changes it to Failed, even when nothing was
		/// entered.
		/// </summary>
		protected override void DoPassFail()
		{
            _answerStatus = HasProposedAnswer()
                ? QuestionareQuestionAnswerStatus.Passed
                : QuestionareQuestionAnswerStatus.NotAnswered;

			if (this.PassFailValidators.Count == 0)
				return;

			foreach (ValidatorBase validator in this.PassFailValidators.Values)
			{
				if (!validator.IsValid(this.ProposedAnswer).IsValid)
				{
					_answerStatus = QuestionareQuestionAnswerStatus.Failed;
					return;
				}
			}
		}

		#endregion

		#region Public Properties

		// Read/Write values
		public bool PasswordProtected
		{
			get { return _passwordProtected; }
			set
			{
				_passwordProtected = value;
				RaisePropertyChangedEvent("PasswordProtected");
			}
		}

		public bool IsMultiline
		{
			get { return _isMultiline; }
			set
			{
				_isMultiline = value;
				RaisePropertyChangedEvent("IsMultiline");
			}
		}

		public string TrimFromEnd
		{
			get { return _trimFromEnd; }
			set
			{
				_trimFromEnd = value;
				RaisePropertyChangedEvent("TrimFromEnd");
			}
		}

		public string ProposedAnswer
		{
			get { return _proposedAnswer; }
			// Trims every character in TrimFromEnd; for example, TrimFromEnd "." turns "12.." into
			// "12". Only a real change raises the event and empties Answer, so the answer must
			// then be committed again through DoSetAnswer.
			set
			{
				var proposedAnswer = value;
				if (!string.IsNullOrEmpty(this.TrimFromEnd))
				{
					var charsToRemove = TrimFromEnd.ToCharArray();
					proposedAnswer = proposedAnswer.TrimEnd(charsToRemove);
				}
				if (_proposedAnswer != proposedAnswer)
				{
					_proposedAnswer = proposedAnswer;
					RaisePropertyChangedEvent("ProposedAnswer");
					this.Answer = string.Empty;
				}
			}
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Commits by copying the proposed answer into Answer, which raises Answer's change event.
		/// </summary>
		protected override void DoSetAnswer()
		{
			this.Answer = this.ProposedAnswer;
		}

		/// <summary>
		/// Returns the highest Score among scoring validators that carry one, or 0 when there are
		/// none or every score is zero or negative.
		/// </summary>
		protected decimal GetMaximumScore()
		{
			decimal result = 0M;
			foreach (IQuestionareQuestionValidator validator in _scoringValidators.Values)
			{
				if (validator is IQuestionareQuestionValidatorWithScore)
				{
					IQuestionareQuestionValidatorWithScore scoreValidator = (IQuestionareQuestionValidatorWithScore)validator;
					if (scoreValidator.Score > result)
						result = scoreValidator.Score;
				}
			}
			return result;
		}

		/// <summary>
		/// The report value is the committed Answer, and the score comes from the first scoring
		/// validator with a score that accepts it, or 0 if none does. A positive default score has
		/// that score deducted: a default of 10 and a matched score of 3 give 7 of 10. Otherwise
		/// the score is added to the default, and the possible score comes from GetMaximumScore. If
		/// the first parent element's ScoreStartsAt is above zero, the total is negated, so 7
		/// becomes -7.
		/// </summary>
		protected override void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements)
		{
			inResult.Value = (Answer);

			if (!ReportedElementHelper.GetScoringEnabled(this.ScoringEnabled, inParentScoreElements))
				return;

			decimal questionScore = 0M;

			foreach (IQuestionareQuestionValidator adder in _scoringValidators.Values)
			{
				if (adder is IQuestionareQuestionValidatorWithScore && adder.IsValid(Answer).IsValid)
				{
					questionScore = ((IQuestionareQuestionValidatorWithScore)adder).Score;
					break;
				}
			} 

			decimal defaultScore = ReportedElementHelper.GetDefaultQuestionValue(this.DefaultQuestionScore, inParentScoreElements);
			if (defaultScore > 0)
			{
				inResult.TotalScore = defaultScore - questionScore;
				inResult.TotalPossibleScore =defaultScore;
			}
			else
			{
				inResult.TotalScore = defaultScore + questionScore;
				inResult.TotalPossibleScore = GetMaximumScore();
			}

			if (inParentScoreElements != null && inParentScoreElements.Count > 0)
			{
				if (inParentScoreElements[0].ScoreStartsAt.HasValue)
				{
					if (inParentScoreElements[0].ScoreStartsAt.Value > 0)
							inResult.TotalScore = inResult.TotalScore * (-1);
				}
			}
		}
		#endregion
	}}
