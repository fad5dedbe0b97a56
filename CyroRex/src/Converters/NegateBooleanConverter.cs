/*
 * Inverts a bound boolean for Xamarin.Forms bindings, and applies the same inversion when the
 * binding writes back.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a true bool, including null or another type, gives true.
            return !(value is bool flag && flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }
    }
}
