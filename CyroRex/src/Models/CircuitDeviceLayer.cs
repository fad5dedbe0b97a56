/*
 * Names a layer and the fields searched on it. The XmlArray attributes make the field list
 * serialize as repeated Field elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{ 
    public class CircuitDeviceLayer
    {
        public string Name { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "Field")]
        public List<string> SearchFields { get; set; }
    }
}
