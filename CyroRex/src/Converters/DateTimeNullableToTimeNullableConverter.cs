using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// Shows the time of day of a date and time, and writes a chosen time back onto the date it
    /// came with (today when there was none).
    /// </summary>
    public class DateTimeNullableToTimeNullableConverter : IValueConverter
    {
        private DateTime? _date;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            _date = value as DateTime?;
            return _date?.TimeOfDay;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TimeSpan time ? (_date ?? DateTime.Today).Date.Add(time) : (DateTime?)null;
        }
    }
}
