namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    /// <summary>
    /// How a checklists refresh went. The data sources set the first names; the view models read
    /// the same states under the names after them.
    /// </summary>
    public enum ChecklistsDataSourceRefreshStatus
    {
        DownloadedOk,
        Cancelled,
        ServerError,
        NetworkError,
        ReadFromStoreFailed,
        RefreshedFromApi = DownloadedOk,
        Failed = ServerError,
        RefreshedLocalOnlyDueToServerOffline = ServerError,
        PartialSuccess = NetworkError,
        RefreshedLocalOnlyDueToNoInternet = NetworkError,
        LoadedLocally = NetworkError,
    }
}
