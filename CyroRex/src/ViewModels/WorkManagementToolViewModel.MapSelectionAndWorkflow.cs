/*
 * Handles map-driven work feature selection and the workflow that follows it for the work
 * management tool. ProcessMapSelection queries the visible work feature layers around a tapped
 * point and keeps only features that have asset rows, as decided by WorkFeatureHasAssets. It fills
 * MultiSelectList and then either acts directly on a single hit or opens the multi-select panel,
 * which CancelMultiSelect tears down. DisplayWorkflow opens the feature's work order when needed,
 * confirms with the user, builds WorkFlowParams from the cached lookup lists and shows a modal
 * WorkFlowForm whose results are written back and refreshed on the map. WorkOrderAssetHasKey and
 * the feature class reference lookup decide whether an asset row counts as a GIS asset, and the
 * remaining helpers set up the work point filter, toggle completion status and choose icons.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models.WorkManagement;
using CyroRex.Views.WorkManagement.WorkFlow;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using static CyroRex.Components.EFEnums;
using static CyroRex.Utils.EFUtils;
using static CyroRex.Components.ConfigManager;
using CyroRex.Extensions;
using Syncfusion.SfDataGrid.XForms;
using Esri.ArcGISRuntime.UI;
using CyroRex.Models;
using Color = System.Drawing.Color;
using CyroRex.Utils;
using Xamarin.Essentials;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Undoes everything ProcessMapSelection set up for the multi-select panel. It also leaves
        /// any sketch session and the ad hoc tool, so the map returns to a plain state after the
        /// user backs out of a multiple-hit selection.
        /// </summary>
        public void CancelMultiSelect(object parameter)
        {
            //
            // When a user has decided that they do not want to work with any of the available workFeature candidates, clear the UI state, restore
            // tool to vertex selection, and close the pop up list in the multi-select panel ...
            //
            // Clear temporary graphcis layer of any candidate highlights ...
            m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Clear();
            // Clear previous selection ...
            SelectedMultiSelectObject = null;
            // Disable the "OK, I am done selecting ..." button ...
            ProcessMultiSelectSelectionCommand.IsEnabled = false;
            // Clear selected features from map layers ...
            ClearSelectedFeaturesFromFeatureLayers();
            // Close the multi-select panel ...
            MultiSelectListVisible = false;
            // Runs after MultiSelectListVisible is cleared, so the left panel is restored only
            // once the candidate list has been hidden.
            ResetLeftPanelToStateBeforeShowingMultipleSelectPanel();


            // Added to work around a problem where clicking Cancel button after having the multi-select list on screen left the app in sketching mode forever ...
            if (ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                // CanExecute is checked first, so Execute is only invoked when the sketch editor
                // actually has a session it is willing to cancel.
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }
            // The active tool is recognised by comparing its display text with the enum
            // description, so this depends on ActiveToolText holding exactly that description
            // string.
            if (ApplicationManager.MainMapPage.ActiveToolText == EnumExtension.GetDescription(MapToolType.AddAdhocWorkFeatures))
            {
                // Raising MapToolChanged with Pan moves the map off the ad hoc work feature tool,
                // so the next tap is not handled as another ad hoc selection.
                EFEventManager.MapToolChanged(null, MapToolType.Pan);
            }

        }


        /// <summary>
        /// Rebuilds the work point filter choices from the selected work order's features and
        /// resets the filter to show everything. It returns early with the existing values
        /// untouched when no work order is selected.
        /// </summary>
        private void SetWorkFeatureFilter()
        {
            //
            // Process workpoint & line filter ...
            //
            if (this.SelectedWorkOrder == null)
            {
                // Nothing is cleared here, so the filter list keeps whatever values the previously
                // selected work order left in it.
                return;
            }

            // The list always starts with the FilterAll entry, followed by one entry for each
            // distinct feature class name.
            this.WorkPointFilterValues.Clear();
            this.WorkPointFilterValues.Add(FilterAll);

            // When this setting is true, entries are feature class alias names; otherwise they are
            // layer names. The same choice is used on every feature in the loop below.
            var filterWorkPointByAlias = ConfigManager.WorkManagementToolSettings.WorkPointFilterByAlias;

            // See if field filter is to be seen ...
            if (ConfigManager.WorkManagementToolSettings.WorkPointFilterVisible)
            {
                if (this.SelectedWorkOrder != null && this.SelectedWorkOrder.WorkFeatures != null)
                {
                    foreach (var wp in this.SelectedWorkOrder.WorkFeatures)
                    {
                        var featureClassName = filterWorkPointByAlias ? wp.FeatureClassAliasName : wp.LayerName;
                        // Empty names are skipped so that no blank choice appears in the filter
                        // list.
                        if (featureClassName.Length > 0)
                        {
                            // Contains keeps each name only once. For example, features named
                            // Pole, Pole and Span produce the list FilterAll, Pole, Span.
                            if (this.WorkPointFilterValues.Contains(featureClassName) == false)
                            {
                                this.WorkPointFilterValues.Add(featureClassName);
                            }
                        }

                    }
                }

                // A count above 2 means FilterAll plus at least two distinct names. A work order
                // with only Pole features gives a count of 2 and hides the filter, because
                // filtering on a single class would change nothing.
                this.WorkPointFilterVisible = this.WorkPointFilterValues.Count > 2;
            }
            else
            {
                this.WorkPointFilterVisible = false;
            }

            // Filtering is reset on every rebuild, so a filter chosen for the previous work order
            // is never carried over to this one.
            this.SelectedWorkPointFilter = FilterAll;
            this.ClearFilterCommandVisible = false;

        }

        /// <summary>
        /// Looks up whether one-click completion is allowed for a work order task type. A type with
        /// no entry in WorkTaskTypeOneClickCompleteMap defaults to true, so only an explicit false
        /// entry disables it.
        /// </summary>
        private bool GetOneClickCompleteEnabledForType(Guid workOrderTypeGlobalId)
        {
            var retVal = true;
            if (WorkTaskTypeOneClickCompleteMap.ContainsKey(workOrderTypeGlobalId))
            {
                retVal = WorkTaskTypeOneClickCompleteMap[workOrderTypeGlobalId];
            }
            return retVal;
        }


        /// <summary>
        /// Finds work features under a tapped screen point and either acts on the single match or
        /// shows the multi-select list. The busy indicator is shown for the whole search, and any
        /// failure, such as a missing asset table or an unknown task type, is logged and reported
        /// instead of being thrown to the caller.
        /// </summary>
        private async Task ProcessMapSelection(Point clickedPt)
        {
            try
            {
                //
                // Clear lookup collection which will be populated with selection features ...
                //
                BusyContent = "Finding work features ...";
                IsBusy = true;
                // Clearing the list first keeps results from an earlier tap out of this one.
                MultiSelectList.Clear();
                //
                // Clear core sketching symbology from sketching layer ...
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
                // This list is filled in step with MultiSelectList, so element 0 here is the
                // feature behind the single list entry in the one-hit case below.
                List<Feature> workFeatureCandidates = new List<Feature>();
                foreach (Layer lyr in ApplicationManager.MainMapView.Map.OperationalLayers)
                {
                    if (lyr is FeatureLayer)
                    {
                        FeatureLayer fl = lyr as FeatureLayer;
                        // Only visible feature layers whose Id starts with the configured prefix
                        // are searched, and spaces are removed from the prefix before the
                        // comparison.
                        if (fl.IsVisible && fl.Id.StartsWith(
                            ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)))
                        {
                            // The tap is turned into a map location and buffered by
                            // SelectionTolerance, so features within that distance of the tap
                            // intersect the search geometry.
                            Geometry geom = GeometryEngine.Buffer(ApplicationManager.MainMapView
                                .ScreenToLocation(clickedPt), ConfigManager.WorkManagementToolSettings.SelectionTolerance);
                            IEnumerable<Feature> features = await this.m_LocalGDBStallion
                                .QueryFeatureTable((GeodatabaseFeatureTable)fl.FeatureTable, geom,
                                Esri.ArcGISRuntime.Data.SpatialRelationship.Intersects);
                            if (features.Count() > 0)
                            {
                                //
                                // Build selection options for the selected workpoint ...
                                //
                                var displayAlias = ConfigManager.WorkManagementToolSettings.DisplayAliasOnWorkFeatureMoveOrEdit;
                                foreach (Feature feature in features)
                                {

                                    GeodatabaseFeatureTable workFeatureTable = (GeodatabaseFeatureTable)fl.FeatureTable;

                                    // Passing false accepts a feature with any asset row at all,
                                    // without requiring the asset to carry a key.
                                    if (await this.WorkFeatureHasAssets(feature, false))
                                    {
                                        Guid workOrderTaskTypeGlobalId;
                                        // The task type GlobalID is read from the point, line or
                                        // polygon field according to the geometry type. A null
                                        // geometry or any other type falls through to the polygon
                                        // field.
                                        if (feature.Geometry?.GeometryType == GeometryType.Point)
                                        {
                                            workOrderTaskTypeGlobalId = Guid.Parse(feature
                                                .Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID].ToString()); // WORK_ORDER_TASK_TYPE_GLOBALID
                                        }
                                        else if (feature.Geometry?.GeometryType == GeometryType.Polyline)
                                        {
                                            workOrderTaskTypeGlobalId = Guid.Parse(feature
                                                .Attributes[WorkOrderLine_WorkOrderTaskType_GlobalID].ToString());
                                        }
                                        else
                                        {
                                            workOrderTaskTypeGlobalId = Guid.Parse(feature
                                                .Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID].ToString());
                                        }

                                        // First throws when no cached task type matches. The outer
                                        // catch then reports the error and the whole selection is
                                        // abandoned.
                                        var workOrderTaskType = m_WorkOrderTaskTypes.First(w => w.GlobalId == workOrderTaskTypeGlobalId);

                                        // In move mode, features whose task type does not allow
                                        // moving are left out of the list. In every other mode,
                                        // all features with assets are kept.
                                        if (m_EditingType != EditingType.MoveWorkFeature || workOrderTaskType.CanMoveWorkFeatures)
                                        {

                                            var featureClassAliasName = string.Empty;
                                            if (displayAlias)
                                            {
                                                var featureClassName = GetFeatureLayerName(feature);
                                                var featureClassRef = m_WorkOrderFeatureClassRefs.FirstOrDefault(w =>
                                                            w.WorkOrderTaskTypeGlobalId == workOrderTaskTypeGlobalId && w.FeatureClassName == featureClassName);
                                                // When no feature class reference matches, the alias
                                                // stays empty, and the header then falls back to the
                                                // raw feature class name below.
                                                featureClassAliasName = featureClassRef != null ? featureClassRef.FeatureClassAliasName : string.Empty;
                                            }

                                            var workFeatureName = feature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString(); // FEATURE_CLASS_NAME

                                            // When aliases are off, the header comes from mapping
                                            // the stored feature class name to a layer name.
                                            // Either way, an empty result is replaced by the raw
                                            // FEATURE_CLASS_NAME value.
                                            var wpName = displayAlias ? featureClassAliasName : EFUtils.MapFeatureClassNameToLayerName(workFeatureName);
                                            if (wpName == String.Empty)
                                            {
                                                wpName = workFeatureName;
                                            }
                                            // With DisplayCurrentWorkOrdersOnly true, only
                                            // features whose work order GlobalID equals the
                                            // selected work order's GlobalId are offered. With it
                                            // false, features from any work order are offered.
                                            if (DisplayCurrentWorkOrdersOnly == true)
                                            {
                                                if ((Guid)feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID] == SelectedWorkOrder.GlobalId) // WORK_ORDER_GLOBALID
                                                {
                                                    // The object ID is taken from the table's own
                                                    // ObjectIdField. HiddenString records the layer Id,
                                                    // so a later selection can tell which layer the
                                                    // feature came from.
                                                    MultiSelectList.Add(new SelectFromMultipleObject
                                                    {
                                                        ObjectId = Convert.ToInt32(feature.Attributes[workFeatureTable.ObjectIdField]),
                                                        ObjectIdVisible = false,
                                                        ObjectHeader = wpName,
                                                        ObjectSubheader = string.Format("{0}", feature.Attributes[WorkOrderPoint_Display_Value]), // DISPLAY_VALUE
                                                        ObjectSubheaderVisible = true,
                                                        ObjectGraphic = new Graphic(feature.Geometry, feature.Attributes),
                                                        Feature = feature,
                                                        HiddenString = fl.Id,
                                                        ObjectIcon = ConfigManager.GeneralAppSettings.FeatureIcon
                                                    });
                                                    workFeatureCandidates.Add(feature);
                                                }
                                            }
                                            else
                                            {
                                                if (DisplayCurrentWorkOrdersOnly == false)
                                                {
                                                    MultiSelectList.Add(new SelectFromMultipleObject
                                                    {
                                                        ObjectId = Convert.ToInt32(feature.Attributes[workFeatureTable.ObjectIdField]),
                                                        ObjectIdVisible = false,
                                                        ObjectHeader = wpName,
                                                        ObjectSubheader = string.Format("{0}", feature.Attributes[WorkOrderPoint_Display_Value]), // DISPLAY_VALUE
                                                        ObjectSubheaderVisible = true,
                                                        ObjectGraphic = new Graphic(feature.Geometry, feature.Attributes),
                                                        Feature = feature,
                                                        HiddenString = fl.Id,
                                                        ObjectIcon = ConfigManager.GeneralAppSettings.FeatureIcon
                                                    });
                                                    workFeatureCandidates.Add(feature);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Busy is cleared before any toast, edit or panel is shown; the finally block
                // repeats this for the exception path.
                IsBusy = false;
                // Zero candidates ends the search here with only a toast, so no panel opens and no
                // editing starts.
                if (MultiSelectList.Count() == 0)
                {
                    EFMessenger.toastMsg("No work features found at selected location ...");
                    return;
                }
                if (MultiSelectList.Count() == 1)
                {
                    // A single candidate skips the list and goes straight to editing or moving.
                    // Editing types other than these two do nothing here.
                    switch (m_EditingType)
                    {
                        case EditingType.EditWorkFeature:
                            await EditSelectedFeature(workFeatureCandidates.ElementAt(0));
                            break;
                        case EditingType.MoveWorkFeature:
                            await MoveSelectedWorkFeature(workFeatureCandidates.ElementAt(0));
                            break;
                    }
                }
                else
                {
                    //
                    // Set display context for multi-select panel ...
                    switch (m_EditingType)
                    {
                        // The panel caption reflects the current editing mode. Other modes leave
                        // the previous caption in place.
                        case EditingType.EditWorkFeature:
                            MultiSelectTaskDescription = "Edit Work Feature:";
                            break;
                        case EditingType.MoveWorkFeature:
                            MultiSelectTaskDescription = "Move Work Feature:";
                            break;
                    }
                    // Show list of work features at location ...
                    MultiSelectListVisible = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is both logged and shown to the user; it is not rethrown, so the
                // caller's await finishes normally.
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // This guarantees the busy indicator is cleared even when a query or lookup throws
                // partway through the layer loop.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Picks the list icon for a task type: the general feature icon when the type has no
        /// NewFeatureGeometryType, otherwise m_TaskTypeIcon.
        /// </summary>
        private string GetIconForWorkOrderTaskType(Guid workOrderTaskTypeGlobalId)
        {
            try
            {
                // FirstOrDefault yields null when no type matches. Any exception raised while
                // reading the type is handled by the catch below, which logs it and falls back to
                // the general feature icon.
                var wott = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == workOrderTaskTypeGlobalId);
                if (String.IsNullOrEmpty(wott.NewFeatureGeometryType))
                {
                    return ConfigManager.GeneralAppSettings.FeatureIcon;
                }
                else
                {
                    return m_TaskTypeIcon;
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
                return ConfigManager.GeneralAppSettings.FeatureIcon;
            }

        }

        /// <summary>
        /// Toggles the selected work feature between complete and the configured new-work code
        /// after the user confirms the change. A status equal to WorkFeatureCompleteCodedValue
        /// becomes NewWorkCode, and any other status becomes complete.
        /// </summary>
        private async Task FlipWorkStatus()
        {
            //
            // First handle case where there is no prior code field selected ...
            //
            short newStatus;
            if (SelectedWorkFeature.Status == WorkFeatureCompleteCodedValue)
            {
                newStatus = ConfigManager.WorkManagementToolSettings.NewWorkCode;
            }
            else
            {
                newStatus = WorkFeatureCompleteCodedValue;
            }
            // The prompt names the feature by the part of SymbolField before the first separator
            // and shows the display text for the new status from m_WorkStatusCodedValues.
            var userAnswer = await EFMessenger.yesNoMsg
                (
                    $"Do you want to set this {SelectedWorkFeature.SymbolField.Split(SymbolFieldSeparator)[0]} to {m_WorkStatusCodedValues[newStatus]}?", "Change Work Feature Status"
                );
            if (userAnswer == true)
            {
                // Completion passes "H" when a helicopter patrol circuit id is set and "I" when it
                // is empty. Moving back to not completed goes through SetWorkFeatureToNotCompleted
                // instead.
                if (newStatus == WorkFeatureCompleteCodedValue)
                {
                    //
                    // Set compoletion code based upon tool being used ...
                    await CompleteWorkFeature(HelicopterPatrolCircuitId == string.Empty ? "I" : "H");
                }
                else
                {
                    await SetWorkFeatureToNotCompleted();
                }
            }

        }

        /// <summary>
        /// Opens the workflow form for a work feature, first making its work order and feature
        /// current when they are not active already. The user's choices are then applied and the
        /// map and geodatabase state refreshed.
        /// </summary>
        private async Task DisplayWorkflow(Feature workFeature)
        {
            //
            // Case where workFeature must be found ...
            //
            if (IsWorkFeatureActive(workFeature) == false)
            {
                // Zooming is switched off while the work order and feature are located and
                // switched back on afterwards. This stops FindWorkOrder and FindWorkFeature from
                // reframing the map before the flash and selection below.
                m_ZoomToExtent = false;
                FindWorkOrder(workFeature);
                FindWorkFeature(workFeature);
                m_ZoomToExtent = true;

                // Flash the selected work point ...
                FlashGraphic(new Graphic(workFeature.Geometry));

                // Select the feature ...
                SelectGraphic(workFeature);

                // Validate selection by querying user if allowed ...
                var symbolField = workFeature.Attributes[WorkOrderPoint_Symbol_Field].ToString(); // SYMBOL_FIELD
                // Only the text before the separator is used as the feature's name in the prompt,
                // and an empty value falls back to the words "work feature".
                symbolField = symbolField.Contains(SymbolFieldSeparator) ? symbolField.Split(SymbolFieldSeparator)[0] : symbolField;
                symbolField = (!String.IsNullOrEmpty(symbolField) ? symbolField : "work feature");
                // Employee names are compared in lower case, so the "you already completed"
                // wording is chosen regardless of letter case. Declining either prompt returns
                // before any workflow is shown.
                if (workFeature.Attributes[WorkOrderPoint_Employee_Name].ToString().ToLower() == ApplicationManager.SessionManager.UserName.ToLower())
                {
                    if (await EFMessenger.yesNoMsg
                        (
                            $"You are attempting to edit a {symbolField} that you have already completed." + Environment.NewLine + Environment.NewLine + "Do you want to continue?", "Edit Work Feature"
                        ) == false)
                    {
                        return;
                    }
                }
                else
                {
                    if (await EFMessenger.yesNoMsg
                        (
                            $"You are attempting to edit a {symbolField} that another user already completed." + Environment.NewLine + Environment.NewLine + "Do you want to continue?", "Edit Work Feature"
                        ) == false)
                    {
                        return;
                    }
                }

            }
            else
            {
                //
                // Work order is already open - don't close select work feature ...
                FindWorkFeature(workFeature);
                // For a work order that is already active, the view switches to the work point
                // list and GPS breadcrumbs are enabled without asking the user anything.
                WorkOrderOpen = true;
                WorkPointsVisible = true;
                WorkOrdersVisible = false;
                this.EnableGPSBreadcrumbs();
                nlogLogger.Trace("Entered Work Order " + SelectedWorkOrder.SourceWorkId);
            }

            // This runs before the asset check and the parameter build, whichever branch was taken
            // above.
            await GetWorkOrderTypeGlobalId(workFeature);

            // Passing true requires an asset row that carries a key. The attribute edit panel is
            // shown only when such an asset exists and AttributePanelOpen allows it for the
            // feature's task type.
            var hasAssetInByteStream = await WorkFeatureHasAssets(workFeature, true);
            var showAttributeEditPanel =
                hasAssetInByteStream
                && AttributePanelOpen((System.Guid)workFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]); // WORK_ORDER_TASK_TYPE_GLOBALID

            // WORK_ORDER_TASK_TYPE_GLOBALID
            var wot = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == (Guid)workFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]);
            // FEATURE_CLASS_NAME
            var wofcr = m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == wot.GlobalId && w.FeatureClassName == workFeature.Attributes[FeatureClassName].ToString())?.FeatureClassAliasName ?? String.Empty;

            // The workflow always receives SelectedWorkFeature's geodatabase feature, not the
            // workFeature argument, so the Find calls above must have selected the matching
            // feature first.
            WorkFlowParams parameters =
                new WorkFlowParams(
                        wot,
                        m_WorkOrderTypes.FirstOrDefault(wt => wt.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID),
                        SelectedWorkOrder,
                        new List<Feature>() { SelectedWorkFeature.GeodatabaseFeature },
                        m_WorkGeodatabase,
                        m_WorkOrderFeatureClassRefs,
                        m_WorkflowCategoryLookups,
                        m_WorkflowValueLookups,
                        m_WorkOrderCommentLookups,
                        m_WorkflowRules,
                        m_WorkflowRuleQueries,
                        m_WorkflowRuleResults,
                        m_WorkOrderTaskTypes,
                        wofcr,
                        false // addFeatureWorkFlow
                );
            // LoadData is awaited before the form is pushed, so its data is ready by the time it
            // appears.
            WorkFlowForm wf = new WorkFlowForm(parameters, showAttributeEditPanel, hasAssetInByteStream);
            await wf.LoadData();
            // The main page is hidden while the modal form is shown, and the finally block makes
            // it visible again even if navigation or result processing throws.
            Application.Current.MainPage.IsVisible = false;
            WorkFlowResults results = null;
            try
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(wf);
                // PageClosedTask completes when the form closes. Results are applied only when
                // they exist and PageClosed is set; otherwise nothing is written back.
                results = await wf.PageClosedTask;
                if (results != null && results.PageClosed)
                {
                    //
                    // Process results of work flow ...
                    List<Esri.ArcGISRuntime.Data.Feature> workFeatures = new List<Esri.ArcGISRuntime.Data.Feature>() { SelectedWorkFeature.GeodatabaseFeature };
                    ProcessWorkflowResults((List<Esri.ArcGISRuntime.Data.Feature>)workFeatures, results);
                    // The map's work orders are refreshed before GeodatabaseChanges runs, and both
                    // happen only after the workflow results have been processed.
                    await UpdateMapWithCurrentWorkOrdersAsync();
                    await GeodatabaseChanges();
                }
                wf.Dispose();
                wf = null;
            }
            finally
            {
                Application.Current.MainPage.IsVisible = true;
            }
            // When processing the results has left no feature selected, the feature is reselected
            // by GlobalID from WorkFeatures. Lines read the line GlobalID field, and points and
            // polygons read the point GlobalID field.
            if (SelectedWorkFeature == null)
            {
                if (workFeature.Geometry?.GeometryType == GeometryType.Polyline)
                {
                    System.Guid? workFeatureGuid = workFeature.Attributes[WorkOrderLine_GlobalID] as System.Guid?;
                    SetSelectedWorkFeature(WorkFeatures.FirstOrDefault(a => a.GlobalId == workFeatureGuid));
                }
                else
                {
                    System.Guid? workFeatureGuid = workFeature.Attributes[WorkOrderPoint_GlobalID] as System.Guid?;
                    SetSelectedWorkFeature(WorkFeatures.FirstOrDefault(a => a.GlobalId == workFeatureGuid));
                }
            }
            if (wf != null)
            {
                wf.Dispose();
            }


        }

        /// <summary>
        /// Checks whether the work asset table holds rows for this work feature. With hasGISAsset
        /// false, any matching row is enough. With hasGISAsset true, at least one row must pass
        /// WorkOrderAssetHasKey. It throws when the asset table cannot be found.
        /// </summary>
        private async Task<bool> WorkFeatureHasAssets(Feature workFeature, bool hasGISAsset)
        {
            //
            // Get a handle to work asset table in geodatabase ...
            GeodatabaseFeatureTable workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);
            if (workOrderAssetTable == null)
            {
                throw new Exception("Unable to find work asset table in geodatabase ...");
            }

            //
            // Setup handle on dervative attributes based up feature being worked ...
            // WOA.WORK_ORDER_LINE_GLOBALID , WORK_ORDER_LINE_GLOBALID , WORK_ORDER_POINT_GLOBALID, WORK_ORDER_POLYGON_GLOBALID
            var whereClause = string.Empty;
            if (workFeature.Geometry?.GeometryType == GeometryType.Polyline)
            {
                // The GlobalID is upper-cased, has any single quotes doubled and is wrapped in
                // braces inside quotes. A value such as 1a2b-… therefore becomes '{1A2B-…}' in the
                // where clause.
                whereClause = WorkOrderAsset_WorkOrderLine_GlobalID + " = '{" + workFeature.Attributes[WorkOrderLine_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
            }
            else
            {
                // Point geometry matches on the point GlobalID column; a polygon, null or other
                // geometry falls to the polygon column.
                if (workFeature.Geometry?.GeometryType == GeometryType.Point)
                {
                    whereClause = WorkOrderAsset_WorkOrderPoint_GlobalID + " = '{" + workFeature.Attributes[WorkOrderPoint_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
                }
                else
                {
                    whereClause = WorkOrderAsset_WorkOrderPolygon_GlobalID + " = '{" + workFeature.Attributes[WorkOrderPolygon_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
                }
            }

            var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable(workOrderAssetTable, whereClause);

            if (hasGISAsset)
            {
                var success = false;
                // Stops at the first asset row that has a key. An empty result or no keyed row
                // returns false.
                foreach (var f in foundFeatures)
                {
                    if (this.WorkOrderAssetHasKey(f, workFeature))
                    {
                        success = true;
                        break;
                    }
                }
                return success;
            }
            else
            {
                // Any matching asset row, with or without a key, counts as an asset when
                // hasGISAsset is false.
                if (foundFeatures.Count() > 0)
                {
                    return true;
                }

                else
                {
                    return false;
                }
            }

        }

        /// <summary>
        /// Decides whether an asset row identifies a GIS asset. Its feature class reference is
        /// looked up by the work feature's task type and the asset's feature class name. When that
        /// reference has no key field name, a non-null asset GlobalID is enough; otherwise a
        /// non-null asset key is required. Any exception, such as a missing attribute, yields
        /// false.
        /// </summary>
        private bool WorkOrderAssetHasKey(Feature workOrderAsset, Feature workFeature)
        {
            try
            {
                // The task type is read through the literal WORK_ORDER_TASK_TYPE_GLOBALID
                // attribute name rather than a field constant.
                var featureClassRef = this.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(
                    workFeature.Attributes["WORK_ORDER_TASK_TYPE_GLOBALID"].ToString(),
                    workOrderAsset.Attributes[FeatureClassName].ToString());
                // A missing reference is treated the same as a reference whose key field name is
                // empty.
                if (featureClassRef?.FeatureClassKeyFieldName == null || featureClassRef?.FeatureClassKeyFieldName == string.Empty)
                {
                    // No key ...
                    if (workOrderAsset.Attributes[WorkOrderAsset_Asset_GlobalID] != null)
                    {
                        // Abnormal but OK case: No key but ASSET_GLOBALID returns -  this is the case for switchgear and E24s ...
                        return true;
                    }
                }
                else
                {
                    // When the reference names a key field, only a non-null asset key counts; the
                    // asset GlobalID is not consulted in this case.
                    if (workOrderAsset.Attributes[WorkOrderAsset_Asset_Key] != null)
                    {
                        // Has a key: normal condition ...  
                        return true;
                    }
                }



            }
            catch
            {

            }


            // Reached when the checked attribute is null or when anything above threw.
            return false;
        }

        /// <summary>
        /// Returns the first cached feature class reference whose task type GlobalID and feature
        /// class name both match, ignoring case. It returns null when either argument is null or
        /// empty, or when no reference matches.
        /// </summary>
        private WorkOrderFeatureClassRef GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(string WorkOrderTaskTypeGlobalId, string FeatureClassName)
        {
            WorkOrderFeatureClassRef rtnVal = null;

            if (!String.IsNullOrEmpty(WorkOrderTaskTypeGlobalId) && !String.IsNullOrEmpty(FeatureClassName))
            {
                foreach (var wofcr in m_WorkOrderFeatureClassRefs)
                {
                    var wottGuid = wofcr.WorkOrderTaskTypeGlobalId;
                    var fcName = wofcr.FeatureClassName;
                    // The task type GUID is turned into a string and both sides are upper-cased,
                    // so a lowercase or uppercase GUID string matches the same reference.
                    // References with an empty feature class name are never matched.
                    if (!string.IsNullOrEmpty(fcName) && wottGuid.ToString().ToUpper().Equals(WorkOrderTaskTypeGlobalId.ToUpper()) && fcName.ToUpper().Equals(FeatureClassName.ToUpper()))
                    {
                        rtnVal = wofcr;
                        break;
                    }
                }
            }
            return rtnVal;
        }
    }
}
