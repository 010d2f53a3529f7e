/*
 * Adds two bindable colour properties to TableView so they can be set from XAML, styles or
 * bindings. The class only stores the values and draws nothing itself.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// TableView whose section headers and their dividers take the given colours.
    /// </summary>
    public class CustomTableView : TableView
    {
        public static readonly BindableProperty GroupHeaderTextColorProperty =
            BindableProperty.Create(nameof(GroupHeaderTextColor), typeof(Color), typeof(CustomTableView), Color.Default);

        public Color GroupHeaderTextColor
        {
            get => (Color)GetValue(GroupHeaderTextColorProperty);
            set => SetValue(GroupHeaderTextColorProperty, value);
        }

        public static readonly BindableProperty GroupHeaderDividerColorProperty =
            BindableProperty.Create(nameof(GroupHeaderDividerColor), typeof(Color), typeof(CustomTableView), Color.Default);

        public Color GroupHeaderDividerColor
        {
            get => (Color)GetValue(GroupHeaderDividerColorProperty);
            set => SetValue(GroupHeaderDividerColorProperty, value);
        }
    }
}
