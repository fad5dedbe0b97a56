/*
 * Contract for leveled logging from Trace to Fatal with format arguments. Error and Fatal also
 * take an exception, which the NLog implementation attaches to the log event.
 */
using System;

namespace CyroRex.Interfaces
{
    public interface INLogLogger
    {
        void Trace(string text, params object[] args);
        void Debug(string text, params object[] args);
        void Info(string text, params object[] args);
        void Warn(string text, params object[] args);
        void Error(string text, params object[] args);
        void Error(Exception ex, string text, params object[] args);
        void Fatal(string text, params object[] args);
        void Fatal(Exception ex, params object[] args);
    }
}
