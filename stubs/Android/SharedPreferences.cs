// Stand-in for Android's shared preferences (ISharedPreferences, Android.Preferences.PreferenceManager):
// each preferences file lives in the app's data folder as shared_prefs/NAME.xml, in Android's own
// format, and is written on every Apply. The app stores strings only.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
    public interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        float GetFloat(string key, float defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    internal class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> _open = new Dictionary<string, SharedPreferences>();
        readonly string _path;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        SharedPreferences(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            foreach (var e in XDocument.Load(path).Root.Elements("string"))
                _values[(string)e.Attribute("name")] = e.Value;
        }

        /// <summary>One instance per file, as on Android, so every reader sees every write at once.</summary>
        public static SharedPreferences Open(string path)
        {
            path = Path.GetFullPath(path);
            lock (_open)
            {
                if (!_open.TryGetValue(path, out var prefs))
                    _open[path] = prefs = new SharedPreferences(path);
                return prefs;
            }
        }

        public bool Contains(string key)
        {
            lock (_values)
                return _values.ContainsKey(key);
        }

        public string GetString(string key, string defValue) => (string)Get(key) ?? defValue;

        // A value of another type throws, as Android's ClassCastException does.
        public float GetFloat(string key, float defValue) => (float?)Get(key) ?? defValue;

        object Get(string key)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) ? value : null;
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Write(Dictionary<string, object> changes)
        {
            lock (_values)
            {
                foreach (var change in changes)
                {
                    if (change.Value == null)
                        _values.Remove(change.Key);
                    else
                        _values[change.Key] = change.Value;
                }
                var map = new XElement("map", _values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value)));
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"), map).Save(_path);
            }
        }

        class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences _prefs;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

            public Editor(SharedPreferences prefs)
            {
                _prefs = prefs;
            }

            // A null value removes the key, as on Android.
            public ISharedPreferencesEditor PutString(string key, string value)
            {
                _changes[key] = value;
                return this;
            }

            public void Apply() => _prefs.Write(_changes);
        }
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        const string HasSetDefaultValues = "_has_set_default_values";

        /// <summary>The preferences that the settings screen edits: PACKAGE_preferences.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);

        /// <summary>
        /// Writes the android:defaultValue of every preference in the XML resource whose key is not
        /// set yet; with readAgain false, only the first time it is called.
        /// </summary>
        public static void SetDefaultValues(Context context, int resId, bool readAgain)
        {
            var done = context.GetSharedPreferences(HasSetDefaultValues, FileCreationMode.Private);
            if (!readAgain && done.Contains(HasSetDefaultValues))
                return;
            var prefs = GetDefaultSharedPreferences(context);
            var editor = prefs.Edit();
            foreach (var e in AppPackage.Xml(resId, "xml").Root.DescendantsAndSelf())
            {
                var key = AppPackage.AndroidAttribute(e, "key");
                var value = AppPackage.AndroidAttribute(e, "defaultValue");
                if (key != null && value != null && !prefs.Contains(key))
                    editor.PutString(key, value);
            }
            editor.Apply();
            done.Edit().PutString(HasSetDefaultValues, "true").Apply();
        }
    }
}
