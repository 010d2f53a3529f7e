/*
 * Shows the user's stores as a sorted, searchable list and returns the chosen store id when the
 * page closes. Prepare receives the user and the stores from the navigation parameters. Initialize
 * then builds the list through RefreshUI, which needs _stores to be set. Each change to SearchText
 * runs SearchCommand, which rebuilds the list. Tapping a row records the store as the
 * application's current location and closes the page with that store's id as the result. An
 * idle-session message logs the user out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using MvvmCross.Logging;
using MvvmCross;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class LocationsListViewModel : BasePageViewModel, IMvxViewModel<LocationsListViewModelParams, int>
    {
        public ObservableCollection<LocationViewModel> Locations { get; private set; }
        public User User { get; private set; }
        IList<Store> _stores;

        MvxAsyncCommand<LocationViewModel> _selectedLocationCommand;

        string _searchText = string.Empty;
        MvxCommand _searchCommand;

        public LocationsListViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService, true)
        {
        }

        /// <summary>
        /// Must run before Initialize, because RefreshUI dereferences _stores and would throw if it
        /// were still null.
        /// </summary>
        public void Prepare(LocationsListViewModelParams p)
        {
            Title = Resources.AppResource.Locations_Locations;
            User = p.User;
            _stores = p.Stores;
        }

        public override async Task Initialize()
        {
            RefreshUI();
            await base.Initialize();
        }

        protected override async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);
            await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(NavigationService);
        }

        public void RefreshUI()
        {
            // SearchText is never null, because its setter turns null into an empty string. The
            // whole collection is replaced rather than edited, so the Locations notification below
            // is what makes the view update.
            if (SearchText == string.Empty)
            {
                Locations = new ObservableCollection<LocationViewModel>(_stores.OrderBy(s => s.Name).Select(s => new LocationViewModel(s)));
            }
            else
            {
                // The match is a case-insensitive substring test. For example, "mar" matches
                // "Downtown Market", and the results are still ordered by name. Rows built here
                // always get an item count of 0.
                Locations = new ObservableCollection<LocationViewModel>(_stores.Where(s => s.Name.ToLower().Contains(SearchText.ToLower())).OrderBy(s => s.Name).Select(s => new LocationViewModel(s)));
            }
            RaisePropertyChanged(() => Locations);
            RaisePropertyChanged(() => User);
        }

        public async Task Close(int chosenStoreId)
        {
            await NavigationService.Close(this, chosenStoreId);
        }

        public MvxAsyncCommand<LocationViewModel> SelectedLocationCommand
        {
            get
            {
                _selectedLocationCommand = _selectedLocationCommand ?? new MvxAsyncCommand<LocationViewModel>(this.LocationTapped);
                return _selectedLocationCommand;
            }
        }


        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText != value)
                {
                    // Storing null as an empty string keeps the empty-search branch of RefreshUI
                    // reachable. The search runs on every change, one keystroke at a time.
                    SetProperty(ref _searchText, value ?? string.Empty);
                    if (SearchCommand.CanExecute())
                    {
                        SearchCommand.Execute();
                    }
                }
            }
        }
        public MvxCommand SearchCommand => _searchCommand = _searchCommand ?? new MvxCommand(() => { ExecuteSearchCommand(); });

        public async Task LocationTapped(LocationViewModel location)
        {
            // FirstOrDefault leaves CurrentLocation null if no store has the tapped id. The page
            // still closes with that id.
            Mvx.IoCProvider.Resolve<IApplication>().CurrentLocation = _stores.FirstOrDefault(s => s.Id == location.StoreId);
            await NavigationService.Close(this, location.StoreId);
        }


        void ExecuteSearchCommand()
        {
            RefreshUI();
        }
    }
}
