/*
 * Defines the Help screen for HelpViewModel, presented by MvvmCross as the master-detail detail
 * pane inside a navigation page, without back history.
 */
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, WrapInNavigationPage = true, NoHistory = true)]
    public partial class HelpPage : MvxContentPage<HelpViewModel>
    {
        public HelpPage()
        {
            // Builds the controls from the precompiled XAML, so it must run before any of them are
            // used.
            InitializeComponent();
        }
    }
}
