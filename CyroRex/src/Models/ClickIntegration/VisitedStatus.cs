/*
 * Configured visited status: a literal and a value, plus per-geometry-type highlight styling read
 * from XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.ClickIntegration
{
    public class VisitedStatus
    {
        public string Literal { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The wrapper element takes the property name GeometryTypes, and each item is a
        /// GeometryType element whose Type is read from an attribute.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "GeometryType")]
        public List<ConfigGeometryType> GeometryTypes { get; set; }

        public class ConfigGeometryType
        {
            [XmlAttribute]
            public string Type { get; set; }
            public string HighlightedColor { get; set; }
            public string HighlightedSymbolStyle { get; set; }
            public string HighlightedSymbolSize { get; set; }
        }
    }
}
