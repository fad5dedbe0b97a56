using System;

namespace CyroRex.Events
{
    /// <summary>
    /// Named layer visibility request. Handlers are expected to match the layer by LayerName.
    /// </summary>
    public class SetLayerVisibilityEventArgs : EventArgs
    {
        /// <summary>
        /// Which layer did you want to set visibility on?
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// You set the visibility to this
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Every time we load up a WA, it will set VA's and SB's visible and invisible to clear other WA's leftovers. 
        /// We don't need to see a "No Data in Current View" message every time.
        /// </summary>
        public bool SuppressNoDataMessage { get; set; }
    }
}
