/*
 * Flat record of one log event's fields, all held as strings: timestamp, level, exception details,
 * user, platform, version and device name.
 */
using System;

namespace CyroRex.Models.Logging
{
    public class LogEntry
    {
        public string TimeStamp { get; set; }
        public string Level { get; set; }
        public string CallSite { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string InnerException { get; set; }
        public string UserName { get; set; }
        public string AdditionalInfo { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string DeviceName { get; set; }
    }
}
