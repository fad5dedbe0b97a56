/*
 * Synchronizes the offline work management geodatabase with a feature service and refreshes the
 * view model afterwards. PerformSync picks credentials by authentication mode, assigns a sync
 * direction to each layer, backs up the geodatabase file, runs the sync job, and then either
 * deletes the backup or repairs or restores local data. GeodatabasesCurrent and GeodatabaseCurrent
 * compare the last sync date with a configured expiry. CompleteGeodatabaseSyncAsync reloads the
 * work geodatabase and restores the earlier selection by ObjectId. The remaining methods trim
 * local outbound-queue and GPS breadcrumb rows and build the per-layer filters used when
 * generating a geodatabase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Models;
using CyroRex.Utils;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Components;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Tasks.Offline;
using System.Linq.Expressions;
using System.Collections;
using CyroRex.Interfaces;
using Esri.ArcGISRuntime.Security;
using CyroRex.Extensions;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Models.WorkManagement;
using CyroRex.Security.Managers;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region Sync Methods

        /// <summary>
        /// Returns true only when the job produced a result and no edit result carried an error.
        /// layers1 gets syncDirection1, except the outbound queue and GPS breadcrumb layers, which
        /// are always Upload. layers2 is used only when syncDirection2 is given. Credential
        /// failures in the integrated Windows branch are rethrown to the caller, while errors from
        /// the job itself are caught and logged.
        /// </summary>
        private async Task<bool> PerformSync(
            Esri.ArcGISRuntime.Data.Geodatabase geodatabase, 
            SyncDirection syncDirection1, string layers1,
            SyncDirection? syncDirection2 = null, string layers2 = "",
            string endpointUri = null)
        {
            nlogLogger.Trace("Entering PerformSync");
            nlogLogger.Info($"PerformSync parameters, SyncDirection1 = {syncDirection1}, Layers1 = {layers1}, SyncDirection2 = {syncDirection2}, Layers2 = {layers2}, EndpointUri = {endpointUri}");

            bool success = false;

            // Incremented on every call, before the outcome is known, so calls that later fail or
            // throw are counted too.
            SyncCountComplete++;

            // During an auto sync the busy overlay is left alone, so the user is not blocked.
            if (!IsAutoSyncRunning)
            {
                IsBusy = true;
                BusyContent = "Syncing geodatabases ...";
            }

            Uri syncEndpoint;

            // Only a null endpointUri falls back to the configured endpoint. An empty string still
            // reaches new Uri, which throws UriFormatException.
            if (endpointUri == null)
            {
                syncEndpoint = 
                    new Uri(ConfigManager.WorkManagementToolSettings.SyncEndpoint);
            }
            else
            {
                syncEndpoint = new Uri(endpointUri);
            }

            GeodatabaseSyncTask geodatabaseSyncTask = null;

            // With integrated Windows authentication a token credential must be obtained first. A
            // null token and a failed lookup both surface as a new Exception whose message carries
            // the administrator notice.
            if (ApplicationManager.SessionManager._isIntegratedWindowsAuthentication)
            {
                ArcGISTokenCredential tokenCredential;

                try
                {
                    tokenCredential = await CredentialManager.GetArcGISTokenCredential();

                    if (tokenCredential == null)
                    {
                        throw new Exception("Unable to get an ArcGIS Token Credential to create the work management geodatabase.  Please contact your system administrator ...");
                    }
                    else
                    {
                        var x = tokenCredential.Token;    
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to get an ArcGIS Token Credential to create the work management geodatabase.  Please contact your system administrator ..." + Environment.NewLine + Environment.NewLine + e.Message);
                }

                // If several network credentials are stored, the last one in enumeration order
                // wins, because each match overwrites the previous one.
                IEnumerable<Esri.ArcGISRuntime.Security.Credential> creds = await CredentialManager.RetrieveAll();
                ArcGISNetworkCredential arcGNetCred = null;
                if (creds != null)
                {
                    foreach (var cred in creds)
                    {
                        if (cred is ArcGISNetworkCredential)
                        {
                            arcGNetCred = (ArcGISNetworkCredential)cred;
                        }
                    }
                }
                
                try
                {
                    // The token is sent only when UseSyncEndpointToken is set; otherwise the task
                    // is created with no credential.
                    geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(syncEndpoint,
                        ConfigManager.WorkManagementToolSettings.UseSyncEndpointToken
                            ? (Esri.ArcGISRuntime.Security.Credential)tokenCredential
                            : null);
                }
                catch (System.Net.Http.HttpRequestException ex)
                {
                    // Only an HttpRequestException triggers the retry with the stored network
                    // credential. If none was found, geodatabaseSyncTask stays null. Other
                    // exception types propagate to the caller.
                    if (arcGNetCred != null)
                    {
                        geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(syncEndpoint, arcGNetCred);
                    }
                }
            }
            else
            {
                // Without integrated Windows authentication, the session's own credential is used
                // under the same UseSyncEndpointToken switch.
                geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(syncEndpoint,
                    ConfigManager.WorkManagementToolSettings.UseSyncEndpointToken
                        ? ApplicationManager.SessionManager.Credential
                        : null);
            }

            var generateGeodatabaseParameters =
                await geodatabaseSyncTask.CreateDefaultSyncGeodatabaseParametersAsync(geodatabase);

            // The defaults list every layer in the geodatabase; clearing them means only the layer
            // ids passed in are synced.
            generateGeodatabaseParameters.LayerOptions.Clear();

            // layers1 is a comma-separated id list, so "0,3,7" becomes 0, 3 and 7.
            // StringSplitOptions.None keeps empty pieces, so "" or "0,,3" makes Convert.ToInt64
            // throw FormatException.
            var layerOptions = layers1.Split(new char[]{','}, StringSplitOptions.None).Select(n => Convert.ToInt64(n)).ToList();

            foreach (var x in layerOptions)
            {
                // For example, with OutboundQueueLayerID 5 and syncDirection1 Bidirectional, "4,5"
                // syncs layer 4 both ways and layer 5 as upload only.
                if (x == ConfigManager.WorkManagementToolSettings.OutboundQueueLayerID 
                    || x == ConfigManager.WorkManagementToolSettings.GPSBreadcrumbLayerID)
                {
                    generateGeodatabaseParameters.LayerOptions.Add(new SyncLayerOption(x, SyncDirection.Upload));
                }
                else
                {
                    generateGeodatabaseParameters.LayerOptions.Add(new SyncLayerOption(x, syncDirection1));
                }
            }
            
            if (syncDirection2.HasValue)
            {
                // Nothing checks for duplicates, so a layer id listed in both lists gets two layer
                // options.
                foreach (var x in layers2.Split(new char[]{','}, StringSplitOptions.None).Select(n => Convert.ToInt64(n)).ToList())
                {
                    generateGeodatabaseParameters.LayerOptions.Add(
                        new SyncLayerOption(x, syncDirection2.GetValueOrDefault()));
                }
            }

            SyncGeodatabaseJob syncJob =
                geodatabaseSyncTask.SyncGeodatabase(generateGeodatabaseParameters, geodatabase);

            // The handlers are attached before Start so no early status change is missed, and the
            // finally block detaches them.
            syncJob.JobChanged += SyncGeodatabaseJob_JobChanged;
            syncJob.ProgressChanged += SyncGeodatabaseJob_ProgressChanged;
            
            string originalGeodatabasePath = geodatabase.Path;
            // The backup is made before the job starts. Its path is used in the finally block to
            // delete it on success or copy it back on failure.
            string tempGeodatabaseCopy = EFGeodatabase.CreatePreSyncGeodatabaseBackup(geodatabase);
            
            var FailedSyncResults = new List<SyncLayerResult>();
            
            try
            {
                // If Start returns false, success stays false and the failure branch in the
                // finally block runs.
                if (syncJob.Start())
                {
                    // The result holds one SyncLayerResult per table. Each carries per-feature
                    // EditResults with an Error when that edit was rejected.
                    var result = await EFGeodatabase.GetResultAsync(syncJob);

                    success = result != null;

                    if (result != null)
                    {
                        foreach (var l in result)
                        {
                            foreach (var r in l.EditResults)
                            {
                                if (r.Error != null)
                                {
                                    nlogLogger.Warn(
                                        $"Offline geodatabase sync problem with geodatabase {geodatabase.Path}, table {l.TableName}, layerid, {l.LayerId}, objectid {r.ObjectId}, globalid {r.GlobalId}, completedWithErrors {r.CompletedWithErrors}, editOperation {r.EditOperation}");

                                    if (r.Error != null)
                                    {
                                        nlogLogger.Error(r.Error, r.Error.StackTrace);
                                    }

                                    // A layer is queued for local repair only when the erroring
                                    // edit is the last entry of its EditResults. Because that
                                    // entry is met once, the layer is added at most once.
                                    if (r == l.EditResults[l.EditResults.Count - 1])
                                    {
                                        FailedSyncResults.Add(l);
                                    }

                                    // Any single rejected edit marks the whole sync as failed,
                                    // even when the job itself completed.
                                    success = false;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                nlogLogger.Error(e, e.StackTrace);
            }
            finally
            {
                syncJob.ProgressChanged -= SyncGeodatabaseJob_ProgressChanged;
                syncJob.JobChanged -= SyncGeodatabaseJob_JobChanged;
                
                try
                {
                    // On success the backup is discarded, the last sync date is recorded, and the
                    // modified work order tracking is cleared with null.
                    if (success)
                    {
                        nlogLogger.Info($"Successfully synched {originalGeodatabasePath}");

                        nlogLogger.Trace($"Post-sync backup: deleting backup file {tempGeodatabaseCopy} because sync succeeded.");
                        File.Delete(tempGeodatabaseCopy);

                        SetLastSyncDate();
                        SetModifiedWorkOrders(null);
                    }
                    else
                    {
                        // For each failed layer, every GlobalId in its EditResults, not only the
                        // rejected ones, is collected. Those rows are queried from the table of
                        // the same name in m_WorkGeodatabase and written back with UpdateFeatures.
                        foreach (var l in FailedSyncResults)
                        {
                            string whereClause = String.Empty;

                            foreach (var edr in l.EditResults)
                            {
                                // The first id opens the clause and later ids are prefixed with a
                                // comma. Ids a and b give GlobalID in ('a','b') once the closing
                                // parenthesis is added.
                                if (whereClause == String.Empty)
                                {
                                    whereClause = "GlobalID in (";
                                }
                                else
                                {
                                    whereClause = whereClause + ",";
                                }

                                whereClause = whereClause + "'" + edr.GlobalId + "'";
                            }

                            whereClause += ")";
                            
                            var geodatabaseFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(
                                m_WorkGeodatabase,
                                l.TableName);

                            var features = await m_LocalGDBStallion.QueryFeatureTable(geodatabaseFeatureTable, whereClause);

                            await m_LocalGDBStallion.UpdateFeatures(geodatabaseFeatureTable, features);
                        }

                        nlogLogger.Info($"Failed to synch {originalGeodatabasePath}");
                        
                        nlogLogger.Trace($"Post-sync backup: copying backup file {tempGeodatabaseCopy} to original location {originalGeodatabasePath} because sync failed.");

                        // The backup is copied over the original only when no layer was queued for
                        // repair. When rows were repaired in place, the backup file stays on disk
                        // and the geodatabase keeps its post-sync state.
                        if (!FailedSyncResults.Any())
                        {
                            EFGeodatabase.CopyBackupToOriginal(tempGeodatabaseCopy, originalGeodatabasePath);
                        }
                        
                        Components.EFMessenger.toastMsg(
                            "There was an issue with the sync process, please check the logs for more details");
                    }
                }
                catch (Exception ex)
                {
                    // Errors during cleanup are logged and shown as a toast, not rethrown. The
                    // caller still receives the success value computed above.
                    nlogLogger.Error(ex, ex.StackTrace);
                    Components.EFMessenger.toastMsg(
                        "There was an issue with the sync process, please check the logs for more details");
                }
            }

            nlogLogger.Trace("Exiting PerformSync");

            return success;
        }

        /// <summary>
        /// Wraps the job that raised the event and forwards it to EFGeodatabase, with this view
        /// model as sender.
        /// </summary>
        void SyncGeodatabaseJob_ProgressChanged(object sender, EventArgs e)
        {
            EFSyncGeodatabaseJobEventArgs syncJobEventArgs = new EFSyncGeodatabaseJobEventArgs();

            syncJobEventArgs.SyncGeodatabaseJob = (SyncGeodatabaseJob) sender;

            EFGeodatabase.SyncGeodatabaseJob_ProgressChanged(this, syncJobEventArgs);
        }

        /// <summary>
        /// Status changes go to the same EFGeodatabase progress handler, so job state and progress
        /// updates take one path.
        /// </summary>
        void SyncGeodatabaseJob_JobChanged(object sender, EventArgs e)
        {
            EFSyncGeodatabaseJobEventArgs syncJobEventArgs = new EFSyncGeodatabaseJobEventArgs();

            syncJobEventArgs.SyncGeodatabaseJob = (SyncGeodatabaseJob) sender;

            EFGeodatabase.SyncGeodatabaseJob_ProgressChanged(this, syncJobEventArgs);
        }
        #endregion

        #region Sync Feature

        /// <summary>
        /// Returns true when expiry is disabled (zero or negative days). It returns false without
        /// prompting again once the user has agreed to removal, which is detected by BusyContent
        /// holding the pending-removal text. Otherwise it checks the configured geodatabase inside
        /// the portal-group subdirectory.
        /// </summary>
        async private Task<bool> GeodatabasesCurrent()
        {
            if (ConfigManager.WorkManagementToolSettings.WorkOrderDataExpiryDays <= 0)
            {
                return true;
            }

            if (BusyContent == WorkOrderDataPendingRemoval)
            {
                return false;
            }

            string workspaceDirectory =
                EFUtils.CreatePortalGroupSubdirectory(
                    EFUtils.GetAppDirectory(ConfigManager.WorkManagementToolSettings.DataDirectory));

            var workGeodatabasePath = Path.Combine(workspaceDirectory, ConfigManager.WorkManagementToolSettings.GdbName);

            if (!await GeodatabaseCurrent(workGeodatabasePath))
            {
                return false;
            }

            return true;
        }

        async private Task<bool> GeodatabaseCurrent(string geodatabasePath)
        {
            if (ConfigManager.WorkManagementToolSettings.WorkOrderDataExpiryDays <= 0)
            {
                return true;
            }

            // A geodatabase that was never downloaded cannot be stale, so a missing file counts as
            // current.
            if (!File.Exists(geodatabasePath))
            {
                return true;
            }

            // With WorkOrderDataExpiryDays of 7, the cutoff is now minus 7 days. A last sync 8
            // days ago falls before it, and the data is treated as expired.
            DateTime expiryDate = DateTime.Now.AddDays(-ConfigManager.WorkManagementToolSettings.WorkOrderDataExpiryDays);

            // The stored last sync date is cast to DateTimeOffset and converted to local time, so
            // it is compared with the local cutoff on the same clock.
            if (((DateTimeOffset)GetLastSyncDate()).ToLocalDateTime() < expiryDate)
            {
                IsBusy = true;
                BusyContent = WorkOrderDataOutOfDate;

                // The method returns false whichever answer is given. Only a yes switches
                // BusyContent to the pending-removal marker, which GeodatabasesCurrent checks on
                // later calls. IsBusy is left true here.
                if (await Components.EFMessenger.yesNoMsg(
                    $"The downloaded work order data has not been synced within the last {ConfigManager.WorkManagementToolSettings.WorkOrderDataExpiryDays} days." +
                    Environment.NewLine +
                    $"To maintain data integrity the old data must be deleted." +
                    Environment.NewLine +
                    Environment.NewLine +
                    $"Do you want to delete this data from this device now?", "Remove Old Work Order Data"))
                {
                    BusyContent = WorkOrderDataPendingRemoval;
                    await Components.EFMessenger.infoMsg("You can now restart BrameNex to remove this data.");
                }
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false if any step throws. Either way the finally block clears the busy state and
        /// the auto-sync flag.
        /// </summary>
        public async Task<bool> CompleteGeodatabaseSyncAsync()
        {
            bool success = false;

            try
            {
                BusyContent = "Reloading work management data...";

                // DeleteGPSBreadcrumbData is async void, so it runs without being awaited
                // alongside the reload, and its errors are logged inside it.
                DeleteGPSBreadcrumbData();

                // -1 marks that no work order was selected, since ObjectIds compared below are
                // expected to be zero or more.
                long currentWorkOrder = -1;

                var currentWorkFeature = new WorkFeature();

                bool currentWorkOrderStatsLoaded = false;

                string currentSelectedWorkPointFilter = null;

                // The selection is captured before LoadWorkGeodatabase replaces the collections,
                // so it can be matched again by ObjectId afterwards.
                if (SelectedWorkOrder != null)
                {
                    currentWorkOrder = SelectedWorkOrder.ObjectId;
                    currentWorkOrderStatsLoaded = SelectedWorkOrder.WorkFeatureStatsLoaded;
                }

                if (SelectedWorkFeature != null)
                {
                    currentWorkFeature = SelectedWorkFeature;                    
                }

                if (SelectedWorkPointFilter != null)
                {
                    currentSelectedWorkPointFilter = SelectedWorkPointFilter;
                }

                await LoadWorkGeodatabase();

                // The reload may change the busy state, so it is set again here unless an auto
                // sync is running.
                if (!IsAutoSyncRunning)
                {
                    IsBusy = true;
                }

                if (currentWorkOrderStatsLoaded)
                {
                    BusyContent = "Loading Work Feature Stats ...";
                    await LoadWorkFeatureStats();
                }

                BusyContent = "Finishing up the Sync...";

                var currentHelicopterPatrolCircuitId = HelicopterPatrolCircuitId;
                // Held false while patrol availability and selection are restored, and set back to
                // true after the restore block.
                m_ZoomToExtent = false;
                await SetHelicopterPatrolAvailability();

                if (WorkOrders != null)
                {
                    // The reloaded work orders are new objects, so each one gets this view model
                    // as its Parent again.
                    WorkOrders.ToList().ForEach(wo => wo.Parent = this);

                    // Re-selects by ObjectId. When nothing was selected (-1) or the order is no
                    // longer present, null is passed. The false argument is passed through
                    // unchanged.
                    SetSelectedWorkOrder(
                        WorkOrders.FirstOrDefault(a => a.ObjectId == currentWorkOrder),
                        false);

                    if (SelectedWorkOrder == null)
                    {
                        // The previously selected work order vanished in the sync, so the work
                        // order list is shown instead of the work points.
                        if (currentWorkOrder >= 0)
                        {
                            WorkOrdersVisible = true;
                            WorkPointsVisible = false;
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrWhiteSpace(currentHelicopterPatrolCircuitId))
                        {
                            await SetHelicopterPatrol(currentHelicopterPatrolCircuitId);
                        }

                        // A reloaded work order may have no features yet, so they are loaded
                        // before being exposed as WorkFeatures.
                        if (!SelectedWorkOrder.WorkFeatures.Any())
                        {
                            await LoadWorkFeaturesForWorkOrder(SelectedWorkOrder, true);
                        }
                        
                        WorkFeatures = SelectedWorkOrder.WorkFeatures;

                        if (WorkFeatures != null)
                        {
                            // The captured feature object is selected again only if a feature with
                            // its ObjectId still exists after the reload.
                            if (WorkFeatures.FirstOrDefault(a => a.ObjectId == currentWorkFeature.ObjectId) != null)
                            {
                                SetSelectedWorkFeature(currentWorkFeature);
                            }
                        }

                        if (SelectedWorkFeature == null && currentWorkFeature == null)
                        {
                            // Pops every modal page one at a time, counting down from the stack
                            // size read before the loop.
                            int modalCount =
                                Application.Current.MainPage.Navigation.ModalStack.Count;
                            while (modalCount > 0)
                            {
                                await Application.Current.MainPage.Navigation.PopModalAsync();
                                modalCount--;
                            }
                        }
                        
                        if (currentSelectedWorkPointFilter != null)
                        {
                            SelectedWorkPointFilter = currentSelectedWorkPointFilter;
                        }
                    }
                }

                m_ZoomToExtent = true;

                // Layer visibility, change detection and the optional new-assignment check run
                // after the selection is restored.
                await SetWorkFeatureLayerVisibility();
                await GeodatabaseChanges();

                if (CheckForNewAssigments)
                {
                    await CheckNewAssignments();
                }

                success = true;
            } 
            catch (Exception e)
            {
                // Failures here go to System.Diagnostics Trace rather than nlog, and the user only
                // sees a toast.
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.StackTrace);
                EFMessenger.toastMsg("Encountered problem refreshing the view of the work management data.");
            }
            finally
            {
                IsBusy = false;
                IsAutoSyncRunning = false;
            }

            return success;
        }

        #endregion

        #region Generate Methods

        /// <summary>
        /// Removes outbound queue rows created more than one day before the local current time,
        /// using SQLite DATETIME with the 'localtime' modifier. It is async void and swallows
        /// errors into the log, so callers cannot await or observe it.
        /// </summary>
        async private void DeleteOutboundQueueData()
        {
            try
            {
                if (m_WorkGeodatabase == null)
                {
                    return;
                }

                GeodatabaseFeatureTable OutBoundQueueTable =
                    m_LocalGDBStallion.GetGeodatabaseFeatureTable(
                        m_WorkGeodatabase,
                        OutboundQueueLayer);

                string expiredOutboundQueueSQL =
                    "DATETIME(CREATION_DATE) < DATETIME('now', '-1 day', 'localtime')";

                var outboundQueueFeatures =
                    await m_LocalGDBStallion.QueryFeatureTable(OutBoundQueueTable, expiredOutboundQueueSQL);
                    await m_LocalGDBStallion.DeleteFeature(OutBoundQueueTable, outboundQueueFeatures.ToArray());
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes breadcrumb rows whose work order is not assigned, through UserAssignment_evw, to
        /// the all-workers name, the current user id or the selected portal group. The comparison
        /// is lowercase. Single quotes in the user id and group name are doubled to keep the SQL
        /// literal intact.
        /// </summary>
        async private void DeleteGPSBreadcrumbData()
        {
            try
            {
                if (m_WorkGeodatabase == null)
                {
                    return;
                }

                GeodatabaseFeatureTable gpsBreadcrumbTable =
                    m_LocalGDBStallion.GetGeodatabaseFeatureTable(
                        m_WorkGeodatabase,
                        GPSBreadcrumbLayer);

                string expiredGPSBreadcrumbSQL = 
                    "WORKORDER_GLOBALID NOT IN (SELECT DISTINCT WORK_ORDER_GLOBALID FROM UserAssignment_evw WHERE LOWER(PORTAL_USERNAME) IN ('" + 
                    AllWorkersUserName.ToLower() + "', '" +
                    ApplicationManager.GlobalUserId.ToLower().Replace("'", "''") + "','" +
                    ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "'))";

                var gpsBreadcrumbFeatures =
                    await m_LocalGDBStallion.QueryFeatureTable(gpsBreadcrumbTable, expiredGPSBreadcrumbSQL);
                
                await m_LocalGDBStallion.DeleteFeature(gpsBreadcrumbTable, gpsBreadcrumbFeatures.ToArray());

                // Only the first operational layer whose Id starts with the configured prefix is
                // handled. Removing it and inserting it back at the same index keeps its place in
                // the draw order.
                var gpsBreadcrumbLayers = ApplicationManager.MainMapView.Map.OperationalLayers.FirstOrDefault(l =>
                    l.Id.StartsWith(
                        ConfigManager.WorkManagementToolSettings.GPSBreadcrumbMapLayerPrefix));
                if (gpsBreadcrumbLayers == null)
                {
                    return;
                }

                int index = ApplicationManager.MainMapView.Map.OperationalLayers.IndexOf(gpsBreadcrumbLayers);
                ApplicationManager.MainMapView.Map.OperationalLayers.Remove(gpsBreadcrumbLayers);
                ApplicationManager.MainMapView.Map.OperationalLayers.Insert(index, gpsBreadcrumbLayers);
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds one option per id in WorkAreaGeodatabaseLayerIDs. An empty entry in that list
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public List<GenerateLayerOption> GenerateLayerQuery()
        {
            List<GenerateLayerOption> layerOptions = new List<GenerateLayerOption>();
            
            var geodatabaseLayers = 
                ConfigManager.WorkManagementToolSettings.WorkAreaGeodatabaseLayerIDs.Split(',');

            foreach (int i in geodatabaseLayers.Select(n => Convert.ToInt32(n)).ToList())
            {
                long layerid = i;

                if (layerid == ConfigManager.WorkManagementToolSettings.WorkOrderLayerID)
                {
                    // Work orders are filtered to a status at or above the complete coded value
                    // and to assignment lists containing the quoted name "AllWorkers", the
                    // lowercased user name or the lowercased group. Apostrophes in the names are
                    // doubled. The "AllWorkers" match is not lowercased.
                    layerOptions.Add(new GenerateLayerOption(layerid, (WorkOrderPoint_Status + " >= " + 
                        WorkFeatureCompleteCodedValue.ToString() +
                        " and (ASSIGNMENT_LIST like '%\"AllWorkers\"%' or " +
                        "LOWER(ASSIGNMENT_LIST) like '%\"" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") + "\"%'  or " +
                        "LOWER(ASSIGNMENT_LIST) like '%\"" + ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "\"%')")));
                }
                else if (layerid == ConfigManager.WorkManagementToolSettings.WorkOrderPointLayerID ||
                         layerid == ConfigManager.WorkManagementToolSettings.WorkOrderLineLayerID ||
                         layerid == ConfigManager.WorkManagementToolSettings.WorkOrderPolygonLayerID ||
                         layerid == ConfigManager.WorkManagementToolSettings.WorkOrderAssetID)
                {
                    layerOptions.Add(new GenerateLayerOption(layerid, true));
                }
                else if (layerid == ConfigManager.WorkManagementToolSettings.OutboundQueueLayerID ||
                         layerid == ConfigManager.WorkManagementToolSettings.GPSBreadcrumbLayerID)
                {
                    // 1=2 is never true, so these layers are created with no downloaded rows.
                    layerOptions.Add(new GenerateLayerOption(layerid, "1=2"));
                }
                else
                {
                    // Layers not named in the settings get the option with only the layer id.
                    layerOptions.Add(new GenerateLayerOption(layerid));
                }
            }

            return layerOptions;
        }

        /// <summary>
        /// OnlyUploadAttachments forces attachments to upload only; otherwise the base class choice
        /// is kept.
        /// </summary>
        protected override AttachmentSyncDirection GetAttachmentSyncDirection()
        {
            var attachmentSyncDirection = base.GetAttachmentSyncDirection();

            if (ConfigManager.WorkManagementToolSettings.OnlyUploadAttachments)
            {
                attachmentSyncDirection = AttachmentSyncDirection.Upload;
            }

            return attachmentSyncDirection;
        }
        
        #endregion
    }
}
