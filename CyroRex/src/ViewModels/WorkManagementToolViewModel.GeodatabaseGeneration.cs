/*
 * Creates an offline work geodatabase from the configured sync endpoint and shows its work layers
 * on the main map. It also opens a work order form and starts the move-work-feature tool.
 * GenerateGeodatabase signs in and picks a credential. It builds one filtered layer option per
 * requested layer ID, runs the job, then passes the result to
 * ProcessRetrievedGeodatabaseOriginalMethodAsync. That method loads the tables and calls
 * AddToOperationalLayers, which in turn calls AddWorkOrderLayerToMap. IsBusy, BusyContent and
 * IsAutoSyncRunning are shared view-model state. Each failure path resets IsBusy, and most also
 * reset IsAutoSyncRunning.
 */
namespace CyroRex.ViewModels
{
    using CyroRex.Components;
    using CyroRex.Events;
    using CyroRex.Interfaces;
    using CyroRex.Models.WorkManagement;
    using CyroRex.Security.Managers;
    using CyroRex.Utils;
    using CyroRex.Views.WorkManagement;
    using Esri.ArcGISRuntime;
    using Esri.ArcGISRuntime.Data;
    using Esri.ArcGISRuntime.Geometry;
    using Esri.ArcGISRuntime.Mapping;
    using Esri.ArcGISRuntime.Security;
    using Esri.ArcGISRuntime.Tasks.Offline;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Returns true only when the job starts, a geodatabase comes back, and processing it
        /// succeeds. Every exception thrown inside the try is caught, logged and shown as a toast,
        /// and the method then returns false. The layers argument is a comma-separated list of
        /// integer layer IDs. The geodatabase argument is passed on to
        /// EFGeodatabase.GenerateGeodatabase.
        /// </summary>
        private async Task<bool> GenerateGeodatabase(string geodatabase, string layers)
        {
            nlogLogger.Trace(
                string.Format("Entering GenerateGeodatabase for geodatabase={0}, layers={1}",
                geodatabase,
                layers)
            );

            bool success = false;

            try
            {
                // During an auto sync no busy overlay is raised, so a background sync does not
                // block the screen.
                if (!IsAutoSyncRunning)
                {
                    IsBusy = true;
                    BusyContent = "Creating geodatabase(s) on server ...";
                }

                // When not authenticated, an online sign-in is tried first. If the device is
                // offline or sign-in throws, both busy flags are cleared and false is returned
                // before the exit trace is written.
                if (!ApplicationManager.LoginAuthenticated)
                {
                    if (ApplicationManager.ConnectedToInternet)
                    {
                        try
                        {
                            await ApplicationManager.SessionManager.AttemptSignInOnline();
                        }
                        catch (Exception)
                        {
                            this.IsBusy = false;
                            this.IsAutoSyncRunning = false;
                            EFMessenger.toastMsg("Internet connection has been lost ...");
                            return false;
                        }
                    }
                    else
                    {
                        this.IsBusy = false;
                        this.IsAutoSyncRunning = false;
                        EFMessenger.toastMsg("Internet connection has been lost ...");
                        return false;
                    }
                }

                GeodatabaseSyncTask geodatabaseSyncTask = null;

                // Stays null unless integrated Windows authentication is in use. It is handed to
                // the job through SetPossibleToken.
                string possibleToken = null;

                if (ApplicationManager.SessionManager._isIntegratedWindowsAuthentication)
                {
                    //Currently geodatabase with an integrated security server has the possibility of 3 different situations and need these checks
                    //1) The geodatabase is permissioned to a generic account and always requires a token (so the other services used by the application don't need credentials), but the user needs to have either an argis | yourorg token or a referer header
                    //2) The geodatabase is permissioned to specific network users and always requires the network credentials of the current user to access it
                    //3) The geodatabase is permissioned to a mixed set of users ... some with and some without a referer header.
                    ArcGISTokenCredential atc;
                    // A null credential and any exception from the lookup are both turned into one
                    // exception, with the inner message appended. The outer catch then logs it and
                    // returns false.
                    try
                    {
                        atc = await CredentialManager.GetArcGISTokenCredential();
                        if (atc == null)
                        {
                            throw new Exception("Unable to get an ArcGIS Token Credential to create the work management geodatabase.  Please contact your system administrator ...");
                        }

                        possibleToken = atc.Token;
                    }
                    catch (Exception err)
                    {
                        throw new Exception("Unable to get an ArcGIS Token Credential to create the work management geodatabase.  Please contact your system administrator ..." 
                            + Environment.NewLine + Environment.NewLine + err.Message);
                    }

                    // The loop keeps overwriting, so the last ArcGISNetworkCredential in the
                    // stored list is the one used.
                    var creds = await CredentialManager.RetrieveAll();
                    ArcGISNetworkCredential arcGNetCred = null;
                    if (creds != null)
                    {
                        foreach (Esri.ArcGISRuntime.Security.Credential cred in creds)
                        {
                            if (cred is ArcGISNetworkCredential)
                            {
                                arcGNetCred = (ArcGISNetworkCredential)cred;
                            }
                        }
                    }

                    try
                    {
                        // The token credential is sent only when UseSyncEndpointToken is set. Only
                        // an HttpRequestException triggers the retry below; other exceptions go to
                        // the outer catch.
                        geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(ConfigManager.WorkManagementToolSettings.SyncEndpoint), ConfigManager.WorkManagementToolSettings.UseSyncEndpointToken ? atc : null);
                    }
                    catch (HttpRequestException)
                    {
                        //HttpRequestException is mostly because of 401, so the token was probably rejected ... try again with the network credential when there is one
                        if (arcGNetCred != null)
                        {
                            // With no network credential, geodatabaseSyncTask stays null. The
                            // parameter call that follows then throws into the outer catch, and
                            // the method returns false.
                            geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(ConfigManager.WorkManagementToolSettings.SyncEndpoint), arcGNetCred);
                        }
                    }
                }
                else
                {
                    // Outside integrated authentication, the session's own credential is used,
                    // again only when UseSyncEndpointToken is set.
                    geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(ConfigManager.WorkManagementToolSettings.SyncEndpoint), ConfigManager.WorkManagementToolSettings.UseSyncEndpointToken ? ApplicationManager.SessionManager.Credential : null);
                }


                // The extent covers the whole WGS84 range (SpatialReference 4326), so the extent
                // does not narrow which features are requested. The per-layer options below do the
                // filtering.
                Envelope workingExtent = new Envelope(-180, -90, 180, 90, new SpatialReference(4326));

                GenerateGeodatabaseParameters generateGeodatabaseParameters = await geodatabaseSyncTask.CreateDefaultGenerateGeodatabaseParametersAsync(workingExtent);
                // Output coordinates are requested in the main map view's spatial reference.
                generateGeodatabaseParameters.OutSpatialReference = ApplicationManager.MainMapView.SpatialReference;
                // Layer sync model, so each layer is registered for sync on its own.
                generateGeodatabaseParameters.SyncModel = SyncModel.Layer;
                generateGeodatabaseParameters.ReturnAttachments = true;
                
                // The default options list every service layer. Clearing them means only the IDs
                // in the layers argument are included.
                generateGeodatabaseParameters.LayerOptions.Clear();

                // Example: "0,3,7" becomes [0, 3, 7]. Convert.ToInt32 accepts surrounding spaces,
                // so "0, 3" also works. An empty or non-numeric entry throws a FormatException
                // into the outer catch. A repeated ID adds a second option.
                var layerIds = layers.Split(',').Select(n => Convert.ToInt32(n)).ToList();
                foreach (var layerId in layerIds)
                {
                    // The cases are tested top to bottom and the first matching guard wins. So an
                    // ID configured both as WorkOrderLayerID and as another layer ID gets the
                    // work-order filter.
                    switch (layerId)
                    {
                        case var _ when layerId == ConfigManager.WorkManagementToolSettings.WorkOrderLayerID:
                            // Keeps rows whose status is at least the complete coded value and
                            // whose ASSIGNMENT_LIST contains a quoted "AllWorkers", the user name
                            // or the portal group name. Example: user O'Neil becomes like
                            // '%"o''neil"%'. The names are lowercased and single quotes are
                            // doubled so they stay inside the SQL literal.
                            generateGeodatabaseParameters.LayerOptions.Add(
                                new GenerateLayerOption(layerId,
                                  WorkOrderPoint_Status + " >= " + WorkFeatureCompleteCodedValue.ToString()
                                  +
                                  " and (ASSIGNMENT_LIST like '%\"AllWorkers\"%' or LOWER(ASSIGNMENT_LIST) like '%\"" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''")
                                  + "\"%' or LOWER(ASSIGNMENT_LIST) like '%\"" + ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "\"%')")
                            );
                            break;

                        // Work feature point, line, polygon and asset layers use the boolean
                        // overload rather than a where clause, so no attribute filter is set here.
                        case var _ when layerId == ConfigManager.WorkManagementToolSettings.WorkOrderPointLayerID
                        || layerId == ConfigManager.WorkManagementToolSettings.WorkOrderLineLayerID
                        || layerId == ConfigManager.WorkManagementToolSettings.WorkOrderPolygonLayerID
                        || layerId == ConfigManager.WorkManagementToolSettings.WorkOrderAssetID:
                            generateGeodatabaseParameters.LayerOptions.Add(
                                new GenerateLayerOption(layerId, true)
                            );
                            break;

                        // "1=2" is never true, so these layers are created with their schema but
                        // no rows. The queue and breadcrumb tables start empty on the device.
                        case var _ when layerId == ConfigManager.WorkManagementToolSettings.OutboundQueueLayerID
                        || layerId == ConfigManager.WorkManagementToolSettings.GPSBreadcrumbLayerID:
                            generateGeodatabaseParameters.LayerOptions.Add(
                                new GenerateLayerOption(layerId, "1=2")
                            );
                            break;

                        // Any other listed layer is downloaded with no filter.
                        default:
                            generateGeodatabaseParameters.LayerOptions.Add(new GenerateLayerOption(layerId));
                            break;
                    }
                }

                generateGeodatabaseParameters.AttachmentSyncDirection = GetAttachmentSyncDirection(); 

                // The handlers are attached before Start so no early status change is missed. The
                // finally block detaches them even when awaiting the result throws.
                EFGenerateGeodatabaseJob generateGeodatabaseJob = EFGeodatabase.GenerateGeodatabase(geodatabaseSyncTask, generateGeodatabaseParameters, geodatabase);
                generateGeodatabaseJob.SetPossibleToken(possibleToken);
                generateGeodatabaseJob.JobChanged += GenerateGeodatabaseJob_JobChanged;
                generateGeodatabaseJob.ProgressChanged += GenerateGeodatabaseJob_ProgressChanged;                
                try
                {
                    var jobResult = generateGeodatabaseJob.Start();
                    
                    // If Start returns false, the busy state is cleared, a message is shown and success stays false.
                    if (jobResult)
                    {
                        // The finished geodatabase is retrieved into m_WorkAreaBasePath. A null
                        // result is handled by the processing method.
                        var geodb = await EFGeodatabase.GetGenerateGeodatabaseResultAsync(generateGeodatabaseJob, m_WorkAreaBasePath);

                        success = await ProcessRetrievedGeodatabaseOriginalMethodAsync(geodb, generateGeodatabaseJob);

                        if (!success)
                        {
                            // When the processing method already showed the job's own error, this
                            // generic toast follows it.
                            EFMessenger.toastMsg("Unable to create offline database.  Please ensure your internet connection is active.  See log for details.");
                        }
                    }
                    else
                    {
                        // A job that refuses to start clears only IsBusy here; IsAutoSyncRunning
                        // keeps its value.
                        this.IsBusy = false;
                        EFMessenger.toastMsg("Unable to create offline database.  Please ensure your internet connection is active.  See log for details.");
                    }
                }
                finally
                {
                    generateGeodatabaseJob.ProgressChanged -= GenerateGeodatabaseJob_ProgressChanged;
                    generateGeodatabaseJob.JobChanged -= GenerateGeodatabaseJob_JobChanged;
                }
            }
            catch (Exception err)
            {
                // Catches failures from credentials, layer parsing, parameter creation and result
                // retrieval. Both flags are reset, the error is logged twice, and success stays
                // false.
                this.IsBusy = false;
                this.IsAutoSyncRunning = false;
                EFUtils.Log(err);
                nlogLogger.Error(err, err.Message);
                EFMessenger.toastMsg("Unable to create offline database.  Please ensure your internet connection is active.  See log for details.");
            }

            nlogLogger.Trace(string.Format("Exiting GenerateGeodatabase success={0}", success));

            return success;
        }

        /// <summary>
        /// Wraps the sending job in new event args and forwards it with a fixed caption. The sender
        /// must be an EFGenerateGeodatabaseJob, or the cast throws.
        /// </summary>
        private void GenerateGeodatabaseJob_ProgressChanged(object sender, EventArgs e)
        {
            EFGenerateGeodatabaseJobEventArgs args = new EFGenerateGeodatabaseJobEventArgs();
            args.GenerateGeodatabaseJob = (EFGenerateGeodatabaseJob)sender;

            GenerateGeodatabaseJob_ProgressChanged(sender, args, "Generating Work Database");
        }

        /// <summary>
        /// Job status changes go to the same progress overload as progress updates, with the same
        /// caption.
        /// </summary>
        private void GenerateGeodatabaseJob_JobChanged(object sender, EventArgs e)
        {
            EFGenerateGeodatabaseJobEventArgs args = new EFGenerateGeodatabaseJobEventArgs();
            args.GenerateGeodatabaseJob = (EFGenerateGeodatabaseJob)sender;

            GenerateGeodatabaseJob_ProgressChanged(sender, args, "Generating Work Database");
        }

        /// <summary>
        /// A non-null geodatabase is treated as success. The sync date is stamped and the modified
        /// work orders are set to null. Every feature table is then loaded one at a time before
        /// layers and tool controls are built, and new assignments are checked if enabled. A null
        /// geodatabase returns false, with a toast when the job recorded an error.
        /// </summary>
        private async Task<bool> ProcessRetrievedGeodatabaseOriginalMethodAsync(Geodatabase geodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob)
        {
            bool rVal = false;
            
            if (geodatabase != null)
            {
                BusyContent = "Opening geodatabase ...";

                SetLastSyncDate();

                SetModifiedWorkOrders(null);

                foreach (var geodatabaseFeatureTable in geodatabase.GeodatabaseFeatureTables)
                {
                    await geodatabaseFeatureTable.LoadAsync();
                }

                AddToOperationalLayers(geodatabase);

                await UpdateToolControls();

                if (this.CheckForNewAssigments)
                {
                    await this.CheckNewAssignments();
                }

                this.IsBusy = false;

                rVal = true;
            }
            else
            {
                this.IsBusy = false;

                if (generateGeodatabaseJob.Error != null)
                {
                    // This message text gets a friendlier connection-lost toast; any other job
                    // error is shown as-is.
                    if (generateGeodatabaseJob.Error.Message.Contains("Network subsystem is down"))
                    {
                        EFMessenger.toastMsg("Failed to create geodatabase: It appears your internet connection was interrupted while creating the Geodatabase.  Please try again when you reestablish a connection.");
                    }
                    else
                    {
                        EFMessenger.toastMsg("Failed to create geodatabase: " + generateGeodatabaseJob.Error.Message);
                    }
                }
            }
   
            return rVal;
        }

        private void LoadGpsBreadcrumbs()
        {
            // Breadcrumbs are optional. Without a configured prefix, or a matching operational
            // layer entry, nothing is added; nor before the work geodatabase is opened.
            if (m_WorkGeodatabase == null || string.IsNullOrWhiteSpace(ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix))
                return;

            // The first configured operational layer whose prefix equals the breadcrumb prefix
            // supplies the new layer's visibility and opacity.
            var overallMapService = ConfigManager.OperationalLayers.FirstOrDefault(ms => ms.MapLayerPrefix == ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix);
            if (overallMapService == null)
                return;

            // Kept in a field for use by other members of this class, not only for the layer added
            // below.
            m_GPSBreadcrumbFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, GPSBreadcrumbLayer);
            if (m_GPSBreadcrumbFeatureTable == null)
            {
                EFMessenger.infoMsg("Unable to find GPS Breadcrumb table in geodatabase ...");
                return;
            }

            // The layer's Id and Name are both the configured prefix.
            var newLayer = new FeatureLayer(m_GPSBreadcrumbFeatureTable)
            {
                Id = overallMapService.MapLayerPrefix,
                Name = overallMapService.MapLayerPrefix,
                IsVisible = overallMapService.Visible,
                Opacity = overallMapService.Alpha,
                RenderingMode = FeatureRenderingMode.Static
            };

            // Add the feature layer to the operational layers collection
            ApplicationManager.MainMapView.Map.OperationalLayers.Add(newLayer);
        }

        /// <summary>
        /// Adds work feature layers in the order line, point, polygon. A missing table shows a
        /// message and returns, so later layers and the work order layer are not added. Each layer
        /// starts with the never-true expression "1=2", so it draws no features when added.
        /// setVisibility only controls the visibility call queued after the point layer; after the
        /// polygon layer the call is always queued.
        /// </summary>
        private void AddToOperationalLayers(Geodatabase workAreaGeodatabase, bool setVisibility = true)
        {
            //*** Work Lines ***
            GeodatabaseFeatureTable layer = m_LocalGDBStallion.GetGeodatabaseFeatureTable(workAreaGeodatabase, "WorkOrderLine");
            if (layer == null)
            {
                EFMessenger.infoMsg("Unable to find work line table in geodatabase ...");
                return;
            }

            // The geodatabase file name comes from m_WorkOrdersGdbPathAndName, not from the
            // workAreaGeodatabase argument.
            var extFile = Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

            // Example: WorkFeatureMapLayerPrefix "Work Features", file "GDB_North.geodatabase",
            // GdbPrefix "GDB_". The Id is "WorkFeatures" + "North" + "WorkOrderLine", which is
            // "WorkFeaturesNorthWorkOrderLine". All three layers share the Name "Work Features",
            // so the Id is what tells them apart.
            var mapLayerPrefix = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)
                + extFile.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + ("WorkOrderLine").Replace(" ", string.Empty);

            var newLayer = new FeatureLayer(layer)
            {
                Id = mapLayerPrefix,
                Name = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix,
                IsVisible = true,
                Opacity = 0.8,
                DefinitionExpression = "1=2",
                RenderingMode = FeatureRenderingMode.Static
            };


            // The same Id and Name already on the map means the layer is not added again, so
            // repeated calls do not stack duplicates.
            if (!MapContainsLayer(newLayer))
                ApplicationManager.MainMapView.Map.OperationalLayers.Add(newLayer);

            //*** Work Points ***
            GeodatabaseFeatureTable layer2 = m_LocalGDBStallion.GetGeodatabaseFeatureTable(workAreaGeodatabase, "WorkOrderPoint");
            if (layer2 == null)
            {
                EFMessenger.infoMsg("Unable to find work point table in geodatabase ...");
                return;
            }

            var mapLayerPrefix2 = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)
                + extFile.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + ("WorkOrderPoint").Replace(" ", string.Empty);

            var newLayer2 = new FeatureLayer(layer2)
            {
                Id = mapLayerPrefix2,
                Name = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix,
                IsVisible = true,
                Opacity = 0.8,
                DefinitionExpression = "1=2",
                RenderingMode = FeatureRenderingMode.Static
            };

            if (!MapContainsLayer(newLayer2))
                ApplicationManager.MainMapView.Map.OperationalLayers.Add(newLayer2);

            // BeginInvokeOnMainThread only queues the visibility update, so this method carries on
            // without waiting for it.
            if (setVisibility)
                Device.BeginInvokeOnMainThread(async () => await SetWorkFeatureLayerVisibility());

            //*** Work Polygons ***
            GeodatabaseFeatureTable layer3 = m_LocalGDBStallion.GetGeodatabaseFeatureTable(workAreaGeodatabase, "WorkOrderPolygon");
            if (layer3 == null)
            {
                EFMessenger.infoMsg("Unable to find work polygon table in geodatabase ...");
                return;
            }

            var mapLayerPrefix3 = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)
                + extFile.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + ("WorkOrderPolygon").Replace(" ", string.Empty);

            var newLayer3 = new FeatureLayer(layer3)
            {
                Id = mapLayerPrefix3,
                Name = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix,
                IsVisible = true,
                Opacity = 0.8,
                DefinitionExpression = "1=2",
                RenderingMode = FeatureRenderingMode.Static
            };

            if (!MapContainsLayer(newLayer3))
                ApplicationManager.MainMapView.Map.OperationalLayers.Add(newLayer3);

            Device.BeginInvokeOnMainThread(async () => await SetWorkFeatureLayerVisibility());

            // Called without awaiting, because that method is async void.
            AddWorkOrderLayerToMap(workAreaGeodatabase);
        }

        /// <summary>
        /// Linear scan of all map feature layers. It returns true at the first layer whose Id and
        /// Name both match; otherwise it returns false.
        /// </summary>
        private bool MapContainsLayer(FeatureLayer newLayer)
        {
            bool contains = false;
            var allLayers = ApplicationManager.GetAllMapFeatureLayers();
            foreach (var fLayer in allLayers)
            {
                if (fLayer.Id == newLayer.Id && fLayer.Name == newLayer.Name)
                {
                    return true;
                }
            }

            return contains;
        }


        /// <summary>
        /// This is async void, so the caller does not wait for it. The work order layer is added
        /// only when the AddDataTool holds an entry whose Label equals the configured prefix.
        /// Like the work feature layers, it is skipped when the map already holds it.
        /// </summary>
        private async void AddWorkOrderLayerToMap(Esri.ArcGISRuntime.Data.Geodatabase workAreaGeodatabase)
        {
            if (string.IsNullOrWhiteSpace(ConfigManager.WorkManagementToolSettings.WorkOrderMapLayerPrefix))
                return;

            // The match is on Label equal to the configured prefix. MapLayerPrefix only has to be
            // non-null.
            var workOrderMapService = ApplicationManager.AddDataTool.OperationalLayers
                .FirstOrDefault(m => m.MapLayerPrefix != null && m.Label.Equals(ConfigManager.WorkManagementToolSettings.WorkOrderMapLayerPrefix));

            if (workOrderMapService == null)
                return;

            GeodatabaseFeatureTable layer = m_LocalGDBStallion.GetGeodatabaseFeatureTable(workAreaGeodatabase, "WorkOrder");
            if (layer == null)
            {
                EFMessenger.infoMsg("Unable to find work order table in geodatabase ...");
                return;
            }

            var extFile = Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

            // Same scheme as the work feature layers, but only spaces in the configured prefix are
            // removed. Example: prefix "Work Orders" and file "GDB_North" give
            // "WorkOrdersNorthWorkOrder".
            var mapLayerPrefix = ConfigManager.WorkManagementToolSettings.WorkOrderMapLayerPrefix.Replace(" ", string.Empty)
                + extFile.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + ("WorkOrder");

            // No definition expression is set, so all downloaded work order rows can draw.
            // Visibility and opacity come from the matching AddDataTool entry.
            var newLayer = new FeatureLayer(layer)
            {
                Id = mapLayerPrefix,
                Name = ConfigManager.WorkManagementToolSettings.WorkOrderMapLayerPrefix,
                IsVisible = workOrderMapService.Visible,
                Opacity = workOrderMapService.Alpha,
                RenderingMode = FeatureRenderingMode.Static
            };

            // Add the feature layer to the operational layers collection
            if (!MapContainsLayer(newLayer))
                ApplicationManager.MainMapView.Map.OperationalLayers.Add(newLayer);
        }

        /// <summary>
        /// Loads lookups, assignments and work orders in this fixed sequence, then reports the
        /// connection state. The first failure skips the remaining loads, clears IsBusy and shows
        /// the exception.
        /// </summary>
        private async Task LoadWorkGeodatabase()
        {
            try
            {

                await LoadWorkOrderActivityCodes();
                await LoadWorkOrderTypes();
                await LoadWorkOrderTaskTypes();
                await LoadWorkflowCategoryLookups();
                await LoadWorkOrderCommentLookups();
                await LoadWorkflowValueLookups();
                await LoadUserAssignments();
                await LoadWorkOrderFeatureClassRef();
                await LoadWorkOrders();

                await LoadFeatureClassRelationships();
                await LoadIntelligentWorkflowLookups();
                await LoadGenericLookupItems();
                await IsConnectedAsync(ApplicationManager.ConnectedToInternet);
            }
            catch (Exception err)
            {
                IsBusy = false;
                nlogLogger.Error(err, err.StackTrace);
                EFMessenger.ShowAndLogExceptions(err, "", false);
            }
        }

        //waits for the work order form to close before going on
        private async void ViewEditWorkOrder(object parameter)
        {
            try
            {
                // Auto sync stays off for as long as the form is open. The outer finally turns it
                // back on, even after the early returns below.
                _autoSyncDisabled = true;

                // Only a boxed Guid is accepted; any other parameter ends the method quietly.
                Guid? globalIdParameter = parameter as Guid?;
                if (globalIdParameter == null)
                {
                    return;
                }

                WorkOrder workOrder = WorkOrders.FirstOrDefault(a => a.GlobalId == globalIdParameter);

                if (workOrder == null)
                {
                    return;
                }

                SetSelectedWorkOrder(workOrder);

                //load the work order and related tables
                if (!workOrder.WorkFeaturesLoaded)
                {
                    // Work features and related rows are loaded on first view only, guarded by
                    // WorkFeaturesLoaded.
                    await LoadWorkOrder(m_WorkGeodatabase, workOrder, true);
                }

                GeodatabaseFeatureTable workOrderTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
                GeodatabaseFeatureTable workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);

                var workOrderForm = new WorkOrderForm(this.SelectedWorkOrder, GetWorkOrderTypeForWorkOrder(this.SelectedWorkOrder), workOrderTable, workOrderAssetTable,
                    m_WorkOrderTaskTypes, m_GenericLookupItems, OutboundQueueGeodatabaseFeatureTable, m_WorkflowCategoryLookups);

                //but set the page invisible until the work order returns
                Application.Current.MainPage.IsVisible = false;

                // Stays false if pushing the form or waiting on it throws, so no geodatabase
                // change handling runs in that case.
                var hasEdits = false;

                try 
                {
                    //async to make sure the user is live but block the work erea and map tools until the user closes the work order
                    await Application.Current.MainPage.Navigation.PushModalAsync(workOrderForm, true);

                    // PageClosedTask completes when the form closes. Its result tells whether the
                    // user made edits.
                    hasEdits = await workOrderForm.PageClosedTask; //this goes to work order form and waits until it closes

                    workOrderForm = null;
                }
                finally
                {
                    //make the WM map visible again
                    Application.Current.MainPage.IsVisible = true;
                }

                if (hasEdits)
                {
                    // Edit follow-up runs only when the form reported changes.
                    await GeodatabaseChanges();
                }


                if (this.SelectedWorkOrder != null)
                {
                    // The count text is refreshed from the selected work order after the form
                    // closes.
                    SetCountText(this.SelectedWorkOrder);
                }
            }
            catch (Exception err)
            {
                nlogLogger.Error(err, err.StackTrace);
                EFMessenger.ShowAndLogExceptions(err, "", false);
            }
            finally
            {
                _autoSyncDisabled = false;
            }
        }

        /// <summary>
        /// Closes both tool popups, switches editing to move mode, and saves the left panel state.
        /// It then subscribes to map taps and announces the tool change. Errors are logged and
        /// shown rather than thrown.
        /// </summary>
        private void MoveWorkFeature(object parameter)
        {
            try
            {
                this.IsOtherWorkToolsPopupOpen = false;
                this.IsAdditionToolsPopupOpen = false;

                m_EditingType = EditingType.MoveWorkFeature;

                SaveCurrentStateOfLeftPanel();
                SubscribeToMapViewTappedEvent(true);

                EFEventManager.MapToolChanged(this, Components.EFEnums.MapToolType.MoveWorkFeature, "");
            }
            catch (Exception err)
            {
                nlogLogger.Error(err, err.StackTrace);
                EFMessenger.ShowAndLogExceptions(err, "", false);
            }
        }
    }
}
