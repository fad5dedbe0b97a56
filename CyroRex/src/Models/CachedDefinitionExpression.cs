/*
 * Pairs a feature layer with a stored definition expression string.
 */
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Models
{
    internal class CachedDefinitionExpression
    {
        public FeatureLayer ModifiedFeatureLayer { get; set; }
        public string OriginalDefinitionExpression { get; set; }
    }
}
