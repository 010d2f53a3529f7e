/*
 * An empty ContentPage subclass with no behaviour of its own.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class CustomPage : ContentPage
    {
        public CustomPage()
        {
        }
    }
}
