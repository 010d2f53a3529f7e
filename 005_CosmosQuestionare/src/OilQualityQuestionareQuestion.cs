/*
 * Defines a free-text question whose answer is treated as a number: it is compared and validated
 * as a decimal parsed with invariant culture, and it carries one extra flag, AutoNextOnCapture,
 * kept as an XML attribute. WriteAttributes and ReadAttributes each call the base first and then
 * handle that flag, so both must use the same attribute name.
 */
using System;
using System.Linq;
using Cosmos.Questionare;
using System.Xml;

namespace Cosmos.Questionare
{
	public class OilQualityQuestionareQuestion : FreeTextQuestionareQuestion
	{
    public const string ManualAnswerSource = "manual";
    public const string TpmProbeAnswerSource = "tpmprobe";
    private bool _autoNextOnCapture = false;

    public OilQualityQuestionareQuestion() : base(){}
    public OilQualityQuestionareQuestion(string inText) : base(inText){}
    public bool AutoNextOnCapture
    {
      get
      {
        return _autoNextOnCapture;
      }
    }

    /// <summary>
    /// Text and value are both the raw proposed answer, so the shown reading is exactly what was
    /// entered.
    /// </summary>
    public override AnswerValueTextPair ProposedAnswerStrings
    {
      get
      {
        return new AnswerValueTextPair{Text = this._proposedAnswer, Value = this._proposedAnswer};
      }
    }

    /// <summary>
    /// Compares numerically, so "5.0" equals "5"; the proposed answer is used when
    /// inTestProposedAnswer is true, otherwise the committed Answer, and a parse failure on either
    /// side gives false.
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

    protected override void WriteAttributes(XmlWriter writer)
    {
      base.WriteAttributes(writer);
      writer.WriteAttributeString("AutoNextOnCapture", this._autoNextOnCapture.ToString());
    }

    protected override void ReadAttributes(XmlReader reader)
    {
      base.ReadAttributes(reader);
      string aValue = reader.GetAttribute("AutoNextOnCapture");
      if(aValue != null)
      {
        // Boolean.Parse accepts the "True"/"False" that WriteAttributes writes and throws on any
        // other text.
        _autoNextOnCapture = Boolean.Parse(aValue);
      }
      else
      {
        _autoNextOnCapture = false;
      }
    }

    /// <summary>
    /// Any invariant-culture decimal passes, since NumberStyles.Any is allowed; an empty or
    /// non-numeric proposed answer gives a failed result whose message is tied to this question.
    /// </summary>
    protected override ValidationResult DoValidate()
    {
      ValidationResult aResult = new ValidationResult(true, string.Empty);
      aResult.Question = this;
      decimal test;
      test = 0;
      if(!decimal.TryParse(ProposedAnswer, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out test))
      {
        aResult = new ValidationResult(false, "Value must be a TPM percentage");
        aResult.Question = this;
      }
      return aResult;
    }

	}
}
