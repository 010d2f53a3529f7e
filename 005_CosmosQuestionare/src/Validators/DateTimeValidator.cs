/*
 * Checks a text answer against an optional earliest and latest date, carries a score, and
 * round-trips those settings through XML attributes. IsValid parses with Utils.ParseDate and, when
 * that fails, with DateTime.TryParse, then tests the bounds. WriteXml stores the bounds in
 * DateTimeQuestionareQuestion.DateTimeFormat, and DoReadXml reads them back through the same
 * Utils.ParseDate.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Cosmos.Questionare.Validators
{
    /// <summary>
    /// Validates an answer as a date and time inside optional bounds. The answer may come in
    /// DateTimeQuestionareQuestion.DateTimeFormat or in the current culture's format.
    /// </summary>
    public class DateTimeValidator : ValidatorBase, IQuestionareQuestionValidatorWithScore
    {
        /// <summary>
        /// Bounds are protected and have no setter here, so outside subclasses only DoReadXml fills
        /// them; null leaves that side open.
        /// </summary>
        protected DateTime? _minValue = null;
        protected DateTime? _maxValue = null;

        public decimal Score
        {
            get;
            set;
        }

        public override ValidationResult IsValid(string inValue)
        {
            // An empty answer passes only when neither bound is set; with any bound it goes on to
            // parsing.
            if ((_minValue == null) && (_maxValue == null) && (string.IsNullOrEmpty(inValue)))
                return new ValidationResult(true, string.Empty);

            DateTime value;
            if (!Utils.ParseDate(inValue, out value) && !DateTime.TryParse(inValue, out value))
                return new ValidationResult(false, "Specified value is not a valid date");

            // Both checks are strict, so the bounds are inclusive: an answer equal to the minimum
            // passes, and one tick earlier fails.
            if ((_minValue != null) && (value < _minValue.Value))
                return new ValidationResult(false, "Specified date is before the earliest allowed date");

            if ((_maxValue != null) && (value > _maxValue.Value))
                return new ValidationResult(false, "Specified date is after the latest allowed date");

            return new ValidationResult(true, string.Empty);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            if (_minValue != null)
                writer.WriteAttributeString("MinValue", _minValue.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture));

            if (_maxValue != null)
                writer.WriteAttributeString("MaxValue", _maxValue.Value.ToString(DateTimeQuestionareQuestion.DateTimeFormat, CultureInfo.InvariantCulture));

            // Score is always written, even when zero.
            writer.WriteAttributeString("Score", Score.ToString(CultureInfo.InvariantCulture));
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            DateTime date;
            // A bound is replaced only when its attribute parses, so a missing or unreadable
            // attribute leaves the field as it was.
            if (Utils.ParseDate(reader.GetAttribute("MinValue"), out date))
                _minValue = date;

            if (Utils.ParseDate(reader.GetAttribute("MaxValue"), out date))
                _maxValue = date;

            string value = reader.GetAttribute("Score");
            if (string.IsNullOrEmpty(value) == false)
            {
                decimal convertedValue;
                Utils.ParseDecimal(value, out convertedValue);
                this.Score = convertedValue;
            }
        }
    }
}
