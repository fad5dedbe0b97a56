/*
 * Loads a work order's polygon features into its WorkFeatures list and holds the status helpers
 * that the point loader also uses. LoadWorkPolygons follows the same path as the point loader: it
 * queries the order's rows, fills the shared status-domain cache and resets the order's per-status
 * counts. It then counts every row and appends WorkFeature items for open rows and, when
 * requested, for completed ones. SetStatusCodedValues fills the cache and the filter value list
 * once, and SetStatusCodedValuesForWorkOrder depends on that cache. GetOrderedWorkFeatures
 * regroups features by class name, ignoring case, and sorts each group by a configured field or by
 * the display value.
 */
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models.WorkManagement;
using Esri.ArcGISRuntime.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Load Work Features

        /// <summary>
        /// Appends to the collection without clearing it, so it relies on LoadWorkItems having
        /// cleared the list first; there it runs after the point and line loaders. An error ends
        /// the loop, keeps the features added so far, and is shown by the messenger.
        /// </summary>
        private async Task LoadWorkPolygons(WorkOrder workOrder, Geodatabase geodatabase)
        {
            try
            {
                GeodatabaseFeatureTable workPolygonTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(geodatabase, "WorkOrderPolygon");

                // Produces the same clause form as the point loader, <field> = '{GUID}' with the
                // GUID upper-cased. The braces are passed as format arguments, because literal
                // braces inside the format string would need escaping.
                string queryWhere = string.Format("{0} = '{1}{2}{3}'", WorkOrderPolygon_WorkOrder_GlobalID, "{", workOrder.GlobalId.ToString().ToUpper(), "}");

                // Name comes first, then sort value, so rows come back grouped by feature class
                // name and ordered within each group.
                OrderBy orderByName = new OrderBy()
                {
                    FieldName = WorkOrderPolygon_FeatureClass_Name,
                    SortOrder = SortOrder.Ascending
                };

                OrderBy orderByValue = new OrderBy()
                {
                    FieldName = WorkOrderPolygon_Sort_Value,
                    SortOrder = SortOrder.Ascending
                };

                List<OrderBy> orderedFeatures = new List<OrderBy>();
                orderedFeatures.Add(orderByName);
                orderedFeatures.Add(orderByValue);

                IEnumerable<Feature> workPolygonFeatures = await m_LocalGDBStallion.QueryFeatureTable(workPolygonTable, queryWhere, orderedFeatures);

                // Both calls run before the loop. The cache supplies the status descriptions, and
                // the reset gives the counts a zero entry for each code.
                SetStatusCodedValues(workPolygonTable);
                SetStatusCodedValuesForWorkOrder(workOrder);

                if (workPolygonFeatures.Any())
                {
                    foreach (Feature feature in workPolygonFeatures)
                    {
                        // The status is read through a signed byte conversion, so any
                        // out-of-range code throws and ends the whole load in the catch. The count
                        // lookup also needs this code to be a key in the domain, or it throws.
                        short workCode = Convert.ToSByte(feature.Attributes[WorkOrderPolygon_Status].ToString());

                        // Set Work Code Counts
                        workOrder.WorkCodeCounts[workCode] = workOrder.WorkCodeCounts[workCode] + 1;

                        // Determine whether to add Incomplete or Complete Work Features
                        if (workCode > WorkFeatureCompleteCodedValue)
                        {
                            // hasGeometry decides which action is offered: a polygon with results
                            // can be completed, and one without results can take one-click All OK.
                            bool hasGeometry = HasWorkPolygonGotResults(feature);

                            string featureClassName = GetFeatureLayerName(feature);

                            // Reads the same status again; in this branch it equals workCode.
                            short status = Convert.ToSByte(feature.Attributes[WorkOrderPolygon_Status].ToString());

                            WorkOrderTaskType workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID]);

                            // The feature class reference must match both the task type and the
                            // layer name. When none matches, the alias falls back to the layer
                            // name or an empty string.
                            WorkOrderFeatureClassRef workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == workOrderTaskType.GlobalId
                                                                                                                       && w.FeatureClassName == featureClassName);

                            // The awaited workflow check sits inside the object initializer, so
                            // the properties after it are assigned only once it completes.
                            // Polygons are therefore processed one at a time.
                            WorkFeature workFeature = new WorkFeature()
                            {
                                WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                LayerName = featureClassName,
                                FeatureClassAliasName = workOrderFeatureClassRef == null || workOrderFeatureClassRef.FeatureClassAliasName == null ? string.IsNullOrEmpty(featureClassName) ? string.Empty : featureClassName : workOrderFeatureClassRef.FeatureClassAliasName,
                                ObjectId = Convert.ToInt32(feature.Attributes[workPolygonTable.ObjectIdField].ToString()),
                                GlobalId = (Guid)feature.Attributes[workPolygonTable.GlobalIdField],
                                DisplayValue = feature.Attributes[WorkOrderPolygon_Display_Value] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Display_Value].ToString(),
                                Status = status,
                                StatusDescription = m_WorkStatusCodedValues[status],
                                CreationDate = feature.Attributes[WorkOrderPolygon_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)feature.Attributes[WorkOrderPolygon_Creation_Date]).ToLocalDateTime(),
                                CompletionDate = feature.Attributes[WorkOrderPolygon_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)feature.Attributes[WorkOrderPolygon_Completion_Date]).ToLocalDateTime(),
                                EmployeeName = feature.Attributes[WorkOrderPolygon_Employee_Name] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Employee_Name].ToString(),
                                CompleteWorkFeatureEnabled = hasGeometry && status != ConfigManager.WorkManagementToolSettings.CompleteWorkCode,
                                IsDeleteWorkFeatureEnabled = workOrderTaskType.CanDeleteWorkFeatures,
                                AllOkEnabled = !hasGeometry && GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId) && status != ConfigManager.WorkManagementToolSettings.CompleteWorkCode,
                                CircuitId = feature.Attributes[WorkOrderPolygon_Circuit_Id] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Circuit_Id].ToString(),
                                EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID]),
                                GeodatabaseFeature = feature,
                                WorkOrderTaskTypeGlobalID = (Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID],
                                SymbolField = feature.Attributes[WorkOrderPolygon_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Symbol_Field].ToString(),
                                FeatureClassName = feature.Attributes[WorkOrderPolygon_FeatureClass_Name] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_FeatureClass_Name].ToString()
                            };

                            // A work order at the configured complete code switches off complete,
                            // All OK and delete for every listed polygon; edit keeps its computed
                            // value.
                            if (workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                            {
                                workFeature.CompleteWorkFeatureEnabled = false;
                                workFeature.AllOkEnabled = false;
                                workFeature.IsDeleteWorkFeatureEnabled = false;
                            }

                            workOrder.WorkFeatures.Add(workFeature);
                        }
                        else
                        {
                            // Rows below the complete value are only counted, never listed.
                            // Completed rows are also only counted when the order excludes
                            // completed features.
                            if (workOrder.IncludeCompletedWorkFeatures && workCode == WorkFeatureCompleteCodedValue)
                            {
                                bool hasGeometry = HasWorkPolygonGotResults(feature);

                                string featureClassName = GetFeatureLayerName(feature);

                                short status = Convert.ToSByte(feature.Attributes[WorkOrderPolygon_Status].ToString());

                                WorkOrderTaskType workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID]);

                                WorkOrderFeatureClassRef workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == workOrderTaskType.GlobalId
                                                                                                                           && w.FeatureClassName == featureClassName);

                                // Completed polygons never offer All OK, and deleting one also
                                // needs permission to edit completed work.
                                WorkFeature workFeature = new WorkFeature()
                                {
                                    WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                    LayerName = featureClassName,
                                    FeatureClassAliasName = workOrderFeatureClassRef == null || workOrderFeatureClassRef.FeatureClassAliasName == null ? string.IsNullOrEmpty(featureClassName) ? string.Empty : featureClassName : workOrderFeatureClassRef.FeatureClassAliasName,
                                    ObjectId = Convert.ToInt32(feature.Attributes[workPolygonTable.ObjectIdField].ToString()),
                                    GlobalId = (Guid)feature.Attributes[workPolygonTable.GlobalIdField],
                                    DisplayValue = feature.Attributes[WorkOrderPolygon_Display_Value] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Display_Value].ToString(),
                                    Status = WorkFeatureCompleteCodedValue,
                                    StatusDescription = m_WorkStatusCodedValues[status],
                                    CreationDate = feature.Attributes[WorkOrderPolygon_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)feature.Attributes[WorkOrderPolygon_Creation_Date]).ToLocalDateTime(),
                                    CompletionDate = feature.Attributes[WorkOrderPolygon_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)feature.Attributes[WorkOrderPolygon_Completion_Date]).ToLocalDateTime(),
                                    EmployeeName = feature.Attributes[WorkOrderPolygon_Employee_Name] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Employee_Name].ToString(),
                                    CompleteWorkFeatureEnabled = hasGeometry && status != ConfigManager.WorkManagementToolSettings.CompleteWorkCode,
                                    IsDeleteWorkFeatureEnabled = workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures,
                                    AllOkEnabled = false,
                                    CircuitId = feature.Attributes[WorkOrderPolygon_Circuit_Id] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Circuit_Id].ToString(),
                                    EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID]),
                                    GeodatabaseFeature = feature,
                                    WorkOrderTaskTypeGlobalID = (Guid)feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID],
                                    SymbolField = feature.Attributes[WorkOrderPolygon_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_Symbol_Field].ToString(),
                                    FeatureClassName = feature.Attributes[WorkOrderPolygon_FeatureClass_Name] == null ? string.Empty : feature.Attributes[WorkOrderPolygon_FeatureClass_Name].ToString()
                                };

                                if (workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                                {
                                    workFeature.CompleteWorkFeatureEnabled = false;
                                    workFeature.AllOkEnabled = false;
                                    workFeature.IsDeleteWorkFeatureEnabled = false;
                                }

                                workOrder.WorkFeatures.Add(workFeature);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Passes an empty extra message. Unlike the point loader, this catch writes
                // nothing to nlogLogger.
                EFMessenger.ShowAndLogExceptions(ex, string.Empty);
            }
        }

        /// <summary>
        /// Returns a lazy sequence: nothing is filtered or sorted until it is enumerated, and each
        /// enumeration reads the input again. Groups appear in ascending order of lower-cased class
        /// name. For example, rows of classes Valve, pole and Pole give one group pole, holding
        /// both pole rows, followed by valve.
        /// </summary>
        private IEnumerable<Feature> GetOrderedWorkFeatures(IEnumerable<Feature> features)
        {
            IEnumerable<Feature> orderedFeatures = Enumerable.Empty<Feature>();

            // The class name and display value are read through the WorkOrderPoint field constants
            // for every input feature. Each feature needs a non-null class name attribute, since
            // ToString is called on it.
            foreach (string featureClassName in features.Select(f => f.Attributes[WorkOrderPoint_FeatureClass_Name].ToString().ToLower()).Distinct().OrderBy(f => f))
            {
                // A C# foreach variable is fresh on each iteration, so each deferred filter keeps
                // its own class name.
                IEnumerable<Feature> filteredFeatures = features.Where(f => f.Attributes[WorkOrderPoint_FeatureClass_Name].ToString().ToLower() == featureClassName);

                // The sort-field lookup ignores case on the key. The first matching entry wins,
                // and no match leaves sortField null.
                string sortField = (from s in WorkOrderFeatureClassRefSortFields
                                    where s.Key.ToLower() == featureClassName
                                    select s.Value).FirstOrDefault();

                // Sort By Sort Field Or Display Value
                if (!string.IsNullOrEmpty(sortField))
                {
                    // Attribute values are compared with the default comparer, so within a group
                    // they must be of one mutually comparable type. OrderBy is stable, so ties
                    // keep their input order.
                    filteredFeatures = filteredFeatures.OrderBy(o => o.Attributes[sortField]);
                }
                else
                {
                    filteredFeatures = filteredFeatures.OrderBy(o => o.Attributes[WorkOrderPoint_Display_Value]);
                }

                // Concat appends each group after the previous ones without building a new list.
                orderedFeatures = orderedFeatures.Concat(filteredFeatures);
            }

            return orderedFeatures;
        }

        /// <summary>
        /// Caches the status domain as code-to-name pairs and adds the names of codes at or above
        /// the complete value to WorkOrderFilterValues. Because of the early return, the first
        /// table with a status domain decides the cache, and the filter values are added only once.
        /// A table without the field or without a domain leaves the cache null, so a later call can
        /// try again.
        /// </summary>
        private void SetStatusCodedValues(GeodatabaseFeatureTable geodatabaseFeatureTable)
        {
            // Return If Coded Value Statuses Have Already Been Loaded
            if (m_WorkStatusCodedValues != null)
            {
                return;
            }

            // Field names are matched without regard to case.
            Field workStatusField = geodatabaseFeatureTable.Fields.FirstOrDefault(f => f.Name.ToLower() == StatusFieldName.ToLower());

            if (workStatusField == null || workStatusField.Domain == null)
            {
                return;
            }

            m_WorkStatusCodedValues = new Dictionary<short, string>();

            // The direct cast requires a coded value domain; any other domain type throws
            // InvalidCastException.
            CodedValueDomain statusDomain = (CodedValueDomain)workStatusField.Domain;

            // Codes are read in ascending order, so filter values are added lowest code first. A
            // code that does not fit a signed byte throws, and a repeated code throws on Add.
            foreach (CodedValue workCode in statusDomain.CodedValues.OrderBy(c => c.Code))
            {
                m_WorkStatusCodedValues.Add(Convert.ToSByte(workCode.Code), workCode.Name);

                if (Convert.ToSByte(workCode.Code) >= WorkFeatureCompleteCodedValue)
                {
                    WorkOrderFilterValues.Add(workCode.Name);
                }
            }
        }

        /// <summary>
        /// Gives the work order a fresh count dictionary with a zero entry for each cached code,
        /// discarding any earlier counts. It needs the cache to be loaded, since enumerating a null
        /// cache throws.
        /// </summary>
        private void SetStatusCodedValuesForWorkOrder(WorkOrder workOrder)
        {
            workOrder.WorkCodeCounts = new Dictionary<short, long>();

            foreach (KeyValuePair<short, string> wso in m_WorkStatusCodedValues)
            {
                workOrder.WorkCodeCounts.Add(wso.Key, 0);
            }
        }

        #endregion
    }
}
