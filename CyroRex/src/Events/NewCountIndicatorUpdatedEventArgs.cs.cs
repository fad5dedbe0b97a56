/*
 * Carries a single count value to handlers as DownloadCount.
 */
using System;

namespace CyroRex.Events
{
    public class NewCountIndicatorUpdatedEventArgs : EventArgs
    {
        public int DownloadCount { get; set; }
    }
}
