using System;
using System.Globalization;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// A selected work flow item gets the theme's selected background; others stay transparent.
    /// </summary>
    public class SelectedWorkflowItemColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isSelected && isSelected ? ThemeUtil.GetEFColor(ThemeUtil.EFColors.IsSelectedBackground) : Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
