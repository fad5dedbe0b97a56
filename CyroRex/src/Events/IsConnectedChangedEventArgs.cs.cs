using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Carries the new connectivity state, not the change from the old one.
    /// </summary>
    public class IsConnectedChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new (current) value of the IsConnected value
        /// </summary>
        public bool IsConnected { get; set; }
    }
}
