using System;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public enum BusyMessage
    {
        Loading,
    }

    /// <summary>
    /// Shows the busy state and opens an included checklist for IncludedChecklistViewModel.
    /// </summary>
    public interface IWorkFlowRenderer
    {
        void ShowBusyIndicator(BusyMessage message);
        void HideBusyIndicator();
        void InitiateWorkFlow(Checklist checklist, Guid stepId, Guid questionId, Guid includedItemId);
    }
}
