/*
 * Code-behind for a page bound to CommentsViewModel through MvvmCross, tagged for modal
 * presentation in a navigation page with compiled XAML.
 */
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Base;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [MyModalPresentation(NoHistory = true, WrapInNavigationPage = true, AllowNestedModals = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentsPage : MvxContentPage<CommentsViewModel>
    {
        public CommentsPage()
        {
            // Loads the compiled XAML; controls are only usable after this.
            InitializeComponent();
        }
    }
}
