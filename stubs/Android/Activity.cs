// Stand-in for Android's activities (Android.App.Activity, ActivityAttribute, Instrumentation,
// ProgressDialog, AndroidX's AppCompatActivity): the launcher plays the system and calls the
// lifecycle through Instrumentation; content views are built from the app's layout resources, and
// what would show on the phone's screen is written to the program's output.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    public enum Result
    {
    }

    public class Activity : Context
    {
        readonly Dictionary<int, View> _views = new Dictionary<int, View>();

        public Intent Intent { get; } = new Intent();

        /// <summary>Set when the app asked to go to the background (MoveTaskToBack); cleared when it resumes.</summary>
        public bool IsTaskMovedToBack { get; internal set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnUserLeaveHint()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnUserInteraction()
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public bool MoveTaskToBack(bool nonRoot)
        {
            IsTaskMovedToBack = true;
            Console.WriteLine("[Android] the app moved to the background");
            return true;
        }

        public void Finish()
        {
            Console.WriteLine($"[Android] {GetType().Name} finished");
        }

        /// <summary>Builds the views of a layout resource; those with an android:id can be found by it.</summary>
        public void SetContentView(int layoutResID)
        {
            _views.Clear();
            foreach (var e in AppPackage.Xml(layoutResID, "layout").Root.DescendantsAndSelf())
            {
                var id = AppPackage.AndroidAttribute(e, "id");
                if (id == null || !id.StartsWith("@+id/"))
                    continue;
                var viewId = AppPackage.Id("id", id.Substring(5));
                _views[viewId] = e.Name.LocalName.EndsWith("WebView") ? new Webkit.WebView(this) : new View(this);
            }
        }

        public T FindViewById<T>(int id) where T : View => _views.TryGetValue(id, out var view) ? (T)view : null;

        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void UserLeaveHint() => OnUserLeaveHint();
    }

    /// <summary>What the system calls on an activity; the launcher and tests use it.</summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle)
        {
            Application.PrepareFilesDir();
            activity.Create(icicle);
        }

        public void CallActivityOnResume(Activity activity)
        {
            activity.IsTaskMovedToBack = false;
            activity.Resume();
        }

        public void CallActivityOnPause(Activity activity) => activity.Pause();

        public void CallActivityOnUserLeaving(Activity activity) => activity.UserLeaveHint();
    }

    public class ProgressDialog : Java.Lang.Object
    {
        readonly Context _context;
        string _title;

        public ProgressDialog(Context context)
        {
            _context = context;
        }

        public bool Indeterminate { get; set; }

        public void SetTitle(int titleId)
        {
            _title = _context.Resources.GetString(titleId);
        }

        public void Show()
        {
            Console.WriteLine($"[Android] progress dialog: {_title}");
        }

        public void Dismiss()
        {
            Console.WriteLine($"[Android] progress dialog closed: {_title}");
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
