/*
 * Binding converter that negates a bool in both directions, so it also suits two-way bindings; a
 * null or non-bool value throws.
 */
using System;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
