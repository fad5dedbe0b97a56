using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Check ReturnValue for a simple yes or no answer. For other results, ReturnObject must be
    /// cast to whatever that window returns.
    /// </summary>
    public class EFWindowClosedEventArgs : EventArgs
    {
        /// <summary>
        /// Typically, we use return value to just return a true or false -- no object required
        /// </summary>
        public bool ReturnValue { get; set; }

        /// <summary>
        /// Some windows just return a true/false, but some return a Guid, a string, an int
        /// </summary>
        public object ReturnObject { get; set; }  
    }
}
