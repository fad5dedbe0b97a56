/*
 * Picks the value for the running Xamarin.Forms platform: iOS, Android or UWP.
 */
using Xamarin.Forms;

namespace CyroRex.Utils
{
    public class PlatformUtil
    {
        public static T OnPlatform<T>(T iOSValue, T androidValue, T uwpValue)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return iOSValue;
                case Device.Android:
                    return androidValue;
                case Device.UWP:
                    return uwpValue;
                // Any other platform gets the iOS value.
                default:
                    return iOSValue;
            }
        }
    }
}
