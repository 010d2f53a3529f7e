/*
 * Lets a signed-in user pick one of their stores, showing recently used stores and stores that
 * have top-level checklists in progress, and closes with the chosen store id as its result.
 * Prepare must run before Initialize because Refresh reads User and Userstores. Whether a store is
 * tapped directly or chosen from the full list, it becomes the application's current location and
 * is recorded as recent before the picker closes. An idle session logs the user out.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.Questionare;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class LocationPickerViewModelParams
    {
        public LocationPickerViewModelParams(User user, IList<Store> stores)
        {
            User = user;
            Userstores = stores;
        }

        public User User { get; set; }
        public IList<Store> Userstores { get; set; }
    }
    /// <summary>
    /// The int result is a store id; a result of 0 from the full list means nothing was chosen.
    /// </summary>
    public class LocationPickerViewModel : BasePageViewModel, IMvxViewModel<LocationPickerViewModelParams, int>
    {
        private IMvxAsyncCommand _allLocationsCommand;

        public ObservableCollection<LocationViewModel> InProgressLocations { get; private set; }

        public ObservableCollection<LocationViewModel> RecentLocations { get; private set; }

        public User User { get; private set; }

        public IList<Store> Userstores { get; private set; }

        private MvxAsyncCommand<LocationViewModel> _selectedLocationCommand;

        public LocationPickerViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService)
            : base(logProvider, navigationService, true)
        {
            // Both collections are created once and refilled in place by Refresh.
            RecentLocations = new ObservableCollection<LocationViewModel>();
            InProgressLocations = new ObservableCollection<LocationViewModel>();
        }

        /// <summary>
        /// Must run before Initialize, which calls Refresh.
        /// </summary>
        public void Prepare(LocationPickerViewModelParams p)
        {
            User = p.User;
            Userstores = p.Userstores;
        }

        public override Task Initialize()
        {
            Title = XForms.Resources.AppResource.Main_Select_Location;

            Refresh();

            return base.Initialize();
        }


        protected override async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);

            var app = MvvmCross.Mvx.IoCProvider.Resolve<IApplication>();
            // Runs after the base handling, then logs out through the application.
            await app.DoLogout(NavigationService);
        }

        public void Refresh()
        {
            // Recent stores
            var appSettings = MvvmCross.Mvx.IoCProvider.Resolve<IAppSettings>();
            var recentIds = appSettings.RecentStoreIds;
            var recentStores = Userstores.Where(s => recentIds.Contains(s.Id)).Select(
                s => new LocationViewModel(s, 0)).ToList();

            // Join keeps the order of recentIds and drops ids that aren't among the user's stores.
            // Example: recentIds [7, 3, 9] and stores {3, 7} give [7, 3]. The count shown is 0.
            recentStores = recentIds.Join(Userstores, r => r, s => s.Id, (r, s) => new LocationViewModel(s, 0)).ToList();
            if (recentStores.Any())
            {
                RecentLocations.Clear();

                foreach (var store in recentStores)
                {
                    RecentLocations.Add(store);
                }
            }
            else
            {
                RecentLocations.Clear();
            }

            // Stores in progress
            var inProgressChecklists = Checklist.All().Where(c => c.UserId == User.Id && c.ParentLiveHeaderId == null).GroupBy(c => c.StoreId).ToDictionary(g => g.Key, g => g.ToList());
            if (inProgressChecklists.Any())
            {
                // Stores that have checklists but aren't in Userstores are not shown.
                var inProgressStores = Userstores.Where(s => inProgressChecklists.Keys.Contains(s.Id)).Select(
                    s => new LocationViewModel(s, inProgressChecklists[s.Id].Count)).ToList();

                InProgressLocations.Clear();

                foreach (var store in inProgressStores)
                {
                    InProgressLocations.Add(store);
                }
            }
            else
            {
                InProgressLocations.Clear();
            }
        }

        public IMvxAsyncCommand AllLocationsCommand
        {
            get
            {
                return _allLocationsCommand ?? (_allLocationsCommand = new MvxAsyncCommand(async () =>
                {
                    var p = new LocationsListViewModelParams(User, Userstores);
                    var chosenStoreId = await NavigationService.Navigate<LocationsListViewModel, LocationsListViewModelParams, int>(p);
                    // A 0 result means the list closed without a choice, so the picker stays open.
                    if (chosenStoreId != 0)
                    {
                        ChosenStore(chosenStoreId);
                        await this.Close(chosenStoreId);
                    }
                }));
            }
        }

        public MvxAsyncCommand<LocationViewModel> SelectedLocationCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                _selectedLocationCommand = _selectedLocationCommand ?? new MvxAsyncCommand<LocationViewModel>(LocationTapped);
                return _selectedLocationCommand;
            }
        }

        public async Task LocationTapped(LocationViewModel location)
        {
            ChosenStore(location.StoreId);
            await Close(location.StoreId);
        }

        private void ChosenStore(int storeId)
        {
            var app = MvvmCross.Mvx.IoCProvider.Resolve<IApplication>();
            // Becomes null if the id isn't among the user's stores.
            app.CurrentLocation = Userstores.FirstOrDefault(s => s.Id == storeId);
            var appSettings = MvvmCross.Mvx.IoCProvider.Resolve<IAppSettings>();
            appSettings.RecordRecentStore(storeId);
        }

        public async Task Close(int chosenStoreId)
        {
            // The id is returned to whoever awaited the navigation to this picker.
            await NavigationService.Close(this, chosenStoreId);
        }



    }

}
