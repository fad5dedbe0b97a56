-- The work management service (WorkManagement/FeatureServer) of Area 1: the work-management tables
-- the app maps for geodatabase type Mobile, its outbound queue and GPS breadcrumbs, each with its
-- layer id. Work order types Pole Inspection (tasks Inspect, one click, and Survey, a work-flow
-- form asking the pole's condition) and Line Patrol (task Patrol, with GPS breadcrumbs every 10
-- metres); WO-100 for crew1 (poles P-1001 to P-1004, span L-1, easement Lot 9), WO-200 for crew2
-- (poles P-2001 and P-2002, span L-4, easement Lot 12) and WO-300 for the electric group (patrol of
-- L-5), with their user assignments and the work assets of the surveyed poles.
CREATE TABLE WorkOrderActivityCode (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, CODE TEXT, DESCRIPTION TEXT);
CREATE TABLE WorkOrderPoint (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_GLOBALID TEXT, FEATURE_CLASS_NAME TEXT, CREATION_DATE TEXT, COMPLETION_DATE TEXT,
    EMPLOYEE_NAME TEXT, STATUS INTEGER, DISPLAY_VALUE TEXT, SORT_VALUE TEXT, RESULT_COUNT INTEGER, COMMENT_COUNT INTEGER, ATTACHMENT_COUNT INTEGER, CIRCUIT_ID TEXT,
    PATROL_TYPE TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, SYMBOL_FIELD TEXT, SHAPE BLOB);
CREATE TABLE WorkOrderLine (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_GLOBALID TEXT, FEATURE_CLASS_NAME TEXT, CREATION_DATE TEXT, COMPLETION_DATE TEXT,
    EMPLOYEE_NAME TEXT, STATUS INTEGER, DISPLAY_VALUE TEXT, SORT_VALUE TEXT, RESULT_COUNT INTEGER, COMMENT_COUNT INTEGER, ATTACHMENT_COUNT INTEGER, CIRCUIT_ID TEXT,
    PATROL_TYPE TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, SYMBOL_FIELD TEXT, SHAPE BLOB);
CREATE TABLE WorkOrder (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, AREA_DESCR TEXT, ASSIGNMENT_LIST TEXT, CREATION_DATE TEXT, GLOBALID TEXT, DISTRICT_NAME TEXT, PCT_COMPLETE TEXT,
    WORK_ORDER_TYPE_GLOBALID TEXT, WORK_ORDER_JSON_FIELD_VALUES TEXT, SOURCE_WORK_ID TEXT, STATUS INTEGER, START_DATE TEXT, FINISH_DATE TEXT, SCHEDULED_START_DATE TEXT,
    SCHEDULED_FINISH_DATE TEXT, IS_ADHOC TEXT, PARENT_WORK_ORDER_GLOBALID TEXT, COMPLETED_BY TEXT, LAST_UPDATED_TIME TEXT, SHAPE BLOB);
CREATE TABLE WorkOrderAsset (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_POINT_GLOBALID TEXT, WORK_ORDER_LINE_GLOBALID TEXT,
    WORK_ORDER_POLYGON_GLOBALID TEXT, ASSET_GLOBALID TEXT, FEATURE_CLASS_NAME TEXT, WORK_ORDER_COMMENT_RESULT_JSON TEXT, WORK_ORDER_VALUE_RESULT_JSON TEXT, JSON_CONFIG TEXT,
    MISC_RESULTS_JSON TEXT, ASSET_KEY TEXT);
CREATE TABLE UserAssignment (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, PORTAL_USERNAME TEXT, WORK_ORDER_GLOBALID TEXT, GLOBALID TEXT);
CREATE TABLE WorkflowCategoryLookup (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, CATEGORY_NAME TEXT, IS_MULTISELECT TEXT,
    CATEGORY_SEQUENCE INTEGER, IS_REQUIRED TEXT, REQUIRES_GIS TEXT, REQUIRES_FOLLOWUP TEXT, JSON_CONFIG TEXT);
CREATE TABLE WorkOrderCommentLookup (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, COMMENT_DATA_TYPE TEXT, LABEL TEXT,
    IS_REQUIRED TEXT, FEATURE_CLASS_NAME TEXT, FEATURE_CLASS_FIELD_NAME TEXT, COMMENT_SEQUENCE INTEGER);
CREATE TABLE WorkflowValueLookup (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORKFLOW_CAT_LOOKUP_GLOBALID TEXT, WORK_COMMENT_LOOKUP_GLOBALID TEXT,
    VALUE_SEQUENCE INTEGER, VALUE TEXT, COMMENT_TEMPLATE TEXT, PHOTO_REQUIRED TEXT, FIX_ON_SITE TEXT, ACTIVITY_CODES TEXT, ALLOW_MULTIPLES TEXT);
CREATE TABLE WorkOrderType (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TYPE TEXT, DESCRIPTION TEXT, AREA_FEATURE_CLASS_NAME TEXT,
    AREA_DEFINITION_QUERY TEXT, DISPLAY_FIELD TEXT, CREATION_TYPE TEXT, CAN_CREATE_AD_HOC_WORK_ORDER TEXT, CAN_COMPLETE TEXT, AUTO_SAVE_START_DATE TEXT, AUTO_SAVE_END_DATE TEXT,
    DISABLE_WORK_PRIOR_TO_START_DT TEXT, WORK_ORDER_FIELD_JSON TEXT, CAN_CREATE_CHILD_WORK_ORDERS TEXT, JSON_CONFIG TEXT);
CREATE TABLE WorkOrderTaskType (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TYPE_GLOBALID TEXT, WORK_ORDER_TASK_TYPE TEXT, DESCRIPTION TEXT,
    NEW_FEATURE_GEOMETRY_TYPE TEXT, NEW_FEATURE_DISPLAY_VALUE TEXT, PRE_CREATE_FEATURES TEXT, DO_SEGMENT TEXT, SEGMENT_DISTANCE_METERS REAL, DO_BREADCRUMB TEXT,
    GPS_BREADCRUMB_BY_DEFAULT TEXT, BREADCRUMB_TIME_INTERVAL_SECS INTEGER, BREADCRUMB_DIST_INTERVAL_MTRS REAL, CENTER_MAP_ON_LAST_BREADCRUMB TEXT, PROMPT_FOR_EQUIPMENT_ID TEXT,
    EDIT_MULTIPLE_FEATURES TEXT, COMPLETE_MULTIPLE_FEATURES TEXT, USE_EXTERNAL_ATTACHMENT_APP TEXT, AUTO_REVERSE_GEOCODE TEXT, CAN_ADD_WORK_FEATURES TEXT,
    CAN_MOVE_WORK_FEATURES TEXT, CAN_DELETE_WORK_FEATURES TEXT, CAN_EDIT_COMPLETED_WORK TEXT, ATTRIBUTE_PANEL_OPEN TEXT, ONE_CLICK_COMPLETE TEXT, USE_QUERY_QUERY_STRING TEXT,
    ID_QUERY_FIELD TEXT, SORT_FIELD TEXT, CAN_ADD_WORK_ASSETS TEXT, AUTO_COMPLETE_PATROL_SEGMENTS TEXT, JSON_CONFIG TEXT);
CREATE TABLE FeatureClassRelationship (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_FCLASS_REF_GLOBALID TEXT, CARDINALITY TEXT, ORIGIN_CLASS TEXT,
    ORIGIN_PRIMARY_KEY TEXT, ORIGIN_FOREIGN_KEY TEXT, DESTINATION_CLASS TEXT, NAME TEXT, DESTINATION_PRIMARY_KEY TEXT, DESTINATION_FOREIGN_KEY TEXT, FORWARD_PATH_LABEL TEXT,
    BACKWARD_PATH_LABEL TEXT, IS_SELECTABLE TEXT);
CREATE TABLE RelationshipToComment (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, FCLASS_RELATIONSHIP_GLOBALID TEXT, WORK_ORDER_CMT_LOOKUP_GLOBALID TEXT,
    SELECTED_DESTINATION_CLASS_FLD TEXT);
CREATE TABLE WorkOrderFeatureClassRef (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, FEATURE_CLASS_NAME TEXT,
    FEATURE_CLASS_ALIAS_NAME TEXT, FEATURE_CLASS_DEF_EXPR TEXT, FEATURE_CLASS_DISPLAY_FIELD TEXT, FEATURE_CLASS_SORT_FIELD TEXT, KEY_FIELD_NAME TEXT, KEY_FIELD_TYPE TEXT);
CREATE TABLE GenericLookupTable (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, TYPE TEXT, CODE TEXT, DESCRIPTION TEXT, UNIT_COST REAL, RATE_TYPE TEXT,
    MANUFACTURER TEXT, MODEL TEXT);
CREATE TABLE WorkflowRule (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, DESCRIPTION TEXT, AUTHOR TEXT, CREATION_DATE TEXT);
CREATE TABLE WorkflowRuleQuery (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORKFLOW_RULE_GLOBALID TEXT, CATEGORY_GLOBALID TEXT, OPERATOR TEXT, VALUE_GLOBALID TEXT,
    GROUP_ID INTEGER, JOIN_CONDITION TEXT, SEQUENCE INTEGER);
CREATE TABLE WorkflowRuleResult (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORKFLOW_RULE_GLOBALID TEXT, RESULT_TYPE TEXT, VALUE_GLOBALID TEXT,
    COMMENT_GLOBALID TEXT, CATEGORY_GLOBALID TEXT);
CREATE TABLE HyperlinkAttachments (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_ASSET_GLOBALID TEXT, DOCUMENT_PATH TEXT);
CREATE TABLE WorkOrderPolygon (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, WORK_ORDER_GLOBALID TEXT, FEATURE_CLASS_NAME TEXT, CREATION_DATE TEXT,
    COMPLETION_DATE TEXT, EMPLOYEE_NAME TEXT, STATUS INTEGER, DISPLAY_VALUE TEXT, SORT_VALUE TEXT, RESULT_COUNT INTEGER, COMMENT_COUNT INTEGER, ATTACHMENT_COUNT INTEGER,
    CIRCUIT_ID TEXT, PATROL_TYPE TEXT, WORK_ORDER_TASK_TYPE_GLOBALID TEXT, SYMBOL_FIELD TEXT, SHAPE BLOB);
CREATE TABLE OutboundQueue (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, EPOCH_WORK_GLOBALID TEXT, CHANGE_TYPE TEXT, CHANGE_RECORD_GLOBALID TEXT, CREATION_DATE TEXT,
    STATUS TEXT);
CREATE TABLE GPS_Breadcrumb (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, EMPLOYEE_NAME TEXT, WORK_DATE TEXT, WORKORDER_GLOBALID TEXT, HORIZONTAL_ACCURACY REAL,
    LATITUDE REAL, LONGITUDE REAL, SHAPE BLOB);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments) VALUES
    ('WorkOrderActivityCode', 1, 'WorkOrderActivityCode', 'WorkOrderActivityCode', NULL, NULL, 'OBJECTID', 'GLOBALID', 'CODE', 0),
    ('WorkOrderPoint', 2, 'WorkOrderPoint', 'WorkOrderPoint', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'DISPLAY_VALUE', 1),
    ('WorkOrderLine', 3, 'WorkOrderLine', 'WorkOrderLine', 'Polyline', 3857, 'OBJECTID', 'GLOBALID', 'DISPLAY_VALUE', 1),
    ('WorkOrder', 4, 'WorkOrder', 'WorkOrder', 'Polygon', 3857, 'OBJECTID', 'GLOBALID', 'SOURCE_WORK_ID', 1),
    ('WorkOrderAsset', 5, 'WorkOrderAsset', 'WorkOrderAsset', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 1),
    ('UserAssignment', 6, 'UserAssignment', 'UserAssignment', NULL, NULL, 'OBJECTID', 'GLOBALID', 'PORTAL_USERNAME', 0),
    ('WorkflowCategoryLookup', 7, 'WorkflowCategoryLookup', 'WorkflowCategoryLookup', NULL, NULL, 'OBJECTID', 'GLOBALID', 'CATEGORY_NAME', 0),
    ('WorkOrderCommentLookup', 8, 'WorkOrderCommentLookup', 'WorkOrderCommentLookup', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkflowValueLookup', 9, 'WorkflowValueLookup', 'WorkflowValueLookup', NULL, NULL, 'OBJECTID', 'GLOBALID', 'VALUE', 0),
    ('WorkOrderType', 10, 'WorkOrderType', 'WorkOrderType', NULL, NULL, 'OBJECTID', 'GLOBALID', 'WORK_ORDER_TYPE', 0),
    ('WorkOrderTaskType', 11, 'WorkOrderTaskType', 'WorkOrderTaskType', NULL, NULL, 'OBJECTID', 'GLOBALID', 'WORK_ORDER_TASK_TYPE', 0),
    ('FeatureClassRelationship', 12, 'FeatureClassRelationship', 'FeatureClassRelationship', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('RelationshipToComment', 13, 'RelationshipToComment', 'RelationshipToComment', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkOrderFeatureClassRef', 14, 'WorkOrderFeatureClassRef', 'WorkOrderFeatureClassRef', NULL, NULL, 'OBJECTID', 'GLOBALID', 'FEATURE_CLASS_NAME', 0),
    ('GenericLookupTable', 15, 'GenericLookupTable', 'GenericLookupTable', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkflowRule', 16, 'WorkflowRule', 'WorkflowRule', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkflowRuleQuery', 17, 'WorkflowRuleQuery', 'WorkflowRuleQuery', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkflowRuleResult', 18, 'WorkflowRuleResult', 'WorkflowRuleResult', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('HyperlinkAttachments', 19, 'HyperlinkAttachments', 'HyperlinkAttachments', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('WorkOrderPolygon', 20, 'WorkOrderPolygon', 'WorkOrderPolygon', 'Polygon', 3857, 'OBJECTID', 'GLOBALID', 'DISPLAY_VALUE', 1),
    ('OutboundQueue', 21, 'OutboundQueue', 'OutboundQueue', NULL, NULL, 'OBJECTID', 'GLOBALID', NULL, 0),
    ('GPS_Breadcrumb', 22, 'GPS_Breadcrumb', 'GPS_Breadcrumb', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'EMPLOYEE_NAME', 0);
INSERT INTO gdb_domains (domain_name, field_type) VALUES ('WorkFeatureStatus', 'Int16'), ('WorkOrderStatus', 'Int16');
INSERT INTO gdb_coded_values (domain_name, code, name) VALUES
    ('WorkFeatureStatus', 0, 'Complete'), ('WorkFeatureStatus', 1, 'New'), ('WorkFeatureStatus', 2, 'In Progress'),
    ('WorkOrderStatus', 0, 'Complete'), ('WorkOrderStatus', 1, 'Assigned'), ('WorkOrderStatus', 2, 'In Progress');
INSERT INTO gdb_fields (table_name, field_name, field_type, editable, domain_name) VALUES
    ('WorkOrderActivityCode', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderActivityCode', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrderActivityCode', 'CODE', 'Text', 1, NULL),
    ('WorkOrderActivityCode', 'DESCRIPTION', 'Text', 1, NULL),
    ('WorkOrderPoint', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderPoint', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrderPoint', 'WORK_ORDER_GLOBALID', 'Guid', 1, NULL),
    ('WorkOrderPoint', 'FEATURE_CLASS_NAME', 'Text', 1, NULL), ('WorkOrderPoint', 'CREATION_DATE', 'Date', 1, NULL), ('WorkOrderPoint', 'COMPLETION_DATE', 'Date', 1, NULL),
    ('WorkOrderPoint', 'EMPLOYEE_NAME', 'Text', 1, NULL), ('WorkOrderPoint', 'STATUS', 'Int16', 1, 'WorkFeatureStatus'), ('WorkOrderPoint', 'DISPLAY_VALUE', 'Text', 1, NULL),
    ('WorkOrderPoint', 'SORT_VALUE', 'Text', 1, NULL), ('WorkOrderPoint', 'RESULT_COUNT', 'Int32', 1, NULL), ('WorkOrderPoint', 'COMMENT_COUNT', 'Int32', 1, NULL),
    ('WorkOrderPoint', 'ATTACHMENT_COUNT', 'Int32', 1, NULL), ('WorkOrderPoint', 'CIRCUIT_ID', 'Text', 1, NULL), ('WorkOrderPoint', 'PATROL_TYPE', 'Text', 1, NULL),
    ('WorkOrderPoint', 'WORK_ORDER_TASK_TYPE_GLOBALID', 'Guid', 1, NULL), ('WorkOrderPoint', 'SYMBOL_FIELD', 'Text', 1, NULL), ('WorkOrderPoint', 'SHAPE', 'Geometry', 1, NULL),
    ('WorkOrder', 'OBJECTID', 'OID', 0, NULL), ('WorkOrder', 'AREA_DESCR', 'Text', 1, NULL), ('WorkOrder', 'ASSIGNMENT_LIST', 'Text', 1, NULL),
    ('WorkOrder', 'CREATION_DATE', 'Date', 1, NULL), ('WorkOrder', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrder', 'DISTRICT_NAME', 'Text', 1, NULL),
    ('WorkOrder', 'PCT_COMPLETE', 'Text', 1, NULL), ('WorkOrder', 'WORK_ORDER_TYPE_GLOBALID', 'Guid', 1, NULL), ('WorkOrder', 'WORK_ORDER_JSON_FIELD_VALUES', 'Text', 1, NULL),
    ('WorkOrder', 'SOURCE_WORK_ID', 'Text', 1, NULL), ('WorkOrder', 'STATUS', 'Int16', 1, 'WorkOrderStatus'), ('WorkOrder', 'START_DATE', 'Date', 1, NULL),
    ('WorkOrder', 'FINISH_DATE', 'Date', 1, NULL), ('WorkOrder', 'SCHEDULED_START_DATE', 'Date', 1, NULL), ('WorkOrder', 'SCHEDULED_FINISH_DATE', 'Date', 1, NULL),
    ('WorkOrder', 'IS_ADHOC', 'Text', 1, NULL), ('WorkOrder', 'PARENT_WORK_ORDER_GLOBALID', 'Guid', 1, NULL), ('WorkOrder', 'COMPLETED_BY', 'Text', 1, NULL),
    ('WorkOrder', 'LAST_UPDATED_TIME', 'Date', 1, NULL), ('WorkOrder', 'SHAPE', 'Geometry', 1, NULL),
    ('WorkOrderAsset', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderAsset', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrderAsset', 'WORK_ORDER_POINT_GLOBALID', 'Guid', 1, NULL),
    ('WorkOrderAsset', 'WORK_ORDER_LINE_GLOBALID', 'Guid', 1, NULL), ('WorkOrderAsset', 'WORK_ORDER_POLYGON_GLOBALID', 'Guid', 1, NULL),
    ('WorkOrderAsset', 'ASSET_GLOBALID', 'Guid', 1, NULL), ('WorkOrderAsset', 'FEATURE_CLASS_NAME', 'Text', 1, NULL),
    ('WorkOrderAsset', 'WORK_ORDER_COMMENT_RESULT_JSON', 'Text', 1, NULL), ('WorkOrderAsset', 'WORK_ORDER_VALUE_RESULT_JSON', 'Text', 1, NULL),
    ('WorkOrderAsset', 'JSON_CONFIG', 'Text', 1, NULL), ('WorkOrderAsset', 'MISC_RESULTS_JSON', 'Text', 1, NULL), ('WorkOrderAsset', 'ASSET_KEY', 'Text', 1, NULL),
    ('UserAssignment', 'OBJECTID', 'OID', 0, NULL), ('UserAssignment', 'PORTAL_USERNAME', 'Text', 1, NULL), ('UserAssignment', 'WORK_ORDER_GLOBALID', 'Guid', 1, NULL),
    ('UserAssignment', 'GLOBALID', 'GlobalID', 0, NULL),
    ('WorkflowCategoryLookup', 'OBJECTID', 'OID', 0, NULL), ('WorkflowCategoryLookup', 'GLOBALID', 'GlobalID', 0, NULL),
    ('WorkflowCategoryLookup', 'WORK_ORDER_TASK_TYPE_GLOBALID', 'Guid', 1, NULL), ('WorkflowCategoryLookup', 'CATEGORY_NAME', 'Text', 1, NULL),
    ('WorkflowCategoryLookup', 'IS_MULTISELECT', 'Text', 1, NULL), ('WorkflowCategoryLookup', 'CATEGORY_SEQUENCE', 'Int32', 1, NULL),
    ('WorkflowCategoryLookup', 'IS_REQUIRED', 'Text', 1, NULL), ('WorkflowCategoryLookup', 'REQUIRES_GIS', 'Text', 1, NULL),
    ('WorkflowCategoryLookup', 'REQUIRES_FOLLOWUP', 'Text', 1, NULL), ('WorkflowCategoryLookup', 'JSON_CONFIG', 'Text', 1, NULL),
    ('WorkOrderCommentLookup', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderCommentLookup', 'GLOBALID', 'GlobalID', 0, NULL),
    ('WorkOrderCommentLookup', 'WORK_ORDER_TASK_TYPE_GLOBALID', 'Guid', 1, NULL), ('WorkOrderCommentLookup', 'COMMENT_DATA_TYPE', 'Text', 1, NULL),
    ('WorkOrderCommentLookup', 'LABEL', 'Text', 1, NULL), ('WorkOrderCommentLookup', 'IS_REQUIRED', 'Text', 1, NULL),
    ('WorkOrderCommentLookup', 'FEATURE_CLASS_NAME', 'Text', 1, NULL), ('WorkOrderCommentLookup', 'FEATURE_CLASS_FIELD_NAME', 'Text', 1, NULL),
    ('WorkOrderCommentLookup', 'COMMENT_SEQUENCE', 'Int32', 1, NULL),
    ('WorkflowValueLookup', 'OBJECTID', 'OID', 0, NULL), ('WorkflowValueLookup', 'GLOBALID', 'GlobalID', 0, NULL),
    ('WorkflowValueLookup', 'WORKFLOW_CAT_LOOKUP_GLOBALID', 'Guid', 1, NULL), ('WorkflowValueLookup', 'WORK_COMMENT_LOOKUP_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowValueLookup', 'VALUE_SEQUENCE', 'Int32', 1, NULL), ('WorkflowValueLookup', 'VALUE', 'Text', 1, NULL), ('WorkflowValueLookup', 'COMMENT_TEMPLATE', 'Text', 1, NULL),
    ('WorkflowValueLookup', 'PHOTO_REQUIRED', 'Text', 1, NULL), ('WorkflowValueLookup', 'FIX_ON_SITE', 'Text', 1, NULL), ('WorkflowValueLookup', 'ACTIVITY_CODES', 'Text', 1, NULL),
    ('WorkflowValueLookup', 'ALLOW_MULTIPLES', 'Text', 1, NULL),
    ('WorkOrderType', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderType', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrderType', 'WORK_ORDER_TYPE', 'Text', 1, NULL),
    ('WorkOrderType', 'DESCRIPTION', 'Text', 1, NULL), ('WorkOrderType', 'AREA_FEATURE_CLASS_NAME', 'Text', 1, NULL), ('WorkOrderType', 'AREA_DEFINITION_QUERY', 'Text', 1, NULL),
    ('WorkOrderType', 'DISPLAY_FIELD', 'Text', 1, NULL), ('WorkOrderType', 'CREATION_TYPE', 'Text', 1, NULL), ('WorkOrderType', 'CAN_CREATE_AD_HOC_WORK_ORDER', 'Text', 1, NULL),
    ('WorkOrderType', 'CAN_COMPLETE', 'Text', 1, NULL), ('WorkOrderType', 'AUTO_SAVE_START_DATE', 'Text', 1, NULL), ('WorkOrderType', 'AUTO_SAVE_END_DATE', 'Text', 1, NULL),
    ('WorkOrderType', 'DISABLE_WORK_PRIOR_TO_START_DT', 'Text', 1, NULL), ('WorkOrderType', 'WORK_ORDER_FIELD_JSON', 'Text', 1, NULL),
    ('WorkOrderType', 'CAN_CREATE_CHILD_WORK_ORDERS', 'Text', 1, NULL), ('WorkOrderType', 'JSON_CONFIG', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderTaskType', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkOrderTaskType', 'WORK_ORDER_TYPE_GLOBALID', 'Guid', 1, NULL),
    ('WorkOrderTaskType', 'WORK_ORDER_TASK_TYPE', 'Text', 1, NULL), ('WorkOrderTaskType', 'DESCRIPTION', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'NEW_FEATURE_GEOMETRY_TYPE', 'Text', 1, NULL), ('WorkOrderTaskType', 'NEW_FEATURE_DISPLAY_VALUE', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'PRE_CREATE_FEATURES', 'Text', 1, NULL), ('WorkOrderTaskType', 'DO_SEGMENT', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'SEGMENT_DISTANCE_METERS', 'Float64', 1, NULL), ('WorkOrderTaskType', 'DO_BREADCRUMB', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'GPS_BREADCRUMB_BY_DEFAULT', 'Text', 1, NULL), ('WorkOrderTaskType', 'BREADCRUMB_TIME_INTERVAL_SECS', 'Int32', 1, NULL),
    ('WorkOrderTaskType', 'BREADCRUMB_DIST_INTERVAL_MTRS', 'Float64', 1, NULL), ('WorkOrderTaskType', 'CENTER_MAP_ON_LAST_BREADCRUMB', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'PROMPT_FOR_EQUIPMENT_ID', 'Text', 1, NULL), ('WorkOrderTaskType', 'EDIT_MULTIPLE_FEATURES', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'COMPLETE_MULTIPLE_FEATURES', 'Text', 1, NULL), ('WorkOrderTaskType', 'USE_EXTERNAL_ATTACHMENT_APP', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'AUTO_REVERSE_GEOCODE', 'Text', 1, NULL), ('WorkOrderTaskType', 'CAN_ADD_WORK_FEATURES', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'CAN_MOVE_WORK_FEATURES', 'Text', 1, NULL), ('WorkOrderTaskType', 'CAN_DELETE_WORK_FEATURES', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'CAN_EDIT_COMPLETED_WORK', 'Text', 1, NULL), ('WorkOrderTaskType', 'ATTRIBUTE_PANEL_OPEN', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'ONE_CLICK_COMPLETE', 'Text', 1, NULL), ('WorkOrderTaskType', 'USE_QUERY_QUERY_STRING', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'ID_QUERY_FIELD', 'Text', 1, NULL), ('WorkOrderTaskType', 'SORT_FIELD', 'Text', 1, NULL), ('WorkOrderTaskType', 'CAN_ADD_WORK_ASSETS', 'Text', 1, NULL),
    ('WorkOrderTaskType', 'AUTO_COMPLETE_PATROL_SEGMENTS', 'Text', 1, NULL), ('WorkOrderTaskType', 'JSON_CONFIG', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'OBJECTID', 'OID', 0, NULL), ('FeatureClassRelationship', 'GLOBALID', 'GlobalID', 0, NULL),
    ('FeatureClassRelationship', 'WORK_ORDER_FCLASS_REF_GLOBALID', 'Guid', 1, NULL), ('FeatureClassRelationship', 'CARDINALITY', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'ORIGIN_CLASS', 'Text', 1, NULL), ('FeatureClassRelationship', 'ORIGIN_PRIMARY_KEY', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'ORIGIN_FOREIGN_KEY', 'Text', 1, NULL), ('FeatureClassRelationship', 'DESTINATION_CLASS', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'NAME', 'Text', 1, NULL), ('FeatureClassRelationship', 'DESTINATION_PRIMARY_KEY', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'DESTINATION_FOREIGN_KEY', 'Text', 1, NULL), ('FeatureClassRelationship', 'FORWARD_PATH_LABEL', 'Text', 1, NULL),
    ('FeatureClassRelationship', 'BACKWARD_PATH_LABEL', 'Text', 1, NULL), ('FeatureClassRelationship', 'IS_SELECTABLE', 'Text', 1, NULL),
    ('RelationshipToComment', 'OBJECTID', 'OID', 0, NULL), ('RelationshipToComment', 'GLOBALID', 'GlobalID', 0, NULL),
    ('RelationshipToComment', 'FCLASS_RELATIONSHIP_GLOBALID', 'Guid', 1, NULL), ('RelationshipToComment', 'WORK_ORDER_CMT_LOOKUP_GLOBALID', 'Guid', 1, NULL),
    ('RelationshipToComment', 'SELECTED_DESTINATION_CLASS_FLD', 'Text', 1, NULL),
    ('WorkOrderFeatureClassRef', 'OBJECTID', 'OID', 0, NULL), ('WorkOrderFeatureClassRef', 'GLOBALID', 'GlobalID', 0, NULL),
    ('WorkOrderFeatureClassRef', 'WORK_ORDER_TASK_TYPE_GLOBALID', 'Guid', 1, NULL), ('WorkOrderFeatureClassRef', 'FEATURE_CLASS_NAME', 'Text', 1, NULL),
    ('WorkOrderFeatureClassRef', 'FEATURE_CLASS_ALIAS_NAME', 'Text', 1, NULL), ('WorkOrderFeatureClassRef', 'FEATURE_CLASS_DEF_EXPR', 'Text', 1, NULL),
    ('WorkOrderFeatureClassRef', 'FEATURE_CLASS_DISPLAY_FIELD', 'Text', 1, NULL), ('WorkOrderFeatureClassRef', 'FEATURE_CLASS_SORT_FIELD', 'Text', 1, NULL),
    ('WorkOrderFeatureClassRef', 'KEY_FIELD_NAME', 'Text', 1, NULL), ('WorkOrderFeatureClassRef', 'KEY_FIELD_TYPE', 'Text', 1, NULL),
    ('GenericLookupTable', 'OBJECTID', 'OID', 0, NULL), ('GenericLookupTable', 'GLOBALID', 'GlobalID', 0, NULL), ('GenericLookupTable', 'TYPE', 'Text', 1, NULL),
    ('GenericLookupTable', 'CODE', 'Text', 1, NULL), ('GenericLookupTable', 'DESCRIPTION', 'Text', 1, NULL), ('GenericLookupTable', 'UNIT_COST', 'Float64', 1, NULL),
    ('GenericLookupTable', 'RATE_TYPE', 'Text', 1, NULL), ('GenericLookupTable', 'MANUFACTURER', 'Text', 1, NULL), ('GenericLookupTable', 'MODEL', 'Text', 1, NULL),
    ('WorkflowRule', 'OBJECTID', 'OID', 0, NULL), ('WorkflowRule', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkflowRule', 'WORK_ORDER_TASK_TYPE_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowRule', 'DESCRIPTION', 'Text', 1, NULL), ('WorkflowRule', 'AUTHOR', 'Text', 1, NULL), ('WorkflowRule', 'CREATION_DATE', 'Date', 1, NULL),
    ('WorkflowRuleQuery', 'OBJECTID', 'OID', 0, NULL), ('WorkflowRuleQuery', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkflowRuleQuery', 'WORKFLOW_RULE_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowRuleQuery', 'CATEGORY_GLOBALID', 'Guid', 1, NULL), ('WorkflowRuleQuery', 'OPERATOR', 'Text', 1, NULL), ('WorkflowRuleQuery', 'VALUE_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowRuleQuery', 'GROUP_ID', 'Int32', 1, NULL), ('WorkflowRuleQuery', 'JOIN_CONDITION', 'Text', 1, NULL), ('WorkflowRuleQuery', 'SEQUENCE', 'Int32', 1, NULL),
    ('WorkflowRuleResult', 'OBJECTID', 'OID', 0, NULL), ('WorkflowRuleResult', 'GLOBALID', 'GlobalID', 0, NULL), ('WorkflowRuleResult', 'WORKFLOW_RULE_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowRuleResult', 'RESULT_TYPE', 'Text', 1, NULL), ('WorkflowRuleResult', 'VALUE_GLOBALID', 'Guid', 1, NULL), ('WorkflowRuleResult', 'COMMENT_GLOBALID', 'Guid', 1, NULL),
    ('WorkflowRuleResult', 'CATEGORY_GLOBALID', 'Guid', 1, NULL),
    ('HyperlinkAttachments', 'OBJECTID', 'OID', 0, NULL), ('HyperlinkAttachments', 'GLOBALID', 'GlobalID', 0, NULL),
    ('HyperlinkAttachments', 'WORK_ORDER_ASSET_GLOBALID', 'Guid', 1, NULL), ('HyperlinkAttachments', 'DOCUMENT_PATH', 'Text', 1, NULL),
    ('OutboundQueue', 'OBJECTID', 'OID', 0, NULL), ('OutboundQueue', 'GLOBALID', 'GlobalID', 0, NULL), ('OutboundQueue', 'EPOCH_WORK_GLOBALID', 'Guid', 1, NULL),
    ('OutboundQueue', 'CHANGE_TYPE', 'Text', 1, NULL), ('OutboundQueue', 'CHANGE_RECORD_GLOBALID', 'Guid', 1, NULL), ('OutboundQueue', 'CREATION_DATE', 'Date', 1, NULL),
    ('OutboundQueue', 'STATUS', 'Text', 1, NULL),
    ('GPS_Breadcrumb', 'OBJECTID', 'OID', 0, NULL), ('GPS_Breadcrumb', 'GLOBALID', 'GlobalID', 0, NULL), ('GPS_Breadcrumb', 'EMPLOYEE_NAME', 'Text', 1, NULL),
    ('GPS_Breadcrumb', 'WORK_DATE', 'Date', 1, NULL), ('GPS_Breadcrumb', 'WORKORDER_GLOBALID', 'Guid', 1, NULL), ('GPS_Breadcrumb', 'HORIZONTAL_ACCURACY', 'Float64', 1, NULL),
    ('GPS_Breadcrumb', 'LATITUDE', 'Float64', 1, NULL), ('GPS_Breadcrumb', 'LONGITUDE', 'Float64', 1, NULL), ('GPS_Breadcrumb', 'SHAPE', 'Geometry', 1, NULL);
-- The work lines and polygons have the work points' fields.
INSERT INTO gdb_fields (table_name, field_name, field_type, editable, domain_name)
    SELECT t.name, f.field_name, f.field_type, f.editable, f.domain_name FROM (SELECT 'WorkOrderLine' AS name UNION ALL SELECT 'WorkOrderPolygon') t, gdb_fields f
    WHERE f.table_name = 'WorkOrderPoint' ORDER BY t.name, f.rowid;
INSERT INTO gdb_relationships (relationship_id, name, cardinality, origin_table, origin_key, destination_table, destination_key) VALUES
    (1, 'WorkOrder_WorkOrderPoint', 'OneToMany', 'WorkOrder', 'GLOBALID', 'WorkOrderPoint', 'WORK_ORDER_GLOBALID'),
    (2, 'WorkOrder_WorkOrderLine', 'OneToMany', 'WorkOrder', 'GLOBALID', 'WorkOrderLine', 'WORK_ORDER_GLOBALID'),
    (3, 'WorkOrder_WorkOrderPolygon', 'OneToMany', 'WorkOrder', 'GLOBALID', 'WorkOrderPolygon', 'WORK_ORDER_GLOBALID'),
    (4, 'WorkOrderPoint_WorkOrderAsset', 'OneToMany', 'WorkOrderPoint', 'GLOBALID', 'WorkOrderAsset', 'WORK_ORDER_POINT_GLOBALID'),
    (5, 'WorkOrderLine_WorkOrderAsset', 'OneToMany', 'WorkOrderLine', 'GLOBALID', 'WorkOrderAsset', 'WORK_ORDER_LINE_GLOBALID'),
    (6, 'WorkOrderPolygon_WorkOrderAsset', 'OneToMany', 'WorkOrderPolygon', 'GLOBALID', 'WorkOrderAsset', 'WORK_ORDER_POLYGON_GLOBALID');
INSERT INTO WorkOrderType (GLOBALID, WORK_ORDER_TYPE, DESCRIPTION, DISPLAY_FIELD, CAN_COMPLETE, CAN_CREATE_AD_HOC_WORK_ORDER, CAN_CREATE_CHILD_WORK_ORDERS, WORK_ORDER_FIELD_JSON, JSON_CONFIG) VALUES
    ('{F0000000-0000-0000-0000-000000000001}', 'Pole Inspection', 'Inspect and survey poles and their spans', 'Active/Complete Imperial', 'true', 'true', 'true',
        '[{"objectId":1,"fieldNameCol":"CREW_NOTES","fieldTypeCol":"String","fieldLengthCol":"200","isEditableCol":true,"enumeratedTypeCol":""},
          {"objectId":2,"fieldNameCol":"PRIORITY","fieldTypeCol":"String","fieldLengthCol":"20","isEditableCol":true,"enumeratedTypeCol":"Priority"}]',
        '{"DisplayField":{"displayField1":"Active/Complete Imperial","displayField2":"Start Date/End Date","displayField3":"WorkOrderType"},"Units":"Imperial"}'),
    ('{F0000000-0000-0000-0000-000000000002}', 'Line Patrol', 'Patrol a feeder, leaving a GPS breadcrumb trail', 'Active/Complete Imperial', 'true', 'false', 'false',
        '[{"objectId":1,"fieldNameCol":"CREW_NOTES","fieldTypeCol":"String","fieldLengthCol":"200","isEditableCol":true,"enumeratedTypeCol":""}]',
        '{"DisplayField":{"displayField1":"Active/Complete Imperial","displayField2":"Start Date/End Date","displayField3":"WorkOrderType"},"Units":"Imperial"}');
-- Inspect and Hazard points are added, moved and deleted by the crew (an inspection on a pole of the
-- map, a hazard anywhere in the order); the survey takes further assets; the patrol's lines are
-- segments of 40 metres, completed by walking or driving them.
INSERT INTO WorkOrderTaskType (GLOBALID, WORK_ORDER_TYPE_GLOBALID, WORK_ORDER_TASK_TYPE, DESCRIPTION, NEW_FEATURE_GEOMETRY_TYPE, ONE_CLICK_COMPLETE, CAN_EDIT_COMPLETED_WORK,
    CAN_ADD_WORK_FEATURES, CAN_MOVE_WORK_FEATURES, CAN_DELETE_WORK_FEATURES, CAN_ADD_WORK_ASSETS, DO_SEGMENT, SEGMENT_DISTANCE_METERS, AUTO_COMPLETE_PATROL_SEGMENTS,
    DO_BREADCRUMB, GPS_BREADCRUMB_BY_DEFAULT, BREADCRUMB_TIME_INTERVAL_SECS, BREADCRUMB_DIST_INTERVAL_MTRS, CENTER_MAP_ON_LAST_BREADCRUMB, JSON_CONFIG) VALUES
    ('{F1000000-0000-0000-0000-000000000001}', '{F0000000-0000-0000-0000-000000000001}', 'Inspect', 'Inspect a pole', 'Point', 'true', 'true',
        'true', 'true', 'true', 'false', 'false', 0, 'false', 'false', 'false', 0, 0, 'false', '{}'),
    ('{F1000000-0000-0000-0000-000000000002}', '{F0000000-0000-0000-0000-000000000001}', 'Survey', 'Survey a pole''s condition', 'Point', 'false', 'false',
        'false', 'false', 'false', 'true', 'false', 0, 'false', 'false', 'false', 0, 0, 'false', '{}'),
    ('{F1000000-0000-0000-0000-000000000003}', '{F0000000-0000-0000-0000-000000000002}', 'Patrol', 'Patrol a span', 'Line', 'true', 'false',
        'false', 'false', 'false', 'false', 'true', 40, 'true', 'true', 'false', 0, 10, 'true', '{}'),
    ('{F1000000-0000-0000-0000-000000000004}', '{F0000000-0000-0000-0000-000000000001}', 'Hazard', 'Mark a hazard to the line', 'Point', 'true', 'true',
        'true', 'true', 'true', 'false', 'false', 0, 'false', 'false', 'false', 0, 0, 'false', '{}');
-- The survey asks the pole's condition (Rotten offers two activities and fills the rot location's
-- comment template) and takes a comment of each type; a rule requires the rot location when the
-- pole is rotten.
INSERT INTO WorkflowCategoryLookup (GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, CATEGORY_NAME, CATEGORY_SEQUENCE, IS_REQUIRED, IS_MULTISELECT) VALUES
    ('{F2000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000002}', 'Condition', 1, 'true', 'false');
INSERT INTO WorkflowValueLookup (GLOBALID, WORKFLOW_CAT_LOOKUP_GLOBALID, VALUE, VALUE_SEQUENCE, ACTIVITY_CODES, WORK_COMMENT_LOOKUP_GLOBALID, COMMENT_TEMPLATE) VALUES
    ('{F3000000-0000-0000-0000-000000000001}', '{F2000000-0000-0000-0000-000000000001}', 'Good', 1, NULL, NULL, NULL),
    ('{F3000000-0000-0000-0000-000000000002}', '{F2000000-0000-0000-0000-000000000001}', 'Rotten', 2, 'REPLACE,REINFORCE', '{F2100000-0000-0000-0000-000000000003}', 'Rot at the ground line');
INSERT INTO WorkOrderActivityCode (GLOBALID, CODE, DESCRIPTION) VALUES
    ('{FB000000-0000-0000-0000-000000000001}', 'REPLACE', 'Replace the pole'),
    ('{FB000000-0000-0000-0000-000000000002}', 'REINFORCE', 'Reinforce the pole with a truss');
INSERT INTO WorkOrderCommentLookup (GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, COMMENT_DATA_TYPE, LABEL, IS_REQUIRED, COMMENT_SEQUENCE) VALUES
    ('{F2100000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000002}', 'SIGNATURE', 'Crew Signature', 'false', 1),
    ('{F2100000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000002}', 'COMMENTSTRING', 'Remarks', 'false', 2),
    ('{F2100000-0000-0000-0000-000000000003}', '{F1000000-0000-0000-0000-000000000002}', 'STRING', 'Rot Location', 'false', 3),
    ('{F2100000-0000-0000-0000-000000000004}', '{F1000000-0000-0000-0000-000000000002}', 'INTEGER', 'Crossarms', 'false', 4),
    ('{F2100000-0000-0000-0000-000000000005}', '{F1000000-0000-0000-0000-000000000002}', 'DOUBLE', 'Lean Degrees', 'false', 5),
    ('{F2100000-0000-0000-0000-000000000006}', '{F1000000-0000-0000-0000-000000000002}', 'DATE', 'Last Treated', 'false', 6),
    ('{F2100000-0000-0000-0000-000000000007}', '{F1000000-0000-0000-0000-000000000002}', 'ADDRESS', 'Nearest Address', 'false', 7);
INSERT INTO WorkflowRule (GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, DESCRIPTION, AUTHOR, CREATION_DATE) VALUES
    ('{FC000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000002}', 'A rotten pole needs its rot location', 'gisadmin', '2026-11-02 08:00:00.000');
INSERT INTO WorkflowRuleQuery (GLOBALID, WORKFLOW_RULE_GLOBALID, CATEGORY_GLOBALID, OPERATOR, VALUE_GLOBALID, GROUP_ID, JOIN_CONDITION, SEQUENCE) VALUES
    ('{FD000000-0000-0000-0000-000000000001}', '{FC000000-0000-0000-0000-000000000001}', '{F2000000-0000-0000-0000-000000000001}', '=', '{F3000000-0000-0000-0000-000000000002}', 1, NULL, 1);
INSERT INTO WorkflowRuleResult (GLOBALID, WORKFLOW_RULE_GLOBALID, RESULT_TYPE, COMMENT_GLOBALID) VALUES
    ('{FE000000-0000-0000-0000-000000000001}', '{FC000000-0000-0000-0000-000000000001}', 'REQUIRED', '{F2100000-0000-0000-0000-000000000003}');
-- The priorities the work order form's Priority field offers.
INSERT INTO GenericLookupTable (GLOBALID, TYPE, CODE, DESCRIPTION) VALUES
    ('{FF000000-0000-0000-0000-000000000001}', 'Priority', 'HIGH', 'High'),
    ('{FF000000-0000-0000-0000-000000000002}', 'Priority', 'NORMAL', 'Normal'),
    ('{FF000000-0000-0000-0000-000000000003}', 'Priority', 'LOW', 'Low');
-- The poles of the map's Test Assets layer (by global id) are the inspections' and surveys' assets;
-- a surveyed pole's related items are the joint-use attachments on it (the relationship's origin is
-- named as the map names the poles' layer, by its operational layer, which the form compares it with).
INSERT INTO WorkOrderFeatureClassRef (GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, FEATURE_CLASS_NAME, FEATURE_CLASS_ALIAS_NAME, FEATURE_CLASS_DISPLAY_FIELD) VALUES
    ('{F4000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000001}', 'Poles', 'Utility Pole', 'POLE_ID'),
    ('{F4000000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000002}', 'Poles', 'Utility Pole', 'POLE_ID'),
    ('{F4000000-0000-0000-0000-000000000003}', '{F1000000-0000-0000-0000-000000000003}', 'Conductor', 'Primary Conductor', NULL);
INSERT INTO FeatureClassRelationship (GLOBALID, WORK_ORDER_FCLASS_REF_GLOBALID, NAME, CARDINALITY, ORIGIN_CLASS, ORIGIN_PRIMARY_KEY, ORIGIN_FOREIGN_KEY, DESTINATION_CLASS,
    FORWARD_PATH_LABEL, BACKWARD_PATH_LABEL, IS_SELECTABLE) VALUES
    ('{F4100000-0000-0000-0000-000000000001}', '{F4000000-0000-0000-0000-000000000002}', 'Poles_JointUse', '1:M', 'Test Assets', 'POLE_ID', 'POLE_ID', 'JointUse',
        'Joint Use', 'Pole', 'false');
INSERT INTO RelationshipToComment (GLOBALID, FCLASS_RELATIONSHIP_GLOBALID, WORK_ORDER_CMT_LOOKUP_GLOBALID, SELECTED_DESTINATION_CLASS_FLD) VALUES
    ('{F4200000-0000-0000-0000-000000000001}', '{F4100000-0000-0000-0000-000000000001}', '{F2100000-0000-0000-0000-000000000002}', 'OWNER');
INSERT INTO WorkOrder (GLOBALID, WORK_ORDER_TYPE_GLOBALID, SOURCE_WORK_ID, AREA_DESCR, DISTRICT_NAME, ASSIGNMENT_LIST, STATUS, IS_ADHOC, CREATION_DATE,
    SCHEDULED_START_DATE, SCHEDULED_FINISH_DATE, LAST_UPDATED_TIME, WORK_ORDER_JSON_FIELD_VALUES, SHAPE) VALUES
    ('{F5000000-0000-0000-0000-000000000001}', '{F0000000-0000-0000-0000-000000000001}', 'WO-100', 'Feeder A100 poles', 'Beaumont', '["crew1"]', 1, 'false',
        '2026-11-02 08:00:00.000', '2026-11-02 08:00:00.000', '2026-12-31 17:00:00.000', '2026-11-02 08:00:00.000', '{"CREW_NOTES":""}',
        wkt('POLYGON ((-10480010 3519970, -10479950 3519970, -10479950 3520010, -10480010 3520010, -10480010 3519970))')),
    ('{F5000000-0000-0000-0000-000000000002}', '{F0000000-0000-0000-0000-000000000001}', 'WO-200', 'Feeder B200 poles', 'Beaumont', '["crew2"]', 1, 'false',
        '2026-11-02 08:00:00.000', '2026-11-02 08:00:00.000', '2026-12-31 17:00:00.000', '2026-11-02 08:00:00.000', '{"CREW_NOTES":""}',
        wkt('POLYGON ((-10480010 3520030, -10479950 3520030, -10479950 3520050, -10480010 3520050, -10480010 3520030))')),
    ('{F5000000-0000-0000-0000-000000000003}', '{F0000000-0000-0000-0000-000000000002}', 'WO-300', 'Feeder A101 patrol', 'Beaumont', '["BrameNexCloud_Test_TestUtility-Electric"]', 1, 'false',
        '2026-11-02 08:00:00.000', '2026-11-02 08:00:00.000', '2026-12-31 17:00:00.000', '2026-11-02 08:00:00.000', '{"CREW_NOTES":""}',
        wkt('POLYGON ((-10480010 3520070, -10479950 3520070, -10479950 3520090, -10480010 3520090, -10480010 3520070))'));
INSERT INTO UserAssignment (GLOBALID, PORTAL_USERNAME, WORK_ORDER_GLOBALID) VALUES
    ('{F6000000-0000-0000-0000-000000000001}', 'crew1', '{F5000000-0000-0000-0000-000000000001}'),
    ('{F6000000-0000-0000-0000-000000000002}', 'crew2', '{F5000000-0000-0000-0000-000000000002}'),
    ('{F6000000-0000-0000-0000-000000000003}', 'BrameNexCloud_Test_TestUtility-Electric', '{F5000000-0000-0000-0000-000000000003}');
INSERT INTO WorkOrderPoint (GLOBALID, WORK_ORDER_GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, FEATURE_CLASS_NAME, DISPLAY_VALUE, SORT_VALUE, STATUS, SYMBOL_FIELD, CREATION_DATE, SHAPE) VALUES
    ('{F7000000-0000-0000-0000-000000000001}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000001}', 'Poles', 'P-1001', 'P-1001', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10480000 3520000)')),
    ('{F7000000-0000-0000-0000-000000000002}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000001}', 'Poles', 'P-1002', 'P-1002', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10479980 3520000)')),
    ('{F7000000-0000-0000-0000-000000000003}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000002}', 'Poles', 'P-1003', 'P-1003', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10479960 3520000)')),
    ('{F7000000-0000-0000-0000-000000000004}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000002}', 'Poles', 'P-1004', 'P-1004', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10479980 3519980)')),
    ('{F7000000-0000-0000-0000-000000000005}', '{F5000000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000001}', 'Poles', 'P-2001', 'P-2001', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10480000 3520040)')),
    ('{F7000000-0000-0000-0000-000000000006}', '{F5000000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000002}', 'Poles', 'P-2002', 'P-2002', 1, 'Pole|1',
        '2026-11-02 08:00:00.000', wkt('POINT (-10479960 3520040)'));
INSERT INTO WorkOrderLine (GLOBALID, WORK_ORDER_GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, FEATURE_CLASS_NAME, DISPLAY_VALUE, SORT_VALUE, STATUS, SYMBOL_FIELD, CREATION_DATE, SHAPE) VALUES
    ('{F8000000-0000-0000-0000-000000000001}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000001}', 'Conductor', 'L-1', 'L-1', 1, 'Conductor|1',
        '2026-11-02 08:00:00.000', wkt('LINESTRING (-10480000 3520000, -10479980 3520000)')),
    ('{F8000000-0000-0000-0000-000000000002}', '{F5000000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000001}', 'Conductor', 'L-4', 'L-4', 1, 'Conductor|1',
        '2026-11-02 08:00:00.000', wkt('LINESTRING (-10480000 3520040, -10479960 3520040)')),
    ('{F8000000-0000-0000-0000-000000000003}', '{F5000000-0000-0000-0000-000000000003}', '{F1000000-0000-0000-0000-000000000003}', 'Conductor', 'L-5', 'L-5', 1, 'Conductor|1',
        '2026-11-02 08:00:00.000', wkt('LINESTRING (-10480000 3520080, -10479960 3520080)'));
INSERT INTO WorkOrderPolygon (GLOBALID, WORK_ORDER_GLOBALID, WORK_ORDER_TASK_TYPE_GLOBALID, FEATURE_CLASS_NAME, DISPLAY_VALUE, SORT_VALUE, STATUS, SYMBOL_FIELD, CREATION_DATE, SHAPE) VALUES
    ('{F9000000-0000-0000-0000-000000000001}', '{F5000000-0000-0000-0000-000000000001}', '{F1000000-0000-0000-0000-000000000001}', 'Easement', 'Lot 9', 'Lot 9', 2, 'Easement|2',
        '2026-11-02 08:00:00.000', wkt('POLYGON ((-10479995 3519975, -10479965 3519975, -10479965 3519995, -10479995 3519995, -10479995 3519975))')),
    ('{F9000000-0000-0000-0000-000000000002}', '{F5000000-0000-0000-0000-000000000002}', '{F1000000-0000-0000-0000-000000000001}', 'Easement', 'Lot 12', 'Lot 12', 1, 'Easement|1',
        '2026-11-02 08:00:00.000', wkt('POLYGON ((-10479995 3520032, -10479965 3520032, -10479965 3520048, -10479995 3520048, -10479995 3520032))'));
INSERT INTO WorkOrderAsset (GLOBALID, WORK_ORDER_POINT_GLOBALID, ASSET_GLOBALID, FEATURE_CLASS_NAME) VALUES
    ('{FA000000-0000-0000-0000-000000000001}', '{F7000000-0000-0000-0000-000000000003}', '{D0000000-0000-0000-0000-000000000003}', 'Poles'),
    ('{FA000000-0000-0000-0000-000000000002}', '{F7000000-0000-0000-0000-000000000004}', '{D0000000-0000-0000-0000-000000000004}', 'Poles'),
    ('{FA000000-0000-0000-0000-000000000003}', '{F7000000-0000-0000-0000-000000000006}', '{D0000000-0000-0000-0000-000000000006}', 'Poles');
-- P-1004's inspection history, a document of the Area 1 package.
INSERT INTO HyperlinkAttachments (GLOBALID, WORK_ORDER_ASSET_GLOBALID, DOCUMENT_PATH) VALUES
    ('{F9100000-0000-0000-0000-000000000001}', '{FA000000-0000-0000-0000-000000000002}', 'Data\P-1004_history.txt');
