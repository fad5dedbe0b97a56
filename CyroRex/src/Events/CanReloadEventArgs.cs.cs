/*
 * Carries a single flag telling handlers whether reloading is now allowed.
 */
using System;

namespace CyroRex.Events
{
    public class CanReloadEventArgs : EventArgs
    {
        public bool CanReload { get; set; }
    }
}
