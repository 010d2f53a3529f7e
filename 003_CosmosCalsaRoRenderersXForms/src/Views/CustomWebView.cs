/*
 * Declares a view whose only added state is a bindable Html string, bound two-way by default and
 * null until set.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class CustomWebView : View
    {
        public static readonly BindableProperty HtmlProperty = BindableProperty.Create(nameof(Html), typeof(string),
          typeof(CustomWebView), null, BindingMode.TwoWay, propertyChanged: null);
        public string Html
        {
            get => (string)GetValue(HtmlProperty);
            set { SetValue(HtmlProperty, value); }
        }
    }
}
