/*
 * XML reply shape for returned form data: a Data root in no namespace with form and asset details
 * plus an AssetData list of name/value pairs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.ClickIntegration
{
    [XmlRoot("Data", Namespace = "")]
    public class ReturnFormDataResponse
    {
        /// <summary>
        /// Members without XML attributes serialize as elements named after the property, for
        /// example FormExternalRefId.
        /// </summary>
        public string FormExternalRefId { get; set; }
        public string FormType { get; set; }
        public string Status { get; set; }
        public string AssetCategory { get; set; }
        [XmlArray("AssetData")]
        [XmlArrayItem("AssetAttribute")]
        public List<AssetAttribute> AssetData { get; set; }

        public class AssetAttribute
        {
            /// <summary>
            /// XmlSerializer needs this constructor to create items during deserialization.
            /// </summary>
            public AssetAttribute()
            {
            }

            public AssetAttribute(string name, string value)
            {
                Name = name;
                Value = value;
            }

            [XmlElement("Name")]
            public string Name { get; set; }

            [XmlElement("Value")]
            public string Value { get; set; }
        }
    }
}
