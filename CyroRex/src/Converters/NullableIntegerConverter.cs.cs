/*
 * Bridges a nullable int and editable text: a missing value shows as an empty string, and text
 * converts back to an int, or to null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class NullableIntegerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var nullableInt = value as int?;
            string returnVal = string.Empty;

            if (nullableInt.HasValue)
                returnVal = nullableInt.Value.ToString();
            return returnVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = value as string;
            int integer;
            int? returnVal = null;

            // Text that is not a whole number, such as "2.5", or a number outside the int range
            // gives null.
            if (int.TryParse(val, out integer))
                returnVal = integer;

            return returnVal;
        }
    }
}
