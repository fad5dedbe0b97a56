/*
 * Picks a themed text color for a download status. The value's text must match one of six exact
 * status strings, case included. Any other text falls back to the themed label color, and a null
 * value gives plain white.
 */
using CyroRex.Utils;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class DownloadStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The match is on exact text, so "installed" in lower case takes the fallback
                // branch rather than the installed color.
                return (value.ToString()) switch
                {
                    "Downloading" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusDownloading),
                    "Waiting for internet" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusWaitingForInternet),
                    "Marked for deletion" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusDeleting),
                    "Pending installation" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusPendingInstallation),
                    "Installed" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusInstalled),
                    "Not downloaded" => ThemeUtil.GetEFColor(ThemeUtil.EFColors.DownloadStatusNotDownloaded),
                    _ => ThemeUtil.GetEFColor(ThemeUtil.EFColors.LabelTextColor)
                };
            }
            else
                return Color.White;     // default to white font
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
