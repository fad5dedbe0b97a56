/*
 * Chooses a border color from a value read as a boolean string and from the current theme, and
 * maps a color back to a boolean.
 */
using System;
using System.Globalization;
using CyroRex.Utils;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class WorkOrderCurrentUserAssignToBorderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ThemeUtil.Themes theme = ThemeUtil.GetCurrentTheme();
            Color colorToSet = ThemeUtil.GetEFColor(ThemeUtil.EFColors.MainBackgroundColor);
            if (theme == ThemeUtil.Themes.Light)
            {
                colorToSet = Color.Gray;
                // Only a value whose text lowercases to "false" gets the main background color;
                // null, true or any other value keeps Gray here and White in other themes.
                if (value != null && "false".Equals(value.ToString().ToLower()))
                {
                    colorToSet = ThemeUtil.GetEFColor(ThemeUtil.EFColors.MainBackgroundColor);
                }
            }else
            {
                colorToSet = Color.White;
                if (value != null && "false".Equals(value.ToString().ToLower()))
                {
                    colorToSet = ThemeUtil.GetEFColor(ThemeUtil.EFColors.MainBackgroundColor);
                }
            }
            
            return colorToSet;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool retVal = true;
            ThemeUtil.Themes theme = ThemeUtil.GetCurrentTheme();
            Color colorToSet = ThemeUtil.GetEFColor(ThemeUtil.EFColors.MainBackgroundColor);
            if (theme == ThemeUtil.Themes.Light)
            {
                colorToSet = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InverseBackgroundColor);
            }
            try
            {
                // A null or non-Color value makes the unboxing throw, leaving the theme fallback
                // color in place.
                colorToSet = (Color)value;
            }
            catch (Exception)
            {
                
            }
            // Only Gray maps back to false; any other color gives true.
            if (colorToSet == Color.Gray) retVal = false;
            return retVal;
        }
    }
}
