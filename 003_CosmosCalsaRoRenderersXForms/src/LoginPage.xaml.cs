using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.Pages;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [MvxContentPagePresentation(WrapInNavigationPage = true, NoHistory = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : MvxContentPage<LoginViewModel>
    {
        public LoginPage()
        {
            InitializeComponent();

            // As on the single sign-on page: Android's overflow menu holds the privacy policy and
            // the preferences.
            if (Device.RuntimePlatform == "Android")
            {
                ToolbarItems.Add(new ToolbarItem(AppResource.Privacy_Policy, null, async () =>
                    {
                        await Navigation.PushModalAsync(new PrivacyPolicyPage());
                    },
                    ToolbarItemOrder.Secondary));
                ToolbarItems.Add(new ToolbarItem(AppResource.Preferences, null, async () =>
                    {
                        await Navigation.PushModalAsync(new NativePreferencesPage());
                    },
                    ToolbarItemOrder.Secondary));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Picks up a group code set in the preferences, and moves to single sign-on when it is on.
            ViewModel?.OnPageAppearing();
        }
    }
}
