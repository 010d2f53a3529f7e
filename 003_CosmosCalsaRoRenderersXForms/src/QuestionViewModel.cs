using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.Questionare;
using Cosmos.Questionare.QuestionareResults;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// One question on a step page: its text, and the action menu for the comment and the photo
    /// kept with it. Information, computed and querystring questions use this class as it is,
    /// since they only show their text.
    /// </summary>
    public class QuestionViewModel : MvxNotifyPropertyChanged
    {
        protected readonly QuestionareQuestion _question;

        public QuestionViewModel(QuestionareQuestion question, StepViewModel stepVm)
        {
            _question = question;
            StepViewModel = stepVm;
            Log = Mvx.IoCProvider.Resolve<ILogger>();
        }

        protected ILogger Log { get; }

        protected IMvxNavigationService NavigationService => Mvx.IoCProvider.Resolve<IMvxNavigationService>();

        public StepViewModel StepViewModel { get; }

        public string DisplayText => _question.DisplayText;

        public string SupportingText => _question.SupportingText;

        public string HtmlText => _question.DetailHtml;

        public bool HasHtml => !string.IsNullOrEmpty(HtmlText);

        /// <summary>
        /// The proposed answer as text; the typed question view models set it their own way.
        /// </summary>
        public virtual string ProposedAnswer
        {
            get => _question.ProposedAnswerStrings.Text;
            set
            {
                _question.SetProposedAnswerFromString(value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True when the question has a comment or a photo.
        /// </summary>
        public bool HasAttachments =>
            AdditionalCommentsResult.FindAdditionalCommentsResults(_question.Questionare)?.AdditionalComments.ContainsKey(_question.Id) == true
            || StepViewModel.HasPhoto(_question.Id);

        protected void OnPropertyChanged(string propertyName) => RaisePropertyChanged(propertyName);

        public virtual void ViewAppearing()
        {
        }

        public virtual void ViewDisappearing()
        {
        }

        /// <summary>
        /// Called when the step has passed validation and is about to move on.
        /// </summary>
        public virtual void BeforeWorkFlowNextTriggered()
        {
        }

        Command _actionCommand;
        public Command ActionCommand => _actionCommand ??= new Command(async () => await ShowActions());

        /// <summary>
        /// Offers comments, a new photo from the camera or the library, and, once there is a
        /// photo, viewing or deleting it. Cancelling the sheet does nothing.
        /// </summary>
        async Task ShowActions()
        {
            var hasPhoto = StepViewModel.HasPhoto(_question.Id);
            var config = new ActionSheetConfig().SetTitle(AppResource.Dlg_Attach).SetCancel(AppResource.Dlg_Cancel);
            config.Options.Add(new ActionSheetOption(AppResource.Checklist_Comments));
            config.Options.Add(new ActionSheetOption(AppResource.Checklist_TakePhoto));
            config.Options.Add(new ActionSheetOption(AppResource.Checklist_PhotoLibrary));
            if (hasPhoto)
            {
                config.Options.Add(new ActionSheetOption(AppResource.Checklist_ViewPhoto));
                config.SetDestructive(AppResource.Checklist_DeletePhoto);
            }

            string choice;
            try
            {
                choice = await Mvx.IoCProvider.Resolve<IUserDialogs>().ShowActionSheetAsync(config);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            if (choice == AppResource.Checklist_Comments)
                await EditComments();
            else if (choice == AppResource.Checklist_TakePhoto)
                await AttachPhoto(() => MediaPicker.CapturePhotoAsync());
            else if (choice == AppResource.Checklist_PhotoLibrary)
                await AttachPhoto(() => MediaPicker.PickPhotoAsync());
            else if (choice == AppResource.Checklist_ViewPhoto)
                await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams, int>(new PhotoViewerViewModelParams(StepViewModel.GetPhoto(_question.Id)));
            else if (choice == AppResource.Checklist_DeletePhoto)
                StepViewModel.DeletePhoto(_question.Id);

            RaisePropertyChanged(nameof(HasAttachments));
        }

        /// <summary>
        /// The comment is kept in the questionnaire's additional comments result, and the question
        /// is flagged so that finishing reports it. Saving an empty comment removes it; cancelling
        /// leaves it as it was.
        /// </summary>
        async Task EditComments()
        {
            AdditionalCommentsResult.AddToQuestionare(_question.Questionare);
            var comments = AdditionalCommentsResult.FindAdditionalCommentsResults(_question.Questionare).AdditionalComments;
            comments.TryGetValue(_question.Id, out var current);

            var edited = await NavigationService.Navigate<CommentsViewModel, CommentsViewModelParams, string>(new CommentsViewModelParams(current));
            if (edited == null)
                return;

            comments.Remove(_question.Id);
            if (!string.IsNullOrWhiteSpace(edited))
                comments[_question.Id] = edited;
            _question.FlaggedForAdditionalComments = comments.ContainsKey(_question.Id);
        }

        /// <summary>
        /// A picker that gives no file was cancelled; the photo replaces any the question had.
        /// </summary>
        async Task AttachPhoto(Func<Task<FileResult>> pick)
        {
            try
            {
                var file = await pick();
                if (file == null)
                    return;

                using (var stream = await file.OpenReadAsync())
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory);
                    StepViewModel.SavePhoto(_question.Id, memory.ToArray());
                }
            }
            catch (PermissionException)
            {
                await Mvx.IoCProvider.Resolve<IUserDialogs>().AlertAsync(AppResource.Dlg_PermissionDenied, null, AppResource.Dlg_OK);
            }
        }
    }
}
