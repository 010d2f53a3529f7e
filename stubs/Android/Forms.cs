// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, the Forms class):
// Forms.Init gives Xamarin.Forms a headless platform whose main thread is Android.OS.Looper's;
// FormsAppCompatActivity hosts the Forms application and passes the activity's lifecycle on to it.
// No native views exist off a phone: the renderer types are there for the Droid head to build on.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static bool _initialized;

        /// <summary>Sets the headless platform; later calls change nothing.</summary>
        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            if (_initialized)
                return;
            Device.PlatformServices = new HeadlessPlatformServices();
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
            _initialized = true;
        }

        class HeadlessPlatformServices : IPlatformServices
        {
            static readonly HttpClient Http = new HttpClient();

            public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Looper.MainLooper.PostDelayed(() =>
                {
                    if (callback())
                        StartTimer(interval, callback);
                }, interval, true);
            }

            public Ticker CreateTicker() => new LooperTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            public Color GetNamedColor(string name) => Color.Default;

            // Android's sizes, in scaled pixels.
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 14,
                NamedSize.Medium => 17,
                NamedSize.Large => 22,
                NamedSize.Body => 16,
                NamedSize.Caption => 12,
                NamedSize.Header => 96,
                NamedSize.Subtitle => 16,
                NamedSize.Title => 24,
                _ => 14
            };

            // Nothing is measured off a phone: every native view asks for a plain line's size.
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

            // Only images loaded from the web (none in this app) are cached there.
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage here");

            public void OpenUriAction(Uri uri) => Console.WriteLine($"[Android] open {uri}");

            public void QuitApplication() => Console.WriteLine("[Android] the app quit");
        }

        class LooperTicker : Ticker
        {
            int _run;

            protected override void EnableTimer() => Tick(++_run);

            protected override void DisableTimer() => _run++;

            // Every 16 ms while this run of the timer lasts.
            void Tick(int run)
            {
                Looper.MainLooper.PostDelayed(() =>
                {
                    if (run != _run)
                        return;
                    SendSignals();
                    Tick(run);
                }, TimeSpan.FromMilliseconds(16));
            }
        }

        class HeadlessDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        class HeadlessSystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
    }

    public interface IImageSourceHandler : IRegisterable
    {
        Task<global::Android.Graphics.Bitmap> LoadImageAsync(ImageSource imagesource, global::Android.Content.Context context, CancellationToken cancelationToken = default);
    }

    public static class Platform
    {
        /// <summary>No page gets a renderer off a phone.</summary>
        public static IVisualElementRenderer GetRenderer(VisualElement bindable) => null;
    }

    /// <summary>Drawables and bitmaps by resource name (the app ships none, so these find nothing).</summary>
    public static class ResourceManager
    {
        public static global::Android.Graphics.Drawables.Drawable GetDrawable(this global::Android.Content.Context context, string name)
        {
            var id = global::Android.AppPackage.Id("drawable", Path.GetFileNameWithoutExtension(name ?? "").ToLowerInvariant());
            return id == 0 ? null : context.GetDrawable(id);
        }

        public static global::Android.Graphics.Bitmap GetBitmap(this global::Android.Content.Res.Resources resource, string name) =>
            (GetDrawable(global::Android.App.Application.Context, name) as global::Android.Graphics.Drawables.BitmapDrawable)?.Bitmap;
    }

    /// <summary>
    /// Hosts the Forms application: LoadApplication makes it the current one, the first resume
    /// starts it, later resumes resume it and a pause puts it to sleep.
    /// </summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application _application;
        bool _started;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            _application = application;
            Application.Current = application;
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_application == null)
                return;
            if (_started)
                _application.SendResume();
            else
                _application.SendStart();
            _started = true;
        }

        protected override void OnPause()
        {
            base.OnPause();
            _application?.SendSleep();
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class NavigationPageRenderer : global::Android.Views.ViewGroup, IVisualElementRenderer
    {
        public NavigationPageRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public NavigationPage Element { get; }

        protected virtual void UpdateMenuItemIcon(global::Android.Content.Context context, global::Android.Views.IMenuItem menuItem, ToolbarItem toolBarItem)
        {
        }
    }

    public class MasterDetailPageRenderer : AndroidX.DrawerLayout.Widget.DrawerLayout, IVisualElementRenderer
    {
        public MasterDetailPageRenderer(global::Android.Content.Context context) : base(context)
        {
        }
    }
}
