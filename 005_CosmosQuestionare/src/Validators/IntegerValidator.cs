/*
 * Checks that text is an integer within optional inclusive bounds, and carries a Score. Each bound
 * can be a fixed value or a variable expression resolved through the questionnaire's
 * VariableManager. IsValid puts the resolved values into the bound fields for one check by
 * IsIntegersValid and then restores the fixed ones. DoReadXml takes the questionnaire from the
 * serialization context, which lets expressions resolve later. WriteXml writes only the bounds and
 * expressions that are set, plus the Score.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Globalization;

namespace Cosmos.Questionare.Validators
{
    public class IntegerValidator : ValidatorBase, IQuestionareQuestionValidatorWithScore
    {
        /// <summary>
        /// Fixed bounds, where null means no limit on that side.
        /// </summary>
        protected int? _minValue = null;
        protected int? _maxValue = null;

        /// <summary>
        /// Variable names resolved at validation time. Null or empty means the fixed bound is used.
        /// </summary>
        protected string _minValueExpression = null;
        protected string _maxValueExpression = null;

        /// <summary>
        /// Needed only for expressions; when it is null, expressions are ignored.
        /// </summary>
        protected Questionare _questionare = null;

        public Questionare Questionare
        {
            get
            {
                return _questionare;
            }

            set
            {
                _questionare = value;
            }
        }

        public int? MinValue
        {
            get { return _minValue; }
            set { _minValue = value; }
        }

        public int? MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        public string MinValueExpression
        {
            get
            {
                return _minValueExpression;
            }
            set
            {
                _minValueExpression = value;
            }
        }

        public string MaxValueExpression
        {
            get
            {
                return _maxValueExpression;
            }
            set
            {
                _maxValueExpression = value;
            }
        }

        public override ValidationResult IsValid(string inValue)
        {
            // Expression bounds are resolved on every call and override the fixed bounds for
            // this call only; the fixed bounds are restored afterwards.
            int? fixedMinValue = _minValue;
            int? fixedMaxValue = _maxValue;
            // Without a questionnaire, the expressions are skipped and only the fixed bounds
            // apply.
            if (_questionare != null)
            {
                if (!string.IsNullOrEmpty(_minValueExpression))
                {
                    // A name the variable manager cannot resolve leaves the fixed bound in place.
                    // Example: with MinValue 5 and an expression whose value is "10", this call
                    // checks against 10.
                    var variable = _questionare.VariableManager.ResolveVariableName(_minValueExpression);
                    if (variable != null)
                    {
                        int expVarIntValue = int.MinValue;
                        // If the variable's value does not parse as an integer, the fixed bound
                        // is used.
                        if (Utils.ParseInt(variable.Value, out expVarIntValue))
                        {
                            _minValue = expVarIntValue;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(_maxValueExpression))
                {
                    var variable = _questionare.VariableManager.ResolveVariableName(_maxValueExpression);
                    if (variable != null)
                    {
                        int expVarIntValue = int.MaxValue;
                        // As with the minimum, a value that does not parse keeps the fixed
                        // maximum.
                        if (Utils.ParseInt(variable.Value, out expVarIntValue))
                        {
                            _maxValue = expVarIntValue;
                        }
                    }
                }
            }

            try
            {
                return IsIntegersValid(inValue);
            }
            finally
            {
                // Restoring in finally, even when the check throws, keeps resolved values out of
                // the fields that WriteXml persists. It also means the next call starts from the
                // fixed bounds again.
                _minValue = fixedMinValue;
                _maxValue = fixedMaxValue;
            }
        }

        private ValidationResult IsIntegersValid(string inValue)
        {
            // Empty input is accepted only when neither bound is set. With any bound set, the
            // input must still pass Utils.ParseInt.
            if ((_minValue == null) && (_maxValue == null) && (string.IsNullOrEmpty(inValue)))
                return new ValidationResult (true, string.Empty);

            int value = -1;

            if (Utils.ParseInt(inValue, out value) == false)
                return new ValidationResult (false, "Specified value is not a valid integer");

            // Bounds are inclusive. With bounds of 1 to 10, "10" passes and "11" fails as above
            // the maximum.
            if ((_minValue != null) && (value < _minValue.Value))
                return new ValidationResult(false, "Specified value is below minimum allowed value");

            if ((_maxValue != null) && (value > _maxValue.Value))
                return new ValidationResult(false, "Specified value is above maximum allowed value");

            return new ValidationResult(true, string.Empty);
        }

        public decimal Score
        {
            get;
            set;
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            // Only fixed bounds that are not null are written, and the expressions go into their
            // own attributes.
            if (_minValue != null)
                writer.WriteAttributeString("MinValue", _minValue.Value.ToString());

            if (_maxValue != null)
                writer.WriteAttributeString("MaxValue", _maxValue.Value.ToString());

            if (!string.IsNullOrEmpty(_minValueExpression))
                writer.WriteAttributeString("MinValueExpression", _minValueExpression);

            if (!string.IsNullOrEmpty(_maxValueExpression))
                writer.WriteAttributeString("MaxValueExpression", _maxValueExpression);

            // Invariant culture keeps the decimal separator the same on every machine.
            writer.WriteAttributeString("Score", Score.ToString(CultureInfo.InvariantCulture));
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            SerializationContext context = SerializationContext.GetContext(reader);

            // The questionnaire is taken only when the context supplies one, and it must be a
            // Questionare or the cast throws.
            if (context != null)
            {
                if (context.Questionare != null)
                {
                    _questionare = (Questionare) context.Questionare;
                }
            }

            //Read attributes
            string value = reader.GetAttribute("MinValue");

            // A missing bound leaves the current value, and one that is present must be valid for
            // int.Parse.
            if (string.IsNullOrEmpty(value) == false)
                _minValue = int.Parse(value);

            value = reader.GetAttribute("MaxValue");

            if (string.IsNullOrEmpty(value) == false)
                _maxValue = int.Parse(value);

            //expression
            value = reader.GetAttribute("MinValueExpression");
            if (string.IsNullOrEmpty(value) == false)
            {
                _minValueExpression = value;
            }

            value = reader.GetAttribute("MaxValueExpression");
            if (string.IsNullOrEmpty(value) == false)
            {
                _maxValueExpression = value;
            }

            value = reader.GetAttribute("Score");

            if (string.IsNullOrEmpty(value) == false)
            {
                decimal convertedValue;

                // The result of Utils.ParseDecimal is not checked, so Score gets whatever value
                // the out parameter holds.
                Utils.ParseDecimal(value, out convertedValue);

                this.Score = convertedValue;
            }
        }
    }
}
