/*
 * A page bound to CentralViewModel; its attributes have MvvmCross present it as the detail of a
 * master-detail page, wrapped in a navigation page and kept out of navigation history.
 */
using Cosmos.CalsaRo.Renderers.XForms.Helpers;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(WrapInNavigationPage = true, NoHistory = true, Position = MasterDetailPosition.Detail)]
    public partial class CentralPage : MvxContentPage<CentralViewModel>
    {
        public CentralPage()
        {
            // Builds the controls declared in the page's XAML, so it must run before the
            // constructor touches any named element.
            InitializeComponent();
        }
    }
}
