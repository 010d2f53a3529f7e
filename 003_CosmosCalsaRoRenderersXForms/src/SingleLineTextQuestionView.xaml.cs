using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SingleLineTextQuestionView : ContentView
    {
        /// <summary>
        /// Bindings expect a context exposing ProposedAnswer, IsShownAsPassword and Keyboard.
        /// </summary>
        public SingleLineTextQuestionView()
        {
            InitializeComponent();
        }
    }
}
