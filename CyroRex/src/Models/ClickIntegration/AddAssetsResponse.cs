/*
 * XML reply shape for an add-assets call: a Data root in no namespace holding an Assets list. Each
 * asset carries coordinates, an id, a type and name/value attributes, and is deserialized into the
 * nested Asset and Attribute classes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.ClickIntegration
{
    [XmlRoot("Data", Namespace = "")]
    public class AddAssetsResponse
    {
        [XmlArray("Assets", Order = 3)]
        [XmlArrayItem("Asset")]
        public List<Asset> Assets;

        public class Asset
        {
            [XmlElement("lat")]
            public double Latitude { get; set; }

            [XmlElement("lng")]
            public double Longitude { get; set; }

            [XmlElement("AssetId")]
            public string AssetID { get; set; }

            [XmlElement("AssetType")]
            public string Feature { get; set; }

            [XmlArray("Attributes")]
            [XmlArrayItem("Attribute")]
            public List<Attribute> Attributes { get; set; }
        }

        public class Attribute
        {
            /// <summary>
            /// This parameterless constructor lets XmlSerializer create instances during
            /// deserialization.
            /// </summary>
            public Attribute()
            {
            }

            public Attribute(string name, string value)
            {
                this.name = name;
                this.value = value;
            }

            [XmlElement("Name")]
            public string name { get; set; }

            [XmlElement("Value")]
            public string value { get; set; }
        }
    }
}
