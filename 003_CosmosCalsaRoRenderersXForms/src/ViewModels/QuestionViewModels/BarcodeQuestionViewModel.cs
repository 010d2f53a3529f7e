using System.Threading.Tasks;
using Cosmos.Questionare;
using MvvmCross.Commands;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// A barcode question: the answer is the code the scanner page returns.
    /// </summary>
    public class BarcodeQuestionViewModel : QuestionViewModel
    {
        public BarcodeQuestionViewModel(BarcodeQuestionareQuestion q, StepViewModel stepVm) : base(q, stepVm)
        {
        }

        protected BarcodeQuestionareQuestion Question => (BarcodeQuestionareQuestion)_question;

        public bool IsShownAsPassword => Question.PasswordProtected;

        IMvxAsyncCommand _scanCommand;
        public IMvxAsyncCommand ScanCommand => _scanCommand ??= new MvxAsyncCommand(Scan);

        /// <summary>
        /// A cancelled or empty scan keeps the answer there was.
        /// </summary>
        async Task Scan()
        {
            var code = await NavigationService.Navigate<BarcodeScannerViewModel, BarcodeScannerViewModelParams, string>(new BarcodeScannerViewModelParams());
            if (string.IsNullOrEmpty(code))
                return;

            Question.ProposedAnswer = code;
            Question.AnswerSource = BarcodeQuestionareQuestion.ScannerAnswerSource;
            RaisePropertyChanged(nameof(ProposedAnswer));
        }
    }
}
