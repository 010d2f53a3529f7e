/*
 * Runs checklist workflows on top of MvvmCross navigation. Each started workflow pushes a handler
 * and the view model that launched it onto two matching stacks. It wires the workflow's Changed,
 * Validation and Finished events and opens the page for the current step. Forward changes open
 * further step pages, and finishing either shows the finished page (standard checklists) or sends
 * the result (included ones). The handler's complete or failed events pop both stacks and close
 * pages. Included checklists register a callback that writes the child's result into the parent's
 * include item, and an idle-session message saves, exits and logs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.Questionare;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Also owns the probe managers: it connects them while an open workflow has probe questions
    /// and disconnects them on exit or finish.
    /// </summary>
    public class MvvmCrossWorkflowManager : IWorkFlowManager, IDisposable
    {
        private IMvxNavigationService _nav;
        private IHud _hud;
        private IAppSettings _appSettings;
        private ITemperatureProbeManager _temperatureProbeManager;
        private IOilQualityProbeManager _oilQualityProbeManager;
        private int _depth;
        private ILogger _log;
        /// <summary>
        /// Set only on Android by SetNeedsExtraChecklistRefreshOnExitHack, read by
        /// GetNeedsExtraChecklistRefreshOnExitHack, and cleared each time a standard checklist is
        /// pushed.
        /// </summary>
        private bool _androidNeedsChecklistRefreshOnExit;
        private bool _registeredForTemperatureProbeEvents;
        private bool _registeredForOilQualityProbeEvents;
        private IMvxMessenger _messenger;
        /// <summary>
        /// Created when a standard checklist is pushed. Disposed when exit returns to
        /// ChecklistsViewModel, when an idle session is handled, and in Dispose.
        /// </summary>
        protected MvxSubscriptionToken _idleSessionToken;
        private bool disposedValue;
        /// <summary>
        /// Kept in step with _workFlowParentPages by PushNewWorkFlow and ExitCurrentQuestionare.
        /// The retry path pushes and pops only this stack, so both stay aligned.
        /// </summary>
        private Stack<IWorkFlowHandler> _workFlowHandlers = new Stack<IWorkFlowHandler>();
        private Stack<IMvxViewModel> _workFlowParentPages = new Stack<IMvxViewModel>();

        /// <summary>
        /// Created per included checklist, holding the id of the parent's include question and the
        /// parent workflow as they were when the child was pushed.
        /// </summary>
        public class QuestionareStackManagerCallBack : IQuestionareStackManagerCallback
        {
            public Guid QuestionId { get; set; }

            /// <summary>
            /// Does nothing unless itemFinished is true. If the child checklist cannot be found, it
            /// returns before touching or saving the parent.
            /// </summary>
            public void ItemRemovedFromStack(Guid liveHeaderId, bool itemFinished)
            {
                _log.Debug(string.Format("ItemRemovedFromStack liveHeader = {0}, itemFinished = {1}", liveHeaderId.ToString(), itemFinished));
                if (itemFinished == true)
                {
                    IReportedResult childResult = null;
                    Checklist childChecklist = Checklist.GetByLiveHeaderId(liveHeaderId);
                    if (childChecklist != null)
                    {
                        //apply the calculated result of the child checklist to the parent question item.
                        childResult = childChecklist.QuestionareWorkFlow.CalculateReport(null);
                    }
                    else
                    {
                        _log.Debug($"Child ItemFinished with liveid {liveHeaderId} not found, cannot calculate a result");
                        return;
                    }

                    // Uses the parent captured at construction, not whichever workflow is current
                    // in the manager when the stack item is removed.
                    QuestionareWorkFlow parentWorkflow = _parentWorkflow;

                    // First throws if the parent's current step has no question with QuestionId,
                    // and the cast throws if that question is not an include-checklist question.
                    IncludeChecklistQuestionareQuestion parentQuestion = (IncludeChecklistQuestionareQuestion)parentWorkflow.CurrentStep.Questions.Values.First(q => q.Id == QuestionId);
                    foreach (IncludeChecklistQuestionareQuestionItem item in parentQuestion.Items.Values)
                    {
                        // Only the first item whose LiveHeaderId matches is marked Complete,
                        // because of the break. Its Result is replaced only when a new result was
                        // calculated.
                        if (item.LiveHeaderId == liveHeaderId)
                        {
                            item.Status = IncludeChecklistQuestionareQuestionItemStatus.Complete;
                            if (childResult != null)
                            {
                                item.Result = (ReportedResult)childResult;
                            }
                            else if (item.Result != null)
                            {
                                _log.Debug($"Not setting ReportedResult in parent {parentWorkflow.LiveHeaderId} for child liveid {liveHeaderId} because it already has a result and we couldn't calculate a new one.");
                            }
                            else
                            {
                                _log.Debug($"Not setting ReportedResult in parent {parentWorkflow.LiveHeaderId} for child liveid {liveHeaderId} because we couldn't calculate one.");
                            }
                            break;
                        }
                    }
                    // A deferred query, so each Count() below re-reads the statuses, including the
                    // one just set. Example: three items with two already complete; once this one
                    // completes the count is 3 of 3.
                    IEnumerable<IncludeChecklistQuestionareQuestionItem> completedItems = parentQuestion.Items.Values.Where((IncludeChecklistQuestionareQuestionItem i) => i.Status == IncludeChecklistQuestionareQuestionItemStatus.Complete);
                    // The flag is only touched while the stack still holds items: true when every
                    // item is complete, false otherwise.
                    if (QuestionareStackManager.Current.HasItems == true)
                    {
                        if (completedItems.Count() == parentQuestion.Items.Count)
                        {
                            _log.Debug("All included checklists finished");
                            QuestionareStackManager.Current.DoAutoNext = true;
                        }
                        else
                        {
                            QuestionareStackManager.Current.DoAutoNext = false;
                        }
                    }

                    //do auto next, only if there is a child included checklist on the stack, don't try and autonext
                    //if we have just done the first included checklist.
                    if (completedItems.Count() == parentQuestion.Items.Count && QuestionareStackManager.Current.HasItems == true)
                    {
                        _log.Debug("All included checklists finished");
                        QuestionareStackManager.Current.DoAutoNext = true;
                    }


                    //make sure we save the questionareworkflow back to the checklist item.
                    Checklist.UpdateAndSave(parentWorkflow);
                }
            }

            private ILogger _log;
            private QuestionareWorkFlow _parentWorkflow;
            public QuestionareStackManagerCallBack(Guid inQuestionId, QuestionareWorkFlow parentWorkflow)
            {
                QuestionId = inQuestionId;
                _parentWorkflow = parentWorkflow;
                _log = Mvx.IoCProvider.Resolve<ILogger>();
                _log.Debug(string.Format("Created QuestionareStackmanagerCallback for questionid {0} and parentWorkflow live id {1}", inQuestionId.ToString(),parentWorkflow.LiveHeaderId));
            }
        }

        /// <summary>
        /// The temperature manager is resolved only when the ProbeType setting is not
        /// "temperature_probetype_none", so it can stay null, and every temperature use checks for
        /// that. The oil-quality manager is always resolved and subscribed.
        /// </summary>
        public MvvmCrossWorkflowManager(IMvxNavigationService nav, IHud hud)
        {
            _nav = nav;
            _hud = hud;
            _log = Mvx.IoCProvider.Resolve<ILogger>();
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            _appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            if (Mvx.IoCProvider.Resolve<IAppSettings>().ProbeType != "temperature_probetype_none")
            {
                _temperatureProbeManager = Mvx.IoCProvider.Resolve<ITemperatureProbeManager>();
                _temperatureProbeManager.OnProbeDisconnected += HandleOnTemperatureProbeDisconnected;
                _temperatureProbeManager.OnProbeLost += HandleOnTemperatureProbeLost;
                _registeredForTemperatureProbeEvents = true;
            }
            _oilQualityProbeManager = Mvx.IoCProvider.Resolve<IOilQualityProbeManager>();
            _oilQualityProbeManager.OnProbeDisconnected += HandleOnOilQualityProbeDisconnected;
            _oilQualityProbeManager.OnProbeLost += HandleOnOilQualityProbeLost;
            _registeredForOilQualityProbeEvents = true;
        }

        /// <summary>
        /// Only empties both stacks. Pages, workflow event subscriptions and probe connections are
        /// left as they are.
        /// </summary>
        public void Reset()
        {
            _workFlowHandlers.Clear();
            _workFlowParentPages.Clear();
        }

        /// <summary>
        /// Null when no handler is on the stack, because CurrentHandler returns null for an empty
        /// stack.
        /// </summary>
        internal QuestionareWorkFlow CurrentWorkflow => CurrentHandler?.GetLiveQuestionare();

        /// <summary>
        /// Read by PushNewWorkFlow at push time and stored with the handler. On unwinding,
        /// ExitCurrentQuestionare calls GetType on the stored value, so it must not be null for
        /// pushes that later unwind.
        /// </summary>
        public IMvxViewModel PushingViewModel { get; set; }

        private IWorkFlowHandler CurrentHandler
        {
            get
            {
                if (_workFlowHandlers.Count > 0)
                {
                    return _workFlowHandlers.Peek();
                }

                return null;
            }
        }

        public ITemperatureProbeManager TemperatureProbeManager => _temperatureProbeManager;

        public IOilQualityProbeManager OilQualityProbeManager => _oilQualityProbeManager;

        public QuestionareWorkFlow GetCurrentWorkflow()
        {
            return CurrentWorkflow;
        }

        /// <summary>
        /// Clears QuestionareStackManager first so this checklist becomes its only entry, then
        /// pushes the handler. After that it replaces any earlier idle-session subscription with a
        /// new one.
        /// </summary>
        public async Task PushNewStandardChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, User user, int storeId)
        {
            QuestionareStackManager.Clear();
            QuestionareStackManager.Current.AddQuestionare(liveId, checklistName);
            _androidNeedsChecklistRefreshOnExit = false;
            StandardWorkFlowHandler standardWorkFlowHandler = new StandardWorkFlowHandler(questionare, user, storeId);
            await PushNewWorkFlow(standardWorkFlowHandler);
            _idleSessionToken?.Dispose();
            _idleSessionToken = null;
            // With MvxReference.Weak the subscription lives only while its token is referenced,
            // which is why the token is kept in a field until it is deliberately disposed.
            _idleSessionToken = _messenger.SubscribeOnMainThread<IdleSessionMessage>(HandleIdleSession, MvxReference.Weak, GetType().Name);
        }

        public async Task PushNewIncludedChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, Guid parentStepId, Guid parentQuestionId, Guid includedQuestionItemId, User user, int storeId)
        {
            // GetCurrentWorkflow is evaluated here, before PushNewWorkFlow makes the child
            // current, so the callback captures the parent workflow.
            QuestionareStackManager.Current.AddQuestionare(liveId, checklistName, new QuestionareStackManagerCallBack(parentQuestionId, GetCurrentWorkflow()));
            IWorkFlowHandler includedWorkFlowHandler = new IncludedWorkFlowHandler(questionare, user, storeId, parentStepId, parentQuestionId, includedQuestionItemId);
            await PushNewWorkFlow(includedWorkFlowHandler);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null handler. Otherwise it pushes the handler and
        /// wires its events, records PushingViewModel, connects the needed probes, and opens the
        /// step page.
        /// </summary>
        public async Task PushNewWorkFlow(IWorkFlowHandler workFlowHandler)
        {
            if (workFlowHandler == null)
            {
                throw new ArgumentNullException("workFlowHandler");
            }
            // Must precede the reads of CurrentWorkflow below, which resolve through the top of
            // the stack.
            _workFlowHandlers.Push(workFlowHandler);
            QuestionareWorkFlow workFlow = workFlowHandler.GetLiveQuestionare();
            // These subscriptions are added on every push and not removed anywhere in this class.
            workFlow.Changed += HandleChanged;
            workFlow.Validation += HandleValidation;
            // A top-level checklist is sent from its finished page; an included one first hands
            // its result to the parent item, then is sent here. Finish raises no Changed, so the
            // finished workflow is saved here before anything reads the local row.
            workFlow.Finished += async delegate (object sender, EventArgs e)
            {
                workFlowHandler.SaveLiveQuestionareToDatabase();
                // Standard checklists go to ChecklistFinishedViewModel and stop there. Any other
                // handler type marks its stack entry finished and then sends through
                // HandleFinished.
                if (workFlowHandler is StandardWorkFlowHandler)
                {
                    await _nav.Navigate<ChecklistFinishedViewModel, ChecklistFinishedViewModelParams>(new ChecklistFinishedViewModelParams { User = workFlowHandler.User, StoreId = workFlowHandler.StoreId, WorkFlowManager = this });
                    return;
                }
                QuestionareStackManager.Current.FinishQuestionare(true);
                await HandleFinished(sender, e);
            };
            // Success, server save and failure all end in the same exit path. The failure route
            // dismisses the hud first.
            workFlowHandler.FinishComplete += ExitCurrentQuestionare;
            workFlowHandler.SaveToServerComplete += ExitCurrentQuestionare;
            workFlowHandler.FinishOrSaveFailed += FailureAndExitCurrentQuestionare;
            // Pushed in step with the handler so ExitCurrentQuestionare can pop the matching page
            // later.
            _workFlowParentPages.Push(PushingViewModel);
            _depth++;
            if (workFlow.ContainsTemperatureProbeQuestions && (_temperatureProbeManager != null))
            {
                _temperatureProbeManager.Connect();
            }
            if (workFlow.ContainsOilQualityProbeQuestions && (_oilQualityProbeManager != null))
            {
                _oilQualityProbeManager.Connect();
            }

            StepViewModelParams stepViewModelParams = new StepViewModelParams
            {
                QuestionareStep = CurrentWorkflow.CurrentStep,
                User = workFlowHandler.User,
                StoreId = workFlowHandler.StoreId,
                WorkFlowManager = this
            };

            // A step with at least one include-checklist question is shown by
            // IncludedChecklistsStepViewModel; all others use StepViewModel. The same choice is
            // made in HandleChanged and in the loop below.
            bool stepHasIncludedChecklistQuestions = false;
            foreach (QuestionareQuestion q in stepViewModelParams.QuestionareStep.Questions.Values)
            {
                if (q is IncludeChecklistQuestionareQuestion)
                {
                    stepHasIncludedChecklistQuestions = true;
                    break;
                }
            }

            if (!stepHasIncludedChecklistQuestions)
            {
                await _nav.Navigate<StepViewModel, StepViewModelParams>(stepViewModelParams);
            }
            else
            {
                await _nav.Navigate<IncludedChecklistsStepViewModel, StepViewModelParams>(stepViewModelParams);
            }

            // After the current step's page opens, pages for other activated steps are opened
            // without animation, but only when the current step allows moving back.
            if (CurrentWorkflow.CurrentStep.AllowMovingBack)
            {
                // Finds the first activated step before the current one that does not allow moving
                // back. Example: A (back allowed), B (not allowed), C, D current gives B. If none
                // is found before the current step, the starting point stays null.
                QuestionareStep startingPoint = null;
                foreach (QuestionareStep activatedStep in CurrentWorkflow.GetActivatedSteps())
                {
                    if (activatedStep == CurrentWorkflow.CurrentStep)
                    {
                        break;
                    }
                    if (!activatedStep.AllowMovingBack)
                    {
                        startingPoint = activatedStep;
                        break;
                    }
                }
                bool reachedStartingPoint = false;
                List<StepViewModelParams> list = new List<StepViewModelParams>();
                // Skips the current step and, when there is a starting point, every step before
                // it. With A, B (starting point), C, D (current) the list is B, C; with no
                // starting point every activated step except D is listed.
                foreach (QuestionareStep activatedStep in CurrentWorkflow.GetActivatedSteps())
                {
                    if (activatedStep == CurrentWorkflow.CurrentStep)
                    {
                        continue;
                    }
                    if (startingPoint != null)
                    {
                        if (activatedStep == startingPoint)
                        {
                            reachedStartingPoint = true;
                        }
                        if (!reachedStartingPoint)
                        {
                            continue;
                        }
                    }
                    StepViewModelParams item = new StepViewModelParams
                    {
                        QuestionareStep = activatedStep,
                        User = workFlowHandler.User,
                        StoreId = workFlowHandler.StoreId,
                        WorkFlowManager = this
                    };
                    _log.Debug(string.Format("Found activated step {0}", activatedStep.Name));
                    list.Add(item);
                }
                foreach (StepViewModelParams stepParams in list)
                {
                    bool hasIncludedChecklistQuestions = false;

                    foreach (QuestionareQuestion q in stepParams.QuestionareStep.Questions.Values)
                    {
                        if (q is IncludeChecklistQuestionareQuestion)
                        {
                            hasIncludedChecklistQuestions = true;
                            break;
                        }
                    }

                    // The presentation value NoAnimation=true is passed with each of these
                    // navigations.
                    MvxBundle nonAnimBundle = new MvxBundle(new Dictionary<string,string>{ { "NoAnimation", "true" } });
                    
                    if (!hasIncludedChecklistQuestions)
                    {
                        await _nav.Navigate<StepViewModel, StepViewModelParams>(stepParams, nonAnimBundle);
                    }
                    else
                    {
                        await _nav.Navigate<IncludedChecklistsStepViewModel, StepViewModelParams>(stepParams, nonAnimBundle);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no current workflow. The live id is read before
        /// ExitCurrentQuestionare pops the handler, since afterwards GetCurrentWorkflow refers to
        /// the parent or is null.
        /// </summary>
        public void SaveAndExit()
        {
            Guid? currenLiveId = this.GetCurrentWorkflow()?.LiveHeaderId;
            if (currenLiveId.HasValue == true)
            {
                // Saves locally first, then starts the server save, then exits and unwinds to the
                // parent page.
                SaveWorkFlowToDatabase();
                SaveWorkFlowToServerNoExit();
				// ExitCurrentQuestionare is async void, so it returns at its first await that does
				// not complete at once. The next line can therefore run before the handler is
				// popped when probes have to disconnect.
				ExitCurrentQuestionare(this, new ExitQuestionareEventArgs(currenLiveId.Value, true));
                QuestionareStackManager.Current.FinishQuestionare(false);
            }
        }

        /// <summary>
        /// Requires a handler on the stack; with an empty stack CurrentHandler is null and this
        /// call throws.
        /// </summary>
        public void SaveWorkFlowToDatabase()
        {
            CurrentHandler.SaveLiveQuestionareToDatabase();
        }

        /// <summary>
        /// Progress messages are discarded by the empty callback.
        /// </summary>
        public void SaveWorkFlowToServer()
        {
            CurrentHandler.SaveLiveQuestionareToServer(progressDetail =>
            {
            });
        }

        public void SaveWorkFlowToServerNoExit()
        {
            CurrentHandler.SaveLiveQuestionareToServerNoResultCallback(progressDetail =>
            {
            });
        }

        /// <summary>
        /// Reading UnwindToParent has no effect here; the same event args go to
        /// ExitCurrentQuestionare, which honours the flag.
        /// </summary>
        public void FailureAndExitCurrentQuestionare(object sender, ExitQuestionareEventArgs e)
        {
            _log.Debug("WorkFlowManager FailureAndExitCurrentQuestionare");
            _hud.Dismiss();
            _ = e.UnwindToParent;
            ExitCurrentQuestionare(sender, e);
        }

        /// <summary>
        /// Probes are disconnected while the exited workflow is still current, because after the
        /// pop CurrentWorkflow resolves to the parent. The temperature probe is only
        /// soft-disconnected when TemperatureProbeStayConnected is set.
        /// </summary>
        public async void ExitCurrentQuestionare(object sender, ExitQuestionareEventArgs e)
        {
            _log.Debug("WorkFlowManager ExitCurrentQuestionare");
            this._hud.Dismiss();
            if (this.CurrentWorkflow != null && this.CurrentWorkflow.ContainsTemperatureProbeQuestions && this._temperatureProbeManager != null)
            {
                if (this._appSettings.TemperatureProbeStayConnected == true)
                {
                    await this._temperatureProbeManager.SoftDisconnectAync();
                }
                else
                {
                    await this._temperatureProbeManager.DisconnectAsync();
                }
            }
            if (this.CurrentWorkflow != null && this.CurrentWorkflow.ContainsOilQualityProbeQuestions && this._oilQualityProbeManager != null)
            {
                await this._oilQualityProbeManager.DisconnectAsync();
            }
            if (QuestionareStackManager.Current.HasItems == true)
            {
                _log.Debug("stack has items");
            }
            else
            {
                _log.Debug("stack has no items");
            }

            _log.Debug("popping workflow handler");
            // Pops the handler and its parent page together, even when UnwindToParent is false. In
            // that case no navigation is done.
            _workFlowHandlers.Pop();
            _log.Debug("popped to parent view of our stack");

            var poped = this._workFlowParentPages.Pop();
            if (e.UnwindToParent)
            {
                _log.Debug("popping navcontroller to parent view controller");
                // Returning to ChecklistsViewModel closes every modal and ends the idle-session
                // subscription, and on Android also publishes a RefreshMessage. Any other parent
                // is reached by popping presentation back to its view model type.
                if (poped.GetType() == typeof(ChecklistsViewModel))
                {
                    await this._nav.ChangePresentation(new CloseAllModalsPresentationHint(true));
                    if (Device.RuntimePlatform == "Android")
                    {
                        _messenger.Publish(new RefreshMessage(this));
                    }
                    _idleSessionToken?.Dispose();
                    _idleSessionToken = null;
                }
                else
                {
                    await this._nav.ChangePresentation(new MvxPopPresentationHint(poped.GetType(), false));
                }
                // DoAutoNext is set by the included-checklist callback when all of a parent's
                // items are complete. It is cleared before advancing the now-current parent
                // workflow, so it fires once per unwind.
                if (QuestionareStackManager.Current.DoAutoNext == true)
                {
                    QuestionareStackManager.Current.DoAutoNext = false;
                    TriggerWorkFlowNext();
                }

            }
        }

        /// <summary>
        /// Stamps every question on the current step with the platform and app version. For
        /// example, on Android it sets "android (&lt;version&gt; (&lt;build&gt;))" from
        /// VersionTracking. Then it asks the workflow to move next, which in turn raises the events
        /// handled in HandleChanged and HandleValidation.
        /// </summary>
        public void TriggerWorkFlowNext()
        {
            _log.Debug("TriggerWorkFlowNext");
            int num = 0;
            foreach (QuestionareQuestion value in CurrentWorkflow.CurrentStep.Questions.Values)
            {
                // num only numbers the questions for this log line.
                _log.Debug($"s {CurrentWorkflow.CurrentStep.DisplayName}, q {++num} of {CurrentWorkflow.CurrentStep.Questions.Values.Count}: {value.Id} ProposedAnswer:{value.ProposedAnswerStrings.Text}, Source:{value.AnswerSource}");

                string versionString = $"{VersionTracking.CurrentVersion} ({VersionTracking.CurrentBuild})";
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        value.PlatformAnsweredOn = $"iphone ({versionString})";
                        break;
                    case Device.Android:
                        value.PlatformAnsweredOn = $"android ({versionString})";
                        break;
                    case Device.UWP:
                        value.PlatformAnsweredOn = $"uwp ({versionString})";
                        break;
                    default:
                        value.PlatformAnsweredOn = $"xforms ({versionString})";
                        break;
                }
            }
            CurrentWorkflow.Next();
        }

        public void TriggerWorkFlowBack()
        {
            CurrentWorkflow.Back();
        }

        /// <summary>
        /// With the hud shown, the progress messages go to the hud; otherwise the caller gets them
        /// instead of the hud.
        /// </summary>
        public async  Task<bool> TriggerSendAsync(bool showHud, Action<string> currentProgressDetailMessage)
        {
            if (showHud == true)
            {
                return await CurrentHandler.FinishLiveQuestionare(_hud.SetStatus, true);
            }
            else
            {
                return await CurrentHandler.FinishLiveQuestionare(currentProgressDetailMessage, true);
            }
        }

        public async Task<bool> TriggerFinishWithoutSendAsync()
        {
            // Marks the stack entry finished before the handler finishes, passing no progress
            // callback.
            QuestionareStackManager.Current.FinishQuestionare(true);
            return await CurrentHandler.FinishLiveQuestionare(null, false);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null handler. Unlike PushNewWorkFlow it pushes no
        /// parent page, wires no workflow events and opens no page. HandleFinished then works on
        /// this handler because it is now on top.
        /// </summary>
        public async Task RetryWorkFlowFinishAsync(IWorkFlowHandler workFlowHandler)
        {
            if (workFlowHandler == null)
            {
                throw new ArgumentNullException("workFlowHandler");
            }
            _workFlowHandlers.Push(workFlowHandler);
            QuestionareWorkFlow wf = workFlowHandler.GetLiveQuestionare();
            workFlowHandler.FinishComplete += RetryFinishComplete;
            workFlowHandler.SaveToServerComplete += RetryFinishComplete;
            workFlowHandler.FinishOrSaveFailed += RetryFinishFailed;
            await HandleFinished(wf, EventArgs.Empty);
        }

        /// <summary>
        /// Pops only the handler, matching the retry push. It then publishes
        /// RemoveLiveIdFromViewMessage with the finished live id for any subscribed views.
        /// </summary>
        public void RetryFinishComplete(object sender, ExitQuestionareEventArgs e)
        {
            _log.Debug("WorkFlowManager RetryFinishComplete, liveId: " + e.LiveId);
            _hud.Dismiss();
            _log.Debug("popping workflow handler");
            _workFlowHandlers.Pop();
            _messenger.Publish(new RemoveLiveIdFromViewMessage(this, e.LiveId));
        }

        /// <summary>
        /// Pops only the handler and sends no message, so views keep the entry.
        /// </summary>
        public void RetryFinishFailed(object sender, ExitQuestionareEventArgs e)
        {
            _log.Debug("WorkFlowManager RetryFinishFailed, liveId: " + e.LiveId);
            _hud.Dismiss();
            _log.Debug("popping workflow handler");
            _workFlowHandlers.Pop();
        }

        public void SetNeedsExtraChecklistRefreshOnExitHack()
        {
            //this is a hack to force a refresh of the checklist in android. Sometimes we get the data changed event, after we have come back to 
            //the checklist view controller and it doesn't get a refresh
            //so we will set a flag here, to force a refresh of the checklist when we have popped back to it.
            if (Device.RuntimePlatform == Device.Android)
            {
                _androidNeedsChecklistRefreshOnExit = true;
            }
        }

        public bool GetNeedsExtraChecklistRefreshOnExitHack()
        {
            return _androidNeedsChecklistRefreshOnExit;
        }

        private void HandleOnTemperatureProbeDisconnected(ProbeDisconnectedEventArgs e)
        {
            _log.Debug("HandleOnTemperatureProbeDisconnected");
        }

        /// <summary>
        /// Reconnects only when the manager reports it will not reconnect by itself and the open
        /// workflow has temperature probe questions.
        /// </summary>
        private void HandleOnTemperatureProbeLost(ProbeDisconnectedEventArgs e)
        {
            _log.Information("HandleOnTemperatureProbeLost " + e.DeviceName + " " + e.DeviceId);
            if ((e.WillReconnect == false) && CurrentWorkflow != null && CurrentWorkflow.ContainsTemperatureProbeQuestions && _temperatureProbeManager != null)
            {
                _temperatureProbeManager.Connect();
            }
        }

        private void HandleOnOilQualityProbeDisconnected(ProbeDisconnectedEventArgs e)
        {
            _log.Debug("HandleOnOilQualityProbeDisconnected");
        }

        /// <summary>
        /// Same rule as the temperature case, applied to oil-quality probe questions.
        /// </summary>
        private void HandleOnOilQualityProbeLost(ProbeDisconnectedEventArgs e)
        {
            _log.Information("HandleOnOilQualityProbeLost " + e.DeviceName + " " + e.DeviceId);
            if ((e.WillReconnect == false) && CurrentWorkflow != null && CurrentWorkflow.ContainsOilQualityProbeQuestions && _oilQualityProbeManager != null)
            {
                _oilQualityProbeManager.Connect();
            }
        }

        /// <summary>
        /// Every change is saved to the database first. A forward change then opens the new current
        /// step's page, while a back change only logs.
        /// </summary>
        private async void HandleChanged(object sender, QuestionareWorkFlowChangedArgs e)
        {
            CurrentHandler.SaveLiveQuestionareToDatabase();
            if (e.ChangeType == Cosmos.Questionare.WorkFlowChangedType.Forward)
            {
                _log.Debug(string.Format("pushing view controller on forward change, current step = {0}", CurrentWorkflow.CurrentStep.Name));

                StepViewModelParams vmPararms = new StepViewModelParams
                {
                    QuestionareStep = CurrentWorkflow.CurrentStep,
                    User = CurrentHandler.User,
                    StoreId = CurrentHandler.StoreId,
                    WorkFlowManager = this
                };

                bool stepHasIncludedChecklistQuestions = false;
                foreach (QuestionareQuestion q in vmPararms.QuestionareStep.Questions.Values)
                {
                    if (q is IncludeChecklistQuestionareQuestion)
                    {
                        stepHasIncludedChecklistQuestions = true;
                        break;
                    }
                }

                if (!stepHasIncludedChecklistQuestions)
                {
                    await _nav.Navigate<StepViewModel, StepViewModelParams>(vmPararms);
                }
                else
                {
                    await _nav.Navigate<IncludedChecklistsStepViewModel, StepViewModelParams>(vmPararms);
                }
            }
            else if (e.ChangeType == Cosmos.Questionare.WorkFlowChangedType.Back)
            {
                _log.Debug("back - saving");
            }
        }

        /// <summary>
        /// Cancel is set whenever there is at least one failure result; with no failures the args
        /// are left unchanged.
        /// </summary>
        private void HandleValidation(object sender, QuestionareWorkFlowValidationArgs e)
        {
            if (e.FailureResults.Count > 0)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disconnects the probes the current workflow uses, then starts finishing with progress
        /// shown on the hud. The returned task is not awaited; the outcome arrives through the
        /// FinishComplete, SaveToServerComplete or FinishOrSaveFailed events wired by the caller.
        /// </summary>
        private async Task HandleFinished(object sender, EventArgs e)
        {
            _log.Debug("CALLED HANDLE FINSIHED FOR WORKFLOW CASH");
            if (CurrentWorkflow.ContainsTemperatureProbeQuestions && _temperatureProbeManager != null)
            {
                await _temperatureProbeManager.DisconnectAsync();
            }
            if (CurrentWorkflow.ContainsOilQualityProbeQuestions && _oilQualityProbeManager != null)
            {
                await _oilQualityProbeManager.DisconnectAsync();
            }
            CurrentHandler.FinishLiveQuestionare(_hud.SetStatus, true);
        }

        /// <summary>
        /// The messenger callback is synchronous, so the async work is started here and any fault
        /// is logged by RunAsync.
        /// </summary>
        private void HandleIdleSession(IdleSessionMessage obj)
        {
            RunAsync(HandleIdleSessionAsync(obj));
        }

        private async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {

            // The hud message stays up for 1.5 seconds before the session is saved and exited.
            _hud.Show(AppResource.Hud_IdleSessionTimeout);
            await Task.Delay(1500);
            // Saves and unwinds the open checklist, drops the idle subscription so it cannot fire
            // again, then logs out through IApplication.
            SaveAndExit();
            _idleSessionToken?.Dispose();
            _idleSessionToken = null;
            await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(this._nav);
        }

        /// <summary>
        /// The continuation runs only when the task faults and just logs the exception. Successful
        /// tasks are ignored.
        /// </summary>
        private void RunAsync(Task task)
        {
            task.ContinueWith((Task t) => { _log.Error($"{t.Exception}"); },
                TaskContinuationOptions.OnlyOnFaulted);
        }


        #region IDisposable Support
        /// <summary>
        /// Runs its cleanup only once, guarded by disposedValue. It unsubscribes from both probe
        /// managers and releases references, so methods that use _hud, _nav or _log fail
        /// afterwards. The handler stacks and workflow event subscriptions are not touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this._hud = null;
                    this._nav = null;
                    this._log = null;
                    if (_temperatureProbeManager != null)
                    {
                        _temperatureProbeManager.OnProbeDisconnected -= HandleOnTemperatureProbeDisconnected;
                        _temperatureProbeManager.OnProbeLost -= HandleOnTemperatureProbeLost;
                        _temperatureProbeManager = null;
                    }
                    if (_oilQualityProbeManager != null)
                    {
                        _oilQualityProbeManager.OnProbeDisconnected -= HandleOnOilQualityProbeDisconnected;
                        _oilQualityProbeManager.OnProbeLost -= HandleOnOilQualityProbeLost;
                        _oilQualityProbeManager = null;
                    }
                    this._idleSessionToken?.Dispose();
                    this._idleSessionToken = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Only calls Dispose(true); this class declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
