/*
 * Activity that loads a fixed privacy-policy page into the WebView from its layout.
 */
using Android.App;
using Android.Content;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    [Activity(Label = "Privacy Policy")]
    public class PrivacyPolicyActivity : Activity
    {
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_privacy_policy);

            var wv = FindViewById<global::Android.Webkit.WebView>(Resource.Id.webview);

            // Passing this activity lets WebViewClientEx show its progress dialog over it while
            // pages load.
            wv.SetWebViewClient(new WebViewClientEx(this));
            wv.LoadUrl("https://www.policy-portal.example/privacy-policy");
        }
    }
}
