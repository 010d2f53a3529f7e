// Stand-in for the Android views, graphics and AndroidX widgets that the Droid head names
// (Android.Views, Android.Graphics(.Drawables), Android.Util, Android.Webkit, AndroidX): nothing is
// drawn off a phone, so these draw nothing and keep nothing that is not read back; a web view
// writes the address it loads to the program's output and tells its client the page started and
// finished; the cookie manager keeps the web views' cookies.
using System;
using System.IO;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags
    {
        Left = 3
    }

    public interface IMenuItem
    {
        bool IsEnabled { get; }
        IMenuItem SetIcon(Graphics.Drawables.Drawable icon);
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
        }

        public bool HasOnClickListeners { get; }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        public interface IOnClickListener
        {
            void OnClick(View v);
        }
    }

    /// <summary>No child view is ever added.</summary>
    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => 0;

        public View GetChildAt(int index) => null;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            SrcIn = 5
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap()
        {
        }
    }

    public static class BitmapFactory
    {
        /// <summary>The picture in the file, or null when there is no such file.</summary>
        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? new Bitmap() : null;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable Mutate() => this;

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Resources res, Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }

    public class ColorDrawable : Drawable
    {
        public Color Color { get; }
    }
}

namespace Android.Util
{
    public class TypedValue : Java.Lang.Object
    {
        public int ResourceId { get; set; }
    }
}

namespace Android.Webkit
{
    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    /// <summary>The cookies of the app's web views, in memory.</summary>
    public sealed class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        // The launcher uses this: the cookies its web view sends and keeps.
        public System.Net.CookieContainer Cookies { get; } = new System.Net.CookieContainer();

        public void RemoveAllCookies(IValueCallback callback) => Remove(cookie => true);

        public void RemoveSessionCookies(IValueCallback callback) => Remove(cookie => cookie.Expires == DateTime.MinValue);

        // Nothing is kept on disk, so there is nothing to write.
        public void Flush()
        {
        }

        void Remove(Func<System.Net.Cookie, bool> which)
        {
            foreach (System.Net.Cookie cookie in Cookies.GetAllCookies())
                if (which(cookie))
                    cookie.Expired = true;
        }
    }

    public class WebView : Views.View
    {
        WebViewClient _client = new WebViewClient();

        public WebView(Context context) : base(context)
        {
        }

        public void SetWebViewClient(WebViewClient client)
        {
            _client = client;
        }

        public void LoadUrl(string url)
        {
            Console.WriteLine($"[Android] web view loads {url}");
            OS.Looper.MainLooper.Post(() => _client.OnPageStarted(this, url, null));
            OS.Looper.MainLooper.Post(() => _client.OnPageFinished(this, url));
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public void SetNavigationOnClickListener(Android.Views.View.IOnClickListener listener)
        {
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : Android.Views.ViewGroup
    {
        public DrawerLayout(Context context) : base(context)
        {
        }

        public void OpenDrawer(int gravity)
        {
        }
    }
}
