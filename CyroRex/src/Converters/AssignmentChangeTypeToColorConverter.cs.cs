/*
 * Maps an assignment change type to a text color. The value's text is upper-cased first, so "New",
 * "new" and "NEW" all give green, and "Cancelled" in any case gives red. Every other value gives
 * white.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// Converts AssignmentChangeTypes into the text color to use for EFNotificationsPage
    /// </summary>
    public class AssignmentChangeTypeToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value.ToString().ToUpper())
            {
                case "NEW":
                    return Color.Green;
                case "CANCELLED":
                    return Color.Red;
                default:
                    return Color.White;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding is one-way: converting back always yields null.
            return null;
        }
    }
}
