/*
 * Holds part of the state of a work-management view model that derives from OfflineToolViewModel.
 * It keeps string constants for layer names, status values and keys, private fields for
 * geodatabase tables, graphics overlays and breadcrumb tracking, and a long run of string
 * properties that only this class can set. The bindable properties share one pattern: the setter
 * compares the new value with its backing field and calls OnPropertyChanged only on a real change.
 * Several setters also start RenderEmphasizeMyWorkAsync through RunAsyncTask without awaiting it.
 * GpsBreadcrumbIntervalTypeDisplayVisible is computed from two other properties, and both of their
 * setters announce it.
 */
using AsyncAwaitBestPractices.MVVM;
using Matcha.BackgroundService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static CyroRex.Components.ConfigManager;
using System.Collections.Generic;
using System.Linq;
using System;
using Xamarin.Forms;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using Esri.ArcGISRuntime.Portal;
using static CyroRex.Components.EFEnums;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
	{
        /// <summary>
        /// Private flags that start false; they have no property wrapping them, so changing them
        /// raises no change notification for any binding.
        /// </summary>
        private bool _generatedFromSetTool;
        /// <summary>
        /// Fixed message texts kept as constants, so every use in the class refers to one spelling;
        /// editing a value here changes every place that shows or compares it.
        /// </summary>
        private const string WorkOrderDataPendingRemoval = "Work Order Data Pending Removal";
        private const string WorkOrderDataOutOfDate = "Work Order Data Out Of Date";
        /// <summary>
        /// Key names whose exact text matters: anything stored or looked up under a key depends on
        /// this string, so changing one means entries written under the old text are no longer
        /// found through it.
        /// </summary>
        private const string LastSyncDateKey = "LastSyncDate";
        private const string ModifiedWorkOrdersKey = "ModifiedWorkOrders";
        private bool _autoSyncDisabled;
        /// <summary>
        /// Layer and table names, one constant per name, so code that looks a layer up by name uses
        /// a single spelling. Most values equal their constant's name minus the Layer suffix, but
        /// GPSBreadcrumbLayer holds "GPS_Breadcrumb" and FeatClassRelationshipLayer holds
        /// "FeatureClassRelationship".
        /// </summary>
        private const string GPSBreadcrumbLayer = "GPS_Breadcrumb";
        private const string UserAssignmentLayer = "UserAssignment";
        /// <summary>
        /// A plain bool with a public getter and setter, not a timer object; setting it raises no
        /// change notification.
        /// </summary>
        public bool m_GPSActivityCheckTimer { get; set; }
        private const string WorkOrderActivityCodeLayer = "WorkOrderActivityCode";
        private const string WorkflowCategoryLookupLayer = "WorkflowCategoryLookup";
        private const string WorkOrderTypeLayer = "WorkOrderType";
        private const string WorkOrderLayer = "WorkOrder";
        private const string WorkOrderPointLayer = "WorkOrderPoint";
        private const string WorkOrderLineLayer = "WorkOrderLine";
        private const string WorkOrderPolygonLayer = "WorkOrderPolygon";
        private const string WorkOrderAssetLayer = "WorkOrderAsset";
        private const string WorkOrderTaskTypeLayer = "WorkOrderTaskType";
        private const string WorkOrderFeatureClassRefLayer = "WorkOrderFeatureClassRef";
        private const string FeatClassRelationshipLayer = "FeatureClassRelationship";
        private const string RelationshipToCommentLayer = "RelationshipToComment";
        private const string WorkOrderCommentLookupLayer = "WorkOrderCommentLookup";
        private const string WorkflowValueLookupLayer = "WorkflowValueLookup";
        private const string GenericLookupTableLayer = "GenericLookupTable";
        private const string OutboundQueueLayer = "OutboundQueue";
        private const string WorkflowRuleLayer = "WorkflowRule";
        private const string WorkflowRuleQueryLayer = "WorkflowRuleQuery";
        private const string WorkflowRuleResultLayer = "WorkflowRuleResult";
        private const string HyperlinkAttachmentsLayer = "HyperlinkAttachments";
        /// <summary>
        /// Status texts used as whole strings; "In Progress" contains a space, so any comparison
        /// with it must match that text exactly.
        /// </summary>
        private const string WorkAssignmentStatusAssigned = "Assigned";
        private const string WorkAssignmentStatusInProgress = "In Progress";
        private const string AllWorkersUserName = "AllWorkers";
        /// <summary>
        /// One-letter codes; the three values all differ, so a stored code can equal at most one of
        /// these constants.
        /// </summary>
        private const string WorkPatrolTypeLasso = "L";
        private const string WorkPatrolTypeHelicopter = "H";
        private const string WorkPatrolTypeIndividual = "I";
        /// <summary>
        /// Null until assigned, so code that reads it before the first fix must allow for null; it
        /// holds a single location, not a history.
        /// </summary>
        private Esri.ArcGISRuntime.Location.Location LastBreadcrumbLocation;
        /// <summary>
        /// A public field rather than a property, so writing it raises no change notification and
        /// any class holding a reference can change it.
        /// </summary>
        public bool GPSBreadcrumbStarted;
        /// <summary>
        /// Private, unlike the public GPSBreadcrumbStarted above, and starts false.
        /// </summary>
        private bool GPSAutoCompletePatrolSegments;
        /// <summary>
        /// Internal, so other classes in the same assembly can read and write it; it starts false.
        /// </summary>
        internal bool IsBreadcrumbQueuing = false;
        /// <summary>
        /// Both this geodatabase reference and the breadcrumb table below are null until assigned,
        /// so any code that reads them first gets null.
        /// </summary>
        private Geodatabase m_WorkGeodatabase;
        private GeodatabaseFeatureTable m_GPSBreadcrumbFeatureTable;
        private EditingType m_EditingType;
        private bool m_SubscribedToMapViewTapped = false;
        /// <summary>
        /// Two separate overlays, so graphics added to one can be cleared without touching the
        /// other; both are null until created.
        /// </summary>
        private Esri.ArcGISRuntime.UI.GraphicsOverlay m_WorkManagementToolGraphicsLayer;
        private Esri.ArcGISRuntime.UI.GraphicsOverlay m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer;
        /// <summary>
        /// Null until created. A Dictionary keeps one bool per Guid: storing an existing Guid
        /// through the indexer replaces its value, while Add throws on a repeated key.
        /// </summary>
        private Dictionary<Guid, bool> WorkTaskTypeOneClickCompleteMap; 
        /// <summary>
        /// EmphasisGraphicsOverlay and LayersForEmphasis below both start null until assigned.
        /// </summary>
        private Esri.ArcGISRuntime.UI.GraphicsOverlay EmphasisGraphicsOverlay;
        private List<string> LayersForEmphasis;
        /// <summary>
        /// Starts false for every new instance, so anything tracked by it is per view-model
        /// instance, not per app run.
        /// </summary>
        private bool m_DataDownloadWarningGiven;
        private const string FilterAll = "All";
        /// <summary>
        /// Keyed by short, so each coded value maps to exactly one text; null until created.
        /// </summary>
        private Dictionary<short, string> m_WorkStatusCodedValues;
        /// <summary>
        /// Public field that is 0 until assigned, so before it is set any comparison against it
        /// treats code 0 as the complete value.
        /// </summary>
        public short WorkFeatureCompleteCodedValue;
        private GeodatabaseFeatureTable OutboundQueueGeodatabaseFeatureTable;
        private const string FeatureClassName = "FEATURE_CLASS_NAME";
        /// <summary>
        /// Starts at 0; it is a separate field from _newWorkAssignmentsCount further down, so the
        /// two agree only if code keeps them in step.
        /// </summary>
        private int totalNewAssignments = 0;
        private const string WaitingForInternetConnection = "Waiting for internet connection ...";
        private const string StatusFieldName = "Status";

        private const string m_TaskTypeIcon = "TaskType32.png";
        /// <summary>
        /// These suffix constants carry the same text as WorkOrderPointLayer, WorkOrderLineLayer,
        /// WorkOrderPolygonLayer and WorkOrderLayer above, but they are separate constants, so
        /// changing one set leaves the other unchanged.
        /// </summary>
        private const string WorkOrderPointLayerSuffix = "WorkOrderPoint";
        private const string WorkOrderLineLayerSuffix = "WorkOrderLine";
        private const string WorkOrderPolygonLayerSuffix = "WorkOrderPolygon";
        private const string WorkOrderLayerSuffix = "WorkOrder";

        #region Properties

        /// <summary>
        /// Public read and private write: only this class sets the path, and it is null until then.
        /// </summary>
        public string m_WorkAreaBasePath { get; private set; }
        /// <summary>
        /// This block and the ones after it are string properties readable from anywhere but set
        /// only inside this class. Each starts null, so reading one before the class assigns it
        /// yields null rather than an empty string.
        /// </summary>
        public string WorkOrderActivityCode_Code { get; private set; }
        public string WorkOrderActivityCode_Description { get; private set; }
        public string WorkOrderPoint_ObjectID { get; private set; }
        public string WorkOrderPoint_GlobalID { get; private set; }
        public string WorkOrderPoint_WorkOrder_GlobalID { get; private set; }
        public string WorkOrderPoint_FeatureClass_Name { get; private set; }
        public string WorkOrderPoint_Creation_Date { get; private set; }
        public string WorkOrderPoint_Completion_Date { get; private set; }
        public string WorkOrderPoint_Employee_Name { get; private set; }
        public string WorkOrderPoint_Status { get; private set; }
        public string WorkOrderPoint_Display_Value { get; private set; }
        public string WorkOrderPoint_Sort_Value { get; private set; }
        public string WorkOrderPoint_Result_Count { get; private set; }
        public string WorkOrderPoint_Comment_Count { get; private set; }
        public string WorkOrderPoint_Attachment_Count { get; private set; }
        public string WorkOrderPoint_Circuit_Id { get; private set; }
        public string WorkOrderPoint_Patrol_Type { get; private set; }
        public string WorkOrderPoint_WorkOrderTaskType_GlobalID { get; private set; }
        public string WorkOrderPoint_Symbol_Field { get; private set; }
        /// <summary>
        /// The line group has the same properties as the point group above except Sort_Value, which
        /// both the point and polygon groups have.
        /// </summary>
        public string WorkOrderLine_ObjectID { get; private set; }
        public string WorkOrderLine_GlobalID { get; private set; }
        public string WorkOrderLine_WorkOrder_GlobalID { get; private set; }
        public string WorkOrderLine_FeatureClass_Name { get; private set; }
        public string WorkOrderLine_Creation_Date { get; private set; }
        public string WorkOrderLine_Completion_Date { get; private set; }
        public string WorkOrderLine_Employee_Name { get; private set; }
        public string WorkOrderLine_Status { get; private set; }
        public string WorkOrderLine_Display_Value { get; private set; }
        public string WorkOrderLine_Result_Count { get; private set; }
        public string WorkOrderLine_Comment_Count { get; private set; }
        public string WorkOrderLine_Attachment_Count { get; private set; }
        public string WorkOrderLine_Circuit_Id { get; private set; }
        public string WorkOrderLine_Patrol_Type { get; private set; }
        public string WorkOrderLine_WorkOrderTaskType_GlobalID { get; private set; }
        public string WorkOrderLine_Symbol_Field { get; private set; }
        public string WorkOrderPolygon_ObjectID { get; private set; }
        public string WorkOrderPolygon_GlobalID { get; private set; }
        public string WorkOrderPolygon_WorkOrder_GlobalID { get; private set; }
        public string WorkOrderPolygon_FeatureClass_Name { get; private set; }
        public string WorkOrderPolygon_Creation_Date { get; private set; }
        public string WorkOrderPolygon_Completion_Date { get; private set; }
        public string WorkOrderPolygon_Employee_Name { get; private set; }
        public string WorkOrderPolygon_Status { get; private set; }
        public string WorkOrderPolygon_Display_Value { get; private set; }
        public string WorkOrderPolygon_Sort_Value { get; private set; }
        public string WorkOrderPolygon_Result_Count { get; private set; }
        public string WorkOrderPolygon_Comment_Count { get; private set; }
        public string WorkOrderPolygon_Attachment_Count { get; private set; }
        public string WorkOrderPolygon_Circuit_Id { get; private set; }
        public string WorkOrderPolygon_Patrol_Type { get; private set; }
        public string WorkOrderPolygon_WorkOrderTaskType_GlobalID { get; private set; }
        public string WorkOrderPolygon_Symbol_Field { get; private set; }
        /// <summary>
        /// Unlike the point, line and polygon groups, this group has no ObjectID property.
        /// </summary>
        public string WorkOrder_Area_Descr { get; private set; }
        public string WorkOrder_GlobalID { get; private set; }
        public string WorkOrder_Creation_Date { get; private set; }
        public string WorkOrder_District_Name { get; private set; }
        public string WorkOrder_Pct_Complete { get; private set; }
        public string WorkOrder_WorkOrderType_GlobalID { get; private set; }
        public string WorkOrder_SourceWorkId { get; private set; }
        public string WorkOrder_StartDate { get; private set; }
        public string WorkOrder_FinishDate { get; private set; }
        public string WorkOrder_ScheduledStartDate { get; private set; }
        public string WorkOrder_ScheduledFinishDate { get; private set; }
        public string WorkOrder_Status { get; private set; }
        public string WorkOrder_JSONFieldValues { get; private set; }
        public string WorkOrder_AssignmentList { get; private set; }
        public string WorkOrder_IsAdhoc { get; private set; }
        public string WorkOrder_ParentWorkOrderGlobalID { get; private set; }
        public string WorkOrder_CompletedBy { get; private set; }
        public string WorkOrder_LastUpdatedTime { get; private set; }
        public string WorkOrderAsset_GlobalID { get; private set; }
        public string WorkOrderAsset_WorkOrderPoint_GlobalID { get; private set; }
        public string WorkOrderAsset_WorkOrderLine_GlobalID { get; private set; }
        public string WorkOrderAsset_WorkOrderPolygon_GlobalID { get; private set; }
        public string WorkOrderAsset_Asset_GlobalID { get; private set; }
        public string WorkOrderAsset_FeatureClass_Name { get; private set; }
        public string WorkOrderAsset_WorkOrderValue_Result_Json { get; private set; }
        public string WorkOrderAsset_WorkOrderComment_Result_Json { get; private set; }
        public string WorkOrderAsset_JSON_Config { get; private set; }
        public string WorkOrderAsset_Misc_Results_Json { get; private set; }
        public string WorkOrderAsset_Asset_Key { get; private set; }
        public string WorkOrderValueResult_GlobalID { get; private set; }
        public string WorkOrderValueResult_WorkOrderAsset_GlobalID { get; private set; }
        public string WorkOrderValueResult_WorkflowValueLookup_GlobalID { get; private set; }
        public string WorkOrderValueResult_Result { get; private set; }
        public string WorkOrderValueResult_Activity_Codes { get; private set; }
        public string WorkOrderCommentResult_GlobalID { get; private set; }
        public string WorkOrderCommentResult_WorkOrderAsset_GlobalID { get; private set; }
        public string WorkOrderCommentResult_WorkCommentLookup_GlobalID { get; private set; }
        public string WorkOrderCommentResult_CommentString { get; private set; }
        public string WorkOrderCommentResult_CommentInteger { get; private set; }
        public string WorkOrderCommentResult_CommentDouble { get; private set; }
        public string WorkOrderCommentResult_CommentDate { get; private set; }
        public string UserAssignment_Portal_Username { get; private set; }
        public string UserAssignment_WorkOrder_GlobalID { get; private set; }
        public string UserAssignment_GlobalID { get; private set; }
        public string WorkflowCategoryLookup_GlobalId { get; private set; }
        public string WorkflowCategoryLookup_WorkOrderTaskType_GlobalID { get; private set; }
        public string WorkflowCategoryLookup_CategoryName { get; private set; }
        public string WorkflowCategoryLookup_IsMultiselect { get; private set; }
        public string WorkflowCategoryLookup_CategorySequence { get; private set; }
        public string WorkflowCategoryLookup_IsRequired { get; private set; }
        public string WorkflowCategoryLookup_RequiresGIS { get; private set; }
        public string WorkflowCategoryLookup_RequiresFollowup { get; private set; }
        public string WorkflowCategoryLookup_JsonConfig { get; private set; }
        public string WorkOrderCommentLookup_GlobalId { get; private set; }
        public string WorkOrderCommentLookup_WorkOrderTaskType_GlobalID { get; private set; }
        public string WorkOrderCommentLookup_CommentDataType { get; private set; }
        public string WorkOrderCommentLookup_Label { get; private set; }
        public string WorkOrderCommentLookup_IsRequired { get; private set; }
        public string WorkOrderCommentLookup_FeatureClassName { get; private set; }
        public string WorkOrderCommentLookup_FeatureClassFieldName { get; private set; }
        public string WorkOrderCommentLookup_CommentSequence { get; private set; }
        public string WorkflowValueLookup_GlobalId { get; private set; }
        public string WorkflowValueLookup_WorkflowCatLookupGlobalId { get; private set; }
        public string WorkflowValueLookup_WorkCommentLookup_GlobalID { get; private set; }
        public string WorkflowValueLookup_ValueSequence { get; private set; }
        public string WorkflowValueLookup_Value { get; private set; }
        public string WorkflowValueLookup_CommentTemplate { get; private set; }
        public string WorkflowValueLookup_PhotoRequired { get; private set; }
        public string WorkflowValueLookup_FixOnSite { get; private set; }
        public string WorkflowValueLookup_WorkOrderActivityCodes { get; private set; }
        public string WorkflowValueLookup_AllowMultiples { get; private set; }
        public string WorkOrderType_GlobalId { get; private set; }
        public string WorkOrderType_WOType { get; private set; }
        public string WorkOrderType_Description { get; private set; }
        public string WorkOrderType_AreaFeatureClassName { get; private set; }
        public string WorkOrderType_AreaDefinitionQuery { get; private set; }
        public string WorkOrderType_DisplayField { get; private set; }
        public string WorkOrderType_CreationType { get; private set; }
        public string WorkOrderType_CanCreateAdHocWorkOrder { get; private set; }
        public string WorkOrderType_CanComplete { get; private set; }
        public string WorkOrderType_AutoSaveStartDate { get; private set; }
        public string WorkOrderType_AutoSaveEndDate { get; private set; }
        public string WorkOrderType_DisableWorkPriorToStartDate { get; private set; }
        public string WorkOrderType_WorkOrderFieldJSON { get; private set; }
        public string WorkOrderType_CanCreateChildWorkOrders { get; private set; }
        public string WorkOrderType_JsonConfig { get; private set; }
        public string WorkOrderType_DisplayField1 { get; private set; }
        public string WorkOrderType_DisplayField2 { get; private set; }
        public string WorkOrderType_DisplayField3 { get; private set; }
        /// <summary>
        /// Unlike its neighbours, this property has a public setter, so code outside the class can
        /// change it; nothing here raises a change notification when it does.
        /// </summary>
        public string WorkOrderTaskType_GlobalId { get; set; }
        public string WorkOrderTaskType_WorkOrderTypeGlobalId { get; private set; }
        public string WorkOrderTaskType_WOTaskType { get; private set; }
        public string WorkOrderTaskType_Description { get; private set; }
        public string WorkOrderTaskType_NewFeatureGeometryType { get; private set; }
        public string WorkOrderTaskType_NewFeatureDisplayValue { get; private set; }
        public string WorkOrderTaskType_PreCreateFeatures { get; private set; }
        public string WorkOrderTaskType_DoSegment { get; private set; }
        public string WorkOrderTaskType_SegmentDistanceMeters { get; private set; }
        public string WorkOrderTaskType_DoBreadcrumb { get; private set; }
        public string WorkOrderTaskType_GpsBreadcrumbByDefault { get; private set; }
        public string WorkOrderTaskType_BreadcrumbTimeIntervalSeconds { get; private set; }
        public string WorkOrderTaskType_BreadrumbDistanceIntervalMeters { get; private set; }
        public string WorkOrderTaskType_CenterMapOnLastBreadcrumb { get; private set; }
        public string WorkOrderTaskType_PromptForEquipmentId { get; private set; }
        public string WorkOrderTaskType_EditMultipleFeatures { get; private set; }
        public string WorkOrderTaskType_CompleteMultipleFeatures { get; private set; }
        public string WorkOrderTaskType_UseExternalAttachmentApp { get; private set; }
        public string WorkOrderTaskType_AutoReverseGeocode { get; private set; }
        public string WorkOrderTaskType_CanAddWorkFeatures { get; private set; }
        public string WorkOrderTaskType_CanMoveWorkFeatures { get; private set; }
        public string WorkOrderTaskType_CanDeleteWorkFeatures { get; private set; }
        public string WorkOrderTaskType_CanEditCompletedWork { get; private set; }
        public string WorkOrderTaskType_AttributePanelOpen { get; private set; }
        public string WorkOrderTaskType_OneClickComplete { get; private set; }
        public string WorkOrderTaskType_UseQueryQueryString { get; private set; }
        public string WorkOrderTaskType_IdQueryField { get; private set; }
        public string WorkOrderTaskType_SortField { get; private set; }
        public string WorkOrderTaskType_CanAddWorkAssets { get; private set; }
        public string WorkOrderTaskType_AutoCompletePatrolSegments { get; private set; }
        public string WorkOrderTaskType_JsonConfig { get; private set; }
        public string FeatClassRelationship_GlobalId { get; private set; }
        public string FeatClassRelationship_WorkOrderFclassRefGlobalId { get; private set; }
        public string FeatClassRelationship_Cardinality { get; private set; }
        public string FeatClassRelationship_OriginClass { get; private set; }
        public string FeatClassRelationship_OriginPrimaryKey { get; private set; }
        public string FeatClassRelationship_OriginForeignKey { get; private set; }
        public string FeatClassRelationship_DestinationClass { get; private set; }
        public string FeatClassRelationship_Name { get; private set; }
        public string FeatClassRelationship_DestinationPrimaryKey { get; private set; }
        public string FeatClassRelationship_DestinationForeignKey { get; private set; }
        public string FeatClassRelationship_ForwardPathLabel { get; private set; }
        public string FeatClassRelationship_BackwardPathLabel { get; private set; }
        public string FeatClassRelationship_IsSelectable { get; private set; }
        public string RelationshipToComment_GlobalId { get; private set; }
        public string RelationshipToComment_FclassRelationshipGlobalId { get; private set; }
        public string RelationshipToComment_WorkOrderCmtLookupGlobalId { get; private set; }
        public string RelationshipToComment_SelectedDestinationClassFld { get; private set; }
        public string WorkOrderFeatureClassRef_GlobalId { get; private set; }
        public string WorkOrderFeatureClassRef_WorkOrderTaskTypeGlobalId { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassName { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassAliasName { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassDefExpr { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassDisplayField { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassSortField { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassKeyFieldName { get; private set; }
        public string WorkOrderFeatureClassRef_FeatureClassKeyFieldType { get; private set; }
        public string GenericLookupTable_GlobalId { get; private set; }
        public string GenericLookupTable_Type { get; private set; }
        public string GenericLookupTable_Code { get; private set; }
        public string GenericLookupTable_Description { get; private set; }
        public string GenericLookupTable_UnitCost { get; private set; }
        public string GenericLookupTable_RateType { get; private set; }
        public string GenericLookupTable_Manufacturer { get; private set; }
        public string GenericLookupTable_Model { get; private set; }
        public string WorkflowRule_GlobalId { get; private set; }
        public string WorkflowRule_WorkOrderTaskTypeGlobalId { get; private set; }
        public string WorkflowRule_Description { get; private set; }
        public string WorkflowRule_Author { get; private set; }
        public string WorkflowRule_CreationDate { get; private set; }
        public string WorkflowRuleQuery_GlobalId { get; private set; }
        public string WorkflowRuleQuery_WorkflowRuleGlobalId { get; private set; }
        public string WorkflowRuleQuery_CategoryGlobalId { get; private set; }
        public string WorkflowRuleQuery_Operator { get; private set; }
        public string WorkflowRuleQuery_ValueGlobalId { get; private set; }
        public string WorkflowRuleQuery_GroupId { get; private set; }
        public string WorkflowRuleQuery_JoinCondition { get; private set; }
        public string WorkflowRuleQuery_Sequence { get; private set; }
        public string WorkflowRuleResult_GlobalId { get; private set; }
        public string WorkflowRuleResult_WorkflowRuleGlobalId { get; private set; }
        public string WorkflowRuleResult_ResultType { get; private set; }
        public string WorkflowRuleResult_ValueGlobalId { get; private set; }
        public string WorkflowRuleResult_CommentGlobalId { get; private set; }
        public string WorkflowRuleResult_CategoryGlobalId { get; private set; }
        public string HyperlinkAttachments_GlobalId { get; private set; }
        public string HyperlinkAttachments_WorkOrderAssetGlobalId { get; private set; }
        public string HyperlinkAttachments_DocumentPath { get; private set; }

        /// <summary>
        /// The setter compares with the stored value first and raises OnPropertyChanged only when
        /// they differ. String != compares text, so setting "A" and then another "A" instance
        /// raises one notification, not two. The properties below use the same guard.
        /// </summary>
        public string HelicopterPatrolCircuitId
        {
            get { return _helicopterPatrolCircuitId; }
            set
            {
                if (_helicopterPatrolCircuitId != value)
                {
                    _helicopterPatrolCircuitId = value;
                    // The property name is passed as a literal, so renaming the property without
                    // changing this string leaves bound views listening for the old name.
                    OnPropertyChanged("HelicopterPatrolCircuitId");
                }
            }
        }

        private bool _helicopterPatrolVisible = false;
        public bool HelicopterPatrolVisible
        {
            get { return _helicopterPatrolVisible; }
            set
            {
                if (_helicopterPatrolVisible != value)
                {
                    _helicopterPatrolVisible = value;
                    OnPropertyChanged("HelicopterPatrolVisible");
                }
            }
        }
        /// <summary>
        /// Writing this backing field directly raises no notification; only assignments through
        /// HelicopterPatrolsLoaded are announced.
        /// </summary>
        private bool _HelicopterPatrolsLoaded;


        public bool HelicopterPatrolsLoaded
        {
            get { return _HelicopterPatrolsLoaded; }
            set
            {
                if (_HelicopterPatrolsLoaded != value)
                {
                    _HelicopterPatrolsLoaded = value;
                    OnPropertyChanged("HelicopterPatrolsLoaded");
                }
            }
        }

        /// <summary>
        /// The two popup flags are independent; neither setter changes the other, so both can be
        /// true at once.
        /// </summary>
        private bool _isOtherWorkToolsPopupOpen = false;
        public bool IsOtherWorkToolsPopupOpen
        {
            get { return _isOtherWorkToolsPopupOpen; }
            set
            {
                if (_isOtherWorkToolsPopupOpen != value)
                {
                    _isOtherWorkToolsPopupOpen = value;
                    OnPropertyChanged("IsOtherWorkToolsPopupOpen");
                }
            }
        }

        private bool _isAdditionToolsPopupOpen = false;
        public bool IsAdditionToolsPopupOpen
        {
            get { return _isAdditionToolsPopupOpen; }
            set
            {
                if (_isAdditionToolsPopupOpen != value)
                {
                    _isAdditionToolsPopupOpen = value;
                    OnPropertyChanged("IsAdditionToolsPopupOpen");
                }
            }
        }

        private bool _hasSyncChanges;
        public bool HasSyncChanges
        {
            get { return _hasSyncChanges; }
            set
            {
                if (_hasSyncChanges != value)
                {
                    _hasSyncChanges = value;
                    OnPropertyChanged("HasSyncChanges");
                }
            }
        }

        /// <summary>
        /// Starts false, so GpsBreadcrumbIntervalTypeDisplayVisible stays false until this turns
        /// true, whatever the display text is.
        /// </summary>
        private bool _gPSBreadcrumbVisible = false;
        public bool GPSBreadcrumbVisible
        {
            get { return _gPSBreadcrumbVisible; }
            set
            {
                if (_gPSBreadcrumbVisible != value)
                {
                    _gPSBreadcrumbVisible = value;
                    OnPropertyChanged("GPSBreadcrumbVisible");
                    // GpsBreadcrumbIntervalTypeDisplayVisible is computed from this property, so
                    // its change is announced here too; without this call a bound view would keep
                    // the old visibility.
                    OnPropertyChanged("GpsBreadcrumbIntervalTypeDisplayVisible");
                }
            }
        }

        /// <summary>
        /// Enum values compare by value, so assigning the current member again raises nothing.
        /// Changing the enum does not update GpsBreadcrumbIntervalTypeDisplay, which is a separate
        /// property and has to be set on its own.
        /// </summary>
        public GpsBreadcrumbIntervalType GpsBreadcrumbIntervalType
        {
            get { return _gpsBreadcrumbIntervalType; }
            set
            {
                if(_gpsBreadcrumbIntervalType != value)
                {
                    _gpsBreadcrumbIntervalType = value;
                    OnPropertyChanged("GpsBreadcrumbIntervalType");
                }
            }
        }

        public string GpsBreadcrumbIntervalTypeDisplay
        {
            get { return _gpsBreadcrumbIntervalTypeDisplay; }
            set
            {
                if (_gpsBreadcrumbIntervalTypeDisplay != value)
                {
                    _gpsBreadcrumbIntervalTypeDisplay = value;
                    OnPropertyChanged("GpsBreadcrumbIntervalTypeDisplay");
                    OnPropertyChanged("GpsBreadcrumbIntervalTypeDisplayVisible");
                }
            }
        }

        public bool GpsBreadcrumbIntervalTypeDisplayVisible {
            get
            {
                // True only when the breadcrumb is visible and the display text is not the None
                // member's name. For example, visible with text "None" gives false; visible with
                // text null gives true, because null differs from "None"; not visible gives false
                // whatever the text.
                if (GPSBreadcrumbVisible &&
                    GpsBreadcrumbIntervalTypeDisplay != GpsBreadcrumbIntervalType.None.ToString())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool WorkOrdersVisible
        {
            get { return _workOrdersVisible; }
            set
            {
                // Because of this guard, assigning the current value neither re-renders nor
                // recomputes WorkOrderCustomFilterVisible; both happen only on a real change.
                if (_workOrdersVisible != value)
                {
                    _workOrdersVisible = value;
                    OnPropertyChanged("WorkOrdersVisible");
                    // Rendering is handed to RunAsyncTask and the setter does not await it, so
                    // completing the render is left to RunAsyncTask.
                    RunAsyncTask(async () =>
                    {
                        await RenderEmphasizeMyWorkAsync();
                    });
                    // True only when at least one filter field is configured and work orders are
                    // visible; with no filter fields it stays false even when this property turns
                    // true. Enumerable.Any throws on a null source, so WorkOrderFilterFields must
                    // exist before this setter runs with a new value.
                    WorkOrderCustomFilterVisible = ConfigManager.WorkManagementToolSettings.WorkOrderFilterFields.Any() && WorkOrdersVisible ? true : false;
                }
            }
        }


        private bool _clearFilterCommandVisible = false;
        public bool ClearFilterCommandVisible
        {
            get { return _clearFilterCommandVisible; }
            set
            {
                if (_clearFilterCommandVisible != value)
                {
                    _clearFilterCommandVisible = value;
                    OnPropertyChanged("ClearFilterCommandVisible");
                }
            }
        }

        private bool _workPointsVisible = false;
        public bool WorkPointsVisible
        {
            get { return _workPointsVisible; }
            set
            {
                if (_workPointsVisible != value)
                {
                    _workPointsVisible = value;
                    OnPropertyChanged("WorkPointsVisible");
                    // Same unawaited render as WorkOrdersVisible; it runs only when the value
                    // actually changes.
                    RunAsyncTask(async () =>
                    {
                        await RenderEmphasizeMyWorkAsync();
                    });
                }
            }
        }

        private bool _workOrderOpen = false;
        public bool WorkOrderOpen
        {
            get { return _workOrderOpen; }
            set
            {
                if (_workOrderOpen != value)
                {
                    _workOrderOpen = value;
                    OnPropertyChanged("WorkOrderOpen");
                }
            }
        }

        private bool _isPatrolToggleEnabled = false;
        public bool IsPatrolToggleEnabled
        {
            get { return _isPatrolToggleEnabled; }
            set
            {
                if (_isPatrolToggleEnabled != value)
                {
                    _isPatrolToggleEnabled = value;
                    OnPropertyChanged("IsPatrolToggleEnabled");
                }
            }
        }

        public bool HidePatrolSegments
        {
            get { return _hidePatrolSegments; }
            set
            {
                if (_hidePatrolSegments != value)
                {
                    _hidePatrolSegments = value;
                    OnPropertyChanged("HidePatrolSegments");
                    RunAsyncTask(async () =>
                    {
                        await RenderEmphasizeMyWorkAsync();
                    });
                }
                // This call is outside the change check, so HidePatrolSegment runs on every
                // assignment. Setting true when the value is already true skips the notification
                // and the render but still calls it.
                HidePatrolSegment();
            }
        }

        /// <summary>
        /// Read-only to callers because there is no setter; only the class can change
        /// _selectedWorkOrder, and doing so raises no notification through this property.
        /// </summary>
        private WorkOrder _selectedWorkOrder = null;
        public WorkOrder SelectedWorkOrder
        {
            get { return _selectedWorkOrder; }
        }

        private WorkFeature _selectedWorkFeature = null;
        public WorkFeature SelectedWorkFeature
        {
            get { return _selectedWorkFeature; }
        }

        private WorkOrder _HPWorkOrder;
        public WorkOrder HPWorkOrder
        {
            get
            {
                return _HPWorkOrder;
            }
            set
            {
                // The casts to object force a reference comparison and bypass any == that
                // WorkOrder may define. A different instance with equal contents still counts as a
                // change and is announced, while reassigning the same instance is not.
                if ((object)_HPWorkOrder != (object)value)
                {
                    _HPWorkOrder = value;
                    OnPropertyChanged("HPWorkOrder");
                }
            }
        }

        /// <summary>
        /// The work order types from which an ad hoc work order can be created.
        /// </summary>
        public List<WorkOrderType> AdhocWorkOrderTypes
        {
            get
            {
                // Builds a fresh filtered list on every read, so callers cannot change
                // m_WorkOrderTypes through it, and a change to m_WorkOrderTypes raises no
                // notification for this property. Where throws on a null source, so
                // m_WorkOrderTypes must be set before anything reads this.
                return m_WorkOrderTypes.Where(w => w.CanCreateAdHocWorkOrder).ToList();
            }
        }

        /// <summary>
        /// None of these fields has a property in this block; the bools start false, the references
        /// start null and the int starts at 0.
        /// </summary>
        private bool _emphasizeMyWork;

        private bool _emphasizeMyWorkVisible;

        private bool _DisplayCurrentWorkOrdersOnlyVisible;

        private bool _workOrderFilterVisible;
        private bool _IsWorkOrderFilterClearEnabled;
        private string _selectedWorkOrderFilter;

        private bool _isAutoSyncRunning;
        private bool _multiSelectListVisible;
        private SelectFromMultipleObject _selectedMultiSelectObject;
        private AdhocWorkFeature _selectedAdHocWorkOrderFeature;
        private int _newWorkAssignmentsCount;
        private bool _workAssignmentCountVisible;
        /// <summary>
        /// Static, so a single value is shared by every instance of this class in the process,
        /// unlike the instance fields around it; it starts null.
        /// </summary>
        private static WorkManagementToolViewModel _instance = null;
        /// <summary>
        /// DateTime defaults to DateTime.MinValue, so before the first assignment any elapsed time
        /// measured from it is very large rather than zero.
        /// </summary>
        private DateTime LastBreadcrumbTime;
        private Feature m_MoveFeature;

        #endregion
    }
}
