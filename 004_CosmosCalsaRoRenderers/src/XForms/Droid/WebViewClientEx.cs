/*
 * WebView client that shows an indeterminate progress dialog on the given activity from the moment
 * a page starts loading until it finishes.
 */
using Android.App;
using Android.Webkit;
using System;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    public class WebViewClientEx : WebViewClient
    {
        private Activity _activity;
        public WebViewClientEx(Activity activity)
        {
            _activity = activity;
        }

        ProgressDialog _progress;
        public override void OnPageStarted(WebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);

            // At most one dialog exists at a time, so repeated start events before a finish do not
            // stack dialogs.
            if (_progress == null)
            {
                _progress = new ProgressDialog(_activity);
                _progress.Indeterminate = true;
                _progress.SetTitle(Resource.String.app_name);
                _progress.Show();
            }
        }
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            // Clearing the field lets the next page load show a new dialog; a finish with no open
            // dialog is ignored.
            if (_progress != null)
            {
                _progress.Dismiss();
                _progress = null;
            }
        }
    }
}
