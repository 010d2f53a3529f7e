/*
 * Android implementation of IAppSettings that keeps settings in two SharedPreferences stores: the
 * default preferences (UserVisiblePreferences) and a private file named by PrefsName
 * (HiddenPreferences). Each property reads its key on every get and falls back to a default when
 * the key is absent. Writes go through an editor with Apply, so the new value is visible in memory
 * at once while the disk write happens asynchronously. Non-string values are stored as text:
 * booleans as "yes"/"no" or "true"/"false" depending on the store, the recent-store list as
 * comma-separated ids, the group configs as JSON, and the probe GUID as its last 12 hex digits.
 */
using Android.App;
using Android.Content;
using Android.Preferences;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    public class AppSettings : IAppSettings
    {
        /// <summary>
        /// File name of the private store behind HiddenPreferences; values already saved are only
        /// found under this name.
        /// </summary>
        private static string PrefsName = "HiddenPrefs";

        /// <summary>
        /// Upper bound on the length of the list kept by RecordRecentStore.
        /// </summary>
        public const int MaxRecentStores = 5;

        public string GroupCode
        {
            get => UserVisiblePreferences.GetString("group_code", "");
            set
            {
                var editor = UserVisiblePreferences.Edit();
                editor.PutString("group_code", value);
                editor.Apply();
            }
        }
        /// <summary>
        /// Stored as "yes"/"no" in the default store; any other stored text reads as false.
        /// </summary>
        public bool UseSsoForLogin
        {
            get => UserVisiblePreferences.GetString("use_sso", "no") == "yes";
            set
            {
                var editor = UserVisiblePreferences.Edit();
                editor.PutString("use_sso", value ? "yes" : "no");
                editor.Apply();
            }
        }
        public string Username
        {
            get => HiddenPreferences.GetString("username", "");
            set
            {
                var editor = HiddenPreferences.Edit();
                editor.PutString("username", value);
                editor.Apply();
            }
        }
        public string ProbeType
        {
            get => UserVisiblePreferences.GetString("temperature_probetype", "temperature_probetype_ble");
            set
            {
                var editor = UserVisiblePreferences.Edit();
                editor.PutString("temperature_probetype", value);
                editor.Apply();
            }
        }
        public string TemperatureScale
        {
            get => UserVisiblePreferences.GetString("temperature_scale", "temperature_scale_celcius");
            set
            {
                var editor = UserVisiblePreferences.Edit();
                editor.PutString("temperature_scale", value);
                editor.Apply();
            }
        }
        /// <summary>
        /// Read-only here: returns 0.5 unless a float has been written under
        /// temperature_stable_delta in the private store.
        /// </summary>
        public float TemperatureStableDelta
        {
            get
            {
                var prefs = HiddenPreferences;
                var delta = 0.5f; // default to 0.5 degrees stable 
                delta = prefs.GetFloat("temperature_stable_delta", delta);
                return delta;
            }
        }
        /// <summary>
        /// Same "yes"/"no" encoding as UseSsoForLogin.
        /// </summary>
        public bool TemperatureProbeStayConnected
        {
            get => UserVisiblePreferences.GetString("temperature_probe_stay_connected", "no") == "yes";
            set
            {
                var editor = UserVisiblePreferences.Edit();
                editor.PutString("temperature_probe_stay_connected", value ? "yes" : "no");
                editor.Apply();
            }
        }

        /// <summary>
        /// Deserialized from JSON on every get, so each call returns a new dictionary and changes
        /// persist only when the property is assigned back. A missing key, or JSON that fails to
        /// parse, yields an empty dictionary.
        /// </summary>
        public Dictionary<string, Cosmos.CalsaRo.Api.Models.AppConfig> GroupAppConfigs
        {
            get
            {
                var groupAppConfigs = new Dictionary<string, Cosmos.CalsaRo.Api.Models.AppConfig>();
                var json = HiddenPreferences.GetString("group_app_configs", "");
                if (json != "")
                {
                    try
                    {
                        groupAppConfigs = JsonConvert.DeserializeObject<Dictionary<string, Cosmos.CalsaRo.Api.Models.AppConfig>>(json);
                    }
                    catch
                    {
                        // no-op
                    }
                }
                return groupAppConfigs;
            }
            set
            {
                var editor = HiddenPreferences.Edit();
                var json = JsonConvert.SerializeObject(value);
                editor.PutString("group_app_configs", json);
                editor.Apply();
            }
        }

        /// <summary>
        /// Puts id at the front of the persisted list, moving it if already present, and trims to
        /// MaxRecentStores. With stored 3,7,1,9,4, recording 1 gives 1,3,7,9,4; recording 8 gives
        /// 8,3,7,1,9,4, then drops the last, leaving 8,3,7,1,9.
        /// </summary>
        public void RecordRecentStore(int id)
        {
            // ToList forces the lazy parse of RecentStoreIds before the list is modified.
            var lsIds = RecentStoreIds.ToList();

            if (lsIds.Contains(id)) // move to front of list
                lsIds.Remove(id);

            lsIds.Insert(0, id);

            if (lsIds.Count > MaxRecentStores)
                lsIds.RemoveAt(lsIds.Count - 1);

            RecentStoreIds = lsIds;
        }

        /// <summary>
        /// Persisted as comma-separated text such as "8,3,7", and empty text gives an empty
        /// sequence. The getter is lazy, so int.Parse runs, and throws on a non-numeric entry, only
        /// when the result is enumerated.
        /// </summary>
        public IEnumerable<int> RecentStoreIds
        {
            get
            {
                var sIds = HiddenPreferences.GetString("recent_store_ids", string.Empty);
                return sIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(si => int.Parse(si));
            }
            set
            {
                var prefs = HiddenPreferences;
                var ids = value.Select(v => v.ToString()).ToList();
                var editor = prefs.Edit();
                editor.PutString("recent_store_ids", string.Join(",", ids));
                editor.Apply();
            }
        }

        /// <summary>
        /// Stored as lower-cased bool.ToString text, "true" or "false", in the private store; a
        /// missing key or any other text reads as false.
        /// </summary>
        public bool UseLorrevexLogin
        {
            get
            {
                var prefs = HiddenPreferences;

                var val = prefs.GetString("use_lorrevex_login", string.Empty);
                if (val == string.Empty)
                    return false;
                return val == "true" ? true : false;
            }
            set
            {
                var editor = HiddenPreferences.Edit();
                editor.PutString("use_lorrevex_login", value.ToString().ToLower());
                editor.Apply();
            }
        }

        /// <summary>
        /// Same encoding as UseLorrevexLogin, kept under the use_saml2_login key.
        /// </summary>
        public bool UseServerHostedLogin
        {
            get
            {
                var prefs = HiddenPreferences;

                var val = prefs.GetString("use_saml2_login", string.Empty);
                if (val == string.Empty)
                    return false;
                return val == "true" ? true : false;
            }
            set
            {
                var editor = HiddenPreferences.Edit();
                editor.PutString("use_saml2_login", value.ToString().ToLower());
                editor.Apply();
            }
        }

        /// <summary>
        /// Default preferences of the application context, looked up again on each access instead
        /// of being cached.
        /// </summary>
        private ISharedPreferences UserVisiblePreferences => PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context);

        /// <summary>
        /// Private preferences file named by PrefsName, opened with FileCreationMode.Private on
        /// each access.
        /// </summary>
        private ISharedPreferences HiddenPreferences => global::Android.App.Application.Context.GetSharedPreferences(PrefsName, FileCreationMode.Private);

        /// <summary>
        /// Formats the installed package version as "VersionName (VersionCode)", for example "2.3.1
        /// (45)".
        /// </summary>
        public string Version
        {
            get
            {
                var context = global::Android.App.Application.Context;
                var pacMan = context.ApplicationContext.PackageManager;
                var pacInfo = pacMan.GetPackageInfo(context.ApplicationContext.PackageName, 0);
                return $"{pacInfo.VersionName} ({pacInfo.VersionCode})";
            }
        }

        public string NotificationDeviceToken
        {
            get => HiddenPreferences.GetString("deviceToken", string.Empty);
            set
            {
                var editor = HiddenPreferences.Edit();
                editor.PutString("deviceToken", value);
                editor.Apply();
            }
        }

        /// <summary>
        /// Only the last 12 hex digits of the GUID are persisted, so the rest of the GUID reads
        /// back as zeros.
        /// </summary>
        public Guid AssociatedProbeDeviceId
        {
            get
            {
                var storedId = UserVisiblePreferences.GetString("temperature_paired_id", string.Empty);

                if (storedId != string.Empty)
                {
                    // Shorter values are left-padded with zeros, e.g. "1A2B" becomes
                    // "000000001A2B".
                    if (storedId.Length < 12)
                        storedId = storedId.PadLeft(12, '0');
                    Guid idGuid;
                    Guid guid = Guid.Empty;
                    // Puts the stored digits in place of the all-zero last group in Guid.Empty's
                    // string form, so "000000001A2B" parses as
                    // 00000000-0000-0000-0000-000000001A2B. Text that does not parse gives
                    // Guid.Empty.
                    if (Guid.TryParse(guid.ToString().Replace("000000000000", storedId), out idGuid))
                        return idGuid;
                }

                return Guid.Empty;
            }
            set
            {
                var editor = UserVisiblePreferences.Edit();

                string storedId = null;
                // Bytes 10 to 15 of ToByteArray form the last group of the string form. They are
                // written as 12 uppercase hex digits without dashes, which is what the getter
                // reads back.
                if (value != Guid.Empty)
                {
                    storedId = BitConverter.ToString(value.ToByteArray().Skip(10).Take(6).ToArray()).Replace("-", "");
                }

                // For Guid.Empty storedId stays null, and putting null removes the key, so the
                // getter then returns Guid.Empty.
                editor.PutString("temperature_paired_id", storedId);
                editor.Apply();
            }
        }
    }
}
