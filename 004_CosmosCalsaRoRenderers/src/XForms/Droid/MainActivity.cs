/*
 * Serves as the Android launcher activity for a Xamarin.Forms app built on MvvmCross. OnCreate
 * sets up services, platform libraries and the local database, then runs version-gated migrations
 * and preference rewrites that rely on VersionTracking having been started earlier in the same
 * method. The hardware back button walks the presenter's current page tree from the top down. Each
 * resume reads device-management restrictions into AppSettings and shared preferences. User
 * touches extend the session through SessionManager, and session expiry is passed on to the shared
 * IApplication.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Preferences;
using Android.OS;

using Plugin.Permissions;
using Plugin.FirebasePushNotification;
using Plugin.CurrentActivity;
using Xamarin.Essentials;
using Acr.UserDialogs;
using MvvmCross.Forms.Platforms.Android.Views;
using Xamarin.Forms;
using MvvmCross;
using System.Collections.Generic;
using MvvmCross.Forms.Presenters;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
	/// <summary>
	/// SingleInstance keeps one activity instance, and the listed configuration changes stop
	/// Android from recreating the activity on rotation or resize.
	/// </summary>
	[Activity(
        LaunchMode = LaunchMode.SingleInstance,
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize |
               ConfigChanges.Orientation,
        Label = "BrandM8",
        Icon = "@drawable/icon",
        Theme = "@style/MyTheme")]
    public class MainActivity : MvxFormsAppCompatActivity<Setup, App, FormsApp>
    {
        protected override void OnCreate(Bundle bundle)
        {
            // These layout resources are assigned before base.OnCreate, which inflates the tab bar
            // and toolbar from them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            Startup.Init(Setup.ConfigureServices, Setup.ConfigureSerilog);

            base.OnCreate(bundle);

			// Essentials must be initialised before VersionTracking.Track runs two lines below.
			global::Xamarin.Essentials.Platform.Init(this, bundle);
            CrossCurrentActivity.Current.Activity = this;
			// Records the current version and build so the first-launch checks later in OnCreate
			// and in DoDatabaseMigrations give correct answers.
			VersionTracking.Track();

            // With readAgain false, the XML defaults are written only once, so values the user has
            // already set are not overwritten.
            PreferenceManager.SetDefaultValues(this, Resource.Xml.advanced_preferences, false);

            global::Xamarin.Forms.Forms.Init(this, bundle);
			ZXing.Net.Mobile.Forms.Android.Platform.Init();
			UserDialogs.Init(this);


            // The database is opened in the documents folder and must be initialised before
            // DoDatabaseMigrations runs.
            Database.Init(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), null);

            // Any exception from a migration is swallowed, so startup continues either way.
            try
            {
                DoDatabaseMigrations();
            }
            catch
            {
            }

			// Runs only on the first launch of version 2.2.0, where a stored "blue2" probe type is
			// switched to "ble". A missing key reads back as the "ble" default, so nothing is
			// written.
			if (VersionTracking.IsFirstLaunchForVersion("2.2.0"))
			{
				var prefs = PreferenceManager.GetDefaultSharedPreferences(this);

				if (prefs.GetString("temperature_probetype", "temperature_probetype_ble") == "temperature_probetype_blue2")
				{
					var pEditor = prefs.Edit();
					pEditor.PutString("temperature_probetype", "temperature_probetype_ble");
					pEditor.Apply();
				}
			}

            SessionManager.Instance.OnSessionExpired += HandleSessionExpired;

			// Passes the launch intent to the push plugin so a notification that opened the app
			// gets handled.
			FirebasePushNotificationManager.ProcessIntent(this, Intent, true);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            // The result goes to every library in turn, so a permission request started by any of
            // them can complete.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            global::Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            ZXing.Net.Mobile.Forms.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override async void OnBackPressed()
        {
            IEnumerable<Page> tree = Mvx.IoCProvider.Resolve<IMvxFormsPagePresenter>().CurrentPageTree;

            // from the top-most page down, the first one that handles the back press wins
            for (int i = tree.Count() - 1; i >= 0; i--)
            {
                var page = tree.ElementAt(i);

                // On a navigation page, an open modal is closed first, and that alone uses up the
                // back press.
                if (page is NavigationPage navigationPage)
                {
                    if (navigationPage.Navigation.ModalStack.Count > 0)
                    {
                        await navigationPage.Navigation.PopModalAsync();
                        return;
                    }
                    // The page is asked to handle back only when something sits above the root.
                    // For a stack of one page the loop moves down the tree instead.
                    if (navigationPage.Navigation.NavigationStack.Count > 1 && page.SendBackButtonPressed())
                    {
                        return;
                    }
                }
                else if (page.SendBackButtonPressed())
                    return;
            }
            // When no page handles the press, for example a tree holding only a root page, the
            // task moves to the background and the activity is not finished.
            MoveTaskToBack(true);
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnUserLeaveHint()
        {
            base.OnUserLeaveHint();
        }

        protected override void OnResume()
        {
            base.OnResume();

            var mvxApp = Mvx.IoCProvider.Resolve<IApplication>();

            var sessionExpired = mvxApp?.SessionHasTimedOut ?? false;

            // Restrictions are read again on every resume, so values changed by the device
            // administrator while the app was in the background are applied. The pattern match
            // also skips a null service.
            if (GetSystemService(RestrictionsService) is RestrictionsManager restrictionsManager)
            {
                System.Console.WriteLine("MDM: Got RestrictionsManager");
                SetRestrictions(restrictionsManager);
            }
        }

        public override void OnUserInteraction()
        {
            base.OnUserInteraction();
            // Every touch resets the timer, so the expiry event fires only after the user has been
            // inactive.
            SessionManager.Instance.ExtendSession();
        }

        private void HandleSessionExpired(object sender, EventArgs e)
        {
			Mvx.IoCProvider.Resolve<IApplication>().OnIdleSessionWillEnd();
		}

        private void SetRestrictions(RestrictionsManager restrictionsManager)
        {
            var appRestrictions = restrictionsManager.ApplicationRestrictions;

            // A null bundle means no restrictions apply, and none of the keys below are read.
            if (appRestrictions != null)
            {
                System.Console.WriteLine("MDM: Got ApplicationRestrictions");

                if (appRestrictions.ContainsKey("group_code"))
                {
                    var groupCode = appRestrictions.GetString("group_code");

                    System.Console.WriteLine("MDM: group_code " + groupCode);

                    // An empty group code is ignored, which leaves the current setting as it is.
                    if (groupCode != "")
                    {
                        var settings = new AppSettings();
                        settings.GroupCode = groupCode;
                    }
                }

                if (appRestrictions.ContainsKey("temperature_scale"))
                {
                    var temperatureScale = appRestrictions.GetString("temperature_scale");
                    System.Console.WriteLine("MDM: temperature_scale " + temperatureScale);

                    if (temperatureScale == "temperature_scale_fahrenheit")
                    {
                        var pEditor = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).Edit();
                        pEditor.PutString("temperature_scale", "temperature_scale_fahrenheit");
                        pEditor.Apply();
                    }
                    else if (temperatureScale == "temperature_scale_celsius" || 
                             temperatureScale == "temperature_scale_celcius")
                    {
                        var pEditor = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).Edit();
                        pEditor.PutString("temperature_scale", "temperature_scale_celcius");
                        pEditor.Apply();
                    }
                }

                if (appRestrictions.ContainsKey("temperature_probe_stay_connected"))
                {
                    var tempProbeStayConnected = appRestrictions.GetBoolean("temperature_probe_stay_connected");
                    System.Console.WriteLine("MDM: temperature_probe_stay_connected: " + tempProbeStayConnected.ToString());
                    var settings = new AppSettings();
                    settings.TemperatureProbeStayConnected = tempProbeStayConnected;
                }

                if (appRestrictions.ContainsKey("use_sso"))
                {
                    var useSso = appRestrictions.GetBoolean("use_sso");
                    System.Console.WriteLine("MDM: use_sso: " + useSso.ToString());
                    var settings = new AppSettings();
                    settings.UseSsoForLogin = useSso;
                }
            }
        }

        void DoDatabaseMigrations()
        {
            var MIN_VERSION_CAN_CANCEL = "1.9.6";
            var MIN_VERSION_FOLLOWUP_TYPE = "2.0.0";

            // Migrations are considered only on the first launch of a new version. Running exactly
            // 1.9.6 or 2.0.0 applies that version's migration directly.
            if (VersionTracking.IsFirstLaunchForCurrentVersion)
            {
                // If for version to upgrade to, run migrations
                if (VersionTracking.CurrentVersion == MIN_VERSION_CAN_CANCEL)
                {
                    Database.Migrate("001_Checklist_CanCancel");
                }
                else if (VersionTracking.CurrentVersion == MIN_VERSION_FOLLOWUP_TYPE)
                {
                    Database.Migrate("002_ChecklistCandidate_FollowUpType");
                }

                // The checks below cover upgrades that jumped past a migration version. Going from
                // 1.9.0 to 2.1.0 matches neither version above, and 1.9.6 and 2.0.0 are both
                // missing from the history. If HasSkippedVersion reports each one as skipped,
                // migration 001 runs and then 002.
                if (!VersionTracking.VersionHistory.Contains(MIN_VERSION_CAN_CANCEL) && App.HasSkippedVersion(MIN_VERSION_CAN_CANCEL))
                {
                    // Running a version before MIN_VERSION_CAN_CANCEL, or just plain skipped the version so force migration
                    Database.Migrate("001_Checklist_CanCancel");
                }

                if (!VersionTracking.VersionHistory.Contains(MIN_VERSION_FOLLOWUP_TYPE) && App.HasSkippedVersion(MIN_VERSION_FOLLOWUP_TYPE))
                {
                    // Running a version before MIN_VERSION_FOLLOWUP_TYPE, or just plain skipped the version so force migration
                    Database.Migrate("002_ChecklistCandidate_FollowUpType");
                }
            }

            // A new build of the same version also counts, so stored API keys are cleared after
            // any upgrade.
            if (VersionTracking.IsFirstLaunchForCurrentVersion || VersionTracking.IsFirstLaunchForCurrentBuild)
            {
                // Clear api keys on any upgrade
                User.ClearApiKeys();
            }
        }
    }
}
