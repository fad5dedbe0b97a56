/*
 * Creates and synchronizes offline ArcGIS geodatabases against a feature service sync endpoint.
 * CreateOfflineAsync makes sure the session is signed in and builds a GeodatabaseSyncTask with a
 * credential chosen by the authentication mode. It then fills in the generate parameters from the
 * layer options, starts an EFGenerateGeodatabaseJob, and waits on it through
 * GetGenerateGeodatabaseResultAsync, which checks the downloaded file against the server's size
 * before moving and opening it. SyncOfflineAsync backs up the geodatabase file, runs a
 * SyncGeodatabaseJob waited on by GetResultAsync, and then either deletes the backup or copies it
 * back over the original. Job progress reaches subscribers through the two progress events, and
 * EFCreateSyncStatus holds the latest stage.
 */
using CyroRex;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Security.Managers;
using System;
using System.Threading.Tasks;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Tasks.Offline;
using Esri.ArcGISRuntime.Tasks;
using Newtonsoft.Json.Linq;
using System.IO;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using EFSyncStatus = CyroRex.Components.EFEnums.EFCreateSyncStatus;

namespace CyroRex.Components
{
    public class EFGeodatabase
    {
        /// <summary>
        /// Resolved once, when the type is initialized, through the Xamarin.Forms
        /// DependencyService, so an INLogManager must be registered before this class is first
        /// touched.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        /// <summary>
        /// Replaced by every CreateOfflineAsync call; the progress and setup events hand out
        /// whatever job this holds at the moment they fire.
        /// </summary>
        public EFGenerateGeodatabaseJob GeodatabaseJob { get; set; }

        /// <summary>
        /// Set to Started when a generate job starts, and to Syncing, Succeeded, Failed or
        /// WaitingOnConnectivity by SyncOfflineAsync; nothing here resets it between calls.
        /// </summary>
        public EFSyncStatus EFCreateSyncStatus { get; set; }

        public event EventHandler<EFSyncGeodatabaseJobEventArgs> SyncGeodatabaseJobProgressChanged;

        public event EventHandler<EFGenerateGeodatabaseJobEventArgs> GenerateGeodatabaseJobProgressChanged;

        /// <summary>
        /// Raised after a generate job has been waited on, even when no geodatabase was retrieved,
        /// in which case RetrievedGeodatabase is null.
        /// </summary>
        public event EventHandler<EFProcessRetrievedGeodatabaseEventArgs> SetupOfflineGeodatabase;

        /// <summary>
        /// Returns true only when the job started and a geodatabase was opened from the download;
        /// connectivity problems before the job give a toast and false, while a missing ArcGIS
        /// token credential under integrated Windows authentication surfaces as a thrown Exception
        /// instead.
        /// </summary>
        public async Task<bool> CreateOfflineAsync(List<GenerateGeodatabaseLayerOption> generateGeodatabaseLayerOptions, string gdbPath, string tempGdbPathAndName, string syncEndPoint, bool isUseSyncEndPointToken, List<GenerateLayerOption> layerQuery = null, AttachmentSyncDirection direction = AttachmentSyncDirection.Bidirectional)
        {
            nlogLogger.Trace("Entering CreateOfflineAsync");
            bool isSuccess = false;

            // A signed-in session is required before any sync task is built; when offline, or when
            // the online sign-in throws, the method stops here with false and never touches the
            // endpoint.
            if (ApplicationManager.LoginAuthenticated == false)
            {
                // recheck for internet connectivity in case it was reestablished
                if (ApplicationManager.ConnectedToInternet)
                {
                    try
                    {
                        await ApplicationManager.SessionManager.AttemptSignInOnline();
                    }
                    catch (Exception ex)
                    {
                        EFMessenger.toastMsg("Internet connection has been lost ...");
                        return false;
                    }
                }
                else
                {
                    EFMessenger.toastMsg("Internet connection has been lost ...");
                    return false;
                }
            }

            GeodatabaseSyncTask geodatabaseSyncTask = null;

            string possibleToken = null;
            // Under integrated Windows authentication the token credential comes from
            // CredentialManager, and its token is kept so it can be handed to the job below;
            // otherwise the session's stored credential is used.
            if (ApplicationManager.SessionManager._isIntegratedWindowsAuthentication)
            {
                // Esri requires (on asynchronous work items) that the generate geodatabase task is created with the tokencredential.
                // Use the ArcGISTokenCredential that is generated when authenticating against the sync endpoint.
                // If the attempt to create the geodatabase sync task fails, then a network credential has to be used to build the geodatabase sync task (Esri peculiarity)
                ArcGISTokenCredential atc;
                try
                {
                    // get ArcGISTokenCredential off of CredentialManger
                    atc = await CredentialManager.GetArcGISTokenCredential();

                    // we want to know BEFORE attempting to use it
                    if (atc == null)
                    {
                        throw new Exception("Unable to get an ArcGIS Token Credential to create the sketch geodatabase.  Please contact your system administrator ...");
                    }
                    else
                    {
                        possibleToken = atc.Token;
                    }

                }
                catch (Exception exception)
                {
                    // Any failure while fetching the token, including the null case just above, is
                    // rethrown with the inner message appended after two line breaks, so callers
                    // get an exception rather than a false result.
                    throw new Exception("Unable to get an ArcGIS Token Credential to create the sketch geodatabase.  Please contact your system administrator ..." + Environment.NewLine + Environment.NewLine + exception.Message);
                }

                // also get the network credential avail to try, applies only to secure map services
                var credentials = await CredentialManager.RetrieveAll();
                ArcGISNetworkCredential arcGNetCred = null;
                if (credentials != null)
                {
                    // When several network credentials are stored, the loop keeps overwriting, so
                    // the last one in the list is the one used as a fallback.
                    foreach (var c in credentials)
                    {
                        if (c is ArcGISNetworkCredential)
                        {
                            arcGNetCred = (ArcGISNetworkCredential)c;
                        }
                    }
                }

                // create the task with the token
                try
                {
                    // With isUseSyncEndPointToken false the task is created with a null
                    // credential, and the token is then used only through SetPossibleToken below.
                    geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), isUseSyncEndPointToken ? atc : null);
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    if(arcGNetCred != null)
                    {
                        geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), arcGNetCred);
                    }
                }

            }
            else
            {
                // create the task with the credentials stored in SessionManager as set when authenticating
                geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), isUseSyncEndPointToken ? ApplicationManager.SessionManager.Credential : null);
            }

            // Default parameters cover the service's full extent, so every feature of the chosen
            // layers is requested rather than just those in the current map view.
            var parameters = await geodatabaseSyncTask.CreateDefaultGenerateGeodatabaseParametersAsync(geodatabaseSyncTask.ServiceInfo.FullExtent);

            parameters.AttachmentSyncDirection = direction;

            // The output is projected into the main map view's spatial reference so offline
            // features draw in place on that map.
            parameters.OutSpatialReference = ApplicationManager.MainMapView.SpatialReference;

            // Layer sync model lets each layer be synchronized on its own; attachments are
            // requested in the direction the caller chose, bidirectional by default.
            parameters.SyncModel = SyncModel.Layer;
            parameters.ReturnAttachments = true;

            // tailor your parameters to exclude the shared tables and only include the layers defined in the web map for this workspace
            parameters.LayerOptions.Clear();

            // A non-empty layerQuery takes precedence and generateGeodatabaseLayerOptions is then
            // ignored entirely; an empty or null layerQuery falls back to converting each generate
            // option with related records excluded.
            if(layerQuery != null && layerQuery.Count > 0)
            {
                foreach (GenerateLayerOption glo in layerQuery)
                {
                    parameters.LayerOptions.Add(glo);
                }
            }
            else
            {
                foreach (GenerateGeodatabaseLayerOption ggdloptn in generateGeodatabaseLayerOptions)
                {
                    GenerateLayerOption glo = new GenerateLayerOption()
                    {
                        IncludeRelated = false,
                        LayerId = ggdloptn.LayerId,
                        UseGeometry = ggdloptn.UseGeometry
                    };
                    parameters.LayerOptions.Add(glo);
                }
            }

            // The job writes to tempGdbPathAndName; gdbPath is passed on later as the directory
            // that the finished file is moved into.
            GeodatabaseJob = GenerateGeodatabase(geodatabaseSyncTask, parameters, tempGdbPathAndName);

            // possibleToken is null unless integrated Windows authentication supplied a token
            // above.
            GeodatabaseJob.SetPossibleToken(possibleToken);

            // One handler serves both job events and wraps the job in the event args, reading the
            // GeodatabaseJob property each time it fires, so subscribers always see the job
            // currently held by this instance.
            EventHandler<EventArgs> generateJobChanged = (sender, e) => { GenerateGeodatabaseJob_ProgressChanged(sender, new EFGenerateGeodatabaseJobEventArgs { GenerateGeodatabaseJob = GeodatabaseJob }); };
            GeodatabaseJob.JobChanged += generateJobChanged;
            GeodatabaseJob.ProgressChanged += generateJobChanged;
            try
            {
                // If Start returns false, no status is set, no setup event is raised, and the
                // method returns false.
                if (GeodatabaseJob.Start())
                {
                    EFCreateSyncStatus = EFSyncStatus.Started;

                    //send the results to the calling function
                    Geodatabase geodatabase = await this.GetGenerateGeodatabaseResultAsync(GeodatabaseJob, gdbPath);

                    // Handlers run synchronously here, before the result flag is computed, and
                    // receive a null geodatabase when retrieval failed.
                    SetupOfflineGeodatabaseAsync(geodatabase, this.GeodatabaseJob);

                    isSuccess = geodatabase != null;
                }
            }
            finally
            {

                // Both handlers are detached in the finally block so the job's later events, or an
                // exception while waiting, cannot keep forwarding to this instance's subscribers.
                GeodatabaseJob.ProgressChanged -= generateJobChanged;
                GeodatabaseJob.JobChanged -= generateJobChanged;
            }

            return isSuccess;
        }

        /// <summary>
        /// Raises SetupOfflineGeodatabase synchronously on the calling thread and does not await
        /// anything despite its name.
        /// </summary>
        private void SetupOfflineGeodatabaseAsync(Geodatabase retrievedGeodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob)
        {
            SetupOfflineGeodatabase?.Invoke(this, new EFProcessRetrievedGeodatabaseEventArgs() { RetrievedGeodatabase = retrievedGeodatabase, GenerateGeodatabaseJob = generateGeodatabaseJob });
        }

        /// <summary>
        /// Copies the geodatabase file into a presyncbackup folder beside it and returns the copy's
        /// path; for example a file at data/field.geodatabase is copied to
        /// data/presyncbackup/field.geodatabase, overwriting any earlier backup of the same name.
        /// </summary>
        internal string CreatePreSyncGeodatabaseBackup(Geodatabase geodatabase)
        {
            string geodatabasePath = geodatabase.Path;
            string geodatabaseFileName = Path.GetFileName(geodatabasePath);
            string preSyncDirectoryPath = Path.Combine(Path.GetDirectoryName(geodatabasePath), "presyncbackup");
            string preSyncGeodatabaseBackup = Path.Combine(preSyncDirectoryPath, geodatabaseFileName);
            System.Diagnostics.Trace.WriteLine("Pre-sync backup: copying " + geodatabaseFileName + " to " + preSyncGeodatabaseBackup + ".");
            if (!Directory.Exists(preSyncDirectoryPath))
            {
                Directory.CreateDirectory(preSyncDirectoryPath);
            }
            File.Copy(geodatabasePath, preSyncGeodatabaseBackup, true);
            return preSyncGeodatabaseBackup;
        }

        /// <summary>
        /// Only constructs the job; the caller must attach handlers and call Start.
        /// </summary>
        public EFGenerateGeodatabaseJob GenerateGeodatabase(GeodatabaseSyncTask syncTask, GenerateGeodatabaseParameters genParams, string geodatabase)
        {
            return new EFGenerateGeodatabaseJob(syncTask, genParams, geodatabase);
        }

        /// <summary>
        /// Polls the job until it succeeds or fails, then confirms the downloaded file is complete
        /// before moving it into destinationDirectory and opening it; it returns null when
        /// cancelled, offline, when the file is missing, or when the sizes disagree.
        /// </summary>
        internal async Task<Geodatabase> GetGenerateGeodatabaseResultAsync(EFGenerateGeodatabaseJob job, string destinationDirectory)
        {
            Geodatabase createdGeodatabase = null;

            long sourceLength = 0;
            long downloadLength = 0;
            string localPathSpec = null;
            string remoteUrlSpec = null;
            int disconnectedCount = 0;
            bool wasCancelled = false;
            while (job.Status != JobStatus.Succeeded && job.Status != JobStatus.Failed)
            {
                // Check for status only every 5 seconds
                if (!ApplicationManager.ConnectedToInternet)
                {
                    disconnectedCount++;
                }

                // The counter is never reset, so two disconnected checks in total, say one at 0 s
                // and another at 15 s, cancel the job even if the connection came back in between;
                // the break then skips all download handling below.
                if (disconnectedCount == 2)
                {
                    job.Cancel();
                    wasCancelled = true;
                    break;
                }
                await Task.Delay(5000);
            }

            if (ApplicationManager.ConnectedToInternet && !wasCancelled)
            {
                // Get the resulting geodatabase server download URL
                dynamic genGDBJobJSONObj = JObject.Parse(job.ToJson());
                localPathSpec = genGDBJobJSONObj.generateGeodatabaseJob.geodatabasePath;
                remoteUrlSpec = genGDBJobJSONObj.generateGeodatabaseJob.serverDownloadUrl;
                bool usedNetworkCredential = job.UsedNetworkCredential;

                // Set up precise verification that the file we think we are getting is in fact fully downloaded if it exists on our local machine
                if (File.Exists(localPathSpec))
                {
                    try
                    {
                        // make comparisons to know if we successfully downloaded the entire file
                        downloadLength = new FileInfo(localPathSpec).Length;

                        // The size request has to authenticate the same way the job did, so a job
                        // that used a network credential gets the portal validator's network
                        // credential here as well.
                        if (usedNetworkCredential)
                        {
                            sourceLength = EFUtils.GetFileSize(remoteUrlSpec, PortalEndpointValidator.Instance.GetNetworkCredential());
                        }
                        else
                        {
                            sourceLength = EFUtils.GetFileSize(remoteUrlSpec);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.IgnoreException(ex);
                    }

                    // A failed size lookup leaves sourceLength at 0 and counts as an interrupted
                    // download; for example, 1,500,000 bytes on disk against 2,048,000 on the
                    // server is rejected, while equal non-zero sizes are accepted.
                    if (downloadLength != sourceLength || sourceLength == 0)
                    {
                        EFMessenger.toastMsg("Failed to create geodatabase: It appears your internet connection was interrupted while creating the geodatabase.  Please try again when you reestablish a connection.");
                        createdGeodatabase = null;
                    }
                    else
                    {
                        // The file keeps its temporary name but is placed in destinationDirectory,
                        // so a temp file named field.geodatabase ends up as
                        // destinationDirectory/field.geodatabase.
                        string copiedLocalPathSpec = Path.Combine(destinationDirectory, Path.GetFileName(localPathSpec));

                        // Move the output geodatabase to on device storage and open it
                        try
                        {
                            // A geodatabase left at copiedLocalPathSpec by an earlier download is
                            // replaced, by the move or by the copy fallback below.
                            File.Move(localPathSpec, copiedLocalPathSpec, true);
                        }
                        // Sometimes ArcGIS runtime still has the file open for a brief amount of time that makes the move operation blow up - so try copy instead and live with the temp folder
                        catch (IOException e)
                        {
                            File.Copy(localPathSpec, copiedLocalPathSpec, true);
                        }
                        finally
                        {
                            // The geodatabase is opened from the destination path whether it
                            // arrived there by the move or by the copy.
                            createdGeodatabase = await Geodatabase.OpenAsync(copiedLocalPathSpec);
                        }
                    }
                }
            }

            return createdGeodatabase;
        }

        /// <summary>
        /// Restores the pre-sync backup by overwriting the original and then deleting the backup;
        /// any exception gives false, including a failed delete after a successful copy, which
        /// leaves the original already restored.
        /// </summary>
        internal bool CopyBackupToOriginal(string tempGeodatabasePath, string originalGeodatabasePath)
        {
            bool copySuccessful = false;
            try
            {
                File.Copy(tempGeodatabasePath, originalGeodatabasePath, true);
                File.Delete(tempGeodatabasePath);
                copySuccessful = true;
            }
            catch (Exception ex)
            {
                this.IgnoreException(ex);
                copySuccessful = false;
            }
            return copySuccessful;
        }

        /// <summary>
        /// Single point through which deliberately swallowed exceptions pass; it has no effect.
        /// </summary>
        internal void IgnoreException(Exception ex)
        {
            //do Nothing
        }

        /// <summary>
        /// Returns true only when the sync job started, results came back, and no edit result
        /// carried an error; in every other case the pre-sync backup is copied back over the
        /// geodatabase file.
        /// </summary>
        public async Task<bool> SyncOfflineAsync(Geodatabase geodatabaseToSync, string syncEndPoint, bool isUseSyncEndpointToken)
        {
            bool success = false;

            GeodatabaseSyncTask geodatabaseSyncTask = null;

            if (ApplicationManager.SessionManager._isIntegratedWindowsAuthentication)
            {
                // Esri requires (on asynchronous work items) that the generate geodatabase task is created with the tokencredential.
                // Use the ArcGISTokenCredential that is generated when authenticating against the sync endpoint.
                // If the attempt to create the geodatabase sync task fails, then a network credential has to be used to build the geodatabase sync task (Esri peculiarity)
                ArcGISTokenCredential atc;
                try
                {
                    // get ArcGISTokenCredential off of CredentialManger
                    atc = await CredentialManager.GetArcGISTokenCredential();

                    // we want to know BEFORE attempting to use it
                    if (atc == null)
                    {
                        throw new Exception("Unable to get an ArcGIS Token Credential to create the sketch geodatabase.  Please contact your system administrator ...");
                    }
                    else
                    {
                        string possibleToken = atc.Token;
                    }

                }
                catch (Exception exception)
                {
                    throw new Exception("Unable to get an ArcGIS Token Credential to create the sketch geodatabase.  Please contact your system administrator ..." + Environment.NewLine + Environment.NewLine + exception.Message);
                }

                // also get the network credential avail to try, applies only to secure map services
                var credentials = await CredentialManager.RetrieveAll();
                ArcGISNetworkCredential arcGNetCred = null;
                if (credentials != null)
                {
                    foreach (var c in credentials)
                    {
                        if (c is ArcGISNetworkCredential)
                        {
                            arcGNetCred = (ArcGISNetworkCredential)c;
                        }
                    }
                }

                // create the task with the token
                try
                {
                    geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), isUseSyncEndpointToken ? atc : null);
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    if (arcGNetCred != null)
                    {
                        geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), arcGNetCred);
                    }
                }
            }
            else
            {
                // create the task with the credentials stored in SessionManager as set when authenticating
                geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(new Uri(syncEndPoint), isUseSyncEndpointToken ? ApplicationManager.SessionManager.Credential : null);
            }

            // Default sync parameters are derived from the geodatabase being synced, so no layer
            // selection is repeated here.
            SyncGeodatabaseParameters parameters = await geodatabaseSyncTask.CreateDefaultSyncGeodatabaseParametersAsync(geodatabaseToSync);

            SyncGeodatabaseJob job = geodatabaseSyncTask.SyncGeodatabase(parameters, geodatabaseToSync);
            EventHandler<EventArgs> syncJobChanged = (sender, e) => { SyncGeodatabaseJob_ProgressChanged(sender, new EFSyncGeodatabaseJobEventArgs { SyncGeodatabaseJob = job }); };
            job.JobChanged += syncJobChanged;
            job.ProgressChanged += syncJobChanged;
            // backup now so data can be restored should things go wrong

            string originalGeodatabasePath = geodatabaseToSync.Path;
            // The backup is taken after the job is created but before it starts, so it holds the
            // file as it was before the sync could write to it.
            string tempGeodatabaseCopy = this.CreatePreSyncGeodatabaseBackup(geodatabaseToSync);
            try
            {
                // If Start returns false, success stays false and the finally block restores the
                // backup.
                if (job.Start())
                {
                    this.EFCreateSyncStatus = EFSyncStatus.Syncing;
                    var results = await GetResultAsync(job);

                    success = results != null;

                    // Check for errors from the first geodatabase sync job
                    if (results != null)
                    {
                        // Every edit with an error is logged, and each one also awaits its own
                        // user message, so three failed edits show three messages in turn.
                        foreach (SyncLayerResult layerResult in results)
                        {
                            foreach (FeatureEditResult editResult in layerResult.EditResults)
                            {
                                if (editResult.Error != null)
                                {
                                    nlogLogger.Warn($"Offline geodatabase sync problem with geodatabase {geodatabaseToSync.Path}, table {layerResult.TableName}, layerid, {layerResult.LayerId}, objectid {editResult.ObjectId}, globalid {editResult.GlobalId}, completedWithErrors {editResult.CompletedWithErrors}, editOperation {editResult.EditOperation}");
                                    if (editResult.Error != null)
                                    {
                                        nlogLogger.Error(editResult.Error, editResult.Error.StackTrace);
                                    }
                                    await EFMessenger.infoMsg("There was an issue with the sync process, please check the logs for more details");
                                    EFCreateSyncStatus = EFSyncStatus.Failed;
                                    // A single failed edit is enough to mark the whole sync as
                                    // failed and trigger the restore below.
                                    success = false;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {

                job.ProgressChanged -= syncJobChanged;
                job.JobChanged -= syncJobChanged;
                // Any exception while deleting or restoring the backup is swallowed, so the method
                // still returns the computed success value.
                try
                {
                    if (success)
                    {
                        nlogLogger.Info("Post-sync backup: deleting backup file " + tempGeodatabaseCopy + " because sync succeeded.");
                        File.Delete(tempGeodatabaseCopy);
                        EFCreateSyncStatus = EFSyncStatus.Succeeded;
                    }
                    else
                    {
                        nlogLogger.Info("Post-sync backup: copying backup file " + tempGeodatabaseCopy + " to original location " + originalGeodatabasePath + " because sync failed.");
                        CopyBackupToOriginal(tempGeodatabaseCopy, originalGeodatabasePath);
                        // Failure while offline is reported as WaitingOnConnectivity; failure
                        // while connected is reported as Failed.
                        if (!ApplicationManager.ConnectedToInternet)
                        {
                            EFCreateSyncStatus = EFSyncStatus.WaitingOnConnectivity;
                        }
                        else
                        {
                            EFCreateSyncStatus = EFSyncStatus.Failed;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.IgnoreException(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Re-raises the job event with this instance as the sender, so subscribers attach once
        /// here rather than to each new job.
        /// </summary>
        public void GenerateGeodatabaseJob_ProgressChanged(object sender, EFGenerateGeodatabaseJobEventArgs e)
        {
            GenerateGeodatabaseJobProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Re-raises the sync job event with this instance as the sender.
        /// </summary>
        public void SyncGeodatabaseJob_ProgressChanged(object sender, EFSyncGeodatabaseJobEventArgs e)
        {
            SyncGeodatabaseJobProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Polls the sync job like the generate path, but without breaking after a cancel; the wait
        /// ends only when the job reports Succeeded or Failed, and results are fetched only if the
        /// device is online at that point.
        /// </summary>
        internal async Task<IReadOnlyList<SyncLayerResult>> GetResultAsync(SyncGeodatabaseJob job)
        {
            IReadOnlyList<SyncLayerResult> syncLayerResults = null;

            int disconnectedCount = 0;
            while (job.Status != JobStatus.Succeeded && job.Status != JobStatus.Failed)
            {
                // Check for status only every 5 seconds
                if (!ApplicationManager.ConnectedToInternet)
                {
                    disconnectedCount++;
                }

                // The disconnected count is cumulative, and Cancel is called again on every later
                // pass once the count has reached two.
                if (disconnectedCount == 2)
                {
                    job.Cancel();
                }
                await Task.Delay(5000);
            }

            if (ApplicationManager.ConnectedToInternet)
            {
                syncLayerResults = await job.GetResultAsync();
            }

            // Null here means no results were fetched, which SyncOfflineAsync treats as a failed
            // sync.
            return syncLayerResults;

        }
    }

    /// <summary>
    /// Carries the generate job to GenerateGeodatabaseJobProgressChanged subscribers.
    /// </summary>
    public class EFGenerateGeodatabaseJobEventArgs : EventArgs
    {
        public EFGenerateGeodatabaseJob GenerateGeodatabaseJob { get; set; }
    }

    /// <summary>
    /// Carries the sync job to SyncGeodatabaseJobProgressChanged subscribers.
    /// </summary>
    public class EFSyncGeodatabaseJobEventArgs : EventArgs
    {
        public SyncGeodatabaseJob SyncGeodatabaseJob { get; set; }
    }

    /// <summary>
    /// Carries the opened geodatabase, or null after a failed retrieval, together with the job that
    /// produced it.
    /// </summary>
    public class EFProcessRetrievedGeodatabaseEventArgs : EventArgs
    {
        public Geodatabase RetrievedGeodatabase { get; set; }

        public EFGenerateGeodatabaseJob GenerateGeodatabaseJob { get; set; }
    }

}
