/*
 * Picks the checklist data source by network state: the online ChecklistsDataSource when
 * connected, otherwise OfflineChecklistsDataSource. The caller passes userId before storeId, but
 * both constructors take storeId first, so the arguments are reordered here.
 */
using Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources;
using System;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ChecklistsDataSourceFactory : IChecklistsDataSourceFactory
    {
        public IChecklistsDataSource GetChecklistsDataSource(bool hasNetworkConnection, int userId, int storeId, TimeZoneInfo storeTimeZone, string groupCode)
        {
            if (hasNetworkConnection)
            {
                return new ChecklistsDataSource(storeId, userId, storeTimeZone, groupCode);
            }
            else
            {
                return new OfflineChecklistsDataSource(storeId, userId, storeTimeZone, groupCode);
            }
        }
    }
}
