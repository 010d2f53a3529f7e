/*
 * Extends WebView with a bindable string property, CustomWebViewUserAgent. It is empty by default
 * and uses two-way binding by default, so a user agent value can be supplied and read back through
 * bindings.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class WebViewWithErrorHandlingPreForms5 : WebView
    {
        public WebViewWithErrorHandlingPreForms5()
        {
        }

        public static readonly BindableProperty CustomWebViewUserAgentProperty = BindableProperty.Create(
            propertyName: "CustomWebViewUserAgent",
            typeof(string),
            typeof(WebViewWithErrorHandlingPreForms5),
            string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

        public string CustomWebViewUserAgent
        {
            get => (string)GetValue(CustomWebViewUserAgentProperty);
            set => SetValue(CustomWebViewUserAgentProperty, value);
        }
    }
}
