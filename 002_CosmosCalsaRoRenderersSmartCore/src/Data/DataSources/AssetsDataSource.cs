using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources
{
    /// <summary>
    /// The assets of a store, of the types in AssetTypeFilter (all when it is empty).
    /// </summary>
    public class AssetsDataSource
    {
        readonly int _storeId;

        public AssetsDataSource(int storeId)
        {
            _storeId = storeId;
        }

        public IEnumerable<AssetType> AssetTypeFilter { get; set; }

        /// <summary>
        /// Null when the server could not be asked.
        /// </summary>
        public async Task<List<Asset>> RefreshDataAsync()
        {
            try
            {
                return await ServiceLocator.Current.GetInstance<ICalsaRoApiClient>().GetStoreAssets(_storeId, AssetTypeFilter);
            }
            catch (Exception ex)
            {
                ServiceLocator.Current.GetInstance<ILogger>().Error($"Store assets for {_storeId}: {ex.Message}");
                return null;
            }
        }
    }
}
