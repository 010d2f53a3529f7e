// Stand-in for Android's application context (Android.App.Application, Android.Content.Context,
// PackageManager, Resources, RestrictionsManager, Bundle): the app's package is the android/
// folder that the Droid build puts next to the program (AndroidManifest.xml, res/, R.txt), and its
// data folder holds the shared preferences and the app's files (files/, .NET's personal folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.App
{
    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();

        /// <summary>Where the app's package is: the android/ folder of the program's output.</summary>
        internal static string PackageDir => Path.Combine(AppContext.BaseDirectory, "android");

        // The launcher uses this: the app's data folder (ANDROID_APP_DATA, else a folder
        // named after the package under the user's local application data).
        public static string DataDir => Path.GetFullPath(Environment.GetEnvironmentVariable("ANDROID_APP_DATA") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            AppPackage.Manifest.Package));

        /// <summary>
        /// The app's own files folder (DATADIR/files), which .NET on Android calls the personal
        /// folder (SpecialFolder.Personal, MyDocuments): made ready before the app's first
        /// activity is created, and named to .NET here through XDG_DOCUMENTS_DIR.
        /// </summary>
        internal static void PrepareFilesDir()
        {
            var files = Path.Combine(DataDir, "files");
            Directory.CreateDirectory(files);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string RestrictionsService = "restrictions";

        public Context ApplicationContext => App.Application.Context;

        public string PackageName => AppPackage.Manifest.Package;

        public PackageManager PackageManager { get; } = new PackageManager();

        public Resources Resources { get; } = new Resources();

        public Resources.Theme Theme { get; } = new Resources.Theme();

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) =>
            SharedPreferences.Open(Path.Combine(App.Application.DataDir, "shared_prefs", name + ".xml"));

        public Java.Lang.Object GetSystemService(string name) =>
            name == RestrictionsService ? new RestrictionsManager() : null;

        public Drawable GetDrawable(int id) => Resources.GetDrawable(id);
    }

    public class Intent : Java.Lang.Object
    {
    }

    public class RestrictionsManager : Java.Lang.Object
    {
        // The launcher uses this: the restrictions that device management sets for the app.
        public static Bundle Restrictions { get; } = new Bundle();

        public Bundle ApplicationRestrictions => new Bundle(Restrictions);
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values;

        public Bundle()
        {
            _values = new Dictionary<string, object>();
        }

        public Bundle(Bundle bundle)
        {
            lock (bundle._values)
                _values = new Dictionary<string, object>(bundle._values);
        }

        public bool ContainsKey(string key)
        {
            lock (_values)
                return _values.ContainsKey(key);
        }

        public string GetString(string key) => Get(key) as string;

        public bool GetBoolean(string key) => Get(key) is bool value && value;

        public void PutString(string key, string value) => Put(key, value);

        public void PutBoolean(string key, bool value) => Put(key, value);

        object Get(string key)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) ? value : null;
        }

        void Put(string key, object value)
        {
            lock (_values)
                _values[key] = value;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
    }

    public enum LaunchMode
    {
        SingleInstance
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The app's own package (the only one the app asks for), from its AndroidManifest.xml.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var manifest = AppPackage.Manifest;
            return new PackageInfo { VersionName = manifest.VersionName, VersionCode = manifest.VersionCode };
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public string GetString(int id) =>
            AppPackage.Values("string").TryGetValue(AppPackage.Name(id, "string"), out var text) ? text : throw NotFound(id);

        public Drawable GetDrawable(int id)
        {
            var path = AppPackage.File(id, "drawable");
            return path != null ? new BitmapDrawable(this, Graphics.BitmapFactory.DecodeFile(path)) : throw NotFound(id);
        }

        static Exception NotFound(int id) => new InvalidOperationException($"Resources.NotFoundException: resource ID #0x{id:x}");

        // No theme is applied off a phone, so no theme attribute resolves.
        public class Theme : Java.Lang.Object
        {
            public bool ResolveAttribute(int resid, Util.TypedValue outValue, bool resolveRefs) => false;
        }
    }
}

namespace Android
{
    /// <summary>
    /// The app's package as the Droid build lays it out in PackageDir: AndroidManifest.xml, res/
    /// (file names as in the project) and R.txt (aapt's ids, "int layout tabbar 0x7f020001").
    /// </summary>
    internal static class AppPackage
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        static string _loadedFrom;
        static (string Package, string VersionName, int VersionCode) _manifest;
        static Dictionary<int, (string Type, string Name)> _ids;

        public static (string Package, string VersionName, int VersionCode) Manifest
        {
            get
            {
                Load();
                return _manifest;
            }
        }

        /// <summary>The name of resource id, which must be of the type given.</summary>
        public static string Name(int id, string type)
        {
            Load();
            return _ids.TryGetValue(id, out var entry) && entry.Type == type ? entry.Name
                : throw new InvalidOperationException($"Resources.NotFoundException: no {type} resource ID #0x{id:x}");
        }

        public static int Id(string type, string name)
        {
            Load();
            return _ids.FirstOrDefault(e => e.Value.Type == type && e.Value.Name == name).Key;
        }

        /// <summary>The file of a file-based resource (layout, xml, drawable); aapt's names are the file names in lower case.</summary>
        public static string File(int id, string type)
        {
            var name = Name(id, type);
            var folder = Path.Combine(App.Application.PackageDir, "res", type);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant() == name)
                : null;
        }

        public static XDocument Xml(int id, string type) =>
            XDocument.Load(File(id, type) ?? throw new InvalidOperationException($"Resources.NotFoundException: resource ID #0x{id:x}"));

        public static string AndroidAttribute(XElement element, string name) => (string)element.Attribute(AndroidNs + name);

        /// <summary>The values of one type (string ...) in res/values/*.xml, by name.</summary>
        public static Dictionary<string, string> Values(string type) =>
            Directory.GetFiles(Path.Combine(App.Application.PackageDir, "res", "values"), "*.xml")
                .SelectMany(f => XDocument.Load(f).Root.Elements(type))
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);

        static void Load()
        {
            var dir = App.Application.PackageDir;
            lock (AndroidNs)
            {
                if (_loadedFrom == dir)
                    return;
                var root = XDocument.Load(Path.Combine(dir, "AndroidManifest.xml")).Root;
                _manifest = ((string)root.Attribute("package"), AndroidAttribute(root, "versionName"), int.Parse(AndroidAttribute(root, "versionCode")));
                _ids = System.IO.File.ReadLines(Path.Combine(dir, "R.txt"))
                    .Select(line => line.Split(' '))
                    .Where(f => f[0] == "int" && f[1] != "styleable")
                    .ToDictionary(f => Convert.ToInt32(f[3], 16), f => (f[1], f[2]));
                _loadedFrom = dir;
            }
        }
    }
}
