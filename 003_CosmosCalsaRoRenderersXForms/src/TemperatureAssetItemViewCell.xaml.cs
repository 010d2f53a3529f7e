/*
 * Xamarin.Forms content view whose constructor loads its layout from the matching XAML.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class TemperatureAssetItemViewCell : ContentView
    {
        public TemperatureAssetItemViewCell()
        {
            InitializeComponent();
        }
    }
}
