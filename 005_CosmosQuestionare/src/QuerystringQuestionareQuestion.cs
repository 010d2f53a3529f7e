/*
 * Extends the multi-answer question with a URL and a show-answer flag. Both raise property changes
 * when set and are round-tripped as XML attributes. Committing answers also copies every answer
 * into the option list.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    [Serializable]
    public class QuerystringQuestionareQuestion : MultiAnswerQuestionareQuestion, IQuerystringQuestionareQuestion
    {
        protected string _url;
        protected bool _showAnswer;

        #region Properties

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
                RaisePropertyChangedEvent("Url");
            }
        }

        public bool ShowAnswer
        {
            get
            {
                return _showAnswer;
            }
            set
            {
                _showAnswer = value;
                RaisePropertyChangedEvent("ShowAnswer");
            }
        }

        #endregion Properties

        protected override void DoSetAnswer()
        {
            // The base commit runs first; then each answer in Answers.Values is appended to
            // Options.
            base.DoSetAnswer();

            // Add each answer to the options list.
            foreach (MultiAnswerQuestionareAnswer answer in Answers.Values)
            {
                Options.Add(answer);
            }
        }

        #region Interface Hooks

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            // ShowAnswer is written through bool.ToString as "True" or "False", which bool.Parse
            // reads back.
            writer.WriteAttributeString("Url", _url);
            writer.WriteAttributeString("ShowAnswer", _showAnswer.ToString());
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);
            // A missing Url attribute leaves the field null, while a missing ShowAnswer keeps the
            // current value. Text other than true or false makes bool.Parse throw.
            _url = reader.GetAttribute("Url");
            string attributeValue = reader.GetAttribute("ShowAnswer");
            if (attributeValue != null)
            {
                _showAnswer = bool.Parse(attributeValue);
            }
        }

        #endregion Interface Hooks

    }
}
