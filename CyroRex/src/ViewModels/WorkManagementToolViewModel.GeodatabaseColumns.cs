/*
 * Resolves the physical column names for every work-management table once per view model and
 * stores each in its own field. Each assignment passes the configured sync geodatabase type, a
 * table name and an upper-case logical column name to EFUtils.MapGeodatabaseColumn. The table
 * comes either from a string literal or from a layer-name member, and the feature-class-name
 * columns take their logical name from the FeatureClassName member. The guard on
 * WorkOrderPoint_WorkOrder_GlobalID makes later calls return at once, so the first run that gets
 * past that field fixes every mapping.
 */
using AsyncAwaitBestPractices.MVVM;

using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;

using Xamarin.Forms;

using CyroRex.Components;
using CyroRex.Utils;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Fills every logical-to-physical column name for the work-management tables from the
        /// configured sync geodatabase type. Each field holds the column name that the rest of the
        /// view model uses when it reads or writes attributes, so this has to run before any of
        /// those fields are used in a query or attribute lookup.
        /// </summary>
        void SetGeodatabaseColumns()
        {
            // Don't Change For WorkManagement Tool

            if(WorkOrderPoint_WorkOrder_GlobalID != null)
            {
                // Returning early keeps the first mapping for the life of this view model. A
                // change to SyncGeodatabaseType after the first call has no effect on these
                // fields.
                return;
            }

            // Read once so that every column below is mapped against the same geodatabase type,
            // even if the setting changes while this method runs.
            var geodatabaseType = ConfigManager.WorkManagementToolSettings.SyncGeodatabaseType;

            // The activity-code and several lookup tables pass a layer-name member instead of a
            // string literal, so their physical table name comes from that member's current value.
            // Those members must be set before this method first runs.
            WorkOrderActivityCode_Code = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderActivityCodeLayer, "CODE");
            // This uses the same layer member as the CODE column above, so code and description
            // always resolve against one table. DESCRIPTION is also the logical name passed for
            // the work order type, task type, generic lookup and workflow rule tables, each
            // against its own table argument.
            WorkOrderActivityCode_Description = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderActivityCodeLayer, "DESCRIPTION");

            // Every WorkOrderPoint column is mapped against the literal table name
            // "WorkOrderPoint" and an upper-case logical column name. MapGeodatabaseColumn
            // receives the geodatabase type, the table, and the logical name, and returns the
            // column name the rest of the code uses.
            WorkOrderPoint_ObjectID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "OBJECTID");
            // Only the three work-order geometry blocks also map OBJECTID; every other table below
            // is identified by its GLOBALID column alone.
            WorkOrderPoint_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "GLOBALID");
            // This is the field the guard at the top tests, and it is set partway through the
            // method. If MapGeodatabaseColumn returns null here, the whole method runs again on
            // the next call. If anything throws after this assignment, the fields still unassigned
            // stay unset, because every later call returns early.
            WorkOrderPoint_WorkOrder_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "WORK_ORDER_GLOBALID");
            // FeatureClassName is a member value, not a literal, so the logical name used for this
            // column depends on that member. The same member is used for every FeatureClass_Name /
            // FeatureClassName column below, so changing it changes all of them at once.
            WorkOrderPoint_FeatureClass_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", FeatureClassName);
            // CREATION_DATE is passed again for the line, polygon, work order and workflow rule
            // tables, and each call resolves it with its own table argument.
            WorkOrderPoint_Creation_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "CREATION_DATE");
            // Each geometry block maps a completion date beside its creation date. The work order
            // table maps START_DATE, FINISH_DATE and a scheduled pair instead.
            WorkOrderPoint_Completion_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "COMPLETION_DATE");
            WorkOrderPoint_Employee_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "EMPLOYEE_NAME");
            // STATUS is mapped on each geometry block and again on the work order table, so each
            // level has its own status column.
            WorkOrderPoint_Status = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "STATUS");
            WorkOrderPoint_Display_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "DISPLAY_VALUE");
            WorkOrderPoint_Sort_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "SORT_VALUE");
            // Result, comment and attachment counts are three separate columns, and the same trio
            // is repeated in the line and polygon blocks.
            WorkOrderPoint_Result_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "RESULT_COUNT");
            WorkOrderPoint_Comment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "COMMENT_COUNT");
            WorkOrderPoint_Attachment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "ATTACHMENT_COUNT");
            // CIRCUIT_ID and PATROL_TYPE appear only in the geometry blocks; no table further down
            // maps either name.
            WorkOrderPoint_Circuit_Id = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "CIRCUIT_ID");
            WorkOrderPoint_Patrol_Type = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "PATROL_TYPE");
            // The same WORK_ORDER_TASK_TYPE_GLOBALID logical name is mapped on the category
            // lookup, comment lookup, feature-class-ref and workflow rule tables. Each of those
            // calls resolves it against its own layer member.
            WorkOrderPoint_WorkOrderTaskType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "WORK_ORDER_TASK_TYPE_GLOBALID");
            // Every point column depends only on the geodatabase type and the FeatureClassName
            // member, never on a layer-name member.
            WorkOrderPoint_Symbol_Field = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "SYMBOL_FIELD");

            // The WorkOrderLine block mirrors the WorkOrderPoint block, except that it has no
            // Sort_Value mapping.
            WorkOrderLine_ObjectID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "OBJECTID");
            WorkOrderLine_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "GLOBALID");
            // Line rows carry their own work-order link under the same logical name. Only the
            // point field, not this one, is tested by the guard.
            WorkOrderLine_WorkOrder_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "WORK_ORDER_GLOBALID");
            // Takes its logical name from FeatureClassName, like the point column, but resolves it
            // against the literal line table.
            WorkOrderLine_FeatureClass_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", FeatureClassName);
            WorkOrderLine_Creation_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "CREATION_DATE");
            WorkOrderLine_Completion_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "COMPLETION_DATE");
            WorkOrderLine_Employee_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "EMPLOYEE_NAME");
            WorkOrderLine_Status = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "STATUS");
            WorkOrderLine_Display_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "DISPLAY_VALUE");
            WorkOrderLine_Result_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "RESULT_COUNT");
            WorkOrderLine_Comment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "COMMENT_COUNT");
            WorkOrderLine_Attachment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "ATTACHMENT_COUNT");
            WorkOrderLine_Circuit_Id = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "CIRCUIT_ID");
            WorkOrderLine_Patrol_Type = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "PATROL_TYPE");
            WorkOrderLine_WorkOrderTaskType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderLine", "WORK_ORDER_TASK_TYPE_GLOBALID");
            WorkOrderLine_Symbol_Field = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "SYMBOL_FIELD");

            // Every WorkOrderPolygon column is mapped with the table name "WorkOrderPoint", so
            // each polygon field resolves exactly as the matching point field does.
            WorkOrderPolygon_ObjectID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "OBJECTID");
            WorkOrderPolygon_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "GLOBALID");
            WorkOrderPolygon_WorkOrder_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "WORK_ORDER_GLOBALID");
            WorkOrderPolygon_FeatureClass_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", FeatureClassName);
            WorkOrderPolygon_Creation_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "CREATION_DATE");
            WorkOrderPolygon_Completion_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "COMPLETION_DATE");
            WorkOrderPolygon_Employee_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "EMPLOYEE_NAME");
            WorkOrderPolygon_Status = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "STATUS");
            WorkOrderPolygon_Display_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "DISPLAY_VALUE");
            // The polygon block maps SORT_VALUE, as the point block does.
            WorkOrderPolygon_Sort_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "SORT_VALUE");
            WorkOrderPolygon_Result_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "RESULT_COUNT");
            WorkOrderPolygon_Comment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "COMMENT_COUNT");
            WorkOrderPolygon_Attachment_Count = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "ATTACHMENT_COUNT");
            WorkOrderPolygon_Circuit_Id = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "CIRCUIT_ID");
            WorkOrderPolygon_Patrol_Type = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "PATROL_TYPE");
            WorkOrderPolygon_WorkOrderTaskType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "WORK_ORDER_TASK_TYPE_GLOBALID");
            WorkOrderPolygon_Symbol_Field = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrderPoint", "SYMBOL_FIELD");


            // WorkOrder columns are keyed by the literal "WorkOrder". They include the JSON
            // field-values column and the parent work-order GlobalID, which other tables link back
            // to through their WORK_ORDER_GLOBALID columns.
            WorkOrder_Area_Descr = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "AREA_DESCR");
            // ASSIGNMENT_LIST is a column on the work order row itself. It is separate from the
            // UserAssignment table mapped further down.
            WorkOrder_AssignmentList = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "ASSIGNMENT_LIST");
            WorkOrder_Creation_Date = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "CREATION_DATE");
            WorkOrder_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "GLOBALID");
            WorkOrder_District_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "DISTRICT_NAME");
            WorkOrder_Pct_Complete = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "PCT_COMPLETE");
            // The work order type table below keys its rows by GLOBALID, and the task type table
            // also maps a WORK_ORDER_TYPE_GLOBALID column.
            WorkOrder_WorkOrderType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "WORK_ORDER_TYPE_GLOBALID");
            WorkOrder_JSONFieldValues = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "WORK_ORDER_JSON_FIELD_VALUES");
            WorkOrder_SourceWorkId = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "SOURCE_WORK_ID");
            WorkOrder_Status = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "STATUS");
            // Actual start and finish dates are mapped apart from the scheduled pair that follows,
            // which gives four separate date columns on the work order.
            WorkOrder_StartDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "START_DATE");
            WorkOrder_FinishDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "FINISH_DATE");
            WorkOrder_ScheduledStartDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "SCHEDULED_START_DATE");
            WorkOrder_ScheduledFinishDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "SCHEDULED_FINISH_DATE");
            WorkOrder_IsAdhoc = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "IS_ADHOC");
            WorkOrder_ParentWorkOrderGlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "PARENT_WORK_ORDER_GLOBALID");
            WorkOrder_CompletedBy = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "COMPLETED_BY");
            // LAST_UPDATED_TIME is mapped only on the work order table.
            WorkOrder_LastUpdatedTime = EFUtils.MapGeodatabaseColumn(geodatabaseType, "WorkOrder", "LAST_UPDATED_TIME");


            // Asset rows carry separate GlobalID columns for point, line and polygon parents, so
            // each asset can be joined to whichever geometry table owns it.
            WorkOrderAsset_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "GLOBALID");
            WorkOrderAsset_WorkOrderPoint_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "WORK_ORDER_POINT_GLOBALID");
            WorkOrderAsset_WorkOrderLine_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "WORK_ORDER_LINE_GLOBALID");
            WorkOrderAsset_WorkOrderPolygon_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "WORK_ORDER_POLYGON_GLOBALID");
            // ASSET_GLOBALID and the ASSET_KEY column mapped below are two distinct logical names
            // on the asset table.
            WorkOrderAsset_Asset_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "ASSET_GLOBALID");
            WorkOrderAsset_FeatureClass_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, FeatureClassName);
            // The asset table maps four JSON text columns: comment results, value results,
            // configuration and miscellaneous results.
            WorkOrderAsset_WorkOrderComment_Result_Json = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "WORK_ORDER_COMMENT_RESULT_JSON");
            WorkOrderAsset_WorkOrderValue_Result_Json = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "WORK_ORDER_VALUE_RESULT_JSON");
            // JSON_CONFIG is also mapped on the category lookup, work order type and task type
            // tables, each against its own layer member.
            WorkOrderAsset_JSON_Config = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "JSON_CONFIG");
            WorkOrderAsset_Misc_Results_Json = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "MISC_RESULTS_JSON");
            WorkOrderAsset_Asset_Key = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderAssetLayer, "ASSET_KEY");


            // UserAssignment links a portal username to a work order through WORK_ORDER_GLOBALID.
            // This is the column pair used to relate assignments to work orders.
            UserAssignment_Portal_Username = EFUtils.MapGeodatabaseColumn(geodatabaseType, UserAssignmentLayer, "PORTAL_USERNAME");
            UserAssignment_WorkOrder_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, UserAssignmentLayer, "WORK_ORDER_GLOBALID");
            // This is the assignment row's own key, distinct from the work-order column above it.
            UserAssignment_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, UserAssignmentLayer, "GLOBALID");

            // The lookup tables from here on are keyed by GLOBALID and refer to task types through
            // WORK_ORDER_TASK_TYPE_GLOBALID. Their mapped names must be consistent for joins
            // between tables to match.
            WorkflowCategoryLookup_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "GLOBALID");
            WorkflowCategoryLookup_WorkOrderTaskType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "WORK_ORDER_TASK_TYPE_GLOBALID");
            WorkflowCategoryLookup_CategoryName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "CATEGORY_NAME");
            // IS_MULTISELECT, IS_REQUIRED, REQUIRES_GIS and REQUIRES_FOLLOWUP are separate flag
            // columns on the category table. IS_REQUIRED is mapped again on the comment lookup
            // table.
            WorkflowCategoryLookup_IsMultiselect = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "IS_MULTISELECT");
            // CATEGORY_SEQUENCE has counterparts in COMMENT_SEQUENCE and VALUE_SEQUENCE below, so
            // each lookup table maps its own ordering column.
            WorkflowCategoryLookup_CategorySequence = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "CATEGORY_SEQUENCE");
            WorkflowCategoryLookup_IsRequired = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "IS_REQUIRED");
            WorkflowCategoryLookup_RequiresGIS = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "REQUIRES_GIS");
            WorkflowCategoryLookup_RequiresFollowup = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "REQUIRES_FOLLOWUP");
            WorkflowCategoryLookup_JsonConfig = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowCategoryLookupLayer, "JSON_CONFIG");

            WorkOrderCommentLookup_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "GLOBALID");
            WorkOrderCommentLookup_WorkOrderTaskType_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "WORK_ORDER_TASK_TYPE_GLOBALID");
            WorkOrderCommentLookup_CommentDataType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "COMMENT_DATA_TYPE");
            WorkOrderCommentLookup_Label = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "LABEL");
            WorkOrderCommentLookup_IsRequired = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "IS_REQUIRED");
            WorkOrderCommentLookup_FeatureClassName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, FeatureClassName);
            // This one is mapped from a literal, unlike the feature-class-name column just above
            // it, which comes from FeatureClassName.
            WorkOrderCommentLookup_FeatureClassFieldName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "FEATURE_CLASS_FIELD_NAME");
            WorkOrderCommentLookup_CommentSequence = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderCommentLookupLayer, "COMMENT_SEQUENCE");

            // Rule queries and rule results further down each map a VALUE_GLOBALID column.
            WorkflowValueLookup_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "GLOBALID");
            // A value lookup points to its parent category through WORKFLOW_CAT_LOOKUP_GLOBALID
            // and to a comment lookup through WORK_COMMENT_LOOKUP_GLOBALID.
            WorkflowValueLookup_WorkflowCatLookupGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "WORKFLOW_CAT_LOOKUP_GLOBALID");
            // The logical name is the shortened WORK_COMMENT_LOOKUP_GLOBALID.
            // RelationshipToComment passes WORK_ORDER_CMT_LOOKUP_GLOBALID for its comment-lookup
            // column, so the two spellings are not interchangeable.
            WorkflowValueLookup_WorkCommentLookup_GlobalID = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "WORK_COMMENT_LOOKUP_GLOBALID");
            WorkflowValueLookup_ValueSequence = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "VALUE_SEQUENCE");
            WorkflowValueLookup_Value = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "VALUE");
            WorkflowValueLookup_CommentTemplate = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "COMMENT_TEMPLATE");
            WorkflowValueLookup_PhotoRequired = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "PHOTO_REQUIRED");
            WorkflowValueLookup_FixOnSite = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "FIX_ON_SITE");
            // The property carries a WorkOrder prefix, but the logical name passed is just
            // ACTIVITY_CODES.
            WorkflowValueLookup_WorkOrderActivityCodes = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "ACTIVITY_CODES");
            WorkflowValueLookup_AllowMultiples = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowValueLookupLayer, "ALLOW_MULTIPLES");


            WorkOrderType_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "GLOBALID");
            // The logical name WORK_ORDER_TYPE differs from the WOType property suffix; only the
            // string passed in has to match the geodatabase.
            WorkOrderType_WOType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "WORK_ORDER_TYPE");
            WorkOrderType_Description = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "DESCRIPTION");
            // The area feature class name and its definition query are two separate columns on the
            // type table.
            WorkOrderType_AreaFeatureClassName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "AREA_FEATURE_CLASS_NAME");
            WorkOrderType_AreaDefinitionQuery = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "AREA_DEFINITION_QUERY");
            WorkOrderType_DisplayField = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "DISPLAY_FIELD");
            WorkOrderType_CreationType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "CREATION_TYPE");
            WorkOrderType_CanCreateAdHocWorkOrder = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "CAN_CREATE_AD_HOC_WORK_ORDER");
            WorkOrderType_CanComplete = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "CAN_COMPLETE");
            WorkOrderType_AutoSaveStartDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "AUTO_SAVE_START_DATE");
            WorkOrderType_AutoSaveEndDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "AUTO_SAVE_END_DATE");
            // Some logical names are shortened here, for example DISABLE_WORK_PRIOR_TO_START_DT,
            // BREADCRUMB_TIME_INTERVAL_SECS and SELECTED_DESTINATION_CLASS_FLD. The logical name
            // passed in must match that spelling exactly, not the longer property name.
            WorkOrderType_DisableWorkPriorToStartDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "DISABLE_WORK_PRIOR_TO_START_DT");
            WorkOrderType_WorkOrderFieldJSON = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "WORK_ORDER_FIELD_JSON");
            WorkOrderType_CanCreateChildWorkOrders = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "CAN_CREATE_CHILD_WORK_ORDERS");
            WorkOrderType_JsonConfig = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTypeLayer, "JSON_CONFIG");
            // These three names are fixed strings and are not passed through MapGeodatabaseColumn.
            // They stay the same whatever the geodatabase type.
            WorkOrderType_DisplayField1 = "displayField1";
            // These are camel-case names used as they stand. They don't depend on
            // WorkOrderTypeLayer either, because no table argument is involved.
            WorkOrderType_DisplayField2 = "displayField2";
            WorkOrderType_DisplayField3 = "displayField3";
            // Task-type columns include behaviour flags and intervals, such as segment distance
            // and breadcrumb time and distance. Only the column names are resolved here; the
            // values are read later through these names.
            WorkOrderTaskType_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "GLOBALID");
            WorkOrderTaskType_WorkOrderTypeGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "WORK_ORDER_TYPE_GLOBALID");
            WorkOrderTaskType_WOTaskType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "WORK_ORDER_TASK_TYPE");
            WorkOrderTaskType_Description = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "DESCRIPTION");
            WorkOrderTaskType_NewFeatureGeometryType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "NEW_FEATURE_GEOMETRY_TYPE");
            WorkOrderTaskType_NewFeatureDisplayValue = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "NEW_FEATURE_DISPLAY_VALUE");
            WorkOrderTaskType_PreCreateFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "PRE_CREATE_FEATURES");
            WorkOrderTaskType_DoSegment = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "DO_SEGMENT");
            // SEGMENT_DISTANCE_METERS is mapped beside the DO_SEGMENT flag above; only its column
            // name is fixed here.
            WorkOrderTaskType_SegmentDistanceMeters = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "SEGMENT_DISTANCE_METERS");
            WorkOrderTaskType_DoBreadcrumb = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "DO_BREADCRUMB");
            WorkOrderTaskType_GpsBreadcrumbByDefault = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "GPS_BREADCRUMB_BY_DEFAULT");
            WorkOrderTaskType_BreadcrumbTimeIntervalSeconds = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "BREADCRUMB_TIME_INTERVAL_SECS");
            // The logical name is the shortened BREADCRUMB_DIST_INTERVAL_MTRS, and it must be
            // passed with that spelling.
            WorkOrderTaskType_BreadrumbDistanceIntervalMeters = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "BREADCRUMB_DIST_INTERVAL_MTRS");
            WorkOrderTaskType_CenterMapOnLastBreadcrumb = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CENTER_MAP_ON_LAST_BREADCRUMB");
            WorkOrderTaskType_PromptForEquipmentId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "PROMPT_FOR_EQUIPMENT_ID");
            WorkOrderTaskType_EditMultipleFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "EDIT_MULTIPLE_FEATURES");
            WorkOrderTaskType_CompleteMultipleFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "COMPLETE_MULTIPLE_FEATURES");
            WorkOrderTaskType_UseExternalAttachmentApp = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "USE_EXTERNAL_ATTACHMENT_APP");
            WorkOrderTaskType_AutoReverseGeocode = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "AUTO_REVERSE_GEOCODE");
            // Adding, moving and deleting work features are three separate permission columns.
            WorkOrderTaskType_CanAddWorkFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CAN_ADD_WORK_FEATURES");
            WorkOrderTaskType_CanMoveWorkFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CAN_MOVE_WORK_FEATURES");
            WorkOrderTaskType_CanDeleteWorkFeatures = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CAN_DELETE_WORK_FEATURES");
            WorkOrderTaskType_CanEditCompletedWork = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CAN_EDIT_COMPLETED_WORK");
            WorkOrderTaskType_AttributePanelOpen = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "ATTRIBUTE_PANEL_OPEN");
            WorkOrderTaskType_OneClickComplete = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "ONE_CLICK_COMPLETE");
            WorkOrderTaskType_UseQueryQueryString = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "USE_QUERY_QUERY_STRING");
            WorkOrderTaskType_IdQueryField = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "ID_QUERY_FIELD");
            WorkOrderTaskType_SortField = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "SORT_FIELD");
            // CAN_ADD_WORK_ASSETS is a different column from CAN_ADD_WORK_FEATURES above.
            WorkOrderTaskType_CanAddWorkAssets = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "CAN_ADD_WORK_ASSETS");
            WorkOrderTaskType_AutoCompletePatrolSegments = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "AUTO_COMPLETE_PATROL_SEGMENTS");
            WorkOrderTaskType_JsonConfig = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderTaskTypeLayer, "JSON_CONFIG");

            // Relationship rows name the origin and destination classes and their keys.
            // RelationshipToComment links one of these rows to a comment lookup through
            // FCLASS_RELATIONSHIP_GLOBALID.
            FeatClassRelationship_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "GLOBALID");
            // This column is named for the feature-class-ref table mapped further down, whose own
            // key is WorkOrderFeatureClassRef_GlobalId.
            FeatClassRelationship_WorkOrderFclassRefGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "WORK_ORDER_FCLASS_REF_GLOBALID");
            FeatClassRelationship_Cardinality = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "CARDINALITY");
            FeatClassRelationship_OriginClass = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "ORIGIN_CLASS");
            // Origin and destination each map a primary and a foreign key column, which gives four
            // key columns in all.
            FeatClassRelationship_OriginPrimaryKey = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "ORIGIN_PRIMARY_KEY");
            FeatClassRelationship_OriginForeignKey = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "ORIGIN_FOREIGN_KEY");
            FeatClassRelationship_DestinationClass = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "DESTINATION_CLASS");
            FeatClassRelationship_Name = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "NAME");
            FeatClassRelationship_DestinationPrimaryKey = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "DESTINATION_PRIMARY_KEY");
            FeatClassRelationship_DestinationForeignKey = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "DESTINATION_FOREIGN_KEY");
            // The forward and backward path labels are separate columns.
            FeatClassRelationship_ForwardPathLabel = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "FORWARD_PATH_LABEL");
            FeatClassRelationship_BackwardPathLabel = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "BACKWARD_PATH_LABEL");
            FeatClassRelationship_IsSelectable = EFUtils.MapGeodatabaseColumn(geodatabaseType, FeatClassRelationshipLayer, "IS_SELECTABLE");

            RelationshipToComment_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, RelationshipToCommentLayer, "GLOBALID");
            RelationshipToComment_FclassRelationshipGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, RelationshipToCommentLayer, "FCLASS_RELATIONSHIP_GLOBALID");
            RelationshipToComment_WorkOrderCmtLookupGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, RelationshipToCommentLayer, "WORK_ORDER_CMT_LOOKUP_GLOBALID");
            RelationshipToComment_SelectedDestinationClassFld = EFUtils.MapGeodatabaseColumn(geodatabaseType, RelationshipToCommentLayer, "SELECTED_DESTINATION_CLASS_FLD");

            WorkOrderFeatureClassRef_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "GLOBALID");
            WorkOrderFeatureClassRef_WorkOrderTaskTypeGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "WORK_ORDER_TASK_TYPE_GLOBALID");
            // Uses the FeatureClassName member, like the other feature-class-name columns, rather
            // than a literal.
            WorkOrderFeatureClassRef_FeatureClassName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, FeatureClassName);
            // Alias, definition expression, display field and sort field are each their own
            // column. FEATURE_CLASS_DEF_EXPR is a shortened logical name.
            WorkOrderFeatureClassRef_FeatureClassAliasName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "FEATURE_CLASS_ALIAS_NAME");
            WorkOrderFeatureClassRef_FeatureClassDefExpr = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "FEATURE_CLASS_DEF_EXPR");
            WorkOrderFeatureClassRef_FeatureClassDisplayField = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "FEATURE_CLASS_DISPLAY_FIELD");
            WorkOrderFeatureClassRef_FeatureClassSortField = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "FEATURE_CLASS_SORT_FIELD");
            // These pass KEY_FIELD_NAME and KEY_FIELD_TYPE, without the FEATURE_CLASS_ prefix that
            // the property names carry.
            WorkOrderFeatureClassRef_FeatureClassKeyFieldName = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "KEY_FIELD_NAME");
            WorkOrderFeatureClassRef_FeatureClassKeyFieldType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkOrderFeatureClassRefLayer, "KEY_FIELD_TYPE");

            GenericLookupTable_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "GLOBALID");
            GenericLookupTable_Type = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "TYPE");
            // CODE and DESCRIPTION are also the only two columns mapped for the activity-code
            // table at the top.
            GenericLookupTable_Code = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "CODE");
            GenericLookupTable_Description = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "DESCRIPTION");
            // Unit cost, rate type, manufacturer and model are further columns of the same generic
            // table, all resolved against GenericLookupTableLayer.
            GenericLookupTable_UnitCost = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "UNIT_COST");
            GenericLookupTable_RateType = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "RATE_TYPE");
            GenericLookupTable_Manufacturer = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "MANUFACTURER");
            GenericLookupTable_Model = EFUtils.MapGeodatabaseColumn(geodatabaseType, GenericLookupTableLayer, "MODEL");

            WorkflowRule_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleLayer, "GLOBALID");
            WorkflowRule_WorkOrderTaskTypeGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleLayer, "WORK_ORDER_TASK_TYPE_GLOBALID");
            WorkflowRule_Description = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleLayer, "DESCRIPTION");
            WorkflowRule_Author = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleLayer, "AUTHOR");
            WorkflowRule_CreationDate = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleLayer, "CREATION_DATE");

            // Rule queries and rule results both point to their rule through
            // WORKFLOW_RULE_GLOBALID. Queries are grouped by GROUP_ID and ordered by SEQUENCE.
            WorkflowRuleQuery_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "GLOBALID");
            WorkflowRuleQuery_WorkflowRuleGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "WORKFLOW_RULE_GLOBALID");
            WorkflowRuleQuery_CategoryGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "CATEGORY_GLOBALID");
            WorkflowRuleQuery_Operator = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "OPERATOR");
            WorkflowRuleQuery_ValueGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "VALUE_GLOBALID");
            WorkflowRuleQuery_GroupId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "GROUP_ID");
            WorkflowRuleQuery_JoinCondition = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "JOIN_CONDITION");
            WorkflowRuleQuery_Sequence = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleQueryLayer, "SEQUENCE");

            WorkflowRuleResult_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "GLOBALID");
            WorkflowRuleResult_WorkflowRuleGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "WORKFLOW_RULE_GLOBALID");
            // RESULT_TYPE is mapped only on the rule result table.
            WorkflowRuleResult_ResultType = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "RESULT_TYPE");
            // A rule result maps three target columns, for a value, a comment and a category
            // GlobalID, while a rule query maps only the category and value ones.
            WorkflowRuleResult_ValueGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "VALUE_GLOBALID");
            WorkflowRuleResult_CommentGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "COMMENT_GLOBALID");
            WorkflowRuleResult_CategoryGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, WorkflowRuleResultLayer, "CATEGORY_GLOBALID");

            // Hyperlink attachments belong to a work-order asset through
            // WORK_ORDER_ASSET_GLOBALID. This is the last group mapped.
            HyperlinkAttachments_GlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, HyperlinkAttachmentsLayer, "GLOBALID");
            HyperlinkAttachments_WorkOrderAssetGlobalId = EFUtils.MapGeodatabaseColumn(geodatabaseType, HyperlinkAttachmentsLayer, "WORK_ORDER_ASSET_GLOBALID");
            // This is the final mapping, so a run that reaches it has set every field in this
            // method.
            HyperlinkAttachments_DocumentPath = EFUtils.MapGeodatabaseColumn(geodatabaseType, HyperlinkAttachmentsLayer, "DOCUMENT_PATH");
        }
    }
}
