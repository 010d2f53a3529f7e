/*
 * Moves store variables between a questionnaire's variable manager and the StoreVariable table.
 * Both save paths feed Save, which strips a prefix and upserts each variable by store, group and
 * name, one row at a time without a transaction. GetAsVariableManager reads the rows back into a
 * new VariableManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DataSources
{
    /// <summary>
    /// Keeps store variables in the StoreVariable table. A questionnaire holds them under
    /// "Store."; the ones a workflow changes it holds under "_Store.".
    /// </summary>
    public class StoreVariablesDataSource : IStoreVariablesDataSource
    {
        const string StoreRoot = "Store.";
        const string ChangedStoreRoot = "_Store.";

        public void SaveVariableManager(IVariableManager variableManager, int storeId, string groupCode)
        {
            // "Store." names are saved under their full name. "_Store." names do not start with
            // "Store.", so they are left out here.
            Save(variableManager.GetVariableValues().Where(v => v.Name.StartsWith(StoreRoot)), storeId, groupCode, "");
        }

        public void SaveWorkflowChangedVariables(QuestionareWorkFlow workFlow, int storeId, string groupCode)
        {
            // Stripping "_" puts "_Store.ProgressBlockers.A" on the same row as
            // "Store.ProgressBlockers.A" and replaces its value.
            Save(workFlow.Questionare.VariableManager.GetVariableValues().Where(v => v.Name.StartsWith(ChangedStoreRoot)), storeId, groupCode, "_");
        }

        /// <summary>
        /// With a date, only the variables changed after it.
        /// </summary>
        public VariableManager GetAsVariableManager(int storeId, string groupCode, DateTime? changedSince)
        {
            var variables = new VariableManager();
            // The comparison is strictly later than changedSince, so a variable changed at exactly
            // that moment is left out; null returns every variable of the store and group.
            foreach (var stored in StoreVariable.GetAll(storeId, groupCode).Where(v => changedSince == null || v.LastChanged > changedSince))
            {
                variables.SetVariable(stored.Name, stored.Value, stored.LastChanged);
            }
            return variables;
        }

        static void Save(IEnumerable<VariableNameValue> values, int storeId, string groupCode, string prefix)
        {
            foreach (var value in values)
            {
                // Drops the first prefix.Length characters without checking them; the callers'
                // StartsWith filters ensure the prefix is there.
                var name = value.Name.Substring(prefix.Length);
                var stored = StoreVariable.Get(storeId, groupCode, name);
                if (stored == null)
                {
                    new StoreVariable { StoreId = storeId, GroupCode = groupCode, Name = name, Value = value.Value, LastChanged = value.LastChanged }.Insert();
                }
                else
                {
                    stored.Value = value.Value;
                    stored.LastChanged = value.LastChanged;
                    stored.Update();
                }
            }
        }
    }
}
