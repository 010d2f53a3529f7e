/*
 * Holds one store's display data: its id, grouping and item names, optional coordinates and
 * whether it has temperature assets. The data is set either one property at a time after the
 * parameterless constructor or all at once through the six-argument one.
 */
namespace Cosmos.CalsaRo.Renderers.SmartCore
{
public class StoreViewModel
    {
        public string ItemName { get; set; }

        public string GroupingName { get; set; }
        
        public int StoreId { get; set; }

        /// <summary>
        /// The coordinates are nullable, so a store can exist without a position.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        
        public bool HasTemperatureAssets { get; set; }

        public StoreViewModel()
        {
                
        }
        public StoreViewModel(int storeId, string groupingName, string itemName, decimal? latitude, decimal? longitude, bool hasTemperatureAssets)
        {
            this.StoreId = storeId;
            this.GroupingName = groupingName;
            this.ItemName = itemName;
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.HasTemperatureAssets = hasTemperatureAssets;
        }
    }
}
