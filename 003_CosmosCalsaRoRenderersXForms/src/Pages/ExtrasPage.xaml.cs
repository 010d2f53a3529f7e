/*
 * Defines the Extras screen for ExtrasViewModel, which MvvmCross shows as the detail pane of a
 * master-detail layout, wrapped in a navigation page and not kept in back history.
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
    public partial class ExtrasPage : MvxContentPage<ExtrasViewModel>
    {
        public ExtrasPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the list's selection after each tap so the row does not stay highlighted; the
        /// sender must be a ListView, or the cast throws.
        /// </summary>
        void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
