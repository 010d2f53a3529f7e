/*
 * Code-behind for a barcode question view that only loads its XAML layout.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class BarcodeQuestionView : ContentView
    {
        public BarcodeQuestionView()
        {
            InitializeComponent();

        }
    }
}
