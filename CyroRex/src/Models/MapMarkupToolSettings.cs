/*
 * Map markup settings extending OfflineGeodatabaseSettings. They cover layer names per markup
 * kind, symbol names, priority tools, and flags for sharing, editing, attachments and display.
 * Values left unconfigured keep their type defaults, except for CanShare.
 */
using CyroRex.Models.Base;
using CyroRex.Models.MapMarkup;
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class MapMarkupToolSettings : OfflineGeodatabaseSettings
    {
        public string MapMarkupLayerName { get; set; }
        public string MapMarkupAreaLayerName { get; set; }
        public string MapMarkupLineLayerName { get; set; }
        public string MapMarkupPointLayerName { get; set; }
        public string MapMarkupTextLayerName { get; set; }
        public string MapMarkupSharingLayerName { get; set; }
        public string FreehandLineSymbolName { get; set; }
        public string DimensionLineSymbolName { get; set; }
        public string NonZeroLeakPointSymbolName { get; set; }
        public string ZeroLeakPatternSymbolName { get; set; }
        /// <summary>
        /// No initializer, so this is null unless configured.
        /// </summary>
        public List<PriorityMarkupTool> PriorityMarkupTools { get; set; }
        public bool LocalSketchingOnly { get; set; }
        public string MapMarkupLayerPrefix { get; set; }
        public bool CanEditSharedMapMarkups { get; set; }
        /// <summary>
        /// CanShare is the only flag here that defaults to true; every other bool starts false.
        /// </summary>
        public bool CanShare { get; set; } = true;
        /// <summary>
        /// SnapTolerance and MapScaleToleranceFactor default to 0 here, unlike the 0.01 default in
        /// ClickIntegrationToolSettings.
        /// </summary>
        public int SnapTolerance { get; set; }
        public double MapScaleToleranceFactor { get; set; }
        public string MapServiceName { get; set; }
        public string LocalMapService { get; set; }
        public bool AToZVisible { get; set; }
        public bool EnableAttachments { get; set; }
        public bool EnableWorkOrderAssociation { get; set; }
        public bool CanEditAttachments { get; set; }
        public bool ShowFullUserNames { get; set; }
        public bool ShowLengthAndAzimuthResults { get; set; }
        public bool IncludePortalNamesInSharingList { get; set; }
        public bool AllowCopy { get; set; }
        
    }
}
