/*
 * Runs sign-on through a web page hosted by the server. When the page appears, settings are
 * checked, and the standard LoginViewModel is used instead when SSO is off, no group code is set,
 * or the group's SSO type is not ServerWebAuthLogin. LoginCommand subscribes to the web auth
 * result message, resets the web session and opens WebAuthViewModel at a login URL built from the
 * group code. HandleAuthResult then unsubscribes, verifies the response, configures the API client
 * with the returned key, loads the user and their stores and calls OnLoginSuccess. IsBusy, paired
 * with ChangeCanExecute, gates the command throughout.
 */
#region

using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.SmartCore.Netstandard;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;

#endregion

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ServerHostedLoginViewModel : BaseLoginViewModel
    {
        /// <summary>
        /// Given to the web view only for groups whose code starts with one particular prefix; all
        /// other groups get an empty string.
        /// </summary>
        private const string FakeUserAgent =
            "Mozilla/5.0 (iPhone; CPU iPhone OS 14_4 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/14.0 Mobile/15E148 Safari/604.1 BM8";

        private Command _loginCommand;

        /// <summary>
        /// Read in Initialize and refreshed, trimmed, each time the page appears. It feeds the
        /// login URL, the API client and the loaded user.
        /// </summary>
        private string _groupCode;

        public ServerHostedLoginViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }

        public override Task Initialize()
        {
            IAppSettings appSettings = null;

            // If settings cannot be resolved, the exception is swallowed and _groupCode stays
            // unset.
            try
            {
                appSettings = Mvx.IoCProvider.Resolve<IAppSettings>();
            }
            catch
            {
            }

            if (appSettings != null)
            {
                _groupCode = appSettings.GroupCode;
            }
            
            return base.Initialize();
        }

        /// <summary>
        /// As async void, its caller cannot await the redirects below. It dismisses any progress
        /// HUD first.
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
            {
            }
            
            if (appSettings == null)
            {
                return;
            }

            // Whitespace-only codes become null and others are trimmed, so " abc " becomes "abc".
            if (!string.IsNullOrWhiteSpace(appSettings.GroupCode))
            {
                _groupCode = appSettings.GroupCode.Trim();
            }
            else
            {
                _groupCode = null;
            }

            if (appSettings.UseSsoForLogin)
            {
                if (_groupCode == null || _groupCode == "")
                {
                    // Not able to use SSO if have no group code
                    appSettings.UseSsoForLogin = false;
                    await NavigationService.Navigate<LoginViewModel>();
                }
                else
                {
                    // When the group has no config entry, GetSSOType receives null.
                    AppConfig appConfig = null;
                    if (appSettings.GroupAppConfigs.ContainsKey(_groupCode))
                    {
                        appConfig = appSettings.GroupAppConfigs[_groupCode];
                    }

                    // Only ServerWebAuthLogin keeps the user on this page; any other SSO type
                    // switches SSO off and redirects.
                    if (LoginViewModel.GetSSOType(_groupCode, appConfig) != ServerWebAuthLogin)
                    {
                        appSettings.UseSsoForLogin = false;
                        await NavigationService.Navigate<LoginViewModel>();
                    }
                }
            }
            else
            {
                await NavigationService.Navigate<LoginViewModel>();
            }
        }

        /// <summary>
        /// CanExecute is !IsBusy. A Xamarin.Forms Command does not re-query this by itself, so
        /// every change to IsBusy is followed by ChangeCanExecute.
        /// </summary>
        public Command LoginCommand => _loginCommand ??= new Command(
                                           async () => { await ExecuteLoginCommand(); }, () => { return !IsBusy; });

        private async Task ExecuteLoginCommand()
        {
            // Guards against a second run, for example a quick second tap before the button
            // disables.
            if (IsBusy) return;

            IsBusy = true;
            LoginCommand.ChangeCanExecute();

            // The result may be null; HandleAuthResult fetches it again after a successful
            // sign-in.
            var appConfig = await AttemptAppConfigFetch(_groupCode);

            // Temp fix for user agent
            string customWebUserAgent = _groupCode.StartsWith("briberix-uk") ? FakeUserAgent : ""; 

            // The subscription is made before navigating, so the result message from the web page
            // is not missed. The handler uses the appConfig fetched above, and HandleAuthResult
            // removes the subscription on the first message it receives.
            MessagingCenter.Subscribe<WebAuthViewModel, WebAuthResult>(this, MessageNames.WebAuthResultMessage,
                         async (sender, args) =>
                         {
                             _log.Debug("Saml2LoginViewModel WebAuthResult message handler"); 
                             await HandleAuthResult(args, appConfig);
                         });


            // Reset the Cookie every time a user tries to sign in...
            try
            {
                _log.Debug("Attempting to reset web session...");
                // A failure to reset the session is logged and ignored, so the login flow
                // continues.
                var cookieHelper = Mvx.IoCProvider.Resolve<ICookieHelper>();
                await cookieHelper.ResetSessionAsync();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
            
            _log.Debug("Saml2LoginViewModel navigating to WebAuthViewModel with _groupCode=" + _groupCode);
            // IsBusy stays true from here until HandleAuthResult resets it.
            await NavigationService.Navigate<WebAuthViewModel, WebAuthViewModelParams>(
              new WebAuthViewModelParams
              {
                  GroupCode = _groupCode,
                  LoginUrl = CalsaRoApiClient.OnServer("https://" + _groupCode + ".signin-portal.example/App/Account/Login"),
                  CustomWebViewUserAgent = customWebUserAgent
              }
          );
        
        }

        private async Task HandleAuthResult(WebAuthResult serverResponse, AppConfig appConfig)
        {
            IsBusy = true;
            LoginCommand.ChangeCanExecute();

            _log.Debug($"HandleAuthResult unsubscribing");
            // Unsubscribes first, so each result message is handled only for the attempt that
            // subscribed.
            MessagingCenter.Unsubscribe<WebAuthViewModel, WebAuthResult>(this, MessageNames.WebAuthResultMessage);

            await Task.Delay(200);

            _log.Information($"HandleAuthResult checking serverResponse");
            if (serverResponse?.AuthResponse != null)
            {
                _log.Debug($"HandleAuthResult AuthResponse not null, will check signing");
                // A response that fails verification ends the attempt without a dialog and simply
                // re-enables login.
                if (!SmartCore.Netstandard.Security.VerifyAuthReponse(serverResponse?.AuthResponse))
                {
                    _log.Debug($"HandleAuthResult failed signing check");
                    IsBusy = false;
                    LoginCommand.ChangeCanExecute();
                    return;
                }
            }
            
            if (serverResponse?.AuthResponse != null)
            {
                AuthResponse authResponse = serverResponse.AuthResponse;

                if (authResponse != null)
                {
                    if (!authResponse.Authenticated)
                    {
                        _log.Debug("Information authReponse.Authenticated = false");
                        await Mvx.IoCProvider.Resolve<IUserDialogs>()
                                .AlertAsync(AppResource.Dlg_NotAuthorisedSignIn, AppResource.Dlg_Error, AppResource.Dlg_OK);
                    }
                    else
                    {
                        _log.Debug("Information authReponse.Authenticated = true");
                        var client = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
                        // Sets the group, the timeout and the auth in this order. Global auth is
                        // cleared before the new key is set, so later calls carry only this key.
                        client.SetGroupCode(_groupCode);
                        client.SetRequestTimeout(30);
                        client.ClearGlobalAuth();
                        client.SetAuth(authResponse.Key);

                        try
                        {
                            _log.Information($"HandleAuthResult calling api to get user {authResponse.UserId}....");
                            User user = await client.GetUser(authResponse.UserId);
                            // Stamps the trimmed group code onto the user; the menu view model
                            // reads User.GroupCode to look up GroupAppConfigs.
                            user.GroupCode = _groupCode;

                            _log.Debug($"HandleAuthResult got user {authResponse.UserId}, will get stores");
                            var stores = await client.GetUserStores(user.Id);

                            _log.Debug($"HandleAuthResult got stores");
                            // Stored on the base view model before OnLoginSuccess runs.
                            User = user;
                            UsersStores = stores;

                            if (appConfig == null)
                            {
                                _log.Debug("HandleAuthResult getting appconfig");
                                appConfig = await AttemptAppConfigFetch(_groupCode);
                            }

                            _log.Information("HandleAuthResult calling OnLoginSuccess");
                            await OnLoginSuccess(appConfig);
                        }
                        catch (Exception e)
                        {

                            // Any failure while loading the user, the stores or the config, or
                            // inside OnLoginSuccess, ends here with the problem dialog.
                            _log.Debug($"HandleAuthResult exception {e.Message}, showing error dialog");
                            await Mvx.IoCProvider.Resolve<IUserDialogs>()
                                    .AlertAsync(AppResource.Dlg_ProblemSignIn, AppResource.Dlg_Error, AppResource.Dlg_OK);
                        }
                        finally
                        {
                            IsBusy = false;
                            LoginCommand.ChangeCanExecute();
                        }
                    }
                    
                }
                else
                {
                    _log.Debug("HandleAuthResult authReponse is null, showing error dialog");
                    IsBusy = false;
                    LoginCommand.ChangeCanExecute();
                    await Mvx.IoCProvider.Resolve<IUserDialogs>().AlertAsync(AppResource.Dlg_ProblemSignIn, AppResource.Dlg_Error, AppResource.Dlg_OK);
                }
            }
            else
            {
                _log.Debug("HandleAuthResult authReponse is null, showing error dialog 2");
                IsBusy = false;
                LoginCommand.ChangeCanExecute();
                IUserDialogs dialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
                string dialogMsg = AppResource.Dlg_UnableSignIn;
                // Appends the reason unless it is exactly "User Cancel". A reason of "Timeout"
                // gives the unable-to-sign-in text followed by ": Timeout", while a cancel shows
                // only the generic text.
                if ( (serverResponse?.ErrorReasonMessage!= null) && (serverResponse.ErrorReasonMessage != "User Cancel"))
                {
                    dialogMsg += ": "+ serverResponse?.ErrorReasonMessage;
                }
                await dialogs
                        .AlertAsync(dialogMsg, AppResource.Dlg_Error, AppResource.Dlg_OK);
            }

            // Covers branches that do not reset IsBusy themselves, such as the not-authorised
            // dialog.
            IsBusy = false;
            LoginCommand.ChangeCanExecute();
            
            _log.Debug($"HandleAuthResult final exit");
        }
    }
}
