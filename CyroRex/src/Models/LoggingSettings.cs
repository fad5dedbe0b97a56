/*
 * Logging switches, an upload URL, the archive limit, and level names that default to "FATAL" and
 * "INFO".
 */
namespace CyroRex.Models
{
    public class LoggingSettings
    {
        public bool IsActive { get; set; }
        public string UploadUrl { get; set; }
        public string MaxLogLevel { get; set; } = "FATAL";
        public string MinLogLevel { get; set; } = "INFO";
        public int MaxArchiveFiles { get; set; }
    }
}
