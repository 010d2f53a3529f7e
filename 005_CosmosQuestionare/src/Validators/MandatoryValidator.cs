/*
 * A text validator whose MinLength of 1 makes null or empty answers fail as required.
 */
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Cosmos.Questionare.Validators
{
    public class MandatoryValidator : TextValidator
    {
        public MandatoryValidator() : base()
        {
            this.MinLength = 1;
        }
    }
}
