/*
 * Enums are nested in one static class. Display labels live in System.ComponentModel Description
 * attributes on MapToolType and GpsBreadcrumbIntervalType, so code reading those attributes shows
 * the label rather than the member name. No member has an explicit value, so each enum counts up
 * from 0 in declared order. Inserting or reordering members shifts every number after that point,
 * which matters wherever these values are stored as integers or compared.
 */
using System.ComponentModel;

namespace CyroRex.Components
{
    /// <summary>
    /// Shared enums used across the app.
    /// </summary>
    public static class EFEnums
    {
        /// <summary>
        /// Values follow declaration order, so addDataTool is 0 and EmptyTool is 18.
        /// </summary>
        public enum EFTools
        {
            addDataTool,
            AddressSearchTool,
            assetSearchTool,
            BasemapsTool,
            bookmarksTool,
            CircuitFilterTool,
            CircuitViewerTool,
            clickIntegrationTool,
            downloadTool,
            GoogleStreetViewTool,
            identifyTool,
            MapMarkupTool,
            MeasureTool,
            AdministrativeTools,
            tracingTool,
            UnderConstruction,
            workManagementTool,
            SimulatorTool,
            EmptyTool
        }

        /// <summary>
        /// Close is 0, so a field of this type that was never assigned reads as Close.
        /// </summary>
        public enum ToolPanelState
        {
            Close,
            Open,
            Toggle
        }

        /// <summary>
        /// The Description text is the label shown for each tool type.
        /// </summary>
        public enum MapToolType
        {
            /// <summary>
            /// None is 0, so a default MapToolType is None and not Null.
            /// </summary>
            None,
            [Description("Launch Google Street View")]
            LaunchGoogleStreetView,
            [Description("Identify")]
            Identify,
            [Description("Get Point Coordinates")]
            GetPointCoordinates,
            [Description("Measure Area")]
            MeasureArea,
            [Description("Measure Line")]
            MeasureLine,
            [Description("Add Work Feature")]
            AddWorkFeature,
            [Description("Edit Work Feature From Map")]
            EditWorkFeatureFromMap,
            [Description("Edit Multiple Work Features")]
            EditMultipleWorkFeatures,
            [Description("Complete Multiple Work Features")]
            CompleteMultipleWorkFeatures,
            [Description("Incomplete Multiple Work Features")]
            IncompleteMultipleWorkFeatures,
            [Description("Move Work Feature")]
            MoveWorkFeature,
            /// <summary>
            /// The label is "Add Work Order" while the name says Adhoc, so text from the
            /// Description does not match ToString().
            /// </summary>
            [Description("Add Work Order")]
            AddAdhocWorkOrder,
            [Description("Add Work Order Features")]
            AddAdhocWorkFeatures,
            [Description("Add Child Work Order")]
            AddChildWorkOrders,
            [Description("Select Active Work Order")]
            SelectActiveWorkOrder,
            [Description("Add Trace Point")]
            AddTracePoint,
            [Description("Tracing")]
            Tracing,
            [Description("Add Squeeze")]
            AddSqueeze,
            [Description("Add Open Valve")]
            AddOpenValve,
            [Description("Remove Squeezes")]
            RemoveSqueezes,
            [Description("Remove Open Valves")]
            RemoveOpenValves,
            [Description("Pan")]
            Pan,
            [Description("Initiate Task By Coordinate")]
            InitiateTaskByCoordinate,
            [Description("Initiate Task By Asset")]
            InitiateTaskByAsset,
            [Description("Set Asset Status")]
            SetAssetStatus,
            /// <summary>
            /// Here too the label, "Add Asset To Assignment", says more than the member name does.
            /// </summary>
            [Description("Add Asset To Assignment")]
            AddAsset,
            [Description("Assign Work Order")]
            AssignWorkOrder,
            [Description("Show Task Info")]
            ShowTaskInfo,
            [Description("Route To Task")]
            RouteToTask,
            [Description("Select Map Markup Feature")]
            SelectMapMarkupFeature,
            [Description("Edit Map Markup Feature")]
            EditMapMarkupFeature,
            [Description("Delete Map Markup Feature")]
            DeleteMapMarkupFeature,
            [Description("Copy/Paste Map Markup Feature")]
            CopyPasteMapMarkupFeature,
            [Description("Add Trace Stop Point")]
            AddTraceStopPoint,
            [Description("Identify By Polygon")]
            IdentifyByPolygon,
            /// <summary>
            /// ReturnFormData is the last labelled member; a new labelled member belongs after it
            /// but before Null.
            /// </summary>
            [Description("Return Form Data")]
            ReturnFormData,
            /// <summary>
            /// Distinct from None; keep it last so the values of the other members do not shift.
            /// </summary>
            Null,
        }

        /// <summary>
        /// Point is 0 and is the default for an unset field.
        /// </summary>
        public enum MeasureTools
        {
            Point,
            Line,
            Area
        }

        /// <summary>
        /// None is last here, value 2, unlike MapToolType where None is 0, so a default value of
        /// this type is Distance.
        /// </summary>
        public enum GpsBreadcrumbIntervalType
        {
            [Description("Distance")]
            Distance,
            [Description("Time")]
            Time,
            [Description("None")]
            None
        }

        /// <summary>
        /// Basemap is 0, so an unset LayerType reads as Basemap.
        /// </summary>
        public enum LayerType
        {
            Basemap,
            Operational
        }

        public enum LayerLoadType
        {
            /// <summary>
            /// MapServiceLayer is 0 and is the default for an unset field.
            /// </summary>
            MapServiceLayer,
            IdentifyLayer
        }

        /// <summary>
        /// Stages of creating and syncing a database, from not started through a final success or
        /// failure.
        /// </summary>
        public enum EFCreateSyncStatus
        {
            /// <summary>
            /// NotStarted is 0, so a default status reads as not started.
            /// </summary>
            NotStarted,

            Started,

            Syncing,

            /// <summary>
            /// WaitingOnConnectivity sits between Syncing and Succeeded, so it is 3 and Succeeded
            /// is 4.
            /// </summary>
            WaitingOnConnectivity,

            Succeeded,

            Failed
        }
    }
}
