/*
 * Edits a question's comment text. The caller passes the starting text through Prepare, and the
 * view binds QuestionComments. The page closes with a string result: the edited text on save, or
 * null on cancel, so the caller can tell the two apart.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class CommentsViewModelParams
    {
        public string QuestionComments { get; set; }

        public CommentsViewModelParams(string questionComments)
        {
            QuestionComments = questionComments;
        }
    }

    public class CommentsViewModel : BasePageViewModel, IMvxViewModel<CommentsViewModelParams, string>
    {
        #region Data members

        string _questionComments;

        #endregion

        public CommentsViewModel(IMvxLogProvider logProvider,
            IMvxNavigationService navigationService) : base(logProvider, navigationService, false)
        {
        }

        /// <summary>
        /// The parameter object must not be null, since its text is read directly.
        /// </summary>
        public void Prepare(CommentsViewModelParams p)
        {
            QuestionComments = p.QuestionComments;
        }

        public string QuestionComments
        {
            get => _questionComments;
            set => SetProperty(ref _questionComments, value);
        }

        IMvxAsyncCommand _cancelCommand;

        public IMvxAsyncCommand CancelCommand
        {
            get
            {
                // The command is created on first access and the same instance is returned
                // afterwards.
                return _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(async () => { await ExecuteCancelCommand(); }));
            }
        }

        async Task ExecuteCancelCommand()
        {
            // The cast selects the Close overload for the string result; null is the cancel
            // signal.
            await NavigationService.Close(this, (string)null);
        }

        IMvxAsyncCommand _saveCommand;

        public IMvxAsyncCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new MvxAsyncCommand(async () => { await ExecuteSaveCommand(); }));
            }
        }

        async Task ExecuteSaveCommand()
        {
            // Returns whatever text is bound at the time, which may be empty or null.
            await NavigationService.Close(this, QuestionComments);
        }
    }
}
