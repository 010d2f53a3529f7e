/*
 * Converter for visibility bindings: true for any non-null value except an empty string, so null
 * and "" both give false, while a whitespace string still gives true.
 */
using System;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class NullVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value != null && !(value is string && ((string)value) == string.Empty));
        }

        // This Converter only works in OneWay mode.
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
