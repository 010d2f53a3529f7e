using System;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>Opens web links in the phone's browser, which also stands in for the in-app one.</summary>
    public class UrlOpenerService : IUrlOpenerService
    {
        public void OpenUrl(string url, bool preferInAppBrowser) => Device.OpenUri(new Uri(url));
    }
}
