using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    /// <summary>
    /// Colours a work point by its status: a point that is no longer active shows as completed,
    /// an active one as not completed.
    /// </summary>
    public class WorkpointColorConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt16(value) > (short)WorkFeatureStatus.NotActive
                ? ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusNotCompletedColor)
                : ThemeUtil.GetEFColor(ThemeUtil.EFColors.WorkOrderStatusCompletedColor);
        }

        /// <summary>
        /// One-way only, with no conversion back from colour to status.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
