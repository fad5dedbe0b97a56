/*
 * XML reply shape for marking assets visited: a Data root in no namespace with CallID, Number and
 * an Assets list, where each asset is an id with a status.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.ClickIntegration
{
    [XmlRoot("Data", Namespace = "")]
    public class MarkAssetsVisitedResponse
    {
        /// <summary>
        /// The Order values fix the element sequence as CallID, then Number, then Assets.
        /// </summary>
        [XmlElement("CallID", Order = 1)]
        public string CallID { get; set; }

        [XmlElement("Number", Order = 2)]
        public string Number { get; set; }

        [XmlArray("Assets", Order = 3)]
        [XmlArrayItem("Asset")]
        public List<Asset> Assets;

        public class Asset
        {
            [XmlElement("AssetID")]
            public string AssetID { get; set; }

            [XmlElement("Status")]
            public string Status { get; set; }
        }
    }
}
