/*
 * A plain property bag of click integration settings, extending ConfigurationSettingsBase and
 * shaped for XmlSerializer. The serializer runs the parameterless constructor first, so the
 * initializers below act as defaults for any element the XML leaves out. List properties have no
 * initializer and stay null unless they are set.
 */
using CyroRex.Models.Base;
using CyroRex.Models.ClickIntegration;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class ClickIntegrationToolSettings : ConfigurationSettingsBase
    {
        public double ZoomScale { get; set; }
       
        /// <summary>
        /// When no MaxAssets element is present, it keeps 25.
        /// </summary>
        public int MaxAssets { get; set; } = 25;
        
        public string SelectionColor { get; set; }
        
        public string ClickIDField { get; set; }

        /// <summary>
        /// This is kept as free text; the code here does not check it against any set of allowed
        /// values.
        /// </summary>
        public string ClickIDFieldType { get; set; } = "NUMBER";

        public List<ClickUrl> ClickUrls { get; set; }

        /// <summary>
        /// XmlArray with XmlArrayItem writes the list as a ClickVisitedStatuses element that holds
        /// one ClickVisitedStatus element per entry.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "ClickVisitedStatus")]
        public List<VisitedStatus> ClickVisitedStatuses { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "LayerName")]
        public List<string> InitTaskLayers { get; set; }

        /// <summary>
        /// Most of these field names default to an empty string rather than null, so reading them
        /// never needs a null check.
        /// </summary>
        public string InitiateTaskByAssetRegionField { get; set; } = string.Empty;
        public string InitiateTaskByAssetDistrictField { get; set; } = string.Empty;
        public string InitiateTaskByAssetStateField { get; set; } = string.Empty;
        /// <summary>
        /// This is the one name in the group with no initializer, so it is null when absent.
        /// </summary>
        public string InitiateTaskByCoordFeatureLayerName { get; set; }
        public string InitiateTaskByCoordRegionField { get; set; } = string.Empty;
        public string InitiateTaskByCoordDistrictField { get; set; } = string.Empty;
        public string InitiateTaskByCoordStateField { get; set; } = string.Empty;
        public string InitiateTaskByCoordSubTypeField { get; set; } = "TYPE_SUB";
        public string InitiateTaskByCoordRestrictBySubTypeValue { get; set; } = "STORAGE";
        /// <summary>
        /// SelectionTolerance and MapScaleToleranceFactor fall back to 10.0 and 0.01 when not
        /// configured.
        /// </summary>
        public double SelectionTolerance { get; set; } = 10.0;
        public double MapScaleToleranceFactor { get; set; } = 0.01;
        [XmlArray]
        [XmlArrayItem(ElementName = "FieldName")]
        public List<string> ReturnFormDataFields { get; set; }
        public List<LayerTranslation> LayerTranslations { get; set; }
        public string NoLayerTranslationText { get; set; } = "Other";
    }
}
