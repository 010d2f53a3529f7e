using Cosmos.Questionare;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A free text question, answered on one line or in a multi-line editor.
    /// </summary>
    public class FreeTextQuestionViewModel : QuestionViewModel
    {
        public FreeTextQuestionViewModel(FreeTextQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
        }

        protected FreeTextQuestionareQuestion Question => (FreeTextQuestionareQuestion)_question;

        public bool IsMultiline => Question.IsMultiline;

        public bool IsShownAsPassword => Question.PasswordProtected;

        /// <summary>
        /// A question whose validators expect a number gets the numeric keyboard.
        /// </summary>
        public Keyboard Keyboard => Question.SuggestedInputType() == InputUIType.Default ? Keyboard.Default : Keyboard.Numeric;

        public override string ProposedAnswer
        {
            get => base.ProposedAnswer;
            set
            {
                Question.ProposedAnswer = value;
                RaisePropertyChanged();
            }
        }
    }
}
