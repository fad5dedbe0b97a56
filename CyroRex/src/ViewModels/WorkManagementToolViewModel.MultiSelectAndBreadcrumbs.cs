/*
 * Drives the work management tool's map selection and GPS breadcrumb features. Helicopter patrol
 * zoom selects the first work order with a feature on the patrol circuit and zooms to all such
 * features. The multi-select commands hand off to PerformMultiSelectTask and clear IsBusy
 * afterward. Ad hoc and child work order creation fill MultiSelectList with creatable work order
 * types, and CheckBoxChecked keeps ad hoc feature flags and their selection graphics in step.
 * FreehandPolySelect lassoes point, line and polygon features. GPSBreadcrumb subscribes or
 * unsubscribes location handlers, whose positions flow through HandleLocationChanged into
 * breadcrumb dropping and optional segment auto-completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using CyroRex.Models.WorkManagement;
using System.Collections.ObjectModel;
using CyroRex.Events;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Tasks.Offline;
using Plugin.Connectivity;
using MapToolType = CyroRex.Components.EFEnums.MapToolType;
using Xamarin.Essentials;
using GraphicsOverlay = Esri.ArcGISRuntime.UI.GraphicsOverlay;
using MapView = Esri.ArcGISRuntime.UI.Controls.MapView;
using Point = Esri.ArcGISRuntime.Geometry.MapPoint;
using Camera = Esri.ArcGISRuntime.UI.Camera;
using DrawingColor = System.Drawing.Color;
using Esri.ArcGISRuntime.Security;
using CyroRex.Components.GPS;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Public Methods

        /// <summary>
        /// Clearing the selection first lets the loop below pick afresh. The first work order, in
        /// WorkOrders order, with any feature on HelicopterPatrolCircuitId becomes the selected
        /// one. Features from every work order on that circuit are gathered for the zoom.
        /// </summary>
        public void ZoomToHelicopterPatrol()
        {
            try
            {
                // reset openWO if one was open
                SetSelectedWorkOrder(null, false);
                List<Feature> features = new List<Feature>();
                // get all work features and check to see if they are on the Heli_Patrol_Route
                Envelope commbineExtents;
                foreach (WorkOrder w in WorkOrders)
                {
                    if (w.WorkFeatures != null)
                    {
                        foreach (WorkFeature wf in w.WorkFeatures)
                        {
                            if (wf.CircuitId == HelicopterPatrolCircuitId)
                            {
                                features.Add(wf.GeodatabaseFeature);
                                if (SelectedWorkOrder == null)
                                {
                                    // m_ZoomToExtent is false only for the duration of this
                                    // selection call and is left true afterward, whatever it held
                                    // before the method ran.
                                    m_ZoomToExtent = false;
                                    SetSelectedWorkOrder(w, false);
                                    m_ZoomToExtent = true;
                                }
                            }
                        }
                    }
                }
                // With no patrol features the method returns without zooming, but the earlier
                // selection has already been cleared.
                if (features.Count() == 0)
                {
                    return;
                }
                if (features.Count() == 1)
                {
                    // A single feature zooms to its own geometry at the configured scale instead
                    // of to a combined extent.
                    EFUtils.IntelligentMapZoom(features[0].Geometry, CyroRex.Components.ConfigManager.WorkManagementToolSettings.ZoomScale);
                    return;
                }
                commbineExtents = null;
                // Extents are merged one by one. The first feature seeds the envelope and is
                // merged with itself, which leaves it unchanged. Example: extents (0,0)-(1,1) and
                // (2,2)-(3,3) combine to (0,0)-(3,3).
                foreach (Feature f in features)
                {
                    if (commbineExtents == null)
                    {
                        commbineExtents = f.Geometry.Extent;
                    }
                    commbineExtents = GeometryEngine.CombineExtents(commbineExtents, f.Geometry.Extent);
                }
                EFUtils.IntelligentMapZoom(commbineExtents, CyroRex.Components.ConfigManager.WorkManagementToolSettings.ZoomScale);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Declared async void as a command handler, so every exception is caught here. IsBusy is
        /// cleared in finally whether the task succeeds or fails.
        /// </summary>
        public async void EditMultipleWorkFeatures(object parameter)
        {
            try
            {
                await PerformMultiSelectTask(MultiselectType.Edit);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async void CompleteMultipleWorkFeatures(object parameter)
        {
            try
            {
                // The match ignores case, so "Complete" or "COMPLETE" marks features complete and
                // any other text marks them incomplete. A null parameter throws on ToString and is
                // logged by the catch.
                if (parameter.ToString().ToLower() == "complete")
                {
                    await PerformMultiSelectTask(MultiselectType.Complete);
                }
                else
                {
                    await PerformMultiSelectTask(MultiselectType.Incomplete);
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
                // The completion button state is recomputed for the selected work order after
                // every attempt, including failed ones.
                SetCompleteWorkOrderEnabled(SelectedWorkOrder);
            }
        }

        public void AddAdhocWorkOrder(object paramater)
        {
            try
            {
                // The editing type is stored before the list is built, so it is already set when a
                // single creatable type is processed at once inside
                // CreateMultiSelectForAddAdhocAndChildWorkOrder.
                m_EditingType = EditingType.AddAdhocWorkOrder;
                CreateMultiSelectForAddAdhocAndChildWorkOrder("Create Work Order:");
            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        public void AddChildWorkOrders(object paramater)
        {
            try
            {
                // Same flow as AddAdhocWorkOrder; only the editing type and the dialog title
                // differ.
                m_EditingType = EditingType.AddChildWorkOrders;
                CreateMultiSelectForAddAdhocAndChildWorkOrder("Create Child Work Order:");
            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Hides the work order lists and popups, then offers every work order type that allows ad
        /// hoc creation as a list entry. Entries have no checkbox and are keyed by the type's
        /// GlobalId string. The panel state is saved and the panels hidden before the count is
        /// known, so the zero case returns with the panels already hidden.
        /// </summary>
        private void CreateMultiSelectForAddAdhocAndChildWorkOrder(string dialogTitle)
        {
            IsOtherWorkToolsPopupOpen = IsAdditionToolsPopupOpen = false;
            SaveCurrentStateOfLeftPanel();
            WorkOrdersVisible = false;
            WorkPointsVisible = false;

            OnPropertyChanged(nameof(AdhocWorkOrderTypes));

            // A new collection replaces the old one rather than being cleared, so entries from an
            // earlier use are dropped.
            MultiSelectList = new ObservableCollection<SelectFromMultipleObject>();

            // load from m_WorkOrderTypes
            foreach (var w in m_WorkOrderTypes.Where(x => x.CanCreateAdHocWorkOrder))
            {
                SelectFromMultipleObject selectMO = new SelectFromMultipleObject
                {
                    ObjectHeader = w.WOType,
                    ObjectSubheader = w.Description,
                    ObjectSubheaderVisible = true,
                    ObjectIdVisible = false,
                    GlobalId = w.GlobalId.ToString(),
                    ObjectIcon = ConfigManager.WorkManagementToolSettings.AdhocWorkOrderTypeIcon,
                    HasCheckBox = false
                };
                MultiSelectList.Add(selectMO);
            }
            // Zero types shows a toast and stops. Exactly one type is selected and processed
            // directly, with no dialog. Two or more fall through to show the list under
            // dialogTitle; for example, with three creatable types the list appears with the given
            // title.
            switch (MultiSelectList.Count)
            {
                case 0:
                    EFMessenger.toastMsg("There are no ad hoc work order types ...");
                    return;
                case 1:
                    SelectedMultiSelectObject = MultiSelectList[0];
                    ProcessMultiSelectSelection(null);
                    return;
            }
            MultiSelectTaskDescription = dialogTitle;
            MultiSelectListVisible = true;
        }

        /// <summary>
        /// Toggles one ad hoc work feature's checked state together with its list entry and keeps
        /// the ad hoc selection layer in step. Checking adds a highlight graphic; unchecking
        /// removes the matching ones.
        /// </summary>
        private void CheckBoxChecked(object parameter)
        {
            try
            {
                // Calls that arrive with no parameter, with an empty list, or while
                // IsBuildingMultiSelectList is true change nothing.
                if (parameter == null || MultiSelectList.Count < 1 || IsBuildingMultiSelectList)
                {
                    return;
                }

                var selectFromMO = (SelectFromMultipleObject)parameter;
                // Both lookups compare GlobalId as strings, so the list entry's GlobalId must be
                // in the same form Guid.ToString produces for the work feature. An item with no
                // matching work feature is ignored.
                var workFeature = AdhocWorkFeatureList.FirstOrDefault(a => a.GlobalId.ToString() == selectFromMO.GlobalId);
                var mO = MultiSelectList.FirstOrDefault(x => x.GlobalId == selectFromMO.GlobalId.ToString());
                if (workFeature != null)
                {
                    workFeature.IsChecked = !workFeature.IsChecked;
                    mO.IsChecked = !mO.IsChecked;
                    // The list entry's own graphic is shown or hidden to match the new checked
                    // state.
                    mO.ObjectGraphic.IsVisible = workFeature.IsChecked;
                    if (!workFeature.IsChecked)
                    {
                        // The layer is walked from the end so RemoveAt does not shift graphics
                        // still to be checked. Every graphic whose geometry equals the entry's
                        // geometry is removed, not only the first.
                        for (int k = m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Count() - 1; k >= 0; k--)
                        {
                            if (m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics[k].Geometry.IsEqual(mO.ObjectGraphic.Geometry))
                            {
                                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.RemoveAt(k);
                            }
                        }
                    }
                    else
                    {
                        // A separate Graphic with the same geometry is created rather than reusing
                        // the list entry's graphic.
                        AddAdHocWorkFeatureSelectionGraphic(new Graphic(mO.ObjectGraphic.Geometry));
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Lets the user draw a freehand lasso and selects the features of the three layers that
        /// match their where clauses and fall inside or across the lasso. It returns a dictionary
        /// with POINT, LINE and POLYGON keys, each holding that layer's selected features (possibly
        /// empty). It returns null when the sketch is empty, cancelled or fails. On every path the
        /// map tool is switched back to Pan.
        /// </summary>
        private async Task<Dictionary<string, List<Feature>>> FreehandPolySelect(MultiselectType multiselectType, FeatureLayer workPointFeatLyr, FeatureLayer workLineFeatLyr,
            FeatureLayer workPolygonFeatLyr, string workPointWhereClause, string workLineWhereClause, string workPolygonWhereClause)
        {
            try
            {
                // Get the polygon geometry that defines the selection area.
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                // The sketch style is set before StartAsync so the lasso draws with
                // m_SketchStyle's symbols.
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
                // With drawAndEdit false, the task completes once the freehand shape is drawn.
                Esri.ArcGISRuntime.Geometry.Geometry geometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.FreehandPolygon, false);

                if (geometry == null)
                {
                    EFEventManager.MapToolChanged(this, MapToolType.Pan);
                    return null;
                }

                FeatureQueryResult selectionFeatQueryResultPoint = null;
                FeatureQueryResult selectionFeatQueryResultLine = null;
                FeatureQueryResult selectionFeatQueryResultPoly = null;

                // perform selection
                workPointFeatLyr.ClearSelection();
                // The query filters by attributes only; the lasso test is applied to each returned
                // feature in memory below. The cast throws if the layer is not backed by a
                // geodatabase table, and the general catch handles that.
                selectionFeatQueryResultPoint = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)workPointFeatLyr.FeatureTable, workPointWhereClause);
                if (selectionFeatQueryResultPoint.Count() > 0)
                {
                    foreach (Feature feature in selectionFeatQueryResultPoint.ToList())
                    {
                        // With LassoToolByContains a feature must lie wholly inside the lasso;
                        // otherwise any overlap is enough. Example: a line half inside the lasso
                        // is selected only when the setting is false.
                        if (ConfigManager.WorkManagementToolSettings.LassoToolByContains)
                        {
                            if (GeometryEngine.Contains(geometry, feature.Geometry))
                            {
                                workPointFeatLyr.SelectFeature(feature);
                            }
                        }
                        else if (GeometryEngine.Intersects(geometry, feature.Geometry))
                        {
                            workPointFeatLyr.SelectFeature(feature);
                        }
                    }
                }

                // Each layer's earlier selection is cleared before its own query, so the result
                // holds only this lasso's features.
                workLineFeatLyr.ClearSelection();
                selectionFeatQueryResultLine = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)workLineFeatLyr.FeatureTable, workLineWhereClause);
                if (selectionFeatQueryResultLine.Count() > 0)
                {
                    foreach (Feature feature in selectionFeatQueryResultLine.ToList())
                    {
                        if (ConfigManager.WorkManagementToolSettings.LassoToolByContains)
                        {
                            if (GeometryEngine.Contains(geometry, feature.Geometry))
                            {
                                workLineFeatLyr.SelectFeature(feature);
                            }
                        }
                        else if (GeometryEngine.Intersects(geometry, feature.Geometry))
                        {
                            workLineFeatLyr.SelectFeature(feature);
                        }
                    }
                }

                workPolygonFeatLyr.ClearSelection();
                selectionFeatQueryResultPoly = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)workPolygonFeatLyr.FeatureTable, workPolygonWhereClause);
                if (selectionFeatQueryResultPoly.Count() > 0)
                {
                    foreach (Feature feature in selectionFeatQueryResultPoly.ToList())
                    {
                        if (ConfigManager.WorkManagementToolSettings.LassoToolByContains)
                        {
                            if (GeometryEngine.Contains(geometry, feature.Geometry))
                            {
                                workPolygonFeatLyr.SelectFeature(feature);
                            }
                        }
                        else if (GeometryEngine.Intersects(geometry, feature.Geometry))
                        {
                            workPolygonFeatLyr.SelectFeature(feature);
                        }
                    }
                }

                // The result is read back from the layers' selections rather than from the query
                // lists, after the tool returns to Pan.
                EFEventManager.MapToolChanged(this, MapToolType.Pan);
                FeatureQueryResult fqrLine = await workLineFeatLyr.GetSelectedFeaturesAsync();
                FeatureQueryResult fqrPoint = await workPointFeatLyr.GetSelectedFeaturesAsync();
                FeatureQueryResult fqrPoly = await workPolygonFeatLyr.GetSelectedFeaturesAsync();
                List<Feature> fqrLinelist = fqrLine.ToList();
                List<Feature> fqrPointlist = fqrPoint.ToList();
                List<Feature> fqrPolylist = fqrPoly.ToList();
                var result = new Dictionary<string, List<Feature>>();
                result.Add("POINT", fqrPointlist);
                result.Add("LINE", fqrLinelist);
                result.Add("POLYGON", fqrPolylist);
                return result;
            }
            catch (TaskCanceledException)
            {
                // A cancelled sketch returns null quietly, with no error message and IsBusy left
                // as it was.
                EFEventManager.MapToolChanged(this, MapToolType.Pan);
                return null;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
                EFEventManager.MapToolChanged(this, MapToolType.Pan);
                return null;
            }
        }

        /// <summary>
        /// Collects the distinct task types, in order of first appearance, of features whose task
        /// type has a workflow according to WorkFeatureHasWorkflow. Example: features typed A, B, A
        /// where only A has a workflow give [A]. Returns null on any error, including a missing or
        /// non-Guid task type attribute, which fails the unboxing cast.
        /// </summary>
        private async Task<List<WorkOrderTaskType>> GetTaskTypesForFeatures(List<Feature> featureList)
        {
            try
            {
                List<WorkOrderTaskType> wottList = new List<WorkOrderTaskType>();
                foreach (Feature fs in featureList)
                {
                    Guid wottGlobalId = (Guid)fs.GetAttributeValue(WorkOrderPoint_WorkOrderTaskType_GlobalID);
                    if (await WorkFeatureHasWorkflow(wottGlobalId))
                    {
                        WorkOrderTaskType wott = m_WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == wottGlobalId);
                        if (!wottList.Contains(wott))
                        {
                            wottList.Add(wott);
                        }
                    }
                }
                return wottList;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
                return null;
            }
        }

        /// <summary>
        /// Keeps the features whose task type GlobalId equals taskTypeGlobalId, preserving input
        /// order. An empty input gives an empty list, and any error gives null.
        /// </summary>
        private List<Feature> GetFeaturesOfTaskType(Guid taskTypeGlobalId, List<Feature> featureList)
        {
            try
            {
                List<Feature> fList = new List<Feature>();
                foreach (Feature fs in featureList)
                {
                    Guid wottGlobalId = (Guid)fs.GetAttributeValue(WorkOrderPoint_WorkOrderTaskType_GlobalID);
                    if (wottGlobalId == taskTypeGlobalId)
                    {
                        fList.Add(fs);
                    }
                }
                return fList;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
                return null;
            }
        }


        /// <summary>
        /// Turns breadcrumb tracking on or off. A null parameter toggles GPSBreadcrumbStarted, a
        /// bool parameter sets the target state directly, and any other type fails the cast and is
        /// logged. Turning on requires an open work order, enables GPS if needed, starts the
        /// activity timer and subscribes the location handler. Turning off removes that
        /// subscription.
        /// </summary>
        public async void GPSBreadcrumb(object parameter)
        {
            try
            {
                // The prefix serves as the breadcrumb layer's name below, so without it the
                // command stops with a warning.
                if (string.IsNullOrWhiteSpace(ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix))
                {
                    await EFMessenger.warningMsg("GPSBreadcrumbMapLayerPrefix has not been set in your application config ...");
                    return;
                }
                // gps is on - but do we have permissions?
                if (!await EFUtils.RequestPermission(Plugin.Permissions.Abstractions.Permission.Location))
                {
                    await EFMessenger.warningMsg("Unable to start GPS. Please open your location settings on your device to enable Location Services.");
                    return;
                }
                // The breadcrumb layer is the operational layer whose name equals the prefix
                // exactly. If none exists, it is loaded first.
                if (ApplicationManager.MainMap.OperationalLayers.FirstOrDefault(ol => ol.Name == ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix) == null)
                {
                    LoadGpsBreadcrumbs();
                }
                IsOtherWorkToolsPopupOpen = false;
                IsAdditionToolsPopupOpen = false;
                // The interval settings are refreshed from the selected work order's type on both
                // paths, before the on/off decision.
                SetGpsBreadcrumbIntervalType();
                bool turnOnBreadcrumb = !GPSBreadcrumbStarted;
                if (parameter != null)
                {
                    turnOnBreadcrumb = (bool)parameter;
                }
                if (!turnOnBreadcrumb)
                {
                    if (ApplicationManager.MainMapView.LocationDisplay.IsEnabled)
                    {
                        ApplicationManager.MainMapPage.GPSToolTaps = 2;
                        await ApplicationManager.MainMapPage.ActivateGPS();
                    }
                    GPSBreadcrumbVisible = false;
                    EFEventManager.ToggleGPSBreadcrumbAnimation(this, false);
                    m_GPSActivityCheckTimer = false;
                    // must also unregister the GPS event
                    if (ConfigManager.GPSSettings != null &&
                        ConfigManager.GPSSettings.UseGPSDevice == 1)
                    {
                        nlogLogger.Info("WorkManagementToolViewModel: Stopping location tracking from ESRI map.");
                        ApplicationManager.MainMapView.LocationDisplay.LocationChanged -= LocationDisplay_LocationChanged;
                    }
                    else
                    {
                        // Any UseGPSDevice value other than 1, or missing GPS settings, routes to
                        // App.LocationManager. The on path applies the same test, so subscribe and
                        // unsubscribe act on the same source.
                        nlogLogger.Info("WorkManagementToolViewModel: Stopping location tracking from device GPS.");
                        App.LocationManager.LocationChanged -= LocationManager_LocationChanged;
                    }
                }
                else
                {
                    // Without an open work order the method returns here. GPSBreadcrumbStarted
                    // keeps its old value, even though the popups were already closed and the
                    // interval settings refreshed.
                    if (!WorkOrderOpen)
                    {
                        return;
                    }

                    // The initial zoom scale is set before any activation below.
                    ApplicationManager.MainMapView.LocationDisplay.InitialZoomScale = ConfigManager.WorkManagementToolSettings.GPSInitialZoomScale;
                    // if GPS not yet enabled, turn it on now
                    if (!ApplicationManager.MainMapView.LocationDisplay.IsEnabled && 
                        ApplicationManager.MainMapPage.GPSIsActive == false && ApplicationManager.MainMapPage.GPSBeingEnabled == false)
                    {
                        // GPSBeingEnabled is held true across the await, so another call reaching
                        // the check above while activation is in progress does not start a second
                        // activation.
                        ApplicationManager.MainMapPage.GPSBeingEnabled = true;
                        await ApplicationManager.MainMapPage.ActivateGPS();
                        ApplicationManager.MainMapPage.GPSBeingEnabled = false;
                    }
                    m_GPSActivityCheckTimer = true;
                    StartGPSActivityTimer();
                    // must also re-trigger the GPS event handler - it had been unregistered on toggle off
                    if (ConfigManager.GPSSettings != null &&
                        ConfigManager.GPSSettings.UseGPSDevice == 1)
                    {
                        nlogLogger.Info("WorkManagementToolViewModel: Starting location tracking from ESRI map.");
                        ApplicationManager.MainMapView.LocationDisplay.LocationChanged += LocationDisplay_LocationChanged;
                    }
                    else
                    {
                        nlogLogger.Info("WorkManagementToolViewModel: Starting location tracking from device GPS.");
                        App.LocationManager.LocationChanged += LocationManager_LocationChanged;
                        // When the map's data source is a GPS simulator, its LocationChanged
                        // events are also routed to HandleLocationChanged.
                        if (ApplicationManager.MainMapView.LocationDisplay.DataSource is GpsSimulatorLocationDataSource)
                        {
                            (ApplicationManager.MainMapView.LocationDisplay.DataSource as GpsSimulatorLocationDataSource).LocationChanged += GpsLocationDataSource_LocationChanged;
                        }
                    }
                    // The breadcrumb layer, named by the prefix, is made visible once tracking
                    // starts.
                    EFEventManager.LayerVisibilityChanged(this, ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix, true);
                }
                // Reached on the off path and on the on path with an open work order, so the flag
                // records the state actually applied.
                GPSBreadcrumbStarted = turnOnBreadcrumb;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Both handlers are async void and forward to HandleLocationChanged, which catches its own
        /// exceptions so none escape the event.
        /// </summary>
        private async void GpsLocationDataSource_LocationChanged(object sender, PositionEventArgs e)
        {
            await HandleLocationChanged(e);
        }

        private async void LocationManager_LocationChanged(object sender, PositionEventArgs e)
        {
            await HandleLocationChanged(e);
        }

        /// <summary>
        /// Turns a position report into an Esri Location in WGS84, with x as longitude and y as
        /// latitude, and passes it to DropBreadcrumbsWhenApplicable. When auto-complete is on and a
        /// work order is open, it also passes it to CompleteGPSWorkedLines with the point projected
        /// to Web Mercator (WKID 3857). Reports without a position are ignored, and errors are only
        /// logged, with no message shown.
        /// </summary>
        private async Task HandleLocationChanged(PositionEventArgs e)
        {
            try
            {
                if (e.Position == null)
                {
                    return;
                }
                nlogLogger.Trace("WorkManagementToolViewModel: LocationManager_LocationChanged event handler from " +
                    $"longitude {e.Position.LongitudeCaptured}, latitude {e.Position.LatitudeCaptured}.");

                Point mapPointFromDeviceGPS = new Esri.ArcGISRuntime.Geometry.MapPoint(e.Position.LongitudeCaptured,
                    e.Position.LatitudeCaptured, SpatialReferences.Wgs84);
                // A NaN speed or course becomes 0.0, so the Location always gets a number; for
                // example, a fix reporting a NaN course is passed with course 0.
                var velocity = (double.IsNaN(e.Position.Velocity.Value)) ? 0.0 : e.Position.Velocity.Value;
                var course = (double.IsNaN(e.Position.Course.Value)) ? 0.0 : e.Position.Course.Value;
                Esri.ArcGISRuntime.Location.Location esriLocationFromDeviceLocation =
                    new Esri.ArcGISRuntime.Location.Location(mapPointFromDeviceGPS, e.Position.HorizontalAccuracy,
                    velocity, course, true);
                await DropBreadcrumbsWhenApplicable(esriLocationFromDeviceLocation);

                if (GPSAutoCompletePatrolSegments && WorkOrderOpen)
                {
                    await CompleteGPSWorkedLines(GeometryEngine.Project(mapPointFromDeviceGPS, new Esri.ArcGISRuntime.Geometry.SpatialReference(3857)), esriLocationFromDeviceLocation);
                }

            }
            catch (Exception e2)
            {
                nlogLogger.Error(e2, e2.Message);
            }
        }

        /// <summary>
        /// Copies breadcrumb settings from the first task type of the selected work order's type
        /// that has DoBreadcrumb set.
        /// </summary>
        private void SetGpsBreadcrumbIntervalType()
        {
            try
            {
                // The value is reset to None first, so a work order type that has no breadcrumb
                // task type never keeps the previous work order's interval. Auto-complete is reset
                // to false as well. The meters and seconds values are not reset, though.
                GpsBreadcrumbIntervalType = EFEnums.GpsBreadcrumbIntervalType.None;
                GPSAutoCompletePatrolSegments = false;
                WorkOrderType wot = m_WorkOrderTypes.FirstOrDefault(w => w.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID);
                if (wot != null)
                {// get the type from the one wo task type from this work oder type that has bc checked
                    var wott = m_WorkOrderTaskTypes.FirstOrDefault(w => w.WorkOrderTypeGlobalId == wot.GlobalId && w.DoBreadcrumb);
                    if (wott != null)
                    {
                        GpsBreadcrumbIntervalType = wott.GpsBreadcrumbIntervalType;
                        GPSBreadcrumbIntervalMeters = wott.BreadrumbDistanceIntervalMeters;
                        GPSBreadcrumbIntervalSeconds = wott.BreadcrumbTimeIntervalSeconds;
                        GPSAutoCompletePatrolSegments = wott.AutoCompletePatrolSegments;
                        // The display text is built only for Time and Distance. A Time type with
                        // 30 seconds shows "Time (30 sec)", and a Distance type with 50 meters
                        // shows "Distance (50 M)". Other types, or no matching type, leave the
                        // previous display text in place.
                        if (wott.GpsBreadcrumbIntervalType == EFEnums.GpsBreadcrumbIntervalType.Time)
                        {
                            GpsBreadcrumbIntervalTypeDisplay = $"{ wott.GpsBreadcrumbIntervalType } ({wott.BreadcrumbTimeIntervalSeconds.ToString()} sec)";
                        }
                        else if (wott.GpsBreadcrumbIntervalType == EFEnums.GpsBreadcrumbIntervalType.Distance)
                        {
                            GpsBreadcrumbIntervalTypeDisplay = $"{ wott.GpsBreadcrumbIntervalType } ({wott.BreadrumbDistanceIntervalMeters.ToString()} M)";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion
    }
}
