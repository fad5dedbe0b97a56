using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Carries the on or off state for the downloads pending animation.
    /// </summary>
    public class DownloadAnimationToggledEventArgs : EventArgs
    {
        /// <summary>
        /// Toggle the animation description window icon (warning, success) back and forth.
        /// </summary>
        public bool IsAnimating { get; set; }
    }   
}
