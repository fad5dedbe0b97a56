using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// True when the text has something in it, so a view bound to it shows only then.
    /// </summary>
    public class StringIsNullOrEmptyToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
