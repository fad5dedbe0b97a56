/*
 * Declares a callback signature taking one ThemeUtil.Themes value.
 */
namespace CyroRex.Utils
{
    public delegate void ThemeChange(ThemeUtil.Themes theme);
}
