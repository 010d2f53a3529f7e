using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateQuestionView : ContentView
    {
        /// <summary>
        /// Bindings expect a context exposing Date.
        /// </summary>
        public DateQuestionView()
        {
            InitializeComponent();
        }
    }
}
