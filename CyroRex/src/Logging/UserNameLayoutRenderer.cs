/*
 * NLog layout renderer registered as ${username}; it appends ApplicationManager.GlobalUserId at
 * the moment the event is rendered.
 */
using System.Text;
using CyroRex.Components;
using NLog;
using NLog.LayoutRenderers;

namespace CyroRex.Logging
{
    [LayoutRenderer("username")]
    public class UserNameLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var userName = ApplicationManager.GlobalUserId;

            builder.Append(userName);
        }
    }
}
