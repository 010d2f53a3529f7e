/*
 * Holds the outcome of a checklist refresh: the merged checklist models, the stored modules and
 * categories, and the refresh status. All three are set once in the constructor and hold the
 * references passed in.
 */
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ChecklistsRefreshResult
    {
        public ChecklistsRefreshResult(IList<IChecklistModel> checklistModels, IList<TemplateCategory> modulesAndCategories, ChecklistsDataSourceRefreshStatus status)
        {
            ChecklistModels = checklistModels;
            ModulesAndCategories = modulesAndCategories;
            RefreshStatus = status;
        }

        public IList<IChecklistModel> ChecklistModels { get; private set; }

        public ChecklistsDataSourceRefreshStatus RefreshStatus { get; private set; }

        public IList<TemplateCategory> ModulesAndCategories { get; private set; }
    }
}
