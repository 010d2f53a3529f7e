/*
 * Keeps a list of option view models where at most one is selected. The selected option is written
 * to the question as its single proposed answer.
 */
using System.Collections.Generic;
using System.Linq;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A multiple choice question: selecting an option makes it the answer and clears the others.
    /// </summary>
    public class MultiChoiceQuestionViewModel : QuestionViewModel
    {
        public MultiChoiceQuestionViewModel(MultiChoiceQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
            var proposed = q.ProposedAnswer;
            // The option equal to the stored answer starts selected; with no answer, none is.
            OptionGroup = q.Options.Values
                .Select((o, i) => new QuestionOptionViewModel(i, o.Text, o.Equals(proposed), OptionSelectionChanged))
                .ToList();
        }

        protected MultiChoiceQuestionareQuestion Question => (MultiChoiceQuestionareQuestion)_question;

        public List<QuestionOptionViewModel> OptionGroup { get; }

        void OptionSelectionChanged(QuestionOptionViewModel option)
        {
            // Deselect events return here, so unticking the chosen option keeps the stored answer.
            // Unticking the other options below also ends here and does not recurse.
            if (!option.IsSelected)
                return;

            foreach (var other in OptionGroup.Where(o => o != option))
                other.IsSelected = false;

            Question.ProposedAnswer = Question.Options[option.Index];
            RaisePropertyChanged(nameof(ProposedAnswer));
        }
    }
}
