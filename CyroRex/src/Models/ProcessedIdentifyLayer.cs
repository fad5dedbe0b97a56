/*
 * Groups a display name, layer and identify URLs, and an ArcGISMapImageLayer as public fields.
 */
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Models
{
    public class ProcessedIdentifyLayer
    {
        public string DisplayName;
        public string LayerUrl;
        public string IdentifyUrl;
        public ArcGISMapImageLayer ArcGISMapImageLayer;
    }
}
