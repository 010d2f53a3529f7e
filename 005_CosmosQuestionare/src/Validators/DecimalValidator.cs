/*
 * Checks a text answer as a decimal number against a lower and an upper bound and carries a score.
 * Each bound may be a fixed value, a variable of the owning questionnaire, or both. IsValid first
 * works out the bounds in effect for this call, preferring a resolvable numeric variable over the
 * fixed value, and then tests emptiness, parsing and range. The questionnaire that makes variable
 * bounds work is set through Questionare or taken from the SerializationContext in DoReadXml;
 * without it the expressions are ignored. WriteXml and DoReadXml round-trip every setting as
 * attributes.
 */
using System.Globalization;
using System.Xml;

namespace Cosmos.Questionare.Validators
{
    /// <summary>
    /// Validates an answer as a number inside optional bounds, like IntegerValidator for decimals;
    /// the bounds can come from fixed values or from questionnaire variables named by an
    /// expression.
    /// </summary>
    public class DecimalValidator : ValidatorBase, IQuestionareQuestionValidatorWithScore
    {
        protected decimal? _minValue = null;
        protected decimal? _maxValue = null;

        protected string _minValueExpression = null;
        protected string _maxValueExpression = null;

        /// <summary>
        /// Needed only to resolve the two expressions; when it is null, IsValid uses the fixed
        /// bounds alone.
        /// </summary>
        protected Questionare _questionare = null;

        public Questionare Questionare
        {
            get { return _questionare; }
            set { _questionare = value; }
        }

        public decimal? MinValue
        {
            get { return _minValue; }
            set { _minValue = value; }
        }

        public decimal? MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        public string MinValueExpression
        {
            get { return _minValueExpression; }
            set { _minValueExpression = value; }
        }

        public string MaxValueExpression
        {
            get { return _maxValueExpression; }
            set { _maxValueExpression = value; }
        }

        public decimal Score
        {
            get;
            set;
        }

        public override ValidationResult IsValid(string inValue)
        {
            // As in IntegerValidator, a resolved expression overrides the fixed bound for this
            // call only.
            decimal? minValue = _minValue;
            decimal? maxValue = _maxValue;
            // Each call reads the variables again, so a bound follows later changes to its
            // variable.
            if (_questionare != null)
            {
                decimal expValue;
                if (!string.IsNullOrEmpty(_minValueExpression))
                {
                    var variable = _questionare.VariableManager.ResolveVariableName(_minValueExpression);
                    // A missing variable or one whose value doesn't parse keeps the fixed bound:
                    // with MinValue 0 and the variable holding "5" the lower bound is 5, while
                    // with "abc" it stays 0.
                    if (variable != null && Utils.ParseDecimal(variable.Value, out expValue))
                    {
                        minValue = expValue;
                    }
                }
                if (!string.IsNullOrEmpty(_maxValueExpression))
                {
                    var variable = _questionare.VariableManager.ResolveVariableName(_maxValueExpression);
                    if (variable != null && Utils.ParseDecimal(variable.Value, out expValue))
                    {
                        maxValue = expValue;
                    }
                }
            }

            // Emptiness is judged after resolution, so an empty answer passes only when no bound,
            // fixed or resolved, is in effect.
            if ((minValue == null) && (maxValue == null) && (string.IsNullOrEmpty(inValue)))
                return new ValidationResult(true, string.Empty);

            decimal value;

            if (Utils.ParseDecimal(inValue, out value) == false)
                return new ValidationResult(false, "Specified value is not a valid number");

            // Strict comparisons make both bounds inclusive: with bounds 5 and 10, "5" and "10"
            // pass, while "4.99" fails as below the minimum.
            if ((minValue != null) && (value < minValue.Value))
                return new ValidationResult(false, "Specified value is below minimum allowed value");

            if ((maxValue != null) && (value > maxValue.Value))
                return new ValidationResult(false, "Specified value is above maximum allowed value");

            return new ValidationResult(true, string.Empty);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            // Fixed bounds are written with the invariant culture, independent of the machine's
            // culture.
            if (_minValue != null)
                writer.WriteAttributeString("MinValue", _minValue.Value.ToString(CultureInfo.InvariantCulture));

            if (_maxValue != null)
                writer.WriteAttributeString("MaxValue", _maxValue.Value.ToString(CultureInfo.InvariantCulture));

            // Expressions are written only when non-empty, and DoReadXml ignores empty attributes
            // too, so an empty expression and a missing one come out the same.
            if (!string.IsNullOrEmpty(_minValueExpression))
                writer.WriteAttributeString("MinValueExpression", _minValueExpression);

            if (!string.IsNullOrEmpty(_maxValueExpression))
                writer.WriteAttributeString("MaxValueExpression", _maxValueExpression);

            writer.WriteAttributeString("Score", Score.ToString(CultureInfo.InvariantCulture));
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // The owning questionnaire comes from the serialization context; with no context, any
            // earlier Questionare value is kept.
            SerializationContext context = SerializationContext.GetContext(reader);
            if (context != null && context.Questionare != null)
            {
                _questionare = (Questionare)context.Questionare;
            }

            decimal convertedValue;
            string value = reader.GetAttribute("MinValue");
            // Each field changes only when its attribute is present and usable; otherwise it keeps
            // its previous value.
            if (Utils.ParseDecimal(value, out convertedValue))
                _minValue = convertedValue;

            value = reader.GetAttribute("MaxValue");
            if (Utils.ParseDecimal(value, out convertedValue))
                _maxValue = convertedValue;

            value = reader.GetAttribute("MinValueExpression");
            if (string.IsNullOrEmpty(value) == false)
                _minValueExpression = value;

            value = reader.GetAttribute("MaxValueExpression");
            if (string.IsNullOrEmpty(value) == false)
                _maxValueExpression = value;

            value = reader.GetAttribute("Score");
            if (string.IsNullOrEmpty(value) == false)
            {
                Utils.ParseDecimal(value, out convertedValue);
                this.Score = convertedValue;
            }
        }
    }
}
