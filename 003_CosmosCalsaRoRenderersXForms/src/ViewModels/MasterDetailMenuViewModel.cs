/*
 * Runs the side menu of a master-detail page. Prepare receives the signed-in user and their
 * stores. Initialize builds the menu list and subscribes to the application so LocationName
 * follows the current location. Taps and selections go through ChangedItemCommand, which picks a
 * navigation target from each item's ViewModelType and passes the stored user and stores on to the
 * location picker, home and help pages. MvvmCross calls Prepare before Initialize, which matters
 * here because the temperature monitoring entry depends on User.GroupCode. CloseTrigger is
 * incremented on each tap and each location change, so a bound view sees a new value every time.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Essentials;

#endregion //Using

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class MasterDetailMenuViewModel : BasePageViewModel, IMvxViewModel<MasterDetailMenuViewModelParams>
    {
        #region Fields

        /// <summary>
        /// Backs SelectedMenu. MenuItemTappedCommand also writes this field directly, so both paths
        /// share one notion of the current item.
        /// </summary>
        private MenuItem _menuItem;
        private IMvxAsyncCommand<MenuItem> _onSelectedChangedCommand;
        private IMvxAsyncCommand<MenuItem> _onMenuItemTappedCommand;
        private IMvxAsyncCommand _onChangeLocationTappedCommand;
        /// <summary>
        /// Holds the subscription to app.WhenPropertyChanged that Initialize creates. It is
        /// disposed before each replacement so repeated initialisation does not stack handlers, and
        /// it is dropped on sign-out.
        /// </summary>
        private IDisposable _appPropertyObserver;

        private User User { get; set; }
        /// <summary>
        /// Set in Prepare and forwarded unchanged to the location picker and central page
        /// parameters.
        /// </summary>
        private IList<Store> Userstores { get; set; }
        private string _usersFullName = string.Empty;
        /// <summary>
        /// The number itself means nothing; only the fact that it changed is signalled to bindings.
        /// </summary>
        private int _closeTrigger;
        private string _locationName;
        private string _appVersion;
        #endregion Fields

        #region Properties

        public MasterDetailMenuViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService, false)
        {
        }

        #endregion Properties

        /// <summary>
        /// One drawer entry. ViewModelType alone decides what ChangedItemCommand does, and a null
        /// type closes this view model.
        /// </summary>
        public class MenuItem
        {
            public string Title { get; set; }
            public string Icon { get; set; }
            public Type ViewModelType { get; set; }
        }

        public IEnumerable<MenuItem> Menu { get; set; }

        public MenuItem SelectedMenu
        {
            get => _menuItem;

            set
            {
                // SetProperty returns false when the same item is assigned again, so reselecting
                // the current item triggers no navigation. Execute does not wait for the async
                // command.
                if (SetProperty(ref _menuItem, value))
                {
                    ChangedItemCommand.Execute(value);
                }
            }
        }

        public string UsersFullName
        {
            get => _usersFullName;

            set => SetProperty(ref _usersFullName, value);
        }

        public int CloseTrigger
        {
            get => _closeTrigger;
            set => SetProperty(ref _closeTrigger, value);
        }

        public string LocationName
        {
            get => _locationName;
            set => SetProperty(ref _locationName, value);
        }

        public string AppVersion
        {
            get => _appVersion;
            set => SetProperty(ref _appVersion, value);
        }

        public IMvxAsyncCommand ChangeLocationCommand
        {
            get
            {
                // Created once on first access and reused afterwards. It bumps CloseTrigger before
                // awaiting navigation to the location picker.
                return _onChangeLocationTappedCommand ??= new
                    MvxAsyncCommand(async () =>
                                 {
                                     CloseTrigger++;
                                     await ExecuteChooseLocationCommand();
                                 });
            }
        }
        public IMvxAsyncCommand<MenuItem> MenuItemTappedCommand
        {
            get
            {
                // MenuItem does not override Equals, so the check below compares references. For
                // example, tapping Home twice: the first tap stores the item and navigates to
                // CentralViewModel, and the second only increments CloseTrigger.
                return _onMenuItemTappedCommand ??= new
                           MvxAsyncCommand<MenuItem>(async (item) =>
                                 {
                                     if (item == null) return;
                                     CloseTrigger++;
                                     if (_menuItem != item)
                                     {
                                         // Writes the field rather than going through
                                         // SelectedMenu, so the setter's own ChangedItemCommand
                                         // call does not run and navigation happens once, awaited
                                         // on the next line.
                                         SetProperty(ref _menuItem, item);
                                         await ChangedItemCommand.ExecuteAsync(item);
                                     }
                                 });
            }
        }

        public IMvxAsyncCommand<MenuItem> ChangedItemCommand
        {
            get
            {
                // Dispatches on exact Type equality, so a subclass of a listed view model falls
                // through to the generic Navigate(type) branch. The explicit cases are checked
                // first, then null, then everything else.
                return _onSelectedChangedCommand ??= new
                           MvxAsyncCommand<MenuItem>(async (item) =>
                                 {
                                     if (item == null) return;

                                     var type = item.ViewModelType;
                                     if (type == typeof(LocationPickerViewModel))
                                     {
                                         await ExecuteChooseLocationCommand();
                                     }
                                     else if (type == typeof(CentralViewModel))
                                     {
                                         await ExecuteCentralCommand();
                                     }
                                     else if (type == typeof(HelpViewModel))
                                     {
                                         await NavigationService.Navigate<HelpViewModel, HelpViewModelParams>(new HelpViewModelParams { User = User });
                                     }
                                     else if (type == typeof(TemperatureMonitoringViewModel))
                                     {
                                         var app = Mvx.IoCProvider.Resolve<IApplication>();

                                         // StoreId falls back to 0 when the application has no
                                         // current location.
                                         await NavigationService
                                               .Navigate<TemperatureMonitoringViewModel, TemperatureMonitoringViewModelParams>(new TemperatureMonitoringViewModelParams
                                                       {StoreId = app.CurrentLocation?.Id ?? 0, Title = AppResource.Location_TemperatureMonitoring});
                                     }
                                     else if (type == typeof(LoginViewModel))
                                     {
                                         // Stops the location subscription before signing out, so
                                         // LocationName no longer reacts after logout.
                                         if (Mvx.IoCProvider.Resolve<IApplication>() != null)
                                         {
                                             _appPropertyObserver?.Dispose();
                                             _appPropertyObserver = null;
                                         }
                                        
                                         await SignOut();
                                     }
                                     else if (type == null)
                                     {
                                         // An item with no ViewModelType closes this menu view
                                         // model instead of opening a page.
                                         await NavigationService.Close(this);
                                     }
                                     else
                                     {
                                         // Any other type, such as ExtrasViewModel in the base
                                         // menu, is opened without parameters.
                                         await NavigationService.Navigate(type);
                                     }
                                 });
            }
        }

        private async Task SignOut()
        {
            // Sign-out is delegated to the application object, which is handed the navigation
            // service to use.
            await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(NavigationService);
        }

        private async Task ExecuteChooseLocationCommand()
        {
            var param = new LocationPickerViewModelParams(User, Userstores);
            await NavigationService.Navigate<LocationPickerViewModel, LocationPickerViewModelParams>(param);
        }

        private async Task ExecuteCentralCommand()
        {
            var param = new CentralViewModelParams {User = User, Userstores = Userstores};
            await NavigationService.Navigate<CentralViewModel, CentralViewModelParams>(param);
        }

        public override Task Initialize()
        {
            IApplication app = Mvx.IoCProvider.Resolve<IApplication>();
            IAppSettings appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();

            // Sets the current name once up front, because the subscription below only fires on
            // later changes.
            LocationName = app.CurrentLocation?.Name;
            
            _appPropertyObserver?.Dispose();
            // Only notifications named CurrentLocation refresh LocationName; all other property
            // names are ignored.
            _appPropertyObserver = app.WhenPropertyChanged.Subscribe((propName) =>
                                 {
                                     if (propName == nameof(app.CurrentLocation))
                                     {
                                         LocationName = app.CurrentLocation?.Name;
                                     }
                                 });

            AppVersion = appSettings.Version;
            
            // The base order is Home, Extras, Help, Sign out. Extras has no Icon, so it stays
            // null.
            var baseMenu = new List<MenuItem>( new []
                              {
                                  new MenuItem
                                      {Title = AppResource.Main_Home, ViewModelType = typeof(CentralViewModel), Icon = "ic_home_white.png"},
                                  new MenuItem
                                      {Title = AppResource.Main_Extras, ViewModelType = typeof(ExtrasViewModel)},
                                  new MenuItem {Title = AppResource.Main_Help, ViewModelType = typeof(HelpViewModel), Icon = "ic_help_outline_white.png"},
                                  new MenuItem
                                      {Title = AppResource.Main_SignOut, ViewModelType = typeof(LoginViewModel), Icon = "ic_power_settings_new_white.png"}
                              });
            
            // Check remote configuration to see whether we should show temperature monitoring...
            if (User?.GroupCode != null && appSettings.GroupAppConfigs.ContainsKey(User.GroupCode))
            {
                // Applies only when User has a group code that appears in GroupAppConfigs with the
                // flag set; otherwise the base menu stays as it is.
                if (appSettings.GroupAppConfigs[User.GroupCode].ShowTemperatureMonitoring)
                {
                    // Index 1 places the entry right after Home, giving Home, Temperature
                    // monitoring, Extras, Help, Sign out.
                    baseMenu.Insert(1, new MenuItem
                            {Title = AppResource.Location_TemperatureMonitoring, ViewModelType = typeof(TemperatureMonitoringViewModel), Icon = "if_remote_monitor.png"});
                }
            }

            Menu = baseMenu;
            return base.Initialize();
        }

        private async Task App_IdleSessionWillEnd(object sender, EventArgs e)
        {
            // Signs out the same way as the Sign out menu entry.
            await SignOut();
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
        }

        public override void ViewDestroy(bool viewFinishing)
        {
            base.ViewDestroy(viewFinishing);

        }

        /// <summary>
        /// Expects p and p.User to be non-null.
        /// </summary>
        public void Prepare(MasterDetailMenuViewModelParams p)
        {
            User = p.User;
            // Falls back to Username only when FullName is null; an empty FullName is kept as it
            // is.
            UsersFullName = User.FullName ?? User.Username;
            Userstores = p.Userstores;
        }

        /// <summary>
        /// Does the same location refresh as the Initialize subscription, but driven by standard
        /// PropertyChangedEventArgs, and only when the sender is an IApplication.
        /// </summary>
        private void App_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IApplication.CurrentLocation))
            {
                if ( sender is IApplication app)
                {
                    LocationName = app.CurrentLocation?.Name;
                }
            }
        }
    }
}
