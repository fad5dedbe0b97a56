/*
 * NLog layout renderer registered as ${version}; it appends the app version and build joined by a
 * dot, so version 1.2 build 7 gives "1.2.7".
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using Xamarin.Essentials;

namespace CyroRex.Logging
{
    [LayoutRenderer("version")]
    public class VersionLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var version = $"{VersionTracking.CurrentVersion}.{VersionTracking.CurrentBuild}";

            builder.Append(version);
        }
    }
}
