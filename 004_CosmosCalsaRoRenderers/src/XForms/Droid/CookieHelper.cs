using System.Threading.Tasks;
using Android.Webkit;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>The cookies of the app's web views (the single sign-on page), in Android's cookie manager.</summary>
    public class CookieHelper : ICookieHelper
    {
        public void ClearAllCookies()
        {
            CookieManager.Instance.RemoveAllCookies(null);
            CookieManager.Instance.Flush();
        }

        public Task ResetSessionAsync()
        {
            ResetSession();
            return Task.CompletedTask;
        }

        /// <summary>Ends the web session: its cookies go, cookies kept beyond a session stay.</summary>
        public void ResetSession()
        {
            CookieManager.Instance.RemoveSessionCookies(null);
            CookieManager.Instance.Flush();
        }
    }
}
