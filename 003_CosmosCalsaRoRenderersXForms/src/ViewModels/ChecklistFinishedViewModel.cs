/*
 * Backs the screen shown once a checklist is finished: Prepare takes the user, store and workflow
 * manager, and must run before Initialize, the properties and Exit, all of which read the current
 * workflow through that manager. Initialize turns the workflow's activated results into
 * ResultActions entries and decides whether a full checklist refresh will be needed. ViewAppearing
 * then sends the checklist when internet access is available, or finishes it without sending, and
 * only afterwards enables ExitCommand. Exit publishes refresh messages through the messenger and
 * closes every modal page.
 */
using Acr.UserDialogs;
using MvvmCross.Forms.Presenters.Attributes;
using Cosmos.Questionare.Interfaces;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DataSources;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Forms.Presenters;
using MvvmCross.Forms.Views;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using NetworkAccess = Xamarin.Essentials.NetworkAccess;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Navigation parameter carrying what Prepare needs; WorkFlowManager must already hold the
    /// finished workflow, since Prepare reads its current workflow at once.
    /// </summary>
    public class ChecklistFinishedViewModelParams
    {
        public User User { get; set; }
        public int StoreId { get; set; }
        public IWorkFlowManager WorkFlowManager { get; set; }
    }

    public class ChecklistFinishedViewModel : BasePageViewModel, IMvxViewModel<ChecklistFinishedViewModelParams>
    {
        protected IWorkFlowManager _workflowManager;
        /// <summary>
        /// Live header id of the finished workflow, captured in Prepare and used only to tag the
        /// send and finish log lines.
        /// </summary>
        private Guid _completedLiveId;
        /// <summary>
        /// Set by Initialize when the finished checklist can change which checklists are published;
        /// read by Exit to ask for a server refresh.
        /// </summary>
        bool _fullRefreshOfChecklistsRequired;
        private IMvxMessenger _messenger;
        public List<ResultActionViewModel> ResultActions { get; set; } = new List<ResultActionViewModel>();
        public User User { get; protected set; }
        protected int StoreId { get; set; }

        public ChecklistFinishedViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService, false)
        {
        }

        public void Prepare(ChecklistFinishedViewModelParams parameter)
        {
            this.User = parameter.User;
            this.StoreId = parameter.StoreId;
            _workflowManager = parameter.WorkFlowManager;
            // The workflow manager must already have a current workflow here, or this dereference
            // fails.
            this._completedLiveId = _workflowManager.GetCurrentWorkflow().LiveHeaderId;
            _fullRefreshOfChecklistsRequired = false;
            // Resolved from the IoC container rather than injected; Exit publishes through it.
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }
        public override Task Initialize()
        {
            // Only activated results are turned into entries; each result type is matched in order
            // and any type not handled below adds nothing.
            foreach (var result in _workflowManager.GetCurrentWorkflow().Results.Values.Where((a)=>a.Activated))
            {
                if (result is Cosmos.Questionare.QuestionareResults.DynamicFollowUpQuestionare followup)
                {
                    DateTime StartTime=DateTime.Now;
                    DateTime PublishingTime = DateTime.Now;
                    DateTime EndTime = DateTime.Now;
                    // Start, publishing and end times all begin as now; the call may shift
                    // PublishingTime and EndTime by reference, and the resulting PublishingTime is
                    // what the follow-up entry shows.
                    Cosmos.Questionare.QuestionareResults.DynamicFollowUpQuestionare.UpdateStartEndTimeFromDelayedPublishingValues(followup, StartTime, ref PublishingTime, ref EndTime);
                    string followUpName = null;
                    bool readNameSuccessfull = false;
                    try {
                        // A thrown exception is logged and leaves the success flag false, so the
                        // entry is still added with a null name.
                        readNameSuccessfull = followup.PredictPublishedFollowUpName(ref followUpName, this._workflowManager.GetCurrentWorkflow().Questionare.VariableManager);
                    }
                    catch(Exception e) {
                        _log.Error(e.Message);
                    }
                    if (!readNameSuccessfull)
                        followUpName = null;
                    ResultActions.Add(new FollowUpActionResultViewModel(followUpName, PublishingTime));
                    // A delay below one second, for example 0, is taken to mean immediate
                    // publishing, so the checklist list must be fully refreshed on exit.
                    if (followup.DelayPublishingBySeconds < 1)
                    {
                        _fullRefreshOfChecklistsRequired = true;
                    }
                }
                else if (result is Cosmos.Questionare.QuestionareResults.SendCommunicationResult sendCommunication)
                {
                    // Only mail communications produce an entry; other communication types are
                    // skipped.
                    if(sendCommunication.CommunicationType == Cosmos.Questionare.QuestionareResults.CommunicationType.Mail)
                    {
                        string subject = sendCommunication.Subject;
                        try
                        {
                            // Variables in the subject are replaced; if parsing throws, the raw
                            // subject kept above is shown instead.
                            subject=this._workflowManager.GetCurrentWorkflow().Questionare.VariableManager.ParseAndReplaceVariables(sendCommunication.Subject, false);
                        }
                        catch (Exception e)
                        {
                            _log.Error(e.Message);
                        }
                        ResultActions.Add(new SendCommunicationActionResultViewModel(subject));
                    }
                }
                else if (result is Cosmos.Questionare.QuestionareResults.ActionPlanQuestionareResult)
                {
                    // Counts action-plan questions across all steps whose answer status is
                    // ShortCutDone; with 3 such questions one entry showing 3 is added, with none
                    // no entry is added.
                    int a = 0;
                    foreach (var step in this._workflowManager.GetCurrentWorkflow().Questionare.AllSteps())
                    {
                        foreach (var question in step.Questions.Values)
                        {
                            if (question.IsActionPlan && question.AnswerStatus == Cosmos.Questionare.QuestionareQuestionAnswerStatus.ShortCutDone)
                                a++;
                        }
                    }
                    if (a > 0)
                    {
                        var vm = new ActionPlanActionResultViewModel(a);
                        ResultActions.Add(vm);
                    }
                }
            }
            //Check if Progress Blocker Changed
            var ProgressBlockers = this._workflowManager.GetCurrentWorkflow().Questionare.VariableManager.ResolveVariableName("_Store.ProgressBlockers");
            // Compares each questionnaire value under _Store.ProgressBlockers with the store's
            // current Store.ProgressBlockers.<key>; the first difference flags a refresh and stops
            // the loop, while keys the store cannot resolve are ignored.
            if(ProgressBlockers != null)
            {
                var ProgressBlockersValue = ProgressBlockers.Variables;
                if(ProgressBlockersValue != null)
                {
                    var VariableManager = Mvx.IoCProvider.Resolve<IStoreVariablesDataSource>().GetAsVariableManager(StoreId, User.GroupCode, null);
                    foreach (var variable in ProgressBlockersValue)
                    {
                        var name = "Store.ProgressBlockers." + variable.Key;
                        var v1 = VariableManager.ResolveVariableName(name);
                        if(v1 != null && v1.Value != variable.Value.Value)
                        {
                            _fullRefreshOfChecklistsRequired = true;
                            break;
                        }
                    }
                }
            }
            //Check if Part of Schedule is being finished
            foreach (var publishingRule in this._workflowManager.GetCurrentWorkflow().Questionare.PublishingPolicy?.PublishingRules.Values ?? Enumerable.Empty<Cosmos.Questionare.PublishingRuleBase>())
            {
                // A missing publishing policy yields an empty sequence; a schedule rule with two
                // or more enabled schedules flags a refresh, while one enabled schedule does not.
                var schedule = publishingRule as Cosmos.Questionare.PublishingRules.Schedule;
                if (schedule != null && schedule != null)
                {
                    if (schedule.Schedules.Count(s => s.Enabled == true) > 1)
                    {
                        _fullRefreshOfChecklistsRequired = true;
                    }
                }
            }
            return base.Initialize();
        }
        /// <summary>
        /// Runs on each appearance; exit stays disabled until the send or the offline finish has
        /// been awaited.
        /// </summary>
        public override async void ViewAppearing()
        {
            base.ViewAppearing();
            //Start Communication to Server
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                IsBusy = true;
                StatusMessage = Resources.AppResource.Hud_SendingChecklist;
                // The callback streams progress text into StatusMessage while sending; the final
                // text below replaces it.
                bool success = await this._workflowManager.TriggerSendAsync(false, (m) => { StatusMessage = m; });
                _log.Information(string.Format("TriggerSendAsync for {0} returned {1}", this._completedLiveId, success));
                IsBusy = false;
                if (!success)
                {
                    StatusMessage = AppResource.Dlg_FailedSending;
                }
                else
                {
                    StatusMessage = AppResource.Done_Finished_Msg;
                }
            }
            else
            {
                // In the offline branch the message is set before finishing and IsBusy is left
                // unchanged.
                StatusMessage = AppResource.Done_Offline_Msg;
                bool success = await this._workflowManager.TriggerFinishWithoutSendAsync();
                _log.Information(string.Format("TriggerFinishWithoutSendAsync for {0} returned {1}", this._completedLiveId, success));
            }
            // Going through the setter re-evaluates ExitCommand, so the exit button becomes usable
            // only now.
            this.ExitEnabled = true;
        }
        private bool _sendEnabled;
        /// <summary>
        /// Changing the value re-queries ExitCommand's can-execute state, whose predicate reads
        /// ExitEnabled only.
        /// </summary>
        public bool SendEnabled
        {
            get { return _sendEnabled; }
            set
            {
                if (SetProperty(ref _sendEnabled, value))
                {
                    this.ExitCommand.ChangeCanExecute();
                }
            }
        }
        bool _exitEnabled;
        /// <summary>
        /// Drives ExitCommand's can-execute predicate; a real change re-queries it via
        /// ChangeCanExecute.
        /// </summary>
        public bool ExitEnabled
        {
            get { return _exitEnabled; }
            set
            {
                if (SetProperty(ref _exitEnabled, value))
                {
                    this.ExitCommand.ChangeCanExecute();
                }
            }
        }

        string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                SetProperty(ref _statusMessage, value);
            }
        }
        /// <summary>
        /// Read through the workflow manager on every access, so it depends on Prepare having run.
        /// </summary>
        public string ChecklistName
        {
            get { return this._workflowManager.GetCurrentWorkflow().Questionare.Name; }
        }
        Command _exitCommand = null;
        public Command ExitCommand
        {
            get
            {
                // Created lazily on first access and reused afterwards; it can execute only while
                // ExitEnabled is true.
                return (_exitCommand ?? (_exitCommand = new Command(async () => await Exit(),()=>ExitEnabled)));
            }
        }
        /// <summary>
        /// A flagged refresh is published before closing; Android additionally gets a
        /// RefreshMessage, then all modal pages are closed with the hint's true argument.
        /// </summary>
        private async System.Threading.Tasks.Task Exit()
        {
            if(_fullRefreshOfChecklistsRequired)
            {
                _messenger.Publish(new SetServerRefreshRequiredStateMessage(this));
            }
            if (Device.RuntimePlatform == Device.Android)
            {
                _messenger.Publish(new RefreshMessage(this));
            }
            _log.Debug("will close modal presentation");
            //Close ModalViewPages
            await NavigationService.ChangePresentation(new CloseAllModalsPresentationHint(true));
        }
    }
}
