using CyroRex.Models;

namespace CyroRex.Events
{
    /// <summary>
    /// This does not derive from EventArgs, but EventHandler of T accepts it because T is
    /// unconstrained.
    /// </summary>
    public class DynamicLayersHandledEventArgs
    {
        /// <summary>
        /// The map service whose dynamics we just handled. The list of dynamic layers should
        /// now be fully populated.
        /// </summary>
        public MapService CurrentMapService { get; set; }
    }
}
