/*
 * Picks a row template from the runtime type of each result item: follow-up results and
 * send-communication results each get their own template.
 */
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    public class ResultDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CommsTemplate { get; set; }
        public DataTemplate FollowUpTemplate { get; set; }
        public DataTemplate ActionPlanTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is FollowUpActionResultViewModel)
            {
                return FollowUpTemplate;
            }
            else if (item is SendCommunicationActionResultViewModel)
            {
                return CommsTemplate;
            }
            // Any other item, null included, falls back to ActionPlanTemplate.
            return ActionPlanTemplate;
        }
    }
}
