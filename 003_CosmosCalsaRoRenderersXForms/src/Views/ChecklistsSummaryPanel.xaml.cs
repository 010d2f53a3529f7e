/*
 * A Xamarin.Forms content view whose layout is declared in XAML and compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Cosmos.CalsaRo.Renderers.XForms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistsSummaryPanel : ContentView
    {
        public ChecklistsSummaryPanel()
        {
            // Builds the controls declared in the XAML; fields for named XAML elements stay null
            // until this runs.
            InitializeComponent();
        }
    }
}
