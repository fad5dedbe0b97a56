/*
 * Turns a count into a visibility flag that is true only when the value's text parses as an
 * integer above zero; null, zero, negative or unparsable values give false.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class IntCountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isVisible = false;

            if (value != null)
            {
                int countval = 0;
                // For example, "3.5" fails to parse, so the flag stays false.
                if (int.TryParse(value.ToString(), out countval))
                {
                    if (countval > 0)
                    {
                        isVisible = true;
                    }
                }
            }

            return isVisible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
