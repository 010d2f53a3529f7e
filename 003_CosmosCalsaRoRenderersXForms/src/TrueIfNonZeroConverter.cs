/*
 * Converter that gives true only for a positive int, so 0 and negative counts give false; the
 * value must be a boxed int or the cast throws.
 */
using System;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class TrueIfNonZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (int)value > 0;
        }

        // This Converter only works in OneWay mode.
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
