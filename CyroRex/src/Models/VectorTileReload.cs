/*
 * Groups a Layer with an index, a source Uri, a visibility flag and a name, all settable.
 */
using Esri.ArcGISRuntime.Mapping;
using System;

namespace CyroRex.Models
{
    public class VectorTileReload
    {
        public Layer VectorTileLayer { get; set; }
        public int LayerIndex { get; set; }
        public Uri LayerSource { get; set; }
        public bool LayerVisibility { get; set; }
        public string LayerName { get; set; }
    }
}
