using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// True when there is a value, so a control bound to it is enabled only then.
    /// </summary>
    public class ObjectIsNullToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
