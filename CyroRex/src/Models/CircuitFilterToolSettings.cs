using CyroRex.Models.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class CircuitFilterToolSettings:ConfigurationSettingsBase
    {
        /// <summary>
        /// The initializer makes the default true when configuration omits the value.
        /// </summary>
        private bool _AccountForHybridPackages = true;
        /// <summary>
        /// DataDirectory and the other auto properties have no defaults. Strings and lists start
        /// null and counts start at 0.
        /// </summary>
        public string DataDirectory { get; set; }

        /// <summary>
        /// Override the search to a custom, local geodatabase
        /// </summary>
        public string CircuitFilterGeodatabase { get; set; }
        /// <summary>
        /// Max records returned from geodatabase
        /// </summary>
        public int MaxRecords { get; set; }
        /// <summary>
        /// Max circuits returned from geodatabase
        /// </summary>
        public int MaxCircuits { get; set; }

        /// <summary>
        /// Table string (include schema) where the feeder name resides.
        /// </summary>
        public string FeederTable { get; set; }
        /// <summary>
        /// Column name for the feeder value.
        /// </summary>
        public string FeederColumn { get; set; }

        /// <summary>
        /// Layer to include circuits for conductors
        /// </summary>
        public string ConductorLayer { get; set; }
        /// <summary>
        /// Column name for the feeder value.
        /// </summary>
        public string ConductorFeederColumn { get; set; }

        /// <summary>
        /// This is a bool here but a string in AssetSearchField.
        /// </summary>
        public bool ForceUppercaseSearch { get; set; }
        /// <summary>
        /// Pattern matching options for the feeder column
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Each color is read from a ColorHexValue element, and the list stays null when none is
        /// given.
        /// </summary>
        [XmlArrayItem(ElementName = "ColorHexValue")]
        [XmlArray]
        /// <summary>
        /// Colors for multiple circuits
        /// </summary>
        public List<string> CircuitColors { get; set; }

        /// <summary>
        /// Each layer name is read from a Layer element.
        /// </summary>
        [XmlArrayItem(ElementName = "Layer")]
        [XmlArray]
        /// <summary>
        /// Layers to include in the ElectricMapService for MapService filtering
        /// </summary>
        public List<string> ElectricMapServiceLayers { get; set; }

        /// <summary>
        /// Layers and searchfields for circuit filtering from offline geodatabase
        /// </summary>
        public List<CircuitDeviceLayer> CircuitDeviceLayers { get; set; }

        /// <summary>
        /// The setter stores any value as is. Reading it without configuration gives the
        /// initializer's true.
        /// </summary>
        public bool AccountForHybridPackages
        {
            get { return _AccountForHybridPackages; }
            set
            {
                this._AccountForHybridPackages = value;
            }
        }
    }
}
