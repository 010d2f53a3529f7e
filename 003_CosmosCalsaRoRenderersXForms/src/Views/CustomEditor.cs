using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    /// <summary>
    /// Editor that can be drawn with a border.
    /// </summary>
    public class CustomEditor : Editor
    {
        public static readonly BindableProperty HasBorderProperty =
            BindableProperty.Create(nameof(HasBorder), typeof(bool), typeof(CustomEditor), false);

        public bool HasBorder
        {
            get => (bool)GetValue(HasBorderProperty);
            set => SetValue(HasBorderProperty, value);
        }
    }
}
