using System;
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// The group's hosted sign-in page in a web view. The sign-in service ends by sending the web
    /// view to /App/Account/Complete?authresponse=(URL-encoded AuthResponse JSON); that navigation
    /// is stopped and its response, or the reason it failed, goes to the view model.
    /// </summary>
    [MvxModalPresentation(WrapInNavigationPage = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebAuthPage : MvxContentPage<WebAuthViewModel>
    {
        private const string CompletePath = "/App/Account/Complete";
        private const string AuthResponseParameter = "authresponse";

        private bool _responded;

        public WebAuthPage()
        {
            InitializeComponent();
        }

        private void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (IsComplete(e.Url))
            {
                e.Cancel = true;
                Respond(e.Url);
            }
        }

        /// <summary>
        /// A page that fails to load ends the sign-in with the failure as the reason.
        /// </summary>
        private void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            if (IsComplete(e.Url))
                Respond(e.Url);
            else if (e.Result != WebNavigationResult.Success)
                Respond(null, e.Result.ToString());
        }

        private static bool IsComplete(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && string.Equals(uri.AbsolutePath, CompletePath, StringComparison.OrdinalIgnoreCase);

        private async void Respond(string completeUrl, string errorReason = null)
        {
            // Only the first result counts: the view model closes this page once it has it.
            if (_responded || ViewModel == null)
                return;
            _responded = true;

            AuthResponse authResponse = null;
            if (completeUrl != null)
            {
                var value = new Uri(completeUrl).Query.TrimStart('?').Split('&')
                    .Select(p => p.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2 && p[0] == AuthResponseParameter)
                    .Select(p => Uri.UnescapeDataString(p[1]))
                    .FirstOrDefault();
                try
                {
                    authResponse = value == null ? null : JsonConvert.DeserializeObject<AuthResponse>(value);
                }
                catch (JsonException ex)
                {
                    errorReason = ex.Message;
                }
                if (authResponse == null)
                    errorReason ??= "No sign-in response";
            }

            await ViewModel.GotResponse(authResponse, errorReason);
        }

        protected override bool OnBackButtonPressed()
        {
            // Back cancels like the toolbar's Cancel, so the login page hears that sign-in ended.
            ViewModel?.CancelCommand.Execute();
            return true;
        }
    }
}
