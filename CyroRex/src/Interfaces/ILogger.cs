/*
 * Contract for writing a text message or an exception to a log.
 */
using System;
namespace CyroRex.Interfaces
{
    public interface ILogger
    {
        void Log(string logMessage);
        void Log(Exception exception);
    }
}
