/*
 * Base class for answer validators. Each new validator gets a fresh Guid as its Id and that Guid's
 * text as its Name, and subclasses supply IsValid.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Cosmos.Questionare.Validators
{
    public abstract class ValidatorBase : IndexDictionaryItemBase, IQuestionareQuestionValidator
    {
        public ValidatorBase()
        {
            Id = Guid.NewGuid();
            Name = Id.ToString();
        }

        public abstract ValidationResult IsValid(string inValue);
    }
}
