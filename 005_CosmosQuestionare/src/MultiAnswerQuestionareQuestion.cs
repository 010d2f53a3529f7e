/*
 * A question whose respondent may pick several options, kept in three lists: Options holds the
 * choices, ProposedAnswers the current picks and Answers the committed picks.
 * SetProposedAnswerFromString turns a comma-separated string of option values into proposed picks.
 * DoValidate and DoPassFail judge those picks, and DoSetAnswer copies them into Answers. In XML
 * the two pick lists are stored as comma-separated option ids in attributes, with the options as a
 * child element, so reading keeps the id strings until the options are loaded and then resolves
 * them. ConfigureReportResult turns the selections and option scores into a report value and a
 * score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;

namespace Cosmos.Questionare
{
    [Serializable]
    public class MultiAnswerQuestionareQuestion : QuestionareQuestion, Cosmos.Questionare.IMultiAnswerQuestionareQuestion, Cosmos.Questionare.IQuestionareQuestion, Cosmos.Questionare.IIndexedDictionaryItem, Cosmos.Questionare.IReportedElement, Cosmos.Questionare.IWorkFlowComparable
    {
        /// <summary>
        /// The offered choices. The two pick lists hold items taken from this list, whether they
        /// are set from a string or resolved from saved ids.
        /// </summary>
        protected MultiAnswerQuestionareAnswerList _options;
        /// <summary>
        /// Picks made but not yet committed. DoValidate, DoPassFail and HasProposedAnswer look only
        /// at this list.
        /// </summary>
        protected MultiAnswerQuestionareAnswerList _proposedAnswers;
        /// <summary>
        /// Committed picks, refilled from the proposed list by DoSetAnswer.
        /// </summary>
        protected MultiAnswerQuestionareAnswerList _answers;


        public MultiAnswerQuestionareQuestion()
        {
            _options = new MultiAnswerQuestionareAnswerList();
            _answers = new MultiAnswerQuestionareAnswerList();
            _proposedAnswers = new MultiAnswerQuestionareAnswerList();
        }

        /// <summary>
        /// Both constructors create all three lists, so none of them is null after construction.
        /// </summary>
        public MultiAnswerQuestionareQuestion(string inText)
            : base(inText)
        {
            _options = new MultiAnswerQuestionareAnswerList();
            _answers = new MultiAnswerQuestionareAnswerList();
            _proposedAnswers = new MultiAnswerQuestionareAnswerList();
        }

        /// <summary>
        /// Every validator is run against every proposed value, with validators in the outer loop.
        /// The first failure is returned with Question set to this question. With no picks a single
        /// null value is checked, so a validator that rejects empty input still fires.
        /// </summary>
        protected override ValidationResult DoValidate()
        {
            List<string> inValuesToValidate = new List<string>();

            foreach (IMultiAnswerQuestionareAnswer inItem in ProposedAnswers.Values)
            {
                inValuesToValidate.Add(inItem.Value);
            }

            // If nothing is selected, make sure we still validate it
            if (inValuesToValidate.Count == 0)
                inValuesToValidate.Add(null);

            foreach (IQuestionareQuestionValidator inValidator in this.Validators.Values)
            {
                foreach (string inValue in inValuesToValidate)
                {
                    ValidationResult inResult = inValidator.IsValid(inValue);
                    if (!inResult.IsValid)
                    {
                        inResult.Question = this;
                        return inResult;
                    }
                }
            }

            // return valid
            return new ValidationResult(true, String.Empty);
        }

        /// <summary>
        /// Merging leaves this question unchanged.
        /// </summary>
        public override void Merge(Cosmos.Questionare.IQuestionareQuestion inQuestion)
        {
        }

        protected override string QuestionType
        {
            get
            {
                // The id is looked up for the runtime type, so a subclass gets its own id rather
                // than this class's.
                return AvailableQuestionManager.Current.GetUniqueIdForType(this.GetType());
            }
        }


        /// <summary>
        /// Status is None with no picks, Passed when at least one pick is correct, and Failed
        /// otherwise. For example, picks A (incorrect) and B (correct) give Passed, since one
        /// correct pick is enough.
        /// </summary>
        protected override void DoPassFail()
        {
            if (!ProposedAnswers.Values.Any())
            {
                this._answerStatus = QuestionareQuestionAnswerStatus.None;
                return;
            }

            foreach (IMultiAnswerQuestionareAnswer inItem in ProposedAnswers.Values)
            {
                if (inItem.IsCorrect)
                {
                    this._answerStatus = QuestionareQuestionAnswerStatus.Passed;
                    return;
                }
            }

            this._answerStatus = QuestionareQuestionAnswerStatus.Failed;
        }

        protected override string ResolveAnswerForVariable(string inVariableName)
        {
            // Only the variable name "Answer" resolves; any other name gives an empty string.
            switch (inVariableName)
            {
                default:
                    return string.Empty;

                case "Answer":
                    // Returns the committed Answers text. When Answers is empty the proposed
                    // answers text is returned instead.
                    if (this.Answers.Count == 0)
                    {
                        // Use the proposed answer
                        if (this.ProposedAnswers.Count == 0)
                        {
                            return String.Empty;
                        }

                        // With no committed answers and proposed picks Red and Blue, this returns
                        // "Red,Blue".
                        return this.ProposedAnswerStrings.Text;
                    }
                    return GetAnswersAsString();
            }
        }

        /// <summary>
        /// Values are compared case-insensitively through ToLower with the current culture. Null on
        /// either side counts as an empty string, so a null inValue matches an item whose Value is
        /// null or empty. The committed list is tested unless inTestProposedAnswer is true.
        /// </summary>
        public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
        {
            // get list of options
            MultiAnswerQuestionareAnswerList inOptions = this.Answers;
            if (inTestProposedAnswer)
                inOptions = this.ProposedAnswers;

            // for each option
            foreach (IMultiAnswerQuestionareAnswer inItem in inOptions.Values)
            {
                // if the output is the same, then return true
                if ((inItem.Value ?? "").ToLower() == (inValue ?? "").ToLower())
                    return true;
            }

            // not found, return false
            return false;
        }

        /// <summary>
        /// Picks have no order here, so less-than and greater-than tests are false for any value.
        /// </summary>
        public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
        {
            return false;
        }

        public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
        {
            return false;
        }

        public override void Clear(QuestionareQuestionAnswerType inType)
        {
            // The flags are tested separately, so a combined value clears both lists. Each list is
            // replaced by a new instance rather than emptied, so a list obtained earlier from
            // Answers or ProposedAnswers keeps its old items.
            if ((inType & QuestionareQuestionAnswerType.Answer) == QuestionareQuestionAnswerType.Answer)
            {
                this._answers = new MultiAnswerQuestionareAnswerList();
            }

            if ((inType & QuestionareQuestionAnswerType.ProposedAnswer) == QuestionareQuestionAnswerType.ProposedAnswer)
            {
                this._proposedAnswers = new MultiAnswerQuestionareAnswerList();
            }
        }

        public override bool HasProposedAnswer()
        {
            return (_proposedAnswers.Count > 0);
        }

        /// <summary>
        /// Answers is emptied in place and refilled with the same answer instances as the proposed
        /// list. Both lists then share objects, so a later change to one answer shows in both.
        /// </summary>
        protected override void DoSetAnswer()
        {
            // clear the answer list
            this._answers.Clear();

            // for each proposed answer
            foreach (IMultiAnswerQuestionareAnswer inProposed in _proposedAnswers.Values)
            {
                // add it
                this._answers.Add(inProposed);
            }
        }

        #region IMultiAnswerQuestionareQuestion Members

        /// <summary>
        /// Gets the Answers.
        /// </summary>
        /// <value>
        /// The Answers.
        /// </value>
        public MultiAnswerQuestionareAnswerList Answers
        {
            get
            {
                return this._answers;
            }
        }

        protected string GetAnswersAsString()
        {
            // Texts are joined with a bare comma in list order; for example, Red and Blue give
            // "Red,Blue".
            return string.Join(",", ((from a in this._answers.Values
                                      select a.Text).ToArray()));
        }

        /// <summary>
        /// Gets the answer as string.
        /// </summary>
        /// <value>
        /// The answer as string.
        /// </value>
        public override string AnswerAsString
        {
            get
            {
                if (this._answers.Count > 0)
                {
                    return GetAnswersAsString();
                }

                // no answer
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the proposed answer strings.
        /// </summary>
        /// <value>
        /// The proposed answer strings.
        /// </value>
        public override AnswerValueTextPair ProposedAnswerStrings
        {
            get
            {
                // Values and texts are joined in the same list order, so their entries line up by
                // position. For example, picks r/Red and b/Blue give Value "r,b" and Text
                // "Red,Blue".
                string inValue = string.Join(",", (from a in this._proposedAnswers.Values
                                                   select a.Value).ToArray());
                string inText = string.Join(",", (from a in this._proposedAnswers.Values
                                                  select a.Text).ToArray());

                return new AnswerValueTextPair() { Text = inText, Value = inValue };
            }
        }

        /// <summary>
        /// Sets the proposed answer from string.
        /// </summary>
        /// <param name="inString">The string.</param>
        public override void SetProposedAnswerFromString(string inString)
        {
            // clear the proposed answer
            Clear(QuestionareQuestionAnswerType.ProposedAnswer);

            // split the values
            List<string> inValues = (from x in inString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                     select x).ToList();

            // foreach value
            foreach (string inValue in inValues)
            {
                // find it in the options
                IMultiAnswerQuestionareAnswer inOption = (from v in this.Options.Values
                                                          where (v.Value == inValue)
                                                          select v).FirstOrDefault();

                // if found
                if (inOption != null && 
                    (from v in this.ProposedAnswers.Values where v.Value == inOption.Value select v).FirstOrDefault() == null)
                {
                    // add it
                    this.ProposedAnswers.Add(inOption);
                }
            }
        }

        /// <summary>
        /// Gets the Proposed Answers.
        /// </summary>
        /// <value>
        /// The Proposed Answers.
        /// </value>
        public MultiAnswerQuestionareAnswerList ProposedAnswers
        {
            // SetProposedAnswerFromString first replaces this list through Clear. It then adds,
            // for each comma-separated value, the option whose Value matches exactly and
            // case-sensitively. Unknown values, empty entries and values already picked are
            // skipped, so "r,,r,x" gives only option r when x is not an option.
            get
            {
                return this._proposedAnswers;
            }
        }

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>
        /// The options.
        /// </value>
        public MultiAnswerQuestionareAnswerList Options
        {
            get
            {
                return this._options;
            }
        }

        #endregion

        /// <summary>
        /// Id strings read from the attributes are held here until ReadSubElements has loaded
        /// Options, because they can only be resolved against loaded options.
        /// </summary>
        string _persistedAnswerIdString;
        string _persistedProposedAnswerIdString;

        /// <summary>
        /// Ids are Guid strings joined with commas in list order; the reverse step is
        /// BuildListFromIdString.
        /// </summary>
        protected string BuildIdString(MultiAnswerQuestionareAnswerList inList)
        {
            return string.Join(",", ((from i in inList.Values select i.Id.ToString()).ToArray()));
        }

        /// <summary>
        /// Null or empty input adds nothing. Each id is parsed as a Guid, which throws
        /// FormatException on malformed text, and ids with no matching option are skipped. Items
        /// are appended, so the target list is not cleared first.
        /// </summary>
        protected void BuildListFromIdString(MultiAnswerQuestionareAnswerList inList, string inIdString)
        {
            if (string.IsNullOrEmpty(inIdString))
                return;

            // go thru each id
            foreach (string inId in inIdString.Split(new char[] { ',' }))
            {
                // get it from the list
                IMultiAnswerQuestionareAnswer inOption = null;
                if (_options.TryGetValue(new Guid(inId), out inOption))
                {
                    // found it, add it to the list
                    inList.Add(inOption);
                }
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // Picks are saved by option id, not by content, so they are restored only against the
            // options written in WriteSubElements.
            writer.WriteAttributeString("Answers", BuildIdString(_answers));
            writer.WriteAttributeString("ProposedAnswers", BuildIdString(_proposedAnswers));
        }

        protected override void WriteSubElements(XmlWriter writer)
        {
            base.WriteSubElements(writer);

            // write the options
            writer.WriteStartElement("Options");
            this._options.WriteXml(writer);
            writer.WriteEndElement();
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);

            // read the answers and proposed answers as strings
            _persistedAnswerIdString = reader.GetAttribute("Answers");
            _persistedProposedAnswerIdString = reader.GetAttribute("ProposedAnswers");
        }

        protected override void ReadSubElements(XmlReader reader)
        {
            base.ReadSubElements(reader);

            // Any Answers or ProposedAnswers element ahead of Options is stepped over, so the
            // reader lands on Options before reading it.
            if (reader.Name == "ProposedAnswers") reader.ReadToNextSibling("Options");
            if (reader.Name == "Answers") reader.ReadToNextSibling("Options");
            if (reader.Name == "Options") 
                this._options.ReadXml(reader);

            // Picks are resolved only now, after Options is read, because BuildListFromIdString
            // looks ids up in _options.
            BuildListFromIdString(this._answers, _persistedAnswerIdString);
            BuildListFromIdString(this._proposedAnswers, _persistedProposedAnswerIdString);
        }

        /// <summary>
        /// An option counts as selected when Answers has a key equal to its Name, and selected
        /// texts are joined with ", ". An option with a Score adds it to the possible score, and
        /// also to the actual score when selected. An option without a Score uses its zero-based
        /// position instead. For example, options A (score 2), B (no score, position 1) and C
        /// (score 3), with A and B selected, give inScore 3 and possibleScore 6.
        /// </summary>
        protected override void ConfigureReportResult(ReportedResult result, List<IReportedElement> inParentScoreElements)
        {
            // multi answer question
            decimal inScore = 0;
            int count = 0; // Used to calculate possible score if not supplied
            decimal possibleScore = 0m;
            
            result.Value = string.Empty;
            foreach (MultiChoiceQuestionareOption option in this.Options.Values)
            {
                bool inSelected = (this.Answers.ContainsKey(option.Name));
                if (inSelected)
                    result.Value += option.Text + ", ";
                if (option.Score.HasValue)
                {
                    if(inSelected)
                        inScore += option.Score.Value;
                    possibleScore += option.Score.Value;
                }
                else
                {
                    if (inSelected)
                        inScore += count;
                    possibleScore += count;
                }

                count++;
            }
            if (result.Value.EndsWith(", "))
            {
                result.Value = result.Value.Substring(0, result.Value.Length - 2);
            }

            // is scoring enabled
            if (ReportedElementHelper.GetScoringEnabled(this.ScoringEnabled, inParentScoreElements))
            {
                // With a positive default question score such as 10, the selections are subtracted
                // from it, giving TotalScore 10 - 3 = 7 out of 10. Otherwise the default is added
                // to the selections and the possible score comes from the options, giving 3 out of
                // 6 with a default of 0.
                decimal inDefaultScore = ReportedElementHelper.GetDefaultQuestionValue(this.DefaultQuestionScore, inParentScoreElements);
                if (inDefaultScore > 0)
                {
                    result.TotalScore = inDefaultScore - inScore;
                    result.TotalPossibleScore = inDefaultScore;
                }
                else
                {
                    result.TotalScore = inDefaultScore + inScore;
                    result.TotalPossibleScore = possibleScore;
                }

                // When the first parent element's score starts at a positive value, the total is
                // negated, so 7 becomes -7.
                if (inParentScoreElements != null && inParentScoreElements.Count > 0)
                {
                    if (inParentScoreElements[0].ScoreStartsAt.HasValue)
                    {
                        // starting at value     
                        if (inParentScoreElements[0].ScoreStartsAt.Value > 0m)
                        {
                            result.TotalScore = -result.TotalScore;
                        }
                    }
                }
            }

            // save the result id
            this._scoreResultId = result.Id;
        }

        /// <summary>
        /// The base reduces the question's own texts first, then the options list reduces each
        /// option's texts.
        /// </summary>
        public override void ConvertToSingleLanguage(string language)
        {
            base.ConvertToSingleLanguage(language);

            _options.ConvertToSingleLanguage(language);
        }

    }
}
