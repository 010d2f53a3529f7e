/*
 * Builds a fixed-height row whose one label shows the binding context's Name.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class DefaultAccordionTemplate : AbsoluteLayout
    {
        public DefaultAccordionTemplate()
        {
            Padding = 5;
            HeightRequest = 50;

            Label txtName = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            // With AbsoluteLayoutFlags.All every value is proportional: x 0 pins the left edge, y
            // .5 centres vertically, width .5 takes half the row and height 1 all of it.
            this.Children.Add(txtName, new Rectangle(0, .5, 0.5, 1), AbsoluteLayoutFlags.All);
            txtName.SetBinding(Label.TextProperty, "Name");
        }
    }
}
