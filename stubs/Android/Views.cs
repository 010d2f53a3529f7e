// Stand-in for the Android views, graphics and AndroidX widgets that the Droid head names
// (Android.Views, Android.Graphics(.Drawables), Android.Util, Android.Webkit, AndroidX): nothing is
// drawn off a phone, so these only hold what is set on them; a web view writes the address it
// loads to the program's output and tells its client the page started and finished; the cookie
// manager keeps the web views' cookies.
using System;
using System.Collections.Generic;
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
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public bool HasOnClickListeners { get; protected set; }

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

    public class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        public View GetChildAt(int index) => index < _children.Count ? _children[index] : null;

        public void AddView(View child) => _children.Add(child);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }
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
        internal Bitmap(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public static class BitmapFactory
    {
        /// <summary>The picture in the file, or null when there is no such file.</summary>
        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? new Bitmap(pathName) : null;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        public Drawable Mutate() => this;

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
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
        public Color Color { get; set; }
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

        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            _client = client;
        }

        public void LoadUrl(string url)
        {
            Url = url;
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

        public Android.Views.View.IOnClickListener NavigationOnClickListener { get; private set; }

        public void SetNavigationOnClickListener(Android.Views.View.IOnClickListener listener)
        {
            NavigationOnClickListener = listener;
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

        public bool IsDrawerOpen { get; private set; }

        public void OpenDrawer(int gravity)
        {
            IsDrawerOpen = true;
        }
    }
}
