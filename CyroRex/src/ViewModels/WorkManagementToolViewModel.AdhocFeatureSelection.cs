/*
 * Handles the work-order editing steps of a map tool: completing a work order, deleting a work
 * feature along with its linked asset rows, picking map features by rectangle to add to an ad hoc
 * work order, and applying the tool's settings. Edits are written to a local work geodatabase
 * through m_LocalGDBStallion. Completing an order and deleting a feature also add a row to the
 * outbound queue table through EFUtils.CreateOutboundRecord. Ad hoc selection runs in a loop of
 * rectangle sketches; each round fills AdhocWorkFeatureList and MultiSelectList together and hands
 * them to the multi-select panel. While these commands run, IsBusy and BusyContent drive the busy
 * display, and each method clears IsBusy in a finally block.
 */
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Public Methods

        /// <summary>
        /// Expects the GlobalId of a work order as a Guid. The confirmation is asked before the try
        /// block, so declining returns without touching IsBusy and without running the finally
        /// block.
        /// </summary>
        public async void CompleteWorkOrder(object parameter)
        {
            if (!await EFMessenger.yesNoMsg("Do you want to complete the work order?", "Complete Work Order")) return;
            try
            {
                BusyContent = "Completing work order ...";
                IsBusy = true;
                // A parameter that is not a Guid skips all edits, but the finally block still runs
                // and refreshes the selected order's state.
                if (parameter is Guid guidParameter)
                {
                    var workOrder = WorkOrders.FirstOrDefault(a => a.GlobalId == guidParameter);
                    // An unknown GlobalId returns from inside the try, so the finally block still
                    // clears IsBusy.
                    if (workOrder == null) return;
                    // Makes this order the selected one first, because the finally block works on
                    // SelectedWorkOrder rather than on the local variable.
                    SetSelectedWorkOrder(workOrder, false);
                    var workOrderFeatureTable =
                        m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                    if (workOrderFeatureTable == null)
                    {
                        await EFMessenger.infoMsg("Unable to find work order table in geodatabase ...");
                        return;
                    }
                    // The description is looked up in the status field's coded-value domain using
                    // the configured complete code. If that code is not a number within the Int16
                    // range, Convert.ToInt16 throws and the catch block reports the error.
                    workOrder.StatusCode = ConfigManager.WorkManagementToolSettings.CompleteWorkCode;
                    workOrder.CompletedBy = ApplicationManager.SessionManager.UserName;
                    workOrder.StatusDescription = EFUtils.GetDomainValueFromCode(
                        workOrderFeatureTable.GetField(WorkOrder_Status).Domain,
                        Convert.ToInt16(workOrder.StatusCode)).ToString();
                    // Local time is kept on the model and is converted with ToServerDateTime only
                    // when it is written to the geodatabase.
                    workOrder.FinishDate = DateTime.Now;

                    // Locks the per-feature buttons on the completed order. All OK and Not Worked
                    // are turned off for every feature, but delete is turned off only for features
                    // whose status is not the complete value, so completed features stay
                    // deletable.
                    foreach (var feature in workOrder.WorkFeatures)
                    {
                        feature.AllOkEnabled = false;
                        feature.NotWorkedEnabled = false;
                        if (feature.Status != WorkFeatureCompleteCodedValue)
                        {
                            feature.IsDeleteWorkFeatureEnabled = false;
                        }
                    }

                    // Every work order is disposed before the collection is replaced by a sorted
                    // collection that holds the same objects.
                    foreach (var aWorkOrder in WorkOrders)
                    {
                        aWorkOrder.Dispose();
                    }
                    WorkOrders = new ObservableCollection<WorkOrder>(WorkOrders.SortWorkOrders());

                    // Status, finish date and completer are copied onto the geodatabase feature
                    // before it is saved. The outbound record is then written with the work order
                    // GlobalId in both id arguments, and GeodatabaseChanges runs last, after both
                    // writes.
                    SetAttributeIfExists(workOrder.GeodatabaseFeature, WorkOrder_Status, workOrder.StatusCode);
                    SetAttributeIfExists(workOrder.GeodatabaseFeature, WorkOrder_FinishDate, workOrder.FinishDate.ToServerDateTime());
                    SetAttributeIfExists(workOrder.GeodatabaseFeature, WorkOrder_CompletedBy, workOrder.CompletedBy);
                    await m_LocalGDBStallion.UpdateFeature(workOrderFeatureTable, workOrder.GeodatabaseFeature);
                    await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable, workOrder.GlobalId, "WorkOrderComplete", workOrder.GlobalId);
                    await GeodatabaseChanges();
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and then shown; the finally block still
                // resets the busy and enabled state.
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
            finally
            {
                IsBusy = false;

                // Recomputes whether Complete is enabled. If the selected order has no features in
                // memory, they are reloaded so the list is not left empty.
                SetCompleteWorkOrderEnabled(SelectedWorkOrder);
                if (!SelectedWorkOrder.WorkFeatures.Any())
                {
                    await LoadWorkFeaturesForWorkOrder(SelectedWorkOrder, false);
                }
            }
        }

        /// <summary>
        /// Expects the GlobalId of an entry in WorkFeatures. The display name is the part of
        /// SymbolField before the first SymbolFieldSeparator; if SymbolField holds A, then the
        /// separator, then B, the prompt uses A.
        /// </summary>
        public async void DeleteWorkFeature(object parameter)
        {
            if (!(parameter is Guid guidParameter)) return;
            var workFeature = WorkFeatures.FirstOrDefault(w => w.GlobalId == guidParameter);
            // The task type is matched only when the feature was found. It is needed only when the
            // feature has no geometry.
            var workOrderTaskType = m_WorkOrderTaskTypes.FirstOrDefault(wt =>
                workFeature != null && wt.GlobalId == workFeature.WorkOrderTaskTypeGlobalID);
            var displayName = "work feature";
            var layerName = string.Empty;
            var layerNameDelete = string.Empty;
            var changeRecordGlobalId = Guid.Empty;
            // If no feature matches, the prompt still uses the name "work feature", but confirming
            // does nothing because every step below requires the feature.
            if (workFeature != null)
                displayName = workFeature.SymbolField.Split(SymbolFieldSeparator, StringSplitOptions.None)[0];

            if (!await EFMessenger.yesNoMsg("Are you sure you want to delete this " + displayName + "?", "Delete " + displayName))
                return;

            try
            {
                IsBusy = true;
                BusyContent = "Deleting " + displayName + " ...";

                var isPointLayer = false;
                if (workFeature != null)
                {
                    // The geometry type picks the table, the delete-queue name and the GlobalID
                    // field. Polyline maps to the line tables, point maps to the point tables, and
                    // every other type falls to the polygon tables.
                    if (workFeature.GeodatabaseFeature.Geometry != null)
                    {
                        switch (workFeature.GeodatabaseFeature.Geometry.GeometryType)
                        {
                            case GeometryType.Polyline:
                                layerName = "WorkOrderLine";
                                layerNameDelete = "WorkLineDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID];
                                break;
                            case GeometryType.Point:
                                layerName = "WorkOrderPoint";
                                layerNameDelete = "WorkPointDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID];
                                break;
                            default:
                                layerName = "WorkOrderPolygon";
                                layerNameDelete = "WorkPolygonDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID];
                                break;
                        }
                    }
                    else
                    {
                        // Without geometry, the task type's NewFeatureGeometryType string decides
                        // instead. A value other than "Line", "Point" or "Polygon" leaves
                        // layerName and layerNameDelete empty.
                        switch (workOrderTaskType.NewFeatureGeometryType)
                        {
                            case "Line":
                                layerName = "WorkOrderLine";
                                layerNameDelete = "WorkLineDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID];
                                break;
                            case "Point":
                                layerName = "WorkOrderPoint";
                                layerNameDelete = "WorkPointDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID];
                                break;
                            case "Polygon":
                                layerName = "WorkOrderPolygon";
                                layerNameDelete = "WorkPolygonDelete";
                                changeRecordGlobalId = (Guid)workFeature.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID];
                                break;
                        }
                    }

                    var workFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, layerName);
                    if (layerName == "WorkOrderPoint")
                    {
                        isPointLayer = true;
                    }
                    var workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);
                    var featureGdid = workFeature.GlobalId;
                    // Asset rows are matched on the point, line or polygon foreign key against the
                    // GlobalId written in uppercase inside braces; for example, Guid
                    // 0f8fad5b-d9cb-469f-a165-70867728950e becomes
                    // '{0F8FAD5B-D9CB-469F-A165-70867728950E}'.
                    var queryString = isPointLayer
                        ? WorkOrderAsset_WorkOrderPoint_GlobalID + " = '{" + featureGdid.ToString().ToUpper() + "}'"
                        : (layerName == "WorkOrderLine" ? WorkOrderAsset_WorkOrderLine_GlobalID : WorkOrderAsset_WorkOrderPolygon_GlobalID) + " = '{" + featureGdid.ToString().ToUpper() + "}'";
                    var assetRecords = await m_LocalGDBStallion.QueryFeatureTable(workOrderAssetTable, queryString);
                    // Linked asset rows are deleted first, then the feature is taken out of both
                    // in-memory lists, then its own row is deleted. The outbound record is written
                    // against the selected work order, not against the feature.
                    await m_LocalGDBStallion.DeleteFeature(workOrderAssetTable, assetRecords.ToArray());
                    WorkFeatures.Remove(workFeature);
                    FilteredWorkFeatures.Remove(workFeature);

                    await m_LocalGDBStallion.DeleteFeature(workFeatureTable, workFeature.GeodatabaseFeature);

                    await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable, SelectedWorkOrder.GlobalId, layerNameDelete, changeRecordGlobalId);

                    // Recounts the selected order's features. For ad hoc orders, the boundary is
                    // rebuilt so it reflects the removal.
                    FilteredWorkPointsCount(SelectedWorkOrder.WorkFeatures, SelectedWorkOrder.WorkOrderTypeUnits);
                    if (SelectedWorkOrder.IsAdhoc)
                    {
                        await UpdateAdHocWorkOrderBoundary();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the deletes is shown with a message asking the user to have
                // an administrator remove the item; by then some rows may already be deleted.
                EFMessenger.ShowAndLogExceptions<Exception>(ex,
                    "There was an error deleting the work feature.  Please contact your administrator to delete this item.", false);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Any filter change re-filters the work feature list; the parameter is not used.
        /// </summary>
        public void WorkFeatureFilterChanged(object paramater)
        {
            SetFilteredWorkFeatures(true);
        }

        /// <summary>
        /// Hiding a patrol segment goes through the same re-filtering path as a filter change.
        /// </summary>
        public void HidePatrolSegment()
        {
            SetFilteredWorkFeatures(true);
        }

        #region Update Work Order Feature Data

        /// <summary>
        /// Refuses completed orders unless their type allows adding features to completed work; in
        /// that case the map goes back to the pan tool. Otherwise it saves the left panel state,
        /// switches the editing mode and map tool, and shows the empty multi-select list.
        /// </summary>
        public async void AddAdhocWorkOrderFeatures(object parameter)
        {
            if (!SelectedWorkOrder.IsWorkOrderTypeCanAddWorkFeatureToCompletedWork &&
                SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
            {
                EFMessenger.toastMsg("Unable to add work feature to completed work order");
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan, "");
                return;
            }

            IsAdditionToolsPopupOpen = false;

            SaveCurrentStateOfLeftPanel();
            m_EditingType = EditingType.AddAdhocWorkOrderFeatures;
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.AddAdhocWorkFeatures, "");

            WorkOrdersVisible = false;
            WorkPointsVisible = false;
            MultiSelectListVisible = true;
            MultiSelectTaskDescription = "Add New Work Features:";
            MultiSelectList.Clear();

            // Each pass runs one rectangle selection. Only a TaskCanceledException ends the loop;
            // other errors are logged and a new sketch starts. A null sketch result also starts
            // another pass. The left panel is reset after every pass, including the one that was
            // cancelled.
            while (true)
            {
                try
                {
                    await PerformFeaturesInMapSelection();
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    nlogLogger.Error(ex, ex.StackTrace);
                    EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
                }
                finally
                {
                    ResetLeftPanelToStateBeforeShowingMultipleSelectPanel();
                }
            }

            // Runs once the loop has been left by cancellation, closing the multi-select state.
            CancelMultiSelect(null);
        }

        /// <summary>
        /// Clears the selection on every feature layer in the map, so highlights from earlier
        /// passes or other layers do not remain.
        /// </summary>
        private void ClearSelectedFeaturesFromFeatureLayers()
        {
            foreach (var layer in ApplicationManager.MainMapView.Map.AllLayers)
            {
                if (layer is FeatureLayer featureLayer)
                {
                    featureLayer.ClearSelection();
                }
            }
        }

        /// <summary>
        /// Starts a rectangle sketch with the tool's fill and line symbols and waits for the user.
        /// A null result switches to pan and returns without clearing the previous results.
        /// </summary>
        private async Task PerformFeaturesInMapSelection()
        {
            ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
            ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
            var lyrsToTurnOff = new List<Layer>();
            try
            {
                var geometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Rectangle, false);
                if (geometry == null)
                {
                    EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan, "");
                    return;
                }

                // The previous pass's graphics, list entries, ad hoc features and layer selections
                // are all cleared before the new selection is built.
                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Clear();
                MultiSelectList.Clear();
                IsBusy = true;
                BusyContent = "Selecting features for adhoc work order type ...";
                AdhocWorkFeatureList.Clear();
                ClearSelectedFeaturesFromFeatureLayers();

                var selectedAdhocWorkOrderType = GetWorkOrderTypeForWorkOrder(SelectedWorkOrder);
                // Only task types of the order's type that allow adding features and are not
                // segment tasks take part.
                var adhocWorkOrderTaskTypes =
                    GetWorkOrderTaskTypesForWorkOrderType(selectedAdhocWorkOrderType)
                        .Where(x => x.CanAddWorkFeatures
                                    && !x.DoSegment);

                foreach (var adhocWorkOrderTaskType in adhocWorkOrderTaskTypes)
                {
                    var featureClassRefs = GetWorkOrderFeatureClassRefsForWorkOrderTaskType(adhocWorkOrderTaskType);
                    foreach (var adhocWorkOrderFeatureClassRef in featureClassRefs)
                    {
                        // The first map layer whose feature class name matches is used. A class
                        // with no layer in the map is skipped.
                        var featureLayerForAdhocWorkOrderFeature =
                            EFUtils.GetMapLayersByFeatureClassName(adhocWorkOrderFeatureClassRef.FeatureClassName).FirstOrDefault() as FeatureLayer;

                        if (featureLayerForAdhocWorkOrderFeature != null)
                        {
                            // Hidden layers are made visible for the selection and are recorded so
                            // the finally block can hide them again.
                            if (!featureLayerForAdhocWorkOrderFeature.IsVisible)
                            {
                                featureLayerForAdhocWorkOrderFeature.IsVisible = true;
                                lyrsToTurnOff.Add(featureLayerForAdhocWorkOrderFeature);
                            }

                            var qp = new QueryParameters
                            {
                                Geometry = geometry,
                                OutSpatialReference = ApplicationManager.MainMapView.SpatialReference,
                                ReturnGeometry = true,
                                SpatialRelationship = SpatialRelationship.Intersects,
                                WhereClause = adhocWorkOrderFeatureClassRef.FeatureClassDefExpr
                            };

                            var hasError = false;
                            FeatureQueryResult results = null;

                            // An Intersects query that throws for any reason is retried once with
                            // EnvelopeIntersects. If the retry also throws, the error reaches the
                            // caller's loop.
                            try
                            {
                                results = await featureLayerForAdhocWorkOrderFeature.SelectFeaturesAsync(qp, SelectionMode.New);
                            }
                            catch
                            {
                                hasError = true;
                            }

                            if (hasError)
                            {
                                qp.SpatialRelationship = SpatialRelationship.EnvelopeIntersects;
                                results = await featureLayerForAdhocWorkOrderFeature.SelectFeaturesAsync(qp, SelectionMode.New);
                            }

                            // count starts at 1 and grows only when a feature is added, and it
                            // resets for each feature class reference. With a maximum of 3, the
                            // fourth new feature triggers the toast and stops this class. A
                            // maximum of 0 or less means no limit. The toast shows the total that
                            // this layer returned.
                            var count = 1;
                            IsBuildingMultiSelectList = true;

                            foreach (var feature in results)
                            {
                                if (count > ConfigManager.WorkManagementToolSettings.MaxAdhocWorkOrderFeatures &&
                                    ConfigManager.WorkManagementToolSettings.MaxAdhocWorkOrderFeatures > 0)
                                {
                                    EFMessenger.toastMsg(
                                        $"{results.Count()} assets selected, showing the first {ConfigManager.WorkManagementToolSettings.MaxAdhocWorkOrderFeatures}");
                                    break;
                                }

                                // The highlight graphic is built and added before the duplicate
                                // check, so a feature already in the list still gets another
                                // graphic.
                                var selectionGraphic = new Graphic
                                {
                                    Geometry = feature.Geometry
                                };
                                AddAdHocWorkFeatureSelectionGraphic(selectionGraphic);

                                // ObjectId is read through the table's ObjectIdField, GlobalId
                                // from the "GLOBALID" attribute cast to Guid. AssetKey is empty
                                // when the reference names no key field.
                                var ahwf = new AdhocWorkFeature
                                {
                                    WorkOrder = SelectedWorkOrder,
                                    WorkOrderType = selectedAdhocWorkOrderType,
                                    WorkOrderTaskType = adhocWorkOrderTaskType,
                                    WorkOrderFeatureClassRef = adhocWorkOrderFeatureClassRef,
                                    LayerName = adhocWorkOrderFeatureClassRef.FeatureClassName,
                                    DisplayField = adhocWorkOrderFeatureClassRef.FeatureClassDisplayField,
                                    FeatureLayer = featureLayerForAdhocWorkOrderFeature,
                                    FeatureClassName = adhocWorkOrderFeatureClassRef.FeatureClassName,
                                    AssetAttributes = (IDictionary<string, object>)feature.Attributes,
                                    AreaDescription = SelectedWorkOrder.AreaDescription,
                                    Geometry = feature.Geometry,
                                    ObjectId = Convert.ToInt32(feature.Attributes[((GeodatabaseFeatureTable)featureLayerForAdhocWorkOrderFeature.FeatureTable).ObjectIdField]),
                                    GlobalId = (Guid)feature.Attributes["GLOBALID"],
                                    AssetKey = string.IsNullOrEmpty(adhocWorkOrderFeatureClassRef.FeatureClassKeyFieldName)
                                        ? string.Empty
                                        : feature.Attributes[adhocWorkOrderFeatureClassRef.FeatureClassKeyFieldName].ToString(),
                                    IsChecked = true
                                };

                                // Features are removed as duplicates by ObjectId within the same
                                // feature class. Two features from different tables with the same
                                // ObjectId are both kept.
                                if (!AdhocWorkFeatureList.Any(x => x.ObjectId == ahwf.ObjectId && x.FeatureClassName == ahwf.FeatureClassName))
                                {
                                    AdhocWorkFeatureList.Add(ahwf);
                                    count++;

                                    // The list entry shows the layer name with the ObjectId under
                                    // it, starts checked, and carries the same graphic, GlobalId
                                    // and key as the ad hoc feature.
                                    var mwo = new SelectFromMultipleObject
                                    {
                                        ObjectHeader = ahwf.LayerName,
                                        ObjectSubheader = ahwf.ObjectId.ToString(),
                                        ObjectSubheaderVisible = true,
                                        ObjectIdVisible = false,
                                        ObjectGraphic = selectionGraphic,
                                        ObjectIcon = ConfigManager.WorkManagementToolSettings.AdhocWorkOrderTypeIcon,
                                        GlobalId = ahwf.GlobalId.ToString(),
                                        WorkOrderFeatureClassRef = ahwf.WorkOrderFeatureClassRef,
                                        AssetKey = ahwf.AssetKey,
                                        HasCheckBox = true,
                                        IsChecked = true
                                    };

                                    MultiSelectList.Add(mwo);
                                }
                            }
                        }
                    }
                }

                // Processing is enabled only when at least one entry has a checkbox.
                ProcessMultiSelectSelectionCommand.IsEnabled = MultiSelectList.Count > 0 &&
                                                               MultiSelectList.Any(x => x.HasCheckBox);

                MultiSelectListVisible = true;

                // With no hits, the user is asked to select again and the graphics are cleared. A
                // single hit is selected and processed at once. Two or more hits are left in the
                // list for the user to choose from.
                switch (MultiSelectList.Count)
                {
                    case 0:
                        EFMessenger.toastMsg("Please select some features ...");
                        m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Clear();
                        break;
                    case 1:
                        SelectedMultiSelectObject = MultiSelectList[0];
                        ProcessMultiSelectSelection(null);
                        break;
                    default:
                        MultiSelectTaskDescription = "Add New Work Features:";
                        MultiSelectListVisible = true;
                        break;
                }
            }
            finally
            {
                // Runs on success, error and cancellation alike. It hides the layers that were
                // shown for the selection and clears both busy flags.
                foreach (var layer in lyrsToTurnOff)
                {
                    layer.IsVisible = false;
                }

                IsBusy = false;
                IsBuildingMultiSelectList = false;
            }
        }

        /// <summary>
        /// Points and polygons both get a 20-point yellow circle with alpha 90 of 255. Polylines
        /// get a 15-wide solid yellow line with alpha 97. Other geometry types keep whatever symbol
        /// they already have.
        /// </summary>
        private void AddAdHocWorkFeatureSelectionGraphic(Graphic gr)
        {
            switch (gr.Geometry.GeometryType)
            {
                case GeometryType.Point:
                case GeometryType.Polygon:
                    gr.Symbol = new SimpleMarkerSymbol
                    {
                        Color = Color.FromArgb(90, Color.Yellow),
                        Style = SimpleMarkerSymbolStyle.Circle,
                        Size = 20,
                    };
                    break;
                case GeometryType.Polyline:
                    gr.Symbol = new SimpleLineSymbol
                    {
                        Color = Color.FromArgb(97, Color.Yellow),
                        Style = SimpleLineSymbolStyle.Solid,
                        Width = 15,
                    };
                    break;
            }

            // The graphic is added only if this same instance is not already in the layer.
            if (m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.IndexOf(gr) == -1)
            {
                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Add(gr);
            }
        }

        #endregion

        #endregion

        #region Configuration

        /// <summary>
        /// Does nothing when no tool settings are loaded. Otherwise it copies the assignment-check
        /// settings and sets up the geodatabase columns.
        /// </summary>
        public async void ConfigureWorkManagementTool()
        {
            try
            {
                if (ConfigManager.WorkManagementToolSettings == null) return;
                CheckForNewAssigments = ConfigManager.WorkManagementToolSettings.CheckForNewAssignments;
                CheckForNewAssignmentsIntervalSeconds =
                    ConfigManager.WorkManagementToolSettings.CheckForNewAssignmentsIntervalSeconds;
                SetGeodatabaseColumns();
                // The base path is a portal-group subdirectory under the app directory for
                // DataDirectory. The main geodatabase sits at base/GdbName and the temporary copy
                // at base/temp/GdbName.
                var workAreaBasePath =
                    EFUtils.CreatePortalGroupSubdirectory(
                        EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.DataDirectory));
                var gdbName = ConfigManager.WorkManagementToolSettings.GdbName;
                m_WorkOrdersGdbPathAndName = Path.Combine(workAreaBasePath, gdbName);
                m_WorkAreaBasePath = workAreaBasePath;
                var pathToTempFolder = Path.Combine(workAreaBasePath, "temp");
                m_WorkOrdersTempGdbPathAndName = Path.Combine(pathToTempFolder, ConfigManager.WorkManagementToolSettings.GdbName);

                if (CheckForNewAssigments)
                {
                    // One assignment check is queued and awaited before the repeating timer
                    // starts, so the first check does not wait a full interval.
                    await _taskQueue.Enqueue(async () =>
                    {
                        await CheckNewAssignments();
                    });
                    StartCheckForNewAssignmentsTimer();
                }

                // Tool visibility comes straight from the settings. Because any exception is
                // swallowed silently, a failure in an earlier step leaves these flags at their
                // previous values.
                AddAdhocWorkFeatureToolVisible = ConfigManager.WorkManagementToolSettings.AddAdhocWorkFeatureToolVisible;
                AddAdhocWorkOrderToolVisible = ConfigManager.WorkManagementToolSettings.AddAdhocWorkOrderToolVisible;
                AddChildWorkOrderToolVisible = ConfigManager.WorkManagementToolSettings.AddChildWorkOrderToolVisible;
                HelicopterPatrolToolVisible = ConfigManager.WorkManagementToolSettings.HelicopterPatrolToolVisible;
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
