/*
 * Converts a core color into a System.Drawing color; null input and any non-RGB color both give
 * transparent white.
 */
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Mapping;
using Android.Graphics;
using Drawing = System.Drawing;
using RuntimeCoreNet.GeneratedWrappers;
using Esri.ArcGISRuntime.UI;

namespace Esri.ArcGISRuntime.Internal
{
    internal static class ColorUtils
    {
        public static Drawing.Color FromCoreToPlatformColor(this CoreColor coreColor)
        {
            // The as-cast yields null for a null input, so it is safe to do before the null check.
            CoreRGBColor rgbColor = coreColor as CoreRGBColor;

            // Alpha 0 makes the fallback fully transparent, whatever its RGB values.
            if (coreColor == null)
                return Drawing.Color.FromArgb(0x0, 255, 255, 255);

            if (rgbColor != null)
            {
                return Drawing.Color.FromArgb((int)rgbColor.Alpha, (int)rgbColor.Red, (int)rgbColor.Green, (int)rgbColor.Blue);
            }
            else
            {
                return Drawing.Color.FromArgb(0x0, 255, 255, 255);
            }
        }
    }
}
