using System;
using System.Globalization;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Converters
{
    /// <summary>
    /// Picks one of the two options in the parameter "whenTrue|whenFalse": the first when the value
    /// is true or a non-zero number. Options for a Color target are read as hex colours, e.g.
    /// "#ff2208|#000".
    /// </summary>
    public class BooleanToParameterOptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var options = ((string)parameter).Split('|');
            var isTrue = value is bool b ? b : value != null && System.Convert.ToDouble(value) != 0;
            var option = isTrue ? options[0] : options[1];
            return targetType == typeof(Color) ? Color.FromHex(option) : (object)option;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
