/*
 * Keeps the work-order and work-feature lists shown in the tool in step with the active filters
 * and with the outcome of inspection workflows. SetFilteredWorkOrders and SetFilteredWorkFeatures
 * rebuild FilteredWorkOrders and FilteredWorkFeatures from WorkOrders and WorkFeatures, then
 * refresh map visibility. ProcessWorkflowResults applies a saved, completed or deleted workflow to
 * the cached WorkFeature objects and to the selected order's WorkCodeCounts. It then re-runs the
 * filtering and count text, and finally clears the selected feature. The remaining helpers match
 * map features back to loaded orders and features by GlobalID or OBJECTID, evaluate status rules,
 * and enable the multi-edit and helicopter patrol commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using Esri.ArcGISRuntime.Data;
using CyroRex.Models.WorkManagement;
using CyroRex.Extensions;
using static CyroRex.Components.ConfigManager;
using static CyroRex.Components.EFMessenger;
using Newtonsoft.Json;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel:OfflineToolViewModel
    {
        /// <summary>
        /// True when the task type has at least one workflow category lookup or at least one work
        /// order comment lookup entry.
        /// </summary>
        private async Task<bool> WorkFeatureHasWorkflow(Guid workOrderTaskTypeGlobalId)
        {
            var wfPath = m_WorkflowCategoryLookups.Where(iw => iw.WorkOrderTaskTypeGlobalId == workOrderTaskTypeGlobalId);
            var wfPath2 = m_WorkOrderCommentLookups.Where(iw => iw.WorkOrderTaskTypeGlobalId == workOrderTaskTypeGlobalId);
            if (wfPath.Any() || wfPath2.Any())
            {
                return true;
            }

            return false;
        }
        
        // toggle between get all and work status based on work status coded value
        private void SetFilteredWorkOrders()
        {
            // Without status coded values the filter cannot be resolved, so the lists are left
            // unchanged.
            if (m_WorkStatusCodedValues == null) return;

            // Captured before the list is rebuilt, so the selection can be restored if that order
            // passes the status filter.
            var selectedWorkOrder = SelectedWorkOrder;
            
            if (SelectedWorkOrderFilter == FilterAll)
            {
                // The "All" filter copies every work order into a new collection, including orders
                // whose WorkFeatures is null.
                FilteredWorkOrders = new ObservableCollection<WorkOrder>(WorkOrders);
                ClearFilterCommandVisible = false;
            }
            else
            {
                // Stays 0 when no coded value's text equals the filter, in which case only orders
                // with status code 0 are shown.
                short statusCode = 0;

                foreach (var p in m_WorkStatusCodedValues)
                {
                    if (p.Value == SelectedWorkOrderFilter)
                    {
                        statusCode = p.Key;
                        break;
                    }
                }

                // The status filter clears and refills the existing collection instance instead of
                // replacing it, and it leaves out orders whose WorkFeatures is null.
                FilteredWorkOrders.Clear();

                foreach (WorkOrder workOrder in WorkOrders)
                {
                    if (workOrder.WorkFeatures != null && workOrder.StatusCode == statusCode)
                    {
                        FilteredWorkOrders.Add(workOrder);

                        if (workOrder == selectedWorkOrder)
                        {
                            SetSelectedWorkOrder(selectedWorkOrder, false);
                        }
                    }
                }
            }

            // When WorkOrderFilter has entries, the result is narrowed further by matching its
            // "Field" and "Value" entries against each order's JSON field values.
            if (WorkOrderFilter.Count != 0)
            {
                var newVM = new ObservableCollection<WorkOrder>();

                foreach (var workOrder in FilteredWorkOrders)
                {
                    KeyValuePair<string, object> wofkvp = new KeyValuePair<string, object>();
                    string wova = workOrder.WorkOrderJSONFieldValues;

                    if (wova != null)
                    {
                        // JSON text reading "null" in any case is skipped, which leaves the
                        // default pair so the order is dropped. A null string also drops the
                        // order.
                        if (wova.ToUpper() != "NULL")
                        {
                            // Takes the first entry whose key equals the Field name and whose
                            // value's string form equals Value. For example, Field "Crew" and
                            // Value "7" keep an order whose JSON is {"Crew":7}.
                            wofkvp = JsonConvert.DeserializeObject<Dictionary<string, object>>(wova).Where(
                                x => x.Key == WorkOrderFilter["Field"] && x.Value != null && x.Value.ToString() == WorkOrderFilter["Value"]).FirstOrDefault();
                        }

                        // A default pair has a null key, so only a real match adds the order.
                        if (wofkvp.Key != null && wofkvp.Key != string.Empty && wofkvp.Value != null &&
                            wofkvp.Value != (object)string.Empty)
                        {
                            newVM.Add(workOrder);
                        }
                    }
                }

                // The narrowed list replaces FilteredWorkOrders as a new collection, and the clear
                // button for this filter is enabled.
                FilteredWorkOrders = newVM;

                IsWorkOrderFilterClearEnabled = true;
            }
            else
            {
                IsWorkOrderFilterClearEnabled = false;
            }

            // before exit, set work feature visibility
            UpdateMapWithCurrentWorkOrdersAsync();
        }

        /// <summary>
        /// Rebuilds FilteredWorkFeatures from WorkFeatures by applying the point filter and the
        /// completed-feature and patrol-segment settings, then sorts the result by status.
        /// </summary>
        private void SetFilteredWorkFeatures(bool setSelectedWorkFeature)
        {
            var filteredWorkFeatures = WorkFeatures.Select(a => a).ToList();

            // Filters by feature class alias when that setting is on and by layer name otherwise;
            // when there are no settings, layer name is used.
            var setByAlias = ConfigManager.WorkManagementToolSettings != null ? ConfigManager.WorkManagementToolSettings.WorkPointFilterByAlias : false;

            if (SelectedWorkPointFilter != FilterAll)
            {
                filteredWorkFeatures = filteredWorkFeatures.Where(wp => (setByAlias ? wp.FeatureClassAliasName : wp.LayerName) == SelectedWorkPointFilter).ToList();
            }

            // if no work points were found, simply assign an empty collection
            if (filteredWorkFeatures.Count == 0)
            {
                // An empty match returns early, so the counts, the clear button and layer
                // visibility are not refreshed in that case.
                FilteredWorkFeatures = new ObservableCollection<WorkFeature>(filteredWorkFeatures);
                return;
            }
            else
            {
                // Counts are taken before completed features and patrol segments are hidden, so
                // the counts still include them.
                FilteredWorkPointsCount(filteredWorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);

                if (!DisplayCompletedWorkFeatures)
                {
                    // Hiding completed features keeps only features whose status is above 0.
                    filteredWorkFeatures = filteredWorkFeatures.Where(wp => wp.Status > 0).ToList();
                }

                if (HidePatrolSegments)
                {
                    // Walks the list backwards so that removing an item does not shift the indices
                    // still to be visited.
                    for (int i = filteredWorkFeatures.Count - 1; i >= 0; --i)
                    {
                        var wf = filteredWorkFeatures[i];
                        var wot = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == wf.WorkOrderTaskTypeGlobalID);

                        // Removes features whose task type is segmented and creates line geometry;
                        // the geometry name is compared without regard to case.
                        if (wot.NewFeatureGeometryType.ToLower() == "line" && wot.DoSegment)
                        {
                            filteredWorkFeatures.Remove(wf);
                        }
                    }
                }

                ClearFilterCommandVisible = SelectedWorkPointFilter != FilterAll;

                if (setSelectedWorkFeature)
                {
                    // Re-applies the current selection after the list has been rebuilt.
                    SetSelectedWorkFeature(SelectedWorkFeature);
                }

                // orders list by status, highest first
                filteredWorkFeatures = filteredWorkFeatures.OrderByDescending(i => i.Status).ToList();

                // Assigns a new collection rather than updating the old one.
                FilteredWorkFeatures = new ObservableCollection<WorkFeature>(filteredWorkFeatures);
            }
            
            // Only reached when at least one feature matched the point filter.
            SetWorkFeatureLayerVisibility();
        }

        /// <summary>
        /// Applies a workflow's outcome to cached work features. A saved and completed result marks
        /// each feature complete and moves its count. A saved but incomplete result copies the
        /// result, comment, attachment and circuit values. A deletion decrements the count and
        /// removes the selected feature. Exceptions are not caught here, but the finally block
        /// still runs.
        /// </summary>
        private void ProcessWorkflowResults(List<Feature> workFeatures, WorkFlowResults workFlowResults)
        {
            try
            {
                if (workFlowResults.Saved)
                {
                    if (workFlowResults.Completed)
                    {
                        foreach (Feature feature in workFeatures)
                        {
                            // GetWorkFeature throws when the OBJECTID is not in the selected
                            // order, which stops processing of the remaining features.
                            var wf = GetWorkFeature(feature);
                            var wot = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == wf.WorkOrderTaskTypeGlobalID);

                            if (wf != null)
                            {
                                // Update counts for selected work order
                                SelectedWorkOrder.WorkCodeCounts[wf.Status] = SelectedWorkOrder.WorkCodeCounts[wf.Status] - 1;

                                // The decrement above uses the status from before completion, and
                                // this increment uses the complete code; wf.Status only changes
                                // afterwards. For example, counts {2:5, complete:3} become {2:4,
                                // complete:4}.
                                SelectedWorkOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue] = SelectedWorkOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue] + 1;

                                // The completion date attribute must hold a DateTime. It is read
                                // into a DateTimeOffset and converted to local time for the cached
                                // feature.
                                DateTimeOffset completionDateTimeOffset = (DateTime) feature.Attributes[WorkOrderPoint_Completion_Date];
                                
                                wf.CompletionDate = completionDateTimeOffset.ToLocalDateTime();

                                // Update UI for selected work feature if visible
                                if (SelectedWorkFeature != null)
                                {
                                    // The selected feature shown in the panel gets the current
                                    // time and user name, not the stored attribute date.
                                    SelectedWorkFeature.Status = WorkFeatureCompleteCodedValue;
                                    SelectedWorkFeature.StatusDescription = m_WorkStatusCodedValues[WorkFeatureCompleteCodedValue];
                                    SelectedWorkFeature.CompletionDate = DateTime.Now;
                                    SelectedWorkFeature.EmployeeName = ApplicationManager.SessionManager.UserName;
                                }

                                // if we can complete WF then update the values in the wf attribute panel that gets refreshed
                                // on its own 
                                if (SelectedWorkOrder.IncludeCompletedWorkFeatures)
                                {
                                    // The cached feature is marked complete only when the order
                                    // includes completed features. Deleting it stays allowed only
                                    // if its task type can both delete features and edit completed
                                    // work.
                                    wf.Status = WorkFeatureCompleteCodedValue;
                                    wf.StatusDescription = m_WorkStatusCodedValues[wf.Status];
                                    wf.AllOkEnabled = false;
                                    wf.CompleteWorkFeatureEnabled = false;
                                    wf.IsDeleteWorkFeatureEnabled = wot.CanDeleteWorkFeatures && wot.CanEditCompletedWork;
                                }

                                // Update UI visibility
                                SetWorkFeatureListVisibility();

                                // Refresh the filtered list so newley completed work feature display in proper order
                                SetFilteredWorkFeatures(true);

                                // The count text and filtered counts are recomputed for each
                                // feature inside the loop.
                                SetCountText(SelectedWorkOrder);

                                FilteredWorkPointsCount(SelectedWorkOrder.WorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);
                            }
                        }

                        // When several features were processed, no graphic stays selected on the
                        // map; a single feature is re-selected.
                        if (workFeatures.Count() > 1)
                        {
                            DeselectGraphic();
                        }
                        else
                        {
                            SelectGraphic(workFeatures[0]);
                        }
                    }
                    else // Forms saved but not completed so needs another inspection so update results column
                    {
                        foreach (Feature feature in workFeatures)
                        {
                            var wf = GetWorkFeature(feature);

                            if (feature != null)
                            {
                                // Each count is copied only if the cached feature already has that
                                // attribute.
                                if (wf.GeodatabaseFeature.Attributes.ContainsKey(WorkOrderPoint_Result_Count))
                                {
                                    wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Result_Count] = feature.Attributes[WorkOrderPoint_Result_Count];
                                }

                                if (wf.GeodatabaseFeature.Attributes.ContainsKey(WorkOrderPoint_Comment_Count))
                                {
                                    wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Comment_Count] = feature.Attributes[WorkOrderPoint_Comment_Count];
                                }

                                if (wf.GeodatabaseFeature.Attributes.ContainsKey(WorkOrderPoint_Attachment_Count))
                                {
                                    wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Attachment_Count] = feature.Attributes[WorkOrderPoint_Attachment_Count];
                                }

                                // need to update this on the fly, otherwise it won't update until next launch ...
                                wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Circuit_Id] = feature.Attributes[WorkOrderPoint_Circuit_Id];

                                // Looks up the task type from the feature's stored task type
                                // GlobalID attribute, which is cast directly to Guid.
                                var wot = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)wf.GeodatabaseFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);

                                // Completion is offered only when the workflow produced results.
                                // One-click all-OK is offered only when completion is not offered
                                // and the task type allows it.
                                wf.CompleteWorkFeatureEnabled = workFlowResults.HasResults;

                                wf.AllOkEnabled = !wf.CompleteWorkFeatureEnabled && GetOneClickCompleteEnabledForType(wot.GlobalId);
                            }
                        }

                        SetCountText(SelectedWorkOrder);

                        FilteredWorkPointsCount(SelectedWorkOrder.WorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);

                        if (workFeatures.Count() > 1)
                        {
                            DeselectGraphic();
                        }
                    }
                }
                else if (workFlowResults.WorkFeatureDeleted)
                {
                    // Only the first feature is treated as deleted.
                    var feature = workFeatures.ElementAt(0);

                    // Update counts for selected work order
                    SelectedWorkOrder.WorkCodeCounts[Convert.ToSByte(feature.Attributes[WorkOrderPoint_Status].ToString())] =
                        SelectedWorkOrder.WorkCodeCounts[Convert.ToSByte(feature.Attributes[WorkOrderPoint_Status].ToString())] - 1;

                    // If deleted feature still in selection list then clear work feature and return
                    if (SelectedWorkFeature != null)
                    {
                        // Update UI
                        this.WorkFeatures.Remove(SelectedWorkFeature);
                        // Removes the selected feature from both the full list and the filtered
                        // list.
                        this.FilteredWorkFeatures.Remove(SelectedWorkFeature);
                        SetWorkFeatureListVisibility();
                    }

                    // Update counts display
                    SetCountText(SelectedWorkOrder);
                    FilteredWorkPointsCount(SelectedWorkOrder.WorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);
                }
            }
            finally
            {
                // Runs on every path, including exceptions, so the complete-work-order state is
                // refreshed and the feature selection cleared each time.
                SetCompleteWorkOrderEnabled(SelectedWorkOrder);
                SetSelectedWorkFeature(null);
            }
        }

        /// <summary>
        /// Finds the cached work feature in the selected order by OBJECTID. The attribute is parsed
        /// as a 32-bit integer, so a value outside that range throws, and a missing match also
        /// throws.
        /// </summary>
        private WorkFeature GetWorkFeature(Feature feature)
        {
            long objectId = Convert.ToInt32(feature.Attributes["OBJECTID"].ToString());
            var workFeature = SelectedWorkOrder.WorkFeatures.FirstOrDefault(a => a.ObjectId == objectId);

            if (workFeature == null)
            {
                throw new Exception("Could not process workflow results: work feature not found.");
            }

            return workFeature;
        }

        /// <summary>
        /// Matches order and feature GlobalIDs by their string forms. If the order is loaded but
        /// the feature is not among its WorkFeatures, the order is reloaded from the work
        /// geodatabase and searched once more. Returns null when there is no such order or the
        /// feature is still not found.
        /// </summary>
        public async Task<WorkFeature> GetWorkFeatureFromWorkOrders(Feature feature)
        {
            WorkFeature wf = null;

            var workFeatureGlobalId = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID].ToString();
            var workOrderGlobalId = feature.Attributes["WORK_ORDER_GLOBALID"].ToString();

            var workOrder = this.WorkOrders.FirstOrDefault(wo => wo.GlobalId.ToString() == workOrderGlobalId);

            if (workOrder != null)
            {
                wf = workOrder.WorkFeatures.Where(x => x.GlobalId.ToString() == workFeatureGlobalId).FirstOrDefault();

                if (wf == null && workOrder != null)
                {
                    await LoadWorkOrder(m_WorkGeodatabase, workOrder, true);
                    wf = workOrder.WorkFeatures.FirstOrDefault(x => x.GlobalId.ToString() == workFeatureGlobalId);
                }
            }

            return wf;
        }

        private void SetWorkFeatureListVisibility()
        {
            // When the selected order has no work features left, its WorkFeatures becomes null and
            // the panel switches from points back to orders. A null list also keeps the order out
            // of status-filtered lists in SetFilteredWorkOrders.
            if (SelectedWorkOrder.WorkFeatures.Count == 0)
            {
                SelectedWorkOrder.WorkFeatures = null;

                if (WorkPointsVisible)
                {
                    WorkOrdersVisible = true;
                    WorkPointsVisible = false;
                }
            }
        }

        private void FindWorkFeature(Feature workFeature)
        {

            var ft = (GeodatabaseFeatureTable)workFeature.FeatureTable;

            // Stays true when no match is found.
            m_ZoomToExtent = true; // reset every time ...

            //need to find work feature and select it ...
            foreach (var wo in WorkOrders)
            {
                if (wo.WorkFeatures != null)
                {
                    foreach (var wf in wo.WorkFeatures)
                    {
                        var workFeatureGlobalId = wf.GeodatabaseFeature.Attributes[WorkOrderPoint_GlobalID].ToString();

                        // The first feature with the same GlobalID, searched across all loaded
                        // orders, wins.
                        if (workFeatureGlobalId == workFeature.Attributes[WorkOrderPoint_GlobalID].ToString())
                        {
                            // Zooming is turned off only while the order is selected, then
                            // restored before the feature itself is selected.
                            m_ZoomToExtent = false;

                            SetSelectedWorkOrder(wo, false);
                            m_ZoomToExtent = true;
                            // WorkFeatures is read from SelectedWorkOrder after
                            // SetSelectedWorkOrder has run.
                            WorkFeatures = SelectedWorkOrder.WorkFeatures;
                            SetSelectedWorkFeature(wf);

                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects the first loaded order whose GlobalId string equals the feature's work order
        /// GlobalID attribute; nothing changes when none matches.
        /// </summary>
        private void FindWorkOrder(Feature workFeature)
        {
            foreach (var wo in WorkOrders)
            {
                if (wo.GlobalId.ToString() == workFeature.Attributes[WorkOrderPoint_WorkOrder_GlobalID].ToString())
                {
                    SetSelectedWorkOrder(wo, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the loaded order that owns the feature, using the same string match as
        /// FindWorkOrder, or null when none matches.
        /// </summary>
        private WorkOrder GetWorkOrder(Geodatabase geodatabase, Feature workFeature)
        {
            foreach (var wo in WorkOrders)
            {
                if (wo.GlobalId.ToString() == workFeature.Attributes[WorkOrderPoint_WorkOrder_GlobalID].ToString())
                {
                    return wo;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the work order type GlobalID of the feature's order by querying the WorkOrder
        /// table in the feature's own geodatabase.
        /// </summary>
        private async Task<Guid> GetWorkOrderTypeGlobalId(Feature workFeature)
        {
            var table = m_LocalGDBStallion.GetGeodatabaseFeatureTable(((GeodatabaseFeatureTable)workFeature.FeatureTable).Geodatabase, nameof(WorkOrder));

            if (table == null)
            {
                throw new Exception("Unable to find work order table in geodatabase ...");
            }

            var workOrderGlobalIdField = table.GlobalIdField;

            // Falls back to the WorkOrder_GlobalID field name when the table reports no GlobalID
            // field.
            if (String.IsNullOrEmpty(workOrderGlobalIdField))
            {
                workOrderGlobalIdField = WorkOrder_GlobalID;
            }

            // Builds a where clause with the GUID upper-cased, wrapped in braces and with single
            // quotes doubled. For example, an attribute "ab12-cd" gives "<field> = '{AB12-CD}'".
            var workOrderCriteria =
                workOrderGlobalIdField + " = '{" + workFeature.Attributes[WorkOrderPoint_WorkOrder_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";

            var workOrders = await m_LocalGDBStallion.QueryFeatureTable(table, workOrderCriteria);

            // Exactly one order must match; zero or several matches throw.
            if (workOrders.Count() != 1)
            {
                throw new Exception("Error finding selected work order ...");
            }

            var workOrderFeature = workOrders.ElementAt(0); // we got our one and only ...

            var workOrderWorkOrderTypeGlobalId = (Guid)workOrderFeature.Attributes[WorkOrder_WorkOrderType_GlobalID];

            return workOrderWorkOrderTypeGlobalId;
        }

        /// <summary>
        /// A feature is active when its status value is above WorkFeatureStatus.NotActive.
        /// </summary>
        private bool IsWorkFeatureActive(Feature workFeature)
        {
            if (Convert.ToSByte(workFeature.Attributes[WorkOrderPoint_Status]) > (short)WorkFeatureStatus.NotActive)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A feature is read-only only when its status equals NotActive and its task type forbids
        /// editing completed work.
        /// </summary>
        private bool IsReadOnly(Feature workFeature, WorkOrderTaskType wott)
        {
            if ((Convert.ToSByte(workFeature.Attributes[WorkOrderPoint_Status]) == (short)WorkFeatureStatus.NotActive) && (!wott.CanEditCompletedWork))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enables the multi-edit command when any task type of the selected order's work order
        /// type allows editing multiple features. With no selected order, the command is disabled.
        /// </summary>
        private void SetEditMultipleWorkFeatures()
        {
            if (SelectedWorkOrder == null)
            {
                EditMultipleWorkFeaturesCommand.IsEnabled = false;
                return;
            }

            var wot = GetWorkOrderTypeForWorkOrder(SelectedWorkOrder);

            foreach (var taskType in GetWorkOrderTaskTypesForWorkOrderType(wot))
            {
                if (taskType.EditMultipleFeatures)
                {
                    EditMultipleWorkFeaturesCommand.IsEnabled = true;
                    return;
                }
            }

            EditMultipleWorkFeaturesCommand.IsEnabled = false;
        }

        /// <summary>
        /// The task types of the selected order's type that allow editing multiple features.
        /// </summary>
        private List<WorkOrderTaskType> MultiEditWorkOrderTaskTypes()
        {
            var wot = GetWorkOrderTypeForWorkOrder(SelectedWorkOrder);

            return GetWorkOrderTaskTypesForWorkOrderType(wot).Where(taskType => taskType.EditMultipleFeatures).ToList();
        }


        /// <summary>
        /// With no selected order, the panel counts as open; otherwise the task type's own setting
        /// is used. First throws for an unknown task type GlobalID.
        /// </summary>
        private bool AttributePanelOpen(Guid workOrderTaskTypeGlobalId)
        {
            if (SelectedWorkOrder == null) return true;

            return m_WorkOrderTaskTypes.First(w => w.GlobalId == workOrderTaskTypeGlobalId).AttributePanelOpen;
        }

        // is helicopter patrol command available
        private async Task SetHelicopterPatrolAvailability()
        {
            try
            {
                if( WorkOrders == null)
                {
                    HelicopterPatrolCommand.IsEnabled = false;
                    return;
                }

                // A running patrol, indicated by a non-blank circuit id, is stopped before
                // availability is checked again.
                if (!string.IsNullOrWhiteSpace(HelicopterPatrolCircuitId))
                {
                    HelicopterPatrolStop(null);
                }

                QueryParameters queryParameters = new QueryParameters();

                queryParameters.ReturnGeometry = false;
                // Selects work points that have a non-empty circuit id and a status above 0,
                // without geometry, since only attributes are read.
                queryParameters.WhereClause = WorkOrderPoint_Circuit_Id + " IS NOT NULL AND " + WorkOrderPoint_Circuit_Id + " != '' AND " + WorkOrderPoint_Status + " > 0";

                if (m_WorkGeodatabase != null)
                {
                    var gdbWorkPoints =
                        m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
                    var wpsWithCircuitIds = await gdbWorkPoints.QueryFeaturesAsync(queryParameters);
                    foreach (var feature in wpsWithCircuitIds)
                    {
                        // The command is enabled by the first such point that belongs to a loaded
                        // work order. If none does, or there is no work geodatabase, IsEnabled
                        // keeps its previous value.
                        if (WorkOrders.FirstOrDefault(a => a.GlobalId == (Guid) feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID]) != null)
                        {
                            HelicopterPatrolCommand.IsEnabled = true;
                            return;

                        }
                    }

                    return;

                }
            }
            catch (Exception err)
            {
                // Errors are logged and shown rather than rethrown.
                nlogLogger.Error(err,err.StackTrace);
                err.ShowAndLogExceptions();
            }
        }

    }
}
