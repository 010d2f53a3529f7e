namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Navigation input for the temperature monitoring list: the store whose assets are shown and
    /// the page title.
    /// </summary>
    public class TemperatureMonitoringViewModelParams
    {
        public int StoreId { get; set; }
        public string Title { get; set; }
    }
}
