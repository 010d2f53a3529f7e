// Stand-in for Xamarin.Essentials (the served package throws on plain .NET for every device feature
// the app calls): version tracking kept in a file, connectivity, device info, geolocation (which has
// no fix here) and the camera/photo library through MediaPicker, each fed by the host or the launcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Remembers every version and build the app was launched with, in a file, so that the first
    /// launch of a version or build can be told. Track records this launch.
    /// </summary>
    public static class VersionTracking
    {
        static readonly object _lock = new object();
        static string _version = "1.0.0";
        static string _build = "1";
        static List<string> _versions;
        static List<string> _builds;
        static bool _firstEver, _firstVersion, _firstBuild, _tracked;

        // The Android host stand-in uses this: the app's version name and code from its package info.
        public static void SetAppVersion(string version, string build)
        {
            lock (_lock)
            {
                _version = version;
                _build = build;
                _versions = null;
                _tracked = false;
            }
        }

        // The launcher uses this: the file where launches are remembered (set before the app starts).
        public static string FilePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "versiontracking.txt");

        /// <summary>Adds this launch's version and build to the file (two lines, oldest first).</summary>
        public static void Track()
        {
            lock (_lock)
            {
                Load();
                if (_tracked)
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllLines(FilePath, new[] { string.Join("|", _versions), string.Join("|", _builds) });
                _tracked = true;
            }
        }

        public static string CurrentVersion { get { Load(); return _version; } }
        public static string CurrentBuild { get { Load(); return _build; } }
        public static bool IsFirstLaunchEver { get { Load(); return _firstEver; } }
        public static bool IsFirstLaunchForCurrentVersion { get { Load(); return _firstVersion; } }
        public static bool IsFirstLaunchForCurrentBuild { get { Load(); return _firstBuild; } }

        /// <summary>Every version launched, oldest first, this one included.</summary>
        public static IEnumerable<string> VersionHistory { get { lock (_lock) { Load(); return _versions.ToList(); } } }

        /// <summary>The version launched before the current one; null when there was none.</summary>
        public static string PreviousVersion
        {
            get
            {
                lock (_lock)
                {
                    Load();
                    var i = _versions.IndexOf(_version);
                    return i > 0 ? _versions[i - 1] : null;
                }
            }
        }

        public static bool IsFirstLaunchForVersion(string version) => CurrentVersion == version && IsFirstLaunchForCurrentVersion;

        // Reads the launches remembered before this one and adds this one (in memory).
        static void Load()
        {
            lock (_lock)
            {
                if (_versions != null)
                    return;
                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
                _versions = Split(lines.ElementAtOrDefault(0));
                _builds = Split(lines.ElementAtOrDefault(1));
                _firstEver = _versions.Count == 0;
                _firstVersion = !_versions.Contains(_version);
                _firstBuild = !_builds.Contains(_build);
                if (_firstVersion)
                    _versions.Add(_version);
                if (_firstBuild)
                    _builds.Add(_build);
            }
        }

        static List<string> Split(string line) =>
            string.IsNullOrEmpty(line) ? new List<string>() : line.Split('|').ToList();
    }

    public enum NetworkAccess
    {
        None,
        Internet
    }

    public static class Connectivity
    {
        // The launcher uses this: None when the phone is offline (Internet unless set).
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    public static class DeviceInfo
    {
        public static string Platform => "Android";
        public static Version Version => Environment.OSVersion.Version;
    }

    public enum GeolocationAccuracy
    {
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy) { }
    }

    public class Location
    {
        public double Latitude { get; }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
    }

    public static class Geolocation
    {
        /// <summary>Needs the location permission (Plugin.Permissions' answer); null: no fix.</summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (CrossPermissions.Answer != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                throw new PermissionException("Location permission was not granted");
            return Task.FromResult<Location>(null);
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    /// <summary>
    /// The camera and the photo library give the picture file the launcher named last, copied as a
    /// new file; with none named the person cancelled and the result is null. Both need the
    /// camera/storage permission (Plugin.Permissions' answer).
    /// </summary>
    public static class MediaPicker
    {
        static string _next;

        // The launcher uses this: the picture file the next photo taken or picked will be.
        public static void SetNextPhoto(string path)
        {
            _next = path;
        }

        public static Task<FileResult> CapturePhotoAsync() => Task.FromResult(Take());

        public static Task<FileResult> PickPhotoAsync() => Task.FromResult(Take());

        static FileResult Take()
        {
            if (CrossPermissions.Answer != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                throw new PermissionException("Camera permission was not granted");
            var path = System.Threading.Interlocked.Exchange(ref _next, null);
            if (path == null || !File.Exists(path))
                return null;
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            File.Copy(path, copy);
            return new FileResult(copy);
        }
    }
}
