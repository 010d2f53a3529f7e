/*
 * Keeps a list of option view models in step with the question's set of proposed answers. Each
 * tick or untick adds or removes that option.
 */
using System.Collections.Generic;
using System.Linq;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A multiple answer question: each ticked option is one of the answers.
    /// </summary>
    public class MultiAnswerQuestionViewModel : QuestionViewModel
    {
        public MultiAnswerQuestionViewModel(MultiAnswerQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
            // Option i maps back to Options[i] when it changes. An option starts ticked when it is
            // already among the proposed answers.
            OptionGroup = q.Options.Values
                .Select((o, i) => new QuestionOptionViewModel(i, o.Text, q.ProposedAnswers.IndexForItem(o).HasValue, OptionSelectionChanged))
                .ToList();
        }

        protected MultiAnswerQuestionareQuestion Question => (MultiAnswerQuestionareQuestion)_question;

        public List<QuestionOptionViewModel> OptionGroup { get; }

        /// <summary>
        /// The answer is added only when missing and removed only when present, so repeated events
        /// for the same state change nothing.
        /// </summary>
        void OptionSelectionChanged(QuestionOptionViewModel option)
        {
            var answer = Question.Options[option.Index];
            var index = Question.ProposedAnswers.IndexForItem(answer);
            if (option.IsSelected && !index.HasValue)
                Question.ProposedAnswers.Add(answer);
            else if (!option.IsSelected && index.HasValue)
                Question.ProposedAnswers.RemoveAt(index.Value);

            RaisePropertyChanged(nameof(ProposedAnswer));
        }
    }
}
