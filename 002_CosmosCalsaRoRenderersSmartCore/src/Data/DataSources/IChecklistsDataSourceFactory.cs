/*
 * Builds a checklists data source from the network state, user, store, store time zone and group
 * code.
 */
using System;

namespace Cosmos.CalsaRo.Renderers.SmartCore.Data.DataSources
{
    public interface IChecklistsDataSourceFactory
    {
        IChecklistsDataSource GetChecklistsDataSource(bool hasNetworkConnection, int userId, int storeId, TimeZoneInfo storeTimeZone, string groupCode);
    }
}
