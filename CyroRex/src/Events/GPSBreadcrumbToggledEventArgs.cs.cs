using System;

namespace CyroRex.Events
{
    /// <summary>
    /// True means the GPS is working and the breadcrumb icon should animate.
    /// </summary>
    public class GPSBreadcrumbToggledEventArgs : EventArgs
    {
        /// <summary>
        /// Toggle the animation breadcrumb icon back and forth to show the GPS is working (if true).
        /// </summary>
        public bool IsAnimating { get; set; }
    }
}
