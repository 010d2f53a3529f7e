/*
 * A multi-answer answer is a choice option that also carries a correctness flag. The flag raises a
 * property change when set, is written as one extra XML attribute after the base attributes, and
 * takes part in equality. An answer built from a resource answer-list item copies that item's
 * IsCorrect.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    [Serializable]
    public class MultiAnswerQuestionareAnswer : MultiChoiceQuestionareOption, Cosmos.Questionare.IMultiAnswerQuestionareAnswer, Cosmos.Questionare.IIndexedDictionaryItem
    {

        string _currentLanguage;
        string _defaultLanguage;

        public MultiAnswerQuestionareAnswer()
        {
            _defaultLanguage = _currentLanguage = Cosmos.Questionare.Questionare.DefaultLanguage;
        }

        public MultiAnswerQuestionareAnswer(string inText, string inValue) 
            : base(inText, inValue)
        {
            _defaultLanguage = _currentLanguage = Cosmos.Questionare.Questionare.DefaultLanguage;
        }

        public MultiAnswerQuestionareAnswer(ResourceDataTypes.AnswerListDataItem inItem)
            : base(inItem)
        {
            IsCorrect = inItem.IsCorrect;
        }

        #region IMultiAnswerQuestionareAnswer Members

        /// <summary>
        /// Defaults to true, so an answer counts as correct unless a resource item, the setter or a
        /// saved attribute says otherwise.
        /// </summary>
        bool _isCorrect = true;
        public bool IsCorrect
        {
            get
            {
                return _isCorrect;
            }
            set
            {
                _isCorrect = value;

                // property change
                RaisePropertyChangedEvent("IsCorrect");
            }
        }

        #endregion

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // Boolean.ToString writes "True" or "False", and Boolean.Parse in ReadAttributes
            // accepts both.
            writer.WriteAttributeString("IsCorrect", _isCorrect.ToString());
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);

            string isCorrect = reader.GetAttribute("IsCorrect");
            // A missing or empty attribute keeps the default of true. Any other non-boolean text
            // makes Boolean.Parse throw FormatException.
            if (!String.IsNullOrEmpty(isCorrect))
            {
                _isCorrect = Boolean.Parse(isCorrect);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            MultiAnswerQuestionareAnswer inTest = obj as MultiAnswerQuestionareAnswer;
            if (inTest == null)
                return false;

            return (
                base.Equals(obj)
                && this.IsCorrect == inTest.IsCorrect
                );
        }

        /// <summary>
        /// Hashing uses only the base, so two answers that differ only in IsCorrect share a hash
        /// while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

    }
}
