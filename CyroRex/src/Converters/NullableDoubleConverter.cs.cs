/*
 * Bridges a nullable double and editable text: a missing value shows as an empty string, and text
 * converts back to a double, or to null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class NullableDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var nullableDouble = value as double?;
            string returnVal = string.Empty;

            if (nullableDouble.HasValue)
                returnVal = nullableDouble.Value.ToString();
            return returnVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = value as string;
            double dbl;
            double? returnVal = null;

            // Empty or non-numeric text such as "abc" gives null, which clears the bound value.
            if (double.TryParse(val, out dbl))
                returnVal = dbl;

            return returnVal;
        }
    }
}
