/*
 * MvvmCross content page typed to ChecklistFinishedViewModel that builds its layout from compiled
 * XAML and blocks the hardware back button.
 */
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.Views;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [MyModalPresentation(WrapInNavigationPage = true, NoHistory = true, Animated = false, AllowNestedModals = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistFinishedPage : MvxContentPage<ChecklistFinishedViewModel>
    {
        public ChecklistFinishedPage()
        {
            // Loads the compiled XAML into this page.
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so Xamarin.Forms does not pop this
            // page.
            return true;  
        }
    }
}
