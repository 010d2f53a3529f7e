using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiChoiceQuestionView : ContentView
    {
        /// <summary>
        /// The binding context is the option group; each option gets a radio button.
        /// </summary>
        public MultiChoiceQuestionView()
        {
            InitializeComponent();
        }
    }
}
