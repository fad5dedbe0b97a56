/*
 * Names one tile source for a service, with an optional geodatabase and layer type used to find
 * identify layers.
 */
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class MapServiceDataSource
    {
        public string Url { get; set; }

        /// <summary>
        /// Empty by default, so GetIdentifyLayers skips the source until both values are set.
        /// </summary>
        public string IdentifyGdb { get; set; } = string.Empty;

        public string IdentifyLayerType { get; set; } = string.Empty;

    }
}
