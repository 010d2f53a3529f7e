using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A store the user works at; TimeZone is the time zone id.
    /// </summary>
    public class Store
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TimeZone { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public List<AssetType> AssetTypes { get; set; }
    }
}
