/*
 * Contract for getting caller-named loggers, changing the log level and checking a given level.
 */
using NLog;
using System.Runtime.CompilerServices;

namespace CyroRex.Interfaces
{
    public interface INLogManager
    {
        INLogLogger GetLog([CallerFilePath] string callerFilePath = "");
        void SetLogLevel(LogLevel logLevel);
        bool VerifyMinLogLevel(LogLevel logLevel);
    }
}
