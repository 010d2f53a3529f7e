namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Navigation input for an asset's temperature chart: the tapped asset row.
    /// </summary>
    public class TemperatureChartViewModelParams
    {
        public TemperatureChartViewModelParams(TemperatureAssetViewModel asset)
        {
            Asset = asset;
        }

        public TemperatureAssetViewModel Asset { get; private set; }
    }
}
