/*
 * Names a table together with a list of its field names; XmlSerializer writes each name as a Field
 * element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class CustomOrderTable
    {
        public string TableName { get; set; }
        [XmlArray]
        [XmlArrayItem(ElementName = "Field")]
        public List<string> Fields { get; set; }
    }
}
