/*
 * Wires the view model's relay commands and turns taps into selection of a work order, a work
 * feature or a multi-select item, updating command enablement, map zoom, highlight graphics and
 * layer selections. Selecting a work order clears any selected work feature and resets the map
 * tool to Pan. It refreshes layer visibility and task-type settings on the main thread and updates
 * the main map page's display value. Separately, a repeating timer polls an online user-assignment
 * table and compares the returned work order GlobalIDs with the local work orders geodatabase. It
 * counts unseen assignments plus known work orders updated since the last sync, and that count
 * drives the new-assignment indicator event and the count, display text and visibility properties.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components;
using CyroRex.Security.Managers;
using CyroRex.Commanding;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Security;
using CyroRex.Utils;
using CyroRex.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static CyroRex.Components.EFEnums;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json;
using System.Net.Http;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Events;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Methods

        /// <summary>
        /// This method is used to instantiate the ICommmands used by this ViewModel
        /// </summary>
        private void WireCommands()
        {
            //Instantiate RelayCommands
            AddWorkFeatureCommand = new RelayCommand(o => AddWorkFeature(o)) { IsEnabled = false };
            // Commands created here with IsEnabled false are switched on elsewhere;
            // SetSelectedWorkOrder below, for example, turns the move, add and multi-feature
            // commands back off on every work order selection.
            ViewWorkFeaturesCommand = new RelayCommand(o => ViewWorkFeatures(o)) { IsEnabled = true };
            SyncCommand = new RelayCommand(o => Sync(o)) { IsEnabled = true };
            AddWorkOrderFilterCommand = new RelayCommand(o => AddWorkOrderFilter(o)) { IsEnabled = true };
            ClearWorkOrderFilterCommand = new RelayCommand(o => ClearWorkOrderFilter(o)) { IsEnabled = true };
            BackToWorkOrdersCommand = new RelayCommand(o => BackToWorkOrders(o)) { IsEnabled = true };
            AllOkCommand = new RelayCommand(o => AllOk(o)) { IsEnabled = true };
            NotWorkedCommand = new RelayCommand(o => NotWorked(o)) { IsEnabled = true };
            EditWorkFeatureCommand = new RelayCommand(o => EditWorkFeature(o)) { IsEnabled = true };
            ClearFilterCommand = new RelayCommand(o => ClearFilter(o)) { IsEnabled = true };
            CompleteWorkFeatureCommand = new RelayCommand(o => CompleteWorkFeature(o)) { IsEnabled = true };
            EditWorkFeatureFromMapCommand = new RelayCommand(o => EditWorkFeatureFromMap(o)) { IsEnabled = false };

            EditMultipleWorkFeaturesCommand = new RelayCommand(o => EditMultipleWorkFeatures(o)) { IsEnabled = false };
            CompleteMultipleWorkFeaturesCommand = new RelayCommand(o => CompleteMultipleWorkFeatures(o)) { IsEnabled = false };

            AddAdhocWorkOrderCommand = new RelayCommand(o => AddAdhocWorkOrder(o)) { IsEnabled = false };
            AddChildWorkOrdersCommand = new RelayCommand(o => AddChildWorkOrders(o)) { IsEnabled = false };
            AddAdhocWorkOrderFeaturesCommand = new RelayCommand(o => AddAdhocWorkOrderFeatures(o)) { IsEnabled = false };

            GPSBreadcrumbCommand = new RelayCommand(o => GPSBreadcrumb(o)) { IsEnabled = false };
            OtherWorkToolsCommand = new RelayCommand(o => OtherWorkTools(o)) { IsEnabled = true };
            AddWorkToolsCommand = new RelayCommand(o => AddWorkTools(o)) { IsEnabled = false };
            HelicopterPatrolCommand = new RelayCommand(o => HelicopterPatrol(o)) { IsEnabled = false };
            HelicopterPatrolStopCommand = new RelayCommand(o => HelicopterPatrolStop(o)) { IsEnabled = false };
            HelicopterPatrolRemainingAllOkCommand = new RelayCommand(o => HelicopterPatrolRemainingAllOk(o)) { IsEnabled = false };

            ItemTappedCommand = new RelayCommand(o => ItemTapped(o)) { IsEnabled = true };
            CompleteWorkOrderCommand = new RelayCommand(o => CompleteWorkOrder(o)) { IsEnabled = true };
            DeleteWorkFeatureCommand = new RelayCommand(o => DeleteWorkFeature(o)) { IsEnabled = true };

            WorkFeatureFilterChangedCommand = new RelayCommand(o => WorkFeatureFilterChanged(o)) { IsEnabled = true };
            CancelMultiSelectCommand = new RelayCommand(o => CancelMultiSelect(o)) { IsEnabled = true };
            ProcessMultiSelectSelectionCommand = new RelayCommand(o => ProcessMultiSelectSelection(o)) { IsEnabled = false };

            MoveWorkFeatureCommand = new RelayCommand(o => MoveWorkFeature(o)) { IsEnabled = false };
            ViewEditWorkOrderCommand = new RelayCommand(o => ViewEditWorkOrder(o)) { IsEnabled = true };
            CheckBoxCheckedCommand = new RelayCommand(o => CheckBoxChecked(o)) { IsEnabled = true };
        }

        /// <summary>
        /// Dispatches on the runtime type of the tapped item: a WorkOrder goes through
        /// SetSelectedWorkOrder, a WorkFeature through SetSelectedWorkFeature, and a
        /// SelectFromMultipleObject is assigned straight to SelectedMultiSelectObject. Any other
        /// type, including null, is ignored. Exceptions from these paths are logged and shown to
        /// the user instead of propagating to the command.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            try
            {
                if (parameter is WorkOrder)
                {
                    SetSelectedWorkOrder((WorkOrder)parameter);
                }
                else if (parameter is WorkFeature)
                {
                    SetSelectedWorkFeature((WorkFeature)parameter);
                }
                else if (parameter is SelectFromMultipleObject)
                {
                    SelectedMultiSelectObject = (SelectFromMultipleObject)parameter;
                }
            }
            catch (Exception ex)
            {
                //Log it
                nlogLogger.Error(ex, ex.StackTrace);

                //Display it
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// This method is used to set the SelectedWorkOrder property of this ViewModel
        /// </summary>
        /// <param name="workOrder"></param>
        private void SetSelectedWorkOrder(WorkOrder workOrder, bool forceZoom = false)
        {
            // Each work order selection starts with the move, add and multi-feature edit/complete
            // commands disabled, so they cannot act on the previous work order's context.
            MoveWorkFeatureCommand.IsEnabled = false;
            AddWorkFeatureCommand.IsEnabled = false;
            EditMultipleWorkFeaturesCommand.IsEnabled = false;
            CompleteMultipleWorkFeaturesCommand.IsEnabled = false;
            
            // Clearing the backing field and raising the notification directly bypasses
            // SetSelectedWorkFeature, so deselecting triggers none of its zoom, flash or map
            // selection; a feature belonging to the old work order must not stay selected.
            if (SelectedWorkFeature != null)
            {
                _selectedWorkFeature = null;
                OnPropertyChanged("SelectedWorkFeature");
            }

            // AddWorkFeatureCommand was just disabled, so this effectively mirrors the current
            // state of AddAdhocWorkOrderCommand.
            AddWorkToolsCommand.IsEnabled = AddWorkFeatureCommand.IsEnabled || AddAdhocWorkOrderCommand.IsEnabled;

            EFEventManager.MapToolChanged(this, MapToolType.Pan);

            // Only a real change updates the field, the ad hoc and child work order commands, the
            // notification and layer visibility. Reselecting the same work order skips this block
            // but still runs the zoom, selection clearing and display update below.
            if (SelectedWorkOrder != workOrder)
            {
                _selectedWorkOrder = workOrder;

                AddAdhocWorkOrderFeaturesCommand.IsEnabled = IsAddAdhocWorkOrderFeaturesEnabled;
                AddChildWorkOrdersCommand.IsEnabled = IsAddChildWorkOrdersEnabled;

                OnPropertyChanged("SelectedWorkOrder");

                // The layer visibility update is queued to the main thread, so it completes after
                // this method returns rather than before the zoom below.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SetWorkFeatureLayerVisibility();
                });
            }

            if (workOrder != null && workOrder.Geometry != null)
            {
                // The zoom and outline are drawn unless settings ask to zoom only when viewing
                // work features; forceZoom overrides that setting.
                if (!ZoomOnViewingWorkFeaturesOnly() || forceZoom)
                {
                    //This code will do an extent zoom to the extent of the WorkOrder geometry
                    //But it will also highlight that geometry with a polygon
                    ZoomToWorkOrderAreaAndDrawBoundingBox(workOrder);
                }

                // Each layer name is the map layer prefix with spaces removed, then this file name
                // with GdbPrefix removed, then a geometry suffix; for example prefix "WM ", file
                // "Pre_A" and GdbPrefix "Pre_" give "WMAWorkOrderPoint".
                string myWorkFileName = Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

                // Clear any selections 
                string sPointMapLayerName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) + 
                    myWorkFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) + "WorkOrderPoint".Replace(" ", string.Empty);
                // The as cast yields null when the named layer is not a FeatureLayer, and the
                // null-conditional call then skips clearing its selection.
                FeatureLayer workOrderPointLayer = ApplicationManager.MainMapView.Map.OperationalLayers[sPointMapLayerName] as FeatureLayer;
                workOrderPointLayer?.ClearSelection();

                // The same name pattern and variable are reused for the line and polygon layers,
                // so feature selections on all three work order geometry layers are cleared.
                sPointMapLayerName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) + 
                    myWorkFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) + "WorkOrderLine".Replace(" ", string.Empty);
                FeatureLayer workOrderLineLayer = ApplicationManager.MainMapView.Map.OperationalLayers[sPointMapLayerName] as FeatureLayer;
                workOrderLineLayer?.ClearSelection();

                sPointMapLayerName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) + 
                    myWorkFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) + "WorkOrderPolygon".Replace(" ", string.Empty);
                FeatureLayer workOrderPolygonLayer = ApplicationManager.MainMapView.Map.OperationalLayers[sPointMapLayerName] as FeatureLayer;
                workOrderPolygonLayer?.ClearSelection();

                IsNecessaryDataDownloaded(workOrder);
            }
            else
            {
                // With no work order or no geometry there is nothing to outline, so any outline
                // graphic from a previous selection is removed.
                m_WorkManagementToolGraphicsLayer.Graphics.Clear();
            }

            // Task-type settings are refreshed on the main thread after this method returns,
            // whether or not the selection changed.
            Device.BeginInvokeOnMainThread(async () =>
            {
                SetWorkOrderTaskTypeConfigSettings();
            });

            //If some kind of editing is going on at the WorkOrderRoute level, cancel it
            CancelEditing();

            //Modify the Main Map page WorkOrder display value
            ApplicationManager.MainMapPage.SelectedWorkOrderDisplayValueVisible = true;
            // The main map page shows a blank value when nothing is selected, otherwise the work
            // order's first display field value.
            if (SelectedWorkOrder == null)
            {
                ApplicationManager.MainMapPage.SelectedWorkOrderDisplayValue = string.Empty;
                
            }
            else
            {
                ApplicationManager.MainMapPage.SelectedWorkOrderDisplayValue = SelectedWorkOrder.WorkOrderDisplayFieldValue1;
            }
        }

        /// <summary>
        /// Returns true only when the settings object exists and its ZoomOnViewWorkFeaturesOnly
        /// flag is set; missing settings count as false.
        /// </summary>
        private bool ZoomOnViewingWorkFeaturesOnly()
        {
            bool bRetVal = false;

            if (ConfigManager.WorkManagementToolSettings != null && ConfigManager.WorkManagementToolSettings.ZoomOnViewWorkFeaturesOnly)
            {
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// This method will zoom the map to a specified WorkOrder Geometry and draw a Polygon around it
        /// to visually denote what area the WorkOrder represents
        /// </summary>
        /// <param name="workOrder"></param>
        /// <returns></returns>
        private void ZoomToWorkOrderAreaAndDrawBoundingBox(WorkOrder workOrder)
        {
            // m_ZoomToExtent gates only the zoom; the outline graphic below is redrawn either way.
            if (m_ZoomToExtent)
            {
                //Zoom to a Padded extent of the Geometry
                EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, workOrder.Geometry.Extent);
            }

            // Clearing first means this method leaves exactly one outline graphic, for the current
            // work order, in the tool's graphics layer.
            m_WorkManagementToolGraphicsLayer.Graphics.Clear();

            Graphic graphic = new Graphic(workOrder.Geometry);
            graphic.Symbol = EFUtils.GetPolygonLightHighlightSymbol(Components.ConfigManager.WorkManagementToolSettings.WorkOrderOutlineWidth);

            //Add Graphic
            m_WorkManagementToolGraphicsLayer.Graphics.Add(graphic);
        }

        /// <summary>
        /// This method is used to set the SelectedWorkFeature property of this ViewModel
        /// </summary>
        /// <param name="workFeature"></param>
        private void SetSelectedWorkFeature(WorkFeature workFeature)
        {
            nlogLogger.Trace($"Entering SetSelectedWorkFeature workFeature is null={workFeature==null}");

            // Unlike SetSelectedWorkOrder there is no equality check, so assigning the same
            // feature or null still raises the change notification.
            _selectedWorkFeature = workFeature;

            OnPropertyChanged("SelectedWorkFeature");

            // Zoom, flash and map selection all need the geodatabase feature's geometry; a null
            // feature, feature record or geometry only updates the property.
            if (workFeature != null && workFeature.GeodatabaseFeature != null && workFeature.GeodatabaseFeature.Geometry != null)
            {
                //Zoom to the WorkFeature
                if (m_ZoomToExtent)
                {
                    // Zooms using the configured work management ZoomScale, and only when
                    // m_ZoomToExtent is set.
                    EFUtils.IntelligentMapZoom(workFeature.GeodatabaseFeature.Geometry, ConfigManager.WorkManagementToolSettings.ZoomScale, false);
                }

                //Flash the WorkFeautre
                EFUtils.FlashGraphic(new Graphic(workFeature.GeodatabaseFeature.Geometry));

                // Highlighting the feature's graphic on the map is a separate option from the zoom
                // and always comes after the flash.
                if (m_SelectWorkPointGraphic)
                {
                    SelectGraphic(workFeature.GeodatabaseFeature);
                }
            }

            nlogLogger.Trace($"Exiting SetSelectedWorkFeature");
        }

        /// <summary>
        /// Runs only while online. If the login is not authenticated it tries one online sign-in
        /// and, on failure, shows a toast and returns without changing the count. The query itself
        /// runs only while SyncCommand is enabled.
        /// </summary>
        private async Task CheckNewAssignments()
        {
            try
            {
                if (ApplicationManager.ConnectedToInternet)
                {
                    if (!ApplicationManager.LoginAuthenticated)
                    {
                        if (ApplicationManager.ConnectedToInternet)
                        {
                            try
                            {
                                await ApplicationManager.SessionManager.AttemptSignInOnline();
                            }
                            catch (Exception ex)
                            {
                                // After a failed sign-in, still being online but unauthenticated
                                // points to the portal; otherwise the connection itself was lost.
                                if (ApplicationManager.ConnectedToInternet && !ApplicationManager.LoginAuthenticated)
                                {
                                    EFMessenger.toastMsg("The ArcGIS Portal is currently unavailable.  Please contact your System Administrator.");
                                    return;
                                }
                                else
                                {
                                    EFMessenger.toastMsg("Internet connection has been lost ...");
                                    return;
                                }
                            }
                        }
                        else
                        {
                            EFMessenger.toastMsg("Internet connection has been lost ...");
                            return;
                        }


                    }

                    // SyncCommand's enabled state gates the whole check, so no query is made while
                    // syncing is unavailable.
                    if (SyncCommand.IsEnabled)
                    {
                        string urlService = ConfigManager.WorkManagementToolSettings.SyncEndpoint + "/" + ConfigManager.WorkManagementToolSettings.UserAssignmentLayerID;
                        ServiceFeatureTable workAssignmentFeatureService = new ServiceFeatureTable(new Uri(urlService));
                        ArcGISTokenCredential atc = null;
                        // A token credential is fetched only under integrated Windows
                        // authentication; otherwise atc stays null and both service tables load
                        // with a null credential. A failed fetch is rethrown with its message
                        // appended and ends this check.
                        if (ApplicationManager.SessionManager._isIntegratedWindowsAuthentication)
                        {
                            try
                            {
                                atc = await CredentialManager.GetArcGISTokenCredential();

                                if (atc == null)
                                {
                                    throw new Exception("Unable to get an ArcGIS Token Credential to query for new work assignments.  Please contact your system administrator ...");
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Unable to get an ArcGIS Token Credential to query for new work assignments.  Please contact your system administrator ..." + Environment.NewLine + Environment.NewLine + ex.Message);
                            }
                        }

                        workAssignmentFeatureService.Credential = atc;

                        await workAssignmentFeatureService.LoadAsync();

                        QueryParameters workAssignmentsQueryParams = new QueryParameters();
                        // Selects assignment rows that have a work order GlobalID and whose
                        // lowercased user name matches the current user, the all-workers name or
                        // the selected portal group. Single quotes in the user and group names are
                        // doubled to keep each SQL literal intact. Geometry is not returned
                        // because only attributes are read.
                        workAssignmentsQueryParams.WhereClause = "(" + UserAssignment_WorkOrder_GlobalID + " is not null)" +
                            " AND (LOWER(" + UserAssignment_Portal_Username + ") IN ('" + ApplicationManager.GlobalUserId.ToLower().Replace("'", "''") + "', '" + AllWorkersUserName.ToLower() + "','" + ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "'))";
                        workAssignmentsQueryParams.ReturnGeometry = false;
                        IEnumerable<Feature> workAssignments = await workAssignmentFeatureService.QueryFeaturesAsync(workAssignmentsQueryParams);
                        // The count is reset on every poll, so it reflects the current server
                        // state rather than accumulating across ticks.
                        totalNewAssignments = 0;
                        // Without a local work orders geodatabase every server assignment counts
                        // as new, and the method returns before raising the indicator event and
                        // updating the properties below.
                        if (!File.Exists(m_WorkOrdersGdbPathAndName))
                        {
                            //This is the offline scenario -it assumes there are currently no WorkOrders and so it includes and counts them all
                            totalNewAssignments = workAssignments.Count();
                            return;
                        }

                        IEnumerable<Feature> containdIds = Enumerable.Empty<Feature>();
                        IEnumerable<Feature> doesntcontaindIds = Enumerable.Empty<Feature>();

                        //1) Use the query return above to distinguish between new WorkOrders and existing WorkOrders with new assignments
                        
                        Geodatabase smmnfGeodatabase = await m_LocalGDBStallion.OpenGeodatabase(m_WorkOrdersGdbPathAndName);
                        GeodatabaseFeatureTable geodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(smmnfGeodatabase, UserAssignmentLayer);

                        // Server GlobalIDs are uppercased and written as braced, quoted literals
                        // for the local IN clause, for example abc becomes '{ABC}'.
                        List<string> newAssignedWorkOrderGlobalIds = workAssignments.Select(w => w.Attributes[UserAssignment_WorkOrder_GlobalID].ToString().ToUpper()).ToList();
                        string inClause = string.Join(",", newAssignedWorkOrderGlobalIds.Select(w => "'{" + w + "}'"));
                        string whereClause = UserAssignment_WorkOrder_GlobalID + " in (" + inClause + ")"
                            + " AND (LOWER(" + UserAssignment_Portal_Username + ") IN ('" + AllWorkersUserName.ToLower() + "', '" + ApplicationManager.GlobalUserId.ToLower().Replace("'", "''") + "','" + ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "'))";
                        // The local query applies the same user, all-workers and group filter,
                        // limited to the GlobalIDs returned by the server.
                        IEnumerable<Feature> queryFeatures = await m_LocalGDBStallion.QueryFeatureTable(geodatabaseFeatureTable, whereClause);

                        // Splits the server assignments by whether their uppercased GlobalID also
                        // exists locally; with server A, B, C and local A, containdIds holds A and
                        // doesntcontaindIds holds B and C. Both are deferred queries, evaluated
                        // again at each Any and Count call.
                        List<string> localAssignedWorkOrderGlobalIds = queryFeatures.Select(w => w.Attributes[UserAssignment_WorkOrder_GlobalID].ToString().ToUpper()).ToList();
                        containdIds = workAssignments.Where(w => localAssignedWorkOrderGlobalIds.Contains(w.Attributes[UserAssignment_WorkOrder_GlobalID].ToString().ToUpper()));
                        doesntcontaindIds = workAssignments.Where(w => !localAssignedWorkOrderGlobalIds.Contains(w.Attributes[UserAssignment_WorkOrder_GlobalID].ToString().ToUpper()));

                        //2) Now query the WorkOrder layer (list of GlobalIds from the UserAssignment query above) which have LAST_UPDATED_TIME > {your_specified_date}

                        string urlWorkOrderService = ConfigManager.WorkManagementToolSettings.SyncEndpoint + "/" + ConfigManager.WorkManagementToolSettings.WorkOrderLayerID;
                        // The work order table loads with the same credential as the assignment
                        // table.
                        ServiceFeatureTable workOrderFeatureService = new ServiceFeatureTable(new Uri(urlWorkOrderService));


                        workOrderFeatureService.Credential = atc;

                        await workOrderFeatureService.LoadAsync();

                        // Each server assignment with no local counterpart counts as one new
                        // assignment; in the A, B, C example this sets the total to 2.
                        if (doesntcontaindIds.Any())
                        {
                            totalNewAssignments = doesntcontaindIds.Count();
                        }

                        if (containdIds.Any())
                        {
                            // Locally known work orders count only if their LAST_UPDATED_TIME on
                            // the server is later than the last sync time, which is converted from
                            // local to server time before being written into the timestamp
                            // literal.
                            DateTime lastSyncDateTime = GetLastSyncDate();

                            List<string> tmpcontaindIds = containdIds.Select(w => "'{" + w.Attributes[UserAssignment_WorkOrder_GlobalID].ToString().ToUpper() + "}'").ToList();
                            string tmpinClause = string.Join(",", tmpcontaindIds);
                            var tmswhereClause = WorkOrder_GlobalID + " in (" + tmpinClause + ") AND LAST_UPDATED_TIME > TIMESTAMP '" + DateTimeExtension.FromLocalToServer(lastSyncDateTime).ToString("yyy-MM-dd HH:mm:ss") + "'";

                            QueryParameters workOrderQueryParams = new QueryParameters();
                            workOrderQueryParams.WhereClause = tmswhereClause;
                            workOrderQueryParams.ReturnGeometry = false;

                            // QueryFeatureCountAsync returns a long and the result is narrowed to
                            // int before adding it to the total; in the example one updated work
                            // order A raises the total to 3.
                            int newAssignedWorkOrders = (int)await workOrderFeatureService.QueryFeatureCountAsync(workOrderQueryParams);
                            totalNewAssignments += newAssignedWorkOrders;
                        }

                        //3) Trigger new indicator in Mobile on the WorkOrder Tool Button, if the current session doesn't include the returned WorkOrders
                        EFEventManager.UpdateNewWorkAssignmentDownloadCountIndicator(this, totalNewAssignments);
                        // The same total is published both through the indicator event and through
                        // the view model's properties; the count badge is visible only when the
                        // total is above zero.
                        NewWorkAssignmentsCount = totalNewAssignments;
                        NewWorkAssignmentsDisplayCount = SetOverlayCountText(NewWorkAssignmentsCount);
                        WorkAssignmentCountVisible = NewWorkAssignmentsCount > 0;
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Device.StartTimer keeps firing while its callback returns true, and this callback always
        /// returns true, so polling repeats for as long as the timer runs. Each tick starts
        /// CheckNewAssignments on a new task without waiting for it, so a tick does not wait for
        /// the previous check to finish.
        /// </summary>
        private async Task StartCheckForNewAssignmentsTimer()
        {
            // The interval comes from CheckForNewAssignmentsIntervalSeconds, and the first check
            // happens one full interval after the timer starts, not immediately.
            Device.StartTimer(TimeSpan.FromSeconds(ConfigManager.WorkManagementToolSettings.CheckForNewAssignmentsIntervalSeconds), () =>
            {
                Task.Factory.StartNew(async () =>
                {
                    await CheckNewAssignments();
                });
                return true;
            });
        }

        #endregion
    }
}
