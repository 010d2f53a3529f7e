using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// What the login pages share: the signed-in user and stores, the group's app config and what
    /// happens once sign-in succeeds.
    /// </summary>
    public class BaseLoginViewModel : BasePageViewModel
    {
        public const string ServerWebAuthLogin = "ServerWebAuthLogin";

        /// <summary>
        /// Minutes without user interaction after which the session ends, unless the group's
        /// AppConfig sets its own.
        /// </summary>
        public const int IdleSessionTimeoutMinutes = 15;

        public BaseLoginViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService)
            : base(logProvider, navigationService, false)
        {
        }

        public User User { get; protected set; }

        public IList<Store> UsersStores { get; protected set; }

        /// <summary>
        /// The app version for the page footer.
        /// </summary>
        public string VersionString => "Version " + Mvx.IoCProvider.Resolve<IAppSettings>().Version;

        /// <summary>
        /// The group's config from the server, or null when it cannot be had (no group code, no
        /// connection, an error). A fetched config is kept in the group's settings, where the login
        /// pages look up whether the group signs in with single sign-on.
        /// </summary>
        protected async Task<AppConfig> AttemptAppConfigFetch(string groupCode)
        {
            try
            {
                var client = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
                client.SetGroupCode(groupCode);
                var appConfig = await client.GetAppConfig();
                if (appConfig != null)
                {
                    var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
                    var groupAppConfigs = appSettings.GroupAppConfigs;
                    groupAppConfigs[groupCode] = appConfig;
                    appSettings.GroupAppConfigs = groupAppConfigs;
                }
                return appConfig;
            }
            catch (Exception e)
            {
                _log?.Warning($"AttemptAppConfigFetch {groupCode}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Keeps the user name (the login page's default), starts idle-session tracking with the
        /// group's config (AttemptAppConfigFetch has kept that config), registers the device for
        /// push notifications and opens the side menu with the home screen as its detail.
        /// </summary>
        protected async Task OnLoginSuccess(AppConfig appConfig)
        {
            var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            appSettings.Username = User.Username ?? string.Empty;

            Mvx.IoCProvider.Resolve<IApplication>().StartTrackingSession(appConfig?.IdleSessionTimeoutMinutes ?? IdleSessionTimeoutMinutes);

            await RegisterPushDevice(appSettings);

            await NavigationService.Navigate<MasterDetailMenuViewModel, MasterDetailMenuViewModelParams>(
                new MasterDetailMenuViewModelParams { User = User, Userstores = UsersStores });
            await NavigationService.Navigate<CentralViewModel, CentralViewModelParams>(
                new CentralViewModelParams { User = User, Userstores = UsersStores });
        }

        private async Task RegisterPushDevice(IAppSettings appSettings)
        {
            if (string.IsNullOrEmpty(appSettings.NotificationDeviceToken))
            {
                return;
            }
            try
            {
                await Mvx.IoCProvider.Resolve<ICalsaRoApiClient>().RegisterDevice(new PushDeviceRegisterRequest
                {
                    UserId = User.Id,
                    GroupCode = User.GroupCode,
                    Platform = Device.RuntimePlatform == Device.Android ? 1 : 2,
                    DeviceToken = appSettings.NotificationDeviceToken
                });
            }
            catch (Exception e)
            {
                _log?.Error("RegisterDevice: " + e.Message);
            }
        }
    }
}
