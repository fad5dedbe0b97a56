/*
 * Fills the view model's lookup lists from tables in the work geodatabase: workflow categories,
 * work order comments, workflow values, workflow rules with their queries and results, and generic
 * lookup items. Each loader sets BusyContent, clears its lists, fetches its table by layer name
 * through m_LocalGDBStallion, returns with an info message if the table is absent, queries it with
 * an empty filter string, then maps each feature's attributes into a model object. Null optional
 * attributes become empty strings, false, zero or Guid.Empty, while required global ids are
 * unboxed directly. Exceptions are logged and shown through EFMessenger, never rethrown.
 */
using Android.Graphics;
using Esri.ArcGISRuntime.Data;
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using FFImageLoading;
using FFImageLoading.Work;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Matcha.BackgroundService;
using CyroRex.Extensions;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel: OfflineToolViewModel
    {
        /// <summary>
        /// L O A D   W O R K F L O W   C A T E G O R Y   L O O K U P S
        /// </summary>
        private async Task LoadWorkflowCategoryLookups()
        {
            // Lookups are added one at a time after the clear, so an exception part way through (a
            // null required id, a bad cast, malformed JSON) jumps to the catch and leaves the list
            // holding only the rows mapped before it.
            try
            {
                // Show busy
                BusyContent = "Loading workflow category lookups ...";

                // reset lists
                m_WorkflowCategoryLookups.Clear();

                // query the geodatabase category table
                GeodatabaseFeatureTable workflowCategoryLookupTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkflowCategoryLookupLayer);
                // When the table is missing the list stays empty because it was already cleared,
                // and the method still completes normally, so a caller sees the same result as for
                // a table with no rows.
                if (workflowCategoryLookupTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find workflow category lookup table in geodatabase ...");
                    return;
                }

                // query for the category lookup list
                FeatureQueryResult features = await m_LocalGDBStallion.QueryFeatureTable(workflowCategoryLookupTable, string.Empty);
                // Rows are sorted on the raw sequence attribute typed as object, so the default
                // comparer decides the order and a null sequence sorts before every value, then
                // becomes 0 through Convert.ToInt32. For stored sequences 3, 1, 2 the list ends up
                // ordered 1, 2, 3.
                foreach (var feature in features.ToList().OrderBy(o => o.Attributes[WorkflowCategoryLookup_CategorySequence]))
                {
                    // isDebugMode is only a scratch out variable shared by every bool.TryParse in
                    // the initializer; each parse overwrites it before it is read. Parsing goes
                    // through ToString, so a boxed true gives "True" and parses to true, while
                    // text such as "1" or "yes" fails and yields false.
                    bool isDebugMode = false;
                    // ObjectId comes from the table's own object id field, while both global ids
                    // are unboxed straight to Guid, so a null in either throws and ends the whole
                    // load through the catch.
                    WorkflowCategoryLookup newlookup = new WorkflowCategoryLookup()
                    {
                        ObjectId = Convert.ToInt32(feature.Attributes[workflowCategoryLookupTable.ObjectIdField]),
                        GlobalId = (Guid)feature.Attributes[WorkflowCategoryLookup_GlobalId],
                        WorkOrderTaskTypeGlobalId = (Guid)feature.Attributes[WorkflowCategoryLookup_WorkOrderTaskType_GlobalID],
                        CategoryName = feature.Attributes[WorkflowCategoryLookup_CategoryName] == null ? string.Empty : feature.Attributes[WorkflowCategoryLookup_CategoryName].ToString(),
                        IsMultiselect = feature.Attributes[WorkflowCategoryLookup_IsMultiselect] == null ? false : bool.TryParse(feature.Attributes[WorkflowCategoryLookup_IsMultiselect].ToString(), out isDebugMode) ? isDebugMode : false,
                        CategorySequence = Convert.ToInt32(feature.Attributes[WorkflowCategoryLookup_CategorySequence]),
                        IsRequired = feature.Attributes[WorkflowCategoryLookup_IsRequired] == null ? false : bool.TryParse(feature.Attributes[WorkflowCategoryLookup_IsRequired].ToString(), out isDebugMode) ? isDebugMode : false,
                        RequiresGIS = feature.Attributes[WorkflowCategoryLookup_RequiresGIS] == null ? false : bool.TryParse(feature.Attributes[WorkflowCategoryLookup_RequiresGIS].ToString(), out isDebugMode) ? isDebugMode : false,
                        RequiresFollowup = feature.Attributes[WorkflowCategoryLookup_RequiresFollowup] == null ? false : bool.TryParse(feature.Attributes[WorkflowCategoryLookup_RequiresFollowup].ToString(), out isDebugMode) ? isDebugMode : false,
                    };

                    // The JSON config column is optional: null leaves Json_Config null, and any
                    // other value is turned to text and deserialized into
                    // WorkFlowCategoryLookupSettings.
                    var attribute = feature.Attributes[WorkflowCategoryLookup_JsonConfig];
                    if (attribute == null)
                    {
                        newlookup.Json_Config = null;
                    }
                    else
                    {
                        // Malformed JSON throws from JsonConvert, which stops the loop and leaves
                        // the remaining categories unloaded.
                        newlookup.Json_Config = JsonConvert.DeserializeObject<WorkFlowCategoryLookupSettings>(attribute.ToString());
                    }

                    m_WorkflowCategoryLookups.Add(newlookup);
                }
            }
            catch (Exception ex)
            {
                // The exception goes both to the NLog logger and to
                // EFMessenger.ShowAndLogExceptions, and is not rethrown, so the awaiting caller
                // continues as if the load had finished.
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// L O A D   W O R K   O R D E R   C O M M E N T   L O O K U P S
        /// </summary>
        private async Task LoadWorkOrderCommentLookups()
        {
            try
            {
                // Show busy
                BusyContent = "Loading work order comment lookups ...";

                // reset lists
                m_WorkOrderCommentLookups.Clear();

                // query the geodatabase comment lookup table
                GeodatabaseFeatureTable workflowCategoryLookupTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderCommentLookupLayer);
                // Despite its name the local holds the comment lookup table fetched just above; if
                // it is missing, m_WorkOrderCommentLookups stays empty after the clear.
                if (workflowCategoryLookupTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find work order comment lookup table in geodatabase ...");
                    return;
                }

                // query for the comment lookup list
                FeatureQueryResult features = await m_LocalGDBStallion.QueryFeatureTable(workflowCategoryLookupTable, string.Empty);
                // Sorted on the raw comment sequence attribute; a null sorts first and is stored
                // as 0 below, so it lands next to rows whose sequence really is 0.
                foreach (var feature in features.ToList().OrderBy(o => o.Attributes[WorkOrderCommentLookup_CommentSequence]))
                {
                    bool isDebugMode = false;
                    // Scratch out variable for int.TryParse: text that is not a whole number, such
                    // as "2.5", fails and gives 0 instead of throwing.
                    int commentSequence = 0;
                    // Unlike the category lookup, no ObjectId is copied. The two global ids are
                    // unboxed directly and throw on null, while every text field falls back to an
                    // empty string and IsRequired to false.
                    WorkOrderCommentLookup newlookup = new WorkOrderCommentLookup()
                    {
                        GlobalId = (Guid)feature.Attributes[WorkOrderCommentLookup_GlobalId],
                        WorkOrderTaskTypeGlobalId = (Guid)feature.Attributes[WorkOrderCommentLookup_WorkOrderTaskType_GlobalID],
                        CommentDataType = feature.Attributes[WorkOrderCommentLookup_CommentDataType] == null ? string.Empty : feature.Attributes[WorkOrderCommentLookup_CommentDataType].ToString(),
                        Label = feature.Attributes[WorkOrderCommentLookup_Label] == null ? string.Empty : feature.Attributes[WorkOrderCommentLookup_Label].ToString(),
                        IsRequired = feature.Attributes[WorkOrderCommentLookup_IsRequired] == null ? false : bool.TryParse(feature.Attributes[WorkOrderCommentLookup_IsRequired].ToString(), out isDebugMode) ? isDebugMode : false,
                        FeatureClassName = feature.Attributes[WorkOrderCommentLookup_FeatureClassName] == null ? string.Empty : feature.Attributes[WorkOrderCommentLookup_FeatureClassName].ToString(),
                        FeatureClassFieldName = feature.Attributes[WorkOrderCommentLookup_FeatureClassFieldName] == null ? string.Empty : feature.Attributes[WorkOrderCommentLookup_FeatureClassFieldName].ToString(),
                        CommentSequence = feature.Attributes[WorkOrderCommentLookup_CommentSequence] == null ? 0 : int.TryParse(feature.Attributes[WorkOrderCommentLookup_CommentSequence].ToString(), out commentSequence) ? commentSequence : 0,
                    };

                    m_WorkOrderCommentLookups.Add(newlookup);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// L O A D   W O R K F L O W   V A L U E   L O O K U P S
        /// </summary>
        private async Task LoadWorkflowValueLookups()
        {
            try
            {
                // Show busy
                BusyContent = "Loading workflow value lookups ...";

                // reset lists
                m_WorkflowValueLookups.Clear();

                // query the geodatabase value lookup table
                GeodatabaseFeatureTable workOrderValueLookupTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkflowValueLookupLayer);
                // A missing table leaves m_WorkflowValueLookups empty after the clear above.
                if (workOrderValueLookupTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find workflow value lookup table in geodatabase ...");
                    return;
                }

                // query for the value lookup list
                FeatureQueryResult features = await m_LocalGDBStallion.QueryFeatureTable(workOrderValueLookupTable, string.Empty);
                // Ordered by value sequence; nulls sort first and are stored as 0 in
                // ValueSequence.
                foreach (var feature in features.ToList().OrderBy(o => o.Attributes[WorkflowValueLookup_ValueSequence]))
                {
                    bool isDebugMode = false;
                    // The parent category id must be present because it is unboxed directly, while
                    // the link to a comment lookup is optional and becomes Guid.Empty when null,
                    // so code reading these lookups treats Guid.Empty as no linked comment.
                    // AttachmentRequired is filled from the photo-required column.
                    WorkflowValueLookup newlookup = new WorkflowValueLookup()
                    {
                        GlobalId = (Guid)feature.Attributes[WorkflowValueLookup_GlobalId],
                        WorkflowCategoryLookupGlobalId = (Guid)feature.Attributes[WorkflowValueLookup_WorkflowCatLookupGlobalId],
                        WorkCommentLookupGlobalId = feature.Attributes[WorkflowValueLookup_WorkCommentLookup_GlobalID] != null ? (Guid)feature.Attributes[WorkflowValueLookup_WorkCommentLookup_GlobalID] : Guid.Empty,
                        ValueSequence = feature.Attributes[WorkflowValueLookup_ValueSequence] == null ? 0 : Convert.ToInt32(feature.Attributes[WorkflowValueLookup_ValueSequence]),
                        Value = feature.Attributes[WorkflowValueLookup_Value] == null ? string.Empty : feature.Attributes[WorkflowValueLookup_Value].ToString(),
                        CommentTemplate = feature.Attributes[WorkflowValueLookup_CommentTemplate] == null ? string.Empty : feature.Attributes[WorkflowValueLookup_CommentTemplate].ToString(),
                        AttachmentRequired = feature.Attributes[WorkflowValueLookup_PhotoRequired] == null ? false : bool.TryParse(feature.Attributes[WorkflowValueLookup_PhotoRequired].ToString(), out isDebugMode) ? isDebugMode : false,
                        FixOnSite = feature.Attributes[WorkflowValueLookup_FixOnSite] == null ? false : bool.TryParse(feature.Attributes[WorkflowValueLookup_FixOnSite].ToString(), out isDebugMode) ? isDebugMode : false,
                        WorkOrderActivityCodes = feature.Attributes[WorkflowValueLookup_WorkOrderActivityCodes] == null ? string.Empty : feature.Attributes[WorkflowValueLookup_WorkOrderActivityCodes].ToString(),
                        AllowMultiples = feature.Attributes[WorkflowValueLookup_AllowMultiples] == null ? false : bool.TryParse(feature.Attributes[WorkflowValueLookup_AllowMultiples].ToString(), out isDebugMode) ? isDebugMode : false,
                    };

                    m_WorkflowValueLookups.Add(newlookup);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// L O A D   I N T E L L I G E N T   W O R K F L O W   L O O K U P S
        /// </summary>
        private async Task LoadIntelligentWorkflowLookups()
        {
            // The three rule tables load in a fixed order: rules, then rule queries, then rule
            // results. A missing table returns at once, so every list after it stays empty even if
            // its own table exists.
            try
            {
                // Show busy
                BusyContent = "Loading intelligent workflow lookups ...";

                // reset lists
                m_WorkflowRules.Clear();
                // All three lists are cleared together, so a reload never mixes queries or results
                // from an earlier load with newly loaded rules.
                m_WorkflowRuleQueries.Clear();
                m_WorkflowRuleResults.Clear();

                // query the geodatabase workflow rule table
                GeodatabaseFeatureTable workflowRuleTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkflowRuleLayer);
                if (workflowRuleTable == null)
                {
                    EFMessenger.infoMsg("Unable to find workflow rule table in geodatabase ...");
                    return;
                }

                // query for the workflow rule list
                var ruleFeatures = await m_LocalGDBStallion.QueryFeatureTable(workflowRuleTable, string.Empty);
                // Rules, queries and results are kept in query order; no sort is applied here, so
                // queries carry their own Sequence and GroupId for later code to order by.
                foreach (var feature in ruleFeatures)
                {
                    // A rule with no creation date gets the default date value.
                    WorkflowRule item = new WorkflowRule()
                    {
                        GlobalId = (Guid)feature.Attributes[WorkflowRule_GlobalId],
                        WorkOrderTaskTypeGlobalId = feature.Attributes[WorkflowRule_WorkOrderTaskTypeGlobalId] == null ? Guid.Empty : (Guid)feature.Attributes[WorkflowRule_WorkOrderTaskTypeGlobalId],
                        Description = feature.Attributes[WorkflowRule_Description] == null ? string.Empty : feature.Attributes[WorkflowRule_Description].ToString(),
                        Author = feature.Attributes[WorkflowRule_Author] == null ? string.Empty : feature.Attributes[WorkflowRule_Author].ToString(),
                        CreationDate = feature.Attributes[WorkflowRule_CreationDate] == null ? default : ((DateTimeOffset)feature.Attributes[WorkflowRule_CreationDate]).ToLocalDateTime(),
                    };

                    m_WorkflowRules.Add(item);
                }

                // query the geodatabase workflow rule query table
                GeodatabaseFeatureTable workflowRuleQueryTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkflowRuleQueryLayer);
                // Reached only after the rules loaded; if this table is missing, m_WorkflowRules
                // stays filled while queries and results stay empty.
                if (workflowRuleQueryTable == null)
                {
                    EFMessenger.infoMsg("Unable to find workflow rule query table in geodatabase ...");
                    return;
                }

                // query for the workflow rule query list
                var ruleqFeatures = await m_LocalGDBStallion.QueryFeatureTable(workflowRuleQueryTable, string.Empty);
                foreach (var feature in ruleqFeatures)
                {
                    // Optional ids become Guid.Empty and optional text an empty string. GroupId
                    // and Sequence go through Convert.ToInt32, which turns null into 0 but throws
                    // on text that is not an integer.
                    WorkflowRuleQuery item = new WorkflowRuleQuery()
                    {
                        GlobalId = (Guid)feature.Attributes[WorkflowRuleQuery_GlobalId],
                        WorkflowRuleGlobalId = feature.Attributes[WorkflowRuleQuery_WorkflowRuleGlobalId] == null ? Guid.Empty : (Guid)feature.Attributes[WorkflowRuleQuery_WorkflowRuleGlobalId],
                        CategoryGlobalId = feature.Attributes[WorkflowRuleQuery_CategoryGlobalId] == null ? Guid.Empty : (Guid)feature.Attributes[WorkflowRuleQuery_CategoryGlobalId],
                        Operator = feature.Attributes[WorkflowRuleQuery_Operator] == null ? string.Empty : feature.Attributes[WorkflowRuleQuery_Operator].ToString(),
                        ValueGlobalId = feature.Attributes[WorkflowRuleQuery_ValueGlobalId] == null ? Guid.Empty : (Guid)feature.Attributes[WorkflowRuleQuery_ValueGlobalId],
                        GroupId = Convert.ToInt32(feature.Attributes[WorkflowRuleQuery_GroupId]),
                        JoinCondition = feature.Attributes[WorkflowRuleQuery_JoinCondition] == null ? string.Empty : feature.Attributes[WorkflowRuleQuery_JoinCondition].ToString(),
                        Sequence = Convert.ToInt32(feature.Attributes[WorkflowRuleQuery_Sequence]),
                    };

                    m_WorkflowRuleQueries.Add(item);
                }

                // query the geodatabase workflow rule result table
                GeodatabaseFeatureTable workflowRuleResultTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkflowRuleResultLayer);
                // If this table is missing, rules and queries stay loaded but
                // m_WorkflowRuleResults stays empty.
                if (workflowRuleResultTable == null)
                {
                    EFMessenger.infoMsg("Unable to find workflow rule result table in geodatabase ...");
                    return;
                }

                // query for the workflow rule results list
                var ruleResultFeatures = await m_LocalGDBStallion.QueryFeatureTable(workflowRuleResultTable, string.Empty);
                foreach (var feature in ruleResultFeatures)
                {
                    // Only the result's own GlobalId is required; the rule, value, comment and
                    // category links each become Guid.Empty when null, and ResultType an empty
                    // string.
                    WorkflowRuleResult item = new WorkflowRuleResult()
                    {
                        GlobalId = (Guid)feature.Attributes[WorkflowRuleResult_GlobalId],
                        WorkflowRuleGlobalId = feature.Attributes[WorkflowRuleResult_WorkflowRuleGlobalId] == null ? Guid.Empty : (Guid)feature.Attributes[WorkflowRuleResult_WorkflowRuleGlobalId],
                        ResultType = feature.Attributes[WorkflowRuleResult_ResultType] == null ? string.Empty : feature.Attributes[WorkflowRuleResult_ResultType].ToString(),
                        ValueGlobalId = feature.Attributes[WorkflowRuleResult_ValueGlobalId] != null ? (Guid)feature.Attributes[WorkflowRuleResult_ValueGlobalId] : Guid.Empty,
                        CommentGlobalId = feature.Attributes[WorkflowRuleResult_CommentGlobalId] != null ? (Guid)feature.Attributes[WorkflowRuleResult_CommentGlobalId] : Guid.Empty,
                        CategoryGlobalId = feature.Attributes[WorkflowRuleResult_CategoryGlobalId] != null ? (Guid)feature.Attributes[WorkflowRuleResult_CategoryGlobalId] : Guid.Empty,
                    };

                    m_WorkflowRuleResults.Add(item);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// L O A D   G E N E R I C   L O O K U P   I T E M S
        /// </summary>
        private async Task LoadGenericLookupItems()
        {
            // Follows the same clear, fetch, query and map sequence as the other loaders, with no
            // ordering applied to the rows.
            try
            {
                // Show busy
                BusyContent = "Loading generic lookup table ...";

                // reset lists
                m_GenericLookupItems.Clear();

                // query the geodatabase generic lookup table
                GeodatabaseFeatureTable genericLookupFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, GenericLookupTableLayer);
                // A missing table leaves m_GenericLookupItems empty after the clear above.
                if (genericLookupFeatureTable == null)
                {
                    EFMessenger.infoMsg("Unable to find generic lookup table in geodatabase ...");
                    return;
                }

                // query for the generic lookup list
                var features = await m_LocalGDBStallion.QueryFeatureTable(genericLookupFeatureTable, string.Empty);
                foreach (var feature in features)
                {
                    GenericLookupItem item = new GenericLookupItem()
                    {
                        GlobalId = (Guid)feature.Attributes[GenericLookupTable_GlobalId],
                        Type = feature.Attributes[GenericLookupTable_Type] == null ? string.Empty : feature.Attributes[GenericLookupTable_Type].ToString(),
                        Code = feature.Attributes[GenericLookupTable_Code] == null ? string.Empty : feature.Attributes[GenericLookupTable_Code].ToString(),
                        Description = feature.Attributes[GenericLookupTable_Description] == null ? string.Empty : feature.Attributes[GenericLookupTable_Description].ToString(),
                        UnitCost = feature.Attributes[GenericLookupTable_UnitCost] == null ? 0.0 : Convert.ToDouble(feature.Attributes[GenericLookupTable_UnitCost].ToString()),
                        RateType = feature.Attributes[GenericLookupTable_RateType] == null ? string.Empty : feature.Attributes[GenericLookupTable_RateType].ToString(),
                        Manufacturer = feature.Attributes[GenericLookupTable_Manufacturer] == null ? string.Empty : feature.Attributes[GenericLookupTable_Manufacturer].ToString(),
                        Model = feature.Attributes[GenericLookupTable_Model] == null ? string.Empty : feature.Attributes[GenericLookupTable_Model].ToString(),
                    };

                    m_GenericLookupItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
    }
}
