/*
 * Questionare is the root of a questionnaire model: it owns a tree of steps holding questions, a
 * result list, a publishing policy, resource and variable managers, and a dictionary of texts
 * keyed by language. It saves and loads itself as custom XML through WriteXml and DoReadXml, and
 * Copy round-trips it through XmlSerializer, passing the XML text through
 * CopyHelper.GenerateNewIds on the way. ConvertToSingleLanguage sets a flag that makes later
 * WriteXml calls put one language's text into Name instead of writing Text elements. FindQuestion,
 * AllSteps and GetThreadToStep walk the step tree recursively, starting from the top-level steps.
 * AnswerValueTextPair is a small value/text holder whose two properties start as empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Web.Script.Serialization;
using System.Collections.Specialized;
using Cosmos.Questionare.QuestionareResults;
using Cosmos.Questionare.ResourceDataTypes;
using Cosmos.Questionare.Interfaces;
#pragma warning disable 1591

namespace Cosmos.Questionare
{
	[Serializable]
	public class Questionare : IndexDictionaryItemBase, IQuestionare, IReportedElement
	{
        public const string PublishingElementName = "Publishing";
        public const string TextElementName = "Text";
        /// <summary>
        /// Static and mutable; each constructor copies it into both _defaultLanguage and
        /// _selectedLanguage, so changing it affects only questionares built afterwards.
        /// </summary>
        public static string DefaultLanguage = "en";

        protected int _sequence;
		protected string _description;
        protected Dictionary<string, string> _texts = new Dictionary <string, string>();

        protected string _tags;

        /// <summary>
        /// Both constructors set this to true; null means WriteXml omits the ScoringEnabled
        /// attribute.
        /// </summary>
        protected bool? _scoringEnabled;
        protected decimal? _scoreStartsAt;
        protected decimal? _defaultQuestionScore;

        /// <summary>
        /// ScriptIgnore keeps the controllers out of JavaScriptSerializer output; the XML path
        /// still reads and writes them.
        /// </summary>
        [ScriptIgnore]
        private QuestionareWorkFlowControllerList _loadingControllers;
        /// <summary>
        /// Ids checked by LoadingInstructionForItem; the add methods keep each list free of
        /// duplicates.
        /// </summary>
        protected List<Guid> _doNotLoadItems;
        protected List<Guid> _onlyLoadChildItems;

        /// <summary>
        /// The empty delegate means the event can be raised without a null check even when nothing
        /// has subscribed.
        /// </summary>
        internal event EventHandler RunLoadingRules = delegate { };
        private QuestionareStepList _steps;
		private QuestionareResultList _results;
		private PublishingPolicy _publishingPolicy;
        private IResourceManager _resourceManager;
        private IVariableManager  _variableManager;
        
		private QuestionareMode _mode;
		private string _selectedLanguage;
		private string _defaultLanguage;
        /// <summary>
        /// Only ConvertToSingleLanguage sets this, and nothing shown resets it, so every later
        /// WriteXml call uses single-language output.
        /// </summary>
        private bool _writeTextToAttributeInsteadOfElement;

        /// <summary>
        /// Copies a questionare by serializing and de-serializing.
        /// A new Id is generated for each object found. 
        /// But since Id's are used for references persisted references still work.
        /// </summary>
        /// <param name="inToCopy">The item to copy</param>
        /// <returns>The brand new one, with new Ids</returns>
        public static Questionare Copy (Questionare inToCopy)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Questionare));
            StringBuilder strBuilder = new StringBuilder();
            TextWriter textWriter = new StringWriter(strBuilder);
            serializer.Serialize(textWriter, inToCopy);
            string sub = strBuilder.ToString();
            // The serialized text is passed through CopyHelper.GenerateNewIds and then read back,
            // so the returned object is built entirely from the rewritten XML and shares no
            // instances with inToCopy.
            sub = CopyHelper.GenerateNewIds(sub);
            
            XmlSerializer deSerializer = new XmlSerializer(typeof(Questionare));
            TextReader tr = new StringReader(sub);
            return (Questionare)deSerializer.Deserialize(tr);
        }

		/// <summary>
		/// Adds only two default results; the named constructor also adds StampVariablesResult and
		/// ActionPlanQuestionareResult.
		/// </summary>
		public Questionare() : base()
		{
		    _scoringEnabled = true;
            _steps = new QuestionareStepList();
			// Initialise(this) hands the step list its owning questionare; it must happen before
			// any steps are added.
			_steps.Initialise(this);
			_mode = QuestionareMode.Template;
			_defaultLanguage = _selectedLanguage = DefaultLanguage;
			_results = new QuestionareResultList();
			_publishingPolicy = new PublishingPolicy();
            _resourceManager = new ResourceManager();
            _variableManager = new VariableManager();
            _doNotLoadItems = new List<Guid>();
            _onlyLoadChildItems = new List<Guid>();
            _loadingControllers = new QuestionareWorkFlowControllerList();

            Results.Add(new AdditionalCommentsResult());
            Results.Add(new ScoreLookupManager());
        }

        /// <summary>
        /// Chains to the parameterless constructor, so it gets the same two default results and
        /// only the mode differs.
        /// </summary>
        public Questionare(QuestionareMode inMode)
            : this()
        {
            _mode = inMode;
        }

        /// <summary>
        /// Repeats the parameterless constructor's field setup instead of chaining to it, so a new
        /// field must be initialised in both.
        /// </summary>
        public Questionare(string inName) : base(inName)
		{
            _scoringEnabled = true;
            _steps = new QuestionareStepList();
			_steps.Initialise(this);
			_mode = QuestionareMode.Template;
			_defaultLanguage = _selectedLanguage = DefaultLanguage;
			_results = new QuestionareResultList();
			_publishingPolicy = new PublishingPolicy();
            _resourceManager = new ResourceManager();
            _variableManager = new VariableManager();
            _doNotLoadItems = new List<Guid>();
            _onlyLoadChildItems = new List<Guid>();
            _loadingControllers = new QuestionareWorkFlowControllerList();

			Results.Add (new AdditionalCommentsResult ());
            Results.Add(new ScoreLookupManager());
            Results.Add(new StampVariablesResult());
            Results.Add(new ActionPlanQuestionareResult());
        }
		
		public QuestionareMode Mode
		{
			get { return _mode; }
			set { _mode = (QuestionareMode) Enum.Parse(typeof(QuestionareMode), value.ToString(), true); }
		}

        public QuestionareWorkFlowControllerList LoadingControllers
        {
            get { return _loadingControllers; }
            set { _loadingControllers = value; }
        }

        public string SelectedLanguage
		{
			get { return _selectedLanguage; }
			// Pushes the language to each top-level step and sets each question's Questionare
			// back-reference to this; the loop only reaches questions held directly by top-level
			// steps.
			set
			{
				_selectedLanguage = value;
				foreach (QuestionareStep step in Steps.Values)
				{
					step.CurrentLanguage = value;
                    
                    foreach (QuestionareQuestion question in step.Questions.Values)
                    {
                        question.Questionare = this;
                    }
				}
			}
		}

		public int Sequence
		{
			get { return _sequence; }
			set
			{
				// Raises a change notification named after the property; DoReadXml assigns
				// _sequence directly, so loading a file raises none.
				_sequence = value;
				RaisePropertyChangedEvent("Sequence");
			}
		}

		public string Description
		{
			get { return _description; }
			set
			{
				_description = value;
				RaisePropertyChangedEvent("Description");
			}
		}

		public string Tags
		{
			get { return _tags; }
			set
			{
				_tags = value;
				RaisePropertyChangedEvent("Tags");
			}
		}

        /// <summary>
        /// Exposes the live dictionary, keyed by language code; callers change texts by editing it
        /// directly.
        /// </summary>
        public Dictionary<string, string> Texts
        {
            get { return _texts; }
        }

		/// <summary>
		/// Matches only this questionare's top-level steps by Id; steps found only in inQuestionare
		/// are ignored, and nested steps are left to QuestionareStep.Merge.
		/// </summary>
		public void Merge(IQuestionare inQuestionare)
		{
			foreach (QuestionareStep     q in Steps.Values)
			{
				QuestionareStep     found = null;

				if (inQuestionare.Steps.TryGetValue(q.Id, out found))
				{
					q.Merge(found);
				}
			}
		}

		public void Clear()
		{
			foreach (IQuestionareStep step in _steps.Values)
				step.Clear();
		}

		/// <summary>
		/// Sums the per-step counts of the top-level steps; inIncludeSubSteps is passed through
		/// unchanged to each step.
		/// </summary>
		public int GetQuestionCount(bool inIncludeSubSteps)
		{
			int total = 0;

			foreach (IQuestionareStep step in Steps.Values)
				total += step.GetQuestionCount(inIncludeSubSteps);

			return total;
		}

        public void AddDoNotLoadItem(Guid inId)
        {
            if (_doNotLoadItems.Contains(inId))
                return;
            _doNotLoadItems.Add(inId);
        }

        public void AddLoadChildrenOnlyItem(Guid inId)
        {
            if (_onlyLoadChildItems.Contains(inId))
                return;
            _onlyLoadChildItems.Add(inId);
        }

        /// <summary>
        /// The do-not-load list is checked first, so an id present in both lists gets DoNotLoad.
        /// </summary>
        public QuestionareItemLoadingInstruction LoadingInstructionForItem(Guid inId)
        {
            if (_doNotLoadItems.Contains(inId))
                return QuestionareItemLoadingInstruction.DoNotLoad;
            else if (_onlyLoadChildItems.Contains(inId))
                return QuestionareItemLoadingInstruction.LoadChildrenOnly;
            else
                return QuestionareItemLoadingInstruction.None;
        }

        /// <summary>
        /// Lazy pre-order walk: each top-level step is yielded before its descendants, and the Any
        /// check skips AllChildSteps for steps without children.
        /// </summary>
        public IEnumerable<IQuestionareStep> AllSteps()
        {
            foreach (IQuestionareStep aStep in this.Steps.Values)
            {
                yield return aStep;
                if (aStep.Steps.Values.Any())
                {
                    foreach (IQuestionareStep subStep in aStep.AllChildSteps())
                    {
                        yield return subStep;
                    }
                }
            }
        }

       

		/// <summary>
		/// Searches top-level steps in dictionary order and returns the first match, or null if no
		/// step contains the id.
		/// </summary>
		public IQuestionareQuestion FindQuestion(Guid inId)
		{
			foreach (IQuestionareStep step in Steps.Values)
			{
				IQuestionareQuestion found = FindQuestion(inId, step);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Checks this step's own questions before descending, so the search is depth-first and
		/// stops at the first hit.
		/// </summary>
		protected QuestionareQuestion  FindQuestion(Guid inId, IQuestionareStep inStep)
		{
			QuestionareQuestion  found = null;

			if (inStep.Questions.TryGetValue(inId, out found))
			{
				return found;
			}

			foreach (IQuestionareStep step in inStep.Steps.Values)
			{
				found = FindQuestion(inId, step);
				if (found != null)
				{
					return found;
				}
			}

			return null;
		}

        /// <summary>
        /// Sets the flag first, then the language, so SelectedLanguage and the flag stay consistent
        /// for the WriteXml calls that follow.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            _writeTextToAttributeInsteadOfElement = true;
            SelectedLanguage = language;
            
            // text starts as Name, so the default-language and first-entry fallbacks only apply
            // when Name is null or the stored text is null; e.g. Name "Survey", texts
            // {en:"Hello"}, language "fr" keeps "Survey".
            string text = Name;
            if (_texts.ContainsKey(language))
            {
                text = _texts[language];
            }
            if (text == null && _texts.ContainsKey(_defaultLanguage))
            {
                text = _texts[_defaultLanguage];
            }
            if (text == null && _texts.Count() > 0)
            {
                text = _texts.FirstOrDefault().Value;
            }

            if (text != null)
                Name = text;

            // After the root Name, the same language goes to every top-level step, to each
            // resource whose Data is a question or an answer list, and to every result.
            foreach (QuestionareStep step in Steps.Values)
            {
                step.ConvertToSingleLanguage(SelectedLanguage);
            }
            foreach (IResource resource in this.ResourceManager.Values)
            {
                if (resource.Data is IQuestionareQuestion)
                {
                    ((IQuestionareQuestion) (resource.Data)).ConvertToSingleLanguage(SelectedLanguage);
                }
                else if (resource.Data is AnswerListData)
                {
                    ((AnswerListData)(resource.Data)).ConvertToSingleLanguage(SelectedLanguage);
                }
            }
            foreach (QuestionareResult result in this.Results.Values)
            {
                result.ConvertToSingleLanguage(SelectedLanguage);
            }
        }

		public QuestionareStepList Steps
		{
			get { return _steps; }
			set { _steps = value; }
		}

		public QuestionareResultList Results
		{
			get { return _results; }
			set { _results = value; }
		}

        public IResourceManager ResourceManager
        {
            get {  return _resourceManager; }
            set { _resourceManager = value; }
        }

        public IVariableManager VariableManager
        {
            get {  return _variableManager; }
        }

        /// <summary>
        /// Returns the path from inStep up to its top-level ancestor; for top A with child B and
        /// grandchild C, asking for C gives [C, B, A], asking for A gives [A], and a step not in
        /// the tree gives null.
        /// </summary>
        public IQuestionareStep[] GetThreadToStep(IQuestionareStep inStep)
        {
            foreach (IQuestionareStep step in Steps.Values)
            {
                Queue<IQuestionareStep> q = new Queue<IQuestionareStep>();

                if (SearchThreadForStep(step, inStep, q))
                {
                    q.Enqueue(step);
                    return q.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Compares by reference; on success, each level of the recursion enqueues the child it
        /// descended into, so the queue fills from the deepest step upward.
        /// </summary>
        protected bool SearchThreadForStep(IQuestionareStep inStartingStep, IQuestionareStep inStepToFind, Queue<IQuestionareStep> inQueue)
        {
            if (inStartingStep == inStepToFind)
                return true;

            foreach (IQuestionareStep step in inStartingStep.Steps.Values)
            {
                if (SearchThreadForStep(step, inStepToFind, inQueue))
                {
                    inQueue.Enqueue(step);
                    return true;
                }
            }

            return false;
        }

		/// <summary>
		/// The setter casts to the concrete PublishingPolicy, so any other IPublishingPolicy
		/// implementation throws InvalidCastException.
		/// </summary>
		public IPublishingPolicy PublishingPolicy
		{
			get { return _publishingPolicy; }
			set { _publishingPolicy = (PublishingPolicy)value; }
		}
		
		protected override void DoReadXml(XmlReader reader)
		{
			base.DoReadXml (reader);
            // Attributes are read before ReadStartElement because they belong to the start tag
            // that call moves past; Tags goes through its setter and raises a change notification.
            Tags = reader.GetAttribute("Tags");
            string tmp = reader.GetAttribute("Lang");
			// An empty or missing Lang keeps the current language; _defaultLanguage is never read
			// from the file.
			if (!string.IsNullOrEmpty(tmp))
			{
				_selectedLanguage = tmp;
			}

            tmp = reader.GetAttribute("ScoringEnabled");
            if (!string.IsNullOrEmpty(tmp))
            {
                // Boolean.Parse, Decimal.Parse and Int32.Parse throw FormatException on bad text;
                // the decimals are parsed with the current culture, as WriteXml writes them.
                _scoringEnabled = Boolean.Parse(tmp);
            }

            tmp = reader.GetAttribute("ScoringStartsAt");
            if (!string.IsNullOrEmpty(tmp))
            {
                _scoreStartsAt = Decimal.Parse(tmp);
            }

            tmp = reader.GetAttribute("DefaultQuestionScore");
            if (!string.IsNullOrEmpty(tmp))
            {
                _defaultQuestionScore = Decimal.Parse(tmp);
            }

            tmp = reader.GetAttribute("Sequence");
            if (!string.IsNullOrEmpty(tmp))
            {
                _sequence = Int32.Parse(tmp);
            }

            using (new SerializationContext(reader,
                                            this, -1))
			{
				reader.ReadStartElement();
				// Reads child elements until the questionare's end tag; the default case advances
				// one node so unknown elements are skipped rather than looping forever.
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					switch (reader.Name)
					{
                        case TextElementName:
                            string language = reader.GetAttribute("Lang");

                            string val = ReadTextOrCDATASection(reader);
                            // A Text element without Lang is stored under the default language,
                            // and a repeated language overwrites the earlier value.
                            if (string.IsNullOrEmpty(language))
                            {
                                language = _defaultLanguage;
                            }
                            if (_texts.ContainsKey(language))
                            {
                                _texts[language] = val;
                            }
                            else
                            {
                                _texts.Add(language, val);
                            }

                            break;

                        case "Description":
							reader.ReadStartElement();
							_description = reader.ReadContentAsString();
							reader.ReadEndElement();
							break;

                        case "ResourceManager":
                            _resourceManager.ReadXml(reader);
                            break;
                       
                        case "VariableManager":
                            _variableManager.ReadXml(reader);
                            break;

                        case "LoadingControllers":
                            _loadingControllers.ReadXml(reader);
                            // The event fires as soon as the controllers are read; in files
                            // written by WriteXml, Steps and Results come later, so handlers run
                            // before those are loaded.
                            if (_loadingControllers.Count > 0)
                            {
                                RunLoadingRules(this, new EventArgs());
                            }
                            break;

						case "Steps":
							_steps.ReadXml(reader);
							break;

						case "Results":
							_results.ReadXml(reader);
							break;

						case PublishingElementName:
							_publishingPolicy.ReadXml(reader);
							break;

						default:
							reader.Read();
							break;
					}
				}
			}

			// We added to debug and added to this by default and it turns out that its not the 
			// best, right?  So we will just add these in the code here if they are not 
			// already added.  Then if others want to remove these, that will be okay.
			AdditionalCommentsResult.AddToQuestionare (this);
            ScoreLookupManager.AddToQuestionare(this);
		}

		/// <summary>
		/// In single-language mode Name is replaced before base.WriteXml writes it, using the
		/// selected language, then the default, then the first entry; the change to Name persists
		/// after the write.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
		    if (_writeTextToAttributeInsteadOfElement)
		    {
                if (_texts.ContainsKey(_selectedLanguage))
                {
                    Name = _texts[_selectedLanguage];
                }
                else if (_texts.ContainsKey(_defaultLanguage))
                {
                    Name = _texts[_defaultLanguage];
                }
                else if (_texts.Count > 0)
                {
                    foreach (var kvp in _texts)
                    {
                        Name = kvp.Value;
                        break;
                    }
                }
		    }

			base.WriteXml(writer);
			
            // Attributes must be written before any child element, while the start tag is still
            // open.
            writer.WriteAttributeString("Lang", _selectedLanguage);
            writer.WriteAttributeString("Tags", Tags);

            // Null values are omitted; on reading, a missing ScoringEnabled leaves the
            // constructor's true, so a saved null comes back as true.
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

            writer.WriteAttributeString("Sequence", _sequence.ToString());

            // In single-language mode the per-language Text elements are dropped, leaving only the
            // text placed in Name.
            if (!_writeTextToAttributeInsteadOfElement)
            {
                foreach (KeyValuePair<string, string> keyValuePair in _texts)
                {
                    writer.WriteStartElement(TextElementName);
                    writer.WriteAttributeString("Lang", keyValuePair.Key);
                    writer.WriteCData(keyValuePair.Value);
                    writer.WriteEndElement();
                }
            }

            writer.WriteStartElement("Description");
			writer.WriteCData(_description);
			writer.WriteEndElement();

            writer.WriteStartElement("ResourceManager");
            _resourceManager.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("VariableManager");
            _variableManager.WriteXml(writer);
            writer.WriteEndElement();

            // An empty controller list writes no element, so reading such a file never raises
            // RunLoadingRules.
            if (_loadingControllers.Count > 0)
            {
                writer.WriteStartElement("LoadingControllers");
                _loadingControllers.WriteXml(writer);
                writer.WriteEndElement();
            }

			// The reader matches elements by name, so this order only affects what is already
			// loaded when RunLoadingRules fires.
			writer.WriteStartElement("Steps");
			_steps.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("Results");
			_results.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement(PublishingElementName);
			_publishingPolicy.WriteXml(writer);
			writer.WriteEndElement();
		}

        /// <summary>
        /// Returns null regardless of its argument.
        /// </summary>
        public IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
        {
            return null;
        }

        /// <summary>
        /// Always Guid.Empty for a questionare.
        /// </summary>
        public Guid ScoreResultId
        {
            get { return Guid.Empty; }
        }

        public bool? ScoringEnabled
        {
            get { return _scoringEnabled; }
            set
            {
                // Null is a legal value here; it means the ScoringEnabled attribute is not
                // written.
                _scoringEnabled = value;
                RaisePropertyChangedEvent("ScoringEnabled");
            }
        }

        public decimal? ScoreStartsAt
        {
            get { return _scoreStartsAt; }
            set
            {
                _scoreStartsAt = value;
                RaisePropertyChangedEvent("ScoreStartsAt");
            }
        }

        public decimal? DefaultQuestionScore
        {
            get { return _defaultQuestionScore; }
            set
            {
                _defaultQuestionScore = value;
                RaisePropertyChangedEvent("DefaultQuestionScore");
            }
        }
	}


    /// <summary>
    /// A standard structure to replace the StringDictionary used in answer lookup lists
    /// </summary>
    public class AnswerValueTextPair
    {
        /// <summary>
        /// Both properties start as empty strings, so a new pair never has null members until a
        /// caller sets one.
        /// </summary>
        public AnswerValueTextPair()
        {
            Value = string.Empty;
            Text = string.Empty;
        }

        public string Value { get; set; }
        public string Text { get; set; }
    }

}
