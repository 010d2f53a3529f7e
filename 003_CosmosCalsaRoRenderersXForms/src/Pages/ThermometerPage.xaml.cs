using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// The handheld probe's latest reading and battery level; the view model connects while the
    /// page shows.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, WrapInNavigationPage = true, NoHistory = false)]
    public partial class ThermometerPage : MvxContentPage<ThermometerViewModel>
    {
        public ThermometerPage()
        {
            InitializeComponent();
        }
    }
}
