/*
 * Unwraps a list tap event so that a bound command receives the tapped item itself rather than the
 * event arguments. Any other value, null included, throws an ArgumentException, and converting
 * back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// Handy class to convert event data from a tapped item into bindable data
    /// https://learn.microsoft.com/en-us/xamarin/xamarin-forms/app-fundamentals/data-binding/commanding
    /// </summary>
    public class ItemTappedEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The pattern match both checks the type and binds tappedEventArgs for the return
            // below.
            if (!(value is ItemTappedEventArgs tappedEventArgs))
            {
                throw new ArgumentException("Expected TappedEventArgs as value", "value");
            }

            return tappedEventArgs.Item;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
