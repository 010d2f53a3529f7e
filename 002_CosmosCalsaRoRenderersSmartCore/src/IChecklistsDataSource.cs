using System.Threading;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    /// <summary>
    /// The checklists of a user at a store, from the server or from what the device holds.
    /// </summary>
    public interface IChecklistsDataSource
    {
        Task<ChecklistsRefreshResult> RefreshDataAsync(bool getFromServer, CancellationToken cancellationToken = default);
    }
}
