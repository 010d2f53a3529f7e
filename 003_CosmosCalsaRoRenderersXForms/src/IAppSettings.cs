using System.Collections.Generic;
using Cosmos.CalsaRo.Api.Models;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// The app's settings, kept by the platform (Droid.AppSettings).
    /// </summary>
    public interface IAppSettings
    {
        string GroupCode { get; set; }
        bool UseSsoForLogin { get; set; }
        string Username { get; set; }
        string ProbeType { get; set; }
        string TemperatureScale { get; set; }
        float TemperatureStableDelta { get; }
        bool TemperatureProbeStayConnected { get; set; }
        /// <summary>
        /// The AppConfig last fetched for each group code.
        /// </summary>
        Dictionary<string, AppConfig> GroupAppConfigs { get; set; }
        void RecordRecentStore(int id);
        IEnumerable<int> RecentStoreIds { get; set; }
        bool UseLorrevexLogin { get; set; }
        bool UseServerHostedLogin { get; set; }
        string Version { get; }
        string NotificationDeviceToken { get; set; }
    }
}
