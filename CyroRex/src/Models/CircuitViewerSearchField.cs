using CyroRex.Models.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    /// <summary>
    /// ForceUppercaseSearch is a bool here, unlike the string in AssetSearchField. Other properties
    /// default to null or false.
    /// </summary>
    public class CircuitViewerSearchField : ConfigurationSettingsBase
    {
        /// <summary>
        /// Name of the field
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Label for the field (appears in UI)
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Element that the search field uses as input.
        /// Supported Values: EditText, Slider, SpinnerButton
        /// </summary>
        public string UIElement { get; set; }
        /// <summary>
        /// Data type of the search column. 
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Default value to use for the search (can be an library reference? ie. %NUM_DATE)
        /// </summary>
        public string DefaultFieldValue { get; set; }
        //Values will be upper
        public bool ForceUppercaseSearch { get; set; }
        /// <summary>
        /// Each value is read from a Value element, and the list stays null when the element is
        /// absent.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Value")]
        public List<string> Values { get; set; }
    }
}
