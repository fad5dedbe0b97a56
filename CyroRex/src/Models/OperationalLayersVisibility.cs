/*
 * A tree node holding a layer name, its visibility and child nodes.
 */
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class OperationalLayersVisibility
    {
        #region Properties
        public string LayerName { get; set; }

        public bool IsVisible { get; set; }

        public List<OperationalLayersVisibility> SubLayers { get; set; }
        #endregion

        #region CTOR
        /// <summary>
        /// SubLayers starts empty rather than null, so recursive walks can iterate any node.
        /// </summary>
        public OperationalLayersVisibility()
        {
            SubLayers = new List<OperationalLayersVisibility>();
        }
        #endregion
    }
}
