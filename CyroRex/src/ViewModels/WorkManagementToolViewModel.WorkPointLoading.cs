/*
 * Fills a work order's feature list from the local work geodatabase, starting with its point
 * features. LoadWorkItems disposes and clears the previous features, then awaits the point, line
 * and polygon loaders in that order; each loader appends to the same WorkFeatures collection, and
 * the order is then marked as loaded. LoadWorkPoints queries the point rows for the order and
 * relies on the shared status-domain cache and the order's WorkCodeCounts being prepared before
 * its loop. It counts every point by status and turns the listed ones into WorkFeature items,
 * whose action flags come from the task type, the point's results and the order's status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using Xamarin.Forms;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Math = System.Math;
using CyroRex.Components;
using CyroRex.Interfaces;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Methods
        /// <summary>
        /// Rebuilds the list from scratch on each call, so it holds only what the three loaders
        /// find now. Features end up grouped by geometry kind, points first, then lines, then
        /// polygons, because each loader is awaited before the next starts and each one only
        /// appends. WorkFeaturesLoaded is set after all three return; the point and polygon loaders
        /// catch their own exceptions, so a failed query in either of them still ends with the flag
        /// set.
        /// </summary>
        private async Task LoadWorkItems(WorkOrder workOrder, Geodatabase geodatabase)
        {
            // Creates the collection when it is missing, so that Clear below and the loaders' Add
            // calls have a target.
            if (workOrder.WorkFeatures == null)
                workOrder.WorkFeatures = new ObservableCollection<WorkFeature>();

            // Disposal is requested while the previous features are still in the collection,
            // before Clear removes them.
            workOrder.DisposeWorkFeatures();
            workOrder.WorkFeatures.Clear();

            // Awaited one after another, so the loaders never add to WorkFeatures at the same
            // time.
            await LoadWorkPoints(workOrder, m_WorkGeodatabase);
            await LoadWorkLines(workOrder, m_WorkGeodatabase);
            await LoadWorkPolygons(workOrder, m_WorkGeodatabase);
            workOrder.WorkFeaturesLoaded = true;
        }


        /// <summary>
        /// Queries this order's WorkOrderPoint rows and appends one WorkFeature per row whose
        /// status is above the complete value, or equal to it when the order includes completed
        /// features. Every row is counted in WorkCodeCounts, whether or not it is listed. Any
        /// exception stops the loop, keeps the features already added, and is logged and shown.
        /// </summary>
        private async Task LoadWorkPoints(WorkOrder workOrder, Geodatabase geodatabase)
        {
            try
            {
                var workPointTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(geodatabase, "WorkOrderPoint");
                // Matches the order's GlobalId upper-cased inside braces. For example, a GlobalId
                // of 1a2b3c4d-0000-0000-0000-00000000000e gives <field> =
                // '{1A2B3C4D-0000-0000-0000-00000000000E}'. The doubled braces in the interpolated
                // string produce literal braces.
                var workOrderMaster = $"{WorkOrderPoint_WorkOrder_GlobalID} = '{{{workOrder.GlobalId.ToString().ToUpper()}}}'";
                // The two sort keys apply in list order, so rows arrive grouped by feature class
                // name and, within each class, in sort-value order. WorkFeatures keeps that order
                // because rows are appended as they are read.
                var workOrderFeaturesOrder = new OrderBy(WorkOrderPoint_FeatureClass_Name, SortOrder.Ascending);
                var workOrderFeaturesSort = new OrderBy(WorkOrderPoint_Sort_Value, SortOrder.Ascending);
                var orderByExpressions = new List<OrderBy>();
                orderByExpressions.Add(workOrderFeaturesOrder);
                orderByExpressions.Add(workOrderFeaturesSort);
                var workPoints = await m_LocalGDBStallion.QueryFeatureTable(workPointTable, workOrderMaster, orderByExpressions);

                // Fills the shared code-to-name cache from this table's status domain, but only on
                // the first call that finds such a domain; later calls return at once.
                SetStatusCodedValues(workPointTable);
                // Replaces WorkCodeCounts with a new dictionary that holds zero for each cached
                // code. This must run before the loop, which only increments existing keys.
                SetStatusCodedValuesForWorkOrder(workOrder);

                if (workPoints.Any())
                {
                    foreach (var point in workPoints)
                    {
                        // The status text is converted to a signed byte, so non-numeric text or a
                        // value outside -128 to 127 throws and ends the load in the catch.
                        var statusCode = Convert.ToSByte(point.Attributes[WorkOrderPoint_Status].ToString());

                        // Counting happens before the branch, so points below the complete value
                        // are counted even though they are never listed. A status that is not a
                        // key of the domain makes this increment throw.
                        workOrder.WorkCodeCounts[statusCode]++;
                        
                        // A status above WorkFeatureCompleteCodedValue is treated as open work and
                        // always listed. If that value were 1, a point with status 3 would be
                        // listed here, status 1 would be listed only by the branch below when
                        // completed features are included, and status 0 would only be counted.
                        if (statusCode > WorkFeatureCompleteCodedValue)
                        {
                            var hasGPS = HasWorkPointGotResults(point);
                            var layerName = GetFeatureLayerName(point);
                            var status = Convert.ToSByte(point.Attributes[WorkOrderPoint_Status].ToString());
                            var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                            // workOrderTaskType is null when no task type matches the point's id;
                            // the options that depend on the task type then stay disabled.
                            var workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == workOrderTaskType?.GlobalId && w.FeatureClassName == layerName);

                            var workFeature = new WorkFeature();
                            workFeature.WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID;
                            workFeature.LayerName = layerName;
                            // The display name falls back in order: the alias from the matching
                            // feature class reference, else the layer name, else an empty string.
                            workFeature.FeatureClassAliasName = workOrderFeatureClassRef is null || workOrderFeatureClassRef.FeatureClassAliasName is null ? (string.IsNullOrEmpty(workFeature.LayerName) ? string.Empty : workFeature.LayerName) : workOrderFeatureClassRef.FeatureClassAliasName;
                            workFeature.ObjectId = Convert.ToInt32(point.Attributes[workPointTable.ObjectIdField].ToString());
                            workFeature.GlobalId = (Guid)point.Attributes[workPointTable.GlobalIdField];
                            workFeature.DisplayValue = point.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : point.Attributes[WorkOrderPoint_Display_Value].ToString();
                            workFeature.Status = status;
                            // The description comes from the domain cache, so the status must be
                            // one of the domain's codes.
                            workFeature.StatusDescription = m_WorkStatusCodedValues[status];

                            // Missing dates become sentinels: DateTime.MinValue for creation and
                            // DateTime.MaxValue for completion. Present dates are converted to
                            // local time.
                            workFeature.CreationDate = point.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)point.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime();
                            workFeature.CompletionDate = point.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)point.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime();
                            workFeature.EmployeeName = point.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : point.Attributes[WorkOrderPoint_Employee_Name].ToString();
                            // Completing is offered only when the point already has results and
                            // its status is not the configured complete code. One-click All OK
                            // below covers the opposite case and is offered only when there are no
                            // results yet.
                            workFeature.CompleteWorkFeatureEnabled = hasGPS && (!(status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode));
                            workFeature.IsDeleteWorkFeatureEnabled = workOrderTaskType != null && workOrderTaskType.CanDeleteWorkFeatures;
                            // All OK also needs a matched task type with one-click completion
                            // enabled.
                            workFeature.AllOkEnabled = !hasGPS && workOrderTaskType != null && GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId) && (!(status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode));
                            workFeature.CircuitId = point.Attributes[WorkOrderPoint_Circuit_Id] == null ? string.Empty : point.Attributes[WorkOrderPoint_Circuit_Id].ToString();
                            // Awaited for each point, so rows are processed one at a time in query
                            // order.
                            workFeature.EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                            workFeature.GeodatabaseFeature = point;

                            workFeature.WorkOrderTaskTypeGlobalID = (Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID];
                            workFeature.SymbolField = point.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : point.Attributes[WorkOrderPoint_Symbol_Field].ToString();
                            workFeature.FeatureClassName = point.Attributes[WorkOrderPoint_FeatureClass_Name] == null ? string.Empty : point.Attributes[WorkOrderPoint_FeatureClass_Name].ToString();

                            // A work order already at the configured complete code locks its
                            // features. Complete, All OK and delete are switched off whatever was
                            // computed above, while edit keeps its workflow-based value.
                            if (workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                            {
                                workFeature.CompleteWorkFeatureEnabled = false;
                                workFeature.AllOkEnabled = false;
                                workFeature.IsDeleteWorkFeatureEnabled = false;
                            }
                            
                            workOrder.WorkFeatures.Add(workFeature);
                        }
                        else if (workOrder.IncludeCompletedWorkFeatures)
                        {
                            // Only rows exactly at the complete value reach this branch; rows
                            // below it are never listed.
                            if (statusCode == WorkFeatureCompleteCodedValue)
                            {
                                var hasGPS = HasWorkPointGotResults(point);
                                var layerName = GetFeatureLayerName(point);
                                var status = Convert.ToSByte(point.Attributes[WorkOrderPoint_Status].ToString());
                                var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                                var workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == workOrderTaskType?.GlobalId && w.FeatureClassName == layerName);

                                var workFeature = new WorkFeature();
                                workFeature.WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID;
                                workFeature.LayerName = layerName;
                                workFeature.FeatureClassAliasName = workOrderFeatureClassRef is null || workOrderFeatureClassRef.FeatureClassAliasName is null ? (string.IsNullOrEmpty(workFeature.LayerName) ? string.Empty : workFeature.LayerName) : workOrderFeatureClassRef.FeatureClassAliasName;
                                workFeature.ObjectId = Convert.ToInt32(point.Attributes[workPointTable.ObjectIdField].ToString());
                                workFeature.GlobalId = (Guid)point.Attributes[workPointTable.GlobalIdField];
                                workFeature.DisplayValue = point.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : point.Attributes[WorkOrderPoint_Display_Value].ToString();
                                // Status is set from the constant, which equals the row's status
                                // in this branch.
                                workFeature.Status = WorkFeatureCompleteCodedValue;
                                workFeature.StatusDescription = m_WorkStatusCodedValues[status];

                                workFeature.CreationDate = point.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)point.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime();
                                workFeature.CompletionDate = point.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)point.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime();
                                workFeature.EmployeeName = point.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : point.Attributes[WorkOrderPoint_Employee_Name].ToString();
                                // This compares against the configured complete code, a setting
                                // separate from the WorkFeatureCompleteCodedValue used to choose
                                // this branch.
                                workFeature.CompleteWorkFeatureEnabled = hasGPS && (!(status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode));
                                // Deleting a completed point needs the task type to allow both
                                // editing completed work and deleting features. All OK is never
                                // offered for completed rows.
                                workFeature.IsDeleteWorkFeatureEnabled = workOrderTaskType != null && workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures;
                                workFeature.AllOkEnabled = false;
                                workFeature.CircuitId = point.Attributes[WorkOrderPoint_Circuit_Id] == null ? string.Empty : point.Attributes[WorkOrderPoint_Circuit_Id].ToString();
                                workFeature.EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
                                workFeature.GeodatabaseFeature = point;

                                workFeature.WorkOrderTaskTypeGlobalID = (Guid)point.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID];
                                workFeature.SymbolField = point.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : point.Attributes[WorkOrderPoint_Symbol_Field].ToString();
                                workFeature.FeatureClassName = point.Attributes[WorkOrderPoint_FeatureClass_Name] == null ? string.Empty : point.Attributes[WorkOrderPoint_FeatureClass_Name].ToString();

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
                // Logs the error with its stack trace, then shows it. The method then returns
                // normally, so LoadWorkItems goes on to lines and polygons.
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion

    }
}
