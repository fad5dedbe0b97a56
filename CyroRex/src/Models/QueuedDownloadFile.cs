/*
 * One queued download: source URI, remote and local sizes, output path, cellular permission, and
 * the related file objects.
 */
using System;

namespace CyroRex.Models
{
    public class QueuedDownloadFile
    {
        public Uri FileUri { get; set; }
        public long HttpFileSize { get; set; }
        public string OutputFilePath { get; set; }
        public long LocalFileSize { get; set; }
        public DownloadFile FileToDownload { get; set; }
        public DataDownloadFile FileDataToDownload { get; set; }
        /// <summary>
        /// False by default.
        /// </summary>
        public bool DownloadOnCellular { get; set; }


    }
}
