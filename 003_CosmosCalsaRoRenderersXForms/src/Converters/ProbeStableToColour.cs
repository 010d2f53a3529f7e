using System;
using System.Globalization;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Converters
{
    /// <summary>
    /// Colours a probe reading by whether it is stable: green when stable, grey while it settles.
    /// </summary>
    public class ProbeStableToColour : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool stable && stable ? Color.FromHex("#47de2d") : Color.FromHex("#bbb");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
