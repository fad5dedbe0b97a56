/*
 * Base for tools that keep a local, syncable copy of a geodatabase. An entry point stores the
 * settings and rebuilds the on-disk paths first, then either generates a new geodatabase through
 * the EFGeodatabase helper or syncs the existing one, depending on whether the file exists and the
 * device is online. When offline, the helper's status is set to WaitingOnConnectivity, and the
 * connectivity-change handler or InternetTimer_Tick later calls the subclass's SyncOfflineDB.
 * Progress events from the helper rewrite BusyContent, and a retrieved geodatabase is passed to
 * the subclass through ProcessRetrievedGeodatabaseAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using CyroRex.Commanding;
using Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.Offline;
using Plugin.Media.Abstractions;
using Plugin.Media;
using CyroRex.Components;
using Esri.ArcGISRuntime.Tasks;
using CyroRex.Utils;
using CyroRex.Events;
using Esri.ArcGISRuntime.Mapping;
using FFImageLoading.Transformations;
using Xamarin.Essentials;
using Esri.ArcGISRuntime.Xamarin.Forms;
using FFImageLoading.Forms;
using Syncfusion.SfImageEditor.XForms;
using Math = System.Math;
using CyroRex.Models.Base;
using CyroRex.Interfaces;
using static CyroRex.Components.EFEnums;
using System.Timers;
using System.Runtime.CompilerServices;
using CyroRex.Models;

namespace CyroRex.ViewModels
{
    public abstract class OfflineToolViewModel : ViewModelBase
    {
        #region MessageSections
        internal bool IsSyncingAll = false;
        /// <summary>
        /// SyncCountComplete goes up on every sync attempt with a non-null geodatabase, before the
        /// sync runs, so it counts attempts rather than successes.
        /// </summary>
        internal int SyncCountTotal = 0;
        internal int SyncCountComplete = 0;
        #endregion

        /// <summary>
        /// One logger for every subclass, resolved through DependencyService when the type is
        /// initialised.
        /// </summary>
        private static readonly INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        #region attributes
        /// <summary>
        /// Set by each entry point before the paths are built, since path building reads it and
        /// needs it non-null.
        /// </summary>
        protected OfflineGeodatabaseSettings OfflineGeodatabaseSettings { get; private set; }

        protected string GDBPathIncludingPortalSubDirectory { get; private set; }

        /// <summary>
        /// Main file path; the existence checks and the lazy open use this one, while generation
        /// writes to the temp name under a "temp" subfolder.
        /// </summary>
        protected string GDBPathIncludingPortalSubDirectoryAndName { get; private set; }

        protected string GDBTempPathIncludingPortalSubDirectory { get; private set; }

        protected string GDBTempPathIncludingPortalSubDirectoryAndName { get; private set; }

        private Geodatabase _offlineGeodatabase;

        /// <summary>
        /// Lazy getter: opens the file the first time it's read and caches it. A missing file
        /// leaves it null, so each later read checks the disk again.
        /// </summary>
        protected Geodatabase OfflineGeodatabase
        {
            get
            {
                if (_offlineGeodatabase == null)
                {
                    // Builds the paths on first need, which reads OfflineGeodatabaseSettings.
                    if (GDBPathIncludingPortalSubDirectoryAndName == null) {
                        CombinePortalSubDirectoryAndTempFolderVariables();
                    }

                    if (File.Exists(GDBPathIncludingPortalSubDirectoryAndName)) {
                        // A property can't await, so the open runs on a pool thread and the getter
                        // blocks on Wait; an exception from the open arrives wrapped in an
                        // AggregateException.
                        Task.Run(async () => {
                            Geodatabase geodatabase = await EFLocalGDBStallion.OpenGeodatabase(GDBPathIncludingPortalSubDirectoryAndName);
                            // The field is assigned inside the task; the task's return value isn't
                            // used.
                            return _offlineGeodatabase = geodatabase;
                        }).Wait();
                    }
                }

                return _offlineGeodatabase;
            }
            private set
            {
                _offlineGeodatabase = value;
            }
        }

        /// <summary>
        /// Tool label put into busy text, toasts and log lines.
        /// </summary>
        internal string ToolNameForMessages;

        protected Components.EFGeodatabase EFGeodatabase;

        protected EFLocalGDBStallion EFLocalGDBStallion { get; private set; } = new EFLocalGDBStallion();
        #endregion

        #region constructors

        /// <summary>
        /// Subscribes to the helper's events, then runs the connectivity handler once with the
        /// current state, the same path a later connectivity change takes.
        /// </summary>
        public OfflineToolViewModel(string toolNameForMessages) : base("") {
            this.ToolNameForMessages = toolNameForMessages;

            #region create offline geodatabase workspace
            EFGeodatabase = new EFGeodatabase();
            // true makes every sync progress update overwrite BusyContent.
            EFGeodatabase.SyncGeodatabaseJobProgressChanged += (sender, e) => SyncGeodatabaseJob_ProgressChanged(sender, e, true);
            // The message is fixed here from the constructor argument, e.g. "Generating Trees
            // Database" for a tool named Trees.
            EFGeodatabase.GenerateGeodatabaseJobProgressChanged += (sender, e) => GenerateGeodatabaseJob_ProgressChanged(sender, e, $"Generating {toolNameForMessages} Database");
            // Hands the retrieved geodatabase to the subclass; the lambda is async void, so its
            // bool result isn't observed here.
            EFGeodatabase.SetupOfflineGeodatabase += async (sender, e) => await ProcessRetrievedGeodatabaseAsync(e.RetrievedGeodatabase, e.GenerateGeodatabaseJob);             
            #endregion

            EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
            EFEventManager_evIsConnectedChanged(this, new IsConnectedChangedEventArgs() { IsConnected = ApplicationManager.ConnectedToInternet });
        }

        #endregion

        #region methods

        /// <summary>
        /// Only the WaitingOnConnectivity status leads to a sync; e.IsConnected isn't read, so
        /// SyncOfflineDB in the subclass decides what to do if still offline.
        /// </summary>
        protected virtual async void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e) {
            if (EFGeodatabase.EFCreateSyncStatus == EFCreateSyncStatus.WaitingOnConnectivity) {
                await SyncOfflineDB();
            }
        }

        /// <summary>
        /// Returns true only when the helper reports success; an exception is shown and logged and
        /// yields false. The finally block clears IsBusy on every path.
        /// </summary>
        protected async Task<bool> CreateOfflineGeodatabaseAsync(OfflineGeodatabaseSettings offlineGeodatabaseSettings, List<GenerateLayerOption> layerQuery = null)
        {
            bool isSuccess = false;

            OfflineGeodatabaseSettings = offlineGeodatabaseSettings;

            try
            {
                IsBusy = true; BusyContent = "Creating " + ToolNameForMessages + " geodatabase ...";
                // Paths are rebuilt from the settings just stored, so the job uses this settings
                // object's directory and GdbName.
                CombinePortalSubDirectoryAndTempFolderVariables();

                // The new database is written to the temp path; the attachment direction comes
                // from the overridable method below.
                isSuccess = await EFGeodatabase.CreateOfflineAsync(OfflineGeodatabaseSettings.GenerateGeodatabaseLayerOptions, GDBPathIncludingPortalSubDirectory, GDBTempPathIncludingPortalSubDirectoryAndName, OfflineGeodatabaseSettings.SyncEndpoint, OfflineGeodatabaseSettings.UseSyncEndpointToken, layerQuery, GetAttachmentSyncDirection());

                if (isSuccess)
                {
                    nlogLogger.Info("Successfully synched " + ToolNameForMessages + " to " + GDBTempPathIncludingPortalSubDirectoryAndName);
                }
                else
                {
                    nlogLogger.Warn("Failed to synch " + ToolNameForMessages + " to " + GDBTempPathIncludingPortalSubDirectoryAndName);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error creating offline database. Please ensure that your internet connection is active.");
            }
            finally
            {
                IsBusy = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Subclasses override this to change how attachments sync; by default they go both ways.
        /// </summary>
        protected virtual AttachmentSyncDirection GetAttachmentSyncDirection() => AttachmentSyncDirection.Bidirectional;


        private async Task<bool> SyncOfflineGeodatabaseAsync(Geodatabase geodatabaseToSync, OfflineGeodatabaseSettings offlineGeodatabaseSettings)
        {
            nlogLogger.Trace("Entering SyncOfflineGeodatabaseAsync for " + ToolNameForMessages);

            bool isSuccess = false;

            // A null geodatabase returns false before the counter or busy state is touched.
            if (geodatabaseToSync == null)
            {
                return false;
            }

            SyncCountComplete++;

            try {
                IsBusy = true; BusyContent = "Syncing " + ToolNameForMessages + " data ...";
                isSuccess = await EFGeodatabase.SyncOfflineAsync(geodatabaseToSync, offlineGeodatabaseSettings.SyncEndpoint, offlineGeodatabaseSettings.UseSyncEndpointToken);

                if (isSuccess) {
                    nlogLogger.Info("Successfully synched " + ToolNameForMessages + " to " + geodatabaseToSync.Path);
                }
                else {
                    nlogLogger.Warn("Failed to synch " + ToolNameForMessages + " to " + geodatabaseToSync.Path);
                }
            }
            catch (Exception ex)
            {
                // The exception is shown and logged first, then a plain warning is awaited;
                // isSuccess stays false.
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error syncing offline database.  Please ensure your internet connection is active.");
                await EFMessenger.warningMsg("Unable to sync offline database.  Please ensure your internet connection is active.  See log for details.");
            }
            finally
            {
                IsBusy = false;
            }

            nlogLogger.Trace("Exiting SyncOfflineGeodatabaseAsync for " + ToolNameForMessages);
            return isSuccess;
        }

        /// <summary>
        /// Shows the fixed message with the job's progress, e.g. progress 40 gives "Generating
        /// Trees Database" then "Progress: 40%" on the next line.
        /// </summary>
        internal void GenerateGeodatabaseJob_ProgressChanged(object sender, EFGenerateGeodatabaseJobEventArgs eventArgs, string message)
        {
            EFGenerateGeodatabaseJob gdbGenerateJob = eventArgs.GenerateGeodatabaseJob;

            BusyContent = $"{message}\nProgress: {gdbGenerateJob.Progress}%";
        }

        internal void SyncGeodatabaseJob_ProgressChanged(object sender, EFSyncGeodatabaseJobEventArgs eventArgs, bool displayBusyContentMessage)
        {
            SyncGeodatabaseJob syncGeodatabaseJob = eventArgs.SyncGeodatabaseJob;

            // The text always says 1 of 1, whatever the counters hold.
            string message = $"Syncing offline geodatabase (1 of 1)\nProgress: {syncGeodatabaseJob.Progress}%";

            try
            {
                if (syncGeodatabaseJob.Messages.Count > 0)
                {
                    string latestMessageText = syncGeodatabaseJob.Messages[syncGeodatabaseJob.Messages.Count - 1].Message;
                }
            }
            catch(Exception)
            {
                //do nothing.  Sometimes if you check the messages count before the messages are populated, you get a crash
            }
            

            // Job errors are written to Trace only; the busy text is still updated below.
            if (syncGeodatabaseJob.Error != null)
            {
                Trace.WriteLine(syncGeodatabaseJob.Error.Message);
                Trace.WriteLine(syncGeodatabaseJob.Error.StackTrace);
            }

            if (displayBusyContentMessage)
            {
                BusyContent = message;
            }
            
        }

        /// <summary>
        /// Chooses between create and sync by whether OfflineGeodatabase opens, not by File.Exists
        /// alone. When offline it leaves IsBusy true; the finally blocks of a later create or sync
        /// attempt reset it.
        /// </summary>
        public async Task SyncOrCreateDatabaseIfNotExistsAsync(OfflineGeodatabaseSettings offlineGeodatabaseSettings, List<GenerateLayerOption> layerQueries = null)
        {
            OfflineGeodatabaseSettings = offlineGeodatabaseSettings;
            CombinePortalSubDirectoryAndTempFolderVariables();

            // Reading the property opens the file if it exists; null means nothing was found or
            // opened at the path.
            if (OfflineGeodatabase == null)
            {
                if (ApplicationManager.ConnectedToInternet)
                {
                    await CreateOfflineGeodatabaseAsync(offlineGeodatabaseSettings, layerQueries);
                }
                else
                {
                    IsBusy = true;
                    BusyContent = WaitingForInternetConnectionMsg;
                    // This status is what the connectivity handler and InternetTimer_Tick check
                    // before calling SyncOfflineDB.
                    EFGeodatabase.EFCreateSyncStatus = EFCreateSyncStatus.WaitingOnConnectivity;
                }
            }
            else //db already exists, so sync
            {
                if (ApplicationManager.ConnectedToInternet)
                {
                    await SyncOfflineGeodatabaseAsync(OfflineGeodatabase, offlineGeodatabaseSettings);
                }
                else //waiting for internet, which will trigger sync when it fails to verify connectivity
                {
                    IsBusy = true;
                    BusyContent = WaitingForInternetConnectionMsg;
                    EFGeodatabase.EFCreateSyncStatus = EFCreateSyncStatus.WaitingOnConnectivity;
                }
            }
        }
        protected const string WaitingForInternetConnectionMsg = "Waiting for internet connection ...";

        /// <summary>
        /// Creates only: nothing happens when IsCreateAtStartup is false, and an existing file is
        /// left as is without a sync. No connectivity check is made here.
        /// </summary>
        protected virtual async Task ConfigLoadedAsync(OfflineGeodatabaseSettings offlineGeodatabaseSettings, List<GenerateLayerOption> layerQuery = null)
        {
            OfflineGeodatabaseSettings = offlineGeodatabaseSettings;
            CombinePortalSubDirectoryAndTempFolderVariables();

            if (!offlineGeodatabaseSettings.IsCreateAtStartup)
            {
                return;
            }

            if (!File.Exists(GDBPathIncludingPortalSubDirectoryAndName)) //If the database doesn't exist, create it
            {
                EFMessenger.toastMsg("Starting creation of " + ToolNameForMessages + " offline database");
                await CreateOfflineGeodatabaseAsync(offlineGeodatabaseSettings, layerQuery);
            }
        }

        protected abstract Task<bool> ProcessRetrievedGeodatabaseAsync(Geodatabase geodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob);

        /// <summary>
        /// Same check as the connectivity handler, as a repeated retry.
        /// </summary>
        protected virtual async void InternetTimer_Tick(object sender, System.EventArgs e) {
            if (EFGeodatabase.EFCreateSyncStatus == EFCreateSyncStatus.WaitingOnConnectivity) //attempt sync again if waiting
            {
                await SyncOfflineDB();
            }
        }

        //Calling this method from various places during execution appears, from testing, to mimic the Xamarin "resume" and "start" event calls due to code that runs synchronously
        protected abstract Task SyncOfflineDB();

        /// <summary>
        /// Builds all four paths from the current settings, e.g. with group subdirectory D and
        /// GdbName "a.geodatabase", the main path is D/a.geodatabase and the temp one
        /// D/temp/a.geodatabase.
        /// </summary>
        private void CombinePortalSubDirectoryAndTempFolderVariables()
        {
            var appDirectory = EFUtils.GetAppDirectory(OfflineGeodatabaseSettings.DataDirectory);

            GDBPathIncludingPortalSubDirectory = EFUtils.CreatePortalGroupSubdirectory(appDirectory);
            GDBPathIncludingPortalSubDirectoryAndName = Path.Combine(GDBPathIncludingPortalSubDirectory, OfflineGeodatabaseSettings.GdbName);

            GDBTempPathIncludingPortalSubDirectory = Path.Combine(GDBPathIncludingPortalSubDirectory, "temp");
            GDBTempPathIncludingPortalSubDirectoryAndName = Path.Combine(GDBTempPathIncludingPortalSubDirectory, OfflineGeodatabaseSettings.GdbName);
        }
        #endregion
    }
}
