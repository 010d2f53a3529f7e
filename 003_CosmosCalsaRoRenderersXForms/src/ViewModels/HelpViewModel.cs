/*
 * Help page that composes a support email. Prepare stores the logged-in user. EmailSupportCommand
 * then checks that email can be sent and shows instructions. It then builds a subject carrying the
 * group code and a body with user, app version, platform and OS version. When the group has its
 * own support address, mail goes there with no attachment. Otherwise the default address is used,
 * an extra intro line is added, and the local database file is attached.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Essentials;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class HelpViewModelParams
    {
        public User User { get; set; }
    }

    public class HelpViewModel : BasePageViewModel, IMvxViewModel<HelpViewModelParams>
    {
        public User User { get; private set; }

        public HelpViewModel(IMvxLogProvider logProvider,
            IMvxNavigationService navigationService) : base(logProvider, navigationService, true)
        {
            EmailSupportCommand = new MvxAsyncCommand(async () => await EmailSupportAsync());
        }

        /// <summary>
        /// The parameter object must not be null; the User stored here is read later when the email
        /// body is built.
        /// </summary>
        public void Prepare(HelpViewModelParams p)
        {
            User = p.User;
        }

        protected async override Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);

            await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(NavigationService);
        }

        public IMvxAsyncCommand EmailSupportCommand { get; private set; }

        async Task EmailSupportAsync()
        {
            var emailService = Mvx.IoCProvider.Resolve<IEmailService>();
            var userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
            var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            var groupCode = appSettings.GroupCode;

            // Without a mail setup, the method shows an alert and stops before reading any config
            // or user details.
            if (!emailService.CanSendEmail())
            {
                await userDialogs.AlertAsync(AppResource.Help_EmailNotConfigured);
                return;
            }

            AppConfig appConfig = null;

            // A missing group code leaves appConfig null, and a config without an address also
            // yields null. Either way the default recipient and attachment are used.
            if (appSettings.GroupAppConfigs.ContainsKey(groupCode))
            {
                appConfig = appSettings.GroupAppConfigs[groupCode];
            }

            var altSupportEmail = appConfig?.SupportEmailAddress;

            // Awaiting the alert means the compose step starts only after it is dismissed.
            await userDialogs.AlertAsync(AppResource.Help_EmailInstructions);

            Mvx.IoCProvider.Resolve<IApplication>();

            // The subject carries the current group code in brackets.
            var appIdAndVersion = $"[{groupCode}] BrandM8 App support request";

            // Attachment source.
            var dbPath = Cosmos.CalsaRo.Renderers.SmartCore.DB.Database.FilePath();

            // Email recipient.
            var supportEmailAddress = altSupportEmail ?? "support@helpdesk.example";

            StringBuilder emailBody = new StringBuilder();

            if (altSupportEmail == null)
            {
                emailBody.Append("Here's the device's local database, details follow.\n\n");
            }

            // User must have been set in Prepare.
            emailBody.AppendFormat("Logged in as: {0} ({1})\n",
            User.Username, User.GroupCode);

            // Version and build come from Xamarin.Essentials version tracking.
            var appVersion = $"{VersionTracking.CurrentVersion} ({VersionTracking.CurrentBuild})";

            emailBody.AppendFormat("App Version: {0}\n", appVersion);
            emailBody.AppendFormat("Platform: {0}\n", DeviceInfo.Platform);
            emailBody.AppendFormat("OS Version: {0}\n", DeviceInfo.Version);
            emailBody.Append("-------\n");

            // The database path is passed only for the default recipient; null means nothing is
            // attached.
            emailService.ComposeAndSendEmail(
                appIdAndVersion, new [] { supportEmailAddress }, emailBody.ToString(), altSupportEmail == null ? dbPath : null);
        }
    }
}
