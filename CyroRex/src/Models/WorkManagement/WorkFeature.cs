/*
 * Holds one work record read from a geodatabase feature, together with flags that raise change
 * notices, and checks whether all required data for its task type has been entered.
 * HasAllRequiredData drives the check. It reaches the source geodatabase through the linked
 * feature's table and reads the required category and comment GlobalIDs for the task type from two
 * lookup tables. It then fetches the workorderasset rows linked to this work order and crosses off
 * every required GlobalID found in those rows' JSON result fields. The check passes only when both
 * required sets end empty, and any exception turns the answer into false.
 */
using System;
using Esri.ArcGISRuntime.Data;
using Xamarin.Forms;
using CyroRex.Interfaces;

namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// Setters that call OnPropertyChanged notify only when the value actually changes. The plain
    /// auto-properties, along with WorkStarted and WorkEnded, raise no notice when set.
    /// </summary>
    public class WorkFeature : NotifyBase
    {
        #region Backing Fields
        private bool _WorkStarted = false;
        private bool _WorkEnded = false;
        private bool _isDeleteWorkFeatureEnabled = false;
        private short _status;
        private bool _completeWorkFeatureEnabled = false;
        private bool _allOkEnabled = false;
        private bool _notWorkedEnabled = false;
        private bool _editWorkFeatureEnabled = false;
        private string _statusDescription;
        private bool _notWorkedVisible = false;

        #endregion
        #region Propertiess
        public string LayerName { get; set; }
        public long ObjectId { get; set; }
        public Guid GlobalId { get; set; }
        public string DisplayValue { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime CompletionDate { get; set; }
        public string EmployeeName { get; set; }
        public Feature GeodatabaseFeature { get; set; }
        public string CircuitId { get; set; }
        public Guid WorkOrderTypeGlobalID { get; set; }
        public Guid WorkOrderTaskTypeGlobalID { get; set; }
        public Guid ParentWorkFeatureGlobalID { get; set; }
        public string SymbolField { get; set; }
        public string SortValue { get; set;}
        public string FeatureClassName { get; set; }
        public string FeatureClassAliasName { get; set; }
        public bool WorkStarted
        {
            get { return _WorkStarted; }
            set { _WorkStarted = value; }
        }

        public bool WorkEnded
        {
            get { return _WorkEnded; }
            set { _WorkEnded = value; }
        }

        public bool IsDeleteWorkFeatureEnabled
        {
            get
            {
                return _isDeleteWorkFeatureEnabled;
            }
            set
            {
                if (_isDeleteWorkFeatureEnabled != value)
                {
                    _isDeleteWorkFeatureEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public short Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CompleteWorkFeatureEnabled
        {
            get
            {
                return _completeWorkFeatureEnabled;
            }
            set
            {
                if (_completeWorkFeatureEnabled != value)
                {
                    _completeWorkFeatureEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool AllOkEnabled
        {
            get
            {
                return _allOkEnabled;
            }
            set
            {
                if (_allOkEnabled != value)
                {
                    _allOkEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool NotWorkedEnabled
        {
            get
            {
                return _notWorkedEnabled;
            }
            set
            {
                if (_notWorkedEnabled != value)
                {
                    _notWorkedEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool EditWorkFeatureEnabled
        {
            get
            {
                return _editWorkFeatureEnabled;
            }
            set
            {
                if (_editWorkFeatureEnabled != value)
                {
                    _editWorkFeatureEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public string StatusDescription
        {
            get
            {
                return _statusDescription;
            }
            set
            {
                if (_statusDescription != value)
                {
                    _statusDescription = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// _allOkVisible starts true while every other bool flag field starts false, so only this
        /// visibility flag is on by default.
        /// </summary>
        private bool _allOkVisible = true;

        public WorkFeature() : base("")
        {
        }

        public bool AllOkVisible
        {
            get { return _allOkVisible; }
            set
            {
                if (_allOkVisible != value)
                {
                    _allOkVisible = value;
                    OnPropertyChanged();
                }
            }
        }



        public bool NotWorkedVisible
        {
            get { return _notWorkedVisible; }
            set
            {
                if (_notWorkedVisible != value)
                {
                    _notWorkedVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// IsEnabled has no setter and always returns true, so it never changes and never raises a
        /// notice.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only code in the same assembly can assign Parent.
        /// </summary>
        public ViewModels.WorkManagementToolViewModel Parent { get; internal set; }

        #endregion
        
        /// <summary>
        /// Answers true unless a required category or comment is found missing, or the check
        /// fails with an exception. With no linked feature or no lookup tables it also answers
        /// true, because both flags start true and only the checks can clear them.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HasAllRequiredData()   
        {
            bool hasAllCategories = true;
            bool hasAllComments = true;
            try
            {
                if (GeodatabaseFeature != null)
                {
                    var taskGlobalID = WorkOrderTaskTypeGlobalID;
                    Geodatabase geodatabase = GetSourceGeodatabase();
                    // The lists start empty so that, when a lookup table is absent, Count reads 0
                    // and the matching check below is skipped.
                    System.Collections.Generic.IReadOnlyList<string> requiredCategories = new System.Collections.Generic.List<string>();
                    System.Collections.Generic.IReadOnlyList<string> requiredComments = new System.Collections.Generic.List<string>();
                    System.Collections.Generic.IReadOnlyList<Feature> assets = new System.Collections.Generic.List<Feature>();
                    // Table names are compared in lower case, so any casing of the two lookup
                    // names matches; if a name occurs twice, the later table's result replaces the
                    // earlier one.
                    foreach (GeodatabaseFeatureTable tableItem in geodatabase.GeodatabaseFeatureTables)
                    {
                        string tableName = tableItem.TableName.ToLower();
                        if (tableName.Equals("workflowcategorylookup"))
                        {
                            requiredCategories = await GetRequiredCategories(tableItem, taskGlobalID);
                        }
                        else if (tableName.Equals("workordercommentlookup"))
                        {
                            requiredComments = await GetRequiredComments(tableItem, taskGlobalID);
                        }
                    }
                    // Assets are queried only when at least one category or comment is required,
                    // which saves the asset queries when nothing is required.
                    if(requiredCategories.Count > 0 || requiredComments.Count > 0)
                    {
                        assets = await GetRelatedAssets();
                    }
                    // Example: two required categories and no required comments means only the
                    // category check runs, and hasAllComments stays true.
                    if (requiredCategories.Count > 0)
                    {
                        hasAllCategories = HasRequiredCategoryData(assets, requiredCategories);
                    }
                    if(requiredComments.Count > 0)
                    {
                        hasAllComments = HasRequiredCommentData(assets, requiredComments);
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the asset queries or JSON parsing is logged
                // through the dependency service and reported as not complete.
                DependencyService.Get<INLogManager>().GetLog().Error(ex, string.Format("WorkFeature.HasAllRequiredData: {0}", ex.Message));
                return false;
            }
            return (hasAllCategories && hasAllComments);
        }

        /// <summary>
        /// Collects the workorderasset rows whose point, line or polygon link field holds this work
        /// order's GlobalID, running one query per link field the table actually has.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Feature>> GetRelatedAssets()
        {
            System.Collections.Generic.List<Feature> features = new System.Collections.Generic.List<Feature>();
            Geodatabase geodatabase = GetSourceGeodatabase();
            System.Collections.Generic.HashSet<string> assetGlobalFieldNames = new System.Collections.Generic.HashSet<string>();
            assetGlobalFieldNames.Add("WORK_ORDER_POINT_GLOBALID");
            assetGlobalFieldNames.Add("WORK_ORDER_LINE_GLOBALID");
            assetGlobalFieldNames.Add("WORK_ORDER_POLYGON_GLOBALID");
            System.Collections.Generic.HashSet<string> usedFields = new System.Collections.Generic.HashSet<string>();
            GeodatabaseFeatureTable workOrderAssetTable = null;
            // The GlobalID field name comes from the work order's own table. Its value is wrapped
            // in braces and upper-cased for the text comparison, so 1a2b-... becomes {1A2B-...}.
            string workOrderGlobalId = ((GeodatabaseFeatureTable)GeodatabaseFeature.FeatureTable).GlobalIdField;
            string workOrderGlobalID = "{" + GeodatabaseFeature.Attributes[workOrderGlobalId].ToString().ToUpper() + "}";
            // Stops at the first table named workorderasset in any casing. With none, the Fields
            // loop below throws, and the catch in HasAllRequiredData answers false.
            foreach (var table in geodatabase.GeodatabaseFeatureTables)
            {
                if (table.TableName.ToLower().Equals("workorderasset"))
                {
                    workOrderAssetTable = table;
                    break;
                }
            }
            // Keeps the table's real field names whose upper-case form is one of the three link
            // names. The queries therefore use the table's own casing and skip link fields the
            // table lacks.
            foreach (Field fieldItem in workOrderAssetTable.Fields)
            {
                if (assetGlobalFieldNames.Contains(fieldItem.Name.ToUpper()))
                {
                    usedFields.Add(fieldItem.Name);
                }
            }
            // A row that matches more than one link field is added once per match. The checks only
            // remove IDs from sets, so repeated rows do not change their result.
            foreach (var usedField in usedFields)
            {
                QueryParameters assetQuery = new QueryParameters();
                // Example where clause: WORK_ORDER_POINT_GLOBALID='{1A2B-...}'.
                assetQuery.WhereClause = string.Format("{0}='{1}'", usedField, workOrderGlobalID);
                foreach (Feature feature in await workOrderAssetTable.QueryFeaturesAsync(assetQuery))
                {
                    features.Add(feature);
                }
            }
            return features.AsReadOnly();
        }

        /// <summary>
        /// Starts from the set of required category GlobalIDs and crosses off each one named in any
        /// asset's value-result JSON. It answers true only when none remain.
        /// </summary>
        private bool HasRequiredCategoryData(System.Collections.Generic.IReadOnlyList<Feature> assets, System.Collections.Generic.IReadOnlyList<string> requiredCategories)
        {
            System.Collections.Generic.HashSet<string> categories = new System.Collections.Generic.HashSet<string>();
            GeodatabaseFeatureTable workOrderAssetTable = null;
            string workOrderJsonFieldName = "WORK_ORDER_VALUE_RESULT_JSON";
            // The asset table is taken from the first asset. GetRelatedAssets queries a single
            // table, so every asset shares it.
            foreach (Feature assetFeature in assets)
            {
                workOrderAssetTable = (GeodatabaseFeatureTable)assetFeature.FeatureTable;
                break;
            }
            // Both sides are upper-cased, so the match ignores case and {ab..} and {AB..} count as
            // one category. Duplicate required IDs collapse into one set entry.
            foreach (string categoryGlobalID in requiredCategories)
            {
                categories.Add(categoryGlobalID.ToUpper());
            }
            // With no assets there is nothing to cross off, so the answer is true only if nothing
            // was required. HasAllRequiredData calls this only when something is required, so in
            // that path it answers false.
            if (workOrderAssetTable == null)
            {
                return (categories.Count == 0);
            }
            // Looks up the JSON field's real name ignoring case. If no field matches, the
            // upper-case default stays in use for the attribute lookups below.
            foreach (Field field in workOrderAssetTable.Fields)
            {
                if (workOrderJsonFieldName.Equals(field.Name.ToUpper()))
                {
                    workOrderJsonFieldName = field.Name;
                    break;
                }
            }
            foreach (Feature assetFeature in assets)
            {
                // Assets whose JSON attribute is null are skipped, and text that parses to a JSON
                // null yields nothing to cross off.
                if (assetFeature.Attributes[workOrderJsonFieldName] != null)
                {
                    var jsonWorkOrderValues = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<WorkOrderValueResult>>((string)assetFeature.Attributes[workOrderJsonFieldName]);
                    if (jsonWorkOrderValues != null)
                    {
                        foreach (WorkOrderValueResult valueItem in jsonWorkOrderValues)
                        {
                            if (valueItem.Workflow_Category_Lookup_GlobalID != null)
                            {
                                // Example: with {A} and {B} required and an asset's JSON listing
                                // only {a}, {B} remains and the method answers false.
                                categories.Remove(valueItem.Workflow_Category_Lookup_GlobalID.ToUpper());
                            }
                        }
                    }
                }
            }
            return (categories.Count == 0);
        }
        
        /// <summary>
        /// Follows the same steps as HasRequiredCategoryData, but for comments. Required comment
        /// GlobalIDs are crossed off by entries in WORK_ORDER_COMMENT_RESULT_JSON, and it answers
        /// true only when none are left.
        /// </summary>
        private bool HasRequiredCommentData(System.Collections.Generic.IReadOnlyList<Feature> assets, System.Collections.Generic.IReadOnlyList<string> requiredComments)
        {
            System.Collections.Generic.HashSet<string> comments = new System.Collections.Generic.HashSet<string>();
            GeodatabaseFeatureTable workOrderAssetTable = null;
            string workOrderJsonFieldName = "WORK_ORDER_COMMENT_RESULT_JSON";
            foreach(Feature assetFeature in assets)
            {
                workOrderAssetTable = (GeodatabaseFeatureTable)assetFeature.FeatureTable;
                break;
            }
            foreach(string commentGlobalID in requiredComments)
            {
                comments.Add(commentGlobalID.ToUpper());
            }
            if (workOrderAssetTable == null)
            {
                return (comments.Count == 0);
            }
            foreach(Field field in workOrderAssetTable.Fields)
            {
                if(workOrderJsonFieldName.Equals(field.Name.ToUpper()))
                {
                    workOrderJsonFieldName = field.Name;
                    break;
                }
            }
            foreach(Feature assetFeature in assets)
            {
                if(assetFeature.Attributes[workOrderJsonFieldName] != null)
                {
                    var jsonWorkOrderComments = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<WorkOrderCommentResult>>((string)assetFeature.Attributes[workOrderJsonFieldName]);
                    // When the text parses to a JSON null, this asset is skipped with continue;
                    // the category check uses an if instead, with the same effect.
                    if (jsonWorkOrderComments == null)
                    {
                        continue;
                    }
                    foreach (WorkOrderCommentResult valueItem in jsonWorkOrderComments)
                    {
                        if (valueItem.Workflow_Comment_Lookup_GlobalID != null)
                        {
                            comments.Remove(valueItem.Workflow_Comment_Lookup_GlobalID.ToUpper());
                        }
                    }
                }
            }
            return (comments.Count == 0);
        }

        /// <summary>
        /// Queries the category lookup for rows of the given task type and returns the GlobalIDs of
        /// those rows whose IS_REQUIRED value reads as true.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> GetRequiredCategories(GeodatabaseFeatureTable categoryTable, Guid taskTypeGlobalID)
        {
            System.Collections.Generic.List<string> requiredCategories = new System.Collections.Generic.List<string>();
            // The task type GUID is braced and upper-cased to match the text form used in the
            // where clause, e.g. {1A2B-...}.
            string taskGUID = "{" + taskTypeGlobalID.ToString().ToUpper() + "}";
            string taskTypeField = "WORK_ORDER_TASK_TYPE_GLOBALID";
            string requiredField = "IS_REQUIRED";
            string globalIdField = categoryTable.GlobalIdField;
            // Replaces the default names with the table's actual field names when they match
            // ignoring case. A field the table lacks keeps its upper-case default.
            foreach(var field in categoryTable.Fields)
            {
                if(field.Name.ToUpper().Equals(taskTypeField))
                {
                    taskTypeField = field.Name;
                    continue;
                }
                else if(field.Name.ToUpper().Equals(requiredField))
                {
                    requiredField = field.Name;
                    continue;
                }
            }
            QueryParameters retval = new QueryParameters();
            retval.WhereClause = string.Format("{0}='{1}'", taskTypeField, taskGUID);
            var queryResult = await categoryTable.QueryFeaturesAsync(retval);
            foreach(Feature feature in queryResult)
            {
                // Formatting the attribute as text lets a boolean true, "True" or "true" all pass.
                // A null value formats to an empty string and is skipped, and a numeric 1 formats
                // as "1" and does not count.
                string requiredStatus = string.Format("{0}", feature.Attributes[requiredField]);
                if(!string.IsNullOrEmpty(requiredStatus) && requiredStatus.ToLower().Equals("true"))
                {
                    // The GlobalID is kept in its text form, and HasRequiredCategoryData
                    // upper-cases it before comparing.
                    requiredCategories.Add(string.Format("{0}", feature.Attributes[globalIdField]));
                }
            }
            return requiredCategories.AsReadOnly();
        }

        /// <summary>
        /// Runs the same steps as GetRequiredCategories against the comment lookup table, so
        /// required comments follow the same field matching and IS_REQUIRED test.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> GetRequiredComments(GeodatabaseFeatureTable commentTable, Guid taskTypeGlobalID)
        {
            System.Collections.Generic.List<string> requiredComments = new System.Collections.Generic.List<string>();
            string taskGUID = "{" + taskTypeGlobalID.ToString().ToUpper() + "}";
            string taskTypeField = "WORK_ORDER_TASK_TYPE_GLOBALID";
            string requiredField = "IS_REQUIRED";
            string globalIdField = commentTable.GlobalIdField;
            foreach (var field in commentTable.Fields)
            {
                if (field.Name.ToUpper().Equals(taskTypeField))
                {
                    taskTypeField = field.Name;
                    continue;
                }
                else if (field.Name.ToUpper().Equals(requiredField))
                {
                    requiredField = field.Name;
                    continue;
                }
            }
            QueryParameters retval = new QueryParameters();
            retval.WhereClause = string.Format("{0}='{1}'", taskTypeField, taskGUID);
            var queryResult = await commentTable.QueryFeaturesAsync(retval);
            foreach (Feature feature in queryResult)
            {
                string requiredStatus = string.Format("{0}", feature.Attributes[requiredField]);
                if (!string.IsNullOrEmpty(requiredStatus) && requiredStatus.ToLower().Equals("true"))
                {
                    requiredComments.Add(string.Format("{0}", feature.Attributes[globalIdField]));
                }
            }
            return requiredComments.AsReadOnly();
        }
        /// <summary>
        /// Reaches the geodatabase through the linked feature's table. GeodatabaseFeature must
        /// therefore be set and belong to a GeodatabaseFeatureTable, or the cast or the dereference
        /// throws.
        /// </summary>
        private Geodatabase GetSourceGeodatabase()
        {
            GeodatabaseFeatureTable featureTable = (GeodatabaseFeatureTable)GeodatabaseFeature.FeatureTable;
            return featureTable.Geodatabase;
        }


    }
}
