/*
 * Picks a template for each checklist item, giving the deletable layout to items that allow
 * deletion.
 */
using Xamarin.Forms;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class ChecklistItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalTemplate { get; set; }

        public DataTemplate DeleteableTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var itemVM = item as ChecklistViewModel;
            // Any item that is null or not a ChecklistViewModel gets a null template.
            if (itemVM == null)
                return null;

            // When CanDelete is false, the item uses NormalTemplate.
            if (!itemVM.CanDelete)
                return NormalTemplate;
            else
                return DeleteableTemplate;
        }
    }
}
