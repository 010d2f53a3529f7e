using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    /// <summary>
    /// Opens a checklist of the list as a live run, online or from the offline cache.
    /// </summary>
    public interface ILiveQuestionareDataSource
    {
        Task<Checklist> LoadLiveAsync(Checklist checklist, bool useNetwork, Action<bool> showProgressCallback);
        bool CanStartLive(Checklist checklist);
    }
}
