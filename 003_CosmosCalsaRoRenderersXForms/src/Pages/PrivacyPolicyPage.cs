using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// The privacy policy in a web view, shown modally from the login page's menu.
    /// </summary>
    public class PrivacyPolicyPage : ContentPage
    {
        public PrivacyPolicyPage()
        {
            Title = AppResource.Privacy_Policy;
            ToolbarItems.Add(new ToolbarItem(AppResource.Dlg_Close, null, async () => await Navigation.PopModalAsync()));
            Content = new WebView { Source = "https://www.policy-portal.example/privacy-policy" };
        }
    }
}
