using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// The asset's readings over time, oldest first, as date and temperature rows under the two
    /// axis titles.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, WrapInNavigationPage = true, NoHistory = false)]
    public partial class TemperatureChartPage : MvxContentPage<TemperatureChartViewModel>
    {
        public TemperatureChartPage()
        {
            InitializeComponent();
        }
    }
}
