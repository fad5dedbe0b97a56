/*
 * Handles map taps for the work management tool and completes work features. A tap is routed by
 * the current editing mode. In add mode it builds a combined list of task-type and map-feature
 * candidates. Completing a work feature runs a fixed order of steps: check for a required photo,
 * write the feature's status to the local geodatabase, queue an outbound record, update linked
 * asset rows, fill in automatic work order dates and refresh UI state. All of this shares
 * SelectedWorkOrder, SelectedWorkFeature and m_EditingType. The select and deselect helpers find
 * the point, line and polygon layers by names built from configuration and the geodatabase file
 * name.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Polygon = Esri.ArcGISRuntime.Geometry.Polygon;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Disabling removes both the tap and the sketch GeometryChanged handlers. Enabling
        /// attaches only the tap handler, and only when the flag says it is not already attached,
        /// so repeated enable calls never attach it twice.
        /// </summary>
        private void SubscribeToMapViewTappedEvent(bool enabled)
        {
            if (!enabled)
            {
                // Removing a delegate that was never attached does nothing in .NET events, so
                // disabling more than once is harmless.
                ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
                ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
            }
            else if (!m_SubscribedToMapViewTapped)
            {
                ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
            }

            // Runs after either branch, so the flag always matches the last requested state.
            m_SubscribedToMapViewTapped = enabled;
        }

        /// <summary>
        /// An async void event handler has no caller to observe its exceptions, so everything is
        /// caught and logged here. Editing modes not listed in the switch ignore taps entirely.
        /// </summary>
        private async void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                switch (m_EditingType)
                {
                    // Add mode works from the map location, because candidates are judged against
                    // the work order geometry.
                    case WorkManagementToolViewModel.EditingType.AddWorkFeature:
                        await GetAddWorkFeatureCandidates(e);
                        break;

                    // These four modes share one selection path that uses the tapped screen
                    // position, not the map location.
                    case WorkManagementToolViewModel.EditingType.EditWorkFeature:
                    case WorkManagementToolViewModel.EditingType.MoveWorkFeature:
                    case WorkManagementToolViewModel.EditingType.AddAdditionalWorkAsset:
                    case WorkManagementToolViewModel.EditingType.SplitWorkFeature:
                        await ProcessMapSelection(e.Position);
                        break;
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "", false);
            }
        }

        /// <summary>
        /// Exits quietly when no work order is selected. Otherwise it checks the work order
        /// boundary, gathers task-type candidates and map-feature candidates, and then acts on how
        /// many there are in total.
        /// </summary>
        private async Task GetAddWorkFeatureCandidates(GeoViewInputEventArgs e)
        {
            try
            {
                if (SelectedWorkOrder == null)
                {
                    return;
                }

                // Both tool popups are closed first so they do not sit over the candidate list or
                // the toast.
                IsAdditionToolsPopupOpen = IsOtherWorkToolsPopupOpen = false;

                // The boundary check applies only when configuration forbids adding outside the
                // work order and the work order has a geometry. A work order with null geometry
                // accepts any tapped location.
                if (!CanAddWorkFeaturesOutsideOfWorkOrder() && SelectedWorkOrder.Geometry != null && !GeometryEngine.Within(e.Location, SelectedWorkOrder.Geometry))
                {
                    EFMessenger.toastMsg("Please select a location within the current Work Order...");
                    return;
                }

                // GetTaskTypesForAdd is synchronous, so it runs on the thread pool while the tap
                // handler awaits it.
                var addWorkFeatureCandidates = await Task.Run(() =>
                {
                    return GetTaskTypesForAdd(e.Location);
                });

                var candidateAssets = await GetMapFeaturesForAdd(e.Position);

                // Union drops entries that compare equal under SelectFromMultipleObject's
                // equality, then the result replaces the bound list.
                MultiSelectList = new ObservableCollection<SelectFromMultipleObject>(addWorkFeatureCandidates.Union(candidateAssets));

                // Zero candidates shows a toast. Exactly one is selected and processed at once,
                // with no list shown. Two or more, for example one task type plus one asset, opens
                // the list for the user to choose.
                switch (MultiSelectList.Count)
                {
                    case 0:
                        EFMessenger.toastMsg("There are no candidate task types available and no map features at that location for the current work order ...");
                        break;

                    case 1:
                        SelectedMultiSelectObject = MultiSelectList[0];
                        ProcessMultiSelectSelection(null);
                        break;

                    default:
                        MultiSelectTaskDescription = "Add New Work Feature:";
                        MultiSelectListVisible = true;
                        break;
                }

            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "", false);
            }
        }

        /// <summary>
        /// Offers a task type only when it belongs to the selected work order's type, is not a
        /// segment type, allows adding work features and has no feature class references. Task
        /// types tied to feature classes are never offered from this list.
        /// </summary>
        private List<SelectFromMultipleObject> GetTaskTypesForAdd(MapPoint mapPoint)
        {
            var retVal = new List<SelectFromMultipleObject>();

            try
            {
                if (SelectedWorkOrder != null)
                {
                    foreach (var workOrderTaskType in m_WorkOrderTaskTypes.Where(t => t.WorkOrderTypeGlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID && !t.DoSegment && t.CanAddWorkFeatures).ToList())
                    {
                        var WorkOrderFeatureClassRefs = GetWorkOrderFeatureClassRefsForWorkOrderTaskType(workOrderTaskType);
                        if (WorkOrderFeatureClassRefs == null || WorkOrderFeatureClassRefs.Count == 0)
                        {
                            // The graphic carries the tapped point, so the location travels with
                            // the candidate until the user picks it.
                            var graphic = new Graphic(mapPoint);

                            var obj = new SelectFromMultipleObject();
                            obj.ObjectHeader = workOrderTaskType.WOTaskType;
                            obj.ObjectSubheader = workOrderTaskType.Description;
                            obj.ObjectGraphic = graphic;
                            obj.ObjectIcon = m_TaskTypeIcon;
                            obj.ObjectIdVisible = false;
                            obj.ObjectSubheaderVisible = true;
                            // HiddenString repeats the task type name, the same value as the
                            // header.
                            obj.HiddenString = workOrderTaskType.WOTaskType;
                            retVal.Add(obj);
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "", false);
                // On an exception the candidates gathered so far are still returned, so the tap
                // flow continues with a partial list.
                return retVal;
            }
        }

        /// <summary>
        /// Returns false when a required photo is missing, when the feature's table cannot be
        /// found, or on an exception; otherwise it returns true. The steps run in order: database
        /// write, outbound record, asset rows, in-memory model, work order dates, list state.
        /// </summary>
        private async Task<bool> CompleteWorkFeature(string patrolType)
        {
            try
            {
                // The photo check runs before any state changes, so a refusal leaves the feature
                // untouched and only zooms to it.
                if (await DoesWorkFeatureRequireAPhoto(SelectedWorkFeature.GeodatabaseFeature) && !DoesWorkFeatureHavePhotos(SelectedWorkFeature.GeodatabaseFeature))
                {
                    EFUtils.IntelligentMapZoom(SelectedWorkFeature.GeodatabaseFeature.Geometry, ConfigManager.WorkManagementToolSettings.ZoomScale, false);
                    // The first part of SymbolField, split on SymbolFieldSeparator, is used as the
                    // feature's label in messages.
                    await EFMessenger.warningMsg($"This {SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} requires an attached photo before it can be completed ...");
                    return false;
                }

                // Busy is shown only after the photo check. The finally block clears it on every
                // exit, including the early returns.
                BusyContent = "Completing work feature ...";
                IsBusy = true;

                Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable geodatabaseFeatureTable = null;
                // The table is chosen by geometry type: polyline gives WorkOrderLine, point gives
                // WorkOrderPoint, and anything else, including a null geometry, gives
                // WorkOrderPolygon.
                if (SelectedWorkFeature.GeodatabaseFeature.Geometry?.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Polyline)
                {
                    geodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");
                }
                else if (SelectedWorkFeature.GeodatabaseFeature.Geometry?.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Point)
                {
                    geodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
                }
                else
                {
                    geodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");
                }

                if (geodatabaseFeatureTable == null)
                {
                    await EFMessenger.infoMsg($"Unable to find {SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} table in geodatabase ...");
                    return false;
                }

                // One count moves from the feature's current status to the complete status. For
                // example, {open: 3, complete: 4} becomes {open: 2, complete: 5}.
                SelectedWorkOrder.WorkCodeCounts[SelectedWorkFeature.Status]--;
                SelectedWorkOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue]++;

                // A single timestamp is reused for the feature, the in-memory model and the work
                // order dates, so all of them agree.
                DateTime completionDate = DateTime.Now;
                string personCompletingWork = ApplicationManager.SessionManager.UserName;

                // The task type is matched by the GUID stored on the feature. The cast requires
                // that attribute to hold a Guid.
                var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (System.Guid)SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);

                // The WorkOrderPoint_* attribute keys are used for every geometry type, not only
                // points.
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] = WorkFeatureCompleteCodedValue;
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Completion_Date] = completionDate.ToServerDateTime();
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Employee_Name] = personCompletingWork;
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Symbol_Field] = GetSymbolFieldString(workOrderTaskType, WorkFeatureCompleteCodedValue.ToString());

                // The patrol type is written only when the table has that field.
                SetAttributeIfExists(SelectedWorkFeature.GeodatabaseFeature, WorkOrderPoint_Patrol_Type, patrolType);

                SetNullWorkCounts(SelectedWorkFeature.GeodatabaseFeature);

                await m_LocalGDBStallion.UpdateFeature(geodatabaseFeatureTable, SelectedWorkFeature.GeodatabaseFeature);

                // The outbound action name follows the geometry class: Polyline gives
                // WorkLineComplete, MapPoint gives WorkPointComplete, and anything else gives
                // WorkPolygonComplete. The record is keyed by the work order and work feature
                // GlobalIds.
                await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable,
                    SelectedWorkOrder.GlobalId,
                    SelectedWorkFeature.GeodatabaseFeature.Geometry is Esri.ArcGISRuntime.Geometry.Polyline ? "WorkLineComplete" : (SelectedWorkFeature.GeodatabaseFeature.Geometry is Esri.ArcGISRuntime.Geometry.MapPoint ? "WorkPointComplete" : "WorkPolygonComplete"),
                    SelectedWorkFeature.GlobalId);

                //
                //update the work order asset featureclass reference
                //

                string whereClause;

                // The filter compares the asset's link field with the feature's GlobalId,
                // uppercased and wrapped in braces inside quotes, for example LINK_FIELD =
                // '{1A2B...}'.
                if (SelectedWorkFeature.GeodatabaseFeature.Geometry.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Polyline)
                {
                    whereClause = $"{ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderLine_GlobalID} = '{{{SelectedWorkFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID].ToString().ToUpper()}}}'";
                }
                else if (SelectedWorkFeature.GeodatabaseFeature.Geometry.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Point)
                {
                    whereClause = $"{ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPoint_GlobalID} = '{{{SelectedWorkFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID].ToString().ToUpper()}}}'";
                }
                else
                {
                    whereClause = $"{ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPolygon_GlobalID} = '{{{SelectedWorkFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID].ToString().ToUpper()}}}'";
                }

                Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);

                IEnumerable<Feature> _workOrderAssets = await m_LocalGDBStallion.QueryFeatureTable(workOrderAssetTable, whereClause);
                foreach (var workOrderAsset in _workOrderAssets)
                {
                    // Each matched row gets the value of its FEATURE_CLASS_NAME attribute written
                    // into the attribute named by FeatureClassName.
                    var existingValue = workOrderAsset.Attributes["FEATURE_CLASS_NAME"];
                    workOrderAsset.Attributes[FeatureClassName] = existingValue;
                }

                // All matched asset rows are saved in one batch; an empty query result saves
                // nothing.
                await m_LocalGDBStallion.UpdateFeatures(workOrderAssetTable, _workOrderAssets);

                //
                //select the work feature graphic
                //

                SelectGraphic(SelectedWorkFeature.GeodatabaseFeature);

                // The in-memory model is updated to match the attributes just saved, so the UI
                // shows completion without reloading from the geodatabase.
                SelectedWorkFeature.Status = WorkFeatureCompleteCodedValue;
                SelectedWorkFeature.StatusDescription = m_WorkStatusCodedValues[WorkFeatureCompleteCodedValue];
                SelectedWorkFeature.CompletionDate = completionDate;
                SelectedWorkFeature.EmployeeName = personCompletingWork;
                SelectedWorkFeature.SymbolField = GetSymbolFieldString(workOrderTaskType, WorkFeatureCompleteCodedValue.ToString());
                // Deleting a completed feature stays possible only if its task type allows both
                // editing completed work and deleting work features.
                SelectedWorkFeature.IsDeleteWorkFeatureEnabled = workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures;
                SelectedWorkFeature.CompleteWorkFeatureEnabled = false;

                var workOrderType = m_WorkOrderTypes.Where(x => x.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID).FirstOrDefault();
                if (workOrderType != null)
                {
                    Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable workGeodatabaseFeatureTable = null;
                    // The start date is filled in only once, on the first completion, and only
                    // when none is set yet.
                    if (workOrderType.AutoSaveStartDate)
                    {
                        if (!SelectedWorkOrder.StartDate.HasValue)
                        {
                            SelectedWorkOrder.StartDate = completionDate.ToServerDateTime();
                            SelectedWorkOrder.GeodatabaseFeature.Attributes[WorkOrder_StartDate] = completionDate.ToServerDateTime();
                            workGeodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                            await m_LocalGDBStallion.UpdateFeature(workGeodatabaseFeatureTable, SelectedWorkOrder.GeodatabaseFeature);
                        }
                    }

                    // This is evaluated after the feature's Status was set to complete above, so
                    // finishing the last open feature counts. For example, with 3 features of
                    // which 2 were already complete, this one makes all 3 complete and the finish
                    // date is set.
                    var allComplete = SelectedWorkOrder.WorkFeatures.All(y => y.Status == WorkFeatureCompleteCodedValue);
                    if (workOrderType.AutoSaveEndDate & allComplete)
                    {
                        SelectedWorkOrder.FinishDate = completionDate.ToServerDateTime();
                        SelectedWorkOrder.GeodatabaseFeature.Attributes[WorkOrder_FinishDate] = completionDate.ToServerDateTime();

                        // The WorkOrder table is reused if the start-date step already fetched it.
                        if (workGeodatabaseFeatureTable == null)
                        {
                            workGeodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                        }
                        await m_LocalGDBStallion.UpdateFeature(workGeodatabaseFeatureTable, SelectedWorkOrder.GeodatabaseFeature);
                    }
                }

                // When completed features stay in the list, only button states change. Points lose
                // All OK and Complete. Lines and polygons hide All OK and show Not Worked, which
                // is enabled when the task type allows editing completed work.
                if (SelectedWorkOrder.IncludeCompletedWorkFeatures)
                {
                    if (SelectedWorkFeature.GeodatabaseFeature.Geometry?.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Point)
                    {
                        SelectedWorkFeature.AllOkEnabled = false;
                        SelectedWorkFeature.CompleteWorkFeatureEnabled = false;
                    }
                    else
                    {
                        SelectedWorkFeature.AllOkVisible = false;
                        SelectedWorkFeature.NotWorkedVisible = true;
                        SelectedWorkFeature.NotWorkedEnabled = workOrderTaskType.CanEditCompletedWork;
                    }
                }
                else
                {
                    // Otherwise the list is re-sorted by status, highest first, and the unit
                    // counts are recomputed.
                    FilteredWorkFeatures = new ObservableCollection<WorkFeature>(FilteredWorkFeatures.OrderByDescending(i => i.Status));
                    SelectedWorkFeature.AllOkEnabled = false;
                    FilteredWorkPointsCount(FilteredWorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);
                }

                // The display fields are rebuilt last, after the status counts and dates have
                // changed.
                SetCountText(SelectedWorkOrder);

                SetFilteredWorkFeatures(true);
                return true;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "", false);
                return false;
            }
            finally
            {
                IsBusy = false;
            }

        }

        /// <summary>
        /// Recomputes all three display values from the work order's own fields through
        /// GetDisplayValue. It takes no other input, so it is safe to call after any change to
        /// counts or dates.
        /// </summary>
        private void SetCountText(WorkOrder workOrder)
        {
            workOrder.WorkOrderDisplayFieldValue1 = GetDisplayValue(workOrder.WorkFeatures, workOrder.WorkOrderTypeDisplayField1, workOrder.WorkOrderJSONFieldValues, workOrder.ScheduledStartDate, workOrder.ScheduledFinishDate, workOrder);
            workOrder.WorkOrderDisplayFieldValue2 = GetDisplayValue(workOrder.WorkFeatures, workOrder.WorkOrderTypeDisplayField2, workOrder.WorkOrderJSONFieldValues, workOrder.ScheduledStartDate, workOrder.ScheduledFinishDate, workOrder);
            workOrder.WorkOrderDisplayFieldValue3 = GetDisplayValue(workOrder.WorkFeatures, workOrder.WorkOrderTypeDisplayField3, workOrder.WorkOrderJSONFieldValues, workOrder.ScheduledStartDate, workOrder.ScheduledFinishDate, workOrder);
        }

        /// <summary>
        /// Cancels only when the sketch editor is active and its command can run; otherwise it does
        /// nothing.
        /// </summary>
        private void CancelEditing()
        {
            if (ApplicationManager.MainMapView.SketchEditor.IsEnabled && ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }
        }

        /// <summary>
        /// Does nothing without a selected work order. Each layer name is the configured prefix
        /// with spaces removed, plus the geodatabase file name without extension and without
        /// GdbPrefix, plus a geometry suffix. For example, prefix "Work ", file
        /// "gdb_R7.geodatabase" and GdbPrefix "gdb_" give "WorkR7WorkOrderPoint". The feature is
        /// selected in every layer found.
        /// </summary>
        private void SelectGraphic(Esri.ArcGISRuntime.Data.Feature feature)
        {
            if (SelectedWorkOrder == null)
            {
                return;
            }

            string layername = System.IO.Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

            string lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderPoint".Replace(" ", "");
            // The type pattern skips a layer when the lookup yields anything other than a
            // FeatureLayer. Clearing the selection first leaves at most this one feature
            // highlighted per layer.
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer pointLayer)
            {
                pointLayer.ClearSelection();
                pointLayer.SelectFeature(feature);
            }

            lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderLine".Replace(" ", "");
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer polylineLayer)
            {
                polylineLayer.ClearSelection();
                polylineLayer.SelectFeature(feature);
            }

            lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderPolygon".Replace(" ", "");
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer polygonLayer)
            {
                polygonLayer.ClearSelection();
                polygonLayer.SelectFeature(feature);
            }
        }

        /// <summary>
        /// Uses the same three layer names as SelectGraphic, but runs even when no work order is
        /// selected.
        /// </summary>
        private void DeselectGraphic()
        {
            string layername = System.IO.Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

            string lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderPoint".Replace(" ", "");
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer pointLayer)
            {
                pointLayer.ClearSelection();
            }

            lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderLine".Replace(" ", "");
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer polylineLayer)
            {
                polylineLayer.ClearSelection();
            }

            lyr = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", "") + layername.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, "") + "WorkOrderPolygon".Replace(" ", "");
            if (ApplicationManager.MainMapView.Map.OperationalLayers[lyr] is Esri.ArcGISRuntime.Mapping.FeatureLayer polygonLayer)
            {
                polygonLayer.ClearSelection();
            }
        }

        /// <summary>
        /// Returns false when the tool settings are absent, so by default taps outside the work
        /// order are refused.
        /// </summary>
        private bool CanAddWorkFeaturesOutsideOfWorkOrder()
        {
            var retVal = false;
            if (ConfigManager.WorkManagementToolSettings != null)
            {
                retVal = ConfigManager.WorkManagementToolSettings.CanAddWorkFeaturesOutsideWorkOrder;
            }

            return retVal;
        }
    }
}
