using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// GlobalStyles resource dictionary.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalStyles : ResourceDictionary
    {
        /// <summary>
        /// Creates a new instance of the <see cref="GlobalStyles"/> class.
        /// </summary>
        public GlobalStyles()
        {
            // Fills this dictionary from the XAML; each style's StaticResource image must be
            // declared above it.
            InitializeComponent();
        }
    }
}
