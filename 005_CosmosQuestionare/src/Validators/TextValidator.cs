/*
 * Checks the length of an answer against optional inclusive minimum and maximum lengths, and
 * carries a Score. The bounds raise change events when set through their properties and are
 * written as attributes only when set. DoReadXml restores them directly into the fields.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Globalization;

namespace Cosmos.Questionare.Validators
{
    public class TextValidator : ValidatorBase, IQuestionareQuestionValidatorWithScore
    {
        public TextValidator()
        {
        }

        protected int? _minLength = null;
        protected int? _maxLength = null;

        public int? MinLength
        {
            get { return _minLength; }

            set
            {
                _minLength = value;
                RaisePropertyChangedEvent("MinLength");
            }
        }

        public int? MaxLength
        {
            get { return _maxLength; }
            
            set
            {
                _maxLength = value;
                RaisePropertyChangedEvent("MaxLength");
            }
        }

        public decimal Score
        {
            get;
            set;
        }

        public override ValidationResult IsValid(string inValue)
        {
            int length = 0;

            // Null counts as length 0. Otherwise the length is the string's count of UTF-16 chars.
            if (inValue != null)
                length = inValue.Length;

            // Any minimum that is set, even 0, rejects an empty answer with the required message
            // before the length checks run.
            if (length == 0 && _minLength != null)
                return new ValidationResult(false, "An answer is required");

            // Example: with MinLength 3, "ab" is too short and "abc" passes.
            if (_minLength != null && length < _minLength.Value)
                return new ValidationResult(false, "Specified value is too short");

            if (_maxLength != null && length > _maxLength.Value)
                return new ValidationResult(false, "Specified value is too long");

            return new ValidationResult(true, string.Empty);
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            if (_minLength != null)
                writer.WriteAttributeString("MinLength", _minLength.Value.ToString());

            if (_maxLength != null)
                writer.WriteAttributeString("MaxLength", _maxLength.Value.ToString());

            // Written with invariant culture so the decimal reads back the same on every machine.
            writer.WriteAttributeString("Score", Score.ToString(CultureInfo.InvariantCulture));
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            //Read attributes
            string value = reader.GetAttribute("MinLength");
            
            // Fields are set directly, so reading raises no change events. int.Parse throws on
            // malformed values.
            if (string.IsNullOrEmpty(value) == false)
                _minLength = int.Parse(value);
            
            value = reader.GetAttribute("MaxLength");
            
            if (string.IsNullOrEmpty(value) == false)
                _maxLength = int.Parse(value);

            value = reader.GetAttribute("Score");

            if (string.IsNullOrEmpty(value) == false)
            {
                decimal convertedValue;

                // As in IntegerValidator, Score takes the parsed value without checking whether
                // the parse succeeded.
                Utils.ParseDecimal(value, out convertedValue);

                this.Score = convertedValue;
            }
        }
    }
}
