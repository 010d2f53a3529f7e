using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// The item view AccordionView builds: a MyItemView whose sub-items use the given template. It
    /// finds its accordion itself, as its grandparent.
    /// </summary>
    public class AccordionItemView : MyItemView
    {
        public AccordionItemView(DataTemplate itemTemplate, AccordionView accordion)
        {
            ChildItemTemplate = itemTemplate;
        }
    }
}
