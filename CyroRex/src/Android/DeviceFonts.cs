/*
 * Returns a fixed list of three font family names, normal, serif and monospace, in a new
 * observable collection on each call.
 */
using System.Collections.ObjectModel;
using CyroRex.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.DeviceFonts))]
namespace CyroRex.Android
{
    public class DeviceFonts : IDeviceFonts
    {
        ObservableCollection<string> IDeviceFonts.GetFonts()
        {
            var fonts = new ObservableCollection<string>();
            fonts.Add("normal");
            fonts.Add("serif");
            fonts.Add("monospace");

            return fonts;
        }
    }
}
