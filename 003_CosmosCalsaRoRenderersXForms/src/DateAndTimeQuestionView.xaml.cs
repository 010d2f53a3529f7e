using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateAndTimeQuestionView : ContentView
    {
        /// <summary>
        /// Bindings expect a context exposing Date and Time.
        /// </summary>
        public DateAndTimeQuestionView()
        {
            InitializeComponent();
        }
    }
}
