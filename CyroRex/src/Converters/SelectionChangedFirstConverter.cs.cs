using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// We bind the SelectionChanged and pass it into our command.
    /// However, it isn't the uderlying object, and it isn't clickable.
    /// This converter converts the SelectionChanged into a useful
    /// object of the object that was selected.
    /// We do this because we use it in multiple layouts, not just one.
    /// </summary>
    public class SelectionChangedFirstConverter : IValueConverter
    {
        /// <summary>
        /// Collapses a selection change to its first selected object, so commands receive a model
        /// object.
        /// </summary>
        public object Convert(
              object value,
              Type targetType,
              object parameter,
              CultureInfo culture)
        {
            // Input that is not SelectionChangedEventArgs throws ArgumentException.
            if (!(value is SelectionChangedEventArgs selectionEventArgs))
            {
                throw new ArgumentException("Expected SelectionChangedEventArgs");
            }

            // Returns null when the selection was cleared, so commands must handle null. With
            // multiple selection, every item after the first is dropped.
            return selectionEventArgs.CurrentSelection.FirstOrDefault();
        }

        public object ConvertBack(object value, Type targetType,
                object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
