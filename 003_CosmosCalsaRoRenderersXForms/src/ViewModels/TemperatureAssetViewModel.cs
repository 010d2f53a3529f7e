using System;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Row model for one asset with its latest temperature, filled in once when the list is built
    /// (TemperatureAssetItemViewCell binds to it).
    /// </summary>
    public class TemperatureAssetViewModel
    {
        public Guid AssetId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The latest temperature as shown, with its unit, or "---".
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Local time of the latest temperature; null when the asset has none.
        /// </summary>
        public DateTime? SampleDate { get; set; }
        /// <summary>
        /// True when the latest temperature is more than a day old.
        /// </summary>
        public bool OldDate { get; set; }
    }
}
