using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class AssetSearchField
    {
        /// <summary>
        /// Search field name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Display Label
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// For FK fields, the the related table.
        /// </summary>
        public string RelatedTable { get; set; }
        /// <summary>
        /// UI Element
        /// </summary>
        public string UIElement { get; set; }
        /// <summary>
        /// DataType of the column
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// This is a string here but a bool in CircuitFilterToolSettings and
        /// CircuitViewerSearchField. The raw text is kept as written.
        /// </summary>
        public string ForceUppercaseSearch { get; set; }

        /// <summary>
        /// Datasouce for any picker elements.
        /// </summary>
        public string DomainLookupLayer { get; set; }
        /// <summary>
        /// Type of picker element.
        /// </summary>
        public string DomainLookupType { get; set; }
        /// <summary>
        /// Table/layer column for picker element lookup
        /// </summary>
        public string DomainLookupColumn { get; set; }
        /// <summary>
        /// Parent FC for dependent lookup relationship
        /// </summary>
        public string ParentFieldName { get; set; }
        /// <summary>
        /// Child FC for dependent lookup relationship
        /// </summary>
        public string ChildFieldName { get; set; }

        /// <summary>
        /// This is kept as raw text, and no allowed values are checked here.
        /// </summary>
        public string WildcardSearchType { get; set; }

        public string DefaultFieldValue { get; set; }

        /// <summary>
        /// Each value is written as an AssetSearchFieldValue element inside an
        /// AssetSearchFieldValues element, and it stays null when the element is absent.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "AssetSearchFieldValue")]
        public List<string> AssetSearchFieldValues { get; set; }
        /// <summary>
        /// Each field carries its own GenericAssetSearch, separate from the one on AssetSearch.
        /// </summary>
        public GenericAssetSearch GenericAssetSearch { get; set; }

    }
}
