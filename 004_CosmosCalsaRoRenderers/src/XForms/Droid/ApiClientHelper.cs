using System.Net.Http;
using Cosmos.CalsaRo.Renderers.SmartCore.Android;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>What the API client tells the server about the phone, and its HTTP handler.</summary>
    public class ApiClientHelper : IApiClientHelper
    {
        /// <summary>The device's language, e.g. "en" for an en_GB phone.</summary>
        public string UsersDeviceLanguageCode => new Localise().GetCurrentCultureInfo().TwoLetterISOLanguageName;

        /// <summary>For example "BrandM8/2.2.0 (Android; 220)".</summary>
        public string UserAgent
        {
            get
            {
                var context = global::Android.App.Application.Context;
                var pacInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                return $"BrandM8/{pacInfo.VersionName} (Android; {pacInfo.VersionCode})";
            }
        }

        public HttpMessageHandler CreateHttpClientMessageHandler() => new HttpClientHandler();
    }
}
