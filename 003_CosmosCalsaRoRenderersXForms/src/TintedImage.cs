using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Image drawn in a single colour, TintColor, by the platform renderer.
    /// </summary>
    public class TintedImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintedImage), Color.Default);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
