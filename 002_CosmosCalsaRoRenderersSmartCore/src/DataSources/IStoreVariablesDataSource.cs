using System;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DataSources
{
    /// <summary>
    /// Store variables of a group kept on the device, so offline starts see the values that the
    /// server or earlier checklists set.
    /// </summary>
    public interface IStoreVariablesDataSource
    {
        void SaveVariableManager(IVariableManager variableManager, int storeId, string groupCode);
        void SaveWorkflowChangedVariables(QuestionareWorkFlow workFlow, int storeId, string groupCode);
        VariableManager GetAsVariableManager(int storeId, string groupCode, DateTime? changedSince);
    }
}
