/*
 * Keeps the checklist list screen for one store and user in step with its data. It loads checklist
 * models through a data source picked by network reachability, filters them by major category or
 * module, and rebuilds grouped sections for display. Refreshes run when the view appears, when
 * messenger messages arrive, on user commands and every five minutes while the view is visible; a
 * one-slot semaphore plus the IsBusy and IsRefreshing flags keeps them from overlapping. Prepare
 * must run first, because it sets the store, time zone, filters, services and message
 * subscriptions that every later call relies on. Selecting a checklist loads it live or from
 * offline data and hands its workflow to the workflow manager.
 */
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Extensions;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using Syncfusion.SfChart.XForms;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Xamarin.Essentials;
using Xamarin.Forms;
using User = Cosmos.CalsaRo.Api.Models.User;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
	public class ChecklistsViewModel : BasePageViewModel, IMvxViewModel<ChecklistsViewModelParams, int>
	{
		private int _storeId;
		private TimeZoneInfo _storeTimeZone;
		private User _user;
		private IWorkFlowManager _workflowManager;
		private bool _offline;
		private bool isRefreshing;
		private bool _checklistProcessing;

		private Xamarin.Forms.Color _summaryPanelBackgroundColor;
		private Xamarin.Forms.Color _summaryPanelLabelColor;
		private IHud _hud;

		/// <summary>
		/// Set by SetServerRefreshRequiredStateMessage; the next ViewAppeared or RefreshMessage
		/// refresh passes it as ignoreCache, and ViewAppeared clears it afterwards.
		/// </summary>
		private bool _serverRefreshRequired;
		private bool _firstAppearance = true;
		/// <summary>
		/// Replaced on each appear and disappear, so cancelling it only stops refreshes started
		/// under the previous token; ExecuteRefreshCommand reads the current instance.
		/// </summary>
		private CancellationTokenSource _refreshCts = new CancellationTokenSource();
		/// <summary>
		/// Applied by UpdateChecklists only when _majorCategoryFilter is null; with both unset,
		/// only checklists with an empty major category name are kept.
		/// </summary>
		private Guid? _moduleFilter;
		private CandidateCategory _majorCategoryFilter;
		private IList<TemplateCategory> _allCategories;
		private ObservableCollection<ChecklistsGroup> _groups;
		/// <summary>
		/// Shared by message handlers, commands and main-thread group rebuilds; the lock blocks use
		/// the object held here when the block starts.
		/// </summary>
		private IList<IChecklistModel> _lastChecklistsFromSource = new List<IChecklistModel>();
		private IMvxMessenger _messenger;
		private MvxSubscriptionToken _refreshSubscriptionToken;
		private MvxSubscriptionToken _setServerRefreshSubscriptionToken;
		private MvxSubscriptionToken _removeLiveIdSubscriptionToken;
		/// <summary>
		/// Counts passed in by the caller, shown until the first Refresh that updates the
		/// checklists sets them to null; after that the counts are computed from
		/// LastChecklistsFromSource.
		/// </summary>
		private int? _initialInProgressCount;
		private int? _initialActionRequiredCount;
		private int? _initialFinishedNotSentCount;
		private IDisposable _refreshSchedule;
		/// <summary>
		/// With a threshold of 1, the first failed refresh with checklists already loaded
		/// increments the counter from 0 to 1, which meets the threshold and switches to offline
		/// mode.
		/// </summary>
		private readonly int RefreshFailuresBeforeShowingOffline = 1;
		/// <summary>
		/// One slot: a second Refresh that finds it taken returns at once instead of queueing.
		/// </summary>
		private SemaphoreSlim _refreshSemaphore = new SemaphoreSlim(1);
		private int _consecutiveRefreshFailures;
		private ChecklistsGroup _scrollToGroup;
		private Command _refreshCommand;
		private IMvxAsyncCommand _toolbarRefreshCommand;
		private Command<ChecklistViewModel> _selectCommand;
		private Command<ChecklistViewModel> _deleteCommand;
		private Command _inProgressCountTappedCommand;
		private Command _actionRequiredCountTappedCommand;
		private IMvxAsyncCommand _finishedCountTappedCommand;

		public ChecklistsViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService)
			: base(logProvider, navigationService, registerForIdleSessionMessages: true)
		{
		}

		public void Prepare(ChecklistsViewModelParams parameter)
		{
			User = parameter.User;
			StoreId = parameter.StoreId;
			// Throws if the time zone name is not known to the system, which aborts Prepare before
			// any subscriptions are made.
			_storeTimeZone = TimeZoneInfo.FindSystemTimeZoneById(parameter.StoreTzName);
			Title = parameter.Title;
			_majorCategoryFilter = parameter.MajorCategory;
			_moduleFilter = parameter.ModuleFilter;
			_workflowManager = parameter.WorkFlowManager;

			try
			{
				// A resolution failure is swallowed, leaving whatever value these fields already
				// held.
				_hud = Mvx.IoCProvider.Resolve<IHud>();
				_messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
			}
			catch
			{
			}
			// Colours come from the caller and bind to the summary panel at the top of the screen.
			SummaryPanelBackgroundColor = parameter.BackColor;
			SummaryPanelLabelColor = parameter.MainColor;
			
			Groups = new ObservableCollection<ChecklistsGroup>();
			// Until the first full refresh, these values override the computed counts; null means
			// compute from the list.
			_initialInProgressCount = parameter.InProgressCount;
			_initialActionRequiredCount = parameter.ActionFollowupCount;
			_initialFinishedNotSentCount = parameter.FinishedNotSentCount;

			// Disposing the old token first stops a repeated Prepare from leaving two live
			// subscriptions to the same message.
			_removeLiveIdSubscriptionToken?.Dispose();
			// Weak, main-thread subscription: drops every cached entry with the given LiveId, then
			// rebuilds the groups so the removed checklist disappears without a reload.
			_removeLiveIdSubscriptionToken = _messenger.SubscribeOnMainThread<RemoveLiveIdFromViewMessage>((RemoveLiveIdFromViewMessage obj) =>
			{
				var guid = obj.LiveId;
				lock (_lastChecklistsFromSource)
				{
					var list = LastChecklistsFromSource.Where(m => m.LiveId != guid).ToList();
					LastChecklistsFromSource = list;
				}
				RefreshUI();
			}, MvxReference.Weak, GetType().Name);
			
			_setServerRefreshSubscriptionToken?.Dispose();
			_setServerRefreshSubscriptionToken = _messenger.SubscribeOnMainThread<SetServerRefreshRequiredStateMessage>(HandleSetServerRefreshRequiredStateMessage, MvxReference.Weak, GetType().Name);

			_refreshSubscriptionToken?.Dispose();
			_refreshSubscriptionToken = _messenger.SubscribeOnMainThread<RefreshMessage>(HandleRefreshMessage, MvxReference.Weak, GetType().Name);
		}

		public int StoreId
		{
			get => _storeId;
			set => SetProperty(ref _storeId, value);
		}

		public Api.Models.User User
		{
			get => _user;
			set => SetProperty(ref _user, value);
		}

		public bool OfflineMode
		{
			get => _offline;
			set => SetProperty(ref _offline, value);
		}

		public bool IsRefreshing
		{
			get => isRefreshing;
			set => SetProperty(ref isRefreshing, value);
		}

		/// <summary>
		/// The setter re-evaluates the select command, so taps on other checklists are disabled
		/// while a selection is being processed.
		/// </summary>
		private bool ChecklistProcessing
		{
			get => _checklistProcessing;
			set
			{
				_checklistProcessing = value;
				ChecklistSelectCommand.ChangeCanExecute();
			}
		}

		/// <summary>
		/// Background color of panel at top of screen showing counts
		/// </summary>
		public Xamarin.Forms.Color SummaryPanelBackgroundColor
		{
			get => _summaryPanelBackgroundColor;
			set => SetProperty(ref _summaryPanelBackgroundColor, value);
		}

		/// <summary>
		/// Text color used to display counts in panel at top of screen
		/// </summary>
		public Xamarin.Forms.Color SummaryPanelLabelColor
		{
			get => _summaryPanelLabelColor;
			set => SetProperty(ref _summaryPanelLabelColor, value);
		}
		
		/// <summary>
		/// The three counts are derived from this list, so any replacement must raise their change
		/// notifications as well.
		/// </summary>
		private IList<IChecklistModel> LastChecklistsFromSource
		{
			get => _lastChecklistsFromSource;
			set
			{
				SetProperty(ref _lastChecklistsFromSource, value);
				RaisePropertyChanged(nameof(InProgressCount));
				RaisePropertyChanged(nameof(ActionRequiredCount));
				RaisePropertyChanged(nameof(FinishedNotSentCount));
			}
		}

		public ObservableCollection<ChecklistsGroup> Groups
		{
			get => _groups;
			set => SetProperty(ref _groups, value);
		}

		/// <summary>
		/// For example, with 3 passed in through the parameters the panel shows 3 whatever the list
		/// holds, until Refresh clears the initial value.
		/// </summary>
		public int InProgressCount
		{
			// Started, not finalised, not completed, and not a follow-up; follow-ups are counted
			// under ActionRequiredCount instead.
			get => _initialInProgressCount ??
				LastChecklistsFromSource.Count(c => c.Started && !c.IsFinalised && !c.Completed && !c.IsAFollowUpForUIPurposes);
		}

		public int ActionRequiredCount
		{
			get => _initialActionRequiredCount ??
				LastChecklistsFromSource.Count(
					c => c.IsForThisUser &&
						!c.IsFinalised && !c.Completed &&
						c.IsAFollowUpForUIPurposes // Followup & retest
				);
		}

		public int FinishedNotSentCount
		{
			// Completed but still held locally for this user, meaning not yet sent; these are the
			// items SendFinishedChecklistsAsync uploads.
			get => _initialFinishedNotSentCount ?? LastChecklistsFromSource.Count(c => c.IsForThisUser && c.Completed);
		}

		public ChecklistsGroup ScrollToGroup
		{
			get => _scrollToGroup;
			set => SetProperty(ref _scrollToGroup, value);
		}

		/// <summary>
		/// Has no can-execute check, unlike the toolbar variant, which is gated by CanRefresh.
		/// </summary>
		public Command RefreshChecklistsCommand
			=> _refreshCommand ?? (_refreshCommand = new Command(async () => await ExecuteRefreshCommand()));

		public IMvxAsyncCommand ToolbarRefreshChecklistsCommand
			=> _toolbarRefreshCommand ?? (_toolbarRefreshCommand = new MvxAsyncCommand(ExecuteRefreshCommand, CanRefresh));

		/// <summary>
		/// Gated by CanSelectChecklist, so it is disabled while busy, while a selection is in
		/// progress, or for checklists belonging to another user.
		/// </summary>
		public Command<ChecklistViewModel> ChecklistSelectCommand
			=> _selectCommand ?? (_selectCommand = new Command<ChecklistViewModel>(async (ChecklistViewModel args) => await ExecuteChecklistSelect(args), (new Func<ChecklistViewModel, bool>(CanSelectChecklist))));

		public Command<ChecklistViewModel> ChecklistDeleteCommand
			=> _deleteCommand ?? (_deleteCommand = new Command<ChecklistViewModel>(args => ExecuteChecklistDelete(args)));

		public Command InProgressCountTappedCommand
			=> _inProgressCountTappedCommand ?? (_inProgressCountTappedCommand =
				new Command(() => ScrollListToGroup(ChecklistsGroup.GroupPurpose.InProgress)));

		public Command ActionRequiredCountTappedCommand
			=> _actionRequiredCountTappedCommand ?? (_actionRequiredCountTappedCommand =
				new Command(() =>
				{
					// ScrollListToGroup leaves ScrollToGroup null when no group has the purpose,
					// so a null here means there is no follow-up group and the retest group is
					// tried next.
					ScrollListToGroup(ChecklistsGroup.GroupPurpose.FollowupFollowup);
					if (ScrollToGroup == null)
					{
						ScrollListToGroup(ChecklistsGroup.GroupPurpose.FollowupRetest);
					}
				}
			));

		public IMvxAsyncCommand FinishedCountTappedCommand
			=> _finishedCountTappedCommand ?? (_finishedCountTappedCommand = new MvxAsyncCommand(async () => await SendFinishedChecklistsAsync()));
		private void ScrollListToGroup(ChecklistsGroup.GroupPurpose purpose)
		{
			// Setting ScrollToGroup to anything results in a scroll operation, even if the same
			// value is set twice in succession. Set value to null if it's not already null to force
			// this to happen.
			ScrollToGroup = null;
			// Null when no group has this purpose, in which case nothing is scrolled to.
			ScrollToGroup = Groups.FirstOrDefault(g => g.Purpose == purpose);
		}

		public override void ViewAppearing()
		{
			base.ViewAppearing();

			// On Android, returning early leaves both the timer and the list untouched while a
			// checklist workflow is open.
			if (Device.RuntimePlatform == Device.Android)
			{
				if (_workflowManager?.GetCurrentWorkflow() != null)
				{
					// Android workflow in progress, stop making changes to the screen
					return;
				}
			}
			
			// Disposing the previous schedule keeps repeated appearances from stacking several
			// five-minute timers.
			if (_refreshSchedule != null)
			{
				_refreshSchedule.Dispose();
				_refreshSchedule = null;
			}

			var every5Mins = TimeSpan.FromMinutes(5);
			Action timerCallback = new Action(() =>
			{
				// The Rx scheduler calls back on a pool thread, so the refresh is moved to the
				// main thread because it changes bound properties.
				Device.BeginInvokeOnMainThread(async () => await RefreshBackgroundAsync());
			});

			// Repeats every five minutes until disposed in ViewDisappearing or on the next
			// ViewAppearing.
			_refreshSchedule = Scheduler.Default.ScheduleRecurringAction(every5Mins, timerCallback);
		}

		public async override void ViewAppeared()
		{
			base.ViewAppeared();

			if (Device.RuntimePlatform == Device.Android)
			{
				if (_workflowManager?.GetCurrentWorkflow() != null)
				{
					// Android workflow in progress, stop making changes to the screen
					return;
				}
			}
			
			// If an earlier refresh still holds the semaphore, the refresh below returns at once;
			// the cancellation only makes the earlier one stop at its next token check.
			_refreshCts.Cancel();
			_refreshCts = new CancellationTokenSource();
			// A server refresh requested while the view was hidden is carried out here and then
			// cleared.
			await Refresh(_serverRefreshRequired, _refreshCts.Token);
			_firstAppearance = false;
			_serverRefreshRequired = false;
		}

		public override void ViewDisappearing()
		{
			base.ViewDisappearing();

			if (_refreshSchedule != null)
			{
				_refreshSchedule.Dispose();
				_refreshSchedule = null;
			}

			// Stops any in-flight refresh tied to this view's token; refreshes started without a
			// token keep running.
			_refreshCts.Cancel();
			_refreshCts = new CancellationTokenSource();
		}

		protected override async Task HandleIdleSessionAsync(IdleSessionMessage obj)
		{
			await base.HandleIdleSessionAsync(obj);

			// After the base handling, an idle session always ends in a logout through the
			// application service.
			var app = Mvx.IoCProvider.Resolve<IApplication>();
			await app.DoLogout(NavigationService);
		}

		private void HandleRefreshMessage(RefreshMessage obj)
		{
			_log.Debug("Got RefreshMessage");
			RunAsync(HandleRefreshMessageAsync(obj));
		}
		private async Task HandleRefreshMessageAsync(RefreshMessage obj)
		{
			// No token is passed, so this refresh is not cancelled when the view disappears.
			await Refresh(_serverRefreshRequired);
		}
		private void HandleSetServerRefreshRequiredStateMessage(SetServerRefreshRequiredStateMessage obj)
		{
			_log.Debug("Got SetServerRefreshRequiredStateMessage");
			_serverRefreshRequired = true;
		}

		private async Task SendFinishedChecklistsAsync()
		{
			//Pop the finished checklist section into view
			var connected = Connectivity.NetworkAccess == NetworkAccess.Internet;
			// Offline: nothing can be sent, so the finished section is scrolled into view instead.
			if (!connected)
			{
				ScrollListToGroup(ChecklistsGroup.GroupPurpose.Finished);
				return;
			}

			// Oldest changes are sent first; every completed item for this user must have a
			// LiveId, or Value throws.
			var idListToSend = LastChecklistsFromSource
								.Where(c => c.IsForThisUser && c.Completed)
								.OrderBy(c => c.LastChanged)
								.Select(c => c.LiveId.Value)
								.ToList();
			var sendCount = idListToSend.Count;
			if (sendCount == 0)
			{
				return;
			}

			int doneCount = 0;
			var dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
			var cancel = false;

			var successIds = new List<Guid>();
			var config = new ProgressDialogConfig
			{
				IsDeterministic = true,
				AutoShow = true,
				MaskType = MaskType.Black,
			};

			config.SetTitle(AppResource.Hud_Sending);
			config.CancelText = AppResource.Dlg_Cancel;
			// The flag is checked before each item, so a checklist already being sent finishes
			// before the loop stops.
			config.OnCancel = () =>
			{
				cancel = true;
			};

			using (var progress = dialogs.Progress(config))
			{
				progress.PercentComplete = 1; // A value of zero looks a bit odd

				foreach (var nextGuid in idListToSend)
				{
					if (cancel)
					{
						break;
					}

					// A checklist missing locally still counts as done for the progress bar but
					// never lands in successIds.
					var checklist = Checklist.GetByLiveHeaderId(nextGuid);
					if (checklist != null)
					{
						IWorkFlowHandler wf = new StandardWorkFlowHandler(checklist.QuestionareWorkFlow, User, checklist.StoreId);
						// successIds collects only the LiveIds reported by FinishComplete; the
						// other checklists stay in the list.
						wf.FinishComplete += (object sender, ExitQuestionareEventArgs e) =>
						{
							successIds.Add(e.LiveId);
						};
						
						await wf.FinishLiveQuestionare((string progressDetail) => { }, sendToServer: true);
					}
					doneCount++;

					// With 3 items the bar reads 33, 66 and then 100; the short delay at 100 lets
					// the full bar show before the dialog closes.
					progress.PercentComplete = (int)((float)doneCount / sendCount * 100.0f);
					if (progress.PercentComplete > 99)
					{
						await Task.Delay(200);
					}
				}
			}

			// If nothing was sent successfully, the list and mode are left as they were.
			if (successIds.Any())
			{
				var list = LastChecklistsFromSource.Where(m => !(m.LiveId != null && successIds.Contains(m.LiveId.Value))).ToList();
				LastChecklistsFromSource = list;
				RefreshUI();
				// doneCount equals sendCount when the loop ran through every item, whether or not
				// each send succeeded.
				if (sendCount == doneCount && OfflineMode)
				{
					// Offline mode but we have managed to send everything, move to online mode
					await Refresh(true);
				}
				else if (cancel)
				{
					// User hit cancel during send but still have some checklists to send - do a refresh
					// if network is available
					if(connected)
					{
						await Refresh(true);
					}
				}
			}
		}

		private bool CanRefresh()
		{
			// Blocks the toolbar refresh while busy or while a workflow is open; _workflowManager
			// must already be set by Prepare.
			return !IsBusy && _workflowManager.GetCurrentWorkflow() == null;
		}

		private async Task ExecuteRefreshCommand()
		{
			// A user-requested refresh always bypasses the cache and uses the current view token.
			await Refresh(ignoreCache: true, _refreshCts.Token);
		}

		private bool CanSelectChecklist(ChecklistViewModel checklistVm)
		{
			// A null view model passes this check, because the null-conditional comparison yields
			// false, not true.
			if (IsBusy || ChecklistProcessing || checklistVm?.IsForThisUser == false)
			{
				// Disable the command
				_log.Debug("CanSelectChecklist returning false");
				return false;
			}

			return true;
		}

		public async Task ExecuteChecklistSelect(ChecklistViewModel checklistVm)
		{
			if (!CanSelectChecklist(checklistVm))
			{
				return;
			}
			// Blocks further selections; the early returns and the normal end reset it.
			ChecklistProcessing = true;
			_log.Debug($"ChecklistSelect tapped {checklistVm.Name} ");

			bool liveSource = true;
			ILiveQuestionareDataSource ds;
			// Cached candidates can only be opened from offline data, and liveSource records which
			// source was used.
			if (!checklistVm.IsCachedCandidate)
			{
				ds = new LiveQuestionareDataSource(_storeId, _user);
			}
			else
			{
				ds = new OfflineLiveQuestionareDataSource(_storeId, _user);
				liveSource = false;
			}

			var useNetwork = Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet;

			var rawChecklist = checklistVm.Checklist;
			if (rawChecklist == null)
			{
				ChecklistProcessing = false;
				_log.Debug("ChecklistSelect returning, rawChecklist is null");
				return;
			}

			// New means never started and with no header id on the server yet.
			var startingNew = !rawChecklist.Started && rawChecklist.LiveHeaderId == null;

			// A completed checklist is not reopened; when online its finish is retried, otherwise
			// nothing happens.
			if (rawChecklist.Completed)
			{
				if (useNetwork)
				{
					// We still have to check if this is finished on the server so load it without cache
					_hud.Show(AppResource.Hud_Sending);
					IWorkFlowHandler workFlow = new StandardWorkFlowHandler(rawChecklist.QuestionareWorkFlow, User, rawChecklist.StoreId);
					await _workflowManager.RetryWorkFlowFinishAsync(workFlow);
					_hud.Dismiss();
				}

				ChecklistProcessing = false;
				_log.Debug("ChecklistSelect done RetryWorkflowFinish");
				return;
			}

			_hud.Show(AppResource.Hud_Loading);

			// Only existing checklists held locally are checked against the server, and only when
			// online.
			if (!startingNew & useNetwork && checklistVm.IsFromLocalSource)
			{
				// This loop is to catch the situation where more than one device may have opened the same checklist (earlier in the day they all went
				// off network) then all decided to finish it at the same time when they're back online, before we get a chance to sync.
				// Prevents one of the copies being uploaded and overwriting another device's results
				var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();

				try
				{
					// The code after this continues on the calling thread, including the dialogs
					// and ChecklistProcessing updates.
					var serverChecklist = await apiClient.GetLive(checklistVm.LiveId.Value, false);
					// A server status of finished means another device already finished this
					// checklist; the user is told and may remove the local copy.
					if (serverChecklist?.Status == "finished")
					{
						// Hasn't synced before we tried to open here
						_hud.Dismiss();
						var dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
						await dialogs.AlertAsync(AppResource.Dlg_FinishedOnAnotherDevice, null, AppResource.Dlg_OK);

						if (checklistVm.CanDelete)
						{
							var cfg2 = new ActionSheetConfig();
							var msg = string.Format(AppResource.Dlg_RemoveChecklistConfirm, checklistVm.Name);
							cfg2.SetTitle(msg);
							cfg2.SetCancel(AppResource.Dlg_Cancel);
							cfg2.SetDestructive(AppResource.Dlg_Remove);
							try
							{
								var action = await dialogs.ShowActionSheetAsync(cfg2);
								if (action == AppResource.Dlg_Remove)
								{
									// Remove from list, remove local file only.
									checklistVm.DeleteCommand.Execute(null);
									// Reloads from cache so the removed checklist drops out of the
									// groups.
									await Refresh(ignoreCache: false);
								}
							}
							catch (TaskCanceledException)
							{
								// Do nothing
							}
						}

						ChecklistProcessing = false;
						_log.Debug("ChecklistSelect returning, server says checklist is finished");
						return;
					}
				}
				catch { }
			}

			// The callback lets the data source show the loading HUD again when it reports
			// progress.
			var checklist = await ds.LoadLiveAsync(rawChecklist, useNetwork, (bool showProgress) =>
			{
				if (showProgress)
				{
					_hud.Show(AppResource.Hud_Loading);
				}
			});

			// Falls back to offline data only when the live source returned nothing for a
			// checklist that has no LiveId yet.
			if (checklist == null && liveSource && !checklistVm.LiveId.HasValue)
			{
				// Try on local data
				ds = new OfflineLiveQuestionareDataSource(_storeId, _user);
				if (ds.CanStartLive(rawChecklist))
				{
					_hud.Dismiss();
					var dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
					if (await dialogs.ConfirmAsync(AppResource.Dlg_Use_Offline_Version,
					  null, AppResource.Dlg_Offline, AppResource.Dlg_Cancel))
					{
						checklist = await ds.LoadLiveAsync(rawChecklist, false, (bool showProgress) => { });
					}
				}
				else if (Connectivity.NetworkAccess != NetworkAccess.Internet)
				{
					_hud.Dismiss();
					var dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
					if (await dialogs.ConfirmAsync(AppResource.Dlg_Switch_To_Offline, AppResource.Dlg_CommunicationError,
					  AppResource.Dlg_Offline, AppResource.Dlg_Cancel))
					{
						OfflineMode = true;
						await Refresh(ignoreCache: false);
					}
				}
			}

			var wf = checklist?.QuestionareWorkFlow;
			if (wf != null)
			{
				// For new checklists, store variables are either saved from the live questionnaire
				// or merged from the values stored for the checklist's last change.
				if (startingNew)
				{
					// This is new or offline - variables are in the local database - get the current settings & push into the questionare
					var varDataSource = Mvx.IoCProvider.Resolve<Cosmos.CalsaRo.Renderers.SmartCore.DataSources.IStoreVariablesDataSource>();
					if (liveSource)
					{
						varDataSource.SaveVariableManager(wf.Questionare.VariableManager, _storeId, _user.GroupCode);
					}
					else
					{
						// Need to merge with variables from last time we had the checklist
						var oldVariables = varDataSource.GetAsVariableManager(_storeId, _user.GroupCode, checklist.LastChanged);
						wf.Questionare.VariableManager.Merge(oldVariables);
					}
				}

				wf.LogCurrentStep("Enter");
				// We're the master view controller in this navigation so set a flag to ensure that we aren't disposed
				// prematurely by the renderer when the outer workflow is navigated to or off.
				((MvvmCrossWorkflowManager)_workflowManager).PushingViewModel = this;
				// LiveHeaderId must be a valid GUID string here, or the Guid constructor throws.
				await _workflowManager.PushNewStandardChecklist(new Guid(checklist.LiveHeaderId), checklist.Name, wf, User, checklist.StoreId);
			}

			ChecklistProcessing = false;
			_hud.Dismiss();
		}

		private void ExecuteChecklistDelete(ChecklistViewModel checklistItemViewModel)
		{
			// The local delete runs only when the item's command allows it, and then the entry is
			// dropped from the cache and the groups are rebuilt.
			if (checklistItemViewModel.DeleteCommand.CanExecute(null))
			{
				checklistItemViewModel.DeleteCommand.Execute(null);
				lock (_lastChecklistsFromSource)
				{
					var list = LastChecklistsFromSource.Where(m => m.LiveId != checklistItemViewModel.LiveId).ToList();
					LastChecklistsFromSource = list;
				}
				RefreshUI();
			}
		}

		/// <summary>
		/// Reloads checklists through a data source picked by network reachability, works out
		/// offline mode from the result, sends any finished checklists when the load succeeded, and
		/// rebuilds the groups. The semaphore and the busy flags let only one refresh run; every
		/// exit path ends the refreshing state and releases the semaphore.
		/// </summary>
		public async Task Refresh(bool ignoreCache, CancellationToken cancellationToken = default)
		{
			_log.Debug("ChecklistsViewModel Refresh");
			// Fast path: a refresh already holding the semaphore makes this call a no-op rather
			// than a queued repeat.
			if (_refreshSemaphore.CurrentCount == 0)
			{
				_log.Debug("Refresh semaphore busy");
				return;
			}

			await _refreshSemaphore.WaitAsync();
			_log.Debug("ChecklistsViewModel got semaphore");
			// IsBusy can also be set outside Refresh, and in that case the refresh is skipped.
			if (IsBusy || IsRefreshing)
			{
				_log.Debug("busy or refreshing, exiting");
				_refreshSemaphore.Release();
				_log.Debug("Refresh semaphore released");
				return;
			}
			SetUIRefreshing();
			try
			{

			var dsf = Mvx.IoCProvider.Resolve<SmartCore.Data.DataSources.IChecklistsDataSourceFactory>();
			var networkAccess = Xamarin.Essentials.Connectivity.NetworkAccess;
			var networkAccessible = networkAccess == NetworkAccess.Internet;
			// A quick GetUtcTime probe with a short request timeout can override a reported lack
			// of network access before a data source is chosen.
			if (!networkAccessible)
			{
				// General theory is that when network is available, GetNetworkAccess returns correct answer. When it's not
				// available, because we may be awaiting a timeout from DNS lookup, it could take a long time.
				// Snippet below works around this by doing a call which should fail fast to double-check before
				// the main Refresh logic calls GetNetworkAccess
				var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
				apiClient.SetRequestTimeout(5);
				try
				{
					var result = await apiClient.GetUtcTime();
					if (result != null && !string.IsNullOrEmpty(result.UtcTime))
					{
						// Looks OK, let's carry on like normal
						networkAccessible = true;
					}
				}
				catch (Exception ex)
				{
					_log.Warning($"Checklists Refresh - Test call to GetUtcTime after NetworkStatus {networkAccess} failed: {ex.Message}");
				}
			}
			if (cancellationToken.IsCancellationRequested)
			{
				EndUIRefreshing();
				_refreshSemaphore.Release();
				_log.Debug("Refresh semaphore released");
				return;
			}
			// networkAccessible decides whether the factory returns a server-backed or a local
			// data source.
			var datasource = dsf.GetChecklistsDataSource(networkAccessible, User.Id, StoreId, _storeTimeZone, User.GroupCode);

			var refreshResult = await datasource.RefreshDataAsync(ignoreCache, cancellationToken);
			// A cancelled token or a Cancelled status ends the refresh without changing the list
			// or the mode.
			if (cancellationToken.IsCancellationRequested
				|| (refreshResult != null && refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.Cancelled))
			{
				EndUIRefreshing();
				_refreshSemaphore.Release();
				_log.Debug("Refresh semaphore released");
				return;
			}

			var showUI = false;
			var dataRefreshOk = false;
			var forceUpdateChecklists = true;

			// PartialSuccess keeps the data but switches to offline mode, Failed and
			// ReadFromStoreFailed go to the failure handling, and any other status counts as
			// success and resets the failure counter.
			if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.PartialSuccess)
			{
				OfflineMode = true;
			}
			else if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.Failed)
			{
				showUI = true;
			}
			else if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.ReadFromStoreFailed)
			{
				showUI = true;
			}
			else
			{
				_consecutiveRefreshFailures = 0;
				OfflineMode = false;
				dataRefreshOk = true;
			}

			if (showUI)
			{
				// With nothing loaded yet, any failure switches to offline mode; otherwise the
				// failure counter decides, and below the threshold the old list is kept.
				if (!LastChecklistsFromSource.Any())
				{
					OfflineMode = true;
				}
				else if (++_consecutiveRefreshFailures >= RefreshFailuresBeforeShowingOffline)
				{
					OfflineMode = true;
				}
				else
				{
					forceUpdateChecklists = false;
				}

				// Online but in offline mode: the result used from here on comes from a second
				// load through the local data source.
				if (OfflineMode && networkAccessible)
				{
					// Second try using old data source
					datasource = dsf.GetChecklistsDataSource(false, User.Id, StoreId, _storeTimeZone, User.GroupCode);
					refreshResult = await datasource.RefreshDataAsync(false);
				}
			}

			// After a good load, pending finished checklists are sent and the list is loaded again
			// so the sent items drop out; FinishedNotSentCount still returns the initial value if
			// one was given.
			if (dataRefreshOk && FinishedNotSentCount > 0 && LastChecklistsFromSource.Any())
			{
				await SendFinishedChecklistsAsync();
				// Store now contains up-to-date values so result.ChecklistModels is out of date
				// Trigger off another refresh
				refreshResult = await datasource.RefreshDataAsync(true, cancellationToken);
				if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.PartialSuccess
					|| refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.Failed)
				{
					OfflineMode = true;
				}
				else if (refreshResult.RefreshStatus != ChecklistsDataSourceRefreshStatus.Cancelled)
				{
					OfflineMode = false;
				}
			}

			// Replacing the list also drops the caller-supplied counts, so the panel shows counts
			// computed from the new data from now on.
			if (forceUpdateChecklists)
			{
				UpdateChecklists(refreshResult);
				_initialActionRequiredCount = null;
				_initialInProgressCount = null;
				_initialFinishedNotSentCount = null;
				RefreshUI();
			}
			EndUIRefreshing();
			_refreshSemaphore.Release();
			_log.Debug("Refresh semaphore released, all done");
			}
			catch
			{
				EndUIRefreshing();
				_refreshSemaphore.Release();
				_log.Debug("Refresh semaphore released after error");
				throw;
			}
		}

		private void SetUIRefreshing()
		{
			SetUIRefreshingState(true);
		}

		private void EndUIRefreshing()
		{
			SetUIRefreshingState(false);
		}

		private void SetUIRefreshingState(bool refreshing)
		{
			// IsBusy is tied to the refreshing state, so CanSelectChecklist and CanRefresh both
			// report false during a refresh.
			IsRefreshing = refreshing;
			IsBusy = refreshing;
			// Command state changes are raised on the main thread because refreshes can end off
			// it.
			Device.BeginInvokeOnMainThread(() =>
			{
				ChecklistSelectCommand.ChangeCanExecute();
				if(!RefreshChecklistsCommand.CanExecute(null))
				{
					RefreshChecklistsCommand.ChangeCanExecute();
				}
				ToolbarRefreshChecklistsCommand.RaiseCanExecuteChanged();
			});
		}

		public override void ViewDisappeared()
		{
			base.ViewDisappeared();
		}

		/// <summary>
		/// Runs on each five-minute tick; it checks the busy flags but neither takes the semaphore
		/// nor sets them, and on a failed load it leaves the list and the mode unchanged.
		/// </summary>
		public async Task RefreshBackgroundAsync()
		{
			// This is called due to a time tick while the screen is displaying.
			// It ensures that when e.g. the app starts and a manager is at the screen, if an auditor
			// checklist becomes available, it will appear without the user needing to do anything.
			if (IsBusy || IsRefreshing)
			{
				return;
			}

			var dsf = Mvx.IoCProvider.Resolve<SmartCore.Data.DataSources.IChecklistsDataSourceFactory>();
			var networkAccess = Xamarin.Essentials.Connectivity.NetworkAccess;
			var networkAccessible = networkAccess == NetworkAccess.Internet;
			var datasource = dsf.GetChecklistsDataSource(networkAccessible, User.Id, StoreId, _storeTimeZone, User.GroupCode);

			// Always bypasses the cache and passes no cancellation token.
			var result = await datasource.RefreshDataAsync(true);
			if (result.RefreshStatus == ChecklistsDataSourceRefreshStatus.PartialSuccess
				|| result.RefreshStatus == ChecklistsDataSourceRefreshStatus.Failed)
			{
				// Return without doing anything
				return;
			}
			else if (result.RefreshStatus == ChecklistsDataSourceRefreshStatus.ReadFromStoreFailed)
			{
				return;
			}

			OfflineMode = false;
			UpdateChecklists(result);
			RefreshUI();
		}

		/// <summary>
		/// Applies the screen's filter to the loaded models and stores the categories used for
		/// grouping; call RefreshUI afterwards to show the result.
		/// </summary>
		private void UpdateChecklists(ChecklistsRefreshResult result)
		{
			lock (_lastChecklistsFromSource)
			{
				if (result.ChecklistModels != null)
				{
					if (_majorCategoryFilter != null)
					{
						// Filter based on name of top-level categories only - because peer & followup categories
						// are the same. We don't need to worry about sub-categories because they live 
						// in the Subsections list and not this one.
						LastChecklistsFromSource = result.ChecklistModels.Where((IChecklistModel cm) => cm.MajorCategoryName == _majorCategoryFilter.Name).ToList();
					}
					else if (_moduleFilter.HasValue)
					{
						// Filter based on ID of derived sub-category.
						// _majorCategoryFilter and _moduleFilter cannot both be non-null at the same time
						LastChecklistsFromSource = result.ChecklistModels.Where((IChecklistModel cm) => cm.ModuleId == _moduleFilter).ToList();
					}
					else
					{
						// No filter -> only show checklists with no major category name
						LastChecklistsFromSource = result.ChecklistModels.Where((IChecklistModel cm) => cm.MajorCategoryName == string.Empty).ToList();
					}
				}
				else
				{
					// Clears the current list in place, so no property change is raised here.
					LastChecklistsFromSource.Clear();
				}
				_allCategories = result.ModulesAndCategories;
			}
		}

		/// <summary>
		/// Rebuilds the whole Groups collection on the main thread from the cached list and
		/// categories, replacing the previous collection.
		/// </summary>
		public void RefreshUI()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				lock(_lastChecklistsFromSource)
				{
					var checklistsToShow = LastChecklistsFromSource as IEnumerable<IChecklistModel>;
					Groups = ChecklistsGroup.CreateGroups(checklistsToShow, _allCategories, User);
				}
			});
		}

		/// <summary>
		/// Sets the field directly, raising no count or group notifications; RefreshUI is needed to
		/// show the models.
		/// </summary>
		public void InsertAtDesignTime(List<IChecklistModel> models)
		{
			// For test use only
			_lastChecklistsFromSource = models;
		}
	}
}
