using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimeQuestionView : ContentView
    {
        /// <summary>
        /// Bindings expect a context exposing Time.
        /// </summary>
        public TimeQuestionView()
        {
            InitializeComponent();
        }
    }
}
