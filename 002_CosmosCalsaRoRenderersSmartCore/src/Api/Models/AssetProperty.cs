using System;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// One recorded property of an asset, e.g. a temperature; the value travels as text.
    /// </summary>
    public class AssetProperty
    {
        public string PropertyType { get; set; }
        public string Value { get; set; }
        public DateTime LastChangedUtc { get; set; }
    }
}
