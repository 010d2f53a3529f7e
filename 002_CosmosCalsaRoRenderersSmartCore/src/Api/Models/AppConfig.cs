namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Per-group settings served by application/appconfig; the app keeps one per group code.
    /// </summary>
    public class AppConfig
    {
        public bool UseSso { get; set; }
        public bool UseChecklistPrecaching { get; set; }
        public bool ShowTemperatureMonitoring { get; set; }
        public string SupportEmailAddress { get; set; }
        /// <summary>
        /// Minutes without user interaction before the session ends; unset keeps the app's default.
        /// </summary>
        public int? IdleSessionTimeoutMinutes { get; set; }
    }
}
