/*
 * Defines a free-text question answered with a temperature. The answer is handled as a decimal for
 * comparison and validation, and optional stable-value bounds, a capture flag and a Fahrenheit
 * switch are kept as XML attributes. Comparisons parse both sides with invariant culture and
 * return false if either side fails. When DoValidationInFahrenheit is set, DoPassFail treats the
 * proposed answer and the bounds of each DecimalValidator as Celsius, converts them to whole
 * Fahrenheit degrees and checks copies of those validators; otherwise the base pass/fail logic
 * runs. CtoF and FtoC are public static converters that round to one decimal place.
 */
using System;
using System.Linq;
using Cosmos.Questionare;
using System.Xml;
using Cosmos.Questionare.Validators;

namespace Cosmos.Questionare
{
	public class TemperatureProbeQuestionareQuestion : FreeTextQuestionareQuestion
	{
    public const string ManualAnswerSource = "manual";
    public const string TempProbeAnswerSource = "probe";
    public const string TempInfraRedAnswerSource = "ir";

    private bool _autoNextOnCapture = false;

    private bool _doValidationInFahrenheit = false;

    private decimal? _minStableValue = null;
    private decimal? _maxStableValue = null;

    public TemperatureProbeQuestionareQuestion() : base(){}
    public TemperatureProbeQuestionareQuestion(string inText) : base(inText){}

    public bool AutoNextOnCapture
    {
      get
      {
        return _autoNextOnCapture;
      }
    }

    public override AnswerValueTextPair ProposedAnswerStrings
    {
      get
      {
        return new AnswerValueTextPair{Text = this._proposedAnswer, Value = this._proposedAnswer};
      }
    }

    /// <summary>
    /// Numeric equality, so "20.0" equals "20"; the proposed answer is used when
    /// inTestProposedAnswer is true, otherwise the committed Answer.
    /// </summary>
    public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
    {
      decimal testDec;
      testDec = 0;
      if(!Utils.ParseDecimal(inValue, out testDec))
      {
        return false;
      }
      decimal aVal;
      if(inTestProposedAnswer)
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.ProposedAnswer, out aVal))
        {
          return false;
        }
      }
      else
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.Answer, out aVal))
        {
          return false;
        }
      }
      return aVal == testDec;
    }

    /// <summary>
    /// Parses the same way as IsAnswerEqualTo, and any parse failure gives false, so a non-numeric
    /// answer is neither less than, greater than nor equal to anything.
    /// </summary>
    public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
    {
      decimal testDec;
      testDec = 0;
      if(!Utils.ParseDecimal(inValue, out testDec))
      {
        return false;
      }
      decimal aVal;
      if(inTestProposedAnswer)
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.ProposedAnswer, out aVal))
        {
          return false;
        }
      }
      else
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.Answer, out aVal))
        {
          return false;
        }
      }
      return aVal < testDec;
    }

    public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
    {
      decimal testDec;
      testDec = 0;
      if(!Utils.ParseDecimal(inValue, out testDec))
      {
        return false;
      }
      decimal aVal;
      if(inTestProposedAnswer)
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.ProposedAnswer, out aVal))
        {
          return false;
        }
      }
      else
      {
        aVal = 0;
        if(!Utils.ParseDecimal(this.Answer, out aVal))
        {
          return false;
        }
      }
      return aVal > testDec;
    }

    /// <summary>
    /// Stays null unless ReadAttributes found a MinStableValue attribute that parses.
    /// </summary>
    public decimal? MinStableValue
    {
      get
      {
        return _minStableValue;
      }
    }
    
    public decimal? MaxStableValue
    {
      get
      {
        return _maxStableValue;
      }
    }

    public bool DoValidationInFahrenheit
    {
      get
      {
        return _doValidationInFahrenheit;
      }
      set
      {
        _doValidationInFahrenheit = value;
      }
    }

    /// <summary>
    /// Example: 37 gives 37*9/5+32 = 98.6; a null input gives null.
    /// </summary>
    public static decimal? CtoF(decimal? celsius)
    {
        if (!celsius.HasValue)
        {
            return null;
        }

        return Math.Round(celsius.Value * 9m / 5m + 32m, 1);
    }

    /// <summary>
    /// Example: 98.6 gives (98.6-32)*5/9 = 37.0.
    /// </summary>
    public static decimal? FtoC(decimal? fahrenheit)
    {
        if (!fahrenheit.HasValue)
        {
            return null;
        }

        return Math.Round((fahrenheit.Value - 32m) * 5m / 9m, 1);
    }

    protected override void WriteAttributes(XmlWriter writer)
    {
      base.WriteAttributes(writer);
      writer.WriteAttributeString("AutoNextOnCapture", this._autoNextOnCapture.ToString());
      // The bounds and the Fahrenheit flag are written only when set, which matches ReadAttributes
      // treating a missing attribute as unset.
      if(_minStableValue.HasValue)
      {
        writer.WriteAttributeString("MinStableValue", _minStableValue.ToString());
      }
      if(_maxStableValue.HasValue)
      {
        writer.WriteAttributeString("MaxStableValue", _maxStableValue.ToString());
      }
      if(_doValidationInFahrenheit)
      {
        writer.WriteAttributeString("DoValidationInF", _doValidationInFahrenheit.ToString());
      }
    }

    /// <summary>
    /// Any invariant-culture decimal passes; an empty or non-numeric proposed answer fails with a
    /// message tied to this question.
    /// </summary>
    protected override ValidationResult DoValidate()
    {
      ValidationResult aResult = new ValidationResult(true, string.Empty);
      aResult.Question = this;
      decimal test;
      test = 0;
      if(!decimal.TryParse(ProposedAnswer, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out test))
      {
        aResult = new ValidationResult(false, "Value must be a temperature");
        aResult.Question = this;
      }
      return aResult;
    }

    protected override void ReadAttributes(XmlReader reader)
    {
      base.ReadAttributes(reader);
      string aValue = reader.GetAttribute("AutoNextOnCapture");
      if(aValue != null)
      {
        // Boolean.Parse throws on any text other than a true/false string.
        _autoNextOnCapture = Boolean.Parse(aValue);
      }
      else
      {
        _autoNextOnCapture = false;
      }
      // A bound that is missing or does not parse leaves its field unchanged, which is null for a
      // new question.
      TryDecimalAttributeRead(reader, "MinStableValue", ref _minStableValue);
      TryDecimalAttributeRead(reader, "MaxStableValue", ref _maxStableValue);

      aValue = reader.GetAttribute("DoValidationInF");
      if (aValue != null)
      {
          _doValidationInFahrenheit = Boolean.Parse(aValue);
      } else
      {
          _doValidationInFahrenheit = false;
      }
    }

    protected override void DoPassFail()
    {
      if(!this.DoValidationInFahrenheit)
      {
        base.DoPassFail();
        return;
      }
      // Starts as Passed when there is a proposed answer and Unanswered otherwise; with no
      // validators this is the final status.
      this._answerStatus = (HasProposedAnswer() == true) ? QuestionareQuestionAnswerStatus.Passed : QuestionareQuestionAnswerStatus.Unanswered;
      if(this.PassFailValidators.Count == 0)
      {
        return;
      }
      string val = this.ProposedAnswer;
      if (!string.IsNullOrEmpty(this.ProposedAnswer))
      {
        decimal testdec;
        if(Decimal.TryParse(this.ProposedAnswer, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out testdec))
        {
          // Example: 37 becomes 98.6 through CtoF, Math.Round gives 99, and the result is the
          // string "99.0"; a non-numeric answer is passed on unchanged.
          val = Math.Round(CtoF(testdec).Value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
      }
      foreach (IQuestionareQuestionValidator aValidator in this.PassFailValidators.Values)
      {
        ValidationResult aResult = null;
					if(aValidator is DecimalValidator)
					{
						DecimalValidator dv = ((DecimalValidator)aValidator);
						// A copy is checked so the question's stored validator keeps its Celsius
						// bounds; on the copy a bound of 20 becomes 68.
						DecimalValidator clone = new DecimalValidator();
						clone.Questionare = dv.Questionare;
						clone.Score = dv.Score;
						clone.MinValue = dv.MinValue;
						clone.MaxValue = dv.MaxValue;
						clone.MinValueExpression = dv.MinValueExpression;
						clone.MaxValueExpression = dv.MaxValueExpression;
						if(clone.MinValue.HasValue)
						{
							clone.MinValue = Math.Round(CtoF(clone.MinValue).Value);
						}
						if(clone.MaxValue.HasValue)
						{
							clone.MaxValue = Math.Round(CtoF(clone.MaxValue).Value);
						}
						aResult = clone.IsValid(val);
					}
					else
					{
						// Validators of other types see the original answer text, not the
						// Fahrenheit value.
						aResult = aValidator.IsValid(this.ProposedAnswer);
					}
        // The first validator that fails sets Failed and stops the loop; validators run in the
        // order of PassFailValidators.Values.
        if(!aResult.IsValid)
        {
          this._answerStatus = QuestionareQuestionAnswerStatus.Failed;
          return;
        }
      }
    }

    /// <summary>
    /// Returns true only when the attribute exists and parses, and writes storage only in that
    /// case.
    /// </summary>
    private bool TryDecimalAttributeRead(XmlReader reader, string attributeName, ref decimal? storage)
    {
      
      string val = reader.GetAttribute(attributeName);
      if(val != null)
      {
        decimal thisVal;
        thisVal = 0;
        if(decimal.TryParse(val, out thisVal))
        {
          storage = thisVal;
          return true;
        }
      }
      return false;
    }

    protected override void ConfigureReportResult(ReportedResult inResult, System.Collections.Generic.List<IReportedElement> inParentScoreElements)
    {
      base.ConfigureReportResult(inResult, inParentScoreElements);
      // A reported result with no value falls back to the proposed answer.
      if(string.IsNullOrEmpty(inResult.Value) == true && this.HasProposedAnswer() == true)
      {
        inResult.Value = this.ProposedAnswer;
      }
    }

	}
}
