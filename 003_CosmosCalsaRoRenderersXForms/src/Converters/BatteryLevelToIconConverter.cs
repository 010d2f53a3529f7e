/*
 * Maps a BatteryLevel to a bundled image for a binding that works in one direction only;
 * converting back always throws NotImplementedException.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Converters
{
    /// <summary>
    /// The battery icon for a probe's BatteryLevel, e.g. Battery75 gives battery_75.png.
    /// </summary>
    public class BatteryLevelToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws if value is null or is not a BatteryLevel.
            switch ((BatteryLevel)value)
            {
                case BatteryLevel.Battery25:
                    return ImageSource.FromFile("battery_25.png");
                case BatteryLevel.Battery50:
                    return ImageSource.FromFile("battery_50.png");
                case BatteryLevel.Battery75:
                    return ImageSource.FromFile("battery_75.png");
                // Every level other than the three listed, including an unnamed numeric value,
                // shows the full icon.
                default:
                    return ImageSource.FromFile("battery_100.png");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
