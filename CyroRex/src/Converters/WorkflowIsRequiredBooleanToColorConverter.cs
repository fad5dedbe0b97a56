/*
 * Colors a field by whether it is required. The value's text is parsed with Boolean.TryParse: true
 * gives the IsRequired color, while false, null or unparsable text gives the IsNotRequired color.
 */
using System;
using System.Globalization;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class WorkflowIsRequiredBooleanToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var retVal = false;
            // TryParse ignores case and surrounding whitespace, so "True" and " false " both
            // parse.
            if (value != null && Boolean.TryParse(value.ToString(), out retVal))
            {
                if (retVal)
                {
                    return ThemeUtil.GetEFColor(ThemeUtil.EFColors.IsRequired);
                }
                else
                {
                    return ThemeUtil.GetEFColor(ThemeUtil.EFColors.IsNotRequired);
                }
            }else
            {
                return ThemeUtil.GetEFColor(ThemeUtil.EFColors.IsNotRequired);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
