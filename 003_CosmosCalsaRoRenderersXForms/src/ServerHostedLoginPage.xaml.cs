/*
 * Shows the login page bound to ServerHostedLoginViewModel, presented inside a navigation page. On
 * Android the constructor adds two secondary toolbar items that open the privacy policy and
 * preferences pages modally. Each time the page appears it notifies the view model.
 */
using System;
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
    public partial class ServerHostedLoginPage : MvxContentPage<ServerHostedLoginViewModel>
    {
        public ServerHostedLoginPage()
        {
            this.InitializeComponent();

            // Only Android adds these secondary toolbar items, so other platforms show no toolbar
            // entries from this constructor.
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
            // The null check skips the notification when no view model is set.
            ViewModel?.OnPageAppearing();
        }
    }
}
