/*
 * Drives the per-feature All OK and Not Worked buttons and the helicopter patrol circuit picker of
 * the work management tool. AllOk and NotWorked receive a feature's GlobalId, make that feature
 * the selected one and ask for confirmation. AllOk then completes the feature. NotWorked resets it
 * to the new-work status, which adjusts the work order's per-status counts, edits both the
 * selected feature and its twin in the order's list, and writes the feature to the table that
 * matches its geometry. HelicopterPatrol collects circuit ids from point work items, lets the user
 * pick one and applies it to the map. The public entry points are async void, so each catches and
 * reports its own exceptions.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Command handler for All OK. A feature can be completed only when it has all its required
        /// data, and the user must confirm first.
        /// </summary>
        public async void AllOk(object parameter)
        {
            // A parameter that is not a Guid ends the command quietly, with no message.
            if (!(parameter is Guid guidParameter))
            {
                return;
            }

            try
            {
                var workFeature = WorkFeatures.FirstOrDefault(a => a.GlobalId == guidParameter);

                SetSelectedWorkFeature(workFeature);

                if (await workFeature.HasAllRequiredData())
                {
                    // The label shown to the user is the text before the first
                    // SymbolFieldSeparator in the symbol field. For example, "Pole|2" gives "Pole"
                    // if the separator is '|'.
                    var message =
                        $"Are you sure {SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} has been worked and there are no issues?";

                    // Adds a second line to the confirmation when the feature has comments but no
                    // results. The user can still confirm.
                    if (WorkFeatureHasCommentsWithoutResults(SelectedWorkFeature.GeodatabaseFeature))
                    {
                        message += Environment.NewLine + "This " +
                                   SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0] +
                                   " has comments but no results ...";
                    }

                    if (await EFMessenger.yesNoMsg(message, "Complete Work - All OK"))
                    {
                        BusyContent = "Completing work ...";
                        IsBusy = true;
                        // Only an id exactly equal to string.Empty selects "I". Any other value,
                        // null included, selects "H".
                        var workMethod =
                            HelicopterPatrolCircuitId == string.Empty
                                ? "I"
                                : "H";
                        // Waits for the completion to finish before GeodatabaseChanges runs.
                        await CompleteWorkFeature(workMethod);
                        await GeodatabaseChanges();
                    }
                }
                else
                {
                    EFMessenger.warningMsg(
                        "The selected work feature cannot be completed until all required data is entered.");
                }
            }
            catch (Exception ex)
            {
                // Clears the busy state before the error dialog appears. The finally block clears
                // it again for every other path.
                IsBusy = false;

                nlogLogger.Error(ex, ex.StackTrace);

                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
                // Runs on every path, including a declined confirmation, missing data and a
                // failure, so the work order's enabled state is always re-evaluated.
                SetCompleteWorkOrderEnabled(SelectedWorkOrder);
            }
        }

        /// <summary>
        /// Command handler for Not Worked. It asks for confirmation and then hands the reset to
        /// SetWorkFeatureToNotCompleted. No busy indicator is shown here.
        /// </summary>
        public async void NotWorked(object parameter)
        {
            if (!(parameter is Guid guidParameter))
            {
                return;
            }

            try
            {
                var workFeature = WorkFeatures.FirstOrDefault(a => a.GlobalId == guidParameter);

                SetSelectedWorkFeature(workFeature);

                var answer = await EFMessenger.yesNoMsg(
                    "Are you sure want to set this " +
                    $"{SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} to not completed?",
                    "Incomplete " + SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]);

                if (answer)
                {
                    // Failures inside the reset are reported by its own catch block, so they do
                    // not reach the catch below.
                    await SetWorkFeatureToNotCompleted();
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);

                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Returns the selected feature to the new-work status in memory and in the work
        /// geodatabase, then refreshes the filtered list and the counts.
        /// </summary>
        private async Task SetWorkFeatureToNotCompleted()
        {
            try
            {
                if (SelectedWorkFeature == null)
                {
                    return;
                }

                GeodatabaseFeatureTable workOrderTable = null;

                // Chooses the table from the geometry type. A point uses WorkOrderPoint and a
                // polyline uses WorkOrderLine. Any other type, or a missing geometry, falls to
                // WorkOrderPolygon.
                if (SelectedWorkFeature.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Point)
                {
                    workOrderTable =
                        m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
                }
                else if (SelectedWorkFeature.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Polyline)
                {
                    workOrderTable =
                        m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");
                }
                else
                {
                    workOrderTable =
                        m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");
                }

                // Returns before any count or attribute is touched, so a missing table leaves
                // everything unchanged.
                if (workOrderTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find " +
                                              $"{SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} " +
                                              "table in geodatabase ...");
                    return;
                }

                SelectedWorkOrder.WorkCodeCounts[SelectedWorkFeature.Status] -= 1;
                // The new-work count is incremented, since the feature moves into that bucket.
                SelectedWorkOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] =
                    SelectedWorkOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] + 1;

                // Finds the task type by the GlobalId stored on the feature. The cast requires
                // that attribute to hold a Guid.
                var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(w =>
                    w.GlobalId == (Guid)SelectedWorkFeature.GeodatabaseFeature.Attributes[
                        WorkOrderPoint_WorkOrderTaskType_GlobalID]);

                // Clears the completion: the status goes back to the new-work code, the completion
                // date to null and the employee name to empty.
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] =
                    ConfigManager.WorkManagementToolSettings.NewWorkCode;
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Completion_Date] = null;
                SelectedWorkFeature.GeodatabaseFeature.Attributes[WorkOrderPoint_Employee_Name] = string.Empty;

                SelectedWorkFeature.Status = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                SelectedWorkFeature.StatusDescription = m_WorkStatusCodedValues[SelectedWorkFeature.Status];
                SelectedWorkFeature.AllOkVisible = true;
                // The All OK button is enabled only when the task type allows one-click
                // completion.
                SelectedWorkFeature.AllOkEnabled = workOrderTaskType.OneClickComplete;
                SelectedWorkFeature.NotWorkedVisible = false;
                SelectedWorkFeature.SymbolField =
                    GetSymbolFieldString(workOrderTaskType,
                        ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());

                // The same feature is looked up again in SelectedWorkOrder.WorkFeatures by
                // GlobalId. That copy gets the reset status and symbol field as well, so the
                // order's own list matches the selected feature.
                var selectedWorkFeaturePersisted =
                    SelectedWorkOrder.WorkFeatures.FirstOrDefault(a => a.GlobalId == SelectedWorkFeature.GlobalId);

                selectedWorkFeaturePersisted.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] =
                    ConfigManager.WorkManagementToolSettings.NewWorkCode;
                selectedWorkFeaturePersisted.GeodatabaseFeature.Attributes[WorkOrderPoint_Symbol_Field] =
                    GetSymbolFieldString(workOrderTaskType,
                        ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());

                // Only SelectedWorkFeature's geodatabase feature is written to the table. The
                // edits above must all come before this call to be saved.
                await m_LocalGDBStallion.UpdateFeature(workOrderTable, SelectedWorkFeature.GeodatabaseFeature);
                // Refreshes the filtered list, the count text and the point counts from the work
                // order that has just been changed.
                SetFilteredWorkFeatures(true);

                SetCountText(SelectedWorkOrder);
                FilteredWorkPointsCount(SelectedWorkOrder.WorkFeatures,
                    SelectedWorkOrder.WorkOrderTypeUnits);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);

                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Returns true only when the comment count is present and non-zero while the result count
        /// is null or zero. Field names are chosen by geometry in the same way as the table choice
        /// in SetWorkFeatureToNotCompleted.
        /// </summary>
        private bool WorkFeatureHasCommentsWithoutResults(Feature workFeature)
        {
            // if the work feature has comments but no results we want to warn the user
            if (workFeature.Geometry?.GeometryType == GeometryType.Point)
            {
                // Converting through ToString accepts whichever numeric type the attribute is
                // boxed as. For example, comments 3 and results null give true, while comments 0
                // gives false at once. Text that is not an integer throws, and AllOk's catch
                // handles that.
                if (workFeature.Attributes[WorkOrderPoint_Comment_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderPoint_Comment_Count].ToString()) == 0)
                {
                    return false;
                }

                if (workFeature.Attributes[WorkOrderPoint_Result_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderPoint_Result_Count].ToString()) == 0)
                {
                    return true;
                }
            }
            else if (workFeature.Geometry?.GeometryType == GeometryType.Polyline)
            {
                if (workFeature.Attributes[WorkOrderLine_Comment_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderLine_Comment_Count].ToString()) == 0)
                {
                    return false;
                }

                if (workFeature.Attributes[WorkOrderLine_Result_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderLine_Result_Count].ToString()) == 0)
                {
                    return true;
                }
            }
            else
            {
                if (workFeature.Attributes[WorkOrderPolygon_Comment_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderPolygon_Comment_Count].ToString()) == 0)
                {
                    return false;
                }

                if (workFeature.Attributes[WorkOrderPolygon_Result_Count] == null ||
                    Convert.ToInt32(workFeature.Attributes[WorkOrderPolygon_Result_Count].ToString()) == 0)
                {
                    return true;
                }
            }

            // Reached when both counts are non-zero, for example 2 comments and 1 result.
            return false;
        }

        /// <summary>
        /// Lists the circuits that have active point work items in the loaded work orders. After
        /// the user picks one, it sets that patrol and zooms the map to it.
        /// </summary>
        public async void HelicopterPatrol(object parameter)
        {
            try
            {
                IsOtherWorkToolsPopupOpen = IsAdditionToolsPopupOpen = false;

                WorkOrderFilterVisible = false;
                EmphasizeMyWorkVisible = false;

                var queryParameters = new QueryParameters();
                queryParameters.ReturnGeometry = false;
                // Geometry is not needed, so only attributes are fetched. The filter keeps rows
                // with a non-empty circuit id and a status above zero.
                queryParameters.WhereClause = $"{WorkOrderPoint_Circuit_Id} IS NOT NULL " +
                                              $"AND {WorkOrderPoint_Circuit_Id} != '' AND {WorkOrderPoint_Status} > 0";

                var featureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase,
                    "WorkOrderPoint");

                IsBusy = true;
                BusyContent = "Finding helicopter patrols ...";

                var features = await featureTable.QueryFeaturesAsync(queryParameters);

                var circuitIds = new List<string>();

                // Runs the scan off the calling thread. circuitIds is read only after the await,
                // so there is a single writer.
                await Task.Run(() =>
                {
                    foreach (var feature in features)
                    {
                        // The duplicate check runs before the work order check. An id seen only on
                        // features outside WorkOrders is never added, so a later feature with the
                        // same id can still qualify.
                        if (circuitIds.Contains(feature.Attributes[WorkOrderPoint_Circuit_Id].ToString()))
                        {
                            continue;
                        }

                        if (WorkOrders.FirstOrDefault(a =>
                            a.GlobalId == (Guid) feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID]) != null)
                        {
                            circuitIds.Add(feature.Attributes[WorkOrderPoint_Circuit_Id].ToString());
                        }
                    }
                });

                // Uses the default string comparison, so "C12" sorts before "C3".
                circuitIds.Sort();

                var objects = new ObservableCollection<SelectFromMultipleObject>();
                foreach (var id in circuitIds)
                {
                    objects.Add(new SelectFromMultipleObject {ObjectHeader = id, ObjectIdVisible = false});
                }

                var selectPatrolWindow = new SelectFromMultipleObjectsWindow("Helicopter_ToolHeader.png",
                    "Helicopter Patrol",
                    "Select a circuit:", objects);

                // With a single circuit it is preselected, so the user only has to confirm.
                if (objects.Count == 1)
                {
                    selectPatrolWindow.SelectedObject = objects[0];
                }

                await Application.Current.MainPage.Navigation.PushModalAsync(selectPatrolWindow);
                // await binds tighter than !=, so the close task's result is awaited and then
                // compared with null. A null result skips the patrol.
                if (await selectPatrolWindow.PageClosedTask != null)
                {
                    await SetHelicopterPatrol(selectPatrolWindow.SelectedObject.ObjectHeader);
                    await UpdateMapWithCurrentWorkOrdersAsync();

                    ZoomToHelicopterPatrol();
                }
            }
            catch (Exception ex)
            {
                IsBusy = false;

                nlogLogger.Error(ex, ex.StackTrace);

                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // IsBusy was set before the query and stays true while the picker is open and the
                // patrol is applied. It is cleared only here.
                IsBusy = false;
            }
        }
    }
}
