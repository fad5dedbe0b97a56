/*
 * A named, labeled trace option with a list of table names.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class TraceOption
    {        
        public string Name { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }        
        /// <summary>
        /// A public field that starts empty; each entry is serialized as a TableName element.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "TableName")]
        public List<string> WhitelistTableNames = new List<string>();       

    }    
}
