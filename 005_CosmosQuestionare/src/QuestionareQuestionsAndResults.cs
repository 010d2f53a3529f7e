/*
 * Defines the question and result items of a questionnaire, along with the indexed lists that hold
 * them and create them by type id during XML loading. A question stores its text, detail HTML,
 * supporting text and action plan title in per-language dictionaries. Reads pick the current
 * language and fall back to the first stored entry. Answering runs in a fixed order: SetAnswer
 * stamps the time at the run stage, Validate checks the answer and then lets the subclass decide
 * pass or fail, and CalculateReport turns the status into report counts. Reading and writing XML
 * must visit attributes and sub-elements in the same order, and some parts are written only at
 * higher compatibility levels. Results record which questions activated them as a comma-separated
 * id list.
 */
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.Questionare.QuestionareResults;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Base class for every question type. Subclasses supply answer storage, comparison,
    /// validation, pass/fail evaluation and report scoring through the abstract members. This class
    /// handles the multilingual texts, answer metadata and XML layout they share.
    /// </summary>
    [Serializable]
    public abstract class QuestionareQuestion : IndexDictionaryItemBase, IQuestionareQuestion
    {
        #region General Properties
        // the default language defined on the Questionare level
        protected string _defaultLanguage = Cosmos.Questionare.Questionare.DefaultLanguage;

        
        /// <summary>
        /// Each dictionary maps a language key to text. Entries without a Lang attribute in XML are
        /// keyed under _defaultLanguage at load time.
        /// </summary>
        protected Dictionary<string, string> _texts = new Dictionary<string, string>();
        protected Dictionary<string, string> _detailHtmls = new Dictionary<string, string>();
        protected Dictionary<string, string> _actionPlanTitles = new Dictionary<string, string>();
        protected string _tags;
        protected string _description;
        protected Dictionary<string, string> _supportingTexts = new Dictionary<string, string>();
        /// <summary>
        /// The local and UTC answer times are set together by SetAnswer at the run stage and copied
        /// into both the start and finish dates of the report.
        /// </summary>
        protected DateTime? _dateAnswered;
        protected DateTime? _dateAnsweredUtc;
        protected bool _flaggedForAdditionalComments;
        /// <summary>
        /// Stays None until something inside the assembly or XML loading sets it. A None status is
        /// not written to XML.
        /// </summary>
        protected QuestionareQuestionAnswerStatus _answerStatus;
        protected bool _isLocked;
        protected string _platformAnsweredOn;
        protected string _answerSource;
        /// <summary>
        /// This class has no setter for it; it is only loaded from XML and written back when it is
        /// not Guid.Empty.
        /// </summary>
        protected Guid _scoreResultId;
        /// <summary>
        /// Nullable so that "never set" can be told apart from false; a null value leaves the
        /// ScoringEnabled attribute out of the XML.
        /// </summary>
        protected bool? _scoringEnabled;
        protected decimal? _scoreStartsAt;
        protected bool _excludeFromPassFailTotals;
        protected ValidatorList _validators;
        /// <summary>
        /// Null and false both read as false through IsActionPlan, but only a non-null value is
        /// written to XML.
        /// </summary>
        protected bool? _isActionPlan;

        /// <summary>
        /// Every constructor path ends with an empty validator list and status None.
        /// </summary>
        public QuestionareQuestion()
        {
            _validators = new ValidatorList();
            _answerStatus = QuestionareQuestionAnswerStatus.None;
        }

        /// <summary>
        /// this() runs first. Because Name is still null when Text is assigned, the Text setter
        /// already copies the text into Name.
        /// </summary>
        public QuestionareQuestion(string inText): this()
        {
            Text = inText;
            Name = inText;
            _validators = new ValidatorList();
            _answerStatus = QuestionareQuestionAnswerStatus.None;
        }

        /// <summary>
        /// Lookup order is the current language first, then the first stored entry, then the
        /// literal "???". For example, if only a "de" text is stored and the current language is
        /// "en", the getter returns the "de" text.
        /// </summary>
        public string Text
        {
            get
            {
                if (_texts.ContainsKey(CurrentLanguage))
                {
                    return _texts[CurrentLanguage];
                }
                else if (_texts.Count() > 0)
                {
                    return _texts.FirstOrDefault().Value;
                }
                return "???";
            }
            set
            {
                // Stores the text under the current language only; other languages keep their
                // texts.
                SetText(value, CurrentLanguage);
                if (Name == null)
                {
                    Name = value;
                }
                RaisePropertyChangedEvent("Text");
            }
        }

        /// <summary>
        /// Uses the same fallback as Text, except that an empty dictionary yields an empty string
        /// instead of "???".
        /// </summary>
        public string DetailHtml
        {
            get
            {
                if (_detailHtmls.ContainsKey(CurrentLanguage))
                {
                    return _detailHtmls[CurrentLanguage];
                }
                else if (_detailHtmls.Count() > 0)
                {
                    return _detailHtmls.FirstOrDefault().Value;
                }
                return string.Empty;
            }
            set
            {
                SetDetailHtml(value, CurrentLanguage);
                RaisePropertyChangedEvent("DetailHtml");
            }
        }

        public string ActionPlanTitle
        {
            get
            {
                if (_actionPlanTitles.ContainsKey(CurrentLanguage))
                {
                    return _actionPlanTitles[CurrentLanguage];
                }
                else if (_actionPlanTitles.Count() > 0)
                {
                    return _actionPlanTitles.FirstOrDefault().Value;
                }
                return string.Empty;
            }
            set
            {
                SetActionPlanTitle(value, CurrentLanguage);
                RaisePropertyChangedEvent("ActionPlanTitle");
            }
        }

        /// <summary>
        /// A null language means the current language at call time, so this is the same as setting
        /// Text but without the Name fallback or the change event.
        /// </summary>
        public void SetText(string text, string language = null)
        {
            if (language == null)
            {
                language = CurrentLanguage;
            }
            if (_texts.ContainsKey(language))
            {
                _texts.Remove(language);
            }
            _texts[language] = text;
        }

        public void SetDetailHtml(string html, string language = null)
        {
            if (language == null)
            {
                language = CurrentLanguage;
            }
            if (_detailHtmls.ContainsKey(language))
            {
                _detailHtmls.Remove(language);
            }
            _detailHtmls[language] = html;
        }

        public void SetActionPlanTitle(string actionPlanTitle, string language = null)
        {
            if (language == null)
            {
                language = CurrentLanguage;
            }
            if (_actionPlanTitles.ContainsKey(language))
            {
                _actionPlanTitles.Remove(language);
            }
            _actionPlanTitles[language] = actionPlanTitle;
        }

        /// <summary>
        /// Excluded from JSON and script serialization. In XML it is re-attached from the
        /// serialization context instead.
        /// </summary>
        [JsonIgnore()]
        [ScriptIgnore()]
        public IQuestionare Questionare { get; set; }

        /// <summary>
        /// While a questionnaire is attached, its SelectedLanguage wins and the setter has no
        /// visible effect until the question is detached. The setter only changes the fallback used
        /// when no questionnaire is attached and when unmarked XML text elements are keyed.
        /// </summary>
        public virtual string CurrentLanguage
        {
            get
            {
                if (Questionare != null)
                {
                    return Questionare.SelectedLanguage;
                }
                return _defaultLanguage;
            }
            set
            {
                _defaultLanguage = value;
            }
        }

        /// <summary>
        /// Replaces variables in the current-language text when a variable manager is available;
        /// otherwise it returns Text unchanged.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (Questionare != null && Questionare.VariableManager != null)
                {
                    return Questionare.VariableManager.ParseAndReplaceVariablesText(Text, false);
                }
                return Text;
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                RaisePropertyChangedEvent("Description");
            }
        }

        public void SetSupportingText(string supportingtext, string language = null)
        {
            if (language == null)
            {
                language = CurrentLanguage;
            }
            if (_supportingTexts.ContainsKey(language))
            {
                _supportingTexts.Remove(language);
            }
            _supportingTexts[language] = supportingtext;
        }

        /// <summary>
        /// Uses the same fallback as Text and returns "???" when no supporting text is stored in
        /// any language.
        /// </summary>
        public string SupportingText
        {
            get
            {
                if (_supportingTexts.ContainsKey(CurrentLanguage))
                {
                    return _supportingTexts[CurrentLanguage];
                }
                else if (_supportingTexts.Count() > 0)
                {
                    return _supportingTexts.FirstOrDefault().Value;
                }
                return "???";
            }
            set
            {
                SetSupportingText(value, CurrentLanguage);
                RaisePropertyChangedEvent("SupportingText");
            }
        }

        public string Tags
        {
            get
            {
                return _tags;
            }
            set
            {
                _tags = value;
                RaisePropertyChangedEvent("Tags");
            }
        }

        public bool FlaggedForAdditionalComments
        {
            get
            {
                return _flaggedForAdditionalComments;
            }
            set
            {
                _flaggedForAdditionalComments = value;
                RaisePropertyChangedEvent("FlaggedForAdditionalComments");
            }
        }

        /// <summary>
        /// A never-set flag reads as false.
        /// </summary>
        public bool IsActionPlan
        {
            get
            {
                return _isActionPlan.GetValueOrDefault();
            }
            set
            {
                _isActionPlan = value;
                RaisePropertyChangedEvent("IsActionPlan");
            }
        }

        public bool IsLocked
        {
            get
            {
                return _isLocked;
            }
            set
            {
                _isLocked = value;
                RaisePropertyChangedEvent("IsLocked");
            }
        }

        /// <summary>
        /// Outside this assembly the status is read-only. Subclasses are expected to change it from
        /// DoPassFail.
        /// </summary>
        public virtual QuestionareQuestionAnswerStatus AnswerStatus
        { 
            get
            {
                return _answerStatus;
            }
            internal set
            {
                _answerStatus = value;
            }
        }

        /// <summary>
        /// This and AnswerSource raise no property-changed event, unlike most other setters here.
        /// </summary>
        public string PlatformAnsweredOn
        {
            get
            {
                return _platformAnsweredOn;
            }
            set
            {
                _platformAnsweredOn = value;
            }
        }

        public string AnswerSource
        {
            get
            {
                return _answerSource;
            }
            set
            {
                _answerSource = value;
            }
        }
        #endregion

        #region Answer Specific Properties
        /// <summary>
        /// Defaults to true; question types that need no input can override it.
        /// </summary>
        public virtual bool RequiresAnswerInput
        {
            get
            {
                return true;
            }
        }

        public ValidatorList Validators
        {
            get
            {
                return _validators;
            }
        }

        public abstract string AnswerAsString { get; }

        public abstract AnswerValueTextPair ProposedAnswerStrings { get; }

        public abstract void SetProposedAnswerFromString(string inValue);

        /// <summary>
        /// Pass/fail is evaluated only after a valid result, and never for a locked question, so a
        /// locked question keeps whatever status it already has. The validation result is returned
        /// either way.
        /// </summary>
        public virtual ValidationResult Validate()
        {
            ValidationResult aResult = DoValidate();
            if (aResult.IsValid && !IsLocked)
            {
                DoPassFail();
            }
            return aResult;
        }

        public abstract bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer);

        public abstract bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer);

        public abstract bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer);

        public abstract void Merge(IQuestionareQuestion inQuestion);

        public abstract bool HasProposedAnswer();
        /// <summary>
        /// Also resets the comment flag, then clears both the proposed answer and the stored answer
        /// through the flags overload.
        /// </summary>
        public void Clear()
        {
            _flaggedForAdditionalComments = false;
            Clear(QuestionareQuestionAnswerType.ProposedAnswer | QuestionareQuestionAnswerType.Answer);
        }

        /// <summary>
        /// _defaultLanguage is set first so that the new language also becomes the key for untagged
        /// entries. Tags and Description are single strings and are left alone.
        /// </summary>
        public virtual void ConvertToSingleLanguage(string language)
        {
            _defaultLanguage = language;
            _texts = ApplySingleLanguageToMultiLanguageList(_texts, language);
            _detailHtmls = ApplySingleLanguageToMultiLanguageList(_detailHtmls, language);
            _supportingTexts = ApplySingleLanguageToMultiLanguageList(_supportingTexts, language);
            _actionPlanTitles = ApplySingleLanguageToMultiLanguageList(_actionPlanTitles, language);
        }

        protected abstract string ResolveAnswerForVariable(string inVariableName);

        protected abstract ValidationResult DoValidate();

        protected abstract void DoPassFail();

        public abstract void Clear(QuestionareQuestionAnswerType inType);

        /// <summary>
        /// Only the run stage stamps the answer time; other stages pass straight to the subclass's
        /// DoSetAnswer, which leaves any earlier timestamps in place.
        /// </summary>
        public void SetAnswer(WorkFlowRuleStage inStage)
        {
            if (inStage == WorkFlowRuleStage.Run)
            {
                _dateAnswered = DateTime.Now;
                _dateAnsweredUtc = DateTime.UtcNow;
            }

            DoSetAnswer();
        }

        protected abstract void DoSetAnswer();

        /// <summary>
        /// Every attribute is optional, so a missing one leaves the field at its current value.
        /// ExcludeFromPassFailTotals is the exception and is reset to false.
        /// </summary>
        protected virtual void ReadAttributes(XmlReader reader)
        {
            string attString;
            attString = reader.GetAttribute("DateAnswered");
            if (!string.IsNullOrEmpty(attString))
            {
                // The local time uses a day-first pattern with invariant culture, which must match
                // the pattern in WriteAttributes or ParseExact throws.
                this._dateAnswered = DateTime.ParseExact(attString, "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            attString = reader.GetAttribute("DateAnsweredUtc");
            if (!string.IsNullOrEmpty(attString))
            {
                // "u" is the universal sortable pattern (yyyy-MM-dd HH:mm:ssZ). WriteAttributes
                // uses the same pattern.
                this._dateAnsweredUtc = DateTime.ParseExact(attString, "u", System.Globalization.CultureInfo.InvariantCulture);
            }
            // This and ScoringStartsAt check only for null, so a present but empty attribute
            // reaches Parse and throws.
            attString = reader.GetAttribute("ScoringEnabled");
            if (attString != null)
            {
                this._scoringEnabled = bool.Parse(attString);
            }
            attString = reader.GetAttribute("ScoringStartsAt");
            if (attString != null)
            {
                this._scoreStartsAt = decimal.Parse(attString, System.Globalization.CultureInfo.InvariantCulture);
            }
            attString = reader.GetAttribute("ScoreResultId");
            if (!string.IsNullOrEmpty(attString))
            {
                this._scoreResultId = new Guid(attString);
            }
            attString = reader.GetAttribute("FlaggedForAdditionalComments");
            if (!string.IsNullOrEmpty(attString))
            {
                this._flaggedForAdditionalComments = bool.Parse(attString);
            }
            attString = reader.GetAttribute("AnswerStatus");
            if (!string.IsNullOrEmpty(attString))
            {
                // Stored as the enum's integer value, matching the cast to int in WriteAttributes.
                this._answerStatus = (QuestionareQuestionAnswerStatus)int.Parse(attString);
            }
            attString = reader.GetAttribute("IsLocked");
            if (!string.IsNullOrEmpty(attString))
            {
                this._isLocked = bool.Parse(attString);
            }
            attString = reader.GetAttribute("Platform");
            if (!string.IsNullOrEmpty(attString))
            {
                this._platformAnsweredOn = attString;
            }
            attString = reader.GetAttribute("AnswerSource");
            if (!string.IsNullOrEmpty(attString))
            {
                this._answerSource = attString;
            }
            attString = reader.GetAttribute("IsActionPlan");
            if (!string.IsNullOrEmpty(attString))
            {
                this._isActionPlan = bool.Parse(attString);
            }
            // Absence means false because the writer emits this attribute only when it is true.
            attString = reader.GetAttribute("ExcludeFromPassFailTotals");
            if (!string.IsNullOrEmpty(attString))
            {
                this._excludeFromPassFailTotals = bool.Parse(attString);
            }
            else
            {
                this._excludeFromPassFailTotals = false;
            }
        }

        /// <summary>
        /// Elements must arrive in the order WriteSubElements produces: Text, HTML, Tags,
        /// Description, SupportingText, Validators, ActionPlanTitle. Tags and Description are read
        /// by position, not by name.
        /// </summary>
        protected virtual void ReadSubElements(XmlReader reader)
        {
            reader.ReadStartElement();
            // Each loop relies on ReadTextOrCDATASection moving the reader past the element it
            // consumed; otherwise the name check would never change.
            while (reader.Name == "Text")
            {
                string aLanguage = reader.GetAttribute("Lang");
                
                if (aLanguage == null)
                {
                    // An element without Lang is stored under the default language. The writer
                    // produces such an element only as the empty placeholder when no texts exist.
                    aLanguage = _defaultLanguage;
                }
                string atext = ReadTextOrCDATASection(reader);
                if (_texts.ContainsKey(aLanguage))
                {
                    _texts.Remove(aLanguage);
                }
                _texts[aLanguage] = atext;
            }
            while (reader.Name == "HTML")
            {
                string aLanguage = reader.GetAttribute("Lang");
                if (aLanguage == null)
                {
                    aLanguage = _defaultLanguage;
                }
                string atext = ReadTextOrCDATASection(reader);
                if (_detailHtmls.ContainsKey(aLanguage))
                {
                    _detailHtmls.Remove(aLanguage);
                }
                _detailHtmls[aLanguage] = atext;
            }
            // Read unconditionally by position; the writer always emits these two elements after
            // the HTML block.
            _tags = ReadTextOrCDATASection(reader);
            _description = ReadTextOrCDATASection(reader);
            while (reader.Name == "SupportingText")
            {
                string aLanguage = reader.GetAttribute("Lang");
                
                if (aLanguage == null)
                {
                    aLanguage = _defaultLanguage;
                }
                string atext = ReadTextOrCDATASection(reader);
                if (_supportingTexts.ContainsKey(aLanguage))
                {
                    _supportingTexts.Remove(aLanguage);
                }
                _supportingTexts[aLanguage] = atext;
            }
            // The validator list reads its own Validators element. The loop below then handles
            // ActionPlanTitle elements, which are present only at compatibility level 5 or higher.
            _validators.ReadXml(reader);
            while (reader.Name == "ActionPlanTitle")
            {
                string aLanguage = reader.GetAttribute("Lang");

                if (aLanguage == null)
                {
                    aLanguage = _defaultLanguage;
                }
                string atext = ReadTextOrCDATASection(reader);
                if (_actionPlanTitles.ContainsKey(aLanguage))
                {
                    _actionPlanTitles.Remove(aLanguage);
                }
                _actionPlanTitles[aLanguage] = atext;
            }
        }

        /// <summary>
        /// The context is applied before anything is read, so the questionnaire link and language
        /// are already in place when ReadSubElements keys untagged entries by _defaultLanguage.
        /// </summary>
        protected override void DoReadXml(XmlReader reader)
        {
            SerializationContext aContext = SerializationContext.GetContext(reader);
            if (aContext != null)
            {
                this.Questionare = aContext.Questionare;
                if (aContext.Language != null)
                {
                    this.CurrentLanguage = aContext.Language;
                }
            }
            // Base data is read first, then this class's attributes, then the sub-elements.
            // Attributes have to be read before ReadStartElement moves the reader into the element
            // content.
            base.DoReadXml(reader);
            ReadAttributes(reader);
            ReadSubElements(reader);
        }

        /// <summary>
        /// Null or default values are skipped so that the reader keeps its defaults. IsLocked and
        /// FlaggedForAdditionalComments are always written.
        /// </summary>
        protected virtual void WriteAttributes(XmlWriter writer)
        {
            if (_dateAnswered != null)
            {
                writer.WriteAttributeString("DateAnswered", _dateAnswered.Value.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (_dateAnsweredUtc != null)
            {
                writer.WriteAttributeString("DateAnsweredUtc", _dateAnsweredUtc.Value.ToString("u"));
            }
            if (_scoringEnabled != null)
            {
                writer.WriteAttributeString("ScoringEnabled", _scoringEnabled.ToString());
            }
            if (_scoreStartsAt != null)
            {
                writer.WriteAttributeString("ScoringStartsAt", _scoreStartsAt.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (_scoreResultId != Guid.Empty)
            {
                writer.WriteAttributeString("ScoreResultId", _scoreResultId.ToString());
            }
            if (_answerStatus != QuestionareQuestionAnswerStatus.None)
            {
                writer.WriteAttributeString("AnswerStatus", ((int)_answerStatus).ToString());
            }            
            writer.WriteAttributeString("IsLocked", _isLocked.ToString());
            writer.WriteAttributeString("FlaggedForAdditionalComments", _flaggedForAdditionalComments.ToString());
            if (!string.IsNullOrEmpty(_platformAnsweredOn))
            {
                writer.WriteAttributeString("Platform", _platformAnsweredOn);
            }
            if (!string.IsNullOrEmpty(_answerSource))
            {
                writer.WriteAttributeString("AnswerSource", _answerSource);
            }
            if (_isActionPlan != null)
            {
                writer.WriteAttributeString("IsActionPlan", _isActionPlan.ToString());
            }
            if (_excludeFromPassFailTotals)
            {
                writer.WriteAttributeString("ExcludeFromPassFailTotals", _excludeFromPassFailTotals.ToString());
            }
        }

        /// <summary>
        /// Mirrors ReadSubElements. An empty dictionary still writes one element without Lang, so
        /// the reader finds the expected element at each position.
        /// </summary>
        protected virtual void WriteSubElements(XmlWriter writer)
        {
            if (_texts.Any())
            {
                foreach (KeyValuePair<string, string> aItem in _texts)
                {
                    writer.WriteStartElement("Text");
                    writer.WriteAttributeString("Lang", aItem.Key);
                    writer.WriteCData(aItem.Value);
                    writer.WriteEndElement();
                }

            }
            else
            {
                // Placeholder so that a question without text still produces a Text element.
                writer.WriteStartElement("Text");
                writer.WriteCData("");
                writer.WriteEndElement();
            }
            
            // HTML elements are written only at compatibility level 3 or higher. Below that,
            // detail HTML is dropped from the output.
            if (SerializationContext.GetReadWriteCompatibilityLevel(writer) >= 3)
            {
                if (_detailHtmls.Any())
                {
                    foreach (KeyValuePair<string, string> aItem in _detailHtmls)
                    {
                        writer.WriteStartElement("HTML");
                        writer.WriteAttributeString("Lang", aItem.Key);
                        writer.WriteCData(aItem.Value);
                        writer.WriteEndElement();
                    }
                }
                else
                {
                    writer.WriteStartElement("HTML");
                    writer.WriteCData("");
                    writer.WriteEndElement();
                }
            }
            // Written unconditionally because the reader consumes these two positions without
            // checking the element name.
            writer.WriteStartElement("Tags");
            writer.WriteCData(_tags);
            writer.WriteEndElement();
            writer.WriteStartElement("Description");
            writer.WriteCData(_description);
            writer.WriteEndElement();
            if (_supportingTexts.Any())
            {
                foreach (KeyValuePair<string, string> aItem in _supportingTexts)
                {
                    writer.WriteStartElement("SupportingText");
                    writer.WriteAttributeString("Lang", aItem.Key);
                    writer.WriteCData(aItem.Value);
                    writer.WriteEndElement();
                }
            }
            else
            {
                writer.WriteStartElement("SupportingText");
                writer.WriteCData("");
                writer.WriteEndElement();
            }            
            // The wrapper element is written here, while the validator list writes only its
            // contents.
            writer.WriteStartElement("Validators");
            _validators.WriteXml(writer);
            writer.WriteEndElement();

            // Action plan titles are written only at level 5 or higher, and unlike the other texts
            // an empty dictionary writes no placeholder.
            if (SerializationContext.GetReadWriteCompatibilityLevel(writer) >= 5)
            {
                if (_actionPlanTitles.Any())
                {
                    foreach (KeyValuePair<string, string> aItem in _actionPlanTitles)
                    {
                        writer.WriteStartElement("ActionPlanTitle");
                        writer.WriteAttributeString("Lang", aItem.Key);
                        writer.WriteCData(aItem.Value);
                        writer.WriteEndElement();
                    }
                }
            }
        }

        /// <summary>
        /// Base output comes first, then attributes, then sub-elements, because attributes must be
        /// written before any child element.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            WriteAttributes(writer);
            WriteSubElements(writer);
        }

        /// <summary>
        /// Makes a deep copy by round-tripping the question through XmlSerializer for its runtime
        /// type, so it copies exactly what WriteXml and DoReadXml carry. The Questionare link comes
        /// back only if a serialization context supplies it.
        /// </summary>
        public IQuestionareQuestion Copy(bool inClear)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.IO.TextWriter writer = new System.IO.StringWriter(sb);
            serializer.Serialize(writer, this);
            string s = sb.ToString();
            // The serialized text is passed through CopyHelper.GenerateNewIds before being read
            // back.
            s = CopyHelper.GenerateNewIds(s);
            serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
            System.IO.TextReader reader = new System.IO.StringReader(s);
            IQuestionareQuestion aItem = (IQuestionareQuestion)serializer.Deserialize(reader);
            // With inClear true, the copy loses its answers and comment flag; the original is
            // never touched.
            if (inClear)
            {
                aItem.Clear();
            }
            return aItem;
        }
        /// <summary>
        /// The parameterless overload always clears the copy.
        /// </summary>
        public IQuestionareQuestion Copy()
        {
            return this.Copy(true);
        }
        #endregion

        #region IReportedElement
        /// <summary>
        /// Builds a single-question report. It counts the question once as asked and once as
        /// answered, and sets both start and finish dates to the answer time. Scores start at zero
        /// and are left to the subclass.
        /// </summary>
        public virtual IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
        {
            ReportedResult aQuestionResult = new ReportedResult()
            {
                DateStarted = _dateAnswered,
                DateFinished = _dateAnswered,
                DateStartedUtc = _dateAnsweredUtc,
                DateFinishedUtc = _dateAnsweredUtc,
                Name = this.Text,
                Description = this.Description,                
                SourceElementId = this.Id,
                TotalNumberOfQuestions = 1,
                TotalNumberOfQuestionsAnswered = 1,
                TotalPossibleScore = 0,
                TotalScore = 0,
                Type = ResultType.Question,
                QuestionType = QuestionType,
                PlatformAnsweredOn = PlatformAnsweredOn,
                AnswerSource = AnswerSource,
            };
            // The status is applied before ConfigureReportResult, so the subclass sees the counts
            // and can still change them.
            ApplyAnswerStatusToReportedResult(aQuestionResult);
            ConfigureReportResult(aQuestionResult, inParentScoreElements);
            return aQuestionResult;
        }

        /// <summary>
        /// Maps the status to counts. Passed gives passed=1 and failed=0; Failed gives the reverse;
        /// any other status zeroes both counts and also the answered count.
        /// </summary>
        protected void ApplyAnswerStatusToReportedResult(ReportedResult aResult)
        {
            aResult.AnswerStatus = AnswerStatus;
            if (aResult.AnswerStatus == QuestionareQuestionAnswerStatus.Passed)
            {
                // With ExcludeFromPassFailTotals set, a passed question reports passed=0 and
                // failed=0 but still counts as answered (1).
                aResult.NumberOfQuestionsPassed = ExcludeFromPassFailTotals ? 0 : 1;
                aResult.NumberOfQuestionsFailed = 0;
            }
            else if (aResult.AnswerStatus == QuestionareQuestionAnswerStatus.Failed)
            {
                aResult.NumberOfQuestionsPassed = 0;
                aResult.NumberOfQuestionsFailed = ExcludeFromPassFailTotals ? 0 : 1;
            }
            else
            {
                // Statuses other than Passed and Failed, such as None, count as unanswered.
                aResult.NumberOfQuestionsPassed = 0;
                aResult.NumberOfQuestionsFailed = 0;
                aResult.TotalNumberOfQuestionsAnswered = 0;
            }
        }

        /// <summary>
        /// Read-only here; the value comes only from XML.
        /// </summary>
        public virtual Guid ScoreResultId
        {
            get
            {
                return _scoreResultId;
            }
        }

        public virtual bool? ScoringEnabled
        {
            get
            {
                return _scoringEnabled;
            }
            set
            {
                _scoringEnabled = value;
                RaisePropertyChangedEvent("ScoringEnabled");
            }
        }

        public virtual decimal? ScoreStartsAt
        {
            get
            {
                return _scoreStartsAt;
            }
            set
            {
                _scoreStartsAt = value;
                RaisePropertyChangedEvent("ScoreStartsAt");
            }
        }

        public virtual bool ExcludeFromPassFailTotals
        {
            get
            {
                return _excludeFromPassFailTotals;
            }
            set
            {
                _excludeFromPassFailTotals = value;
                RaisePropertyChangedEvent("ExcludeFromPassFailTotals");
            }
        }

        /// <summary>
        /// Shares its storage with ScoreStartsAt. Setting it raises change events for both
        /// ScoreStartsAt and DefaultQuestionScore.
        /// </summary>
        public virtual decimal? DefaultQuestionScore
        {
            get
            {
                return ScoreStartsAt;
            }
            set
            {
                ScoreStartsAt = value;
                RaisePropertyChangedEvent("DefaultQuestionScore");
            }
        }
        #endregion

        #region IVariableResolver
        /// <summary>
        /// Supports only the names Name, Description and Answer, and the match is case-sensitive.
        /// The Answer text comes from the subclass.
        /// </summary>
        public virtual IVariable ResolveVariableName(string inVariableName)
        {
            if (inVariableName == "Name")
            {
                return new Variable("Name", Name);
            }
            else if (inVariableName == "Description")
            {
                return new Variable("Description", Description);
            }
            else if (inVariableName == "Answer")
            {
                return new Variable("Answer", ResolveAnswerForVariable(inVariableName));
            }
            // An unknown name returns null instead of throwing.
            return null;
        }
        #endregion

        /// <summary>
        /// Copied into the report's QuestionType field.
        /// </summary>
        protected abstract string QuestionType { get; }
        protected abstract void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements);
    }

    /// <summary>
    /// Ordered, indexed collection of questions that is also its own item factory. It maps between
    /// concrete question types and their unique ids through AvailableQuestionManager.
    /// </summary>
    [Serializable]
    public class QuestionareQuestionList: IndexedDictionary<QuestionareQuestion>, IIndexedDictionaryItemFactory<QuestionareQuestion>
    {
        public QuestionareQuestionList()
        {
            // Registering itself as the factory lets the base dictionary create and name items
            // through the three methods below.
            this.Factory = this;
        }
    
        /// <summary>
        /// Lazy loading is controlled by the static setting on SerializationContext, not per list.
        /// </summary>
        protected override bool UseLazyLoading
        {
            get
            {
                return SerializationContext.LazyLoadQuestions;
            }
        }

        /// <summary>
        /// Items loaded without a questionnaire get the context's questionnaire; an item that
        /// already has one keeps it.
        /// </summary>
        protected override void AddWhileLoading(QuestionareQuestion inItem, SerializationContext inContext)
        {
            this.Add(inItem);
            if (inContext != null)
            {
                if (inContext.Questionare != null && inItem.Questionare == null)
                {
                    inItem.Questionare = inContext.Questionare;
                }
            }            
        }

        /// <summary>
        /// The cast throws if the manager returns something that is not a QuestionareQuestion.
        /// </summary>
        public QuestionareQuestion CreateInstance(string inTypeName)
        {
            return (QuestionareQuestion)AvailableQuestionManager.Current.CreateQuestionFromUniqueId(inTypeName);
        }

        public bool CanCreateInstance(string inTypeName)
        {            
            return AvailableQuestionManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
        }

        public string GetTypeName(QuestionareQuestion inInstance)
        {
            return AvailableQuestionManager.Current.GetUniqueIdForType(inInstance.GetType());            
        }
    }


    /// <summary>
    /// Base class for questionnaire outcomes. Each new result is named after its own Id and starts
    /// at priority -100.
    /// </summary>
    public abstract class QuestionareResult : IndexDictionaryItemBase, IQuestionareResult
    {
        protected string _resultType;
        protected int _priority;

        public QuestionareResult()
        {
            // Runs after the base constructor, so Id is already available here.
            this.Name = this.Id.ToString();
            // Default priority; subclasses may assign a different value.
            this._priority = -100;
        }

        /// <summary>
        /// Read-only here; only subclasses can fill _resultType.
        /// </summary>
        public string ResultType
        {
            get
            {
                return _resultType;
            }
        }

        public int Priority
        {
            get
            {
                return _priority;
            }
        }

        /// <summary>
        /// Not persisted by this class; ActivatedByQyestionsQuestionareResult reads and writes it.
        /// </summary>
        public bool Activated { get; set; }
        /// <summary>
        /// No-op by default, for results with no multilingual text.
        /// </summary>
        public virtual void ConvertToSingleLanguage(string language)
        {

        }
    }


    /// <summary>
    /// A result that records the ids of the questions that activated it and becomes activated when
    /// one is added.
    /// </summary>
    public abstract class ActivatedByQyestionsQuestionareResult : QuestionareResult
    {
        List<Guid> _activatedByQuestions;

        public ActivatedByQyestionsQuestionareResult()
        {
            _activatedByQuestions = new List<Guid>();
        }

        public virtual List<Guid> ActivatedQuestionIds
        {
            get
            {
                return _activatedByQuestions;
            }
        }

        /// <summary>
        /// A question whose id is already recorded is ignored, so Activated is set only when a new
        /// id is added.
        /// </summary>
        public virtual void AddActivatedQuestion(IQuestionareQuestion inQuestion)
        {
            if (_activatedByQuestions.Contains(inQuestion.Id))
            {
                return;
            }
            this._activatedByQuestions.Add(inQuestion.Id);
            this.Activated = true;
        }

        /// <summary>
        /// Reads the activation flag only when the attribute is present, then appends the stored
        /// ids.
        /// </summary>
        protected override void DoReadXml(XmlReader reader)
        {
 	       base.DoReadXml(reader);
           string attString;
           attString = reader.GetAttribute("Activated");
           if (attString != null)
           {               
                this.Activated = bool.Parse(attString);
           }
           attString = reader.GetAttribute("ActivatedByQuestions");
           // Ids are appended to the existing list without the duplicate check that
           // AddActivatedQuestion makes.
           this.QuestionIdsFromString(attString);
        }

        /// <summary>
        /// Joins the ids with commas, with no trailing comma; for example, two ids A and B give
        /// "A,B". An empty list gives an empty string.
        /// </summary>
        public string QuestionIdsToString()
        {
            string result = string.Empty;
            foreach (Guid aId in _activatedByQuestions)
            {
                result += aId.ToString() + ",";
            }
            result = result.TrimEnd(',');
            return result;
        }

        /// <summary>
        /// Null or empty input adds nothing. An id that is not a valid Guid makes the Guid
        /// constructor throw.
        /// </summary>
        public void QuestionIdsFromString(string inString)
        {
            if (string.IsNullOrEmpty(inString))
            {
                return;
            }
            string[] aIds = inString.Split(',');
            foreach (string aId in aIds)
            {
                _activatedByQuestions.Add(new Guid(aId));
            }
        }

        /// <summary>
        /// Activated is always written. The id list is written only when it is non-empty, which
        /// matches the early return on a missing attribute.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("Activated", Activated.ToString());
            if (_activatedByQuestions.Count > 0)
            {
                writer.WriteAttributeString("ActivatedByQuestions", QuestionIdsToString());
            }            
        }
    }
    
    /// <summary>
    /// Indexed collection of results that is also its own factory, backed by
    /// AvailableQuestionareResultManager, with version-aware writing of its items.
    /// </summary>
    public class QuestionareResultList : IndexedDictionary<QuestionareResult>, IIndexedDictionaryItemFactory<QuestionareResult>
    {
        public QuestionareResultList()
        {
            this.Factory = this;
        }

        public QuestionareResult CreateInstance(string inTypeName)
        {
            return (QuestionareResult)AvailableQuestionareResultManager.Current.CreateResultFromUniqueId(inTypeName);
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return AvailableQuestionareResultManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
        }

        public string GetTypeName(QuestionareResult inInstance)
        {
            return AvailableQuestionareResultManager.Current.GetUniqueIdForType(inInstance.GetType());
        }

        /// <summary>
        /// Each item is wrapped in an element named by its type's unique id, which is what
        /// CreateInstance uses to rebuild it.
        /// </summary>
        public override void WriteXmlOfItems(System.Xml.XmlWriter writer)
        {
            foreach (QuestionareResult aItem in _valuesByIndex)
            {
                // Action plan results are skipped below compatibility level 5, the same threshold
                // at which questions stop writing action plan titles.
                if (aItem is ActionPlanQuestionareResult && SerializationContext.GetReadWriteCompatibilityLevel(writer) < 5)
                {
                    continue;
                }
                writer.WriteStartElement(Factory.GetTypeName(aItem));
                aItem.WriteXml(writer);
                writer.WriteEndElement();
            }
        }
    }
}
