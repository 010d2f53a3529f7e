/*
 * A choice option that holds a submitted value, texts per language, an optional score and two
 * flags about how that score is appended. Text reads and writes go through the current language,
 * which falls back to the default language. Reading XML takes the language from the serialization
 * context and stores each Text child under its Lang attribute. Score and both flags are written
 * only when a score exists, and read only when a Score attribute is present.
 * ConvertToSingleLanguage reduces the texts to one language and renames the option after that
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml;

namespace Cosmos.Questionare
{
    [Serializable]
    public class MultiChoiceQuestionareOption : IndexDictionaryItemBase, Cosmos.Questionare.IMultiChoiceQuestionareOption, Cosmos.Questionare.IIndexedDictionaryItem
    {
        private string _value;
        /// <summary>
        /// Texts keyed by language. The Text property, XML reading and ConvertToSingleLanguage all
        /// read or replace this dictionary.
        /// </summary>
        protected Dictionary<string,string> _texts = new Dictionary<string,string>();
        private string _currentLanguage;
        string _defaultLanguage;

        /// <summary>
        /// Both append flags default to true, and they stay true when read XML carries no flag
        /// attributes.
        /// </summary>
        public MultiChoiceQuestionareOption()
        {
            _appendScoreToActualScore = true;
            _appendScoreToPossibleScore = true;

            _defaultLanguage = _currentLanguage = Cosmos.Questionare.Questionare.DefaultLanguage;
        }

        /// <summary>
        /// Name is set to the value as well, so an option built this way is named after its value.
        /// The text is stored under the current language, which at this point is the default
        /// language.
        /// </summary>
        public MultiChoiceQuestionareOption(string inText, string inValue)
            : this()
        {
            this.Value = inValue;
            this.Name = inValue;
            this.Text = inText;
        }

        /// <summary>
        /// Copies the resource item's id, score, flags and IsCorrect on top of the text and value
        /// set by the chained constructor.
        /// </summary>
        public MultiChoiceQuestionareOption(ResourceDataTypes.AnswerListDataItem inItem)
            : this(inItem.Text, inItem.Value)
        {
            Id = inItem.Id;
            this.Score = inItem.Score;
            this._appendScoreToActualScore = inItem.AppendScoreToActualScore;
            this._appendScoreToPossibleScore = inItem.AppendScoreToPossibleScore;
            this.IsCorrectOption = inItem.IsCorrect;
        }

        internal Boolean IsCorrectOption { get; set; }
        internal Boolean IsIncorrectOption { get; set; }

        #region IMultiChoiceQuestionareOption Members

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text
        {
            // Falls back from the current language's text to the dictionary's first entry, and
            // then to "???". For example, with texts en "Yes" and fr "Oui" and current language
            // de, the first enumerated entry is returned.
            get
            {
                string outString;
                if (CurrentLanguage != null && _texts.ContainsKey(CurrentLanguage))
                    outString = _texts[CurrentLanguage];
                else if (_texts.Count() > 0)
                    outString = _texts.FirstOrDefault().Value;
                else
                    outString = "???";
                
                return outString;
            }
            set
            {
                SetText(value, CurrentLanguage);
                // property change
                RaisePropertyChangedEvent("Text");
            }
        }

        /// <summary>
        /// A null language means the current language, or the default when none is set; an existing
        /// text for that language is replaced.
        /// </summary>
        public void SetText(string text, string language=null)
        {
            if (language == null)
                language = _currentLanguage ?? _defaultLanguage;
            if (_texts.ContainsKey(language))
                _texts.Remove(language);
            _texts[language] = text;
        }

        public string CurrentLanguage
        {
            // Getting falls back to the default language while no current language is set, and
            // setting null restores that fallback.
            get { return _currentLanguage ?? _defaultLanguage; }
            set { _currentLanguage = value; }
        }


        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                // property change
                RaisePropertyChangedEvent("Value");
            }
        }

        /// <summary>
        /// Gets or sets the score.
        /// </summary>
        /// <value>
        /// The score.
        /// </value>
        public decimal? Score
        {
            get
            {
                return _score;
            }
            set
            {
                _score = value;
                // property change
                RaisePropertyChangedEvent("Score");
            }
        }
        private decimal? _score = null;

        /// <summary>
        /// Gets or sets a value indicating whether [append score to possible score].
        /// </summary>
        /// <value>
        /// <c>true</c> if [append score to possible score]; otherwise, <c>false</c>.
        /// </value>
        public bool AppendScoreToPossibleScore
        {
            get
            {
                return _appendScoreToPossibleScore;
            }
            set
            {
                _appendScoreToPossibleScore = value;
                // property change
                RaisePropertyChangedEvent("AppendScoreToPossibleScore");
            }
        }
        private bool _appendScoreToPossibleScore;

        /// <summary>
        /// Gets or sets a value indicating whether [append score to actual score].
        /// </summary>
        /// <value>
        /// <c>true</c> if [append score to actual score]; otherwise, <c>false</c>.
        /// </value>
        public bool AppendScoreToActualScore
        {
            get
            {
                return _appendScoreToActualScore;
            }
            set
            {
                _appendScoreToActualScore = value;
                // property change
                RaisePropertyChangedEvent("AppendScoreToActualScore");
            }
        }
        private bool _appendScoreToActualScore;

        #endregion

        /// <summary>
        /// The texts are replaced by the result for the given language, and Name becomes that
        /// language's text rather than the value. If the result has no entry for that language, the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            _texts = ApplySingleLanguageToMultiLanguageList(_texts, language);
            Name = _texts[language];
        }

        /// <summary>
        /// Value is taken as written, and is null when the attribute is missing.
        /// </summary>
        protected virtual void ReadAttributes(XmlReader reader)
        {
            // read base attributes
            this._value = reader.GetAttribute("Value");

            // see if we have a score
            string inScore = reader.GetAttribute("Score");
            if (!string.IsNullOrEmpty(inScore))
            {
                decimal parsedScore;
                // The score is parsed with the invariant culture first, then with the current
                // culture. For example, "1.5" succeeds at once, while "1,5" fails the invariant
                // parse and reads as 1.5 under a culture with a comma decimal separator. If
                // neither parse fits, decimal.Parse throws FormatException.
                if (!decimal.TryParse(inScore, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedScore))
                    parsedScore = decimal.Parse(inScore);
                this._score = parsedScore;
                
                // The flags are read only inside the score branch, matching WriteAttributes; when
                // absent, they keep their constructor default of true.
                string inAppendScoreToPossibleScore = reader.GetAttribute("AppendScoreToPossibleScore");
                if (!string.IsNullOrEmpty(inAppendScoreToPossibleScore))
                {
                    this._appendScoreToPossibleScore = bool.Parse(inAppendScoreToPossibleScore);
                }
                
                string inAppendScoreToActualScore = reader.GetAttribute("AppendScoreToActualScore");
                if (!string.IsNullOrEmpty(inAppendScoreToActualScore))
                {
                    this._appendScoreToActualScore = bool.Parse(inAppendScoreToActualScore);
                }
            }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // Attributes are read before ReadStartElement moves past the start tag, since they
            // belong to that tag.
            this.ReadAttributes(reader);

            SerializationContext c = SerializationContext.GetContext(reader);
            // Texts without a Lang attribute go under the questionnaire's selected language, else
            // the context's own language, else the language already set.
            if (c != null && c.Questionare != null)
                _currentLanguage = c.Questionare.SelectedLanguage;
            else if(c != null && c.Language != null)
                _currentLanguage = c.Language;
            reader.ReadStartElement();

            // Consecutive Text children are read until the next node is not a Text element, and a
            // repeated language replaces the earlier text.
            while (reader.Name == "Text")
            {
                string inSavedLanguage = reader.GetAttribute("Lang");
                if (inSavedLanguage == null)
                    inSavedLanguage = _currentLanguage;

                // Read steps into the element so ReadContentAsString returns its character or
                // CDATA content; ReadEndElement then consumes the closing tag.
                reader.Read();
                string inString = reader.ReadContentAsString();

                if (_texts.ContainsKey(inSavedLanguage))
                    _texts.Remove(inSavedLanguage);

                _texts[inSavedLanguage] = inString;   

                reader.ReadEndElement();
            }

            // in the case of an old auto converted question, we need to ensure the value is set correctly
            if (string.IsNullOrEmpty(this._value))
                this._value = this.Text;
        }

        protected virtual void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("Value", this._value);
            if (this.Score.HasValue)
            {
                // The score is written with the invariant culture. Reading tries the invariant
                // culture first and falls back to the current culture for older files.
                writer.WriteAttributeString("Score", this.Score.Value.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("AppendScoreToPossibleScore", this._appendScoreToPossibleScore.ToString());
                writer.WriteAttributeString("AppendScoreToActualScore", this._appendScoreToActualScore.ToString());
            }
        }

        /// <summary>
        /// Base output comes first, then the attributes, then one Text element per language with
        /// Lang and CDATA content. With no texts, a single empty Text without Lang is written,
        /// which DoReadXml stores under the reading language.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            this.WriteAttributes(writer);

            if (_texts.Any())
            {
                foreach (var inTextPair in _texts)
                {
                    writer.WriteStartElement("Text");
                    writer.WriteAttributeString("Lang", inTextPair.Key);
                    writer.WriteCData(inTextPair.Value);
                    writer.WriteEndElement();
                }
            }
            else
            {
                writer.WriteStartElement("Text");
                writer.WriteCData("");
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Equality adds Value, the Text for the current language and Score to the base comparison.
        /// GetHashCode uses the base alone, so options differing only in these fields can share a
        /// hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            MultiChoiceQuestionareOption inTest = obj as MultiChoiceQuestionareOption;
            if (inTest == null)
                return false;

            return (
                base.Equals(obj)
                && this.Value == inTest.Value
                && this.Text == inTest.Text
                && this.Score == inTest.Score
                );
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
