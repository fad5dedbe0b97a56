/*
 * Holds the work management tool's settings, read from XML. Many values have defaults set by
 * property initializers; XmlSerializer builds the object with its parameterless constructor and
 * then assigns only the elements present, so any setting missing from the file keeps the default
 * shown here. Values without an initializer fall back to zero, false or null. The list properties
 * use XmlArrayItem names, so each entry is written as a child element such as Field or
 * FeatureClassName.
 */
using CyroRex.Models.Base;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class WorkManagementToolSettings : OfflineGeodatabaseSettings
    {
        public double ZoomScale { get; set; }
        public string WorkOrderMapLayerPrefix { get; set; }
        public string WorkFeatureMapLayerPrefix { get; set; }

        public string GPSBreadcrumbMapLayerPrefix { get; set; }

        public string SyncGeodatabaseType { get; set; }

        public string GdbPrefix { get; set; }

        /// <summary>
        /// Defaults to 35 when the file gives no value.
        /// </summary>
        public double SelectionTolerance { get; set; } = 35;

        public bool EmphasizeMyWorkVisible { get; set; } = true;

        public bool DisplayCurrentWorkOrdersOnlyVisible { get; set; } = true;

        public bool WorkOrderFilterVisible { get; set; }

        /// <summary>
        /// Serialized as a wrapping element with one Field child for each field name.
        /// </summary>
        [XmlArray()]
        [XmlArrayItem(ElementName = "Field")]
        public List<string> WorkOrderFilterFields { get; set; }

        public bool WorkPointFilterVisible { get; set; } = true;

        public bool WorkPointFilterByAlias { get; set; }

        public int WorkOrderOutlineWidth { get; set; } = 2;

        public int WorkOrderDataExpiryDays { get; set; }

        public int PollGPSIntervalSeconds { get; set; }

        /// <summary>
        /// Distances in feet as the names state: defaults of 10 for breadcrumb tolerance and 20 for
        /// work distance. SpeedLimit defaults to 250 with SpeedLimitUnits set to "Imperial".
        /// </summary>
        public int GPSBreadcrumbToleranceFeet { get; set; } = 10;
        public int GPSWorkDistanceFeet { get; set; } = 20;
        public string SpeedLimitUnits { get; set; } = "Imperial";
        public double SpeedLimit { get; set; } = 250;

        public string UserWorkAssignment { get; set; }
        public bool ViewWorkOrdersIfNull { get; set; }

        /// <summary>
        /// Defaults of 1000 for the GPS zoom scale and 250 for reverse geocode tolerance.
        /// </summary>
        public int GPSInitialZoomScale { get; set; } = 1000;

        public int ReverseGeocodeTolerance { get; set; } = 250;

        public bool DisplaySelectedWOByDefault { get; set; } = true;

        /// <summary>
        /// Defaults to 300 seconds, used together with CheckForNewAssignments, which defaults to
        /// true.
        /// </summary>
        public int CheckForNewAssignmentsIntervalSeconds { get; set; } = 300;

        public bool CheckForNewAssignments { get; set; } = true;

        public bool AddAdhocWorkFeatureToolVisible { get; set; } = true;

        public bool AddAdhocWorkOrderToolVisible { get; set; } = true;

        public bool AddChildWorkOrderToolVisible { get; set; } = true;

        public bool HelicopterPatrolToolVisible { get; set; } = true;
        public bool EquipmentTabVisible { get; set; }
        /// <summary>
        /// Defaults to 1, while CompleteWorkCode has no initializer and defaults to 0 unless set in
        /// the file.
        /// </summary>
        public short NewWorkCode { get; set; } = 1;

        public string AdhocWorkOrderTypeIcon { get; set; } = "TaskType32.png";

        /// <summary>
        /// Defaults to 50 meters and "TaskType32.png" for the ad hoc icon.
        /// </summary>
        public double AdhocWorkOrderBufferInMeters { get; set; } = 50;

        public int MaxNumberOfAttachments { get; set; }

        public string WorkAreaGdbName { get; set; }

        [XmlArray()]
        [XmlArrayItem(ElementName = "Field")]
        public List<string> DeviceExclusionFields { get; set; }

        /// <summary>
        /// Each excluded name is written as a FeatureClassName child element.
        /// </summary>
        [XmlArray()]
        [XmlArrayItem(ElementName = "FeatureClassName")]
        public List<string> ExcludedFeatureClassesFromTotal { get; set; }

        /// <summary>
        /// Defaults to "MediaCapture".
        /// </summary>
        public string HyperlinkDirectory { get; set; } = "MediaCapture";

        public short CompleteWorkCode { get; set; }

        public int MaxAdhocWorkOrderFeatures { get; set; }
        public bool CanEditAttachments { get; set; }
        public bool WorkOrderActualDatesEnabled { get; set; } = true;
        public bool SetLastUpdatedDateOnModifiedWorkOrders { get; set; } = true;
        public int ShowCategoryValuesFilterNumber { get; set; }

        /// <summary>
        /// Layer ids default to 0 when absent; WorkAreaGeodatabaseLayerIDs and
        /// WorkOrderRelatedLayerIDs are held as plain strings rather than numbers.
        /// </summary>
        public long GPSBreadcrumbLayerID { get; set; }
        public long WorkOrderPointLayerID { get; set; }
        public long WorkOrderLineLayerID { get; set; }
        public long WorkOrderPolygonLayerID { get; set; }
        public long WorkOrderLayerID { get; set; }
        public long WorkOrderAssetID { get; set; }
        public long UserAssignmentLayerID { get; set; }
        public long OutboundQueueLayerID { get; set; }
        public string WorkAreaGeodatabaseLayerIDs { get; set; }
        public string WorkOrderRelatedLayerIDs { get; set; }

        public bool LassoToolByContains { get; set; }
        public bool SetDefaultFilterToCurrent { get; set; }
        public bool ZoomOnViewWorkFeaturesOnly { get; set; }
        public bool CanAddWorkFeaturesOutsideWorkOrder { get; set; }
        public bool DisplayAliasOnWorkFeatureMoveOrEdit { get; set; }
        public bool OnlyUploadAttachments { get; set; }

        public bool UWPDateTimeClearButtonVisible { get; set; } = true;
    }
}
