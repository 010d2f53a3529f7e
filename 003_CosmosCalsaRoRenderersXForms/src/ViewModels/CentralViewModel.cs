/*
 * Drives a screen that lists checklist panels for the user's current store. Prepare supplies the
 * user and their stores. ViewAppearing then picks a store, or opens the picker when no recent or
 * default store matches. It checks once for app updates and runs RefreshCommand. A refresh may
 * tell the server about checklists started locally, fill the offline cache when precaching is due,
 * then load checklists online or from local data and group them into Items. Store changes arrive
 * through a subscription to application property changes. That handler cancels any cache fill and
 * registers the device at the new store. InitialLoading, _loadCts and _awaitingFirstPicker carry
 * state between these paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Data;
using Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Dasync.Collections;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;
using CacheStatus = Cosmos.CalsaRo.Renderers.SmartCore.DB.CacheStatus;
using MvvmCross.ViewModels;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
	public class CentralViewModel : BasePageViewModel,
	                                IMvxViewModel<CentralViewModelParams>,
	                                IDisposable
	{
		public User User { get; private set; }
		public IList<Store> Userstores { get; private set; }
		
		private ObservableCollection<ChecklistsMajorPanelViewModel> _items;
		/// <summary>
		/// Replacing the whole collection raises a change for Items itself, which
		/// RefreshMajorPanels relies on when it builds a new collection.
		/// </summary>
		public ObservableCollection<ChecklistsMajorPanelViewModel> Items
		{
			get => _items;
			set
			{
				_items = value;
				RaisePropertyChanged();
			}
		}
		
		
		private bool _offline;
		/// <summary>
		/// Setting this also raises NoChecklists, so a view bound to the empty-state message
		/// re-reads it.
		/// </summary>
		public bool OfflineMode
		{
			get => _offline;
			set
			{
				SetProperty(ref _offline, value);
				
				RaisePropertyChanged("NoChecklists");
			}
		}

		private bool _initialLoading;
		/// <summary>
		/// While true, both NoChecklists and ShowListPanels are false, so neither the empty message
		/// nor the panels show; both are re-raised on every set.
		/// </summary>
		public bool InitialLoading
		{
			get => _initialLoading;
			set
			{
				SetProperty(ref _initialLoading, value);
				RaisePropertyChanged("NoChecklists");
				RaisePropertyChanged("ShowListPanels");
			}
		}

		private string _loadingMessage;
		public string LoadingMessage
		{
			get => _loadingMessage; 
			set => SetProperty(ref _loadingMessage, value);
		}

		public bool NoChecklists
		{
			// True only after loading has finished and no panel was built, for example when the
			// data source returned no checklist models.
			get => !InitialLoading && !Items.Any();
		}
		
		public bool ShowListPanels
		{
			get => !InitialLoading && Items.Any();
		}

		/// <summary>
		/// Precaching is skipped when the last one was less than this many hours ago on the same
		/// local date.
		/// </summary>
		private readonly int HoursBetweenPrecaches = 8;
		
		/// <summary>
		/// While true, ShouldDoCacheFill refuses to precache, because no store has been settled
		/// yet.
		/// </summary>
		private bool _awaitingFirstPicker;
		/// <summary>
		/// Store whose panels are currently shown; a refresh for a different store blanks Items
		/// first.
		/// </summary>
		private int _loadedStoreId;
		private int _selectedStoreId;
		/// <summary>
		/// Set only while CheckAndPrepareLocation clears an invalid store, so the null-store
		/// handler keeps its subscription.
		/// </summary>
		private bool _resettingLocation;
		private IDisposable _appPropertyObserver;
		private MvvmCrossWorkflowManager _workflowManager;

		/// <summary>
		/// The subscription's async lambda is not awaited by the observable, so store-change
		/// handling runs alongside whatever else is running. _awaitingFirstPicker starts true so
		/// nothing is precached before a store is chosen. One workflow manager is kept and reset
		/// before each checklist navigation.
		/// </summary>
		public CentralViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) :
			base(logProvider, navigationService, true)
		{
			Items = new ObservableCollection<ChecklistsMajorPanelViewModel>();

			var app = Mvx.IoCProvider.Resolve<IApplication>();
			_awaitingFirstPicker = true;
			_appPropertyObserver = app
				.WhenPropertyChanged
				.Subscribe(async (propName) =>
				{
					await App_PropertyChanged(propName, app);
				});
			LoadingMessage = AppResource.Hud_Loading;
			_workflowManager = new MvvmCrossWorkflowManager(NavigationService, Mvx.IoCProvider.Resolve<IHud>());
		}

		/// <summary>
		/// Setting InitialLoading here makes the first refresh inform the server of offline checks
		/// and consider a cache fill.
		/// </summary>
		public void Prepare(CentralViewModelParams p)
		{
			User = p.User;
			Userstores = p.Userstores;
			InitialLoading = true;
		}

		/// <summary>
		/// If CheckAndPrepareLocation found no recent or default store, the picker is opened and no
		/// refresh starts here. Otherwise the update check runs once per app session, only with
		/// internet, and its failures are only logged.
		/// </summary>
		public override async void ViewAppearing()
		{
			base.ViewAppearing();
			LoadingMessage = AppResource.Hud_Loading;

			var app = Mvx.IoCProvider.Resolve<IApplication>();

			if (CheckAndPrepareLocation())
			{
				_awaitingFirstPicker = true;
				await ExecuteChooseLocationCommand();
			}
			else
			{
				_awaitingFirstPicker = false;
				Title = app.CurrentLocation?.Name;

				if (Connectivity.NetworkAccess == NetworkAccess.Internet && !app.DoneAppUpdateCheck)
				{
					try
					{
						await CheckForAppUpdates();
						app.DoneAppUpdateCheck = true;
					}
					catch (Exception ex)
					{
						_log.Error(ex.Message);
					}
				}

				if (!_awaitingFirstPicker)
				{
					// Any refresh still running is cancelled and polled every 100 ms until it
					// stops, so two refreshes never overlap on Items and IsBusy.
					RefreshCommand.Cancel();

					while (((MvxAsyncCommand)RefreshCommand).IsRunning)
					{
						await Task.Delay(100);
					}
					
					await RefreshCommand.ExecuteAsync();
				}
			}
		}

		public override void ViewDisappearing()
		{
			base.ViewDisappearing();
		}

		/// <summary>
		/// After the base handling, an idle session always ends in a logout.
		/// </summary>
		protected override async Task HandleIdleSessionAsync(Messaging.IdleSessionMessage obj)
		{
			await base.HandleIdleSessionAsync(obj);

			await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(NavigationService);
		}

		/// <summary>
		/// InitialLoading is set back to true so the next refresh treats the new store like a first
		/// load. Cancelling _loadCts stops a cache fill still running for the previous store.
		/// </summary>
		private async Task HandleNewStoreSelected(Store newStore)
		{
			_log.Information($"HandleNewStoreSelected, storeid {newStore?.Id}");

			InitialLoading = true;
			_loadCts?.Cancel();
			Title = newStore?.Name;

			if (newStore != null)
			{
				await RegisterAtStore(newStore);
			}
		}

		private async void App_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (sender is IApplication app)
			{
				await App_PropertyChanged(e.PropertyName, app);
			}
		}

		private async Task App_PropertyChanged(string propertyName, IApplication app)
		{
			// Only a change to a different store id triggers a reload; re-setting the same store
			// is ignored, and a null store resets the id and, unless the store is only being
			// replaced, stops observing further changes.
			if (propertyName == nameof(IApplication.CurrentLocation))
			{
				if (app.CurrentLocation == null)
				{
					_selectedStoreId = 0;
					// Unless the store is only being replaced, after this the view model no longer
					// reacts to store changes until it is rebuilt.
					if (!_resettingLocation)
					{
						_appPropertyObserver?.Dispose();
						_appPropertyObserver = null;
					}
				}
				else if (_selectedStoreId != app.CurrentLocation?.Id)
				{
					_selectedStoreId = app.CurrentLocation?.Id ?? 0;
					await HandleNewStoreSelected(app.CurrentLocation);
				}

				_awaitingFirstPicker = false;
			}
		}

		/// <summary>
		/// Does nothing without a notification device token or internet. Platform is sent as 1 on
		/// Android and 2 on any other platform. API failures are logged and not rethrown, so store
		/// selection carries on.
		/// </summary>
		private async Task RegisterAtStore(Store store)
		{
			var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
			if (string.IsNullOrEmpty(appSettings.NotificationDeviceToken) || Connectivity.NetworkAccess != NetworkAccess.Internet)
			{
				return;
			}

			var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
			apiClient.SetRequestTimeout(7);

			try
			{
				if (store != null)
				{
					await apiClient.RegisterDeviceAtStoreAsync(new PushDeviceRegisterRequest
					{
						UserId = User.Id,
						GroupCode = User.GroupCode,
						StoreId = store.Id,
						Platform = Device.RuntimePlatform == Device.Android ? 1 : 2,
						DeviceToken = appSettings.NotificationDeviceToken
					});
				}
				else
				{
					apiClient.UnregisterDevice(new PushDeviceRegisterRequest {DeviceToken = appSettings.NotificationDeviceToken});
				}
			}
			catch (Exception ex)
			{
				_log.Error("RegisterDeviceAtStoreAsync:" + ex.Message);
			}
		}

		/// <summary>
		/// The platform name and a "version (build)" string go to the API; only an available
		/// upgrade shows an alert, with a store-specific message.
		/// </summary>
		private async Task CheckForAppUpdates()
		{
			var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
			apiClient.SetRequestTimeout(5);

			var ver = $"{VersionTracking.CurrentVersion} ({VersionTracking.CurrentBuild})";
			var apiResult = await apiClient.GetVersion(Device.RuntimePlatform == Device.iOS ? "ios" : "android", ver);

			if (apiResult?.UpgradeAvailable ?? false)
			{
				var updateMessage = Device.RuntimePlatform == Device.iOS
					? AppResource.Dlg_UpdateMessageAppStore
					: AppResource.Dlg_UpdateMessageGooglePlay;
				var updateTitle = AppResource.Dlg_UpdateAvailable;

				var dlg = Mvx.IoCProvider.Resolve<IUserDialogs>();
				await dlg.AlertAsync(updateMessage, updateTitle);
			}
		}
		
		private IMvxAsyncCommand _refreshCommand;
		private CancellationTokenSource _loadCts;

		/// <summary>
		/// Created lazily once. Its CanExecute is RefreshCommandCanExecute, so it is disabled while
		/// IsBusy or without a current store.
		/// </summary>
		public IMvxAsyncCommand RefreshCommand
		{
			get
			{
				_refreshCommand ??= new MvxAsyncCommand(ExecuteRefreshCommand, RefreshCommandCanExecute);

				return _refreshCommand;
			}
		}
		
		private ICommand _cancelLoadCommand;
		/// <summary>
		/// Cancels only the cache fill's token source, not the refresh command's own token.
		/// </summary>
		public ICommand CancelLoadCommand
		{
			get
			{
				return (_cancelLoadCommand ??= new Command(() =>
				{
					_loadCts?.Cancel();
				}));
			}
		}
		private Command<ChecklistsMajorPanelViewModel> _checklistsMajorCategoryCommand;

		public Command<ChecklistsMajorPanelViewModel> ChecklistsMajorCategoryCommand
		{
			get
			{
				return _checklistsMajorCategoryCommand ??= new Command<ChecklistsMajorPanelViewModel>(
					async (args) =>  await ExecuteMajorCategoryChecklistsCommand(args));
			}
		}

		private async Task ExecuteChooseLocationCommand()
		{
			var navParams = new LocationPickerViewModelParams(User, Userstores);
			await NavigationService.Navigate<LocationPickerViewModel, LocationPickerViewModelParams>(navParams);
		}

		/// <summary>
		/// Without a current store nothing happens. A catch-all panel passes a null MajorCategory
		/// so the next screen does not filter by category.
		/// </summary>
		private async Task ExecuteMajorCategoryChecklistsCommand(ChecklistsMajorPanelViewModel panelModel)
		{
			var app = Mvx.IoCProvider.Resolve<IApplication>();

			if (app.CurrentLocation == null)
				return;

			_workflowManager.Reset();
			await NavigationService.Navigate<ChecklistsViewModel, ChecklistsViewModelParams>(
				new ChecklistsViewModelParams
				{
					StoreId = app.CurrentLocation.Id,
					StoreTzName = app.CurrentLocation.TimeZone,
					Title = panelModel.Title,
					User = User,
					MajorCategory = panelModel.IsCatchall ? null : panelModel.MajorCategory,
					ModuleFilter = panelModel.ModuleId,
					InProgressCount = panelModel.InProgressCount,
					ActionFollowupCount = panelModel.FollowupAllTypesCount,
					FinishedNotSentCount = panelModel.FinishedNotSentCount,
					MainColor = panelModel.MainColour,
					BackColor = panelModel.BackColour,
					WorkFlowManager = _workflowManager
				});
		}


		/// <summary>
		/// ExecuteRefreshCommand checks this again itself, since ViewAppearing calls ExecuteAsync
		/// directly.
		/// </summary>
		private bool RefreshCommandCanExecute()
		{
			var app = Mvx.IoCProvider.Resolve<IApplication>();
			return app.CurrentLocation != null && !IsBusy;
		}


		/// <summary>
		/// Cancellation from RefreshMajorPanels is swallowed and leaves InitialLoading true. The
		/// next refresh therefore repeats the server notice and the cache check. _loadedStoreId is
		/// still updated in that case.
		/// </summary>
		private async Task ExecuteRefreshCommand(CancellationToken cancellationToken)
		{
			_log.Debug($"ExecuteRefreshCommand");

			if (!RefreshCommandCanExecute())
			{
				_log.Debug($"ExecuteRefreshCommand exit 1");
				return;
			}

			var app = Mvx.IoCProvider.Resolve<IApplication>();
			var storeId = app.CurrentLocation?.Id ?? 0;

			// when the store has changed, blank the current list so user can see it's refreshed
			IsBusy = true;
			// Raising CanExecuteChanged after IsBusy is set disables the command while this run
			// lasts; the finally block re-enables it.
			RefreshCommand.RaiseCanExecuteChanged();

			// For example, panels loaded for store 5 and a refresh for store 7 clears the list
			// before loading.
			if (Items?.Any() == true && _loadedStoreId != storeId) 
			{
				Items?.Clear();
				await RaisePropertyChanged("Items");
			}

			if (InitialLoading)
			{
				await InformServerOfOfflineChecksInProgress(cancellationToken);
			}

			try
			{
				// The cache fill uses its own token source rather than the command's token, so
				// CancelLoadCommand and a store change can stop it. ConfigureAwait(false) lets the
				// rest of the method resume off the captured context.
				if (ShouldDoCacheFill() && InitialLoading)
				{
					_loadCts?.Cancel();
					_loadCts = new CancellationTokenSource();
					await FillOfflineCache(User.Id, storeId, User.GroupCode, _loadCts.Token).ConfigureAwait(false);
				}

				try
				{
					await RefreshMajorPanels(cancellationToken);
					InitialLoading = false;
				}
				catch (OperationCanceledException)
				{
					// The user went to another page and we don't want to load what they don't want now.
				}

				_loadedStoreId = storeId;
			}
			finally
			{
				IsBusy = false;

				RefreshCommand.RaiseCanExecuteChanged();
			}

			_log.Debug($"ExecuteRefreshCommand exit 2");
		}
		
		/// <summary>
		/// Runs only with internet. The progress callback shows "x of y" in LoadingMessage. The
		/// error callback counts failures and returns whether internet is still available.
		/// Cancellation ends the fill quietly, and the message is reset to the plain loading text.
		/// </summary>
		private async Task FillOfflineCache(int userId, int storeId, string groupCode, CancellationToken cancelToken)
		{
			var isInternet = Connectivity.NetworkAccess == NetworkAccess.Internet;
			
			if (isInternet)
			{
				var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
				var cacheSvc = Mvx.IoCProvider.Resolve<IOfflineCache>();
				try
				{	
					int toCacheNum;
					int errorCount;
					
					toCacheNum = 0;
					errorCount = 0;
					await cacheSvc.FillOfflineCache(userId, storeId, groupCode, apiClient, cancelToken,
						progressCallback: (int cacheIndex, int numToCache) =>
						{
							toCacheNum = numToCache;
							LoadingMessage = string.Format(AppResource.Hud_CachingXofY, cacheIndex, numToCache);
						}, 
						errorCallback: (Exception cacheEx) =>
						{
							errorCount++;
							return Connectivity.NetworkAccess == NetworkAccess.Internet;
						});
				}
				catch (OperationCanceledException)
				{
					
				}
				LoadingMessage = AppResource.Hud_Loading;
			}
		}
		
		/// <summary>
		/// Precaching needs a settled store and a group config with UseChecklistPrecaching. With no
		/// recorded precache it always fills. Otherwise times compare in the store's time zone.
		/// Last precache 06:00 and now 13:00 the same day is 7 hours, so it skips. Now 15:00 is 9
		/// hours, so it fills. Last precache 23:00 yesterday and now 01:00 fills, because the dates
		/// differ.
		/// </summary>
		private bool ShouldDoCacheFill()
		{
			if (_awaitingFirstPicker)
				return false;

			// Do we need to prefill the cache?
			var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
			var app = Mvx.IoCProvider.Resolve<IApplication>();
			var appConfigs = appSettings.GroupAppConfigs;
			if (appConfigs.ContainsKey(User.GroupCode) &&
			    appConfigs[User.GroupCode].UseChecklistPrecaching)
			{
				var precache = CacheStatus.Get(User.Id, app.CurrentLocation?.Id ?? 0, User.GroupCode);
				if (precache != null)
				{
					var lastPc = precache.LastPrecacheDateUtc;
					var tz = TimeZoneInfo.FindSystemTimeZoneById(app.CurrentLocation.TimeZone);
					var nowTz = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);

					var lastPcLocal = TimeZoneInfo.ConvertTimeFromUtc(lastPc, tz);

					if (lastPcLocal.Date >= nowTz.Date &&
					    (nowTz - lastPcLocal).TotalHours <= HoursBetweenPrecaches)
					{
						return false;
					}

				}
				
				return true;
			}

			return false;
		}

		/// <summary>
		/// Picks this user's top-level checklists that live locally, are neither completed nor
		/// finalised, and have not been reported. The server is told about up to 3 at a time.
		/// </summary>
		private async Task InformServerOfOfflineChecksInProgress(CancellationToken cancellationToken)
		{
			// Any unfinished or unsent checklists?
			var currentUserGuid = User.UserGuid;
			var currentUserId = User.Id;
			var unFinishedOffline = Checklist.All()
			                                 .Where(c => c.LiveLocally)
			                                 .Where(c => c.ParentLiveHeaderId == null)
			                                 .Where(c => !c.Completed && !c.IsFinalised)
			                                 .Where(c => c.UserId == currentUserId)
			                                 .Where(c => c.ToldServerLiveLocally == null);
			
			// inform server of the checks in progess
			var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();

			try
			{
				await unFinishedOffline.ParallelForEachAsync(
					async (c) =>
					{
						_log.Information("Informing server of unfinished offline check " + c.LiveHeaderId + ", " + c.Name);
						var status = await apiClient.StartOfflineLive(c.PublishedHeaderId, c.LiveHeaderId,
						                                              currentUserGuid.ToString(),
						                                              c.StoreId, c.LiveDateUtc.ToString("u")).ConfigureAwait(false);

						_log.Information($"{c.LiveHeaderId}, {status}");
						// Any other status leaves ToldServerLiveLocally null, so the same
						// checklist is reported again on a later initial load.
						if (status == HttpStatusCode.Created || status == HttpStatusCode.OK)
						{
							// Only do the local update if the server is happy.
							c.ToldServerLiveLocally = DateTime.UtcNow;
							c.UpdateToldServerLiveLocally(c.ToldServerLiveLocally);
						}
					}, 3, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Normal
			}
			catch (Exception ex)
			{
				// Other failures are only logged, so the refresh continues.
				_log.Error(ex.Message ?? "");
			}
		}


		/// <summary>
		/// Returns true only when neither the most recent store nor the user's default store is
		/// among Userstores. The first store is still assigned, so a title shows behind the picker.
		/// With an empty Userstores the location stays null.
		/// </summary>
		private bool CheckAndPrepareLocation()
		{
			var app = Mvx.IoCProvider.Resolve<IApplication>();

			var current = app.CurrentLocation;
			
			// Is current location OK?
			if (current!= null && Userstores.FirstOrDefault(s => s.Id == current.Id) == null)
			{
				// The current store is not amoung the store options the user now has
				_resettingLocation = true;
				app.CurrentLocation = null;
				_resettingLocation = false;
			}
			
			if (app.CurrentLocation == null)
			{
				// first try the highest priority store (if it exists, if not move on)
				var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
				int? mostRecentStoreId = appSettings.RecentStoreIds.Any() ? appSettings.RecentStoreIds.First() : (int?)null;
				if (mostRecentStoreId != null)
				{
					var mru = Userstores.FirstOrDefault(s => s.Id == mostRecentStoreId.Value);
					if (mru != null)
					{
						app.CurrentLocation = mru;
					}
				}

				if (app.CurrentLocation == null)
				{
					// second try the user default store
					var defaultStore = Userstores.FirstOrDefault(s => s.Id == User.DefaultStoreId);
					if (defaultStore != null)
					{
						app.CurrentLocation = defaultStore;
					}
				}
				
				// finally if that didn't work try anything we can
				var doPickerScreen = (app.CurrentLocation == null);
				app.CurrentLocation ??= Userstores.FirstOrDefault();
				Title = app.CurrentLocation?.Name;
				if (doPickerScreen)
				{
					return true;
				}
			}
			else
			{
				Title = app.CurrentLocation.Name;
			}

			return false;
		}
		
		/// <summary>
		/// Each cancellation checkpoint throws TaskCanceledException, an
		/// OperationCanceledException, which ExecuteRefreshCommand catches.
		/// </summary>
		public async Task RefreshMajorPanels(CancellationToken cancellationToken)
		{
			var app = Mvx.IoCProvider.Resolve<IApplication>();
			var storeId = app.CurrentLocation?.Id;
			if (storeId == null)
				return;
			
			var tz = TimeZoneInfo.FindSystemTimeZoneById(app.CurrentLocation.TimeZone);

			if (cancellationToken.IsCancellationRequested)
			{
				throw new TaskCanceledException();
			}
			
			var dataSourceFactory = Mvx.IoCProvider.Resolve<IChecklistsDataSourceFactory>();
			var netStatus = Connectivity.NetworkAccess;
			var isTryingOnline = netStatus == NetworkAccess.Internet;
			
			// A short call to GetUtcTime probes the API. A failure is logged and followed by a 700
			// ms pause.
			if (isTryingOnline)
			{
				// Test API reachable before going further
				try
				{
					var apiClient = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
					apiClient.SetRequestTimeout(5);
					var ret = await apiClient.GetUtcTime();
					if (ret != null && !string.IsNullOrEmpty(ret.UtcTime))
					{
						isTryingOnline = true;
						// No exception, we can talk to the server, carry on.
					}
				}
				catch (Exception ex)
				{
					_log.Warning($"{nameof(RefreshMajorPanels)} - Test call to GetUtcTime after NetworkStatus {netStatus} failed: {ex.Message}");
					await Task.Delay(700);
					// Fall back to cached checklists
				}
			}
			
			if (cancellationToken.IsCancellationRequested)
			{
				throw new TaskCanceledException();
			}

			IChecklistsDataSource dataSource = dataSourceFactory.GetChecklistsDataSource(isTryingOnline, User.Id, storeId.Value, tz, User.GroupCode);

			if (isTryingOnline)
			{
				// Existing panels show busy only while an online refresh is under way; the flags
				// are cleared once it returns.
				foreach (var ckpm in Items)
				{
					ckpm.IsBusy = true;
				}
			}
			
			var refreshResult = await dataSource.RefreshDataAsync(isTryingOnline, cancellationToken);

			if (cancellationToken.IsCancellationRequested || refreshResult?.RefreshStatus == ChecklistsDataSourceRefreshStatus.Cancelled)
			{
				throw new TaskCanceledException();
			}

			foreach (var ckpm in Items)
			{
				ckpm.IsBusy = false;
			}

			// Indicate if we are offline or not
			var backupRefresh = false;
			// A local-only result sets OfflineMode. If the first attempt was online, a fresh
			// offline data source is queried again, and that second result is the one turned into
			// panels.
			if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.RefreshedLocalOnlyDueToServerOffline ||
			    refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.RefreshedLocalOnlyDueToNoInternet)
			{
				backupRefresh = true;
				if (isTryingOnline)
				{
					// It may have been a transient issue, let's retry via the back up source to see if we made our mind up too quick
					dataSource = dataSourceFactory.GetChecklistsDataSource(false, User.Id, storeId.Value, tz, User.GroupCode);
					refreshResult = await dataSource.RefreshDataAsync(false, cancellationToken);			
				}
			}
			else if (refreshResult.RefreshStatus == ChecklistsDataSourceRefreshStatus.RefreshedFromApi)
			{
				backupRefresh = false;
			}
			
			OfflineMode = backupRefresh;
			
			// Handle online updated or offline refresh results
			var panels = new List<ChecklistsMajorPanelViewModel>();

			// A result without modules uses the category grouping of MakePanelsFromResultV1, one
			// with modules uses MakePanelsFromResultV2. When ChecklistModels is null, no panels
			// are built and NoChecklists becomes true.
			if (refreshResult.ChecklistModels != null && refreshResult.ModulesAndCategories == null)
			{
				panels = MakePanelsFromResultV1(refreshResult, _log);
			}
			else if (refreshResult.ChecklistModels != null && refreshResult.ModulesAndCategories != null)
			{
				panels = MakePanelsFromResultV2(refreshResult);
			}

			Items = new ObservableCollection<ChecklistsMajorPanelViewModel>(panels);
		}

		// Used by version 1.0 API data
		static List<ChecklistsMajorPanelViewModel> MakePanelsFromResultV1(ChecklistsRefreshResult result, Cosmos.CalsaRo.Renderers.SmartCore.Interfaces.ILogger log)
		{
			// Major category sequence number storage
			var paneNumber = new Dictionary<string, int>();
			// Each category's sequence comes from the first checklist seen in it. Checklists
			// without a category are grouped under "___" with int.MaxValue, so that panel sorts
			// last. For example, "Safety" with sequence 2 comes before the uncategorised panel.
			foreach (var ck in result.ChecklistModels)
			{
				var mcat = ck.MajorCategoryName;
				if (string.IsNullOrEmpty(mcat))
					mcat = "___";

				if (!paneNumber.ContainsKey(mcat))
				{
					if (mcat != "___")
						paneNumber[mcat] = ck.MajorCategorySequence;
					else
						paneNumber[mcat] = int.MaxValue;
				}
			}

			var lists = new Dictionary<string, List<IChecklistModel>>();
			foreach (var ck in result.ChecklistModels)
			{	
				// put into sorting buckets
				var mcat = ck.MajorCategoryName;
				if (string.IsNullOrEmpty(mcat))
					mcat = "___";

				if (!lists.ContainsKey(mcat))
				{
					lists[mcat] = new List<IChecklistModel>();
				}
				log.Debug($"Add {ck.Name} to MajorCat {mcat}");

				lists[mcat].Add(ck);
			}

			var panels = new List<ChecklistsMajorPanelViewModel>();
			// For each major category panel, sort and display
			foreach (var kvp in lists)
			{
				// Find a set of hex vals, may not be on the first one so do a quick search
				var source = kvp.Value.FirstOrDefault(ck => ck.MajorCategoryForeColor != null);
				// A checklist with a foreground colour is preferred as the panel's colour source.
				// If none has one, the first checklist is used, which always exists since each
				// bucket gets at least one item.
				if (source == null)
				{
					source = kvp.Value.First();
				}

				ChecklistsMajorPanelViewModel panel =
					new ChecklistsMajorPanelViewModel(
						new CandidateCategory()
						{
							Name = kvp.Key != "___" ? kvp.Key : "", // treat ___ specially
							Sequence = paneNumber[kvp.Key],
							ForeColor = source.MajorCategoryForeColor,
							BackColor = source.MajorCategoryBackColor
						},
						kvp.Value);

				panels.Add(panel);
			}

			panels = panels.OrderBy(p => p.Sequence).ToList();
			return panels;
		}
		
		// Used by API 2.0 data
		static List<ChecklistsMajorPanelViewModel> MakePanelsFromResultV2(ChecklistsRefreshResult result)
		{
			var uiCulture = Mvx.IoCProvider.Resolve<ILocalise>().GetCurrentCultureInfo();
			
			var panels = new List<ChecklistsMajorPanelViewModel>();
			// For each major category panel, sort and display
			foreach (var module in result.ModulesAndCategories.Where(m => !m.ParentId.HasValue))
			{
				// Add checks that belong to this module
				var checks = result.ChecklistModels.Where(c => c.ModuleId == module.Id).ToList();

				ChecklistsMajorPanelViewModel panel =
					new ChecklistsMajorPanelViewModel(
						module,
						checks,
						uiCulture.TwoLetterISOLanguageName);

				panels.Add(panel);
			}

			panels = panels.OrderBy(p => p.Sequence).ToList();
			return panels;
		}

		/// <summary>
		/// Only the application subscription is released. A second call does nothing because
		/// disposedValue is already set.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_appPropertyObserver?.Dispose();
					_appPropertyObserver = null;
				}
				disposedValue = true;
			}
		}
		
		public void Dispose()
		{
			Dispose(true);
		}
		
		private bool disposedValue = false;
	}
}
