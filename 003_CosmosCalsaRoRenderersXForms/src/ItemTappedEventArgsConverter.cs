/*
 * Converter that turns a list's ItemTappedEventArgs into the tapped item, so a command receives
 * the item itself. Any other value, including null, throws ArgumentException, and converting back
 * is not supported.
 */
using System;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class ItemTappedEventArgsConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            var tappedEventArgs = value as ItemTappedEventArgs;

            if (!(value is ItemTappedEventArgs)) {
                throw new ArgumentException ("Expected TappedEventArgs as value", "value");
            }

            return tappedEventArgs.Item;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
    }
}
