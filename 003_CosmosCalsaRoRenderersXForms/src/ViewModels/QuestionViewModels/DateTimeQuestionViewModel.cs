using System;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A date, time, or date and time question. Until an answer is picked the pickers show now;
    /// the question keeps only the parts it uses.
    /// </summary>
    public class DateTimeQuestionViewModel : QuestionViewModel
    {
        public DateTimeQuestionViewModel(DateTimeQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
        }

        protected DateTimeQuestionareQuestion Question => (DateTimeQuestionareQuestion)_question;

        public bool PicksDate => Question.UseDate;

        public bool PicksTime => Question.UseTime;

        public DateTime Date
        {
            get => (Question.ProposedAnswer ?? DateTime.Now).Date;
            set => SetProposedAnswer(value.Date + Time);
        }

        public TimeSpan Time
        {
            get => (Question.ProposedAnswer ?? DateTime.Now).TimeOfDay;
            set => SetProposedAnswer(Date + value);
        }

        void SetProposedAnswer(DateTime value)
        {
            Question.ProposedAnswer = value;
            RaisePropertyChanged(nameof(Date));
            RaisePropertyChanged(nameof(Time));
            RaisePropertyChanged(nameof(ProposedAnswer));
        }
    }
}
