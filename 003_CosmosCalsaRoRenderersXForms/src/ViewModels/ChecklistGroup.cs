/*
 * Holds included-checklist view models under a title that is set once when the group is built. As
 * an observable collection, it raises change notifications whenever items are added or removed.
 */
using System.Collections.ObjectModel;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ChecklistGroup : ObservableCollection<IncludedChecklistViewModel>
    {
        public ChecklistGroup(string groupTitle)
        {
            GroupTitle = groupTitle;
        }

        public string GroupTitle { get; private set; }
    }
}
