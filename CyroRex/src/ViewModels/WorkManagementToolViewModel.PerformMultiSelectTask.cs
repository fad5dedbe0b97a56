/*
 * Lets the user lasso work features on the map and then mark them all complete, mark them all
 * incomplete, or open one shared workflow form to edit them together. The method first checks the
 * selected work order's task types and builds SQL-style where clauses. It then hands those clauses
 * and the three work layers to FreehandPolySelect, which returns the matching point, line and
 * polygon features. Complete and incomplete paths rewrite status attributes, keep the in-memory
 * WorkOrder and WorkFeature objects and their per-status counts in step, save the edits to the
 * geodatabase tables and, on completion, queue outbound records. Auto sync is switched off for the
 * status paths and switched back on in the method's finally block on every exit.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;

using CyroRex.Utils;
using CyroRex.ViewModels;
using CyroRex.Events;
using CyroRex.Views;
using CyroRex.Views.WorkManagement.WorkFlow;
using CyroRex.Components;
using static CyroRex.Components.ConfigManager;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CommonServiceLocator;
using static CyroRex.Components.EFEnums;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {

        /// <summary>
        /// The three bulk actions the method can perform; the value decides the map tool that is
        /// shown, the where-clause filter, which task-type flag is checked, and which branch
        /// handles the selected features.
        /// </summary>
        public enum MultiselectType { Complete, Incomplete, Edit };
        /// <summary>
        /// Runs one bulk action from start to finish: validation, spatial selection, a user
        /// confirmation, the attribute edits and the save. Any exception is caught, logged and
        /// shown, so callers never see a thrown error. Most exits that end the action put the map
        /// tool back to Pan and clear the selection on all three work layers.
        /// </summary>
        private async Task PerformMultiSelectTask(MultiselectType multiselectType)
        {
            try
            {
                // Resets to the Pan tool and closes both popups before anything else. Map taps are
                // unsubscribed so that a tap during the selection below is not handled as an
                // ordinary map tap.
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                IsOtherWorkToolsPopupOpen = IsAdditionToolsPopupOpen = false;
                SubscribeToMapViewTappedEvent(false);
                // When the map shows only the current work order and none is chosen, there are no
                // work features to pick. The method stops before any tool change or before auto
                // sync is disabled.
                if (DisplayCurrentWorkOrdersOnly && SelectedWorkOrder == null)
                {
                    EFMessenger.toastMsg("No work features currently visible ...");
                    return;
                }
                // autoComplete is true only for Complete. Later it decides the status filter
                // direction, the new status value, the prompt wording and whether outbound records
                // are written.
                bool autoComplete = false;
                switch (multiselectType)
                {
                    case MultiselectType.Complete:
                        autoComplete = true;
                        // The status paths switch auto sync off while features are edited. The
                        // finally block at the end of the method clears the flag on every exit,
                        // including the early returns below. Edit leaves auto sync as it is.
                        _autoSyncDisabled = true;
                        nlogLogger.Trace("Auto Sync disabled MultiSelect Complete");
                        EFEventManager.MapToolChanged(this, EFEnums.MapToolType.CompleteMultipleWorkFeatures);
                        break;
                    case MultiselectType.Edit:
                        EFEventManager.MapToolChanged(this, EFEnums.MapToolType.EditMultipleWorkFeatures);
                        break;
                    case MultiselectType.Incomplete:
                        _autoSyncDisabled = true;
                        nlogLogger.Trace("Auto Sync disabled MultiSelect Incomplete");
                        EFEventManager.MapToolChanged(this, EFEnums.MapToolType.IncompleteMultipleWorkFeatures);
                        break;
                }
                // Each table lookup runs on a background thread. A missing table shows a message
                // and ends the method before any selection is made, so the later code can rely on
                // all three tables being present.
                GeodatabaseFeatureTable workPointTable = await Task.Run(() => m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint"));
                GeodatabaseFeatureTable workLineTable = await Task.Run(() => m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine"));
                GeodatabaseFeatureTable workPolygonTable = await Task.Run(() => m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon"));
                if (workPointTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find work point table in geodatabase ...");
                    return;
                }
                if (workLineTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find work line table in geodatabase ...");
                    return;
                }
                if (workPolygonTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find work polygon table in geodatabase ...");
                    return;
                }
                // anySelectionTypeNotEditable stays false when no work order is selected, so the
                // type check below is skipped in that case. It also leaves
                // allMultiselectableWottGlobalIds empty, which makes the task-type "in ()" list
                // below empty.
                bool anySelectionTypeNotEditable = false;
                bool anyCompleteWorkOrderType = false;
                List<Guid> allMultiselectableWottGlobalIds = new List<Guid>();
                // Only the selected work order's type is examined. Its task types are gathered
                // from the cached m_WorkOrderTaskTypes list by matching WorkOrderTypeGlobalId.
                if (SelectedWorkOrder != null)
                {
                    // get all multiselectable types
                    // -> complete
                    // -> incomplete
                    // -> bulk edit
                    WorkOrderType workOrderType = await Task.Run(() => GetWorkOrderTypeForWorkOrder(SelectedWorkOrder));
                    List<WorkOrderTaskType> workOrderTaskTypes = await Task.Run(() => this.m_WorkOrderTaskTypes
                        .Where(wt => wt.WorkOrderTypeGlobalId == workOrderType.GlobalId).ToList());

                    // Starts pessimistic: the flag is set true and cleared as soon as one task
                    // type allows the chosen action. A work order type with no task types at all
                    // therefore counts as not editable.
                    anySelectionTypeNotEditable = true;
                    foreach (WorkOrderTaskType wot in workOrderTaskTypes)
                    {
                        switch (multiselectType)
                        {
                            // Complete and Incomplete both test the CompleteMultipleFeatures flag.
                            // Every task type that passes has its id added to the filter list.
                            case MultiselectType.Complete:
                                if (wot.CompleteMultipleFeatures)
                                {
                                    anySelectionTypeNotEditable = false;
                                    allMultiselectableWottGlobalIds.Add(wot.GlobalId);
                                }
                                // Check for any complete work orders in which the user can not make the associated work features incomplete, since the work order status code is complete
                                // In this case, this work order type will not appear when the work management form opens, and we want to notify the user of this, instead of silently failing
                                if (SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                                {
                                    anyCompleteWorkOrderType = true;
                                }
                                break;
                            // The Incomplete case uses the same checks as Complete. Only the
                            // wording of the message shown later differs.
                            case MultiselectType.Incomplete:
                                if (wot.CompleteMultipleFeatures)
                                {
                                    anySelectionTypeNotEditable = false;
                                    allMultiselectableWottGlobalIds.Add(wot.GlobalId);
                                }
                                // Check for any complete work orders in which the user can not complete the associated work features, since the work order status code is complete
                                // In this case, this work order type will not appear when the work management form opens, and we want to notify the user of this, instead of silently failing
                                if (SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
                                {
                                    anyCompleteWorkOrderType = true;
                                }
                                break;
                            // Edit uses EditMultipleFeatures and never sets
                            // anyCompleteWorkOrderType, so an Edit can only stop at the "cannot be
                            // bulk edited" branch.
                            case MultiselectType.Edit:
                                if (wot.EditMultipleFeatures)
                                {
                                    anySelectionTypeNotEditable = false;
                                    allMultiselectableWottGlobalIds.Add(wot.GlobalId);
                                }
                                break;
                        }
                    }
                }
                // The completed-order check runs before the editability check. When both flags are
                // set, the user sees only the completed-order message.
                if (anyCompleteWorkOrderType)
                {
                    // Anything other than Complete reaching this branch is Incomplete, because
                    // Edit never sets the flag.
                    if (multiselectType == MultiselectType.Complete)
                    {
                        await EFMessenger.infoMsg("The work features of the completed work order cannot be made complete...");
                    }

                    else
                    {
                        await EFMessenger.infoMsg("The work features of the completed work order cannot be made incomplete...");
                    }
                    EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                    return;
                }
                else if (anySelectionTypeNotEditable)
                {
                    await EFMessenger.infoMsg("The selected work order type cannot be bulk edited ...");
                    EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                    return;
                }
                // The three clauses start empty and grow by appending. Each later part adds " and
                // " only when the clause already has text, so Edit clauses begin directly with the
                // work-order filter.
                string pointWhereClause = string.Empty;
                string lineWhereClause = string.Empty;
                string polyWhereClause = string.Empty;
                // Complete keeps features whose status is greater than the complete coded value,
                // and Incomplete keeps those equal to it. For example, with a status field named S
                // and a complete value of 1, Complete yields "S > 1" and Incomplete yields "S =
                // 1".
                if (multiselectType == MultiselectType.Complete || multiselectType == MultiselectType.Incomplete)
                {
                    pointWhereClause = $"{WorkOrderPoint_Status}{(autoComplete ? " > " : " = ")}{WorkFeatureCompleteCodedValue}";
                    lineWhereClause = $"{WorkOrderLine_Status}{(autoComplete ? " > " : " = ")}{WorkFeatureCompleteCodedValue}";
                    polyWhereClause = $"{WorkOrderPolygon_Status}{(autoComplete ? " > " : " = ")}{WorkFeatureCompleteCodedValue}";
                }
                // Builds the quoted, comma-separated id list for the SQL "in" filter. Each id is
                // uppercased and wrapped in braces and single quotes, for example '{0A1B...}'.
                string workOrderGlobalIdArray = string.Empty;
                if (DisplayCurrentWorkOrdersOnly)
                {
                    // Only the selected work order is used here. That order is known to be
                    // non-null because of the earlier DisplayCurrentWorkOrdersOnly check.
                    workOrderGlobalIdArray = $"'{{{SelectedWorkOrder.GlobalId.ToString().ToUpper()}}}'";
                }
                else
                {
                    // Every loaded work order is included. The comma goes in front of every id
                    // after the first, so two orders give '{A}','{B}'. With no work orders the
                    // list stays empty.
                    foreach (WorkOrder workOrder in this.WorkOrders)
                    {
                        if (workOrderGlobalIdArray != string.Empty)
                            workOrderGlobalIdArray += ",";
                        workOrderGlobalIdArray += $"'{{{workOrder.GlobalId.ToString().ToUpper()}}}'";
                    }
                }
                // Restricts each layer to features whose parent work order is in the list. A
                // Complete clause then reads, for example, "S > 1 and WOID in ('{A}','{B}')".
                pointWhereClause += (!string.IsNullOrEmpty(pointWhereClause) ? " and " : string.Empty) + WorkOrderPoint_WorkOrder_GlobalID + " in (" + workOrderGlobalIdArray + ")";
                lineWhereClause += (!string.IsNullOrEmpty(lineWhereClause) ? " and " : string.Empty) + WorkOrderLine_WorkOrder_GlobalID + " in (" + workOrderGlobalIdArray + ")";
                polyWhereClause += (!string.IsNullOrEmpty(polyWhereClause) ? " and " : string.Empty) + WorkOrderPolygon_WorkOrder_GlobalID + " in (" + workOrderGlobalIdArray + ")";
                // Formats the allowed task-type ids the same way as the work order ids, giving a
                // list such as '{T1}','{T2}'.
                var globalIds = allMultiselectableWottGlobalIds.Select(i => $"'{{{i.ToString().ToUpper()}}}'");
                string globalIdArray = string.Join(",", globalIds);

                // Add the WottGlobalId parameters to the point/line/poly where clauses
                pointWhereClause += (!string.IsNullOrEmpty(pointWhereClause) ? " and " : string.Empty) + WorkOrderPoint_WorkOrderTaskType_GlobalID + " in (" + globalIdArray + ")";
                lineWhereClause += (!string.IsNullOrEmpty(lineWhereClause) ? " and " : string.Empty) + WorkOrderLine_WorkOrderTaskType_GlobalID + " in (" + globalIdArray + ")";
                polyWhereClause += (!string.IsNullOrEmpty(polyWhereClause) ? " and " : string.Empty) + WorkOrderPolygon_WorkOrderTaskType_GlobalID + " in (" + globalIdArray + ")";

                // Layer names are built from the configured prefix with its spaces removed, then
                // the geodatabase file name without extension and with every occurrence of
                // GdbPrefix removed, then the table name. For example, prefix "Work Feat", file
                // "GDB_Area1.geodatabase" and GdbPrefix "GDB_" give "WorkFeatArea1WorkOrderPoint".
                string fileNoExtension = Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);
                string mapLayerName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) +
                        fileNoExtension.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) +
                        "WorkOrderPoint".Replace(" ", string.Empty);
                // The "as" cast leaves the variable null when the layer found is not a
                // FeatureLayer. The three layer variables are used without null checks later on.
                FeatureLayer pointFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[mapLayerName] as FeatureLayer;
                mapLayerName = (ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) +
                        fileNoExtension.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) +
                        "WorkOrderLine".Replace(" ", string.Empty));
                FeatureLayer lineFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[mapLayerName] as FeatureLayer;
                mapLayerName = (ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) +
                        fileNoExtension.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) +
                        "WorkOrderPolygon".Replace(" ", string.Empty));
                FeatureLayer polygonFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[mapLayerName] as FeatureLayer;
                // FreehandPolySelect performs the user's spatial selection with the three clauses.
                // A null result ends the method quietly; the finally block still re-enables auto
                // sync.
                Dictionary<string, List<Feature>> dict = await FreehandPolySelect(multiselectType, pointFeatureLayer, lineFeatureLayer, polygonFeatureLayer, pointWhereClause, lineWhereClause, polyWhereClause);
                if (dict == null)
                {
                    return;
                }
                // The result dictionary must hold all three keys; a missing key throws
                // KeyNotFoundException, which the outer catch handles.
                List<Feature> pointFeatures = dict["POINT"];
                List<Feature> lineFeatures = dict["LINE"];
                List<Feature> polyFeatures = dict["POLYGON"];
                // Enumerable.Union merges the three lists and drops duplicates by default
                // equality. The order is points, then lines, then polygons.
                var features = pointFeatures.Union(lineFeatures).Union(polyFeatures).ToList();
                if (features.Any())
                {
                    switch (multiselectType)
                    {
                        case MultiselectType.Complete:
                        case MultiselectType.Incomplete:
                            // Stop when a work feature that requires a photo has none
                            foreach (Feature feature in features)
                            {
                                bool requirePhoto = await DoesWorkFeatureRequireAPhoto(feature);
                                if (requirePhoto)
                                {
                                    // The photo lookup runs on a background thread; Task.Run
                                    // unwraps the result to a plain bool.
                                    bool result = await Task.Run(() =>
                                    {
                                        // The photo check reads the feature's attachment count.
                                        return DoesWorkFeatureHavePhotos(feature);
                                    });

                                    if (!result)
                                    {
                                        // The warning names the feature by the text before the
                                        // first SymbolFieldSeparator in its symbol field. For a
                                        // symbol value made of two parts joined by the separator,
                                        // only the first part appears; a null symbol gives an
                                        // empty name.
                                        string attachmentString = feature.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0];
                                        await EFMessenger.warningMsg($"Some of the selected {attachmentString} require a photo which is missing ...");
                                        pointFeatureLayer.ClearSelection();
                                        lineFeatureLayer.ClearSelection();
                                        polygonFeatureLayer.ClearSelection();
                                        return;
                                    }
                                }
                            }

                            // requestConfirm holds the user's answer. workLine collects the text
                            // of the confirmation prompt.
                            bool requestConfirm = false;
                            string workLine = string.Empty;
                            // When any line is selected, the prompt summarises only line lengths.
                            // Selected points and polygons are still edited below, but they are
                            // not listed in that prompt.
                            if (lineFeatures.Any())
                            {
                                // Picks the first status coded value, in the collection's order,
                                // whose lowercased description contains "complete". First throws
                                // when no entry matches, and the outer catch then ends the method.
                                KeyValuePair<short, string> completedStatus = this.m_WorkStatusCodedValues.First(c => c.Value.ToLower().Contains("complete"));
                                if (autoComplete)
                                {
                                    // For completion, the prompt lists only lines whose status,
                                    // converted to a float, differs from that coded key.
                                    var workLinesCanCom = lineFeatures
                                        .Where(wp => Convert.ToSingle(wp.Attributes[StatusFieldName]) != completedStatus.Key);
                                    // Groups lines by symbol value and sums their geodesic lengths
                                    // in feet. The key keeps only the text before the separator.
                                    // "N0" with the invariant culture rounds and adds commas, so
                                    // 1234.6 feet prints as "1,235 ft".
                                    var completeLines = workLinesCanCom.GroupBy(wp => wp.Attributes[WorkOrderLine_Symbol_Field]).Select(o => new
                                    {
                                        CKey = o.Key == null ? string.Empty : o.Key.ToString().Contains(SymbolFieldSeparator) ? o.Key.ToString().Split(SymbolFieldSeparator)[0] : o.Key.ToString(),
                                        totalLength = o.Sum(c => GeometryEngine.LengthGeodetic(c.Geometry, LinearUnits.Feet, GeodeticCurveType.Geodesic))
                                    });
                                    workLine = "Do you want to complete the following: ";
                                    // use foreach loop so worklines are added correctly
                                    foreach (var line in completeLines)
                                    {
                                        workLine += $"{System.Environment.NewLine}{line.CKey}: {line.totalLength.ToString("N0", CultureInfo.InvariantCulture)} ft";
                                    }
                                }
                                else
                                {
                                    // For un-completing, only lines already at the completed
                                    // status are summed into the prompt.
                                    var workLinesInc = lineFeatures
                                        .Where(wp => Convert.ToSingle(wp.Attributes[StatusFieldName]) == completedStatus.Key);
                                    var incompleteLines = workLinesInc.GroupBy(wp => wp.Attributes[WorkOrderLine_Symbol_Field]).Select(o => new
                                    {
                                        CKey = o.Key == null ? string.Empty : o.Key.ToString().Contains(SymbolFieldSeparator) ? o.Key.ToString().Split(SymbolFieldSeparator)[0] : o.Key.ToString(),
                                        totalLength = o.Sum(c => GeometryEngine.LengthGeodetic(c.Geometry, LinearUnits.Feet, GeodeticCurveType.Geodesic))
                                    });
                                    workLine = "Do you want to incomplete the following: ";
                                    foreach (var line in incompleteLines)
                                    {
                                        workLine += $"{System.Environment.NewLine}{line.CKey}: {line.totalLength.ToString("N0", CultureInfo.InvariantCulture)} ft";
                                    }
                                }
                            }
                            else
                            {
                                // Get counts for features that would change status
                                var workFeatureCounts = features.GroupBy(fc => fc.Attributes[WorkOrderPoint_Symbol_Field], fc => fc).Select(c => new { CKey = c.Key == null ? string.Empty : c.Key.ToString().Contains(SymbolFieldSeparator) ? c.Key.ToString().Split(SymbolFieldSeparator)[0] : c.Key, count = c.Count() });
                                string workString = autoComplete ? "complete" : "incomplete";
                                workLine = $"Do you want to {workString} the following: ";
                                foreach (var count in workFeatureCounts)
                                {
                                    workLine += $"{System.Environment.NewLine}{string.Format("{0}: {1}", count.CKey, count.count.ToString("N0", CultureInfo.InvariantCulture))}";
                                }
                            }

                            // Only completing adds a note about features that
                            // DoesWorkFeatureRequireAPhoto flags. The note says they have comments but
                            // no results; it does not block the action.
                            if (autoComplete)
                            {
                                int workFeaturesSkipped = 0;
                                string workFeatures = string.Empty;

                                foreach (Feature feature in features)
                                {
                                    if (await Task.Run(() => DoesWorkFeatureRequireAPhoto(feature)))
                                    {
                                        ++workFeaturesSkipped;
                                        // The first name is added without a leading comma and
                                        // later ones with ", ", so two flagged features print as
                                        // "Pole, Pole".
                                        if (workFeaturesSkipped == 1)
                                            workFeatures += feature.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0];
                                        else
                                            workFeatures += ", " + (feature.Attributes[WorkOrderPoint_Symbol_Field] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Symbol_Field].ToString().Split(SymbolFieldSeparator)[0]);
                                    }
                                }
                                if (workFeaturesSkipped > 0)
                                {
                                    workLine += $"{System.Environment.NewLine}";
                                    // The singular or plural wording follows the total number of
                                    // selected features, not the number flagged.
                                    if (features.Count() == 1)
                                        workLine += $"This {workFeatures} has comments but no results.";
                                    else
                                        workLine += $"These {workFeatures} have comments but no results.";
                                }
                            }

                            // The title follows autoComplete. Choosing No resets the tool to Pan
                            // and clears all three selections, so no edit is made.
                            requestConfirm = await EFMessenger.yesNoMsg($"{workLine}", autoComplete ? "Complete Work Features" : "Incomplete Work Features");
                            if (!requestConfirm)
                            {
                                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                                pointFeatureLayer.ClearSelection();
                                lineFeatureLayer.ClearSelection();
                                polygonFeatureLayer.ClearSelection();
                                return;
                            }
                            // The busy indicator is raised before the edit loop, which may lazily
                            // load work features and therefore take time.
                            this.BusyContent = autoComplete ? "Completing work features..." : "Incompleting work features...";
                            this.IsBusy = true;
                            List<string> completeFeaturesWorkOrderGlobalIds = new List<string>();
                            foreach (var feature in features)
                            {
                                // The old status is read before the attributes below overwrite it.
                                // The count bookkeeping further down needs it to decrement the
                                // bucket the feature is leaving. The point-layer field names are
                                // used for every geometry kind in this loop.
                                sbyte tempWorkCode = Convert.ToSByte(feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Status].ToString());
                                // Task types are matched by comparing uppercased id strings with
                                // the braces stripped from the attribute text.
                                var workOrderTaskType = this.m_WorkOrderTaskTypes.FirstOrDefault(x => x.GlobalId.ToString().ToUpper() == feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID].ToString().Replace("{", "").Replace("}", "").ToUpper());
                                if (autoComplete)
                                    {
                                        // Completion stamps status, server-format time, the
                                        // signed-in user and a symbol string built for the new
                                        // status. The patrol type becomes "L" when
                                        // HelicopterPatrolCircuitId is empty and "H" otherwise.
                                        feature.Attributes[WorkOrderPoint_Status] = WorkFeatureCompleteCodedValue;
                                        feature.Attributes[WorkOrderPoint_Completion_Date] = DateTime.Now.ToServerDateTime();
                                        feature.Attributes[WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;
                                        feature.Attributes[WorkOrderPoint_Symbol_Field] = GetSymbolFieldString(workOrderTaskType, WorkFeatureCompleteCodedValue.ToString());
                                    SetAttributeIfExists(feature, ApplicationManager.WorkManagementTool.WorkOrderPoint_Patrol_Type, HelicopterPatrolCircuitId == string.Empty ? "L" : "H");
                                    SetNullWorkCounts(feature);
                                }
                                else
                                {
                                    // Un-completing restores the configured new-work code, clears
                                    // the completion date and employee, and rebuilds the symbol
                                    // string. The parent work order id is recorded so its status
                                    // can be reset afterwards.
                                    feature.Attributes[WorkOrderPoint_Status] = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                                    feature.Attributes[WorkOrderPoint_Completion_Date] = null;
                                    feature.Attributes[WorkOrderPoint_Employee_Name] = null;
                                    feature.Attributes[WorkOrderPoint_Symbol_Field] = GetSymbolFieldString(workOrderTaskType, ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());
                                    string workOrderGlobalId = feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID].ToString().ToUpper();
                                    completeFeaturesWorkOrderGlobalIds.Add(workOrderGlobalId);
                                }
                                

                                // Find parent work order for incremeting/decrementing
                                string tasktypeGlobalId = feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID].ToString();
                                WorkOrderTaskType workOrderTaskType0 = this.m_WorkOrderTaskTypes.FirstOrDefault(t => t.GlobalId.ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty) == tasktypeGlobalId.ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty));
                                WorkOrder workOrder = await Task.Run(() => this.WorkOrders.FirstOrDefault(w => w.GlobalId.ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty) == feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID].ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty)));
                                // Work features are loaded only on first need, so the lookup below
                                // searches a complete list.
                                if (!workOrder.WorkFeaturesLoaded)
                                {
                                    await Task.Run(() => LoadWorkFeaturesForWorkOrder(workOrder, false));
                                }
                                WorkFeature wf = workOrder.WorkFeatures.FirstOrDefault(c => c.GlobalId.ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty) == feature.Attributes[WorkOrderPoint_GlobalID].ToString().ToUpper().Replace("{", string.Empty).Replace("}", string.Empty));
                                // A feature missing from the work order's list is added as a new
                                // WorkFeature. Because the attributes were already rewritten
                                // above, the copy carries the new status, completion date and
                                // employee name.
                                if (wf == null)
                                {
                                    bool workFeatureRequiresPhoto = await Task.Run(() => DoesWorkFeatureRequireAPhoto(feature));
                                    string layerName = string.Empty;
                                    // The layer name comes from the feature class name field for
                                    // the feature's geometry kind. When the mapping returns an
                                    // empty string, the raw class name is used instead.
                                    if (feature.Geometry is MapPoint)
                                    {
                                        layerName = EFUtils.MapFeatureClassNameToLayerName(feature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString());
                                        if (layerName == string.Empty)
                                            layerName = feature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString();
                                    }
                                    else if (feature.Geometry is Polyline)
                                    {
                                        layerName = EFUtils.MapFeatureClassNameToLayerName(feature.Attributes[WorkOrderLine_FeatureClass_Name].ToString());
                                        if (layerName == string.Empty)
                                            layerName = feature.Attributes[WorkOrderLine_FeatureClass_Name].ToString();
                                    }
                                    else
                                    {
                                        layerName = EFUtils.MapFeatureClassNameToLayerName(feature.Attributes[WorkOrderPolygon_FeatureClass_Name].ToString());
                                        if (layerName == string.Empty)
                                            layerName = feature.Attributes[WorkOrderPolygon_FeatureClass_Name].ToString();
                                    }
                                    // The alias comes from the matching feature class reference.
                                    // The layer name is used when there is no reference or its
                                    // alias is null.
                                    WorkOrderFeatureClassRef workOrderFeatureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(ww => ww.FeatureClassName == layerName);

                                    // Clone the feature to a WorkFeature object
                                    wf = new WorkFeature()
                                    {
                                        WorkOrderTypeGlobalID = workOrder.WorkOrderTypeGlobalID,
                                        LayerName = layerName,
                                        FeatureClassAliasName = workOrderFeatureClassRef == null || workOrderFeatureClassRef.FeatureClassAliasName == null ? string.IsNullOrEmpty(layerName) ? string.Empty : layerName : workOrderFeatureClassRef.FeatureClassAliasName,
                                        ObjectId = Convert.ToInt32(feature.Attributes[((ArcGISFeatureTable) workPointTable).ObjectIdField].ToString()),
                                        GlobalId = (Guid)feature.Attributes[((ArcGISFeatureTable) workPointTable).GlobalIdField],
                                        DisplayValue = feature.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Display_Value].ToString(),
                                        CreationDate = feature.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)feature.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime(),
                                        CompletionDate = feature.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)feature.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime(),
                                        EmployeeName = feature.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Employee_Name].ToString(),
                                        CompleteWorkFeatureEnabled = workFeatureRequiresPhoto,
                                        IsDeleteWorkFeatureEnabled = autoComplete ? workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures : workOrderTaskType.CanDeleteWorkFeatures,
                                        EditWorkFeatureEnabled = await WorkFeatureHasAssets(feature, false),
                                        AllOkEnabled = !workFeatureRequiresPhoto && GetOneClickCompleteEnabledForType(workOrderTaskType.GlobalId),
                                        CircuitId = feature.Attributes[WorkOrderPoint_Circuit_Id] == null ? string.Empty : feature.Attributes[WorkOrderPoint_Circuit_Id].ToString(),
                                        GeodatabaseFeature = feature,
                                        WorkOrderTaskTypeGlobalID = workOrderTaskType.GlobalId,
                                        SymbolField = GetSymbolFieldString(workOrderTaskType, feature.Attributes[WorkOrderPoint_Status].ToString())
                                    };
                                    workOrder.WorkFeatures.Add(wf);
                                }
                                // Moves one feature between status buckets. For example, with
                                // counts new 3 and complete 1, completing a new feature gives new
                                // 2 and complete 2.
                                workOrder.WorkCodeCounts[tempWorkCode] = workOrder.WorkCodeCounts[tempWorkCode] - 1;
                                if (autoComplete)
                                {
                                    workOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue] = workOrder.WorkCodeCounts[WorkFeatureCompleteCodedValue] + 1;

                                    // Keeps the WorkFeature, its status text and its attached
                                    // geodatabase feature in step with the new status, and sets
                                    // the button flags a completed feature shows.
                                    wf.Status = WorkFeatureCompleteCodedValue;
                                    wf.StatusDescription = m_WorkStatusCodedValues[WorkFeatureCompleteCodedValue];
                                    wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] = WorkFeatureCompleteCodedValue;
                                    wf.IsDeleteWorkFeatureEnabled = workOrderTaskType.CanEditCompletedWork && workOrderTaskType.CanDeleteWorkFeatures;
                                    wf.CompleteWorkFeatureEnabled = false;
                                    // When completed features stay listed, points lose the All OK
                                    // and complete actions, while lines and polygons switch from
                                    // All OK to a Not Worked action allowed only when
                                    // CanEditCompletedWork is set.
                                    if (workOrder.IncludeCompletedWorkFeatures)
                                    {
                                        if (wf.GeodatabaseFeature.Geometry is MapPoint)
                                        {
                                            wf.AllOkEnabled = false;
                                            wf.CompleteWorkFeatureEnabled = false;
                                        }
                                        else
                                        {
                                            wf.AllOkVisible = false;
                                            wf.NotWorkedVisible = true;
                                            wf.NotWorkedEnabled = workOrderTaskType.CanEditCompletedWork;
                                        }
                                    }
                                }
                                else
                                {
                                    // Reopening any feature also sets the in-memory work order
                                    // back to the new-work code. The matching geodatabase rows are
                                    // updated after the loop.
                                    workOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] = workOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] + 1;
                                    workOrder.StatusCode = ConfigManager.WorkManagementToolSettings.NewWorkCode;

                                    wf.Status = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                                    wf.StatusDescription = m_WorkStatusCodedValues[ConfigManager.WorkManagementToolSettings.NewWorkCode];
                                    wf.GeodatabaseFeature.Attributes[WorkOrderPoint_Status] = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                                    wf.IsDeleteWorkFeatureEnabled = workOrderTaskType.CanDeleteWorkFeatures;
                                    wf.CompleteWorkFeatureEnabled = true;
                                    // Points regain the one-click action using the task type
                                    // looked up by the raw attribute id. Lines and polygons show
                                    // All OK again and hide Not Worked.
                                    if (workOrder.IncludeCompletedWorkFeatures)
                                    {
                                        if (wf.GeodatabaseFeature.Geometry is MapPoint)
                                        {
                                            wf.AllOkEnabled = workOrderTaskType0.OneClickComplete;
                                            wf.CompleteWorkFeatureEnabled = true;
                                        }
                                        else
                                        {
                                            wf.AllOkVisible = true;
                                            wf.NotWorkedVisible = false;
                                            wf.AllOkEnabled = workOrderTaskType.OneClickComplete;
                                        }
                                    }
                                }
                            }
                            // Runs only when features were un-completed. The recorded ids are
                            // already uppercased and are wrapped here as '{ID}'; repeated ids
                            // simply repeat inside the "in" list. Every matching work order row is
                            // set back to the new-work code and saved in one update.
                            if (completeFeaturesWorkOrderGlobalIds.Any())
                            {
                                GeodatabaseFeatureTable workOrderTable = await Task.Run(() => m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder"));
                                string completeFeaturesWorkOrderGlobalIdArray = string.Join(",", completeFeaturesWorkOrderGlobalIds.Select(w => $"'{{{w}}}'"));
                                string workOrderWhereClause = string.Format(WorkOrder_GlobalID + " in ({0})", completeFeaturesWorkOrderGlobalIdArray);
                                IEnumerable<Feature> workOrderFeatures = await m_LocalGDBStallion.QueryFeatureTable(workOrderTable, workOrderWhereClause);
                                foreach (var workOrderFeature in workOrderFeatures)
                                    workOrderFeature.Attributes[WorkOrder_Status] = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                                await m_LocalGDBStallion.UpdateFeatures(workOrderTable, workOrderFeatures);
                                workOrderTable = null;
                            }
                            // Splits the edited features by geometry so each batch goes to its own
                            // table. A feature with null geometry matches none of the three and is
                            // not saved.
                            IEnumerable<Feature> pointsToUpdate = features.Where(f => f.Geometry?.GeometryType == GeometryType.Point);
                            IEnumerable<Feature> linesToUpdate = features.Where(f => f.Geometry?.GeometryType == GeometryType.Polyline);
                            IEnumerable<Feature> polyToUpdate = features.Where(f => f.Geometry?.GeometryType == GeometryType.Polygon);

                            // Point outbound records
                            if (pointsToUpdate.Any())
                            {
                                // Each table is updated before its outbound records are written,
                                // and outbound records are written only for completion. The
                                // Polyline test picks WorkLineComplete for lines,
                                // WorkPointComplete for points and WorkPolygonComplete for
                                // polygons.
                                await m_LocalGDBStallion.UpdateFeatures(workPointTable, pointsToUpdate);
                                if (autoComplete)
                                {
                                    foreach (var editedFeature in pointsToUpdate)
                                    {
                                        var workOrderGlobalId = (Guid)editedFeature.Attributes[WorkOrderPoint_WorkOrder_GlobalID];
                                        var workOrderPointGlobalId = (Guid)editedFeature.Attributes[WorkOrderPoint_GlobalID];
                                        await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable,
                                            workOrderGlobalId, editedFeature.Geometry is Polyline ? "WorkLineComplete" : "WorkPointComplete", workOrderPointGlobalId);
                                    }
                                }
                            }
                            // Line outbound records
                            if (linesToUpdate.Any())
                            {
                                await m_LocalGDBStallion.UpdateFeatures(workLineTable, linesToUpdate);
                                if (autoComplete)
                                {
                                    foreach (var editedFeature in linesToUpdate)
                                    {
                                        var workOrderGlobalId = (Guid)editedFeature.Attributes[WorkOrderLine_WorkOrder_GlobalID];
                                        var workOrderLineGlobalId = (Guid)editedFeature.Attributes[WorkOrderLine_GlobalID];
                                        await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable,
                                            workOrderGlobalId, editedFeature.Geometry is Polyline ? "WorkLineComplete" : "WorkPointComplete", workOrderLineGlobalId);
                                    }
                                }
                            }
                            // Poly outbound records
                            if (polyToUpdate.Any())
                            {
                                await m_LocalGDBStallion.UpdateFeatures(workPolygonTable, polyToUpdate);
                                if (autoComplete)
                                {
                                    foreach (var editedFeature in polyToUpdate)
                                    {
                                        var workOrderGlobalId = (Guid)editedFeature.Attributes[WorkOrderPolygon_WorkOrder_GlobalID];
                                        var workOrderPolygonGlobalId = (Guid)editedFeature.Attributes[WorkOrderPolygon_GlobalID];
                                        await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable,
                                            workOrderGlobalId, editedFeature.Geometry is Polyline ? "WorkLineComplete" : "WorkPolygonComplete", workOrderPolygonGlobalId);
                                    }
                                }
                            }
                            // Refreshes the counts text, the filtered feature list and the
                            // complete-order button from the updated in-memory state, then runs
                            // GeodatabaseChanges.
                            SetCountText(this.SelectedWorkOrder);
                            SetFilteredWorkFeatures(true);
                            SetCompleteWorkOrderEnabled(this.SelectedWorkOrder);

                            await GeodatabaseChanges();

                            // Clears the selection only after the saves, so the highlighted
                            // features stay visible while the work runs.
                            pointFeatureLayer.ClearSelection();
                            lineFeatureLayer.ClearSelection();
                            polygonFeatureLayer.ClearSelection();

                            // Save the start and finish dates of the selected work order when its type asks for it
                            if (autoComplete)
                            {
                                WorkOrderType wt = this.m_WorkOrderTypes.Where(x => x.GlobalId == this.SelectedWorkOrder.WorkOrderTypeGlobalID).FirstOrDefault();
                                if (wt != null)
                                {
                                    GeodatabaseFeatureTable workOrderTable = null;
                                    if (wt.AutoSaveStartDate && this.SelectedWorkOrder.StartDate == null)
                                    {
                                        this.SelectedWorkOrder.StartDate = DateTime.Now;
                                        this.SelectedWorkOrder.GeodatabaseFeature.Attributes[WorkOrder_StartDate] = DateTime.Now.ToServerDateTime();
                                        workOrderTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                                        await m_LocalGDBStallion.UpdateFeature(workOrderTable, this.SelectedWorkOrder.GeodatabaseFeature);
                                    }
                                    bool allFeaturesComplete = this.SelectedWorkOrder.WorkFeatures.All(y => y.Status == WorkFeatureCompleteCodedValue);
                                    if (wt.AutoSaveEndDate && allFeaturesComplete)
                                    {
                                        this.SelectedWorkOrder.FinishDate = DateTime.Now;
                                        this.SelectedWorkOrder.GeodatabaseFeature.Attributes[WorkOrder_FinishDate] = DateTime.Now.ToServerDateTime();
                                        // The WorkOrder table is fetched once and reused when both
                                        // dates are saved.
                                        if (workOrderTable == null)
                                        {
                                            workOrderTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                                        }
                                        await m_LocalGDBStallion.UpdateFeature(workOrderTable, this.SelectedWorkOrder.GeodatabaseFeature);
                                    }
                                    workOrderTable = null;
                                }
                                wt = null;
                            }
                            break;
                        case MultiselectType.Edit:
                            // The Edit path needs exactly one task type.
                            // MultiEditWorkOrderTaskTypes supplies the editable types, and none
                            // ends the action with a toast.
                            List<Feature> processFeatures = new List<Feature>();
                            // Check that all selected features are editable by the user
                            List<WorkOrderTaskType> types = await Task.Run(() => this.MultiEditWorkOrderTaskTypes());
                            processFeatures = new List<Feature>();
                            Guid selWottGlobalId = new Guid();
                            if (types.Count == 0)
                            {
                                EFMessenger.toastMsg("None of the selected features are editable");
                                return;
                            }
                            // With several types, a modal picker lists them by name and waits on
                            // PageClosedTask. A null result means the picker was closed without a
                            // choice, which clears the selection and ends the method.
                            if (types.Count > 1)
                            {
                                ObservableCollection<SelectFromMultipleObject> subtypeValues = new ObservableCollection<SelectFromMultipleObject>();
                                // Need to show workflow category picker
                                foreach (WorkOrderTaskType item in types)
                                {
                                    SelectFromMultipleObject subtype = new SelectFromMultipleObject();
                                    subtype.ObjectHeader = item.WOTaskType;
                                    subtype.ObjectIdVisible = false;
                                    subtype.GlobalId = item.GlobalId.ToString();
                                    subtypeValues.Add(subtype);
                                }
                                SelectFromMultipleObjectsWindow wbEditWorkbookWindow = new SelectFromMultipleObjectsWindow(
                                    "EditObject_ToolHeader32.png",
                                    "Edit Multiple Features",
                                    "Select a Work Task Type to Edit:",
                                    subtypeValues,
                                    false);
                                await Application.Current.MainPage.Navigation.PushModalAsync(wbEditWorkbookWindow);
                                SelectFromMultipleObject selectedObject = await wbEditWorkbookWindow.PageClosedTask;
                                if (selectedObject != null)
                                {
                                    selWottGlobalId = Guid.Parse(wbEditWorkbookWindow.SelectedObject.GlobalId);
                                    // Copies every selected feature into processFeatures once a
                                    // type is chosen.
                                    var task = Task.Run(() => features.ToList());
                                    var processFeatures2 = await task;
                                    processFeatures = processFeatures2;
                                }
                                else
                                {
                                    pointFeatureLayer.ClearSelection();
                                    lineFeatureLayer.ClearSelection();
                                    polygonFeatureLayer.ClearSelection();
                                    return;
                                }
                                wbEditWorkbookWindow = null;
                            }
                            else
                            {
                                // With one type, it is used directly and the selected list is
                                // processed as is.
                                selWottGlobalId = types[0].GlobalId;
                                processFeatures = features;
                            }
                            // Confirmation uses the task type chosen above.
                            WorkOrderTaskType wott2 = this.m_WorkOrderTaskTypes.FirstOrDefault(t => t.GlobalId == selWottGlobalId);
                            bool confirmEdit = await ConfirmMultiEdit(processFeatures, wott2);
                            if (!confirmEdit)
                            {
                                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                                pointFeatureLayer.ClearSelection();
                                lineFeatureLayer.ClearSelection();
                                polygonFeatureLayer.ClearSelection();
                                return;
                            }
                            else
                            {
                                // After confirmation the selection is rebuilt on the layer that
                                // matches the first feature's geometry, and all processFeatures
                                // are passed to that layer. The first feature exists because the
                                // list is not empty here.
                                pointFeatureLayer.ClearSelection();
                                lineFeatureLayer.ClearSelection();
                                polygonFeatureLayer.ClearSelection();

                                if (processFeatures[0].Geometry != null && processFeatures[0].Geometry.GeometryType == GeometryType.Point)
                                {
                                    pointFeatureLayer.SelectFeatures(processFeatures);
                                }
                                else if (processFeatures[0].Geometry != null && processFeatures[0].Geometry.GeometryType == GeometryType.Polyline)
                                {
                                    lineFeatureLayer.SelectFeatures(processFeatures);
                                }
                                else
                                {
                                    polygonFeatureLayer.SelectFeatures(processFeatures);
                                }
                                WorkOrderTaskType selWott = this.m_WorkOrderTaskTypes.FirstOrDefault(t => t.GlobalId == selWottGlobalId);
                                // The form title comes from the alias of the first feature class
                                // reference linked to the chosen task type, or is empty when there
                                // is none.
                                string wotName = this.m_WorkOrderFeatureClassRefs.FirstOrDefault(c => c.WorkOrderTaskTypeGlobalId == selWott.GlobalId)?.FeatureClassAliasName;
                                if (wotName == null)
                                    wotName = string.Empty;
                                bool okToCheckForAssets = false;
                                bool featureHasAssets = false;
                                // The asset check runs only for a single feature.
                                // okToCheckForAssets also requires that the attribute panel
                                // applies to the chosen type.
                                if (processFeatures.Count() == 1)
                                {
                                    featureHasAssets = await WorkFeatureHasAssets(processFeatures.ElementAt(0), true);
                                    okToCheckForAssets = featureHasAssets && AttributePanelOpen(selWottGlobalId);
                                }
                                // Bundles the chosen task type, the selected work order's type,
                                // the work order, the features and every cached lookup and rule
                                // list that the workflow form needs.
                                WorkFlowParams wfParams = new WorkFlowParams(
                                    selWott,
                                    (from wt in this.m_WorkOrderTypes
                                     where wt.GlobalId == this.SelectedWorkOrder.WorkOrderTypeGlobalID
                                     select wt).FirstOrDefault(),
                                    this.SelectedWorkOrder,
                                    processFeatures,
                                    this.m_WorkGeodatabase,
                                    this.m_WorkOrderFeatureClassRefs,
                                    this.m_WorkflowCategoryLookups,
                                    this.m_WorkflowValueLookups,
                                    this.m_WorkOrderCommentLookups,
                                    this.m_WorkflowRules,
                                    this.m_WorkflowRuleQueries,
                                    this.m_WorkflowRuleResults,
                                    this.m_WorkOrderTaskTypes,
                                    wotName,
                                    false
                                    );

                                WorkFlowForm wfForm = new WorkFlowForm(wfParams, okToCheckForAssets, featureHasAssets);
                                // Loads the form's data before the form is shown.
                                await wfForm.LoadData();

                                // The main page is hidden while the modal form is open. The
                                // finally block shows it again even when the form throws.
                                Application.Current.MainPage.IsVisible = false;
                                WorkFlowResults pageResults = null;
                                try
                                {
                                    // Show workflow form
                                    await Application.Current.MainPage.Navigation.PushModalAsync(wfForm);
                                    pageResults = await wfForm.PageClosedTask;
                                    // Results are applied, the map refreshed and changes recorded
                                    // only when the form reports PageClosed as true. Any other
                                    // outcome leaves the features unchanged.
                                    if (pageResults != null && pageResults.PageClosed == true)
                                    {
                                        // Workflow results are applied to every feature in
                                        // processFeatures.
                                        ProcessWorkflowResults(processFeatures, pageResults);

                                        await UpdateMapWithCurrentWorkOrdersAsync();
                                        await GeodatabaseChanges();
                                    }
                                    wfForm.Dispose();
                                    wfForm = null;
                                }
                                finally
                                {
                                    Application.Current.MainPage.IsVisible = true;
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // An empty selection clears all three layers and starts the same bulk tool
                    // again: Complete and Incomplete pass the enum name as a string, and Edit
                    // passes null.
                    EFMessenger.toastMsg("No work features selected ...");
                    pointFeatureLayer.ClearSelection();
                    lineFeatureLayer.ClearSelection();
                    polygonFeatureLayer.ClearSelection();
                    switch (multiselectType)
                    {
                        case MultiselectType.Complete:
                        case MultiselectType.Incomplete:
                            CompleteMultipleWorkFeatures(multiselectType.ToString());
                            break;
                        case MultiselectType.Edit:
                            EditMultipleWorkFeatures(null);
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                // Clears the busy indicator that the status path may have raised, then logs and
                // displays the exception.
                this.IsBusy = false;
                nlogLogger.Error(exc, exc.StackTrace);
                EFMessenger.ShowAndLogExceptions(exc);
            }
            finally
            {
                // Runs on every exit, including returns and errors, so auto sync never stays
                // disabled after this method ends.
                _autoSyncDisabled = false;
                nlogLogger.Trace("Auto Sync enabled on exit of PerformMultiSelectTask");
            }
        }
    }
}
