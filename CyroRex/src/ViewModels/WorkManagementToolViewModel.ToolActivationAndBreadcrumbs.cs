/*
 * Activates and deactivates the work management tool, and turns GPS fixes into work records. On
 * activation it opens the local work geodatabase if the file exists, generates it when online, or
 * else shows a waiting busy state, then shows the tool's graphics layers and starts an auto-sync
 * timer. _autoSyncTimerGeneration links SetTool, UnsetTool and the timer callback so that only the
 * latest activation's timer keeps running. Each location update can add a GPS breadcrumb feature,
 * either written at once or buffered in GPSBreadcrumbsInQueue, and can auto-complete polyline work
 * features once both ends have been visited below the speed limit. A lazily created overlay draws
 * gray graphics over the features that GetNotMyWorkFeaturesAsync returns.
 */
using AsyncAwaitBestPractices.MVVM;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Location = Esri.ArcGISRuntime.Location.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.Tasks.Offline;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Syncfusion.Data.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using static CyroRex.Utils.EFUtils;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Counter that ties each auto-sync timer to one activation. SetTool captures the
        /// incremented value and UnsetTool increments it again, so any timer holding an older value
        /// sees the mismatch and stops itself.
        /// </summary>
        private int _autoSyncTimerGeneration;

        /// <summary>
        /// Reports whether any task type belonging to the given work order type has at least one
        /// feature class reference. It stops at the first match. It returns false when no task
        /// types match the id or when every match has no references.
        /// </summary>
        bool WorkOrderContainsFeatureClass(Guid workOrderTypeGlobalId)
        {
            bool result = false;
            foreach (WorkOrderTaskType workOrderTaskType in m_WorkOrderTaskTypes.Where(wott => wott.WorkOrderTypeGlobalId == workOrderTypeGlobalId))
            {
                if (workOrderTaskType != null)
                {
                    // Each match overwrites result, but the break below makes sure a true value is
                    // never replaced by a later false one.
                    result = GetWorkOrderFeatureClassRefsForWorkOrderTaskType(workOrderTaskType).Any();
                    if (result)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        #region Refresh Logic
        /// <summary>
        /// Runs when configuration loads. It configures the tool, optionally starts work order
        /// creation at startup, and sets the polygon and line highlight symbols used by sketching.
        /// </summary>
        public override void   EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
                    ConfigureWorkManagementTool();

                    if(ConfigManager.WorkManagementToolSettings != null && ConfigManager.WorkManagementToolSettings.IsCreateAtStartup)
                    {
                        // The layer query is built on the event's thread before the async call is
                        // posted to the main thread, where ConfigLoadedAsync uses it.
                        var layerQuery = GenerateLayerQuery();

                        // The work is dispatched to the UI thread, and this handler returns
                        // without waiting for ConfigLoadedAsync to finish.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await ConfigLoadedAsync(ConfigManager.WorkManagementToolSettings, layerQuery);
                        });
                    }

                    m_SketchStyle.FillSymbol = EFUtils.GetPolygonHighlightSymbol();
                    m_SketchStyle.LineSymbol = EFUtils.GetLineHighlightSymbol();
        }
        /// <summary>
        /// Keeps the map tap subscription only for the three work-feature map tools (edit from map,
        /// add and move); switching to any other map tool unsubscribes it.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            if (e.ToolType != EFEnums.MapToolType.EditWorkFeatureFromMap && e.ToolType != EFEnums.MapToolType.AddWorkFeature && e.ToolType != EFEnums.MapToolType.MoveWorkFeature)
            {
                SubscribeToMapViewTappedEvent(false);
            }
        }

        /// <summary>
        /// Routes the global tool change: selecting the work management tool activates it, and
        /// selecting any other tool deactivates it.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFEnums.EFTools.workManagementTool)
            {
                SetTool();
            }
            else
            {
                UnsetTool();
            }
        }

        /// <summary>
        /// Activation sequence. It checks the guard states, opens or generates the work
        /// geodatabase, applies filters, clears outbound queue data, queues an assignment check and
        /// starts auto-sync. It is async void, so failures are caught below, logged, and the busy
        /// state is reset.
        /// </summary>
        public override async void SetTool()
        {
            try
            {
                // While work order data is pending removal, activation does nothing at all, not
                // even the connectivity subscription.
                if (BusyContent == WorkOrderDataPendingRemoval)
                {
                    return;
                }
                // The geodatabase currency check runs when the tool is idle, or when it is busy
                // only because the data is out of date. If GeodatabasesCurrent returns false,
                // activation stops here.
                if (!IsBusy || BusyContent == WorkOrderDataOutOfDate)
                {
                    //We want to make sure the specific geodatabase being worked on is up-to-date.
                    if (!await GeodatabasesCurrent())
                    {
                        return;
                    }
                }

                // Subscribed on each activation that gets this far, and UnsetTool removes it. The
                // subscription happens before the busy check, so the handler is attached even when
                // the tool is waiting.
                EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;

                if (IsBusy)
                {
                    return; //if busy is true that can only mean we are waiting
                }

                // The two tool graphics layers are fetched by fixed names and made visible.
                // UnsetTool hides them again.
                m_WorkManagementToolGraphicsLayer = EFUtils.GetToolGraphicsLayer("WorkManagementToolGraphics");
                m_WorkManagementToolGraphicsLayer.IsVisible = true;

                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer = EFUtils.GetToolGraphicsLayer("WorkManagementToolAdHocWorkFeatureGraphics");
                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.IsVisible = true;

                // A null work geodatabase means this is the first load, so the full open or
                // generate path runs. The else branch only restores layer visibility.
                if (m_WorkGeodatabase == null)
                {
                    WorkOrderFilterVisible = ConfigManager.WorkManagementToolSettings.WorkOrderFilterVisible;
                    EmphasizeMyWorkVisible = ConfigManager.WorkManagementToolSettings.EmphasizeMyWorkVisible;
                    // The custom filter is shown only when filter fields are configured and work
                    // orders are visible.
                    WorkOrderCustomFilterVisible = ConfigManager.WorkManagementToolSettings.WorkOrderFilterFields.Any() && WorkOrdersVisible;

                    if (WorkOrderFilterValues.Count > 0)
                    {
                        SelectedWorkOrderFilter = WorkOrderFilterValues.ElementAt(0);
                    }

                    // Preference order: open an existing local file, otherwise generate one when
                    // online, otherwise stay busy waiting for a connection.
                    if (File.Exists(m_WorkOrdersGdbPathAndName))
                    {
                        IsBusy = true;
                        BusyContent = "Loading work ...";
                        // The open sequence fixes the order: open the file, resolve the outbound
                        // queue and breadcrumb tables, add the layers, then load the data and
                        // layer visibility. After that, geodatabase changes and modified work
                        // orders are refreshed.
                        m_WorkGeodatabase = await m_LocalGDBStallion.OpenGeodatabase(m_WorkOrdersGdbPathAndName);
                        OutboundQueueGeodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, OutboundQueueLayer);
                        m_GPSBreadcrumbFeatureTable = m_WorkGeodatabase.GeodatabaseFeatureTable(ConfigManager.WorkManagementToolSettings.GPSBreadcrumbLayerID);

                        AddToOperationalLayers(m_WorkGeodatabase);
                        await LoadWorkGeodatabase();
                        await SetWorkFeatureLayerVisibility();
                        await GeodatabaseChanges();
                        await LoadModifiedWorkOrders();
                        IsBusy = false;
                    }
                    else if (ApplicationManager.ConnectedToInternet)
                    {
                        // The flag is true only while GenerateGeodatabase runs and is reset right
                        // after it returns.
                        _generatedFromSetTool = true;
                        await GenerateGeodatabase(m_WorkOrdersGdbPathAndName, ConfigManager.WorkManagementToolSettings.WorkAreaGeodatabaseLayerIDs);
                        _generatedFromSetTool = false;

                        IsBusy = true;
                        // GenerateGeodatabase may already have opened the geodatabase. If it is
                        // still null, the same open-and-load sequence as the file path runs here.
                        if (m_WorkGeodatabase == null)
                        {
                            BusyContent = "Loading work ...";
                            m_WorkGeodatabase = await m_LocalGDBStallion.OpenGeodatabase(m_WorkOrdersGdbPathAndName);
                            OutboundQueueGeodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, OutboundQueueLayer);
                            m_GPSBreadcrumbFeatureTable = m_WorkGeodatabase.GeodatabaseFeatureTable(ConfigManager.WorkManagementToolSettings.GPSBreadcrumbLayerID);

                            await LoadWorkGeodatabase();
                            await SetWorkFeatureLayerVisibility();
                            await GeodatabaseChanges();
                            await LoadModifiedWorkOrders();
                        }
                        IsBusy = false;
                    }
                    else
                    {
                        // The tool is left busy with this message. A later SetTool call then
                        // returns early at the busy check.
                        IsBusy = true;
                        BusyContent = "Waiting for internet connection ...";
                    }

                    if (ConfigManager.WorkManagementToolSettings != null && ConfigManager.WorkManagementToolSettings.SetDefaultFilterToCurrent && WorkOrderFilterValues.Count > 0)
                    {
                        // Selects the "Current" filter when it exists and falls back to the first
                        // value. For filters ["All", "Current"] the index is 1, and for ["All",
                        // "Mine"] it is 0.
                        int index = WorkOrderFilterValues.IndexOf("Current");

                        if (index < 0)
                        {
                            index = 0;
                        }

                        SelectedWorkOrderFilter = WorkOrderFilterValues.ElementAt(index);
                    }
                }
                else
                {
                    await SetWorkFeatureLayerVisibility();//in the case of switching Tools, we do not want to re-load the entire work area, just set things to visible
                    IsBusy = false;
                }

                DeleteOutboundQueueData();

                // The assignment check goes through _taskQueue rather than running directly, so it
                // waits its turn behind other queued work.
                await _taskQueue.Enqueue(async () => await CheckNewAssignments());

                // Each activation starts a timer that repeats until the tool is unset or activated
                // again. The guard skips a tick while a sync or busy state is active, so
                // overlapping syncs do not start.
                int autoSyncGeneration = ++_autoSyncTimerGeneration;
                if (ConfigManager.GeneralAppSettings.AutoSync.Enabled)
                {
                    Device.StartTimer(TimeSpan.FromSeconds(ConfigManager.GeneralAppSettings.AutoSync.DurationInSeconds), () =>
                    {
                        // Returning false from a Device.StartTimer callback stops that timer, and
                        // returning true schedules the next tick.
                        if (autoSyncGeneration != _autoSyncTimerGeneration)
                        {
                            return false;
                        }
                        // Auto-sync is skipped on this tick if an auto-sync is already running,
                        // the tool is busy, or a sync-all is in progress.
                        if (!_isAutoSyncRunning && !IsBusy && !IsSyncingAll)
                        {
                            Sync(true);
                        }
                        return true;
                    });
                }


            }
            catch (Exception ex)
            {
                IsBusy = false;
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, showMessageToUser: false);
            }
        }
        /// <summary>
        /// Handles each location update. Fixes with no position are ignored. Breadcrumb failures
        /// are swallowed, so patrol auto-completion still runs for the same fix.
        /// </summary>
        private async void LocationDisplay_LocationChanged(object sender, Esri.ArcGISRuntime.Location.Location e)
        {
            if (e.Position == null)
            {
                return;
            }
            try
            {
                await DropBreadcrumbsWhenApplicable(e);
            }
            catch
            {

            }
            // Patrol segment auto-completion runs only when the feature is enabled and a work
            // order is open.
            if (GPSAutoCompletePatrolSegments && WorkOrderOpen)
            {
                // Projecting to Web Mercator (WKID 3857) gives planar distances in meters, which
                // the distance checks in CompleteGPSWorkedLines rely on.
                Geometry latestPositionWebMercator = Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(e.Position,
                    new Esri.ArcGISRuntime.Geometry.SpatialReference(3857));
                await CompleteGPSWorkedLines(latestPositionWebMercator, e);
            }
        }

        /// <summary>
        /// Decides whether this fix becomes a breadcrumb. The first fix always does. After that,
        /// the configured interval type sets the rule. Each drop records the location and time and
        /// re-centers the map unless the app is sleeping.
        /// </summary>
        private async Task DropBreadcrumbsWhenApplicable(Location e)
        {
            // With no previous breadcrumb there is nothing to compare against, so the first fix is
            // dropped right away.
            if (LastBreadcrumbLocation == null)
            {
                LastBreadcrumbLocation = e;
                LastBreadcrumbTime = DateTime.Now;
                await AddBreadcrumb(e);
                if (!App.IsSleeping)
                {
                    Geometry latestWebMercator = GeometryEngine.Project(e.Position, new SpatialReference(3857));

                    await EFUtils.ZoomMapToScaleAndCenterAsync(ConfigManager.WorkManagementToolSettings.ZoomScale, latestWebMercator as MapPoint);
                }
            }
            else
            {
                // Distance mode drops a breadcrumb when the distance from the last dropped point
                // reaches GPSBreadcrumbIntervalMeters. For example, with a 50 m interval, a fix 60
                // m away drops one and a fix 40 m away does not.
                if (GpsBreadcrumbIntervalType == EFEnums.GpsBreadcrumbIntervalType.Distance)
                {
                    Geometry latestPositionWebMercator = Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(e.Position,
                        new Esri.ArcGISRuntime.Geometry.SpatialReference(3857));

                    if (Esri.ArcGISRuntime.Geometry.GeometryEngine.Distance(Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(LastBreadcrumbLocation.Position,
                                               new Esri.ArcGISRuntime.Geometry.SpatialReference(3857)), latestPositionWebMercator) >= GPSBreadcrumbIntervalMeters)
                    {
                        LastBreadcrumbLocation = e;
                        LastBreadcrumbTime = DateTime.Now;
                        await AddBreadcrumb(e);
                        if (!App.IsSleeping)
                        {
                            await EFUtils.ZoomMapToScaleAndCenterAsync(ConfigManager.WorkManagementToolSettings.ZoomScale, latestPositionWebMercator as MapPoint);
                        }
                    }
                }
                else if (GpsBreadcrumbIntervalType == EFEnums.GpsBreadcrumbIntervalType.Time)
                {
                    Geometry latestPositionWebMercator = Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(e.Position,
                                               new Esri.ArcGISRuntime.Geometry.SpatialReference(3857));

                    // The meter distance is converted to feet (about 3.28 ft per meter), so 10 m
                    // becomes about 32.8 ft.
                    double difInFeet = Esri.ArcGISRuntime.Geometry.GeometryEngine.Distance(Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(LastBreadcrumbLocation.Position,
                                               new Esri.ArcGISRuntime.Geometry.SpatialReference(3857)), latestPositionWebMercator) * 3.2808398950131;

                    // Time mode needs both movement and elapsed time. With a 25 ft tolerance and a
                    // 20 s interval, moving 32.8 ft after 30 s drops a breadcrumb. Staying still
                    // for any length of time never does, because LastBreadcrumbTime only changes
                    // when a breadcrumb is dropped.
                    if (difInFeet >= ConfigManager.WorkManagementToolSettings.GPSBreadcrumbToleranceFeet)
                    {
                        if ((DateTime.Now - LastBreadcrumbTime).TotalSeconds >= GPSBreadcrumbIntervalSeconds)
                        {
                            LastBreadcrumbLocation = e;
                            LastBreadcrumbTime = DateTime.Now;
                            await AddBreadcrumb(e);

                            if (!App.IsSleeping)
                            {
                                await EFUtils.ZoomMapToScaleAndCenterAsync(ConfigManager.WorkManagementToolSettings.ZoomScale, latestPositionWebMercator as MapPoint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false, and announces it by speech, when the speed exceeds the configured limit.
        /// Location.Velocity is in meters per second and is converted to mph (×2.236936) or km/h
        /// (×3.6). For example, 20 m/s is about 44.7 mph or 72 km/h.
        /// </summary>
        private async Task<bool> CheckDeviceBelowSpeedLimit(Location location)
        {
            double velocity = 0;
            double speedLimit = ConfigManager.WorkManagementToolSettings.SpeedLimit;

            string speedLimitUnits = ConfigManager.WorkManagementToolSettings.SpeedLimitUnits;
            // Any unit value other than "Imperial" is labeled KPH in the log message.
            string speedUnits = (speedLimitUnits == "Imperial") ? "MPH" : "KPH";

            // For unit values other than "Imperial" or "Metric", velocity stays 0, so the check
            // always passes.
            if (speedLimitUnits == "Imperial")
            {
                velocity = location.Velocity * 2.236936;
            }
            else if (speedLimitUnits == "Metric")
            {
                velocity = location.Velocity * 3.6;
            }

            if (velocity > speedLimit)
            {
                nlogLogger.Info($"The device is travelling at {velocity} {speedUnits}.  Work Feature not completed.");
                await Xamarin.Essentials.TextToSpeech.SpeakAsync("The current speed exceeds the maximum speed allowed for completing work features");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans the selected work order's unfinished polyline work features. It marks a feature
        /// started or ended when the position comes within GPSWorkDistanceFeet of its first part's
        /// start or end point. The flags persist across location updates, so the two ends can be
        /// reached on different fixes.
        /// </summary>
        private async Task CompleteGPSWorkedLines(Geometry latestPositionWebMercator, Location esriLocation)
        {
            //this might happen before a work order is selected, at which point its null, just return early
            nlogLogger.Info($"WorkManagementToolViewModel: Entering CompleteGPSWorkedLines for work order {SelectedWorkOrder}.");
            if (SelectedWorkOrder == null)
            {
                return; 
            }

            for (int j = 0; j < SelectedWorkOrder.WorkFeatures.Count; j++)
            {
                WorkFeature workFeature = SelectedWorkOrder.WorkFeatures[j];

                // Only polylines that are not already complete are considered. Features with no
                // geometry fail the type test and are skipped.
                if (workFeature.Status != WorkFeatureCompleteCodedValue && workFeature.GeodatabaseFeature.Geometry?.GeometryType == GeometryType.Polyline)
                {
                    Polyline line = workFeature.GeodatabaseFeature.Geometry as Polyline;

                    // The feet setting is converted to meters to match Web Mercator distances. For
                    // example, 30 ft becomes about 9.14 m. Only Parts[0] is used, so the start and
                    // end points of any later parts are ignored.
                    if (Esri.ArcGISRuntime.Geometry.GeometryEngine.Distance(latestPositionWebMercator, line.Parts[0].StartPoint) <= ConfigManager.WorkManagementToolSettings.GPSWorkDistanceFeet / 3.2808398950131)
                    {
                        workFeature.WorkStarted = true;
                    }
                    if (Esri.ArcGISRuntime.Geometry.GeometryEngine.Distance(latestPositionWebMercator, line.Parts[0].EndPoint) <= ConfigManager.WorkManagementToolSettings.GPSWorkDistanceFeet / 3.2808398950131)
                    {
                        workFeature.WorkEnded = true;
                    }

                    if (workFeature.WorkStarted && workFeature.WorkEnded)
                    {
                        nlogLogger.Info($"WorkManagementToolViewModel.CompleteGPSWorkedLines: hit both start and end of work feature {workFeature.GlobalId}");
                        // When the device is too fast, the feature keeps both flags and is tried
                        // again on the next fix.
                        if (!await CheckDeviceBelowSpeedLimit(esriLocation))
                        {
                            //unable to proceed with auto-complete because the device is travelling above the configured maximum speed
                            nlogLogger.Info($"WorkManagementToolViewModel.CompleteGPSWorkedLines: unable to proceed because moving past speed limit.");
                            continue;
                        }

                        nlogLogger.Info($"WorkManagementToolViewModel.CompleteGPSWorkedLines: under speed limit.");
                        //complete the work feature
                        m_ZoomToExtent = false;
                        // Selection comes before completion because CompleteWorkFeature is called
                        // without a feature argument. m_ZoomToExtent is cleared around it to
                        // suppress zooming.
                        SetSelectedWorkFeature(workFeature);
                        m_ZoomToExtent = false;
                        nlogLogger.Info($"WorkManagementToolViewModel.CompleteGPSWorkedLines: auto-completing work feature {workFeature.GlobalId}");
                        // The code passed is "I" when HelicopterPatrolCircuitId is the empty
                        // string and "H" otherwise.
                        await CompleteWorkFeature(HelicopterPatrolCircuitId == string.Empty ? "I" : "H");
                        await GeodatabaseChanges();
                        nlogLogger.Info($"WorkManagementToolViewModel.CompleteGPSWorkedLines: auto-completing done.");

                        //the work features collection was modified, we need to re-iterate through all of the work features
                        j--;
                        //center the map on the current location
                        if (!App.IsSleeping && ApplicationManager.MainMapView.LocationDisplay.AutoPanMode == LocationDisplayAutoPanMode.Navigation && ApplicationManager.MainMapView.LocationDisplay.AutoPanMode != LocationDisplayAutoPanMode.Recenter)
                        {
                            // The pan mode switches to Recenter only when it is currently
                            // Navigation and the app is not sleeping.
                            ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = LocationDisplayAutoPanMode.Recenter;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a breadcrumb feature for the selected work order. It has user, time, accuracy,
        /// latitude and longitude rounded to 6 decimals, and geometry without Z. The feature is
        /// then either written now or held in the queue.
        /// </summary>
        private async Task AddBreadcrumb(Location location)
        {
            nlogLogger.Trace("Start Add Breadcrumb" + "\n" +
                   "Postion X: " + location.Position.X + "\n" +
                   "Position Y: " + location.Position.Y + "\n" +
                   "Timestamp: " + location.Timestamp);
            
            // No breadcrumb is recorded without a breadcrumb table and a selected work order, or
            // when the work order is closed or has the complete status code.
            if (m_GPSBreadcrumbFeatureTable == null || SelectedWorkOrder == null)
            {
                return;
            }
            if (!WorkOrderOpen)
            {
                nlogLogger.Trace("WorkOrderOpen is false");
                return;
            }
            if (SelectedWorkOrder.StatusCode == ConfigManager.WorkManagementToolSettings.CompleteWorkCode)
            {
                return;
            }

            try
            {
                Feature breadCrumbFeature = m_GPSBreadcrumbFeatureTable.CreateFeature();

                breadCrumbFeature.Attributes["EMPLOYEE_NAME"] = ApplicationManager.SessionManager.UserName;
                breadCrumbFeature.Attributes["WORK_DATE"] = DateTime.Now.ToServerDateTime();
                breadCrumbFeature.Attributes["WORKORDER_GLOBALID"] = SelectedWorkOrder.GlobalId;
                breadCrumbFeature.Attributes["HORIZONTAL_ACCURACY"] = location.HorizontalAccuracy;

                // Rounding to 6 decimal places keeps about 0.1 m of precision. For example,
                // -81.1234567 becomes -81.123457.
                breadCrumbFeature.Attributes["LATITUDE"] = Math.Round(location.Position.Y, 6);
                breadCrumbFeature.Attributes["LONGITUDE"] = Math.Round(location.Position.X, 6);
                breadCrumbFeature.Geometry = RemoveZValueIfExists(location.Position);

                // While queuing is on, features build up in GPSBreadcrumbsInQueue. The first add
                // after queuing ends flushes that backlog before writing the new feature.
                if (!IsBreadcrumbQueuing)
                {
                    AddBreadcrumbsInQueueToDb();

                    await m_LocalGDBStallion.AddFeature(m_GPSBreadcrumbFeatureTable, breadCrumbFeature);
                    nlogLogger.Trace("End Add bread crumb " + breadCrumbFeature.Attributes["LATITUDE"]?.ToString() + ", " + breadCrumbFeature.Attributes["LONGITUDE"]?.ToString());
                }
                else
                {
                    GPSBreadcrumbsInQueue.Add(breadCrumbFeature);
                }
            }
            catch (Exception ex)
            {
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex, showMessageToUser: false);
                nlogLogger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Writes every queued breadcrumb in one AddFeatures call and then empties the queue. It
        /// does nothing when the queue is empty.
        /// </summary>
        private async Task AddBreadcrumbsInQueueToDb()
        {
            if (GPSBreadcrumbsInQueue.Any())
            {
                await m_LocalGDBStallion.AddFeatures(m_GPSBreadcrumbFeatureTable, GPSBreadcrumbsInQueue);
                GPSBreadcrumbsInQueue.Clear();
            }
        }

        /// <summary>
        /// Reverses activation. It removes the connectivity handler, bumps the timer generation so
        /// the running auto-sync timer stops on its next tick, drops the tap subscription, hides
        /// both graphics layers and cancels any active sketch.
        /// </summary>
        public override void UnsetTool()
        {
            EFEventManager.evIsConnectedChanged -= EFEventManager_evIsConnectedChanged;
            _autoSyncTimerGeneration++;
            SubscribeToMapViewTappedEvent(false);

            if (m_WorkManagementToolGraphicsLayer != null)
            {
                m_WorkManagementToolGraphicsLayer.IsVisible = false;
            }
            if (m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer != null)
            {
                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.IsVisible = false;
            }

            if (ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }

        }
        /// <summary>
        /// Sets the first attribute whose key matches attributeName ignoring case. For example,
        /// "employee_name" updates "EMPLOYEE_NAME". Nothing is set when no key matches.
        /// </summary>
        private void SetAttributeIfExists(Feature aFeature, string attributeName, object aValue)
        {
            var lowerCaseAttributeName = attributeName.ToLower();
            foreach (string currentKey in aFeature.Attributes.Keys)
            {
                if (currentKey.ToLower().Equals(lowerCaseAttributeName))
                {
                    aFeature.Attributes[currentKey] = aValue;
                    return;
                }
            }
        }
        #endregion

        /// <summary>
        /// Redraws the emphasis overlay. When emphasis is on and work points or work orders are
        /// visible, it draws one gray graphic for each feature with geometry returned by
        /// GetNotMyWorkFeaturesAsync. Otherwise it hides and empties the overlay. It returns true
        /// in every case, including when an exception is caught.
        /// </summary>
        private async Task<bool> RenderEmphasizeMyWorkAsync()
        {
            GraphicsOverlay emphasisGraphicsOverlay = GetEmphasisGraphicsOverlay();

            SimpleMarkerSymbol pointSymbol = new SimpleMarkerSymbol()
            {
                Color = System.Drawing.Color.DarkGray,
                Size = 20,
                Style = SimpleMarkerSymbolStyle.Circle
            };

            SimpleLineSymbol lineSymbol = new SimpleLineSymbol()
            {
                Color = System.Drawing.Color.DarkGray,
                MarkerStyle = SimpleLineSymbolMarkerStyle.None,
                Style = SimpleLineSymbolStyle.Solid,
                Width = 5
            };

            SimpleMarkerSymbol polygonSymbol = new SimpleMarkerSymbol()
            {
                Color = System.Drawing.Color.DarkGray,
                Size = 20,
                Style = SimpleMarkerSymbolStyle.Circle
            };
            try
            {
                if (EmphasizeMyWork && (WorkPointsVisible || WorkOrdersVisible))
                {
                    //make the graphicsOverlay visible
                    emphasisGraphicsOverlay.IsVisible = true;

                    // The old graphics are cleared before redrawing so repeated calls do not pile
                    // up duplicates.
                    emphasisGraphicsOverlay.Graphics.Clear();

                    foreach (Feature feature in await GetNotMyWorkFeaturesAsync())
                    {
                        if (feature.Geometry != null)
                        {
                            Geometry geometry = feature.Geometry;
                            Graphic graphic = new Graphic(feature.Geometry);
                            graphic.IsVisible = true;
                            graphic.IsSelected = false;

                            // Points get the marker symbol and polylines the 5-wide line. Every
                            // other geometry type falls to the last branch.
                            if (geometry.GeometryType == GeometryType.Point)
                            {
                                graphic.Symbol = pointSymbol;
                                emphasisGraphicsOverlay.Graphics.Add(graphic);
                            }
                            else if (geometry.GeometryType == GeometryType.Polyline)
                            {
                                graphic.Symbol = lineSymbol;
                                emphasisGraphicsOverlay.Graphics.Add(graphic);
                            }
                            else
                            {
                                graphic.Symbol = polygonSymbol;
                                emphasisGraphicsOverlay.Graphics.Add(graphic);
                            }
                        }
                    }
                }
                else
                {
                    emphasisGraphicsOverlay.IsVisible = false;
                    emphasisGraphicsOverlay.Graphics.Clear();
                }
            }
            catch (Exception)
            {

            }
            return true;
        }

        /// <summary>
        /// Creates the emphasis overlay once, adds it to the main map view, and caches it in
        /// EmphasisGraphicsOverlay. Later calls return the cached overlay without adding it again.
        /// </summary>
        private GraphicsOverlay GetEmphasisGraphicsOverlay()
        {
            if (EmphasisGraphicsOverlay != null)
            {
                return EmphasisGraphicsOverlay;
            }

            GraphicsOverlay emphasisGraphicsOverlay = new GraphicsOverlay();
            emphasisGraphicsOverlay.Id = "WorkMgmtEmphasizeMyWork";
            emphasisGraphicsOverlay.IsPopupEnabled = false;
            // The overlay is 75% opaque, so the gray graphics dim the features beneath them
            // without hiding them completely.
            emphasisGraphicsOverlay.Opacity = 0.75;
            emphasisGraphicsOverlay.RenderingMode = GraphicsRenderingMode.Dynamic;

            // Add the overlay to the Map View
            MapView mapView = ApplicationManager.MainMapView;

            mapView.GraphicsOverlays.Add(emphasisGraphicsOverlay);
            EmphasisGraphicsOverlay = emphasisGraphicsOverlay;
            return EmphasisGraphicsOverlay;
        }
    }
}
