/*
 * NLog layout renderer registered as ${platform}; it appends the current device platform from
 * Xamarin.Essentials DeviceInfo.
 */
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using Xamarin.Essentials;

namespace CyroRex.Logging
{
    [LayoutRenderer("platform")]
    public class PlatformLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var platform = DeviceInfo.Platform;
            builder.Append(platform);
        }
    }
}
