/*
 * Maps feature class names to layer names for one service URL.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class FeatureClassToLayerMappingSet
    {
        public string Url { get; set; }

        /// <summary>
        /// A public field, which XmlSerializer also handles; each entry is a Mapping element, and
        /// the list starts empty rather than null.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Mapping")]
        public List<FeatureClassToLayerMapping> Mappings = new List<FeatureClassToLayerMapping>();
    }

    public class FeatureClassToLayerMapping
    {
        public string FeatureClass { get; set; }
        public string Layer { get; set; }
    }
}
