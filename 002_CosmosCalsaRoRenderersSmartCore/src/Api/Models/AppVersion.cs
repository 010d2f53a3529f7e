namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Answer of the version check for the running app.
    /// </summary>
    public class AppVersion
    {
        public bool UpgradeAvailable { get; set; }
    }
}
