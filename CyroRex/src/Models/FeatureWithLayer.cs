/*
 * Pairs an ArcGIS Runtime feature with a map Layer object.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Models
{
    public class FeatureWithLayer
    {
        public Feature FeatureRecord { get; set; }
        public Layer FeatureLayer { get; set; }
    }
}
