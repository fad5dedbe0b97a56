/*
 * Picks a workflow item's label colour from a bound selection flag, using the selected-text colour
 * from ThemeUtil only when the value is a true bool.
 */
using System;
using System.Globalization;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class WorkflowItemLabelColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ThemeUtil.GetEFColor(value is bool isSelected && isSelected ? ThemeUtil.EFColors.WorkFlowItemSelectedText : ThemeUtil.EFColors.WorkFlowItemText);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding is one-way only, so writing back always gives null.
            return null;
        }
    }
}
