/*
 * Maps a visibility flag to a grid row or column size. True, null or a non-bool value give Auto,
 * while false gives an absolute length of 0 that collapses it; converting back throws.
 */
using System;
using Xamarin.Forms;
using System.Globalization;

namespace CyroRex.Converters
{
    public class VisibleBoolToGridLengthConverter :IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? p = value as bool?;
            if (!p.HasValue) return new GridLength(1, GridUnitType.Auto);
            return (p.Value) ? new GridLength(1, GridUnitType.Auto) : new GridLength(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("VisibleBoolToGridLengthConverter is one-way");
        }
    }
}
