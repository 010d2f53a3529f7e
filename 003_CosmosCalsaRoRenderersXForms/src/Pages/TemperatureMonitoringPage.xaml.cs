using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, WrapInNavigationPage = true, NoHistory = true)]
    public partial class TemperatureMonitoringPage : MvxContentPage<TemperatureMonitoringViewModel>
    {
        public TemperatureMonitoringPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The XAML behavior sends this same tap to AssetTappedCommand; this handler only clears
        /// the row highlight.
        /// </summary>
        void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
