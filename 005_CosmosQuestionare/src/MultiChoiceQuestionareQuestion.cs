/*
 * Keeps a multiple-choice question's state as positions in its option list: the committed answer,
 * a pending proposed answer, and the sets of correct and incorrect options. Options that report
 * themselves correct or incorrect while loading are recorded through events wired in each
 * constructor. XML attributes carry these indices alongside the serialized option list. The
 * proposed answer is validated and graded by DoPassFail and copied to the answer by DoSetAnswer.
 * CalculateReport turns the answer into a score from the option's own score or its one-based
 * position, the question weight and the parent's starting-score setting.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Cosmos.Questionare.Validators;
using Cosmos.CalsaRo.Core.IoC;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Multiple Choice question class.  This represents a question
    /// where the person is asked to chose one or more item from a 
    /// list of options that gets presented
    /// </summary>
    [Serializable]
    public class MultiChoiceQuestionareQuestion : QuestionareQuestion, IMultiChoiceQuestionareQuestion
    {
        #region Constructor/Initialization
        /// <summary>
        /// Default constructor.
        /// </summary>
        public MultiChoiceQuestionareQuestion()
        {
            // The handlers must be attached before any options load, so that options flagged
            // during loading land in the correct and incorrect index lists. Empty lists mean no
            // option is marked yet.
            _options = new MultiChoiceQuestionareOptionList();
            _options.CorrectOptionLoaded += Options_CorrectOptionLoaded;
            _options.IncorrectOptionLoaded += Options_IncorrectOptionLoaded;
            _scoreResultId = Guid.Empty;
            _correctAnswers = new List<int>();
            _incorrectAnswers = new List<int>();
        }
		
        /// <summary>
        /// This constructor takes the text string that will be used as the question text.
        /// </summary>
        /// <param name="inText"></param>
        public MultiChoiceQuestionareQuestion(string inText)
            : base(inText)
        {
            // Builds the same state as the default constructor, so questions created with text get
            // the same load-time hooks and empty index lists.
            _options = new MultiChoiceQuestionareOptionList();
            _options.CorrectOptionLoaded += Options_CorrectOptionLoaded;
            _options.IncorrectOptionLoaded += Options_IncorrectOptionLoaded;
            _scoreResultId = Guid.Empty;
            _correctAnswers = new List<int>();
            _incorrectAnswers = new List<int>();
        }
        #endregion
				
        #region  Event Implementation
        private void Options_CorrectOptionLoaded(object sender,
                                                 MultiChoiceQuestionOptionLoadedEventArgs e)
        {
            // Records the option's position rather than the option itself; AddCorrectAnswer drops
            // repeats and options it cannot find in Options.
            AddCorrectAnswer(e.Option);
        }
		
        private void Options_IncorrectOptionLoaded(object sender,
                                                   MultiChoiceQuestionOptionLoadedEventArgs e)
        {
            // Same as the correct-option handler, feeding the incorrect index list.
            AddIncorrectAnswer(e.Option);
        }
        #endregion
				
        #region  IMultiChoiceQuestion Implementation
        public MultiChoiceQuestionareOptionList Options
        {
            get
            {
                return _options;
            }
        }

        /// <summary>
        /// Gets or sets the answer to this question.
        /// </summary>
        public IMultiChoiceQuestionareOption Answer
        {
            get
            {
                // With no committed selection this returns null instead of indexing the list.
                if (!_selectedIndex.HasValue)
                    return null;
                // The option is looked up by its stored index on each read, so it is whatever
                // option currently sits at that position.
                return Options[_selectedIndex.Value];
            }
            set
            {
                // The answer is stored as the option's index; a value that is not a
                // MultiChoiceQuestionareOption becomes null through the cast before the lookup.
                // The change notification is raised even when the index stays the same.
                _selectedIndex = Options.IndexForItem(value as MultiChoiceQuestionareOption);
                RaisePropertyChangedEvent("Answer");
            }
        }
        public IList<IMultiChoiceQuestionareOption> CorrectAnswers
        {
            get
            {
                List<IMultiChoiceQuestionareOption> answers = new List<IMultiChoiceQuestionareOption>();
                // Indices outside the current option range are skipped: stored indices [1, 5] with
                // three options give only the option at index 1.
                foreach (int index in _correctAnswers)
                {
                    if (index >= 0 && index < Options.Count)
                    {
                        answers.Add(Options[index]);
                    }
                }
                return answers;
            }
            set
            {
                // Both branches start by clearing, so the setter replaces the set rather than
                // merging into it. Each option goes through AddCorrectAnswer, which drops repeats
                // and options not in Options.
                if (value == null)
                {
                    _correctAnswers.Clear();
                }
                else
                {
                    _correctAnswers.Clear();
                    foreach (IMultiChoiceQuestionareOption option in value)
                    {
                        AddCorrectAnswer(option);
                    }
                }
                // Listeners must match the notification name "CorrectAnswer".
                RaisePropertyChangedEvent("CorrectAnswer");
            }
        }
        public IList<IMultiChoiceQuestionareOption> IncorrectAnswers
        {
            get
            {
                // Uses the same range filtering as CorrectAnswers.
                List<IMultiChoiceQuestionareOption> answers = new List<IMultiChoiceQuestionareOption>();
                foreach (int index in _incorrectAnswers)
                {
                    if (index >= 0 && index < Options.Count)
                    {
                        answers.Add(Options[index]);
                    }
                }
                return answers;
            }
            set
            {
                // Replaces the incorrect set the same way CorrectAnswers does, and notifies under
                // the name "IncorrectAnswer".
                if (value == null)
                {
                    _incorrectAnswers.Clear();
                }
                else
                {
                    _incorrectAnswers.Clear();
                    foreach (IMultiChoiceQuestionareOption option in value)
                    {
                        AddIncorrectAnswer(option);
                    }
                }
                RaisePropertyChangedEvent("IncorrectAnswer");
            }
        }
        public void AddCorrectAnswer(IMultiChoiceQuestionareOption option)
        {
            // The option is resolved to its position in Options, and only a found index is kept.
            // An index already present is not added twice, so the list acts as a set kept in
            // insertion order.
            int? index = Options.IndexForItem(option as MultiChoiceQuestionareOption);
            if (index.HasValue)
            {
                if (!_correctAnswers.Contains(index.Value))
                {
                    _correctAnswers.Add(index.Value);
                }
            }
        }
        public void AddIncorrectAnswer(IMultiChoiceQuestionareOption option)
        {
            // Same rules as AddCorrectAnswer, applied to the incorrect list; neither method checks
            // the other list, so one option can appear in both.
            int? index = Options.IndexForItem(option as MultiChoiceQuestionareOption);
            if (index.HasValue)
            {
                if (!_incorrectAnswers.Contains(index.Value))
                {
                    _incorrectAnswers.Add(index.Value);
                }
            }
        }
        #endregion
				
        #region  IQuestionareQuestion Implementation
        /// <summary>
        /// Returns the answer as a string.
        /// </summary>
        public override string AnswerAsString
        {
            get
            {
                // Keyed on the committed index, so a pending proposed answer on its own still
                // yields an empty string.
                if (!_selectedIndex.HasValue)
                {
                    return string.Empty;
                }
                return Answer.Text;
            }
        }
        public override AnswerValueTextPair ProposedAnswerStrings
        {
            get
            {
                // With nothing proposed this returns a default pair rather than null.
                if (ProposedAnswer == null)
                    return new AnswerValueTextPair();
				
                return new AnswerValueTextPair()
                {
                    Text = ProposedAnswer.Text,
                    Value = ProposedAnswer.Value
                };
            }
        }
        public override void SetProposedAnswerFromString(string inString)
        {
            // Matches by exact option Text, and no match clears the proposed answer. Assigning
            // through ProposedAnswer raises its notification and drops the committed answer when
            // the index changes.
            int? index = IndexForAnswer(inString);
            if (index.HasValue)
            {
                ProposedAnswer = Options[index.Value];
            }
            else
            {
                ProposedAnswer = null;
            }
        }
        public bool IsAnswerOptionCorrect(IMultiChoiceQuestionareOption option)
        {
            // Membership is tested by index, so an option not found in Options is never reported
            // correct.
            int? index = Options.IndexForItem(option as MultiChoiceQuestionareOption);
            if (!index.HasValue)
            {
                return false;
            }
            if (_correctAnswers.Contains(index.Value))
            {
                return true;
            }
            return false;
        }
        // Return the type of MCQ question to serialize
        protected override string QuestionType
        {
            get
            {
                // Looks up the id registered for the runtime type, so subclasses report their own
                // type id.
                return AvailableQuestionManager.Current.GetUniqueIdForType(GetType());
            }
        }
        public override void Merge(IQuestionareQuestion inQuestion)
        {
            // Questions of any other type are ignored.
            if (!(inQuestion is MultiChoiceQuestionareQuestion))
                return;
			
            MultiChoiceQuestionareQuestion correctType = (MultiChoiceQuestionareQuestion)inQuestion;
            if (correctType.Answer != null)
            {
                // Answers are carried over by matching option Text rather than index, so the merge
                // still lines up when the two questions order their options differently. If no
                // option has that text the index becomes null. No change notification is raised
                // here.
                _selectedIndex = IndexForAnswer(correctType.Answer.Text);
            }
            if (correctType.ProposedAnswer != null)
            {
                _proposedAnswer = IndexForAnswer(correctType.ProposedAnswer.Text);
            }
        }
        public override void ConvertToSingleLanguage(string language)
        {
            // Converts the question's own text first, then every option's text.
            base.ConvertToSingleLanguage(language);
            _options.ConvertToSingleLanguage(language);
        }
        protected int? IndexForAnswer(string inAnswer)
        {
            // Counts positions in _options.Values order and returns the first option whose Text
            // equals the input exactly, case included. With options "Yes" and "No", the text "No"
            // gives 1 and "no" gives null.
            int itemIndex = 0;
			
            foreach (MultiChoiceQuestionareOption option in _options.Values)
            {
                if (option.Text == inAnswer)
                    return itemIndex;
                itemIndex++;
            }
			
            return null;
        }
        // Resolved the supplied variable name by returning the current answer
        // or the proposed answer - logic that replicates prior behavior
        protected override string ResolveAnswerForVariable(string inVariableName)
        {
            // Only the name "Answer" resolves; any other name yields an empty string.
            if (inVariableName != "Answer")
                return string.Empty;
            // With no committed answer, the proposed option's Value is returned. A committed
            // answer yields its Text, so the two paths can return different strings for the same
            // option.
            if (Answer == null)
            {
                if (ProposedAnswer == null)
                    return string.Empty;
				
                return ProposedAnswer.Value;
            }
			
            if (Answer == null)
                return string.Empty;
			
            return Answer.Text;
        }
        protected override void WriteAttributes(XmlWriter writer)
        {
            // Indices are written as plain integers and read back in ReadAttributes with
            // int.Parse; a missing value writes no attribute.
            base.WriteAttributes(writer);
            if (_selectedIndex.HasValue)
            {
                writer.WriteAttributeString("SelectedIndex",
                                            _selectedIndex.Value.ToString());
            }
            if (_proposedAnswer.HasValue)
            {
                writer.WriteAttributeString("ProposedAnswer",
                                            _proposedAnswer.Value.ToString());
            }
            // Do not write the correct and incorrect answers if they are tied to a resource.
            if (!Options.TiedToResource)
            {
                // Empty lists write no attribute, and ReadAttributes then leaves the lists as they
                // are.
                if (_correctAnswers.Count > 0)
                {
                    writer.WriteAttributeString("CorrectAnswer",
                                                OptionIdsToString(_correctAnswers));
                }
                if (_incorrectAnswers.Count > 0)
                {
                    writer.WriteAttributeString("IncorrectAnswer",
                                                OptionIdsToString(_incorrectAnswers));
                }
            }
        }
        protected override void WriteSubElements(XmlWriter writer)
        {
            base.WriteSubElements(writer);
            // The option list is wrapped in an Options element so its XML stays apart from the
            // base question's sub-elements.
            writer.WriteStartElement("Options");
            _options.WriteXml(writer);
            writer.WriteEndElement();
        }
        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);
            // A missing attribute leaves the current value in place and a present one overwrites
            // it. A malformed index makes int.Parse throw.
            string attributeValue = reader.GetAttribute("SelectedIndex");
            if (attributeValue != null)
            {
                _selectedIndex = int.Parse(attributeValue);
            }
            attributeValue = reader.GetAttribute("ProposedAnswer");
            if (attributeValue != null)
            {
                _proposedAnswer = int.Parse(attributeValue);
            }
            attributeValue = reader.GetAttribute("CorrectAnswer");
            if (attributeValue != null)
            {
                // The parsed list replaces the field, discarding any indices already recorded in
                // the old list.
                _correctAnswers = OptionIdsFromString(attributeValue);
            }
            attributeValue = reader.GetAttribute("IncorrectAnswer");
            if (attributeValue != null)
            {
                _incorrectAnswers = OptionIdsFromString(attributeValue);
            }
        }
        protected string OptionIdsToString(List<int> ids)
        {
            // Joins the indices with commas and drops the trailing comma: [0, 2] becomes "0,2",
            // and an empty list gives an empty string.
            string final = string.Empty;
            foreach (int id in ids)
            {
                final += id.ToString() + ",";
            }
            final = final.TrimEnd(',');
            return final;
        }
        protected List<int> OptionIdsFromString(string inString)
        {
            List<int> ids = new List<int>();
			
            // Null or empty input gives an empty list.
            if (string.IsNullOrEmpty(inString))
                return ids;
			
            string[] tokens = inString.Split(',');
			
            foreach (string token in tokens)
            {
                int temp = 0;
                // Tokens that do not parse as integers are skipped, so "0,x,2" gives [0, 2];
                // duplicates are kept as written.
                if (int.TryParse(token, out temp))
                {
                    ids.Add(int.Parse(token));
                }
            }
            return ids;
        }
        protected override void ReadSubElements(XmlReader reader)
        {
            base.ReadSubElements(reader);
            // Options are read after the base sub-elements, in the same order WriteSubElements
            // writes them.
            _options.ReadXml(reader);
        }
        protected override ValidationResult DoValidate()
        {
            // Each validator receives the proposed option's Value, or null when nothing is
            // proposed. The first failure is returned with this question attached, and the
            // validators after it are not run.
            foreach (ValidatorBase validator in Validators.Values)
            {
                ValidationResult result = ((IQuestionareQuestionValidator)validator).IsValid((ProposedAnswer == null) ? null : ProposedAnswer.Value);
				
                if (!result.IsValid)
                {
                    result.Question = this;
                    return result;
                }
            }
			
            return new ValidationResult(true, string.Empty);
        }
        protected override void DoPassFail()
        {
            // No proposed answer gives None. With no correct options marked, PassByDefault alone
            // decides. Otherwise, a question that does not pass by default passes only when the
            // proposed option is a correct one. One that passes by default passes unless the
            // proposed option is marked incorrect: with incorrect set {B}, proposing A passes and
            // proposing B fails.
            if (ProposedAnswer == null)
                _answerStatus = QuestionareQuestionAnswerStatus.None;
            else if (_correctAnswers.Count == 0)
                _answerStatus = (Options.PassByDefault) ? QuestionareQuestionAnswerStatus.Passed : QuestionareQuestionAnswerStatus.Failed;
            else if ((!Options.PassByDefault) && (CorrectAnswers.Contains(ProposedAnswer)))
                _answerStatus = QuestionareQuestionAnswerStatus.Passed;
            else if ((Options.PassByDefault) && (!IncorrectAnswers.Contains(ProposedAnswer)))
                _answerStatus = QuestionareQuestionAnswerStatus.Passed;
            else
                _answerStatus = QuestionareQuestionAnswerStatus.Failed;
        }

        public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
        {
            // The comparison ignores case by lowering both sides. A missing option, or one with a
            // null Value, never matches, even when inValue is null.
            if (inTestProposedAnswer)
            {
                if ((!_proposedAnswer.HasValue) || (ProposedAnswer.Value == null))
                    return false;
                return (ProposedAnswer.Value ?? "").ToLower() == (inValue ?? "").ToLower();
            }
            else
            {
                if ((Answer == null) || (Answer.Value == null))
                    return false;
                return (Answer.Value ?? "").ToLower() == (inValue ?? "").ToLower();
            }
        }

        /// <summary>
        /// Compares the chosen option's Value as a number; false when either side is not one.
        /// </summary>
        public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
        {
            decimal actual, value;
            IMultiChoiceQuestionareOption option = inTestProposedAnswer ? ProposedAnswer : Answer;
            if (option == null || !Utils.ParseDecimal(option.Value, out actual) || !Utils.ParseDecimal(inValue, out value))
                return false;
            return actual < value;
        }

        public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
        {
            decimal actual, value;
            // Mirrors IsAnswerLessThan with the comparison reversed; a non-numeric value on either
            // side gives false.
            IMultiChoiceQuestionareOption option = inTestProposedAnswer ? ProposedAnswer : Answer;
            if (option == null || !Utils.ParseDecimal(option.Value, out actual) || !Utils.ParseDecimal(inValue, out value))
                return false;
            return actual > value;
        }

        public override void Clear(QuestionareQuestionAnswerType inType)
        {
            // Each flag is tested on its own, so a combined value clears both indices; clearing
            // raises no change notification.
            if ((inType & QuestionareQuestionAnswerType.Answer) == QuestionareQuestionAnswerType.Answer)
                _selectedIndex = null;
            if ((inType & QuestionareQuestionAnswerType.ProposedAnswer) == QuestionareQuestionAnswerType.ProposedAnswer)
                _proposedAnswer = null;
        }
        public override bool HasProposedAnswer()
        {
            // Based on the stored proposed index alone.
            return _proposedAnswer.HasValue;
        }
        #endregion
				
        #region Properties
        public IMultiChoiceQuestionareOption ProposedAnswer
        {
            get
            {
                if (!_proposedAnswer.HasValue)
                    return null;
                return Options[_proposedAnswer.Value];
            }
            set
            {
                // The notification and the reset of the committed answer happen only when the
                // stored index actually changes, so proposing the same option again keeps the
                // committed answer.
                var prevProposedAnswer = _proposedAnswer;

                if (value != null)
                    _proposedAnswer = Options.IndexForItem(value as MultiChoiceQuestionareOption);
                else
                    _proposedAnswer = null;

                if (_proposedAnswer != prevProposedAnswer)
                {
                    RaisePropertyChangedEvent("ProposedAnswer");
                    _selectedIndex = null;
                }
            }
        }
        #endregion
				
        #region  Scoring Implementation
        protected override void DoSetAnswer()
        {
            // Copies the pending choice through the Answer setter, which stores its index and
            // raises the Answer notification.
            Answer = ProposedAnswer;
        }
        private decimal FindHighestScoringAnswer()
        {
            // Starts from a floor of -10000 and skips options without a Score. When no option has
            // a score, the result is the option count, matching CalculateReport's one-based
            // position scoring: four unscored options give a maximum of 4.
            decimal maxScore = new decimal(-10000);
            foreach (MultiChoiceQuestionareOption option in Options.Values)
            {
                if (option.Score != null)
                {
                    if (((decimal)option.Score) > maxScore)
                    {
                        maxScore = (decimal)option.Score;
                    }
                }
            }
            return maxScore == new decimal(-10000) ? Options.Count : maxScore;
        }
        public override IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
        {
            bool scoreEnabled = ReportedElementHelper.GetScoringEnabled(ScoringEnabled, inParentScoreElements);
            ReportedResult res = new ReportedResult
            {
                Type = ResultType.Question,
                Name = Text,
                Description = Description,
                TotalNumberOfQuestions = 1,
                TotalNumberOfQuestionsAnswered = 1,
                DateStarted = _dateAnswered,
                DateFinished = _dateAnswered,
                DateStartedUtc = _dateAnsweredUtc,
                DateFinishedUtc = _dateAnsweredUtc,
                SourceElementId = Id,
                QuestionType = QuestionType,
                PlatformAnsweredOn = PlatformAnsweredOn,
                AnswerSource = AnswerSource
            };
            // The answer status is copied onto the result before the proposed answer is committed
            // below.
            ApplyAnswerStatusToReportedResult(res);
            // Reporting commits a pending proposed answer as the answer, so this call changes the
            // question's state.
            if ((Answer == null) && (HasProposedAnswer()))
            {
                DoSetAnswer();
            }
            // Without any answer, the result carries no value or score and _scoreResultId keeps
            // its previous value.
            if (Answer == null)
                return res;
			
            res.Value = Answer.Text;
			
            // If question has an individual score, no need to keep the weighting
            decimal selectedScore = 0;
            // The option's own Score wins; otherwise the score is the option's one-based position,
            // so the option at index 2 scores 3.
            if (Answer.Score != null)
                selectedScore = Answer.Score.Value;
            else
            {
                int? answerIndex = Options.IndexForItem(Answer as MultiChoiceQuestionareOption);
                if (answerIndex != null)
                    selectedScore = answerIndex.Value + 1; //questions starts wioth 0th index
            }
            if (scoreEnabled)
            {
                // With weight 10, a selected score of 3 and both append flags set, TotalScore is 7
                // and TotalPossibleScore is 10. With weight 0, TotalScore is 0 + 3 = 3 and the
                // possible score is the highest option score.
                decimal questionWeight = ReportedElementHelper.GetDefaultQuestionValue(DefaultQuestionScore, inParentScoreElements);
                if (questionWeight > 0)
                {
                    if (Answer.AppendScoreToActualScore)
                        res.TotalScore = questionWeight - selectedScore;
                    if (Answer.AppendScoreToPossibleScore)
                        res.TotalPossibleScore = questionWeight;
                }
                else
                {
                    if (Answer.AppendScoreToActualScore)
                        res.TotalScore = (questionWeight + selectedScore);
                    if (Answer.AppendScoreToPossibleScore)
                        res.TotalPossibleScore = FindHighestScoringAnswer();
                }
                // When the first parent element's ScoreStartsAt is above zero, the total is
                // negated, so 7 becomes -7; only the first parent is consulted.
                if (inParentScoreElements != null && inParentScoreElements.Count > 0)
                {
                    if (inParentScoreElements[0].ScoreStartsAt != null)
                    {
                        if (inParentScoreElements[0].ScoreStartsAt.Value > 0)
                            res.TotalScore = -(res.TotalScore);
                    }
                }
            }
            // Records the id of the result just built for this question.
            _scoreResultId = res.Id;
            return res;
        }
        protected override void ConfigureReportResult(ReportedResult inResult,
                                                      List<IReportedElement> inParentScoreElements)
        {
        }
        public override string CurrentLanguage
        {
            get
            {
                // While the question is attached to a questionnaire, that questionnaire's selected
                // language wins, so the value stored by the setter shows only when the question
                // stands alone.
                if (Questionare != null)
                    return Questionare.SelectedLanguage;
                return _defaultLanguage;
            }
            set
            {
                // Pushes the language to every option before recording it as this question's
                // default.
                foreach (MultiChoiceQuestionareOption option in Options.Values)
                {
                    option.CurrentLanguage = value;
                }
                _defaultLanguage = value;
            }
        }
        #endregion
				
        #region  Member Variables
        /// <summary>
        /// The committed answer, the proposed answer and both correct and incorrect sets are all
        /// positions in _options, so reordering or removing options changes which options they
        /// point to.
        /// </summary>
        protected MultiChoiceQuestionareOptionList _options;
        protected int? _selectedIndex;
        protected int? _proposedAnswer;
        protected List<int> _correctAnswers;
        protected List<int> _incorrectAnswers;
        #endregion
				
    }
}
