/*
 * Models one step of a questionnaire: a tree node that holds its own questions, nested child steps
 * and workflow controllers, along with per-language text, scoring settings and navigation flags.
 * Recursive methods walk down through Steps to count questions, search, merge, convert languages
 * and copy. Clearing, answering and validation touch only the step's own questions. Initialise
 * links the step to its owning questionnaire and passes that link to the child step list.
 * DisplayName, Index and the score-category lookup in CalculateReport all read from that
 * questionnaire. XML reading and writing persist the settings as attributes and the contents as
 * child elements, and Copy deep-clones a step by sending it through XML serialisation with fresh
 * ids.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;


using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

using Cosmos.Questionare.Interfaces;
using Cosmos.Questionare.QuestionareResults;

namespace Cosmos.Questionare
{
    [Serializable]
    public class QuestionareStep : IndexDictionaryItemBase, IQuestionareStep, IReportedElement
    {
        /// <summary>
        /// One log instance is shared by every step. Here it is used only for the debug trace in
        /// Clear.
        /// </summary>
        protected static readonly SimpleLog Log = new SimpleLog();

        protected string _description;
        /// <summary>
        /// The nullable scoring settings use null to mean unset. WriteXml then omits the attribute,
        /// and CalculateReport treats a null ScoringEnabled by consulting the parent elements
        /// through ReportedElementHelper.
        /// </summary>
        protected bool? _scoringEnabled;
        protected decimal? _scoreStartsAt;
        protected decimal? _defaultQuestionScore;
        /// <summary>
        /// Holds the id of the report last produced by CalculateReport. Guid.Empty means none, and
        /// it is then left out of the XML.
        /// </summary>
        protected Guid _scoreResultId;
        /// <summary>
        /// Both navigation flags start as true in the constructor and are always written to XML.
        /// </summary>
        protected bool _allowMovingBack;
        protected bool _allowExit;


        /// <summary>
        /// Creates empty question, controller and child-step collections and hands the controller
        /// list this step so its items can reach it. Both languages start at the questionnaire-wide
        /// default, while the questionnaire reference stays null until Initialise.
        /// </summary>
        public QuestionareStep()
            : base()
        {
            _questions = new QuestionareQuestionList();
            _controllers = new QuestionareWorkFlowControllerList();
            (_controllers as IQuestionareStepDependant).Initialise(this);
            _steps = new QuestionareStepList();
            _scoreResultId = Guid.Empty;
            _allowMovingBack = true;
            _allowExit = true;
            // _defaultLanguage is the key used for Text elements that are read without a Lang
            // attribute.
            _defaultLanguage = _currentLanguage = Cosmos.Questionare.Questionare.DefaultLanguage;
        }

        public QuestionareStep(string inName)
            :this()
        {
            // The name doubles as the display text for the current language.
            Name = inName;
            Text = inName;
            _scoreResultId = Guid.Empty;
        }

        private string _defaultLanguage;
        private string _currentLanguage;
        /// <summary>
        /// Display text keyed by language code. Text reads and writes the entry for
        /// CurrentLanguage.
        /// </summary>
        protected Dictionary<string, string> _texts = new Dictionary<string, string>();
        public string Text 
        {
            get
            {
                // The dictionary indexer throws KeyNotFoundException when no text is stored for
                // the current language, for example after CurrentLanguage is set to a language the
                // step has no text for.
                return _texts[CurrentLanguage];
            }
            set
            {
                SetText(value, CurrentLanguage);
                RaisePropertyChangedEvent("Text");
            }
        }
        /// <summary>
        /// Excluded from JSON. CalculateReport copies it into the report's ParentId.
        /// </summary>
        [JsonIgnore]
        public Guid? ParentStepId { get; set; }
        /// <summary>
        /// A null language means the current one. Any existing entry for that language is replaced.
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

        /// <summary>
        /// Returns Text with variables substituted by the questionnaire's variable manager. It
        /// falls back to the raw text when the step has no questionnaire or the questionnaire has
        /// no manager.
        /// </summary>
        public string DisplayName
        {
            get 
            {
                if (Questionare == null || Questionare.VariableManager == null)
                {
                    return Text;
                }
                return Questionare.VariableManager.ParseAndReplaceVariablesText(Text, false); 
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

        /// <summary>
        /// Selects which _texts entry Text uses. Initialise and DoReadXml overwrite it with the
        /// questionnaire's selected language.
        /// </summary>
        public string CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                _currentLanguage = value;
            }
        }

        protected QuestionareQuestionList _questions;
        protected QuestionareWorkFlowControllerList _controllers;
        protected QuestionareStepList _steps;

        /// <summary>
        /// The index is computed, not stored. The getter finds the list that directly holds this
        /// step anywhere in the questionnaire's step tree and returns the position there, or -1
        /// when the step is not in the tree. It dereferences Questionare, so the step must be
        /// initialised first.
        /// </summary>
        public int Index
        {
            get
            {
                QuestionareStepList list = Questionare.Steps.FindContainingList(this);
                if (list == null)
                {
                    return -1;
                }
                return list.IndexForItem(this).Value;
            }
            // The setter keeps no value and only raises a change notification. QuestionareStepList
            // assigns it whenever positions may have shifted.
            internal set
            {
                RaisePropertyChangedEvent("Index");
            }
        }

        protected IQuestionare _questionare;
        [ScriptIgnore]
        [JsonIgnore]
        public IQuestionare Questionare
        {
            get
            {
                return _questionare;
            }
        }


        /** IQuestionareStep methods **/

        /// <summary>
        /// Counts the questions in this step, optionally including the questions of all sub steps.
        /// </summary>
        /// <returns>The question count.</returns>
        /// <param name="inIncludeSubSteps">Whether the questions of sub steps are counted too.</param>
        public int GetQuestionCount(bool inIncludeSubSteps)
        {
            int count = Questions.Count;
            if (!inIncludeSubSteps)
            {
                return count;
            }
            // Each child counts its own sub steps recursively, so the whole subtree is summed. For
            // example, 3 own questions plus children holding 2 and 4 gives 9.
            foreach (IQuestionareStep item in Steps.Values)
            {
                count += item.GetQuestionCount(inIncludeSubSteps);
            }
            return count;
        }

        /// <summary>
        /// Clears both proposed and actual answers of this step's own questions. Child steps are
        /// not touched; Copy clears them separately.
        /// </summary>
        public void Clear()
        {
            Clear(QuestionareQuestionAnswerType.ProposedAnswer | QuestionareQuestionAnswerType.Answer);
        }

        public void Clear(QuestionareQuestionAnswerType inType)
        {
            Log.Debug(string.Format("Clearing {0} questions from step {1}", _questions.Count, Name));
            foreach (QuestionareQuestion question in _questions.Values)
            {
                question.Clear(inType);
            }
        }

        /// <summary>
        /// Asks each own question to set its answer for the given rule stage. Sub steps are not
        /// visited.
        /// </summary>
        public void SetAnswers(WorkFlowRuleStage inStage)
        {
            foreach (QuestionareQuestion question in Questions.Values)
            {
                question.SetAnswer(inStage);
            }
        }

        /// <summary>
        /// Collapses the text dictionary to one language using the inherited helper and makes that
        /// language current. It then copies the remaining text into Name and repeats the conversion
        /// for own questions and, recursively, for child steps.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            _currentLanguage = language;
            _texts = ApplySingleLanguageToMultiLanguageList(_texts, language);
            if (_texts.Count > 0)
            {
                // Reads the entry keyed by the new current language. A non-empty dictionary
                // without that key would throw here.
                Name = _texts[_currentLanguage];
            }
            foreach (QuestionareQuestion question in Questions.Values)
            {
                question.ConvertToSingleLanguage(_currentLanguage);
            }
            foreach (QuestionareStep step in Steps.Values)
            {
                step.ConvertToSingleLanguage(language);
            }
        }

        /// <summary>
        /// The questions contained in this step.
        /// </summary>
        public QuestionareQuestionList Questions
        {
            get { return _questions; }
            set { _questions = value; }
        }

        public QuestionareStepList Steps
        {
            get { return _steps; }
            set { _steps = value; }
        }

        /// <summary>
        /// Depth-first search that returns the found step together with the step whose list
        /// directly holds it. It returns null when the id is not in this subtree, and this step's
        /// own id is never matched.
        /// </summary>
        public SearchForStepResult SearchForStep(Guid inId)
        {
            QuestionareStep step = null;
            if (Steps.TryGetValue(inId, out step)) //order is important!
            {
                return new SearchForStepResult() { ParentStep = this , Step = step};
            }
            foreach (QuestionareStep child in Steps.Values)
            {
                SearchForStepResult res = child.SearchForStep(inId);
                if (res != null)
                {
                    return res;
                }
            }
            return null;
        }

        public IEnumerable<IQuestionareStep> AllChildSteps()
        {
            // Returns every descendant: direct children united with each child's descendants,
            // gathered recursively. Union also drops repeated references.
            return Steps.Values.Union(Steps.Values.SelectMany(c => c.AllChildSteps()));
        }

        /// <summary>
        /// Produces one result per own question, in question order. Sub steps are not validated.
        /// </summary>
        public List<ValidationResult> Validate()
        {
            List<ValidationResult> results = new List<ValidationResult>();
            foreach (QuestionareQuestion question in Questions.Values)
            {
                results.Add(question.Validate());
            }
            return results;
        }



        /// <summary>
        /// Hidden from script and JSON serialisation, but still written to XML as the Controllers
        /// element.
        /// </summary>
        [ScriptIgnore]
        [JsonIgnore]
        public QuestionareWorkFlowControllerList WorkFlowControllers
        {
            get { return _controllers; }
        }

        /// <summary>
        /// Pairs own questions and child steps with items in the other step by Id and merges each
        /// pair, recursing through child steps. Items present on only one side are neither added
        /// nor removed.
        /// </summary>
        public virtual void Merge(IQuestionareStep inStep)
        {
            foreach (IQuestionareQuestion question in Questions.Values)
            {
                QuestionareQuestion inQuestion = null;
                if (inStep.Questions.TryGetValue(question.Id, out inQuestion))
                {
                    question.Merge(inQuestion);
                }
            }

            foreach (QuestionareStep step in Steps.Values)
            {
                QuestionareStep inChildStep = null;
                if (inStep.Steps.TryGetValue(step.Id, out inChildStep))
                {
                    step.Merge(inChildStep);
                }
            }
        }

        #region serialization
        /// <summary>
        /// Attributes are read before ReadStartElement because they sit on the start element that
        /// it consumes. Any missing attribute keeps the constructor default.
        /// </summary>
        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // The context supplies the questionnaire's selected language, so Text targets it once
            // loading has finished.
            SerializationContext context = SerializationContext.GetContext(reader);
            if (context != null && context.Questionare != null)
            {
                _currentLanguage = context.Questionare.SelectedLanguage;
            }
            string value = reader.GetAttribute("ScoringEnabled");
            if (!string.IsNullOrEmpty(value))
            {
                _scoringEnabled = bool.Parse(value);
            }
            value = reader.GetAttribute("ScoringStartsAt");
            if (!string.IsNullOrEmpty(value))
            {
                _scoreStartsAt = decimal.Parse(value);
            }
            value = reader.GetAttribute("DefaultQuestionScore");
            if (!string.IsNullOrEmpty(value))
            {
                _defaultQuestionScore = decimal.Parse(value);
            }
            value = reader.GetAttribute("ScoreResultId");
            if (!string.IsNullOrEmpty(value))
            {
                _scoreResultId = new Guid(value);
            }

            value = reader.GetAttribute("AllowMovingBack");
            if (!string.IsNullOrEmpty(value))
            {
                _allowMovingBack = bool.Parse(value);
            }
            value = reader.GetAttribute("AllowExit");
            if (!string.IsNullOrEmpty(value))
            {
                _allowExit = bool.Parse(value);
            }

            string lang;

            // Consumes the step's start element. The loop then dispatches each child element by
            // name until the step's end element.
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                switch (reader.Name)
                {
                    case "Description":
                        reader.ReadStartElement();
                        _description = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        break;

                    case "Questions":
                        _questions.ReadXml(reader);
                        break;

                    case "Text":
                        // A Text element without Lang is filed under the default language. A later
                        // Text for the same language replaces an earlier one.
                        lang = reader.GetAttribute("Lang");
                        if (lang == null)
                        {
                            lang = _defaultLanguage;
                        }
                        string text = ReadTextOrCDATASection(reader);
                        if (_texts.ContainsKey(lang))
                        {
                            _texts.Remove(lang);
                        }
                        _texts[lang] = text;
                        break;

                    case "Steps":
                        _steps.ReadXml(reader);
                        break;

                    case "Controllers":
                        _controllers.ReadXml(reader);
                        break;

                    default:
                        // Any unrecognised child element aborts loading.
                        throw new Exception(reader.Name + " not expected");
                }
            }

            // Data written below compatibility level 2 has no Text elements, so the name becomes
            // the text for the current language. Without this step Text would throw.
            if (!_texts.Any())
            {
                _texts[CurrentLanguage] = Name;
            }
        }

        /// <summary>
        /// Mirrors DoReadXml by writing attributes first and then child elements. Null scoring
        /// settings and an empty score result id are omitted so that reading leaves them unset.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            if (_scoringEnabled != null)
            {
                writer.WriteAttributeString("ScoringEnabled", _scoringEnabled.ToString());
            }
            if (_scoreStartsAt != null)
            {
                writer.WriteAttributeString("ScoringStartsAt", _scoreStartsAt.ToString());
            }
            if (_defaultQuestionScore != null)
            {
                writer.WriteAttributeString("DefaultQuestionScore", _defaultQuestionScore.ToString());
            }
            if (_scoreResultId != Guid.Empty)
            {
                writer.WriteAttributeString("ScoreResultId", _scoreResultId.ToString());
            }

            writer.WriteAttributeString("AllowMovingBack", _allowMovingBack.ToString());
            writer.WriteAttributeString("AllowExit", _allowExit.ToString());

            // Per-language Text elements are written only at compatibility level 2 or higher.
            if (SerializationContext.GetReadWriteCompatibilityLevel(writer) >= 2)
            {
                foreach (KeyValuePair<string, string> item in _texts)
                {
                    writer.WriteStartElement("Text");
                    writer.WriteAttributeString("Lang", item.Key);
                    writer.WriteCData(item.Value);
                    writer.WriteEndElement();
                }
            }
            writer.WriteStartElement("Description");
            writer.WriteCData(_description);
            writer.WriteEndElement();

            writer.WriteStartElement("Questions");
            _questions.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("Steps");
                _steps.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("Controllers");
            _controllers.WriteXml(writer);
            writer.WriteEndElement();
        }

        public IQuestionareStep Copy()
        {
            return Copy(true);
        }

        /// <summary>
        /// Deep-clones the step by serialising a temporary questionnaire whose step list holds this
        /// step, giving the ids in the XML new values with CopyHelper, and deserialising the
        /// result.
        /// </summary>
        public IQuestionareStep Copy(bool inClear)
        {
            Questionare fakeQuestionare = new Questionare("CopyHelper");

            //copy me into the fake questionare
            fakeQuestionare.Steps.Add(this);

            // Serialise and deserialise as a way to deep clone.
            XmlSerializer xs = new XmlSerializer(typeof(Questionare));
            StringBuilder sb = new StringBuilder();
            TextWriter sw = new StringWriter(sb);
            xs.Serialize(sw, fakeQuestionare);
            string xml = sb.ToString();
            xml = CopyHelper.GenerateNewIds(xml);

            TextReader tr = new StringReader(xml);
            Questionare newFakeQuestionare = (Questionare)xs.Deserialize(tr);

            QuestionareStep copy = newFakeQuestionare.Steps[0] as QuestionareStep;
            // With inClear, answers are wiped on the clone and on every descendant step.
            if (inClear && copy != null)
            {
                copy.Clear();
                foreach (IQuestionareStep child in copy.AllChildSteps())
                {
                    QuestionareStep childStep = child as QuestionareStep;
                    if (childStep != null)
                    {
                        childStep.Clear();
                    }
                }
            }
            // The first step of the deserialised questionnaire is the clone.
            return  newFakeQuestionare.Steps[0];
        }

        #endregion

        /// <summary>
        /// Links the step to its questionnaire and adopts the questionnaire's selected language
        /// when it is non-null. The child list stores the questionnaire so that steps it adds or
        /// inserts later are initialised with it. Children already in the list are not
        /// re-initialised here.
        /// </summary>
        public void Initialise(IQuestionare inQuestionare)
        {
            _questionare = inQuestionare;
            if (_questionare != null)
            {
                _currentLanguage = _questionare.SelectedLanguage;
            }
            _steps.Initialise(_questionare);
        }

        public bool AllowMovingBack
        {
            get
            {
                return _allowMovingBack;
            }
            set
            {
                _allowMovingBack = value;
            }
        }

        public bool AllowExit
        {
            get
            {
                return _allowExit;
            }
            set
            {
                _allowExit = value;
            }
        }



        /// <summary>
        /// Builds this step's score report, or returns null when scoring is disabled for the step
        /// or its ancestors. The score starts at ScoreStartsAt (or 0), and AddScore folds in each
        /// question's report. For example, ScoreStartsAt 10 with question scores 3 and 2 gives
        /// TotalScore 10-3-2 = 5 and TotalPossibleScore 10.
        /// </summary>
        public IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
        {
            if (!ReportedElementHelper.GetScoringEnabled(ScoringEnabled, inParentScoreElements))
            {
                return null;
            }
            ReportedResult total = new ReportedResult()
            {
                Type = ResultType.Step,
                Name = Name,
                Description = Description,
                SourceElementId = Id,
                ParentId = ParentStepId,
                TotalScore = ScoreStartsAt ?? 0
            };
            // The caller's ancestor list is reused in place. This step is appended for the
            // question loop and removed afterwards, so each question sees the full ancestor chain
            // and the caller gets its list back unchanged.
            List<IReportedElement> parentScoresForChildren = inParentScoreElements == null ? new List<IReportedElement>() : inParentScoreElements;
            parentScoresForChildren.Add(this);

            decimal totalPossible = 0;
            // When the questionnaire has a score lookup manager, each question report is tagged
            // with the category text that matches its total score.
            ScoreLookupManager lookupManagerResults = ScoreLookupManager.FindScoreLookupManagerResults (Questionare);

            foreach (IQuestionareQuestion question in Questions.Values)
            {
                if (question != null)
                {
                    IReportedResult result = question.CalculateReport(parentScoresForChildren);
                    if (result != null)
                    {
                        if (lookupManagerResults != null)
                        {
                            ScoreLookup lookup = lookupManagerResults.FindLookupForScore(result.TotalScore);
                            if (lookup != null)
                            {
                                (result as ReportedResult).ScoringCategory = lookup.Text;
                            }
                        }
                        // AddScore merges dates, counters and score, and returns the question's
                        // possible score for the running sum.
                        totalPossible += AddScore(result, total);
                    }
                }
            }
            parentScoresForChildren.Remove(this);

            // A non-zero starting score becomes the maximum. Otherwise the maximum is the sum of
            // the questions' possible scores, for example 4 + 6 = 10.
            if (ScoreStartsAt.HasValue && ScoreStartsAt != 0)
            {
                total.TotalPossibleScore = ScoreStartsAt.Value;
            }
            else
            {
                total.TotalPossibleScore = totalPossible;
            }
            // When the first element in the ancestor list has a positive starting score, a
            // positive step total is negated. For example, 5 becomes -5.
            if (inParentScoreElements != null && inParentScoreElements.Count > 0)
            {
                if (inParentScoreElements[0].ScoreStartsAt.HasValue)
                {
                    if (inParentScoreElements[0].ScoreStartsAt.Value > 0 && total.TotalScore > 0)
                    {
                        //subtract this step from the total score
                        total.TotalScore = -total.TotalScore;
                    }
                }
            }
            // Remembers the id of the report just built.
            _scoreResultId = total.Id;
            return total;
        }

        /// <summary>
        /// Returns 0 and changes nothing for a null report. Otherwise it widens the total's date
        /// range to the earliest start and the latest finish, adds the question counters, adds or
        /// subtracts the score, and returns the report's possible score.
        /// </summary>
        protected decimal AddScore(IReportedResult inResult, ReportedResult inTotalResult)
        {
            if (inResult == null)
            {
                return 0;
            }
            if (inResult.DateStarted != null)
            {
                if (inTotalResult.DateStarted == null || inResult.DateStarted < inTotalResult.DateStarted)
                {
                    inTotalResult.DateStarted = inResult.DateStarted;
                    inTotalResult.DateStartedUtc = inResult.DateStartedUtc;
                }
            }
            if (inResult.DateFinished != null)
            {
                if (inTotalResult.DateFinished == null || inResult.DateFinished > inTotalResult.DateFinished)
                {
                    inTotalResult.DateFinished= inResult.DateFinished;
                    inTotalResult.DateFinishedUtc = inResult.DateFinishedUtc;
                }
            }

            inTotalResult.TotalNumberOfQuestions += inResult.TotalNumberOfQuestions;
            inTotalResult.TotalNumberOfQuestionsAnswered += inResult.TotalNumberOfQuestionsAnswered;
            inTotalResult.NumberOfQuestionsFailed += inResult.NumberOfQuestionsFailed;
            inTotalResult.NumberOfQuestionsPassed += inResult.NumberOfQuestionsPassed;
            // ScoreStartsAt > 0 is false when ScoreStartsAt is null, so an unset starting score
            // always adds.
            if (ScoreStartsAt > 0 && inResult.TotalScore > 0)
            {
                inTotalResult.TotalScore -= inResult.TotalScore;
            }
            else
            {
                inTotalResult.TotalScore += inResult.TotalScore;
            }
            inTotalResult.Reports.Add(inResult);
            return inResult.TotalPossibleScore;
        }


        public bool? ScoringEnabled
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
        public decimal? ScoreStartsAt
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

        public decimal? DefaultQuestionScore
        {
            get
            {
                return _defaultQuestionScore;
            }
            set
            {
                _defaultQuestionScore = value;
                RaisePropertyChangedEvent("DefaultQuestionScore");
            }
        }

        public Guid ScoreResultId
        {
            get
            {
                return _scoreResultId;
            }
            set
            {
                _scoreResultId = value;
            }
        }

        /// <summary>
        /// Resolves variable paths relative to this step. Name, Description and Index are answered
        /// directly. Any other path must contain Questions followed by one separator character,
        /// then a quoted question key or a numeric index closed by ]. For example,
        /// "Questions[5].Text" leaves "5].Text", which selects question 5 and resolves Text on it.
        /// </summary>
        public IVariable ResolveVariableName(string inVariableName)
        {
            if (inVariableName == "Name")
            {
                return new Variable("Name", Name);
            }
            if (inVariableName == "Description")
            {
                return new Variable("Description", Description);
            }
            if (inVariableName == "Index")
            {
                return new Variable("Name", Index.ToString());
            }
            int qIndex = inVariableName.IndexOf("Questions"); //step should be .Questions
            if (qIndex == -1)
            {
                return null;
            }
            // Skips the word Questions and the one character after it, such as an opening bracket.
            string remaining = inVariableName.Substring(qIndex + "Questions".Length + 1);

            QuestionareQuestion question = null;
            if (remaining[0] == '\"')
            {
                // For "Questions[\"q1\"].Text" the key is the text between the first two quotes,
                // q1. When nothing matches, question stays null.
                Questions.TryGetValue(remaining.Substring(1, remaining.IndexOf('\"', 1) - 1), out question);
            }
            else
            {
                int qNumber = 0;
                if (!int.TryParse(remaining.Substring(0, remaining.IndexOf(']')), out qNumber))
                {
                    return null;
                }
                // An index past the end yields null rather than throwing.
                if (qNumber > Questions.Count - 1)
                {
                    return null;
                }
                question = Questions[qNumber];
            }
            if (question == null)
            {
                return null;
            }
            // Everything after the first dot is passed to the question as its own variable path.
            return question.ResolveVariableName(remaining.Substring(remaining.IndexOf('.') + 1));
        }


    }
}
