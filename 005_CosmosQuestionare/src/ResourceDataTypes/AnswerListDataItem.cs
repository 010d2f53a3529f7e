/*
 * An answer option that adds an IsCorrect flag, defaulting to true, to the multiple-choice option
 * it extends. The flag is written after the base attributes and read back the same way. A missing
 * or empty attribute keeps true, and any other text must be a bool.Parse value such as True or
 * False.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace Cosmos.Questionare.ResourceDataTypes
{
    public class AnswerListDataItem : MultiChoiceQuestionareOption
    {
        public AnswerListDataItem()
            : base() 
        { }

        public AnswerListDataItem(String inText, String inValue)
            : base(inText, inValue)
        { }

        private bool _isCorrect = true;

        public bool IsCorrect
        {
            get { return _isCorrect; }

            set 
            {
                _isCorrect = value;

                RaisePropertyChangedEvent("IsCorrect");
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            writer.WriteAttributeString("IsCorrect", _isCorrect.ToString());
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);

            string value = reader.GetAttribute("IsCorrect");

            if (string.IsNullOrEmpty(value) == false)
                _isCorrect = bool.Parse(value);
        }
    }
}
