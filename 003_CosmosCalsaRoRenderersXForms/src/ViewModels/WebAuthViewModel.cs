using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Sent through MessagingCenter to whoever opened the sign-in page.
    /// </summary>
    public class WebAuthResult
    {
        public const string UserCancelMessage = "User Cancel";

        public WebAuthResult(AuthResponse authResponse, string errorReasonMessage)
        {
            AuthResponse = authResponse;
            ErrorReasonMessage = errorReasonMessage;
        }

        // this will be null if the auth failed or was cancelled / didn't finish
        // in that case the reason for failure will be in ErrorMessage
        public AuthResponse AuthResponse { get; private set; }
        public string ErrorReasonMessage { get; private set; }
    }

    public class WebAuthViewModelParams
    {
        public string GroupCode { get; set; }
        public string LoginUrl { get; set; }
        public string CustomWebViewUserAgent { get; set; }
    }

    public class WebAuthViewModel : MvxViewModel<WebAuthViewModelParams>
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IMvxLog _logger;

        public string GroupCode { get; private set; }
        public string LoginUrl { get; private set; }
        public string CustomWebViewUserAgent { get; private set; }

        public WebAuthViewModel(IMvxNavigationService navigation, IMvxLog logger)
        {
            _navigationService = navigation;
            _logger = logger;
        }

        public override void Prepare(WebAuthViewModelParams parameter)
        {
            GroupCode = parameter.GroupCode;
            LoginUrl = parameter.LoginUrl;
            CustomWebViewUserAgent = parameter.CustomWebViewUserAgent;
        }

        // authResponse will be null if there was no proper login, AND reason will be non-null in that case
        // both can be null if the user cancels
        public async Task GotResponse(AuthResponse authResponse, string errorReasonMsg)
        {
            if (authResponse != null)
            {
                // The log line includes the user id.
                _logger.Info($"WebauthViewModel.GotResponse, authenticated={authResponse.Authenticated}, userId={authResponse.UserId}");
            }
            else
            {
                _logger.Info($"WebauthViewModel.GotResponse, authResponse is null (error/cancel), {errorReasonMsg}");
            }

            // prepare the result
            var result = new WebAuthResult(authResponse, errorReasonMsg);

            // send the result
            MessagingCenter.Send(this, MessageNames.WebAuthResultMessage, result);

            _logger.Info($"WebauthViewModel.GotResponse, sent result message");

            // close down, we are done
            await _navigationService.Close(this);
        }

        private IMvxAsyncCommand _cancelCommand;
        /// <summary>
        /// A cancel always sends a null response with a non-null reason whose text equals
        /// UserCancelMessage, so a receiver can tell a cancel from a failure.
        /// </summary>
        public IMvxAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(async () =>
        {
            await GotResponse(null, "User Cancel");
        }));
    }
}
