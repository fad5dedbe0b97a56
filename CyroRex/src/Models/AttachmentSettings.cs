/*
 * Holds attachment settings: a compression size, a data directory and the accepted file types for
 * images, videos and documents.
 */
namespace CyroRex.Models
{
    public class AttachmentSettings
    {
        /// <summary>
        /// Stays -1 when no value is configured.
        /// </summary>
        public long CompressionSize { get; set; } = -1;

        public string DataDirectory { get; set; }
        public string ImageAttachmentFileTypes { get; set; }
        public string VideoAttachmentFileTypes { get; set; }
        public string DocumentAttachmentFileTypes { get; set; }
    }
}
