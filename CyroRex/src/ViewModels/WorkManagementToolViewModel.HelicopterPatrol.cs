/*
 * Runs a helicopter patrol over one circuit as part of the work management view model.
 * SetHelicopterPatrol queries the WorkOrderPoint table for the circuit and builds one ad-hoc work
 * order from the open points it finds. It stores that order in HPWorkOrder and makes it the only
 * filtered order. HelicopterPatrolRemainingAllOk reads HelicopterPatrolCircuitId and HPWorkOrder,
 * blocks on features still needing a photo, and asks for confirmation. It then writes completed
 * status back to the geodatabase and calls HelicopterPatrolStop, which clears the circuit,
 * restores the command and filter flags set at the start, and rebuilds the normal order list and
 * map.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Esri.ArcGISRuntime.UI;
using System.Linq;
using Xamarin.Essentials;
using Esri.ArcGISRuntime.Portal;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Switches the view into patrol mode for circuitId and replaces the filtered list with a
        /// single order built from that circuit's open work points. The current first item of
        /// WorkOrders supplies the work order type, so WorkOrders must hold at least one order when
        /// this runs.
        /// </summary>
        private async Task SetHelicopterPatrol(string circuitId)
        {
            HelicopterPatrolCircuitId = circuitId;

            // Enable states are the reverse of those set in HelicopterPatrolStop, so only one of
            // start or stop is available at a time.
            HelicopterPatrolRemainingAllOkCommand.IsEnabled = true;

            HelicopterPatrolCommand.IsEnabled = false;
            HelicopterPatrolStopCommand.IsEnabled = true;
            HelicopterPatrolVisible = true;
            HelicopterPatrolsLoaded = false;
            CompleteMultipleWorkFeaturesCommand.IsEnabled = false;

            DisplayCurrentWorkOrdersOnly = true;
            // Filter visibility comes from configuration each time, the same values
            // HelicopterPatrolStop reapplies.
            WorkOrderFilterVisible = ConfigManager.WorkManagementToolSettings.WorkOrderFilterVisible;
            EmphasizeMyWorkVisible = ConfigManager.WorkManagementToolSettings.EmphasizeMyWorkVisible;
            DisplayCurrentWorkOrdersOnlyVisible = ConfigManager.WorkManagementToolSettings.DisplayCurrentWorkOrdersOnlyVisible;

            var tempWorkOrders = new ObservableCollection<WorkOrder>();
            
            // Single quotes in the circuit id are doubled for the SQL literal, so a circuit "A'1"
            // gives the clause field='A''1'.
            var qp = new QueryParameters()
            {
                ReturnGeometry = true,
                WhereClause = WorkOrderPoint_Circuit_Id + "='" + HelicopterPatrolCircuitId?.Replace("'", "''") + "'"
            };

            var workPointTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");

            var totalEnveloped = new List<Feature>();
            var globalIds = new List<Guid>();
            // Holds the last non-null work order GlobalID seen in the loop, which becomes the
            // patrol order's GlobalId.
            var globalId = new Guid();

            IsBusy = true;
            BusyContent = "Finding work orders for circuit ...";
            var features = await workPointTable.QueryFeaturesAsync(qp);

            // First pass collects the features that have geometry for the zoom extent and the
            // distinct work order GlobalIDs; features are kept in query order.
            foreach (var feature in features)
            {
                if(feature.Geometry != null)
                {
                    totalEnveloped.Add(feature);
                }

                if(feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID] != null)
                {
                    globalId = (Guid)feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID];
                    
                    if (!globalIds.Contains(globalId))
                    {
                        globalIds.Add(globalId);
                    }
                }
            }

            WorkOrder selectedWorkOrder = WorkOrders.FirstOrDefault();
            var existingFeature = selectedWorkOrder.GeodatabaseFeature;

            Geometry extent = null;
            // With no geometries the extent stays null, no zoom happens and the patrol order gets
            // a null geometry.
            if (totalEnveloped.Any())
            {
                // Union merges every point geometry into one geometry, which then drives both the
                // map zoom and the order's geometry.
                extent = GeometryEngine.Union(totalEnveloped.Select(feature => feature.Geometry));
                EFUtils.IntelligentMapZoom(extent, ConfigManager.WorkManagementToolSettings.ZoomScale, false);
            }

            // The patrol order is built in memory and not written to a table. It is tagged with
            // the circuit in its description and display fields, marked ad hoc and assigned to all
            // workers.
            var workOrder = new WorkOrder();
            workOrder.Geometry = extent;
            workOrder.GlobalId = globalId;

            workOrder.AreaDescription = "CircuitID: " + circuitId;
            workOrder.CreationDate = DateTime.Now;
            workOrder.ScheduledStartDate = DateTime.Now;
            workOrder.ScheduledFinishDate = DateTime.Now;
            workOrder.SourceWorkId = circuitId;
            workOrder.StatusCode = 1;
            workOrder.StatusDescription = "CircuitID: " + circuitId;
            workOrder.WorkOrderTypeGlobalID = selectedWorkOrder.WorkOrderTypeGlobalID;
            workOrder.IsAdhoc = true;
            workOrder.AssignmentList = AllWorkersUserName;
            workOrder.WorkOrderDisplayFieldValue1 = "CircuitID: " + circuitId;
            // JSON-like text uses single quotes, for example {'DISPLAYFIELD':'CircuitID: 12'} for
            // circuit 12.
            workOrder.WorkOrderJSONFieldValues = "{'DISPLAYFIELD':'CircuitID: " + circuitId + "'}";
            // Display fields and units are copied from the type that matches the selected order's
            // type GlobalID.
            var mappedWorkOrderType = m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == workOrder.WorkOrderTypeGlobalID);
            workOrder.WorkOrderTypeDisplayField1 = mappedWorkOrderType.DisplayField1;
            workOrder.WorkOrderTypeDisplayField2 = mappedWorkOrderType.DisplayField2;
            workOrder.WorkOrderTypeDisplayField3 = mappedWorkOrderType.DisplayField3;
            workOrder.WorkOrderTypeUnits = mappedWorkOrderType.Units;
            workOrder.WorkOrderTypeDescription = "Helicopter Patrols: " + circuitId;

            // Clears the visible list before loading; it is replaced wholesale with tempWorkOrders
            // further down.
            FilteredWorkOrders.Clear();

            var previousBusyContent = BusyContent;
            var isPreviousIsBusy = IsBusy;
            // Busy text and flag are restored in finally, so they are reset even if building a
            // work feature throws.
            try
            {
                IsBusy = true;
                BusyContent = "Loading work features for " + workOrder.AreaDescription + "...";

                if (features.Any())
                {
                    if (workOrder.WorkFeatures == null)
                        workOrder.WorkFeatures = new ObservableCollection<WorkFeature>();

                    foreach (var feature in features)
                    {
                        // Only points whose status code is greater than
                        // WorkFeatureCompleteCodedValue are added; points at or below that code
                        // are left out of the patrol.
                        if (Convert.ToSByte(feature.Attributes[WorkOrderPoint_Status].ToString()) > WorkFeatureCompleteCodedValue)
                        {
                            var workPointGotResults = HasWorkPointGotResults(feature);

                            var layerName = GetFeatureLayerName(feature);
                            var status = Convert.ToSByte(feature.Attributes[WorkOrderPoint_Status].ToString());
                            var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (System.Guid)feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);

                            // Null attributes fall back to empty strings, creation dates to
                            // DateTime.MinValue and completion dates to DateTime.MaxValue.
                            // Complete is offered only when the point already has results and its
                            // status is not the configured complete code. All OK is offered only
                            // when it has no results, one-click completion is on for its task
                            // type, and the status is not the complete code. Editing awaits a
                            // workflow lookup per feature.
                            var workFeature = new WorkFeature()
                            {
                                WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                LayerName = layerName,
                                ObjectId = Convert.ToInt32(feature.Attributes[((ArcGISFeatureTable)workPointTable).ObjectIdField].ToString()),
                                GlobalId = (System.Guid)feature.Attributes[((ArcGISFeatureTable)workPointTable).GlobalIdField],
                                DisplayValue = feature.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Display_Value].ToString(),
                                Status = status,
                                StatusDescription = m_WorkStatusCodedValues[status],
                                CreationDate = feature.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)feature.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime(),
                                CompletionDate = feature.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)feature.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime(),
                                EmployeeName = feature.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Employee_Name].ToString(),
                                CompleteWorkFeatureEnabled = workPointGotResults && !(status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode),
                                IsDeleteWorkFeatureEnabled = workOrderTaskType.CanDeleteWorkFeatures,
                                AllOkEnabled = !workPointGotResults && GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId) && !(status == ConfigManager.WorkManagementToolSettings.CompleteWorkCode),
                                CircuitId = feature.Attributes[WorkOrderPoint_Circuit_Id] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Circuit_Id].ToString(),
                                EditWorkFeatureEnabled = await WorkFeatureHasWorkflow((System.Guid)feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]),
                                GeodatabaseFeature = feature,
                                WorkOrderTaskTypeGlobalID = (System.Guid)feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID],
                                SymbolField = feature.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Symbol_Field].ToString(),
                                SortValue = feature.Attributes[WorkOrderPoint_Sort_Value] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Sort_Value].ToString(),
                                FeatureClassName = feature.Attributes[WorkOrderPoint_FeatureClass_Name] == null ? string.Empty : feature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString()
                            };

                            workOrder.WorkFeatures.Add(workFeature);
                        }
                    }
                }

                // Sorts by SortValue as strings in descending order, so "9" comes before "10". A
                // null list is replaced by an empty one so later code can enumerate it.
                workOrder.WorkFeatures = new ObservableCollection<WorkFeature>((workOrder.WorkFeatures ?? new ObservableCollection<WorkFeature>()).OrderByDescending(i => i.SortValue));
                tempWorkOrders.Add(workOrder);

                // HPWorkOrder is the order that HelicopterPatrolRemainingAllOk later completes.
                HPWorkOrder = workOrder;
                SetCountText(workOrder);
                HelicopterPatrolsLoaded = true;
                workOrder.WorkFeaturesLoaded = true;

                SetSelectedWorkOrder(HPWorkOrder, false);

                // Assigning a new collection rather than adding to the cleared one gives the
                // filtered list the patrol order as its only entry.
                FilteredWorkOrders = tempWorkOrders;

                SetCompleteWorkOrderEnabled(workOrder);
            }
            finally
            {
                BusyContent = previousBusyContent;
                IsBusy = isPreviousIsBusy;
            }
        }

        /// <summary>
        /// Loads work features for one order, optionally unloading every other order in WorkOrders
        /// first. The busy indicator is shown only when auto sync is not running, and the earlier
        /// busy text and flag are restored in finally.
        /// </summary>
        private async Task LoadWorkFeaturesForWorkOrder(WorkOrder workOrder, bool unloadOthers)
        {
            var previousBusyContent = BusyContent;
            var isPreviousIsBusy = IsBusy;
            if (!IsAutoSyncRunning)
            {
                BusyContent = "Loading work features for " + workOrder.AreaDescription + "...";
                IsBusy = true;
            }

            if (unloadOthers)
            {
                if (WorkOrders != null)
                {
                    foreach (var otherWorkOrder in WorkOrders)
                    {
                        // Unloading is compared by reference, so only the exact instance passed in
                        // keeps its features.
                        if (otherWorkOrder != workOrder)
                        {
                            if (otherWorkOrder != null)
                            {
                                otherWorkOrder.UnloadWorkFeatures();
                            }
                        }
                    }
                }
            }

            try
            {
                await LoadWorkOrder(m_WorkGeodatabase, workOrder, true);
            }
            finally
            {
                BusyContent = previousBusyContent;
                IsBusy = isPreviousIsBusy;
            }
        }

        /// <summary>
        /// Completion of an order is allowed only when its type can complete, every work feature
        /// has the complete coded value, and its own status is not the configured complete code. An
        /// order with no features passes the All check, because All is true on an empty list.
        /// </summary>
        private void SetCompleteWorkOrderEnabled(WorkOrder workOrder)
        {
            var allWorkFeaturesComplete = workOrder.WorkFeatures.All(y => y.Status == WorkFeatureCompleteCodedValue);

            workOrder.IsCompleteWorkOrderEnabled = workOrder.IsWorkOrderTypeCanComplete && allWorkFeaturesComplete && !(workOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode);
        }

        /// <summary>
        /// Leaves patrol mode: clears the circuit, re-enables the start and multi-complete
        /// commands, restores configured filter visibility and turns off the current-orders-only
        /// filter. It then rebuilds the filtered list and redraws the map. As an async void handler
        /// it catches and reports its own exceptions.
        /// </summary>
        public async void HelicopterPatrolStop(object parameter)
        {
            try
            {
                HelicopterPatrolCircuitId = string.Empty;

                HelicopterPatrolCommand.IsEnabled = true;
                HelicopterPatrolVisible = false;
                CompleteMultipleWorkFeaturesCommand.IsEnabled = true;
                HelicopterPatrolsLoaded = false;
                WorkOrderFilterVisible = ConfigManager.WorkManagementToolSettings.WorkOrderFilterVisible;
                EmphasizeMyWorkVisible = ConfigManager.WorkManagementToolSettings.EmphasizeMyWorkVisible;
                DisplayCurrentWorkOrdersOnlyVisible = ConfigManager.WorkManagementToolSettings.DisplayCurrentWorkOrdersOnlyVisible;
                DisplayCurrentWorkOrdersOnly = false;

                // The list of features taken out of the patrol is cleared here, so exclusions
                // apply only to the patrol in progress.
                removeHPFeature.Clear();
                FilteredWorkOrders.Clear();

                SetFilteredWorkOrders();
                await UpdateMapWithCurrentWorkOrdersAsync();
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
        }

        /// <summary>
        /// Completes every remaining feature of the patrol circuit in HPWorkOrder after the photo
        /// check and a yes/no confirmation. It awaits all geodatabase writes, refreshes counts,
        /// leaves patrol mode and sends geodatabase changes. A failed photo check, a declined
        /// confirmation or a missing patrol order ends it early.
        /// </summary>
        public async void HelicopterPatrolRemainingAllOk(object parameter)
        {
            try
            {
                IsBusy = true;
                BusyContent = "Validating patrol ...";

                // Stops when any open feature on the circuit lacks a required photo;
                // HelicopterPatrolRequiresPhoto has already zoomed to that feature and warned.
                if(await HelicopterPatrolRequiresPhoto())
                {
                    return;
                }

                BusyContent = "Confirm patrol complete ...";
                // The confirmation lists the distinct task type GlobalIDs across all work features
                // of all loaded orders, with null values shown as blank lines.
                var oneClikCompleteCSG = WorkOrders.SelectMany(wo => wo.WorkFeatures).Select(wf => wf.GeodatabaseFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]).Distinct();

                var message = "Are you sure you want to complete the following for this patrol:";
                foreach (var acd in oneClikCompleteCSG)
                {
                    message += Environment.NewLine;
                    message += acd != null ? acd.ToString() : "";
                }

                var confirmComplete = await EFMessenger.yesNoMsg(message, "Complete Remaining Work");

                if (!confirmComplete)
                {
                    return;
                }

                BusyContent = "Completing patrol ...";
                var workPointGDBFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
                var workLineGDBFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");
                var workPolygonGDBFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");

                var tasks = new List<Task>();
                if (HPWorkOrder == null || HPWorkOrder.WorkFeatures == null)
                {
                    return;
                }
                // Goes from the last work feature to the first; each visited feature gets the
                // complete status in memory, even when it belongs to another circuit or is
                // skipped.
                for (var wfCount = HPWorkOrder.WorkFeatures.Count-1; wfCount >= 0 ; wfCount--)
                {
                    var workFeature = HPWorkOrder.WorkFeatures[wfCount];
                    workFeature.Status = WorkFeatureCompleteCodedValue;

                    if (workFeature.CircuitId == HelicopterPatrolCircuitId)
                    {
                        // Features in removeHPFeature, keyed by ObjectId text, only have their
                        // circuit attribute cleared in memory; no update is queued for them.
                        if (removeHPFeature.Contains(workFeature.ObjectId.ToString()))
                        {
                            workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Circuit_Id] = null;
                            continue;
                        }

                        // Each completed feature is flashed on the map as it is processed.
                        var flashGraphic = new Graphic(workFeature.GeodatabaseFeature.Geometry);
                        EFUtils.FlashGraphic(flashGraphic);

                        HPWorkOrder.WorkCodeCounts[workFeature.Status] -= 1;
                        HPWorkOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue] += 1;

                        var mappedWorkOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == workFeature.WorkOrderTaskTypeGlobalID);

                        // Status, completion date in server time, current user, patrol type "H"
                        // and the symbol string for the complete code are written onto the feature
                        // before it is queued for update.
                        workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] = WorkFeatureCompleteCodedValue;
                        workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Completion_Date] = DateTime.Now.ToServerDateTime();
                        workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;
                        workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Patrol_Type] = "H";
                        workFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Symbol_Field] = GetSymbolFieldString(mappedWorkOrderTaskType, WorkFeatureCompleteCodedValue.ToString());
                        SetNullWorkCounts(workFeature.GeodatabaseFeature);
                        
                        // Point geometries are written to the WorkOrderPoint table and every other
                        // geometry type to the WorkOrderLine table.
                        if(workFeature.GeodatabaseFeature.Geometry is MapPoint)
                        {
                            tasks.Add(m_LocalGDBStallion.UpdateFeature(workPointGDBFeatureTable, workFeature.GeodatabaseFeature));
                        }
                        else
                        {
                            tasks.Add(m_LocalGDBStallion.UpdateFeature(workLineGDBFeatureTable, workFeature.GeodatabaseFeature));
                        }
                    }
                }

                // Marking the order not fully loaded makes it reload from the geodatabase, so the
                // cached work features are not reused. Nothing is marked when no loaded order has
                // the patrol's GlobalId.
                var loadedWorkOrder = WorkOrders.FirstOrDefault(w => w.GlobalId == HPWorkOrder.GlobalId);
                if (loadedWorkOrder != null)
                    loadedWorkOrder.IsFullyLoaded = false;

                // Every queued update must finish before counts are refreshed and patrol mode
                // ends, so the count text reflects the saved state.
                await Task.WhenAll(tasks);

                SetCountText(HPWorkOrder);

                // Called without await, because HelicopterPatrolStop is async void; its map
                // refresh may still be running when the geodatabase changes start.
                HelicopterPatrolStop(null);

                BusyContent = "Updating geodatabase ...";
                GeodatabaseChanges();
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
            finally
            {
                IsBusy = false;

                // Both flags are set on every exit path, including the early returns after the
                // photo check and a declined confirmation.
                m_ZoomToExtent = true;
                m_SelectWorkPointGraphic = true;
            }
        }

        /// <summary>
        /// Returns true at the first feature on the patrol circuit that is not complete, needs a
        /// photo and has none, after zooming to it, selecting it and showing a warning. Status is
        /// read from the geodatabase attribute, not from WorkFeature.Status.
        /// </summary>
        private async Task<bool> HelicopterPatrolRequiresPhoto()
        {
            if(WorkOrders == null)
            {
                return false;
            }

            foreach(WorkOrder wo in WorkOrders)
            {
                if(wo.WorkFeatures != null)
                {
                    foreach(WorkFeature workPoint in wo.WorkFeatures)
                    {
                        var status = Convert.ToSByte(workPoint.GeodatabaseFeature.Attributes[WorkOrderPoint_Status].ToString());

                        if (status != WorkFeatureCompleteCodedValue)
                        {
                            if (workPoint.CircuitId == HelicopterPatrolCircuitId)
                            {
                                if (await DoesWorkFeatureRequireAPhoto(workPoint.GeodatabaseFeature) && !DoesWorkFeatureHavePhotos(workPoint.GeodatabaseFeature))
                                {
                                    EFUtils.IntelligentMapZoom(workPoint.GeodatabaseFeature.Geometry, ConfigManager.WorkManagementToolSettings.ZoomScale, false);
                                    SelectGraphic(workPoint.GeodatabaseFeature);

                                    var wot = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (System.Guid)workPoint.GeodatabaseFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]).Description;
                                    // Falls back to the word "work" when the task type has no
                                    // description, giving "This work feature requires...".
                                    wot = !string.IsNullOrEmpty(wot) ? wot : "work";
                                    await EFMessenger.warningMsg("This " + wot + " feature requires an attached photo before it can be completed ...");

                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
