/*
 * Represents a question whose content is a set of included checklists, each item holding a
 * template id, a mandatory flag, a status and an optional finished result. The answer hooks either
 * do nothing or return fixed values, so the question always counts as answered and passed and
 * matches any comparison. Validation fails only while a mandatory item is not Finished.
 * CalculateReport sums the items' results instead of scoring an answer, and the items are saved
 * inside an IncludedChecklists element after the base sub-elements.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.Generic;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
	public class IncludeChecklistQuestionareQuestion : QuestionareQuestion, IIncludeChecklistQuestionareQuestion
	{
		#region Member fields

		IncludeChecklistQuestionareQuestionItemList _items;

		#endregion

		#region Construction

		public IncludeChecklistQuestionareQuestion()
			: base()
		{
			_items = new IncludeChecklistQuestionareQuestionItemList();
		}

		public IncludeChecklistQuestionareQuestion(string inText)
			: base(inText)
		{
			_items = new IncludeChecklistQuestionareQuestionItemList();
		}

		#endregion

		#region Properties

		public override string AnswerAsString
		{
			get { return string.Empty; }
		}

		public override AnswerValueTextPair ProposedAnswerStrings
		{
			get { return new AnswerValueTextPair(); }
		}

		public override void SetProposedAnswerFromString(string inString)
		{
		}

		protected override string QuestionType
		{
			get { return AvailableQuestionManager.Current.GetUniqueIdForType(this.GetType()); }
		}

		#endregion

		#region Overridable Methods

		public override void Merge(IQuestionareQuestion inQuestion)
		{
		}

		protected override string ResolveAnswerForVariable(string inVariableName)
		{
			return string.Empty;
		}


		/// <summary>
		/// Stops at the first mandatory item whose Status is anything but Finished; optional items
		/// never block validation.
		/// </summary>
		protected override ValidationResult DoValidate()
		{
			foreach (IncludeChecklistQuestionareQuestionItem item in _items.Values)
			{
				if (item.IsMandatory && item.Status != IncludeChecklistQuestionareQuestionItemStatus.Finished)
					return new ValidationResult(false, "There are items that are mandatory that have not been completed") { Question = this };
			}
			return new ValidationResult(true, string.Empty);
		}

		protected override void DoPassFail()
		{
			this._answerStatus = QuestionareQuestionAnswerStatus.Passed;
		}

		/// <summary>
		/// Every comparison returns true, so any condition that tests this question's answer holds.
		/// </summary>
		public override bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
		{
			return true;
		}

		public override bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
		{
			return true;
		}

		public override bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
		{
			return true;
		}

		public override void Clear(QuestionareQuestionAnswerType inType)
		{
		}

		protected override void DoSetAnswer()
		{
		}

		public override bool HasProposedAnswer()
		{
			return true;
		}

		/// <summary>
		/// Starts from one question counted as answered with zero score, then adds in each item
		/// that has a Result. With item results reporting 5 and 3 questions, TotalNumberOfQuestions
		/// becomes 9. AnswerStatus is set to Passed only when at least one item has a result.
		/// </summary>
		public override IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
		{
			ReportedResult result = new ReportedResult()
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
				QuestionType = this.QuestionType,
				PlatformAnsweredOn = PlatformAnsweredOn,
				AnswerSource = AnswerSource
			};

			string templateListString = "";
			foreach (IncludeChecklistQuestionareQuestionItem item in _items.Values)
			{
				if (item.Result != null)
				{
                    // Item texts are joined with commas and the trailing comma is removed, giving
                    // for example "Completed: A,B", or just "Completed: " when no item has a
                    // result.
                    templateListString += string.Format("{0},", item.Text);
					result.TotalNumberOfQuestions += item.Result.TotalNumberOfQuestions;
					result.TotalNumberOfQuestionsAnswered += item.Result.TotalNumberOfQuestionsAnswered;
					result.TotalPossibleScore += item.Result.TotalPossibleScore;
					result.TotalScore += item.Result.TotalScore;
					result.NumberOfQuestionsFailed += item.Result.NumberOfQuestionsFailed;
					result.NumberOfQuestionsPassed += item.Result.NumberOfQuestionsPassed;
					result.AnswerStatus = QuestionareQuestionAnswerStatus.Passed;
				}
			}
            result.Value = string.Format("Completed: {0}", templateListString.TrimEnd(new char[] { ',' }));

			return result;
		}

		/// <summary>
		/// Empty because CalculateReport builds the whole result itself.
		/// </summary>
		protected override void ConfigureReportResult(ReportedResult inResult, List<IReportedElement> inParentScoreElements)
		{
		}

		protected override void ReadSubElements(System.Xml.XmlReader reader)
		{
			base.ReadSubElements(reader);
			_items.ReadXml(reader);
		}

		protected override void WriteSubElements(System.Xml.XmlWriter writer)
		{
			base.WriteSubElements(writer);
			writer.WriteStartElement("IncludedChecklists");
			_items.WriteXml(writer);
			writer.WriteEndElement();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Linear search that returns true at the first item with a matching template id.
		/// </summary>
		public bool HasTemplate(int inTemplateId)
		{
			foreach (IncludeChecklistQuestionareQuestionItem item in Items.Values)
			{
				if (item.QuestionareTemplateId == inTemplateId)
					return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Reduces both the base texts and every item's texts to the one language.
		/// </summary>
		public override void ConvertToSingleLanguage(string language)
		{
			base.ConvertToSingleLanguage(language);
			_items.ConvertToSingleLanguage(language);
		}

		#region Public Properties

		public IncludeChecklistQuestionareQuestionItemList Items
		{
			get { return _items; }
		}

		#endregion
	}
}
