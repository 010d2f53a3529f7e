/*
 * Sets up and runs the application object: Initialize registers services with the MvvmCross
 * container, moves older login settings onto the single SSO flag, picks the first screen and
 * applies the device culture, and Startup then starts analytics and crash reporting and keeps the
 * stored push token current. The instance registers itself as IApplication, so other code reaches
 * the idle-session, logout and current-location members through the container. Idle timeouts flow
 * from SessionManager into OnIdleSessionWillEnd, which either publishes an IdleSessionMessage or
 * keeps a flag that SessionHasTimedOut exposes. Property changes go through one private event that
 * both the INotifyPropertyChanged event and the WhenPropertyChanged observable wrap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources;
using Cosmos.CalsaRo.Renderers.SmartCore.DataSources;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Microsoft.AppCenter;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.FirebasePushNotification;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class App : MvxApplication, IApplication, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved at the end of Initialize; OnIdleSessionWillEnd publishes through it, so that
        /// method must not run before Initialize.
        /// </summary>
        MvvmCross.Plugin.Messenger.IMvxMessenger _messenger;
        Store _currentStore = null;

        public override void Initialize()
        {
            base.Initialize();
            // The factory runs once, on first resolve, and every later resolve returns that same
            // UserDialogs.Instance.
            Mvx.IoCProvider.RegisterSingleton<IUserDialogs>(() => { return UserDialogs.Instance; } );
            // Registering this instance lets view models reach the session, logout and
            // CurrentLocation members through IApplication.
            Mvx.IoCProvider.RegisterSingleton<IApplication>(() => this);
            // RegisterType builds a new instance on each resolve, unlike the two singletons above.
            Mvx.IoCProvider.RegisterType<IChecklistsDataSourceFactory, ChecklistsDataSourceFactory>();
            Mvx.IoCProvider.RegisterType<IOfflineCache, OfflineCache>();
            Mvx.IoCProvider.RegisterType<IPhotoManager, PhotoManager>();
            Mvx.IoCProvider.RegisterType<ITranslator, Translator>();
            Mvx.IoCProvider.RegisterType<ITracker, AppCenterTracker>();
            Mvx.IoCProvider.RegisterType<IStoreVariablesDataSource, StoreVariablesDataSource>();
            Mvx.IoCProvider.RegisterType<IMvxCommandHelper, MvxStrongCommandHelper>();
            IAppSettings appSettings = null;
            // Resolve throws when no IAppSettings is registered; the exception is swallowed so
            // appSettings stays null, and the start screen below then falls back to
            // LoginViewModel.
            try
            {
                appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            }
            catch(Exception) { }
            //Legacy compatability code - UseLorrevexLogin and UseServerHostedLogin now merged into one setting
            if(appSettings != null && (appSettings.UseServerHostedLogin || appSettings.UseLorrevexLogin))
            {
                // Clearing both old flags means this block does not trigger again for the same
                // settings object.
                appSettings.UseSsoForLogin = true;
                appSettings.UseServerHostedLogin = false;
                appSettings.UseLorrevexLogin = false;
            }
            if(appSettings != null && appSettings.UseSsoForLogin)
                RegisterAppStart<ServerHostedLoginViewModel>();
            else
                RegisterAppStart<LoginViewModel>();

            // Culture is applied only on iOS and Android; if ILocalise cannot be resolved or read,
            // the error is ignored and resource lookups keep the default culture.
            if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android")
            {
                try
                {
                    ILocalise loc = Mvx.IoCProvider.Resolve<ILocalise>();
                    System.Globalization.CultureInfo ci = loc.GetCurrentCultureInfo();
                    Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Culture = ci;
                    loc.SetLocale(ci);
                }
                catch(Exception) { }
            }

            _messenger = Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>();
        }


        public override Task Startup()
        {
            // Analytics and crash reporting start with per-platform identifiers before the base
            // startup runs.
            AppCenter.Start("android=<android-app-secret>;" +
                   "ios=<ios-app-secret>;",
                   typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
            // Keeps NotificationDeviceToken equal to the latest push token; with no settings
            // registered the refresh is ignored, and the setter runs only when the token differs.
            CrossFirebasePushNotification.Current.OnTokenRefresh += (s, p) =>
            {
                IAppSettings appSettings;
                if(!Mvx.IoCProvider.TryResolve<IAppSettings>(out appSettings))
                    return;
                if(appSettings.NotificationDeviceToken != p.Token)
                {
                    appSettings.NotificationDeviceToken = p.Token;
                }
            };

            CrossFirebasePushNotification.Current.OnNotificationReceived += (s, p) =>
            {
            };

            CrossFirebasePushNotification.Current.OnNotificationOpened += (s, p) =>
            {
                foreach (System.Collections.Generic.KeyValuePair<string, object> data in p.Data)
                {
                }
            };

            return base.Startup();

        }

        public override void Reset()
        {
            base.Reset();
        }

        /// <summary>
        /// Setting raises PropertyChanged for CurrentLocation only when the new store differs by
        /// object.Equals; DoLogout resets it to null.
        /// </summary>
        public Store CurrentLocation
        {
            get
            {
                return _currentStore;
            }
            set
            {
                SetProperty<Store>(ref _currentStore, value);
            }

        }

        /// <summary>
        /// Set when an idle timeout fires with no IdleSessionMessage subscriber, so a screen that
        /// subscribes later can read SessionHasTimedOut; starting or stopping tracking clears it.
        /// </summary>
        bool _sessionTimedOutMissed = false;
        public bool SessionHasTimedOut
        {
            get { return _sessionTimedOutMissed; }
        }

        bool _doneAppUpdateCheck = false;
        public bool DoneAppUpdateCheck 
        {
            get { return _doneAppUpdateCheck; }
            set { _doneAppUpdateCheck = value; }
        }

        bool _isTrackingSessionIdleTime = false;
        /// <summary>
        /// Converts minutes to the SessionManager duration, e.g. 15 gives a 15-minute TimeSpan,
        /// then starts tracking and clears any missed-timeout flag.
        /// </summary>
        public void StartTrackingSession(int timeoutMinutes)
        {
            SessionManager.Instance.SessionDuration = TimeSpan.FromMinutes(timeoutMinutes);
            SessionManager.Instance.StartTrackSession();
            _sessionTimedOutMissed = false;
            _isTrackingSessionIdleTime = true;
        }

        public void StopTrackingSession()
        {
            SessionManager.Instance.EndTrackSession();
            _sessionTimedOutMissed = false;
            _isTrackingSessionIdleTime = false;
        }

        /// <summary>
        /// Logs the timeout, then notifies current subscribers or, when there are none, records it
        /// in the missed flag.
        /// </summary>
        public void OnIdleSessionWillEnd()
        {
            ITracker tracker = Mvx.IoCProvider.Resolve<ITracker>();
            tracker.Track("IdleSessionTimeout", new Dictionary<string, string>());
            if (_messenger.HasSubscriptionsFor<IdleSessionMessage>())
            {
                _messenger.Publish<IdleSessionMessage>(new IdleSessionMessage(this));
            }
            else
            {
                _sessionTimedOutMissed = true;

            }
        }

        /// <summary>
        /// Pops to the root and dismisses the HUD first, disconnects the temperature probe unless
        /// ProbeType is temperature_probetype_none, clears the API client's stored auth, navigates
        /// to the login screen chosen by the same UseSsoForLogin rule as Initialize, and finally
        /// clears CurrentLocation.
        /// </summary>
        public async Task DoLogout(IMvxNavigationService navigationService)
        {
            IHud hud = Mvx.IoCProvider.Resolve<IHud>();
            await navigationService.ChangePresentation(new MvxPopToRootPresentationHint(animated: true));
            hud.Dismiss();

            IAppSettings appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            if(appSettings.ProbeType != "temperature_probetype_none")
            {
                ITemperatureProbeManager mgr = Mvx.IoCProvider.Resolve<ITemperatureProbeManager>();
                await mgr?.DisconnectAsync();
            }
            ICalsaRoApiClient client = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
            client.ClearGlobalAuth();

            Type vmType = typeof(LoginViewModel);
            if(appSettings?.UseSsoForLogin == true)
            {
                vmType = typeof(ServerHostedLoginViewModel);
            }
            await navigationService.Navigate(vmType);

            CurrentLocation = null;
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal; CallerMemberName fills
        /// propertyName with the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The interface event and WhenPropertyChanged both attach to this one private event, so
        /// OnPropertyChanged reaches both kinds of listener.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }
        private event PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// Each subscription adds a handler to _propertyChanged and disposing it removes that
        /// handler; each change yields only the property name.
        /// </summary>
        public IObservable<string> WhenPropertyChanged
        {
            get
            {
                return from ev in Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                        h => _propertyChanged += h,
                        h => _propertyChanged -= h)
                       select ev.EventArgs.PropertyName;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local before the null check keeps a handler removed
            // between check and call from causing a null invocation.
            PropertyChangedEventHandler handler = _propertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True only when this is not the first launch, a previous version is recorded, and it is
        /// lower than versionNumtoCheck: previous 1.2.0 with check 1.3.0 gives true, while equal
        /// versions or a string that fails to parse give false.
        /// </summary>
        public static bool HasSkippedVersion(String versionNumtoCheck)
        {
            //skipping will have meant we missed at least an update modal being displayed
            if (!VersionTracking.IsFirstLaunchEver && !String.IsNullOrEmpty(VersionTracking.PreviousVersion))
            {
                SemanticVersion prevVersion = null;
                SemanticVersion currentVersion = null;
                try
                {
                    prevVersion = new SemanticVersion(VersionTracking.PreviousVersion);
                    currentVersion = new SemanticVersion(versionNumtoCheck);
                }
                catch(Exception) { }
                if (prevVersion != null && currentVersion != null)
                {
                    if (prevVersion.CompareTo(currentVersion) < 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
