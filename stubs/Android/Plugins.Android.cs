// Stand-in for the Android sides of the plugins (Plugin.CurrentActivity, Plugin.Permissions'
// PermissionsImplementation, ZXing.Net.Mobile.Forms.Android, Plugin.FirebasePushNotification's
// FirebasePushNotificationManager, Xamarin.Essentials.Platform). Permission answers come from the
// launcher at once (Plugin.Permissions' CrossPermissions.Answer), so no system permission result
// ever arrives to hand on; the app is never opened from a notification.
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        class CurrentActivity : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }

    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}

namespace Plugin.FirebasePushNotification
{
    public static class FirebasePushNotificationManager
    {
        public static void ProcessIntent(Activity activity, Intent intent, bool enableDelayedResponse = true)
        {
        }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>Version tracking reads the app's version from its package, as Essentials does.</summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            var info = activity.PackageManager.GetPackageInfo(activity.PackageName, 0);
            VersionTracking.SetAppVersion(info.VersionName, info.VersionCode.ToString());
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
