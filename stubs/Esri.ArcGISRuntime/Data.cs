// Stand-in for ArcGIS Runtime's data API: features and the tables that hold them.
using System.Collections.Generic;
using Esri.ArcGISRuntime.Mapping;

namespace Esri.ArcGISRuntime.Data
{
    public interface GeoElement
    {
        Geometry.Geometry Geometry { get; set; }

        IDictionary<string, object> Attributes { get; }
    }

    public class Feature : GeoElement
    {
        public Geometry.Geometry Geometry { get; set; }

        public IDictionary<string, object> Attributes { get; } = new Dictionary<string, object>();

        public FeatureTable FeatureTable { get; internal set; }
    }

    public abstract class FeatureTable : Loadable
    {
        public FeatureLayer FeatureLayer { get; internal set; }
    }
}

namespace Esri.ArcGISRuntime.Mapping
{
    public class FeatureLayer : Layer
    {
        public Symbology.Renderer Renderer { get; set; }
    }
}
