/*
 * Code-behind for a Xamarin.Forms view whose layout is compiled from XAML at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopwatchQuestionView : ContentView
    {
        public StopwatchQuestionView()
        {
            // Loads the XAML-declared children; skipping it leaves the view empty.
            InitializeComponent();
        }
    }

}
