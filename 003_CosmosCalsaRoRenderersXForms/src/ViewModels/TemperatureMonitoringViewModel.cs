/*
 * Shows the current store's refrigerator and freezer assets, grouped by type, with each one's
 * latest temperature, and opens a chart when a sampled asset is tapped. Refresh fetches the
 * store's assets into a sorted cache list, and RefreshUI rebuilds the grouped Assets collection
 * from that cache with the search text applied. Typing only re-filters the cache; a full fetch
 * happens on Initialize, or when ViewAppearing finds the app's current location differs from the
 * store last loaded. The _canRefresh and _canSelectAssets flags, exposed through the commands'
 * CanExecute, stop a second refresh or navigation starting while one is running.
 */
using Xamarin.Forms;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cosmos.CalsaRo.Api.Models;
using System;
using Cosmos.CalsaRo.Renderers.SmartCore;
using System.Globalization;
using MvvmCross;
using Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class TemperatureMonitoringViewModel : BasePageViewModel, 
                                 IMvxViewModel<TemperatureMonitoringViewModelParams>
    {
        private int _storeId; 

        public int StoreId
        {
            get { return _storeId; }

            set 
            { 
                SetProperty(ref _storeId, value); 
            }
        }

        public string SearchText
        { 
          get { return _searchText; }

          set 
          {
            // The comparison uses the raw value, while the stored value maps null to an empty
            // string, because RefreshUI tests for string.Empty to decide whether to filter at all.
            // Each real change re-runs the filter at once over cached data, with no server call.
            if (_searchText != value)
            {
                SetProperty(ref _searchText, value ?? string.Empty); 
                if (SearchCommand.CanExecute(null))
                {
                    SearchCommand.Execute(null); 
                }
            }
          }
        }

        private bool _hasAssets = false;
        public bool HasAssets 
        { 
            get { return _hasAssets; } 

            set 
            {
                // ShowNoData is computed from this flag, so its change has to be raised here by
                // hand.
                SetProperty(ref _hasAssets, value);
                RaisePropertyChanged("ShowNoData");
            }
        }

        private bool _doneFirstLoad = false;
        public bool DoneFirstLoadForStore
        {
            get { return _doneFirstLoad; }

            set
            {
                SetProperty(ref _doneFirstLoad, value);
                RaisePropertyChanged("ShowNoData");
            }
        }

        public bool ShowNoData
        {
            // The flag stays false until the first fetch for a store finishes, so the empty-state
            // view does not flash while loading.
            get { return (DoneFirstLoadForStore && (!HasAssets)); }
        }

        private ObservableCollection<TemperatureAssetGroup> _assets = new ObservableCollection<TemperatureAssetGroup>();
        public ObservableCollection<TemperatureAssetGroup> Assets
        {
            get { return _assets; }
            set { SetProperty(ref _assets, value); }
        }

        private Command _refreshCommand;
        private Command _searchCommand;
        private Command<TemperatureAssetViewModel> _assetTappedCommand;

        private List<AssetType> _filterList = new List<AssetType>();
        /// <summary>
        /// Starts at 0, so any current location with a non-zero Id causes a load on the first
        /// ViewAppearing.
        /// </summary>
        private int _loadedStoreId;

        /// <summary>
        /// The list instance is never replaced, only cleared and refilled, so it also serves as the
        /// lock object shared by Refresh and RefreshUI.
        /// </summary>
        private IList<Asset> _lastAssetsFromSource = new List<Asset>();

        private string _searchText = string.Empty;
        private bool _canRefresh = true;
        private bool _canSelectAssets = true;

        private IAppSettings _appSettings;

        public TemperatureMonitoringViewModel(IMvxLogProvider logProvider,
                                 IMvxNavigationService navigationService)
                                 : base(logProvider, navigationService, true)
        {
            // These types are passed to every AssetsDataSource as its AssetTypeFilter, limiting
            // results to the two kinds shown.
            _filterList.Add(new AssetType()
            {
                Id = 0,
                Name = "refrigerator"
            });
            _filterList.Add(new AssetType()
            {
                Id = 1,
                Name = "freezer"
            });
        }

        public void Prepare(TemperatureMonitoringViewModelParams modelParams)
        {
            StoreId = modelParams.StoreId;
            Title = modelParams.Title;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // The command's action is an async lambda, so Execute returns once the first await in
            // Refresh is reached, not when loading is done.
            if (RefreshCommand.CanExecute(null))
            {
                RefreshCommand.Execute(null);
            }

            _appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();

            var app = Mvx.IoCProvider.Resolve<IApplication>();

            // A null location leaves whatever is loaded as it is. Returning from the chart page to
            // the same store does not reload.
            if(app.CurrentLocation != null && _loadedStoreId != app.CurrentLocation.Id)
            {
                OnStoreChanged();
            }
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();

            var hud = Mvx.IoCProvider.Resolve<IHud>();
            hud.Dismiss();
        }

        protected override async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);

            var app = Mvx.IoCProvider.Resolve<IApplication>();
            await app.DoLogout(NavigationService);
        }

        #region command handlers

        public Command RefreshCommand
        {
            get 
            {
                // The second delegate is CanExecute. While a refresh runs it returns false, and a
                // new refresh request is ignored.
                return _refreshCommand ?? (_refreshCommand = new Command(async (args) => { await ExecuteRefreshCommand(); },
                                                                          (args) => _canRefresh));
            }
        }

        public Command SearchCommand
        {
            get 
            {
                return _searchCommand ?? (_searchCommand = new Command((args) => ExecuteSearchCommand()));
            }
        }

        public Command<TemperatureAssetViewModel> AssetTappedCommand
        {
            get 
            {
                return _assetTappedCommand ?? (_assetTappedCommand = new Command<TemperatureAssetViewModel>(async (asset) => { await ExecuteTappedCommand(asset); },
                                                                     (asset) => 
                                                                     { 
                                                                        // Assets without a temperature property have no
                                                                        // SampleDate and cannot be tapped, as there is
                                                                        // nothing to chart.
                                                                        if(asset == null)
                                                                        {
                                                                            return false;
                                                                        }

                                                                        if(!asset.SampleDate.HasValue)
                                                                        {
                                                                            return false;
                                                                        }

                                                                        return _canSelectAssets; 
                                                                     }));
            }
        }

        private async Task ExecuteTappedCommand(TemperatureAssetViewModel asset)
        {
            // Blocks further taps until the navigation call completes, so a quick double tap
            // cannot push two chart pages.
            ChangeCanSelectAssets(false);

            await NavigationService.Navigate<TemperatureChartViewModel, TemperatureChartViewModelParams>(new TemperatureChartViewModelParams(asset));

            ChangeCanSelectAssets(true);
        }

        private void ChangeCanRefresh(bool canRefresh)
        {
            _canRefresh = canRefresh;
            // The flag alone does not update bound controls; ChangeCanExecute makes them query
            // CanExecute again.
            RefreshCommand.ChangeCanExecute();
        }

        private void ChangeCanSelectAssets(bool canSelect)
        {
            _canSelectAssets = canSelect;
            AssetTappedCommand.ChangeCanExecute();
        }

        #endregion

        #region Internal Helpers

        private async Task ExecuteRefreshCommand()
        {
            await Refresh();

            // Dismisses the HUD that OnStoreChanged shows before starting this command.
            var hud = Mvx.IoCProvider.Resolve<IHud>();
            hud.Dismiss();
        }

        private void ExecuteSearchCommand()
        {
            RefreshUI();
        }

        private void OnStoreChanged()
        {
            var app = Mvx.IoCProvider.Resolve<IApplication>();
            StoreId = app.CurrentLocation.Id;

            // Resetting this hides the empty-state view until the new store has loaded.
            DoneFirstLoadForStore = false;

            // If a refresh is already running this is skipped. Refresh then sees that StoreId has
            // changed and loads again itself.
            if (RefreshCommand.CanExecute(null))
            {
                var hud = Mvx.IoCProvider.Resolve<IHud>();
                hud.Show(AppResource.Hud_Loading);

                RefreshCommand.Execute(null);
            }
        }

        public async Task Refresh()
        {
            IsBusy = true;
            ChangeCanRefresh(false);

            // The store Id is copied because StoreId can change while the fetch is awaited. The
            // copy decides both which store's data goes into the cache and what _loadedStoreId
            // becomes.
            var storeId = _storeId;
            var tempAssetSource = new AssetsDataSource(storeId);
            tempAssetSource.AssetTypeFilter = _filterList;

            // always refresh in here
            var result = await tempAssetSource.RefreshDataAsync();

            if (result == null)
            {
                lock (_lastAssetsFromSource)
                {
                    _lastAssetsFromSource.Clear();
                    HasAssets = false;
                }
            }
            else
            {
                lock (_lastAssetsFromSource)
                {
                    _lastAssetsFromSource.Clear();
                    // The cache is kept sorted by display name, so RefreshUI and later searches
                    // work from an ordered list.
                    foreach (var asset in result.OrderBy(ast => ast.DisplayName))
                    {
                        _lastAssetsFromSource.Add(asset);
                    }

                    HasAssets = result.Any();
                }
            }

            // Runs even when the result is null, so the screen is cleared instead of showing the
            // previous store's assets.
            RefreshUI();

            _loadedStoreId = storeId;

            IsBusy = false;

            // Set after the UI rebuild, so ShowNoData reflects the fresh HasAssets value.
            DoneFirstLoadForStore = true;
            ChangeCanRefresh(true);

            // The store changed while loading, so load the new one now.
            if (_storeId != storeId && RefreshCommand.CanExecute(null))
            {
                RefreshCommand.Execute(null);
            }
        }

        public void RefreshUI()
        {
            lock (_lastAssetsFromSource)
            {
                var localAssetsFromSource = _lastAssetsFromSource as IEnumerable<Asset>;
                // The match is a case-insensitive substring test on DisplayName. For example,
                // "free" matches "Walk-in Freezer 2".
                if (SearchText != string.Empty)
                {
                    localAssetsFromSource = _lastAssetsFromSource.Where((a)=> a.DisplayName.ToLower().Contains(SearchText.ToLower()));
                }

                // The groups are keyed by AssetType.Name, so assets with the same type name share
                // one section.
                var assetGroupsMap = localAssetsFromSource.GroupBy(a => a.AssetType.Name)
                                                          .ToDictionary(agroup => agroup.Key, v => v.ToList());

                // A new collection replaces the old one instead of being cleared, so the view
                // re-binds through SetProperty once.
                Assets = new ObservableCollection<TemperatureAssetGroup>();

                foreach (var assetGroup in assetGroupsMap)
                {
                    var templatedAssetGroup = "";
                    // Only these two exact keys map to localized headers. Any other type name
                    // gives a group with an empty header.
                    if (assetGroup.Key == "Refrigerator")
                    {
                        templatedAssetGroup = AppResource.TemperatureAssets_Refrigerators;
                    }
                    else if (assetGroup.Key == "Freezer")
                    {
                        templatedAssetGroup = AppResource.TemperatureAssets_Freezers;
                    }

                    TemperatureAssetGroup tmpGroup = new TemperatureAssetGroup(templatedAssetGroup);
                    // Each group is re-sorted by the view model's Name, which is taken from
                    // DisplayName.
                    var assetVMlist = assetGroup.Value.Select(a => CreateViewModel(a, _appSettings))
                                                      .OrderBy(a => a.Name);

                    foreach (var tmpAsset in assetVMlist)
                    {
                        tmpGroup.Add(tmpAsset);
                    }

                    Assets.Add(tmpGroup);
                }
            }
        }

        private static TemperatureAssetViewModel CreateViewModel(Asset asset, IAppSettings appSettings)
        {
            // "---" stays as the shown value when the asset has no temperature property, or when
            // its value does not parse.
            var vm = new TemperatureAssetViewModel() {
                AssetId = asset.Id,
                Name = asset.DisplayName,
                Value = "---"
            };

            // get the temperature scale
            var useFahrenheit = false;
            // Any setting other than this exact string shows Celsius.
            if (appSettings.TemperatureScale == "temperature_scale_fahrenheit")
            {
                useFahrenheit = true;
            }

            var tempProp = asset.Properties.FirstOrDefault(p => p.PropertyType == "temperature");
            if (tempProp != null)
            {
                var useTemp = -100.0f;

                // The value is parsed with the invariant culture, so a stored "4.5" reads the same
                // whatever the device's locale. For example, 20 becomes "20.0 °C", or (20 * 9 / 5)
                // + 32 = "68.0 °F".
                if (float.TryParse(tempProp.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out useTemp))
                {
                    if (!useFahrenheit)
                    {
                        // centigrade, the default
                        vm.Value = string.Format("{0} °C", useTemp.ToString("0.0"));
                    }
                    else
                    {
                        // fahrenheit
                        useTemp = ((useTemp * 9) / 5) + 32;
                        vm.Value = string.Format("{0} °F", useTemp.ToString("0.0"));
                    }
                }

                // SampleDate is set even when parsing failed, so such an asset can still be
                // tapped.
                vm.SampleDate = tempProp.LastChangedUtc.ToLocalTime();
                // A reading is marked old once more than 24 hours have passed since its last
                // change.
                vm.OldDate = DateTime.UtcNow - tempProp.LastChangedUtc > (new TimeSpan(24, 0, 0));
            }

            return vm;
        }

        #endregion
    }
}
