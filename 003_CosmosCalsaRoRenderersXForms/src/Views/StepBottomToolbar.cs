using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    /// <summary>
    /// Bar at the foot of a step page with Back and Exit, bound to the step view model's
    /// BackCommand and ExitCommand; Next is the page's toolbar item.
    /// </summary>
    public class StepBottomToolbar : ContentView
    {
        public StepBottomToolbar()
        {
            var back = new Button { Text = AppResource.Checklist_Back, HorizontalOptions = LayoutOptions.StartAndExpand };
            back.SetBinding(Button.CommandProperty, "BackCommand");
            var exit = new Button { Text = AppResource.Checklist_Exit, HorizontalOptions = LayoutOptions.EndAndExpand };
            exit.SetBinding(Button.CommandProperty, "ExitCommand");

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(8, 0),
                Children = { back, exit }
            };
        }
    }
}
