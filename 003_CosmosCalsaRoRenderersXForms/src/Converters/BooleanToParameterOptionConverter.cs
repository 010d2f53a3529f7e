using System;
using System.Globalization;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Converters
{
    /// <summary>
    /// Picks one of the two hex colours in the parameter "whenTrue|whenFalse", e.g. "#ff2208|#000":
    /// the first when the value is true or a non-zero number.
    /// </summary>
    public class BooleanToParameterOptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var options = ((string)parameter).Split('|');
            var isTrue = value is bool b ? b : System.Convert.ToDouble(value) != 0;
            return Color.FromHex(isTrue ? options[0] : options[1]);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
