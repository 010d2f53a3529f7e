/*
 * Drives credential login and the switch to server-hosted single sign-on. Initialize and
 * OnPageAppearing read the saved settings to prefill the user name and group code, and they hide
 * the group-code field when a code is stored. OnPageAppearing can also jump straight to the
 * server-hosted login when SSO was chosen earlier. LoginCommand runs ExecuteLoginCommand, which
 * guards on IsBusy, cleans the group code, fetches the app config and calls DoLogin. DoLogin
 * authenticates online, caches the result and falls back to the offline cache when the online path
 * throws. The outcome leads to OnLoginSuccess, a wrong-credentials alert with an optional SSO
 * offer, or a generic problem alert.
 */
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using MvvmCross.Navigation;
using Cosmos.CalsaRo.Api.Models;
using System.Collections.Generic;
using MvvmCross.Plugin.Messenger;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using System;
using MvvmCross.Logging;
using System.Text.RegularExpressions;
using MvvmCross;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Netstandard;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Acr.UserDialogs;
using Xamarin.Forms;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class LoginViewModel : BaseLoginViewModel
    {
        #region Constructor

        public const string LoginCommandPropertyName = "LoginCommand";
        public LoginViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }

        public override Task Initialize()
        {
            // If resolving the settings throws, the failure is swallowed and the fields keep their
            // defaults. ShowGroupCode then stays true.
            IAppSettings appSettings = null;
            try
            {
                appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            }
            catch
            { }

            ShowGroupCode = true;
            if (appSettings != null)
            {
                var username = appSettings.Username;
                // A null user name passes this check and is assigned; only an exactly empty string
                // is skipped.
                if (username != string.Empty)
                {
                    UserName = username;
                }
                if (!string.IsNullOrWhiteSpace(appSettings.GroupCode))
                {
                    GroupCode = CleanGroupCode(appSettings.GroupCode);
                    ShowGroupCode = false;
                }
                else
                {
                    ShowGroupCode = true;
                }
            }
            return base.Initialize();
        }

        /// <summary>
        /// Called when the page appears. It first dismisses any progress indicator that is still
        /// showing, then re-syncs the group code from the saved settings.
        /// </summary>
        public async void OnPageAppearing()
        {
            Mvx.IoCProvider.Resolve<IHud>().Dismiss();
            IAppSettings appSettings = null;
            try
            {
                appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            }
            catch
            { }
            if (appSettings == null)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(appSettings.GroupCode))
            {
                GroupCode = CleanGroupCode(appSettings.GroupCode);
                ShowGroupCode = false;
            }
            else
            {
                // Clearing the saved group code also turns off UseSsoForLogin, so the redirect
                // below cannot fire.
                GroupCode = null;
                ShowGroupCode = true;
                appSettings.UseSsoForLogin = false;
            }

            // The redirect needs both a saved group code and the SSO flag, which
            // SwitchToServerHostedLogin sets. Returning to this page after choosing SSO therefore
            // navigates away again.
            if (appSettings.GroupCode != null && appSettings.UseSsoForLogin)
            {
                AppConfig appConfig = null;
                var groupAppConfigs = appSettings.GroupAppConfigs;
                if (groupAppConfigs.ContainsKey(appSettings.GroupCode))
                {
                    appConfig = groupAppConfigs[appSettings.GroupCode];
                }

                var ssoType = GetSSOType(appSettings.GroupCode, appConfig);
                if (appSettings.UseSsoForLogin && ssoType == ServerWebAuthLogin)
                {
                    Console.WriteLine("Navigate to Saml2LoginViewModel");
                    await NavigationService.Navigate<ServerHostedLoginViewModel>();
                }
            }
        }
        #endregion

        #region Commands

        private Command _loginCommand;
        public Command LoginCommand
        {
            get
            {
                // The command is disabled while IsBusy is true. ExecuteLoginCommand calls
                // ChangeCanExecute around each busy change so the button state refreshes.
                _loginCommand = _loginCommand ?? new Command(async () => await ExecuteLoginCommand(), () => !IsBusy);
                return _loginCommand;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// A supplied config decides the result on its own: UseSso true gives ServerWebAuthLogin,
        /// and false gives null even for listed codes. Without a config, only the exact lowercase
        /// codes below match, so callers pass cleaned codes.
        /// </summary>
        public static string GetSSOType(string groupcode, AppConfig appConfig = null)
        {
            if (appConfig is {})
            {
                return appConfig.UseSso ? ServerWebAuthLogin : null;
            }
            switch (groupcode)
            {
                case "briberix":
                case "briberix-nz":
                case "briberix-staging":
                case "briberix-ca":
                case "briberix-uk":
                case "briberix-uk-roi":
                case "briberix-ca-staging":
                case "briberix-uk-staging":
                case "briberix-uk-roi-staging":
                    return ServerWebAuthLogin;
                case "briberix-jp":
                case "briberix-jp-staging":
                    return ServerWebAuthLogin;
                default:
                    return null;
            }
        }

        public const string UsernamePropertyName = "UserName";
        private string _username = string.Empty;
        public string UserName
        {
            get { return _username; }
            set
            {
                SetProperty(ref _username, value, UsernamePropertyName);
            }
        }

        public const string PasswordPropertyName = "Password";
        private string _password = string.Empty;
        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value, PasswordPropertyName);
            }
        }

        public const string GroupCodePropertyName = "GroupCode";
        private string _groupCode = string.Empty;
        public string GroupCode { 
            get { return _groupCode;  }
            set {
                SetProperty(ref _groupCode, value, GroupCodePropertyName);
            } 
        }
        public const string ShowGroupCodePropertyName = "ShowGroupCode";
        private bool _showGroupCode = true;
        public bool ShowGroupCode {
            get {
                return _showGroupCode;
            }
            set {
                SetProperty(ref _showGroupCode, value, ShowGroupCodePropertyName);
            }
        }

        #endregion

        #region Methods

        async Task ExecuteLoginCommand()
        {
            // Stays Failed unless DoLogin runs or an exception occurs.
            var result = LoginResult.Failed;
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            LoginCommand.ChangeCanExecute();

            // Cleaning the code lets input like " Briberix-UK " match the SSO list and the saved
            // configs.
            string gc = CleanGroupCode(this.GroupCode);

            AppConfig appConfig = null;
            if (!(string.IsNullOrEmpty(gc)))
            {
                // The config is fetched before logging in so the SSO type is known both for the
                // empty-credentials shortcut and for the offer made after a failure.
                appConfig = await AttemptAppConfigFetch(gc);
            }
            var ssoType = GetSSOType(gc, appConfig);

            try
            {
                var user = UserName?.Trim() ?? string.Empty;
                var pass = Password?.Trim() ?? string.Empty;

                // When both fields are blank, no request is sent. SSO groups go to the
                // server-hosted login and other groups simply return. Because the return sits
                // inside the try block, the finally block still clears IsBusy.
                if (user == "" && pass == "")
                {
                    if (ssoType == ServerWebAuthLogin)
                    {
                        await SwitchToServerHostedLogin(gc);
                    }
                    return;
                }
                // If only one field is blank, DoLogin returns Failed without any network call.
                result = await DoLogin(user, pass, gc);

            }
            catch (Exception )
            {
                // Any exception here leads to the generic sign-in problem alert rather than the
                // wrong-credentials alert.
                result = LoginResult.Error;
            }
            finally
            {
                IsBusy = false;
                LoginCommand.ChangeCanExecute();
            }

            if (result == LoginResult.Ok)
            {
                if (appConfig is null)
                {
                    // Retries the config fetch once if it was skipped for an empty code or
                    // returned null before login.
                    appConfig = await AttemptAppConfigFetch(gc);
                }
                await OnLoginSuccess(appConfig);
            }
            else if(result == LoginResult.Failed)
            {
                var userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
                await userDialogs.AlertAsync(AppResource.Dlg_IncorrectUsernamePassword, AppResource.Dlg_Error, AppResource.Dlg_OK);
                // Groups whose code starts with "briberix-uk" get the error alert but no offer to
                // switch to single sign-on.
                if (ssoType == ServerWebAuthLogin && !gc.StartsWith("briberix-uk"))
                {
                    // ssoType can only equal ServerWebAuthLogin when gc is non-empty, so the
                    // StartsWith call above does not meet a null.
                    var canSwitch = await userDialogs.ConfirmAsync(new ConfirmConfig()
                                                                   .SetMessage(AppResource.Login_SwitchToEvdeviasLoginPrompt)
                                                                   .SetOkText(AppResource.Login_SwitchToEvdeviasLoginYes)
                                                                   .SetCancelText(AppResource.Dlg_No));
                    if (canSwitch)
                    {
                        await SwitchToServerHostedLogin(gc);
                    }
                }
            }
            else
            {
                // Reached for LoginResult.Error, meaning a null or unverified server reply or an
                // exception, including a failed offline fallback.
                await Mvx.IoCProvider.Resolve<IUserDialogs>().AlertAsync(AppResource.Dlg_ProblemSignIn, 
                                                                         AppResource.Dlg_Error, AppResource.Dlg_OK);
            }
        }

        /// <summary>
        /// Drops every character except ASCII letters, digits, '-' and '_', then lowercases, e.g. "
        /// Briberix-UK! " becomes "briberix-uk". Null stays null.
        /// </summary>
        string CleanGroupCode(string groupCode)
        {
            
            if (groupCode != null)
            {
                groupCode = Regex.Replace(groupCode, @"[^a-zA-Z0-9\-_]", "");
                groupCode = groupCode.ToLowerInvariant();
            }
            return groupCode;
        }

        async Task SwitchToServerHostedLogin(string gc)
        {
            var appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            // These two settings are what OnPageAppearing checks, so they keep redirecting the
            // user to SSO on later visits to this page.
            appSettings.GroupCode = gc;
            appSettings.UseSsoForLogin = true;
            await this.NavigationService.Navigate<ServerHostedLoginViewModel>();
        }

        async Task<LoginResult> DoLogin(string username, string password, string groupcode)
        {
            // The comparison is exact; ExecuteLoginCommand has already trimmed both values.
            if (username == string.Empty || password == string.Empty)
            {
                return LoginResult.Failed;
            }
            var client = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();

            // The group code is set and previous authentication is cleared before the new
            // credentials are posted.
            client.SetGroupCode(groupcode);

            client.ClearGlobalAuth();

            try
            {
                client.SetRequestTimeout(30); // 30 seconds

                var authresp = await client.PostAuthRequest(new AuthRequest()
                {
                    Username = username,
                    Password = password
                });
                // A missing or unverified reply counts as Error and triggers the generic alert.
                // Only a verified reply with Authenticated false yields Failed, the
                // wrong-credentials case.
                if (authresp == null)
                {
                    return LoginResult.Error;
                }
                if (!Security.VerifyAuthReponse(authresp))
                {
                    return LoginResult.Error;
                }

                if (!authresp.Authenticated)
                {
                    return LoginResult.Failed;
                }

                // An empty key means basic authentication with the user name and password;
                // otherwise the returned key is used.
                if (string.IsNullOrEmpty(authresp.Key))
                {
                    // use old basic auth
                    client.SetAuth(username, password);
                }
                else
                {
                    client.SetAuth(authresp.Key);
                }


                // These calls run with the authentication set just above. The group code is
                // stamped on the user before caching, so the cached login carries it.
                var user = await client.GetUser(authresp.UserId);
                user.GroupCode = groupcode;
                var userstores = await client.GetUserStores(user.Id);

                // store offline cache
                Mvx.IoCProvider.Resolve<IOfflineCache>().SaveSuccessfulLogin(user, authresp, userstores, password);

                // store the group code in the app settings
                Mvx.IoCProvider.Resolve<IAppSettings>().GroupCode = groupcode;

                this.User = user;
                this.UsersStores = userstores;

                return LoginResult.Ok;
            }
            catch (Exception)
            {
                // Any exception on the online path falls back to the offline cache, even one
                // thrown after authentication succeeded, such as from GetUser. A cache hit still
                // yields Ok; otherwise the method ends with Error.
                if (AttemptOfflineLogin(username, password, groupcode))
                {
                    return LoginResult.Ok; 
                }
            }

            return LoginResult.Error;
        }

        bool AttemptOfflineLogin(string username, string password, string groupcode)
        {
            // Filled by the cache through ref; it stays empty if no cached login matches.
            List<Store> stores = new List<Store>();
           var user = Mvx.IoCProvider.Resolve<IOfflineCache>().TryLogin(username, password, groupcode, ref stores);
           // A non-null user means a cached login matched. The client then gets basic
           // authentication and the group code is saved, mirroring the state the online path
           // leaves.
           if (user is object)
            {
                // set client auth
                Mvx.IoCProvider.Resolve<ICalsaRoApiClient>().SetAuth(username, password);

                // store the group code in the app settings
                Mvx.IoCProvider.Resolve<IAppSettings>().GroupCode = groupcode;

                this.User = user;
                this.UsersStores = stores;
                return true;
            }
            return false;
        }
        #endregion
    }

}
