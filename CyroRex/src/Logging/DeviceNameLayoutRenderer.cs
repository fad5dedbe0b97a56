/*
 * Registers an NLog layout renderer named devicename; its Append writes an empty string, so the
 * token renders as nothing.
 */
using NLog;
using NLog.LayoutRenderers;
using System.Text;

namespace CyroRex.Logging
{
    [LayoutRenderer("devicename")]
    public class DeviceNameLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            string deviceName = string.Empty;
            builder.Append(deviceName);
        }
    }
}
