/*
 * Base view model for one questionnaire step page, holding the shared state and the next, back and
 * exit commands. MvvmCross calls Prepare and then Initialize: Prepare takes the step, user, store
 * id and workflow manager from the navigation parameters, and Initialize derives the back and exit
 * flags, the title and the progress fraction from them. Each command's can-execute reads a flag
 * whose setter re-queries that command when the value changes. Subclasses can veto moving forward
 * by overriding BeforeWorkFlowNextTriggered.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.Questionare;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// This is the base class that all controls/steps will inherit and which has all the basic functionality that a step might need 
    /// such as the navigation and a reference to the user
    /// </summary>
    public class BaseStepViewModel : BasePageViewModel, IMvxViewModel<StepViewModelParams>
    {
        protected IWorkFlowManager _workflowManager;
        protected IPhotoManager _photoManager;
        protected QuestionareStep Step { get; set; }

        public User User { get; protected set; }
        protected int StoreId { get; set; }

        private double _progress;
        public double Progress
        {
            get => _progress;
            protected set => SetProperty(ref _progress, value);
        }

        public BaseStepViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService, false)
        {
        }

        /// <summary>
        /// Must run before Initialize, which reads Step and _workflowManager; the photo manager
        /// comes from the IoC container rather than the parameters.
        /// </summary>
        public void Prepare(StepViewModelParams p)
        {
            Step = p.QuestionareStep;
            User = p.User;
            StoreId = p.StoreId;
            _workflowManager = p.WorkFlowManager;
            _photoManager = Mvx.IoCProvider.Resolve<IPhotoManager>();
        }

        public override Task Initialize()
        {
            // Back stays disabled on the first step even when the step itself allows moving back.
            BackEnabled = Step.AllowMovingBack && !IsFirstStep;
            ExitEnabled = Step.AllowExit;
            Title = Step.DisplayName;

            var p = _workflowManager.GetCurrentWorkflow().TotalSteps(Step.Id);
            // The float cast avoids integer division: Position 3 and Count 4 give 0.75 instead of
            // 0. A Count of zero yields Infinity or NaN rather than an exception.
            double progress = (float) p.Position / p.Count;
            
            Progress = progress;
            return base.Initialize();
        }

        protected IMvxNavigationService NavService => NavigationService;

        public bool IsFirstStep
        {
            get
            {
                // An index of zero alone is not enough; the step must also be one of its
                // questionnaire's step values.
                if (Step.Index == 0 && Step.Questionare.Steps.Values.Contains(Step))
                    return true;

                return false;
            }
        }

        public Task PushPageAsync(Page page)
        {
            return Task.FromResult(true);
        }

        private bool _canProgress;

        public bool CanProgress
        {
            get => _canProgress;
            set
            {
                // SetProperty returns true only when the value actually changed, so the command is
                // re-queried only then.
                if (SetProperty(ref _canProgress, value))
                    NextStepCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _backEnabled;

        public bool BackEnabled
        {
            get => _backEnabled;
            set
            {
                if (SetProperty(ref _backEnabled, value))
                    BackCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _exitEnabled;

        public bool ExitEnabled
        {
            get => _exitEnabled;
            set
            {
                if (SetProperty(ref _exitEnabled, value))
                    ExitCommand.RaiseCanExecuteChanged();
            }
        }
        
        public override void ViewAppearing()
        {
            _log.Debug($"ViewAppearing: {Step.DisplayName}");
        }

        public override void ViewDisappearing()
        {
            _log.Debug($"ViewDisappearing: {Step.DisplayName}");
        }

        protected Guid? LiveHeaderId
        {
            get
            {
                // Null when the questionnaire stack is empty.
                if (QuestionareStackManager.Current.HasItems)
                    return QuestionareStackManager.Current.CurrentLiveHeaderId;

                return null;
            }
        }
        
        private MvxAsyncCommand _triggerNextCommand;
        /// <summary>
        /// Created lazily on first access; the final false disallows concurrent executions of the
        /// command.
        /// </summary>
        public MvxAsyncCommand NextStepCommand => _triggerNextCommand ??= new MvxAsyncCommand(async () => { await TriggerNext(); }
                                                              , () => CanProgress, false);

        private async Task TriggerNext()
        {
            // Clearing CanProgress first disables Next while the async check runs, so repeated
            // taps cannot trigger twice; it is restored only when the check refuses.
            CanProgress = false;
            if (await BeforeWorkFlowNextTriggered())
                _workflowManager.TriggerWorkFlowNext();
            else 
                CanProgress = true;
        }
        
        /// <summary>
        /// Returning false keeps the user on this step and re-enables Next.
        /// </summary>
        protected virtual Task<bool> BeforeWorkFlowNextTriggered()
        {
            return Task.FromResult(true);
        }

        private MvxAsyncCommand _triggerBackCommand;
        public MvxAsyncCommand BackCommand => _triggerBackCommand ??= new MvxAsyncCommand(async () => { await TriggerBack(); }
                                                              , () => BackEnabled, false);

        private async Task TriggerBack()
        {
            // On the first step with a questionnaire on the stack, the stack is flagged for a
            // pending pop and the workflow saved instead of stepping the workflow back; either
            // branch then closes this view.
            if (IsFirstStep && QuestionareStackManager.Current.HasItems)
            {
                QuestionareStackManager.Current.PendingPop = true;
                _workflowManager.SaveWorkFlowToDatabase();
            }
            else
            {
                _workflowManager.TriggerWorkFlowBack();
            }

            await NavigationService.Close(this);
        }

        private MvxAsyncCommand _exitCommand;
        public MvxAsyncCommand ExitCommand => _exitCommand ??= new MvxAsyncCommand(async () => await ConfirmExit(), () => ExitEnabled, false);

        private async Task ConfirmExit()
        {
            // Saves and exits only when the user confirms; cancelling leaves everything unchanged.
            if (await Mvx.IoCProvider.Resolve<IUserDialogs>().ConfirmAsync(AppResource.Dlg_ExitMessage, AppResource.Dlg_ExitTitle, AppResource.Dlg_ExitPositive, AppResource.Dlg_Cancel))
            {
                _workflowManager.SaveAndExit();
            }    
        }
    }
}
