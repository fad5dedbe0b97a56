/*
 * Lists configured data packages, compares server last-modified dates with local timestamps to
 * find newer files, downloads them one at a time with REQUIRED files first, installs them into app
 * directories and stitches geodatabases that share a master file. A download passes through
 * DownloadPackage, ProcessFile, DownloadFile and the queue to DownloadHttpFile and
 * DownloadCompleted, which installs, stitches and starts the next queued file. Progress is shared
 * through m_FilesDownloading, the two queues, several flags and marker files in the download
 * directory that outlive a restart. Initialize must run first, because it sets the directory paths
 * that every step builds on.
 */
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Components.IncrementalData;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class DownloadToolViewModel : ViewModelBase
    {
        #region Variables
        // Lock for marker file deletions
        private readonly object LockDownloadPackageMarkerFile = new object();

        /// <summary>
        /// These paths stay empty until Initialize fills them from EFUtils.GetAppDirectory.
        /// Path.Combine with an empty first part returns the second part unchanged, so anything run
        /// earlier would resolve marker and download paths relative to the process working
        /// directory.
        /// </summary>
        string m_DownloadDirectory = string.Empty;
        string m_ProcessedDirectory = string.Empty;
        string m_TempDirectory = string.Empty;
        /// <summary>
        /// URIs that are queued or being downloaded. EnqueueFileForDownload adds them, and
        /// DownloadHttpFile and DownloadCompleted remove them. ProcessFile and DownloadFile compare
        /// against AbsoluteUri to skip a file already in flight. Count == 0 is read as "nothing
        /// downloading" before stitching or restart prompts, and each change recomputes CanReload
        /// through M_FilesDownloading_CollectionChanged.
        /// </summary>
        public ObservableCollection<Uri> m_FilesDownloading = new ObservableCollection<Uri>();
        /// <summary>
        /// Used for CheckOperatingCompanySwitch during Initialize and to empty zip archives in
        /// CreateProcessedFile.
        /// </summary>
        EFDownloadManager m_DownloadManager = new EFDownloadManager();
        /// <summary>
        /// The old settings file name and the per-portal-group name it is migrated to by
        /// RenameDownloadSettingsFile. Only the second is read and written afterwards.
        /// </summary>
        private string _dataDownloadSettingsFileName = string.Empty;
        private string _newDataDownloadSettingsFileName = string.Empty;

        /// <summary>
        /// True while a package has a new stitch-bound file being queued. DownloadCompleted does
        /// not stitch while it is set, so stitching waits until the new file is in the queue.
        /// DownloadFile's finally block and the incremental branch of DownloadPackage clear it.
        /// </summary>
        private bool QueueingNewStitchFile = false;
        /// <summary>
        /// Set when StitchGeodatabases starts and cleared only when no .FileStitching marker is
        /// left. While it is set, DownloadPackage returns early for a package with a new stitch
        /// file, and CanReload stays false.
        /// </summary>
        private bool StitchingInProgress = false;
        /// <summary>
        /// True while ConfigureDownloadTool resumes packages that still had .PackageDownloading
        /// markers at start-up. It switches DownloadPackage to looking for stitch files already on
        /// disk instead of asking the server. It also adds a five-second pause before a
        /// stitch-bound file is installed in DownloadCompleted. Cleared once the last in-flight
        /// download ends with files to install.
        /// </summary>
        bool RestartDownload = false;
        /// <summary>
        /// Set by StitchGeodatabases when a candidate geodatabase is zero bytes. It suppresses the
        /// "no file" warning there and the restart prompt in DownloadCompleted. Reset at the start
        /// of every stitch.
        /// </summary>
        private bool IsCorruptedDownload = false;

        /// <summary>
        /// Set when a downloaded required .mmpk cannot be installed. From then on, DownloadPackage
        /// only shows a warning and CheckForUpdates returns false for the rest of the session.
        /// </summary>
        private bool RestartRequired = false;

        bool _canReload = true;
        ObservableCollection<DownloadPackageSettings> _downloadPackages = new ObservableCollection<DownloadPackageSettings>();
        ObservableCollection<DownloadFile> _downloadedFiles = new ObservableCollection<DownloadFile>();
        bool _packageGridVisible = true;
        bool _m_StopCheckForUpdatesTimer = false;
        /// <summary>
        /// Used by ConfigureDownloadTool when the configured check interval is zero or negative.
        /// </summary>
        public const int DefaultCheckForUpdatesIntervalSeconds = 60;
        /// <summary>
        /// Toggled by SetTool and UnsetTool. The two-second status timer keeps running but skips
        /// SetPackageStatus while this is true.
        /// </summary>
        bool _m_StopStatusUpdateTimer = false;
        DownloadPackageSettings _selectedDownloadPackage;
        bool _closeAfterDownload = false;
        bool _downloadGridVisible = false;
        /// <summary>
        /// True while DownloadHttpFile runs. EnqueueFileForDownload starts a download only when
        /// this is false, and each finishing download clears it and starts the next one, so the
        /// queues drain one file at a time.
        /// </summary>
        bool _fileDownloading = false;
        /// <summary>
        /// Table data of geodatabases about to be replaced, keyed by their local path. InstallFile
        /// fills it when stitching is enabled, and StitchGeodatabases passes it to the stitcher.
        /// </summary>
        Dictionary<string, GDBData> _gdbData = new Dictionary<string, GDBData>();

        //We make sure required files are treated first
        private Queue<QueuedDownloadFile> _requiredDataDownloadQueue = new Queue<QueuedDownloadFile>();
        /// <summary>
        /// DequeueFileForDownload empties the required queue before taking anything from this one.
        /// EnqueueFileForDownload picks the queue by a PackageType of REQUIRED, in any letter case.
        /// </summary>
        private Queue<QueuedDownloadFile> _nonRequiredFileDownloadQueue = new Queue<QueuedDownloadFile>();
        #endregion
        #region Bindable Properties
        /// <summary>
        /// True when no URI is in flight and no stitch is running. A change raises both the binding
        /// notification and the app-wide CanReloadChanged event; assigning the same value raises
        /// neither.
        /// </summary>
        public bool CanReload
        {
            get { return _canReload; }
            private set
            {
                if (_canReload != value)
                {
                    _canReload = value;
                    OnPropertyChanged("CanReload");
                    EFEventManager.CanReloadChanged(this, CanReload);
                }
            }
        }

        /// <summary>
        /// Packages shown in the grid. LoadDataDownloadPackages, the only method that fills it,
        /// leaves REQUIRED packages out. Much of the code that reads or changes it locks on this
        /// collection instance.
        /// </summary>
        public ObservableCollection<DownloadPackageSettings> DownloadPackages
        {
            get { return _downloadPackages; }
            set
            {
                if (_downloadPackages != value)
                {
                    _downloadPackages = value;
                    OnPropertyChanged("DownloadPackages");
                }
            }
        }

        /// <summary>
        /// Setting a different package flashes its extent on the map through FlashPackage.
        /// DownloadPackage, DeletePackageData and the settings change handler all set this
        /// property, so they flash the map as a side effect.
        /// </summary>
        public DownloadPackageSettings SelectedDownloadPackage
        {
            get { return _selectedDownloadPackage; }
            set
            {
                if (_selectedDownloadPackage != value)
                {
                    _selectedDownloadPackage = value;
                    OnPropertyChanged("SelectedDownloadPackage");
                    FlashPackage();
                }
            }
        }

        /// <summary>
        /// Rows for the download status grid. ProcessFile keeps one row per mirror directory and
        /// one per non-mirror file, FileDownloadPercentageCallback updates their Percentage, and
        /// most access locks on this instance.
        /// </summary>
        public ObservableCollection<DownloadFile> DownloadedFiles
        {
            get { return _downloadedFiles; }
            set
            {
                if (_downloadedFiles != value)
                {
                    _downloadedFiles = value;
                    OnPropertyChanged("DownloadedFiles");
                }
            }
        }

        /// <summary>
        /// When true, DownloadCompleted closes the app once the last in-flight file finishes.
        /// </summary>
        public bool CloseAfterDownload
        {
            get { return _closeAfterDownload; }
            set
            {
                if (_closeAfterDownload != value)
                {
                    _closeAfterDownload = value;
                    OnPropertyChanged("CloseAfterDownload");
                }
            }
        }

        /// <summary>
        /// ShowDownloadStatus and ShowPackageList set this and DownloadGridVisible to opposite
        /// values, so only one grid is visible at a time.
        /// </summary>
        public bool PackageGridVisible
        {
            get { return _packageGridVisible; }
            set
            {
                if (_packageGridVisible != value)
                {
                    _packageGridVisible = value;
                    OnPropertyChanged("PackageGridVisible");
                }
            }
        }

        public bool DownloadGridVisible
        {
            get { return _downloadGridVisible; }
            set
            {
                if (_downloadGridVisible != value)
                {
                    _downloadGridVisible = value;
                    OnPropertyChanged("DownloadGridVisible");
                }
            }
        }

        public bool ShowCancel => false;

        #endregion
        #region Private Properties
        /// <summary>
        /// True whenever a cellular profile is among the active ones, even if Wi-Fi is also up.
        /// Elsewhere it is combined as connected &amp;&amp; (AvailableOnCellular || !cellular).
        /// Online over cellular with AvailableOnCellular false, DownloadEnabled is false; the same
        /// package on Wi-Fi alone gets true.
        /// </summary>
        private bool IsCurrentConnectionCellular
        {
            get
            {
                bool rv = false;
                if (Connectivity.ConnectionProfiles.Contains(ConnectionProfile.Cellular))
                {
                    rv = true;
                }
                return rv;
            }
        }

        /// <summary>
        /// Maps each package name to a PackageTrackingData whose ClientTrackingData maps a file
        /// Label to its incremental tracker. Filled by SetUpIncrementalData and read by the
        /// incremental download, update-check and delete paths.
        /// </summary>
        private Dictionary<string, PackageTrackingData> IncrementalTrackingData { get; set; }
        #endregion
        #region Commands
        public RelayCommand DownloadPackageCommand { get; private set; }
        public RelayCommand DeletePackageDataCommand { get; private set; }
        public RelayCommand ShowDownloadStatusCommand { get; private set; }
        public RelayCommand ShowPackageListCommand { get; private set; }
        public RelayCommand ToggleCheckForUpdatesCommand { get; private set; }
        public RelayCommand DeleteAllPackageDataCommand { get; private set; }

        /// <summary>
        /// Every command starts enabled. Per-package availability is carried by each row's
        /// DownloadEnabled and DeleteEnabled flags.
        /// </summary>
        private void WireCommands()
        {
            DownloadPackageCommand = new RelayCommand(DownloadPackage)
            {
                IsEnabled = true
            };

            DeletePackageDataCommand = new RelayCommand(DeletePackageData)
            {
                IsEnabled = true
            };

            ShowDownloadStatusCommand = new RelayCommand(ShowDownloadStatus)
            {
                IsEnabled = true
            };

            ShowPackageListCommand = new RelayCommand(ShowPackageList)
            {
                IsEnabled = true
            };

            ToggleCheckForUpdatesCommand = new RelayCommand(ToggleCheckForUpdates)
            {
                IsEnabled = true
            };

            DeleteAllPackageDataCommand = new RelayCommand(DeleteAllPackageData)
            {
                IsEnabled = true
            };
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Registers this instance globally and hooks the in-flight list and the stitcher's
        /// progress messages. Directories, packages and timers are set up later by Initialize,
        /// which runs when the configuration-loaded event fires.
        /// </summary>
        public DownloadToolViewModel() : base("")
        {
            ApplicationManager.DownloadTool = this;
            m_FilesDownloading.CollectionChanged += M_FilesDownloading_CollectionChanged;
            GeodatabaseStitcher.Instance.PropertyChanged += GeodatabaseStitcher_PropertyChanged;
            IncrementalTrackingData = new Dictionary<string, PackageTrackingData>();
            WireCommands();
        }

        /// <summary>
        /// Copies the stitcher's CurrentStitchingMessage into the busy overlay. Empty messages are
        /// ignored, so the previous text stays.
        /// </summary>
        private void GeodatabaseStitcher_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName))
            {
                // update busy content to show progress messages
                if (e.PropertyName.Equals("CurrentStitchingMessage"))
                {
                    string content = GeodatabaseStitcher.Instance.CurrentStitchingMessage;
                    if (!string.IsNullOrEmpty(content))
                    {
                        BusyContent = content;
                    }
                }
            }
        }

        #endregion
        #region Initialize
        /// <summary>
        /// Steps run in dependency order. The settings names are computed and migrated before
        /// firstTimeUse is read, because LoadDataDownloadPackages creates the settings file when it
        /// is missing. Directories are set before any marker file is touched, and packages are
        /// loaded before orphan cleanup and status display read them. Any exception is reported and
        /// stops the remaining steps.
        /// </summary>
        public async Task Initialize()
        {
            try
            {
                _dataDownloadSettingsFileName = Path.Combine(ApplicationManager.DocumentsDirectory, ConfigManager.DownloadToolSettings.DataDownloadSettingsFile);
                _newDataDownloadSettingsFileName = Path.Combine(ApplicationManager.DocumentsDirectory, Path.GetFileNameWithoutExtension(ConfigManager.DownloadToolSettings.DataDownloadSettingsFile) + EFUtils.GetPortalGroupId() + ".xml");
                RenameDownloadSettingsFile();
                // First use means no per-portal-group settings file exists yet; this is checked
                // after the old file has had its chance to be renamed into place. The process-wide
                // connection limit raised just below allows several HTTP requests to the same host
                // to run at the same time.
                bool firstTimeUse = !File.Exists(_newDataDownloadSettingsFileName);

                //Set max connections for this application
                ServicePointManager.DefaultConnectionLimit = 100;

                // When the tool is hidden, nothing else is prepared: the directories stay empty
                // and no packages, required files or timers are set up.
                if (!ConfigManager.DownloadToolSettings.Visible)
                {
                    return;
                }

                m_DownloadDirectory = EFUtils.GetAppDirectory("Download");
                m_ProcessedDirectory = EFUtils.GetAppDirectory("Processed");
                m_TempDirectory = EFUtils.GetAppDirectory("Temp");

                // Awaited before packages are loaded, so it completes before any package state is
                // read.
                await m_DownloadManager.CheckOperatingCompanySwitch();

                LoadDataDownloadPackages();
                // RemoveOrphanedProcessedFiles is async void. It is not awaited and continues
                // alongside the next steps after its first await.
                RemoveOrphanedProcessedFiles();
                await LoadRequiredDataFiles();
                DisplayDownloadedFiles();
                await ConfigureDownloadTool(firstTimeUse);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error initializing the download tool.");
            }
        }
        #endregion
        #region Commands
        /// <summary>
        /// Command handler; it is async void, so errors must be caught here. It marks the package
        /// as downloading, waits for internet, then walks the package's configured files.
        /// Incremental files go to their tracker, and mirror directories are listed so each newer
        /// remote file is processed. Other files are either restitched from a leftover
        /// .FileStitching marker or handed to ProcessFile. The number of files queued decides the
        /// closing message and the marker handling.
        /// </summary>
        public async void DownloadPackage(Object parameter)
        {
            try
            {
                //We don't want the user to kick-off a download if the application is in restart mode
                if (RestartRequired)
                {
                    // After a failed required .mmpk install, no new download may start in this
                    // session.
                    await EFMessenger.warningMsg("Please restart the application then download the data");
                    return;
                }
                
                // A null parameter throws here and is reported by the catch.
                string packageName = parameter.ToString();
                
                // only set QueuingNewStitchFile == true if the package has new stitch file to download
                if (RestartDownload)
                {
                    //Restart the package only if it has stitch file to download, if it has stitched files only, no need to restart
                    if (IsPackageDownloadingStitchFile(packageName))
                    {
                        // On a resumed download the server is not asked. A stitch-bound file
                        // already lying in the download directory is enough to hold off stitching
                        // until this package's files are queued.
                        QueueingNewStitchFile = true;
                    }
                }
                else
                {
                    // Asks the server, or the incremental tracker, whether a stitch-bound file is
                    // newer. If a stitch is already running, the method returns before touching
                    // the package row, and the finally block still clears IsBusy.
                    if (await PackageHasNewFileToDownloadAndStitch(packageName))
                    {
                        QueueingNewStitchFile = true;
                        if (StitchingInProgress)
                        {
                            // can't stitch, but new file to download
                            return;
                        }
                    }
                }

                bool packageStartedToDownload = false;
                bool packageFileBeingStitched = false;
                bool packageIsMirrorDirectory = false;

                DownloadPackageSettings downloadPackageSettings;

                // Looks the package up in the grid list. A name not found there, such as a
                // REQUIRED package, leaves SelectedDownloadPackage null, and the next line throws
                // into the catch.
                lock (DownloadPackages)
                {
                    downloadPackageSettings = DownloadPackages.FirstOrDefault(d => d.PackageName == parameter.ToString());

                    SelectedDownloadPackage = DownloadPackages.FirstOrDefault(d => d.PackageName == parameter.ToString());
                    SelectedDownloadPackage.DownloadEnabled = false;
                    SelectedDownloadPackage.Downloading = true;
                }

                IsBusy = true;
                BusyContent = "Checking for new files to download ...";

                int newFilesToDownloadCount = 0;

                // Walks the configuration rather than the grid copy. Only the first package with
                // this name is handled, because the loop breaks after it.
                foreach (DataDownloadPackage packageSettings in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                {
                    if (packageSettings.PackageName == packageName)
                    {
                        // Polls once a second, with the busy overlay up and no time limit, until
                        // the connection returns.
                        while (!ApplicationManager.ConnectedToInternet)
                        {
                            await Task.Delay(1000);
                        }
                        Uri dataDownloadUri = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl);

                        foreach (DataDownloadFile dataDownloadFile in packageSettings.DataDownloadFiles)
                        {
                            // Check for incremental master geodatabase
                            if (dataDownloadFile.Incremental)
                            {
                                //This will be set to true once all files are ready for stitching
                                QueueingNewStitchFile = false;

                                // Adds the count returned by the tracker. The tracker received
                                // DownloadCompleted as its completion callback in
                                // SetUpIncrementalData.
                                newFilesToDownloadCount += await DownloadIncrementalData(packageSettings, dataDownloadFile);
                            }
                            else
                            {
                                dataDownloadFile.PackageType = packageSettings.PackageType;
                                // Holds the flag of the last non-incremental file. The final
                                // "files to install" branch is skipped when that file came from a
                                // mirror directory.
                                packageIsMirrorDirectory = dataDownloadFile.IsFromMirrorDirectory;

                                if (packageIsMirrorDirectory)
                                {
                                    // Each pair is a path relative to the download URL and the
                                    // server's modified time. The local copy under Data is
                                    // compared with it by timestamp.
                                    List<KeyValuePair<string, DateTime>> remoteFiles = await EFHttp.DirHttp(ConfigManager.DownloadToolSettings.DataDownloadUrl, dataDownloadFile.MirrorDirectory);

                                    foreach (KeyValuePair<string, DateTime> remoteFile in remoteFiles)
                                    {
                                        string locallyDownloadedFile = Path.Combine(EFUtils.GetAppDirectory("Data"), remoteFile.Key);

                                        if (NewMirrorFileExists(locallyDownloadedFile, remoteFile.Key, remoteFile.Value))
                                        {
                                            // Builds a one-off file description for each remote
                                            // file, with FileToDownload set to the relative path.
                                            // It passes the server time, so ProcessFile does not
                                            // ask the server again.
                                            if (await ProcessFile(new DataDownloadFile { FileName = Path.GetFileName(remoteFile.Key), MirrorDirectory = dataDownloadFile.MirrorDirectory, FileToDownload = remoteFile.Key, Label = dataDownloadFile.Label, AppDirectory = dataDownloadFile.AppDirectory, PackageType = packageSettings.PackageType }, packageName, remoteFile.Value, packageSettings.AvailableOnCellular))
                                            {
                                                newFilesToDownloadCount += 1;
                                            }
                                        }
                                    }

                                    // Runs after the listing is processed and is not awaited
                                    // (async void). Local files missing from the listing are
                                    // therefore removed while downloads start.
                                    RemoveDeletedFiles(dataDownloadFile, remoteFiles);
                                }
                                else
                                {
                                    // The marker name must match the one StitchGeodatabases
                                    // creates, which uses the file name of the master. For a
                                    // master "maps/area.mmpk" the marker is
                                    // "area.mmpk.FileStitching". A non-.mmpk master is used as
                                    // configured, so "master.geodatabase" gives
                                    // "master.geodatabase.FileStitching".
                                    bool isMMPK = IsMMPK(dataDownloadFile.StitchMasterFile);
                                    string fileSearchPattern = string.Empty;
                                    if (isMMPK)
                                    {
                                        fileSearchPattern = Path.GetFileName(dataDownloadFile.StitchMasterFile) + ".FileStitching";
                                    }
                                    else
                                    {
                                        fileSearchPattern = dataDownloadFile.StitchMasterFile + ".FileStitching";
                                    }

                                    // A leftover stitch marker for this file's master means a
                                    // stitch did not finish. The method then restitches from the
                                    // files already installed and does not download this file in
                                    // this pass.
                                    if (!string.IsNullOrWhiteSpace(dataDownloadFile.StitchMasterFile) && File.Exists(Path.Combine(m_DownloadDirectory, fileSearchPattern)))
                                    {
                                        packageFileBeingStitched = true;

                                        List<string> possibleStitchGeodatabases = new List<string>();
                                        if (isMMPK)
                                        {
                                            // Each geodatabase inside the .mmpk is stitched in
                                            // turn. The extraction folder is then recorded in a
                                            // .MMPKTOINSTALL file for a later install.
                                            possibleStitchGeodatabases.AddRange(await GetStitchGeodatabasesFromMMPKAsync(dataDownloadFile.StitchMasterFile));

                                            foreach (string possibleSG in possibleStitchGeodatabases)
                                            {
                                                await StitchGeodatabases(dataDownloadFile.StitchMasterFile, isMMPK, possibleSG, possibleStitchGeodatabases);
                                            }

                                            DelayInstallStitchedMMPK(possibleStitchGeodatabases, dataDownloadFile.StitchMasterFile);
                                        }
                                        else
                                        {
                                            await StitchGeodatabases(dataDownloadFile.StitchMasterFile, isMMPK);
                                        }
                                    }
                                    else
                                    {
                                        // A null date lets ProcessFile ask the server itself. True
                                        // means the file was newer and its download was started.
                                        if (await ProcessFile(dataDownloadFile, packageName, default(Nullable<DateTime>), packageSettings.AvailableOnCellular))
                                        {
                                            if (!string.IsNullOrWhiteSpace(dataDownloadFile.StitchMasterFile))
                                            {
                                                // Clears the flag set above now that the
                                                // stitch-bound file itself is queued, so its
                                                // completion may stitch.
                                                QueueingNewStitchFile = false;
                                            }

                                            newFilesToDownloadCount += 1;

                                            if (!packageStartedToDownload)
                                            {
                                                packageStartedToDownload = true;
                                                EFMessenger.toastMsg("Download started for " + packageName);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }
                }

                // No file was queued, which leads to one of three outcomes. If a restitch ran,
                // either an install marker is written or the download directory is cleared. If
                // nothing is in flight but installable files remain, InstallRequired.txt is
                // written once stitching is done. Otherwise the package is re-enabled and the user
                // is told there is nothing new.
                if (newFilesToDownloadCount == 0)
                {
                    if (packageFileBeingStitched)
                    {
                        CheckPackagesDownloaded();

                        // FilesToInstall ignores .OperatingCompany files, so false means the top
                        // of the download directory holds nothing else. The cleanup below removes
                        // even those files.
                        if (FilesToInstall())
                        {
                            File.Create(Path.Combine(m_DownloadDirectory, "InstallRequired.txt"));
                            await EFMessenger.infoMsg("Please close BrameNex and restart to install downloaded data files.");
                        }
                        else
                        {
                            // Clean up the download directory
                            List<string> allfiles = FileSearch(m_DownloadDirectory);
                            foreach (string tmp in allfiles)
                            {
                                try
                                {
                                    File.Delete(tmp);
                                }
                                catch { }
                            }

                            // Directories are listed parent first. Deleting a parent recursively
                            // removes children already in the list, hence the Exists check before
                            // each delete.
                            List<string> alldirs = DirectorySearch(m_DownloadDirectory);
                            foreach (string tmp in alldirs)
                            {
                                if (Directory.Exists(tmp))
                                {
                                    try
                                    {
                                        Directory.Delete(tmp, true);
                                    }
                                    catch { }
                                }
                            }

                            EFMessenger.toastMsg("Download completed...");
                        }
                    }
                    else if (m_FilesDownloading.Count == 0 && FilesToInstall() == true && IsFilesMarkedForDownload() == false && packageIsMirrorDirectory == false)
                    {
                        if (AllStitchingCompleted())
                        {
                            File.Create(Path.Combine(m_DownloadDirectory, "InstallRequired.txt")).Close();
                            CheckPackagesDownloaded();

                            await EFMessenger.infoMsg("Please reload BrameNex to install downloaded data files.");
                        }
                    }
                    else
                    {
                        // Nothing to fetch. The row goes back to idle, and its .PackageDownloading
                        // marker is removed so the status timer stops showing it as downloading.
                        downloadPackageSettings.DownloadEnabled = true;
                        downloadPackageSettings.Downloading = false;

                        string markerFile = Path.Combine(m_DownloadDirectory, packageName + ".PackageDownloading");
                        if (File.Exists(markerFile))
                        {
                            File.Delete(markerFile);
                        }

                        SetPackageStatus();

                        EFMessenger.toastMsg("No new files to download for " + packageName + " ...");
                    }
                }
                else
                {
                    EFMessenger.toastMsg("Download started for " + packageName + " ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error downloading the package.");
            }
            finally
            {
                // Runs on every exit, including the early returns above.
                IsBusy = false;
            }
        }

        /// <summary>
        /// async void with all errors silenced, so callers get no result. Local files whose path
        /// relative to Data is absent from the server listing are deleted. Then each local
        /// subdirectory is checked against the server and removed when the server reports it
        /// missing.
        /// </summary>
        private async void RemoveDeletedFiles(DataDownloadFile dataDownloadFile, List<KeyValuePair<string, DateTime>> remoteFiles)
        {
            try
            {
                string locallyDownloadedDataFiles = EFUtils.GetAppDirectory("Data");
                string localDirectory = Path.Combine(locallyDownloadedDataFiles, dataDownloadFile.MirrorDirectory);

                if (!Directory.Exists(localDirectory))
                {
                    return;
                }

                // Delete local files that have been deleted from the server
                List<string> localFiles = FileSearch(localDirectory);
                foreach (string localFile in localFiles)
                {
                    bool fileDeleted = false;

                    foreach (KeyValuePair<string, DateTime> remoteFile in remoteFiles)
                    {
                        // Strips the Data path plus a forward slash: with Data at "/app/Data", the
                        // local "/app/Data/maps/a.pdf" becomes "maps/a.pdf" and must equal a
                        // listing key. The flag records a match, and only unmatched files are
                        // deleted.
                        if (localFile.Replace(locallyDownloadedDataFiles + "/", string.Empty) == remoteFile.Key) { fileDeleted = true; break; }
                    }

                    if (!fileDeleted) { File.Delete(localFile); }
                }

                // Delete local sub-directories that have been deleted from the server
                List<string> localDirectories = DirectorySearch(localDirectory);
                foreach (string directory in localDirectories)
                {
                    // The remote address is the download URL plus the directory path, with
                    // AppDirectory removed and backslashes turned into forward slashes.
                    Uri remoteUri = new Uri(Path.Combine(ConfigManager.DownloadToolSettings.DataDownloadUrl,
                                                        directory.Replace(dataDownloadFile.AppDirectory, string.Empty).Replace("\\", "/")));
                    if (!await EFHttp.FileExists(remoteUri))
                    {
                        if (Directory.Exists(directory))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                }
            }
            catch { } //Silenced
        }

        // http://msdn.microsoft.com/en-us/library/bb513869.aspx
        private List<string> FileSearch(string directory)
        {
            // Depth first: a directory's own files come before those of its subdirectories. On an
            // error, the message is shown and the files gathered so far are returned.
            List<string> files = new List<string>();

            try
            {
                foreach (string file in Directory.GetFiles(directory))
                {
                    files.Add(file);
                }

                foreach (string subdir in Directory.GetDirectories(directory))
                {
                    files.AddRange(FileSearch(subdir));
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error searching for the file.");
            }

            return files;
        }

        private List<string> DirectorySearch(string directory)
        {
            // Each subdirectory is listed before its own descendants, so callers deleting in list
            // order meet parents first.
            List<string> directories = new List<string>();

            try
            {
                foreach (string subdir in Directory.GetDirectories(directory))
                {
                    directories.Add(subdir);
                    directories.AddRange(DirectorySearch(subdir));
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error searching directories.");
            }

            return directories;
        }

        /// <summary>
        /// Decides whether one file needs downloading. If it does, it prepares the file's status
        /// row and marker files and starts DownloadFile without awaiting it. Returns true when a
        /// download was started. Returns false when the server has nothing newer, the URI is
        /// already in flight, or an error occurred.
        /// </summary>
        private async Task<bool> ProcessFile(DataDownloadFile dataDownloadFile, string packageName, Nullable<DateTime> uriLastModifiedDate, bool downloadOnCellular = true)
        {
            try
            {
                string dataFilename = string.Empty;
                string dataFilenameMarker = string.Empty;

                // Mirror files keep their relative path under the download directory; other files
                // are flattened to their file name. For "regions/east/a.zip" that gives
                // Download/regions/east/a.zip versus Download/a.zip.
                if (dataDownloadFile.IsFromMirrorDirectory)
                {
                    dataFilename = Path.Combine(m_DownloadDirectory, dataDownloadFile.FileToDownload);
                    dataFilenameMarker = dataFilename + ".FileDownloading";
                }
                else
                {
                    dataFilename = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));
                    dataFilenameMarker = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload) + ".FileDownloading");
                }
                // A file with no .FileDownloading marker beside it is a finished download waiting
                // for install, and it presets the row to 100%.
                bool downloadedFileExists = File.Exists(dataFilename) && !File.Exists(dataFilenameMarker);

                if (uriLastModifiedDate == null)
                {
                    uriLastModifiedDate = await NewFileExists(dataDownloadFile);
                }

                if (uriLastModifiedDate != null)
                {
                    // Puts exactly one slash between base and file: a base ending in "data" plus
                    // "a.zip" gives "data/a.zip", and a base already ending in "/" gets no extra
                    // slash.
                    string uri = ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + dataDownloadFile.FileToDownload;

                    // Returning false leaves the caller's new-file count unchanged when this URI
                    // is already queued or downloading.
                    if (m_FilesDownloading != null && m_FilesDownloading.Any())
                    {
                        lock (m_FilesDownloading)
                        {
                            foreach (Uri downloading in m_FilesDownloading)
                            {
                                if (downloading != null && downloading.AbsoluteUri == uri.ToString())
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    DownloadFile downloadedDataElement = null;

                    // All files of one mirror directory share one row, found first by
                    // MirrorDirectory and then by Label. A row found only by Label is reused and
                    // given the mirror fields, and per-file progress lives in its
                    // DownloadingMirrorFiles.
                    if (dataDownloadFile.IsFromMirrorDirectory)
                    {
                        // Is there an existing downloaded file record for this data file? 
                        lock (DownloadedFiles)
                        {
                            foreach (DownloadFile existingDownloadedDataElement in DownloadedFiles)
                            {
                                if (existingDownloadedDataElement.MirrorDirectory == dataDownloadFile.MirrorDirectory)
                                {
                                    downloadedDataElement = existingDownloadedDataElement;
                                    break;
                                }
                            }
                        }

                        if (downloadedDataElement == null)
                        {
                            DownloadFile tempDownloadedDataElement = DownloadedFiles.FirstOrDefault(x => x.Label == dataDownloadFile.Label);

                            if (tempDownloadedDataElement == null)
                            {
                                downloadedDataElement = new DownloadFile
                                {
                                    Label = dataDownloadFile.Label,
                                    MirrorDirectory = dataDownloadFile.MirrorDirectory,
                                    Downloaded = false,
                                    Percentage = 0,
                                    FileName = dataDownloadFile.FileName,
                                    FileToDownload = dataDownloadFile.FileToDownload,
                                    AppDirectory = dataDownloadFile.AppDirectory
                                };

                                DownloadedFiles.Add(downloadedDataElement);
                            }
                            else
                            {
                                // If existing download is not from mirror directory. Update it with necessary attributes
                                tempDownloadedDataElement.Label = dataDownloadFile.Label;
                                tempDownloadedDataElement.MirrorDirectory = dataDownloadFile.MirrorDirectory;
                                tempDownloadedDataElement.Downloaded = false;
                                tempDownloadedDataElement.Percentage = 0;
                                tempDownloadedDataElement.AppDirectory = dataDownloadFile.AppDirectory;
                                downloadedDataElement = tempDownloadedDataElement;
                            }
                        }
                    }
                    else
                    {
                        // Is there an existing downloaded file record for this data file? 
                        lock (DownloadedFiles)
                        {
                            foreach (DownloadFile existingDownloadedDataElement in DownloadedFiles)
                            {
                                if (existingDownloadedDataElement.AppDirectory == dataDownloadFile.AppDirectory && existingDownloadedDataElement.FileToDownload == dataDownloadFile.FileToDownload)
                                {
                                    downloadedDataElement = existingDownloadedDataElement;
                                    break;
                                }
                            }
                        }

                        // Non-mirror rows are matched by AppDirectory and FileToDownload first,
                        // then by FileToDownload alone, in which case the row is overwritten. A
                        // new row is added through Device.BeginInvokeOnMainThread. It enters the
                        // collection only when the main thread runs that call, which may be after
                        // this method returns.
                        if (downloadedDataElement == null)
                        {
                            lock (DownloadedFiles)
                            {
                                DownloadFile tempDownloadedDataElement = DownloadedFiles.FirstOrDefault(x => x.FileToDownload == dataDownloadFile.FileToDownload);

                                if (tempDownloadedDataElement == null)
                                {
                                    downloadedDataElement = new DownloadFile
                                    {
                                        Label = dataDownloadFile.Label,
                                        FileName = dataDownloadFile.FileName,
                                        MirrorDirectory = dataDownloadFile.MirrorDirectory,
                                        Downloaded = downloadedFileExists,
                                        Percentage = (downloadedFileExists) ? 100 : 0,
                                        AppDirectory = dataDownloadFile.AppDirectory,
                                        FileToDownload = dataDownloadFile.FileToDownload
                                    };

                                    Device.BeginInvokeOnMainThread(() => DownloadedFiles.Add(downloadedDataElement));
                                }
                                else
                                {
                                    // If existing download is from mirror directory. Update it with necessary attributes
                                    tempDownloadedDataElement.Label = dataDownloadFile.Label;
                                    tempDownloadedDataElement.FileName = dataDownloadFile.FileName;
                                    tempDownloadedDataElement.MirrorDirectory = dataDownloadFile.MirrorDirectory;
                                    tempDownloadedDataElement.Downloaded = downloadedFileExists;
                                    tempDownloadedDataElement.Percentage = (downloadedFileExists) ? 100 : 0;
                                    tempDownloadedDataElement.AppDirectory = dataDownloadFile.AppDirectory;
                                    tempDownloadedDataElement.FileToDownload = dataDownloadFile.FileToDownload;
                                    downloadedDataElement = tempDownloadedDataElement;
                                }
                            }
                        }
                    }

                    // Any pending "restart to install" state is withdrawn while a new download
                    // starts. DownloadCompleted writes the file again once the queue is empty and
                    // stitching is done.
                    string restartInstallFilename = Path.Combine(m_DownloadDirectory, "InstallRequired.txt");
                    if (File.Exists(restartInstallFilename)) { File.Delete(restartInstallFilename); }

                    // The .PackageDownloading marker is created only when neither it nor a
                    // .PackagePendingInstall marker exists. The check and the create happen under
                    // the lock.
                    string packageMarkerFile = Path.Combine(m_DownloadDirectory, packageName + ".PackageDownloading");
                    if (!File.Exists(packageMarkerFile))
                    {
                        string markerFilepath = Path.Combine(m_DownloadDirectory, packageName + ".PackagePendingInstall");
                        lock (LockDownloadPackageMarkerFile)
                        {
                            if (!File.Exists(markerFilepath))
                            {
                                File.Create(packageMarkerFile).Close();
                            }
                        }
                    }

                    // Not awaited: the method reports success as soon as the download is started,
                    // and DownloadFile handles its own errors.
                    DownloadFile(dataDownloadFile, downloadedDataElement, uriLastModifiedDate.Value, downloadOnCellular);

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error processing file.");
                return false;
            }
        }

        /// <summary>
        /// Asks for confirmation, then marks the package via MarkPackageForDeletion. An unknown
        /// name leaves both lookups null, and the prompt line throws into the catch.
        /// </summary>
        public async void DeletePackageData(Object parameter)
        {
            try
            {
                DownloadPackageSettings selectedDownloadPackage = null;

                lock (DownloadPackages)
                {
                    SelectedDownloadPackage = DownloadPackages.FirstOrDefault(d => d.PackageName == parameter.ToString());
                    selectedDownloadPackage = DownloadPackages.FirstOrDefault(d => d.PackageName == parameter.ToString());
                }

                BusyContent = "Delete package data ...";
                IsBusy = true;

                if (await EFMessenger.yesNoMsg("Are you sure you want to delete the data for " + selectedDownloadPackage.PackageName + "?", "Delete Package Data"))
                {
                    await MarkPackageForDeletion(SelectedDownloadPackage);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error deleting package data.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async void DeleteAllPackageData(Object parameter)
        {
            try
            {
                // Only packages whose status made them deletable (Installed or Pending
                // installation in SetPackageStatus) are processed. Passing deletingAll as true
                // silences their individual toasts.
                if (DownloadPackages.Where(d => d.DeleteEnabled == true).Count() > 0)
                {
                    if (await EFMessenger.yesNoMsg("Are you sure you want to delete all your downloaded data packages?", "Delete Map Data"))
                    {
                        IsBusy = true;
                        BusyContent = "Deleting all data packages ...";

                        foreach (DownloadPackageSettings downloadPackage in DownloadPackages)
                        {
                            if (downloadPackage.DeleteEnabled)
                            {
                                await MarkPackageForDeletion(downloadPackage, true);
                            }
                        }
                    }
                }
                else
                {
                    EFMessenger.toastMsg("There are no downloaded packages available to delete ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error deleting all package data.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Handles each file by its kind. Mirror data is deleted at once and its row removed, and a
        /// zip package's processed record is deleted. For other files, an installed copy gets a
        /// .PackageMarkedForDeletion marker instead of being deleted, and the uninstalled download
        /// copy and incremental client files are removed. The package's stitched master may then be
        /// rebuilt or flagged for a later rebuild.
        /// </summary>
        private async Task MarkPackageForDeletion(DownloadPackageSettings downloadPackage, bool deletingAll = false)
        {
            try
            {
                bool installedFilesFound = false;
                bool uninstalledFilesFound = false;
                List<string> mmpkProcessList = new List<string>();

                foreach (DataDownloadFile dataDownloadFile in downloadPackage.DataDownloadFiles)
                {
                    // Is this data in the local mirror director?
                    if (dataDownloadFile.IsFromMirrorDirectory)
                    {
                        // If the mirror directory does not exist, GetFiles throws and the catch
                        // reports it, leaving the package's later files unprocessed.
                        System.IO.DirectoryInfo di = new DirectoryInfo(Path.Combine(EFUtils.GetAppDirectory("Data"), dataDownloadFile.MirrorDirectory));

                        foreach (FileInfo file in di.GetFiles())
                        {
                            file.Delete();
                        }

                        foreach (DirectoryInfo dir in di.GetDirectories())
                        {
                            dir.Delete(true);
                        }

                        // Remove from Downloaded Files
                        DownloadFile existingDownloadedFile = null;
                        lock (DownloadedFiles)
                        {
                            foreach (DownloadFile downloadedfile in DownloadedFiles)
                            {
                                if (downloadedfile.Label == dataDownloadFile.Label)
                                {
                                    existingDownloadedFile = downloadedfile;
                                    break;
                                }
                            }
                        }

                        if (existingDownloadedFile != null)
                        {
                            lock (DownloadedFiles)
                            {
                                DownloadedFiles.Remove(existingDownloadedFile);
                            }
                        }

                        uninstalledFilesFound = true;
                    }
                    else // Not a mirror file
                    {
                        // Delete zip location files
                        if (downloadPackage.PackageType.ToLower() == "zip")
                        {
                            // SetPackageStatus and NewFileExists read this processed record for
                            // zip packages. Deleting it makes the package show "Not downloaded"
                            // and makes the next check treat the server file as new.
                            File.Delete(Path.Combine(m_ProcessedDirectory, Path.GetFileName(dataDownloadFile.FileToDownload)));
                            installedFilesFound = false;
                        }
                        else
                        {
                            // The marker is written once per package. The installed file stays in
                            // place and is not deleted by this method.
                            if (File.Exists(Path.Combine(EFUtils.GetAppDirectory(dataDownloadFile.AppDirectory), dataDownloadFile.FileName)) && !installedFilesFound)
                            {
                                File.Create(Path.Combine(m_DownloadDirectory, downloadPackage.PackageName + ".PackageMarkedForDeletion")).Close();
                                installedFilesFound = true;
                            }

                            // A downloaded copy that was never installed can be deleted straight
                            // away.
                            string uninstalFilename = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));

                            if (File.Exists(uninstalFilename))
                            {
                                uninstalledFilesFound = true;
                                File.Delete(uninstalFilename);
                            }

                            if (IncrementalTrackingData.TryGetValue(downloadPackage.PackageName, out var incrementalTracking) &&
                                incrementalTracking.ClientTrackingData.TryGetValue(dataDownloadFile.Label, out var clientData))
                            {
                                //Delete all CLIENT-generated files! Needed in case tracking has to restart from 0
                                clientData.Delete();
                            }

                            // Remove marker file when uninstalled
                            if (uninstalledFilesFound)
                            {
                                // uninstalledFilesFound stays true for the rest of the package's
                                // files. Once any file was found uninstalled, later files also
                                // take this branch instead of the restitch below.
                                string markerFilename = Path.Combine(m_DownloadDirectory, downloadPackage.PackageName + ".PackagePendingInstall");

                                if (File.Exists(markerFilename))
                                {
                                    File.Delete(markerFilename);
                                }
                            }
                            // Change marker file when installed for faster install next download
                            else if (deletingAll)
                            {
                                // Records the full path of this file's stitch master under the map
                                // package directory as one UTF-8 line, but only if no such file
                                // exists yet. With several files, only the first one reached is
                                // written.
                                string deleteMMPKSemaphore = Path.Combine(m_DownloadDirectory, "DeleteMMPK.txt");
                                if (!File.Exists(deleteMMPKSemaphore))
                                {
                                    using (StreamWriter sw = new StreamWriter(deleteMMPKSemaphore, false, Encoding.UTF8))
                                    {
                                        string mmpk = Path.Combine(EFUtils.GetMMPKDirectory(), dataDownloadFile.StitchMasterFile);
                                        sw.WriteLine(mmpk);
                                    }
                                }
                            }
                            else
                            {
                                // CountFilesForStitchMaster is required because we don't need to restitch if another package that uses 
                                // the stitch master file is still installed.
                                int filesInstalled = await Task.Run(() => CountFilesForStitchMaster(dataDownloadFile.StitchMasterFile));

                                // If there are no new file(s) downloading and there is a stitch geodatabase for this file, restich with the geodatabases remaining.
                                if (m_FilesDownloading.Count == 0 && !string.IsNullOrEmpty(dataDownloadFile.StitchMasterFile) && filesInstalled > 0)
                                {
                                    // The count still includes this package's installed file.
                                    // StitchGeodatabases skips every package with a
                                    // .PackageMarkedForDeletion marker, so the rebuild uses only
                                    // what remains. This path ends by writing InstallRequired.txt.
                                    if (IsMMPK(dataDownloadFile.StitchMasterFile))
                                    {
                                        //Only want to process each MMPK once; otherwise, each package will install the file
                                        if (!mmpkProcessList.Contains(dataDownloadFile.StitchMasterFile))
                                        {
                                            // mmpkProcessList keeps a second file of this package
                                            // with the same .mmpk master from extracting and
                                            // stitching it again.
                                            mmpkProcessList.Add(dataDownloadFile.StitchMasterFile);

                                            List<string> possibleStitchGeodatabases = new List<string>();
                                            possibleStitchGeodatabases.AddRange(await GetStitchGeodatabasesFromMMPKAsync(dataDownloadFile.StitchMasterFile));

                                            foreach (string possibleSG in possibleStitchGeodatabases)
                                            {
                                                await StitchGeodatabases(dataDownloadFile.StitchMasterFile, true, possibleSG, possibleStitchGeodatabases, true);
                                            }

                                            DelayInstallStitchedMMPK(possibleStitchGeodatabases, dataDownloadFile.StitchMasterFile);
                                        }
                                    }
                                    else
                                    {
                                        await StitchGeodatabases(dataDownloadFile.StitchMasterFile);
                                    }

                                    File.Create(Path.Combine(m_DownloadDirectory, "InstallRequired.txt")).Close();
                                }
                                else if (m_FilesDownloading.Count > 0 && !string.IsNullOrEmpty(dataDownloadFile.StitchMasterFile) && filesInstalled > 0)
                                {
                                    // While downloads are still running, only a stitch marker is
                                    // placed. DownloadPackage and ConfigureDownloadTool treat a
                                    // leftover marker as an unfinished stitch and rebuild the
                                    // master later.
                                    string stitchFileInstalling = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.StitchMasterFile) + ".FileStitching");
                                    await Task.Run(() => CreateStitchSempahorFile(stitchFileInstalling));
                                }

                                EFMessenger.toastMsg("Installed " + downloadPackage.PackageName + " data marked for deletion. Reload BrameNex to remove data from your device ...");
                            }
                        }
                    }
                }

                // In the case where we are deleting all, no toasts are shown
                if (!deletingAll)
                {
                    // installedFilesFound is checked first, so a package with both installed and
                    // uninstalled files reports "marked for deletion".
                    if (installedFilesFound)
                    {
                        EFMessenger.toastMsg("Installed " + downloadPackage.PackageName + " data marked for deletion. Reload BrameNex to remove data from your device ...");
                    }
                    else if (uninstalledFilesFound)
                    {
                        EFMessenger.toastMsg("Downloaded data for " + downloadPackage.PackageName + " deleted ...");
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error marking package for deletion.");
            }
        }

        /// <summary>
        /// Counts the number of files installed from the provided stitch master file
        /// </summary>
        /// <param name="stitchMasterFile">File stitching name</param>
        /// <returns>Number of files installed</returns>
        private int CountFilesForStitchMaster(string stitchMasterFile)
        {
            // Counts across grid packages only, which excludes REQUIRED ones, and needs an exact,
            // case-sensitive master name match. Two packages sharing "master.geodatabase" with one
            // installed file give 1.
            int filesInstalled = 0;
            foreach (DownloadPackageSettings packageSettings in DownloadPackages)
            {
                foreach (DataDownloadFile downloadFile in packageSettings.DataDownloadFiles)
                {
                    if (!string.IsNullOrEmpty(downloadFile.StitchMasterFile) && downloadFile.StitchMasterFile == stitchMasterFile)
                    {
                        if (File.Exists(Path.Combine(EFUtils.GetAppDirectory(downloadFile.AppDirectory),
                                                     downloadFile.FileName)))
                        {
                            filesInstalled++;
                        }
                    }
                }
            }
            return filesInstalled;
        }

        private bool IsLastAvailablePackageToDelete()
        {
            // True when at most one package is Installed or Pending installation. With two such
            // packages the count is 2 and the result is false.
            return (DownloadPackages.Where(d => d.Status == "Pending installation" || d.Status == "Installed").Count() > 1) ? false : true;
        }
        #endregion
        #region Operations
        /// <summary>
        /// A processed record with no installed file or directory behind it is stale. Deleting it
        /// makes NewFileExists compare the server date with a missing file, so the data is offered
        /// again. Required files are checked first, then grid package files; mirror files are
        /// skipped in both groups.
        /// </summary>
        private async void RemoveOrphanedProcessedFiles()
        {
            try
            {
                //Handle required data files
                foreach (var requiredData in await GetRequiredDataFiles())
                {
                    if (!requiredData.IsFromMirrorDirectory)
                    {
                        string appFile = Path.Combine(EFUtils.GetAppDirectory(requiredData.AppDirectory), requiredData.FileName);
                        string appProcessedFile = Path.Combine(m_ProcessedDirectory, Path.GetFileName(requiredData.FileToDownload));

                        if (!File.Exists(appFile) && !Directory.Exists(appFile) && File.Exists(appProcessedFile)) { File.Delete(appProcessedFile); }
                    }
                }

                lock (DownloadPackages)
                {
                    foreach (DownloadPackageSettings ddp in DownloadPackages)
                    {
                        foreach (DataDownloadFile ddf in ddp.DataDownloadFiles)
                        {
                            if (!ddf.IsFromMirrorDirectory)
                            {
                                string appFile = Path.Combine(EFUtils.GetAppDirectory(ddf.AppDirectory), ddf.FileName);
                                string appProcessedFile = Path.Combine(m_ProcessedDirectory, Path.GetFileName(ddf.FileToDownload));

                                if (!File.Exists(appFile) && !Directory.Exists(appFile) && File.Exists(appProcessedFile)) { File.Delete(appProcessedFile); }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error removing orphaned processed files.");
            }
        }

        /// <summary>
        /// The marker carries the server's modified time as its write time. DownloadFile compares
        /// that time later to decide whether a partial file can be resumed or must start over.
        /// </summary>
        private void CreateFileMarker(string localFilePath, DateTime lastModifiedDate)
        {
            try
            {
                // Create local folder if doesn't exist     
                string folder = Path.GetDirectoryName(localFilePath);

                if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }

                File.Create(localFilePath + ".FileDownloading").Close();
                new FileInfo(localFilePath + ".FileDownloading").LastWriteTime = lastModifiedDate;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error creating file marker.");
            }
        }

        /// <summary>
        /// Downloads one queued file, checks zip archives for corruption and retries them, then
        /// hands over to DownloadCompleted. On exit it clears _fileDownloading and starts the next
        /// queued file, which keeps the queue moving.
        /// </summary>
        private async Task DownloadHttpFile(Uri uri, long httpFileSize, string outputFilePath, long localFileSize, DownloadFile downloadFile, DataDownloadFile dataDownloadFile, bool downloadOnCellular = true)
        {
            _fileDownloading = true;
            bool downloadCorrupted = false;
            int downloadAttempts = 0;

            try
            {
                do
                {
                    downloadAttempts++;
                    EFHttp.CallBack callback = new EFHttp.CallBack(FileDownloadPercentageCallback);

                    // Shows existing progress for a resumed file: 30 MB already local out of 120
                    // MB gives 25%. A server size of zero skips this, which avoids dividing by
                    // zero.
                    if (httpFileSize != 0) { FileDownloadPercentageCallback(outputFilePath, (int)((double)localFileSize / (double)httpFileSize * 100)); }

                    EFEventManager.ToggleDownloadAnimation(this, true);

                    await EFHttp.DownloadHttpFile(uri, httpFileSize, outputFilePath, localFileSize, callback, downloadOnCellular);
                    if (Path.GetFileName(outputFilePath).EndsWith(".zip"))
                    {
                        try
                        {
                            ZipFileManager zipFile = new ZipFileManager();
                            if (zipFile.ZipCorrupted(outputFilePath))
                            {
                                // A corrupt zip is deleted and fetched again from offset zero
                                // after the first and second corrupt results. After a third
                                // corrupt result the loop ends, and the file goes on to
                                // DownloadCompleted as it is.
                                if (downloadAttempts < 3)
                                {
                                    downloadCorrupted = true;
                                    await EFMessenger.infoMsg("Downloaded " + Path.GetFileName(outputFilePath) + "is corrupted, redownloading the file");
                                    File.Delete(outputFilePath);
                                    m_FilesDownloading.Remove(uri);
                                    localFileSize = 0;
                                    // In a do-while loop, continue jumps to the while condition,
                                    // which is true here, so the next attempt starts.
                                    continue;
                                }
                            }
                            downloadCorrupted = false;
                        }
                        catch (Exception ex)
                        {
                            EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error downloading http file.");
                        }
                    }
                }
                while (downloadCorrupted);

                // Reached only when no exception escaped. On an exception, the URI is removed from
                // the in-flight list below instead.
                await DownloadCompleted(downloadFile, dataDownloadFile, uri);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error downloading http file.");
                lock (m_FilesDownloading)
                {
                    m_FilesDownloading.Remove(uri);
                }
            }
            // Runs after success and failure alike, so one failed file does not stop the queue.
            _fileDownloading = false;
            await DequeueFileForDownload();
        }

        /// <summary>
        /// Finishes one downloaded file. It stamps the file with the server time, updates its row,
        /// and installs it, stitching when it belongs to a master. It then removes the URI from the
        /// in-flight list. When that list empties, it either asks for a restart to install or
        /// clears the download directory.
        /// </summary>
        private async Task DownloadCompleted(DownloadFile downloadFile, DataDownloadFile dataDownloadFile, Uri uri)
        {
            try
            {
                bool downloadCompleted = true;

                // The server time on the file is what the later date comparisons, and the
                // processed record made by CreateProcessedFile, carry forward.
                SetWriteTime(downloadFile, uri);

                if (downloadFile.IsFromMirrorDirectory)
                {
                    // The per-file marker path is the URI with the download URL removed and
                    // slashes turned into the platform separator, plus .FileDownloading.
                    File.Delete(Path.Combine(m_DownloadDirectory, uri.ToString().Replace(ConfigManager.DownloadToolSettings.DataDownloadUrl, string.Empty).Replace('/', Path.DirectorySeparatorChar) + ".FileDownloading"));
                    // The mirror row counts as done only when every tracked file has reached 100%.
                    foreach (DownloadFileStatus dfs in downloadFile.DownloadingMirrorFiles)
                    {
                        if (dfs.Percentage < 100)
                        {
                            downloadCompleted = false;
                            break;
                        }
                    }

                    if (downloadCompleted)
                    {
                        downloadFile.Percentage = 100;
                        downloadFile.Downloaded = true;
                        SetSpecificPackageStatus(downloadFile.Label, false);
                    }
                    else
                    {
                        bool displayedMirrorCompletion = false;

                        lock (DownloadPackages)
                        {
                            foreach (DownloadPackageSettings ddp in DownloadPackages)
                            {
                                foreach (DataDownloadFile df in ddp.DataDownloadFiles)
                                {
                                    if (df.Label == downloadFile.Label)
                                    {
                                        // Each package containing a file with this label loses one
                                        // from its badge count, and at zero the badge is hidden.
                                        // The global indicator is lowered once, however many
                                        // packages matched.
                                        ddp.DownloadCount = ddp.DownloadCount - 1;
                                        if (ddp.DownloadCount == 0)
                                        {
                                            ddp.DownloadCountVisible = false;
                                        }
                                        else
                                        {
                                            ddp.DownloadCountText = SetOverlayCountText(ddp.DownloadCount);
                                        }

                                        if (!displayedMirrorCompletion)
                                        {
                                            int count = ApplicationManager.MainMapPage.DownloadCount;
                                            Events.EFEventManager.UpdateDownloadCountIndicator(this, --count);
                                            displayedMirrorCompletion = true;
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    downloadFile.Percentage = 100;
                    downloadFile.Downloaded = true;

                    // Install stitch geodatabases
                    if (!string.IsNullOrWhiteSpace(dataDownloadFile?.StitchMasterFile))
                    {
                        // Stitch-bound files are installed into their app directory first, because
                        // StitchGeodatabases collects installed files.
                        BusyContent = "Installing " + downloadFile.Label + " ...";
                        IsBusy = true;

                        // On a resumed download, the install waits five seconds before starting.
                        if (RestartDownload)
                        {
                            await Task.Delay(5000);
                        }

                        await InstallFile(downloadFile);

                        // Removed from the in-flight list before AllStitchGeodatabasesDownloaded
                        // runs, so this file is not counted as still downloading.
                        m_FilesDownloading.Remove(uri);
                        File.Delete(Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadFile.FileToDownload) + ".FileDownloading"));

                        // Stitches only when no other file of the same master is in flight and no
                        // new stitch file is being queued. Otherwise a later completion does the
                        // stitch.
                        if (AllStitchGeodatabasesDownloaded(dataDownloadFile.StitchMasterFile) && !QueueingNewStitchFile)
                        {
                            if (IsMMPK(dataDownloadFile.StitchMasterFile))
                            {
                                List<string> possibleStitchGeodatabases = new List<string>();
                                possibleStitchGeodatabases.AddRange(await GetStitchGeodatabasesFromMMPKAsync(dataDownloadFile.StitchMasterFile));

                                foreach (string possibleSG in possibleStitchGeodatabases)
                                {
                                    await StitchGeodatabases(dataDownloadFile.StitchMasterFile, true, possibleSG, possibleStitchGeodatabases);
                                }

                                DelayInstallStitchedMMPK(possibleStitchGeodatabases, dataDownloadFile.StitchMasterFile);
                            }
                            else
                            {
                                await StitchGeodatabases(dataDownloadFile.StitchMasterFile);
                            }
                        }

                        // The busy overlay stays up while any .FileStitching marker remains.
                        if (AllStitchingCompleted())
                        {
                            IsBusy = false;
                        }
                    }
                    else
                    {
                        // A new file was downloaded so delete the "ing" file.
                        File.Delete(Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadFile.FileToDownload) + ".FileDownloading"));
                    }
                }

                // Zip packages are extracted directly. Everything else goes through
                // InstallRequiredFiles, whose installers each act only on the files they match.
                if (dataDownloadFile?.PackageType?.ToLower() == "zip")
                {
                    InstallZipFiles(downloadFile, dataDownloadFile.PackageType);
                }
                else
                {
                    await InstallRequiredFiles(downloadFile, uri);
                }

                lock (m_FilesDownloading)
                {
                    m_FilesDownloading.Remove(uri);
                }

                CheckPackagesDownloaded();

                // The last in-flight file has finished. If installable files remain and no stitch
                // is pending, InstallRequired.txt is written; for a non-mirror file without a
                // corrupt stitch, the app then closes or asks for a restart. With nothing left to
                // install, the download directory is emptied.
                if (m_FilesDownloading.Count == 0)
                {
                    EFEventManager.ToggleDownloadAnimation(this, false);

                    if (FilesToInstall())
                    {
                        if (AllStitchingCompleted())
                        {
                            File.Create(Path.Combine(m_DownloadDirectory, "InstallRequired.txt")).Close();

                            if (!IsCorruptedDownload && !downloadFile.IsFromMirrorDirectory)
                            {
                                if (CloseAfterDownload)
                                {
                                    EFUtils.CloseApplication();
                                }
                                else
                                {
                                    await EFMessenger.warningMsg("Please close BrameNex and restart to install downloaded data files ...");
                                }
                            }
                        }

                        RestartDownload = false;
                    }
                    else
                    {
                        // Clean up the download directory
                        List<string> allfiles = FileSearch(m_DownloadDirectory);
                        foreach (string tmp in allfiles)
                        {
                            try
                            {
                                File.Delete(tmp);
                            }
                            catch { }
                        }

                        List<string> alldirs = DirectorySearch(m_DownloadDirectory);
                        foreach (string tmp in alldirs)
                        {
                            if (Directory.Exists(tmp))
                            {
                                try
                                {
                                    Directory.Delete(tmp, true);
                                }
                                catch { }
                            }
                        }


                        EFMessenger.toastMsg("Download completed ...");
                    }

                    nlogLogger.Info("Download package " + dataDownloadFile?.Label);
                    if (CloseAfterDownload)
                    {
                        EFUtils.CloseApplication();
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error completing the download.");
            }
        }

        /// <summary>
        /// Only the first package with this name is changed. File.Delete does not throw when the
        /// marker is already gone.
        /// </summary>
        private void SetSpecificPackageStatus(string packageName, bool downloading)
        {
            lock (DownloadPackages)
            {
                foreach (DownloadPackageSettings ddp in DownloadPackages)
                {
                    if (ddp.PackageName == packageName)
                    {
                        ddp.Downloading = downloading;
                        File.Delete(Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackageDownloading"));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stitch markers are the only record of pending stitches and survive a restart. Only the
        /// top level of the download directory is searched.
        /// </summary>
        private bool AllStitchingCompleted()
        {
            string[] stitchedTempFile = Directory.GetFiles(m_DownloadDirectory, "*.FileStitching");

            return stitchedTempFile.Count() == 0;
        }

        /// <summary>
        /// For each package flagged as downloading, looks for any of its files whose status row is
        /// under 100%. If none is found and no stitch is pending, the .PackageDownloading marker is
        /// removed. For non-zip, non-mirror packages, a .PackagePendingInstall marker is also
        /// written. Example: all rows at 100% and no .FileStitching file turns Downloading off.
        /// </summary>
        private void CheckPackagesDownloaded()
        {
            try
            {
                IEnumerable<DownloadFile> downloadedDataElements;
                lock (DownloadPackages)
                {
                    foreach (DownloadPackageSettings ddp in DownloadPackages)
                    {
                        if (ddp.Downloading)
                        {
                            bool datafileDownloading = false;
                            // Zip packages are extracted straight into place by InstallZipFiles,
                            // so they get no pending-install marker.
                            bool removeMarkerFiles = ddp.PackageType.ToLower() == "zip" ? false : true;
                            foreach (DataDownloadFile dataDownloadFile in ddp.DataDownloadFiles)
                            {
                                if (dataDownloadFile.IsFromMirrorDirectory)
                                {
                                    // Marker files of mirror directory packages are handled elsewhere.
                                    removeMarkerFiles = false;
                                    // This code runs only when ddp.Downloading is true, so the
                                    // flag becomes true and the loop stops. Mirror packages stay
                                    // downloading here; DownloadCompleted calls
                                    // SetSpecificPackageStatus when a mirror row completes.
                                    datafileDownloading = ddp.Downloading;
                                    if (datafileDownloading) { break; }
                                }

                                lock (DownloadedFiles)
                                {
                                    downloadedDataElements = DownloadedFiles;
                                    foreach (DownloadFile downloadedDataElement in downloadedDataElements)
                                    {
                                        if (dataDownloadFile.FileToDownload == downloadedDataElement.FileToDownload && downloadedDataElement.Percentage < 100)
                                        {
                                            datafileDownloading = true;
                                            break;
                                        }
                                    }
                                }

                                if (datafileDownloading) { break; }
                            }

                            if (!datafileDownloading)
                            {
                                if (AllStitchingCompleted())
                                {
                                    string markerFilename = Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackageDownloading");

                                    if (File.Exists(markerFilename))
                                    {
                                        // MoveAndDeleteFile renames the marker to .deleted before
                                        // deleting it.
                                        MoveAndDeleteFile(markerFilename);
                                    }

                                    // Not a mirror directory or zip package, so mark the package as pending installation.
                                    if (removeMarkerFiles)
                                    {
                                        File.Create(Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackagePendingInstall")).Close();
                                    }
                                }
                                else
                                {
                                    // A pending stitch keeps the package in the downloading state.
                                    datafileDownloading = true;
                                }
                            }

                            ddp.Downloading = datafileDownloading;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error checking the packages downloaded.");
            }
        }

        /// <summary>
        /// Any top-level file other than a .OperatingCompany one counts, marker files included. A
        /// folder holding only a .PackagePendingInstall marker returns true; one holding only
        /// "X.OperatingCompany" returns false.
        /// </summary>
        private bool FilesToInstall()
        {
            var dirFiles = Directory.GetFiles(m_DownloadDirectory, "*.*");
            List<string> newDirFiles = new List<string>();

            foreach (string dirFile in dirFiles)
            {
                if (!dirFile.EndsWith(".OperatingCompany"))
                {
                    newDirFiles.Add(dirFile);
                }
            }

            return (newDirFiles.Count() > 0)
                ? true
                : false;
        }

        /// <summary>
        /// Checks the top level only, so mirror markers sitting beside files in subfolders are not
        /// seen.
        /// </summary>
        private bool IsFilesMarkedForDownload()
        {
            return (Directory.GetFiles(m_DownloadDirectory, "*.FileDownloading").Count() > 0);
        }

        /// <summary>
        /// Extracts a zip package's downloaded archive straight into its app directory, overwriting
        /// existing files, then turns the archive into an empty processed record. When extraction
        /// fails, the download is deleted so it can be fetched again. The messages are shown
        /// without waiting for them.
        /// </summary>
        private void InstallZipFiles(DownloadFile downloadFile, string packageType)
        {
            if (string.IsNullOrEmpty(packageType) || packageType.ToLower() != "zip")
            {
                return;
            }

            string filename = Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadFile.FileToDownload));

            if (Path.GetFileName(filename).EndsWith(".zip") && File.Exists(filename))
            {
                try
                {
                    ZipFileManager zipFile = new ZipFileManager();

                    if (!zipFile.EnoughSpaceForUnzip(filename))
                    {
                        EFMessenger.warningMsg("There is not enough space on your device to install the " + filename + " file ...");
                        return;
                    }

                    string downloadFileAppDirectory = EFUtils.GetAppDirectory(downloadFile.AppDirectory);
                    ZipFile.ExtractToDirectory(filename, downloadFileAppDirectory, true);
                    CreateProcessedFile(filename);
                }
                catch (Exception)
                {
                    EFMessenger.infoMsg("Error uncompressing " + Path.GetFileName(filename) +
                        Environment.NewLine + "Deleting this corrupted file, You have to redownload the region manually.");
                    File.Delete(filename);
                }
            }
        }

        /// <summary>
        /// Collects FileToDownload of every configured file using this master. Returns false if any
        /// in-flight URI's last segment equals one of them: FileToDownload "east.zip" and an
        /// in-flight ".../east.zip" give false.
        /// </summary>
        private bool AllStitchGeodatabasesDownloaded(string stitchMaster)
        {
            List<string> dataFilesBeingStitched = new List<string>();
            List<DataDownloadPackage> dataDownloadPackages = ConfigManager.DownloadToolSettings.GetDataDownloadPackages();
            foreach (DataDownloadPackage p in dataDownloadPackages)
            {
                foreach (DataDownloadFile file in p.DataDownloadFiles)
                {
                    if (!string.IsNullOrWhiteSpace(file.StitchMasterFile) && file.StitchMasterFile == stitchMaster)
                    {
                        dataFilesBeingStitched.Add(file.FileToDownload);
                    }
                }
            }

            foreach (Uri uri in m_FilesDownloading)
            {
                if (dataFilesBeingStitched.FirstOrDefault(f => f == Path.GetFileName(((Uri)uri).AbsoluteUri.ToString())) != null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive, so "Area.MMPK" gives true. A null or extension-less name gives false.
        /// </summary>
        private bool IsMMPK(string fileToCheck)
        {
            bool isMMPK = false;

            string ext = Path.GetExtension(fileToCheck);
            if (!string.IsNullOrEmpty(ext) && ".mmpk".Equals(ext.ToLower()))
            {
                isMMPK = true;
            }

            return isMMPK;
        }

        /// <summary>
        /// Rebuilds one stitched master from the installed geodatabases of every package not marked
        /// for deletion that names this master. For a geodatabase master, the largest file is
        /// copied as the base. For an .mmpk, the caller passes one extracted geodatabase as the
        /// target. A .FileStitching marker is created first, so the stitch counts as pending until
        /// the marker is removed.
        /// </summary>
        private async Task StitchGeodatabases(string masterGeodatabaseName, bool isMMPK = false, string mmpkStitchGeodatabase = "", List<string> possibleMMPKStitchGeodatabases = null, bool deleteMMPKData = false)
        {
            string stitchFileInstalling;
            bool wasSuccessful = false;

            try
            {
                IsCorruptedDownload = false;
                StitchingInProgress = true;
                CanReload = false;
                IsBusy = true;
                BusyContent = "Stitching geodatabases ...";

                if (possibleMMPKStitchGeodatabases == null)
                {
                    possibleMMPKStitchGeodatabases = new List<string>();
                }

                // Uses only the file name: master "maps/area.mmpk" gives the marker
                // "area.mmpk.FileStitching" in the download directory.
                stitchFileInstalling = Path.Combine(m_DownloadDirectory, Path.GetFileName(masterGeodatabaseName) + ".FileStitching");

                // This gets the semaphore file in place.
                await Task.Run(() => CreateStitchSempahorFile(stitchFileInstalling));

                List<KeyValuePair<string, string>> geodatabases = new List<KeyValuePair<string, string>>();
                string largestGeodatabase = string.Empty;
                string largestGeodatabaseName = string.Empty;
                long largestGeodatabaseSize = 0;

                bool anythingMarkedForDeletion = false;

                List<DataDownloadPackage> dataDownloadPackages = ConfigManager.DownloadToolSettings.GetDataDownloadPackages();
                foreach (DataDownloadPackage p in dataDownloadPackages)
                {
                    // A package marked for deletion contributes nothing, and this flag is passed
                    // to the stitcher.
                    if (File.Exists(Path.Combine(m_DownloadDirectory, p.PackageName + ".PackageMarkedForDeletion")))
                    {
                        anythingMarkedForDeletion = true;
                    }
                    else
                    {
                        foreach (DataDownloadFile file in p.DataDownloadFiles)
                        {
                            // Compared case-insensitively, taking the file name of the master
                            // argument: a configured "Master.geodatabase" matches a master path
                            // ending in "master.geodatabase".
                            if (!string.IsNullOrWhiteSpace(file.StitchMasterFile) && Path.GetFileName(masterGeodatabaseName).ToLower() == file.StitchMasterFile.ToLower())
                            {
                                string filename = Path.Combine(EFUtils.GetAppDirectory(file.AppDirectory), file.FileName);
                                if (File.Exists(filename))
                                {
                                    KeyValuePair<string, string> tmp = new KeyValuePair<string, string>(filename, file.Label);
                                    geodatabases.Add(tmp);

                                    long fileSize = EFUtils.GetLocalFileSize(filename);

                                    // A zero-byte file is treated as corrupt: it is deleted,
                                    // dropped from the list and reported. The break skips this
                                    // package's remaining files, while other packages are still
                                    // scanned.
                                    if (fileSize == 0)
                                    {
                                        IsCorruptedDownload = true;
                                        File.Delete(filename);
                                        geodatabases.Remove(tmp);
                                        await EFMessenger.warningMsg("Downloaded " + p.PackageName + " package appears to be corrupt - please restart the application, once downloading has finished and download it again");
                                        break;
                                    }

                                    // Tracks the largest candidate: with files of 200 MB and 50
                                    // MB, the 200 MB file becomes the base copy.
                                    if (fileSize > largestGeodatabaseSize)
                                    {
                                        largestGeodatabaseSize = fileSize;
                                        largestGeodatabaseName = file.Label;
                                        largestGeodatabase = filename;
                                    }
                                }
                            }
                        }
                    }
                }

                string newMasterGeodatabase = Path.Combine(m_DownloadDirectory, masterGeodatabaseName);
                // A previously stitched geodatabase master in the download directory is removed so
                // the copy below starts fresh. .mmpk masters are kept.
                if (File.Exists(newMasterGeodatabase) && !isMMPK)
                {
                    File.Delete(newMasterGeodatabase);
                }

                // With no installed candidate, the marker is removed and the method returns. The
                // finally block can then clear the stitching flags.
                if (string.IsNullOrEmpty(largestGeodatabaseName))
                {
                    if (File.Exists(stitchFileInstalling))
                    {
                        File.Delete(stitchFileInstalling);
                    }

                    if (!IsCorruptedDownload && !isMMPK)
                    {
                        await EFMessenger.warningMsg("It looks like there is a file associated with the master geodatabase " + masterGeodatabaseName + " that has either no file or a wrongly named file in its zip file ...");
                    }

                    return;
                }

                // Returns with the marker still in place, so the stitch remains pending for
                // DownloadPackage and ConfigureDownloadTool.
                if (!EFUtils.IsEnoughSpaceForFileCopy(largestGeodatabase))
                {
                    await EFMessenger.warningMsg("There is not enough storage space to stitch the data together." + Environment.NewLine + "Please free some storage space and restart BrameNex ...");

                    return;
                }

                if (isMMPK)
                {
                    newMasterGeodatabase = mmpkStitchGeodatabase;
                }
                else
                {
                    BusyContent = "Copying " + largestGeodatabaseName + " geodatabase...";

                    await EFUtils.CopyFileAsync(largestGeodatabase, newMasterGeodatabase);
                }

                GeodatabaseStitchResults gdbsr = await GeodatabaseStitcher.Instance.PerformStitchingAsync(newMasterGeodatabase,
                    geodatabases,
                    isMMPK,
                    possibleMMPKStitchGeodatabases,
                    mmpkStitchGeodatabase,
                    ConfigManager.DownloadToolSettings.StitchGeodatabase,
                    deleteMMPKData,
                    anythingMarkedForDeletion,
                    ConfigManager.DownloadToolSettings.UniqueIdentifierField,
                    stitchFileInstalling,
                    _gdbData);

                wasSuccessful = gdbsr.WasSuccessful;

                // A single warning is shown as it is; several warnings are summarized and left in
                // the logs.
                if (gdbsr.WarningMessages.Count == 1)
                {
                    // if there was only one warning message, then just show that
                    await EFMessenger.warningMsg(gdbsr.WarningMessages[0]);
                }
                else if (gdbsr.WarningMessages.Count > 1)
                {
                    // if there was more than one warning message, then show a generic warning
                    await EFMessenger.warningMsg("A number of warnings were generated during the stitching.  Review the logs for further details.");
                }
            }
            finally
            {
                // A failed .mmpk stitch removes the temporary extraction folder of the candidate
                // geodatabases.
                if (!wasSuccessful & isMMPK)
                {
                    DeleteTemporaryMMPKUnzipFolder(possibleMMPKStitchGeodatabases);
                }
                // When several masters are stitching, only a stitch that leaves no marker behind
                // clears the flags. CanReload turns true only if nothing is downloading.
                if (AllStitchingCompleted())
                {
                    StitchingInProgress = false;
                    CanReload = m_FilesDownloading.Count == 0;
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Creates the marker only if it is missing, so repeated calls leave a single empty file.
        /// </summary>
        private void CreateStitchSempahorFile(string stitchFileInstalling)
        {
            if (!File.Exists(stitchFileInstalling))
            {
                File.Create(stitchFileInstalling).Close();
            }
        }

        /// <summary>
        /// Goes two levels up from the first geodatabase path. That is the extraction folder when
        /// the geodatabases sit one folder deep: Temp/guid/sub/data.geodatabase gives Temp/guid.
        /// Errors are ignored, and an empty list deletes nothing.
        /// </summary>
        private void DeleteTemporaryMMPKUnzipFolder(List<string> stitchGeodatabases)
        {
            if (stitchGeodatabases.Count > 0)
            {
                string mmpkScratchFolder = Path.GetDirectoryName(stitchGeodatabases[0]);
                mmpkScratchFolder = Path.GetDirectoryName(mmpkScratchFolder);

                try
                {
                    Directory.Delete(mmpkScratchFolder, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task. A relative
        /// name is resolved in the map package directory. A previous extraction recorded in a
        /// .MMPKTOINSTALL file is reused. Otherwise the package is unzipped into a new GUID-named
        /// folder under the temp directory, or the system temp path, and its .geodatabase entries
        /// are returned.
        /// </summary>
        private async Task<IReadOnlyList<string>> GetStitchGeodatabasesFromMMPKAsync(String mmpk)
        {
            if (!File.Exists(mmpk)) { mmpk = Path.Combine(EFUtils.GetMMPKDirectory(), mmpk); }

            // Get the geodatabase from a previous extraction
            List<string> possibleStitchGeodatabases = GetPendingInstallMMPKGeodatabases(mmpk);
            if (possibleStitchGeodatabases.Count == 0)
            {
                string unzipDirectory = m_TempDirectory;
                ZipFileManager zfm = new ZipFileManager();
                //Unzip in the system temp directory if the temp directory is not specified
                if (string.IsNullOrEmpty(unzipDirectory) || !Directory.Exists(unzipDirectory))
                {
                    unzipDirectory = Path.GetTempPath();
                }
                unzipDirectory = Path.Combine(unzipDirectory, System.Guid.NewGuid().ToString());
                Directory.CreateDirectory(unzipDirectory);
                // The extraction folder has already been created when the space check fails and
                // the exception is thrown.
                if (!zfm.EnoughSpaceForUnzip(mmpk))
                {
                    throw new System.Exception("Not enough disk space for geodatabase stitching.");
                }
                List<string> fileList = zfm.UnzipFileGetResults(mmpk, unzipDirectory, false);
                foreach (string mmpkFile in fileList)
                {
                    string ext = Path.GetExtension(mmpkFile);
                    if (!string.IsNullOrEmpty(ext) && ".geodatabase".Equals(ext.ToLower()))
                    {
                        possibleStitchGeodatabases.Add(Path.Combine(unzipDirectory, mmpkFile));
                    }
                }
            }
            return possibleStitchGeodatabases.AsReadOnly();
        }

        /// <summary>
        /// Reads every top-level .MMPKTOINSTALL file, comparing the extension case-insensitively.
        /// Line one is the .mmpk path and line two its extraction folder. When the path equals
        /// mmpkFile exactly and the folder exists, all .geodatabase files under that folder are
        /// added.
        /// </summary>
        private List<string> GetPendingInstallMMPKGeodatabases(string mmpkFile)
        {
            List<string> possibleStitchGeodatabases = new List<string>();
            string extractRootDir = m_DownloadDirectory;
            if (Directory.Exists(extractRootDir))
            {
                foreach (string s in Directory.EnumerateFiles(extractRootDir))
                {
                    String ext = Path.GetExtension(s);
                    string savedMMPKFile = null, savedFolder = null;
                    if (!string.IsNullOrEmpty(ext) && ".MMPKTOINSTALL".Equals(ext.ToUpper()))
                    {
                        using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                        {
                            try
                            {
                                savedMMPKFile = sr.ReadLine();
                                savedFolder = sr.ReadLine();
                            }
                            catch { }
                            if (!string.IsNullOrEmpty(savedMMPKFile) && !string.IsNullOrEmpty(savedFolder) &&
                                savedMMPKFile.Equals(mmpkFile) && Directory.Exists(savedFolder))
                            {
                                RecurseFindFiles(savedFolder, ".geodatabase", possibleStitchGeodatabases);
                            }
                        }
                    }
                }
            }
            return possibleStitchGeodatabases;
        }

        /// <summary>
        /// Appends to the caller's list, matching extensions case-insensitively, with a folder's
        /// files before those of its subfolders.
        /// </summary>
        private void RecurseFindFiles(string folder, string extension, List<string> files)
        {
            foreach (string f in Directory.GetFiles(folder))
            {
                String ext = Path.GetExtension(f);
                if (!string.IsNullOrEmpty(ext) && extension.ToLower().Equals(ext.ToLower()))
                {
                    files.Add(f);
                }
            }
            foreach (string f in Directory.GetDirectories(folder))
            {
                RecurseFindFiles(f, extension, files);
            }
        }

        /// <summary>
        /// Writes "&lt;master file name&gt;.MMPKTOINSTALL" with the master's full path and the
        /// extraction folder, overwriting any earlier file. GetPendingInstallMMPKGeodatabases reads
        /// it back. The list must hold at least one path, because index 0 is read.
        /// </summary>
        private string DelayInstallStitchedMMPK(List<string> mmpkGeodatabases, string masterMMPK)
        {
            if (!File.Exists(masterMMPK)) { masterMMPK = Path.Combine(EFUtils.GetMMPKDirectory(), masterMMPK); }

            string extractDir = Path.GetDirectoryName(mmpkGeodatabases[0]);
            extractDir = Path.GetDirectoryName(extractDir);
            string masterFile = Path.GetFileName(masterMMPK);
            string newMMPKFile = Path.Combine(m_DownloadDirectory, masterFile + ".MMPKTOINSTALL");
            using (StreamWriter sw = new StreamWriter(newMMPKFile, false, Encoding.UTF8))
            {
                sw.WriteLine(masterMMPK);
                sw.WriteLine(extractDir);
            }
            return masterMMPK;
        }

        /// <summary>
        /// .exe, .xml and .dll files are installed with deleteExisting false. An existing copy is
        /// therefore moved to the temp directory with a timestamp in its name rather than deleted.
        /// </summary>
        private async Task InstallExes(DownloadFile downloadFile)
        {
            try
            {
                if (downloadFile.IsFromMirrorDirectory)
                {
                    return;
                }

                string fileExtension = Path.GetExtension(downloadFile.FileName).ToLower();

                if (fileExtension == ".exe" || fileExtension == ".xml" || fileExtension == ".dll")
                {
                    await InstallFile(downloadFile, false);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error installing .exe, .xml, or .dll files.");
            }
        }

        private async Task InstallMirrorFile(DownloadFile downloadFile, Uri uri)
        {
            try
            {
                if (!downloadFile.IsFromMirrorDirectory)
                {
                    return;
                }

                await InstallFile(downloadFile, true, uri);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error installing mirror files.");
            }
        }

        /// <summary>
        /// Acts only on the file named like the configured local locator. It is installed only if
        /// not already in place, and locator services are then restarted.
        /// </summary>
        private async Task InstallLocatorFiles(DownloadFile downloadFile)
        {
            try
            {
                if (downloadFile.FileName == Path.GetFileName(ConfigManager.LocationStallionSettings.LocalLocator))
                {
                    if (File.Exists(Path.Combine(downloadFile.AppDirectory, downloadFile.FileName)))
                    {
                        return;
                    }
                    await InstallFile(downloadFile);

                    EFLocationStallion.InitializeLocatorServices();
                    EFMessenger.toastMsg("Installed locator files ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error installing locator files.");
            }
        }

        /// <summary>
        /// Follows the same pattern as InstallLocatorFiles, for the configured routing geodatabase.
        /// </summary>
        private async Task InstallRoutingFiles(DownloadFile downloadFile)
        {
            try
            {
                if (downloadFile.FileName == Path.GetFileName(ConfigManager.LocationStallionSettings.RoutingGeodatabase))
                {
                    if (File.Exists(Path.Combine(downloadFile.AppDirectory, downloadFile.FileName)))
                    {
                        return;
                    }
                    await InstallFile(downloadFile);

                    EFLocationStallion.InitializeRoutingService();
                    EFMessenger.toastMsg("Installed routing files ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error installing routing files.");
            }
        }

        /// <summary>
        /// Moves a downloaded file from the download directory to its destination, unzipping
        /// archives first. Returns false when a path falls outside its base directory, space runs
        /// out, or an exception escapes, and true otherwise. A mirror row without FileToDownload
        /// has nothing to install and returns true.
        /// </summary>
        private async Task<bool> InstallFile(DownloadFile downloadFile, bool deleteExisting = true, Uri uri = null)
        {
            if (downloadFile.IsFromMirrorDirectory && string.IsNullOrEmpty(downloadFile.FileToDownload))
            {
                return true;
            }

            bool isMMPK = false;

            try
            {
                // Resolves a bare directory name to its full app directory and stores it back on
                // the row, so later calls see the full path.
                if (!Directory.Exists(downloadFile.AppDirectory))
                {
                    downloadFile.AppDirectory = EFUtils.GetAppDirectory(downloadFile.AppDirectory);
                }

                string localDownloadPath;
                string localSavePath;

                if (downloadFile.IsFromMirrorDirectory)
                {
                    localDownloadPath = Path.Combine(m_DownloadDirectory, uri.ToString().Replace(ConfigManager.DownloadToolSettings.DataDownloadUrl, string.Empty));

                    // Rejects a URI whose relative part would place the file outside the download
                    // directory, for example through ".." segments.
                    if (!IsPathInsideDirectory(m_DownloadDirectory, localDownloadPath))
                    {
                        return false;
                    }
                }
                else
                {
                    localDownloadPath = Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadFile.FileToDownload));

                    if (!Directory.Exists(downloadFile.AppDirectory))
                    {
                        Directory.CreateDirectory(downloadFile.AppDirectory);
                    }
                }

                if (Path.GetFileName(localDownloadPath).EndsWith(".zip"))
                {
                    bool unzipped = false;
                    List<ZipArchiveEntry> tmpList = null;
                    try
                    {
                        ZipFileManager zipFile = new ZipFileManager();

                        if (!zipFile.EnoughSpaceForUnzip(localDownloadPath))
                        {
                            await EFMessenger.warningMsg("There is not enough space on your device to install the " + localDownloadPath + " file ...");
                            return false;
                        }

                        // Archives are extracted into the download directory. The entry list read
                        // next drives the moves into the app directory.
                        List<string> zipFileEntryList = zipFile.UnzipFileGetResults(localDownloadPath, m_DownloadDirectory, false);
                        unzipped = true;

                        using (ZipArchive archive = zipFile.GetZipArchive(localDownloadPath))
                        {
                            tmpList = archive.Entries.ToList();
                        }

                        // An archive holding a single .mmpk sets isMMPK, whose only effect is to
                        // hide the error message in the outer catch.
                        if (zipFileEntryList.Count == 1 && !string.IsNullOrEmpty(zipFileEntryList[0]))
                        {
                            string ext = Path.GetExtension(zipFileEntryList[0]);
                            if (!string.IsNullOrEmpty(ext) && ".mmpk".Equals(ext.ToLower()))
                            {
                                isMMPK = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On extraction failure the archive is deleted so it can be downloaded
                        // again. unzipped stays false, so nothing is moved.
                        EFMessenger.infoMsg("Error uncompressing " + Path.GetFileName(localDownloadPath) +
                            Environment.NewLine + "Deleting this problematic file, You have to redownload the region manually." + Environment.NewLine + "Error: " + ex.Message);
                        File.Delete(localDownloadPath);
                    }

                    // Install unzipped files...
                    if (unzipped)
                    {
                        string previousDirectory = string.Empty;
                        foreach (ZipArchiveEntry entry in tmpList)
                        {
                            string tmpx = Path.Combine(m_DownloadDirectory, entry.FullName);

                            // Entries whose names would resolve outside either directory are
                            // skipped.
                            if (!IsPathInsideDirectory(m_DownloadDirectory, tmpx) ||
                                !IsPathInsideDirectory(downloadFile.AppDirectory, Path.Combine(downloadFile.AppDirectory, entry.FullName)))
                            {
                                continue;
                            }

                            // Top-level file entries are moved one by one, while entries inside
                            // folders move their whole folder. For entries "data.gdb/a" and
                            // "data.gdb/b", the folder data.gdb moves once, and previousDirectory
                            // stops the second entry from moving it again.
                            if (Path.GetDirectoryName(entry.FullName) == string.Empty && !EFUtils.IsPathDirectory(tmpx))
                            {
                                // Get local path
                                string localPath = Path.Combine(downloadFile.AppDirectory, entry.FullName);

                                // Check if the local file already exists, and if so, move it or delete it to avoid an error.
                                if (File.Exists(localPath))
                                {
                                    // Before an existing geodatabase is replaced, its table data
                                    // is captured under its path for the stitcher. Dictionary.Add
                                    // throws if that path is already present, which ends in the
                                    // outer catch and a false result.
                                    if (ConfigManager.DownloadToolSettings.StitchGeodatabase)
                                    {
                                        GDBData tmpGDB = new GDBData(localPath);
                                        tmpGDB.TableData = GeodatabaseStitcher.Instance.GetGdbTableData(localPath, ConfigManager.DownloadToolSettings.UniqueIdentifierField);
                                        _gdbData.Add(localPath, tmpGDB);
                                    }

                                    // deleteExisting true removes the old file by renaming, then
                                    // deleting. False keeps it in the temp directory, named with
                                    // the original name, the current time as MMddyyyyHHmmss and
                                    // the extension.
                                    if (deleteExisting)
                                    {
                                        MoveAndDeleteFile(localPath);
                                    }
                                    else
                                    {
                                        string prevFile = Path.Combine(m_TempDirectory, Path.GetFileNameWithoutExtension(localPath) + DateTime.Now.ToString("MMddyyyyHHmmss") + Path.GetExtension(localPath));

                                        File.Move(localPath, prevFile);
                                    }
                                }
                                File.Move(Path.Combine(m_DownloadDirectory, entry.FullName), localPath);
                            }
                            else
                            {
                                string localLevelPath = Path.GetDirectoryName(entry.FullName);

                                // Check if this new directory already exists as previously changed, and if so, do nothing.
                                if (previousDirectory != localLevelPath)
                                {
                                    string localPath = Path.Combine(downloadFile.AppDirectory, localLevelPath);

                                    // Check if the local level directory already exists, and if so, move it or delete it to avoid an error.
                                    if (Directory.Exists(localPath))
                                    {
                                        if (deleteExisting)
                                        {
                                            MoveAndDeleteDirectory(localPath);
                                        }
                                        else
                                        {
                                            string prevDir = Path.Combine(m_TempDirectory, Path.GetFileName(localPath) + DateTime.Now.ToString("MMddyyyyHHmmss"));

                                            Directory.Move(localPath, prevDir);
                                        }
                                    }

                                    Directory.Move(Path.Combine(m_DownloadDirectory, localLevelPath), localPath);

                                    previousDirectory = localLevelPath;
                                }
                            }
                        }

                        // Mirror files get no processed record; their local copy's timestamp is
                        // compared directly.
                        if (!downloadFile.IsFromMirrorDirectory)
                        {
                            CreateProcessedFile(localDownloadPath);
                        }
                    }
                }
                else
                {
                    // Mirror files keep their relative URL path under the Data directory and are
                    // rejected if that path escapes it.
                    if (downloadFile.IsFromMirrorDirectory)
                    {
                        string locallyDownloadedDataFiles = EFUtils.GetAppDirectory("Data");
                        string uriRelativePath = uri.ToString().Replace(ConfigManager.DownloadToolSettings.DataDownloadUrl, string.Empty);
                        localSavePath = Path.Combine(locallyDownloadedDataFiles, uriRelativePath);

                        if (!IsPathInsideDirectory(locallyDownloadedDataFiles, localSavePath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        localSavePath = Path.Combine(downloadFile.AppDirectory, downloadFile.FileName);
                    }

                    if (File.Exists(localSavePath) && !deleteExisting)
                    {
                        string prevFile = Path.Combine(m_TempDirectory, Path.GetFileNameWithoutExtension(localSavePath) +
                            DateTime.Now.ToString("MMddyyyyHHmmss") + Path.GetExtension(localSavePath));

                        File.Move(localSavePath, prevFile);
                    }

                    // Each failure shows its message and asks whether to try again. Declining ends
                    // the loop without moving the file.
                    while (true)
                    {
                        try
                        {
                            if (File.Exists(localSavePath))
                            {
                                File.Delete(localSavePath);
                            }

                            // Mirror paths may contain subfolders that do not exist yet.
                            if (downloadFile.IsFromMirrorDirectory)
                            {
                                string parentDirectory = Path.GetDirectoryName(localSavePath);

                                if (!Directory.Exists(parentDirectory))
                                {
                                    Directory.CreateDirectory(parentDirectory);
                                }
                            }

                            File.Move(localDownloadPath, localSavePath);

                            if (!downloadFile.IsFromMirrorDirectory)
                            {
                                CreateProcessedFile(localDownloadPath);
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!await EFMessenger.yesNoMsg(ex.Message + Environment.NewLine + Environment.NewLine +
                                "Please close this document." + Environment.NewLine +
                                Environment.NewLine + "Try again?", "Error moving " + Path.GetFileName(localSavePath)))
                            {
                                localSavePath = null;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!isMMPK)
                {
                    EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error installing non-MMPK file.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes both paths and adds a trailing separator, so "/app/Download2/x" is not taken
        /// as inside "/app/Download". The comparison is ordinal and case-sensitive, and an empty
        /// base means the current directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        /// <summary>
        /// The directory is renamed to ".deleted" first, which frees the original name at once. A
        /// leftover ".deleted" folder from an earlier call is removed before the rename.
        /// </summary>
        private static void MoveAndDeleteDirectory(string destinationDirectory)
        {
            string temporaryDestinationDirectory = destinationDirectory + ".deleted";

            if (Directory.Exists(temporaryDestinationDirectory))
            {
                Directory.Delete(temporaryDestinationDirectory, true);
            }

            Directory.Move(destinationDirectory, temporaryDestinationDirectory);
            Directory.Delete(temporaryDestinationDirectory, true);
        }

        /// <summary>
        /// The same rename-then-delete for a single file; a leftover ".deleted" file is removed
        /// first.
        /// </summary>
        private static void MoveAndDeleteFile(string destinationFile)
        {
            String tempdest = destinationFile + ".deleted";
            if (File.Exists(tempdest))
            {
                File.Delete(tempdest);
            }
            File.Move(destinationFile, tempdest);
            File.Delete(tempdest);
        }

        /// <summary>
        /// Leaves a record in the processed directory under the downloaded file's name, and
        /// NewFileExists reads its write time as the installed version's date. A zip is emptied and
        /// moved there; other files get a new empty file that takes its write time from the given
        /// path.
        /// </summary>
        private void CreateProcessedFile(string filename)
        {
            try
            {
                var existingfile = new FileInfo(filename);
                string outputFilepath = Path.Combine(m_ProcessedDirectory, existingfile.Name);

                if (File.Exists(outputFilepath))
                {
                    File.Delete(outputFilepath);
                }

                if (filename.EndsWith(".zip"))
                {
                    // Move over all zip files...
                    var zipDate = File.GetLastWriteTime(filename);

                    // The archive's write time is read before it is emptied and moved, and written
                    // back on Android after the move.
                    m_DownloadManager.TruncateFile(filename); // Empty file...

                    File.Move(filename, outputFilepath);

                    if (Device.RuntimePlatform == "Android")
                    {
                        File.SetLastWriteTime(outputFilepath, zipDate);
                    }
                }
                else
                {
                    DateTime date = existingfile.LastWriteTime;

                    File.Create(outputFilepath).Close();
                    new FileInfo(outputFilepath).LastWriteTime = date;
                    if (Device.RuntimePlatform == "Android")
                    {
                        File.SetLastWriteTime(outputFilepath, File.GetLastWriteTime(filename));
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error creating processed file.");
            }
        }

        /// <summary>
        /// Stamps the downloaded file with the server's modified time. For a mirror file, that is
        /// the NewModifiedDate of the tracked entry whose Uri matches. Otherwise it is the row's
        /// NewModifiedDate, which throws into the catch when null.
        /// </summary>
        private void SetWriteTime(DownloadFile downloadFile, Uri uri)
        {
            try
            {
                FileInfo fi;

                if (downloadFile.IsFromMirrorDirectory)
                {
                    fi = new FileInfo(Path.Combine(m_DownloadDirectory, uri.ToString().Replace(ConfigManager.DownloadToolSettings.DataDownloadUrl, string.Empty)));

                    if (fi != null)
                    {
                        foreach (DownloadFileStatus dfs in downloadFile.DownloadingMirrorFiles)
                        {
                            if (dfs.Uri == uri)
                            {
                                fi.LastWriteTime = dfs.NewModifiedDate;
                            }

                        }
                    }
                }
                else
                {
                    fi = new FileInfo(Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadFile.FileToDownload)));
                    if (fi != null)
                    {
                        fi.LastWriteTime = (DateTime)downloadFile.NewModifiedDate;
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error setting the file write time.");
            }
        }

        /// <summary>
        /// Progress callback from the HTTP downloader and the incremental trackers. For a mirror
        /// row that owns the file, the row's percentage is weighted by size across all its tracked
        /// files: 40 MB done of 100 MB in total gives 40%. The search stops at the first mirror row
        /// that owns the file, or at the first non-mirror row whose flattened path matches.
        /// </summary>
        public void FileDownloadPercentageCallback(string filename, int percentage)
        {
            // Turn on the download animation
            EFEventManager.ToggleDownloadAnimation(this, true);

            lock (DownloadedFiles)
            {
                foreach (DownloadFile downloadedDataElement in DownloadedFiles)
                {
                    if (downloadedDataElement.IsFromMirrorDirectory)
                    {
                        bool found = false;
                        DownloadFileStatus fileStatus = null;
                        long totalFileSize = 0;
                        long totalFileSizeDownloaded = 0;

                        //We are purposely iterating from the bottom, this will make sure more recent uri's done first and added later
                        // are first to report progress
                        for (int i = downloadedDataElement.DownloadingMirrorFiles.Count - 1; i >= 0; i--)
                        {
                            fileStatus = downloadedDataElement.DownloadingMirrorFiles[i];

                            if (Path.Combine(m_DownloadDirectory, fileStatus.Filename) == filename) { found = true; fileStatus.Percentage = percentage; }

                            totalFileSize += fileStatus.Size;
                            totalFileSizeDownloaded += fileStatus.SizeDownloaded;
                        }

                        // Mirror rows that do not own this file are skipped without returning.
                        if (!found) { continue; }

                        if (totalFileSizeDownloaded != 0)
                        {
                            downloadedDataElement.Percentage = (int)((double)totalFileSizeDownloaded / (double)totalFileSize * 100);
                        }
                        else
                        {
                            downloadedDataElement.Percentage = 0;
                        }
                        return;
                    }
                    else
                    {
                        if (Path.Combine(m_DownloadDirectory, Path.GetFileName(downloadedDataElement.FileToDownload)) == filename)
                        {
                            downloadedDataElement.Percentage = percentage;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the files of REQUIRED packages. For each one that names a mirror directory, it
        /// adds one entry per file the server lists there, with FileToDownload set to the listed
        /// relative path.
        /// </summary>
        private async Task<List<DataDownloadFile>> GetRequiredDataFiles()
        {
            var requiredFilesFromConfig = ConfigManager.DownloadToolSettings.GetDataDownloadPackages().Where(d => d.PackageType.ToUpper() == "REQUIRED")
                                           .SelectMany(t => t.DataDownloadFiles).ToList();
            List<DataDownloadFile> requiredFilesFromMirrorDirectory = new List<DataDownloadFile>();

            //Check all required files, add missing ones from mirror directory
            foreach (var requiredFile in requiredFilesFromConfig.Where(f => !string.IsNullOrEmpty(f.MirrorDirectory)).Distinct().ToList())
            {
                List<KeyValuePair<string, DateTime>> remoteFiles = await EFHttp.DirHttp(ConfigManager.DownloadToolSettings.DataDownloadUrl, requiredFile.MirrorDirectory);

                foreach (KeyValuePair<string, DateTime> remoteFile in remoteFiles)
                {
                    string locallyDownloadedFile = Path.Combine(EFUtils.GetAppDirectory("Data"), remoteFile.Key);

                    requiredFilesFromMirrorDirectory.Add(new DataDownloadFile { FileName = Path.GetFileName(remoteFile.Key), MirrorDirectory = requiredFile.MirrorDirectory, FileToDownload = remoteFile.Key, Label = requiredFile.Label, AppDirectory = requiredFile.AppDirectory, PackageType = requiredFile.PackageType });
                }
            }

            return requiredFilesFromConfig.Union(requiredFilesFromMirrorDirectory).ToList();
        }

        /// <summary>
        /// Rebuilds the grid from the configuration. REQUIRED packages stay out of the grid, but
        /// their files get PackageType stamped, which routes them to the required queue in
        /// EnqueueFileForDownload. Settings are loaded or created, and status is set, before the
        /// PropertyChanged handlers are attached, so applying saved CheckForUpdates flags does not
        /// trigger a save.
        /// </summary>
        private void LoadDataDownloadPackages()
        {
            try
            {
                // Cleared first, so a repeated load starts again from the configuration.
                DownloadPackages.Clear();

                foreach (DataDownloadPackage ddp in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                {
                    // DownloadEnabled follows the connectivity rule: connected, and either allowed
                    // on cellular or not on cellular.
                    DownloadPackageSettings dps = new DownloadPackageSettings() { PackageName = ddp.PackageName, PackageType = ddp.PackageType, FullExtent = ddp.FullExtent, AvailableOnCellular = ddp.AvailableOnCellular, CheckForUpdates = false, DownloadCount = 0, DownloadCountVisible = false, DataDownloadFiles = ddp.DataDownloadFiles, DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular)) };
                    if (dps.PackageType.ToUpper() != "REQUIRED")
                    {
                        // Required packages don't show up in the grid
                        lock (DownloadPackages)
                        {
                            DownloadPackages.Add(dps);
                        }
                    }
                    else
                    {
                        foreach (DataDownloadFile df in ddp.DataDownloadFiles)
                        {
                            df.PackageType = ddp.PackageType;
                        }
                    }
                }

                if (File.Exists(_newDataDownloadSettingsFileName))
                {
                    LoadDataDownloadSettings();
                }
                else
                {
                    CreateDataDownloadSettings();
                }

                SetPackageStatus();

                lock (DownloadPackages)
                {
                    foreach (DownloadPackageSettings ddp in DownloadPackages)
                    {
                        ddp.PropertyChanged += DownloadPackageSettings_PropertyChanged;
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error loading data download packages.");
            }
        }

        /// <summary>
        /// FullExtent is read as four comma-separated numbers passed in order to the Envelope
        /// constructor (xMin, yMin, xMax, yMax) in the map's spatial reference, so "10,20,30,40"
        /// gives that box. Malformed or short values are silenced.
        /// </summary>
        private void FlashPackage()
        {
            try
            {
                if (SelectedDownloadPackage == null || string.IsNullOrEmpty(SelectedDownloadPackage.FullExtent))
                {
                    return;
                }

                EFUtils.FlashGraphic(new Graphic(new Envelope(Convert.ToDouble(SelectedDownloadPackage.FullExtent.Split(',')[0]),
                                                              Convert.ToDouble(SelectedDownloadPackage.FullExtent.Split(',')[1]),
                                                              Convert.ToDouble(SelectedDownloadPackage.FullExtent.Split(',')[2]),
                                                              Convert.ToDouble(SelectedDownloadPackage.FullExtent.Split(',')[3]),
                                                              ApplicationManager.MainMap.SpatialReference)));
            }
            catch { } // Silenced
        }

        /// <summary>
        /// Called every two seconds by the status timer, and also from DownloadPackage, package
        /// loading and connectivity changes. Checks in order: a .PackageDownloading marker or the
        /// Downloading flag, then .PackageMarkedForDeletion, then .PackagePendingInstall, then the
        /// files on disk. Each state also sets DownloadEnabled and DeleteEnabled.
        /// </summary>
        private void SetPackageStatus()
        {
            lock (DownloadPackages)
            {
                foreach (DownloadPackageSettings ddp in DownloadPackages)
                {
                    ddp.Status = string.Empty;

                    // Is the package being downloaded?
                    if (File.Exists(Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackageDownloading")) || ddp.Downloading)
                    {
                        ddp.Status = (ApplicationManager.ConnectedToInternet ? "Downloading" : "Waiting for internet");
                        ddp.DownloadEnabled = false;
                        ddp.DeleteEnabled = false;
                    }
                    else if (File.Exists(Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackageMarkedForDeletion")))
                    {
                        ddp.Status = "Marked for deletion";
                        ddp.DownloadEnabled = false;
                        ddp.DeleteEnabled = false;
                    }
                    else if (File.Exists(Path.Combine(m_DownloadDirectory, ddp.PackageName + ".PackagePendingInstall")))
                    {
                        ddp.Status = "Pending installation";
                        ddp.DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular));
                        ddp.DeleteEnabled = true;
                    }
                    else
                    {
                        // A mirror file needs a non-empty local directory, which is created here
                        // when missing, and the loop then goes on to the next file. The first
                        // non-mirror file decides the status alone, since both of its branches
                        // break.
                        foreach (DataDownloadFile df in ddp.DataDownloadFiles)
                        {
                            if (df.IsFromMirrorDirectory)
                            {
                                string localDataDirectory = Path.Combine(EFUtils.GetAppDirectory("Data"), df.MirrorDirectory);

                                if (!Directory.Exists(localDataDirectory))
                                {
                                    Directory.CreateDirectory(localDataDirectory);
                                }

                                if (Directory.EnumerateFileSystemEntries(localDataDirectory).Any())
                                {
                                    continue;
                                }
                                else
                                {
                                    ddp.Status = "Not downloaded";
                                    ddp.DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular));
                                    ddp.DeleteEnabled = false;
                                    break;
                                }
                            }
                            else
                            {
                                string localAppDirectory = EFUtils.GetAppDirectory(df.AppDirectory);
                                string localFileExists = string.Empty;
                                // Zip packages are checked through their processed record, because
                                // the archive contents are extracted under their own names.
                                if (ddp.PackageType.ToLower() == "zip")
                                {
                                    localFileExists = Path.Combine(m_ProcessedDirectory, Path.GetFileName(df.FileToDownload));
                                }
                                else
                                {
                                    localFileExists = Path.Combine(localAppDirectory, Path.GetFileName(df.FileName));
                                }

                                //explicity detemine if a directory exists (for GDB filepaths) or a file exists

                                if (!(File.Exists(localFileExists) || Directory.Exists(localFileExists)))
                                {
                                    ddp.Status = "Not downloaded";
                                    ddp.DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular));
                                    ddp.DeleteEnabled = false;
                                    break;
                                }
                                else
                                {
                                    ddp.Status = "Installed";
                                    ddp.DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular));
                                    ddp.DeleteEnabled = true;
                                    break;
                                }
                            }
                        }

                        // A package whose mirror directories all had content ends here as
                        // Installed.
                        if (ddp.Status != "Not downloaded")
                        {
                            ddp.Status = "Installed";
                            ddp.DownloadEnabled = ((ApplicationManager.ConnectedToInternet) && (ddp.AvailableOnCellular || !IsCurrentConnectionCellular));
                            ddp.DeleteEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds status rows for files that are already on disk, fully downloaded or partly
        /// downloaded. Mirror rows are added only for non-REQUIRED packages with local content.
        /// SetPackageStatus, run earlier by LoadDataDownloadPackages, created any missing mirror
        /// directories of grid packages, so enumerating them here does not throw.
        /// </summary>
        private void DisplayDownloadedFiles()
        {
            try
            {
                foreach (DataDownloadPackage ddp in ConfigManager.DownloadToolSettings.DataDownloadPackages)
                {
                    foreach (DataDownloadFile df in ddp.DataDownloadFiles)
                    {
                        if (df.IsFromMirrorDirectory)
                        {
                            // Can't display required files
                            if (ddp.PackageType.ToUpper() != "REQUIRED")
                            {
                                var locallyDownloadedDataFiles = EFUtils.GetAppDirectory("Data");
                                bool localDirectoryExists = Directory.EnumerateFileSystemEntries(Path.Combine(locallyDownloadedDataFiles, df.MirrorDirectory)).Any();
                                if (localDirectoryExists)
                                {
                                    lock (DownloadedFiles)
                                    {
                                        DownloadedFiles.Add(new DownloadFile { Label = df.Label, FileName = df.FileName, Downloaded = localDirectoryExists, Percentage = localDirectoryExists ? 100 : 0, AppDirectory = locallyDownloadedDataFiles, FileToDownload = df.FileToDownload });
                                    }
                                }
                            }
                        }
                        else
                        {
                            string localAppDirectory = EFUtils.GetAppDirectory(df.AppDirectory);
                            bool localFileExists = File.Exists(Path.Combine(localAppDirectory, df.FileName));
                            bool localTempFileExists = File.Exists(Path.Combine(m_DownloadDirectory, Path.GetFileName(df.FileToDownload) + ".FileDownloading"));
                            string tempFile = Path.Combine(m_DownloadDirectory, Path.GetFileName(df.FileToDownload));
                            // A download counts as finished only when it has no marker. With a
                            // marker and nothing installed: Downloaded false and 0%. With a
                            // download file and no marker: true and 100%. With only the installed
                            // file: also 100%.
                            bool tempFileExists = !localTempFileExists && File.Exists(tempFile);

                            if (localTempFileExists || tempFileExists || localFileExists)
                            {
                                bool foundFile = false;
                                lock (DownloadedFiles)
                                {
                                    foreach (DownloadFile downloadedfile in DownloadedFiles)
                                    {
                                        if (downloadedfile.AppDirectory == localAppDirectory && downloadedfile.FileName == df.FileName)
                                        {
                                            foundFile = true;
                                            break;
                                        }
                                    }
                                }

                                if (foundFile == false)
                                {
                                    lock (DownloadedFiles)
                                    {
                                        DownloadedFiles.Add(new DownloadFile
                                        {
                                            Label = df.Label,
                                            FileName = df.FileName,
                                            Downloaded = tempFileExists || localFileExists,
                                            Percentage = (!localTempFileExists && (tempFileExists || localFileExists)) ? 100 : 0,
                                            AppDirectory = localAppDirectory,
                                            FileToDownload = df.FileToDownload
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error displaying downloaded files.");
            }
        }

        /// <summary>
        /// Shows the first-use message, fixes the check interval, sets up incremental tracking and
        /// starts both timers, then resumes work left from the last run. Each .PackageDownloading
        /// marker restarts its package through DownloadPackage; these calls are async void and run
        /// side by side. When no such marker was found, each leftover .FileStitching marker
        /// triggers a restitch of its master.
        /// </summary>
        private async Task ConfigureDownloadTool(bool firstTimeUse)
        {
            try
            {
                if (!ConfigManager.DownloadToolSettings.Visible)
                {
                    return;
                }

                if (firstTimeUse)
                {
                    await EFMessenger.infoMsg("This appears to be your first time using BrameNex.\n\nPlease select your data regions for automatic/manual updating in the Download Tool ...");
                }

                if (ConfigManager.DownloadToolSettings.CheckForUpdatesIntervalSeconds <= 0)
                {
                    // Invalid, when not set
                    ConfigManager.DownloadToolSettings.CheckForUpdatesIntervalSeconds = DefaultCheckForUpdatesIntervalSeconds;
                }

                SetUpIncrementalData();

                // Start timer to check for updates
                StartCheckForUpdatesTimer();

                // Start the status update timer
                StartStatusUpdateTimer();

                if (!firstTimeUse)
                {
                    RestartDownload = false;
                    // The marker's file name without its extension is the package name:
                    // "East.PackageDownloading" resumes "East".
                    string[] packageMarkerFiles = Directory.GetFiles(m_DownloadDirectory, "*.PackageDownloading");
                    foreach (string packageMarkerFile in packageMarkerFiles)
                    {
                        RestartDownload = true;
                        // Continue downloading the package that was left off with...
                        DownloadPackage(Path.GetFileNameWithoutExtension(packageMarkerFile));
                    }

                    if (!RestartDownload)
                    {
                        // Last minute attempt to finish the stitching
                        string[] stitchedTempFiles = Directory.GetFiles(m_DownloadDirectory, "*.FileStitching");

                        for (int i = 0; i < stitchedTempFiles.Length; i++)
                        {
                            var packageStitching = stitchedTempFiles[i];
                            List<DataDownloadPackage> dataDownloadPackages = ConfigManager.DownloadToolSettings.GetDataDownloadPackages();
                            foreach (DataDownloadPackage p in dataDownloadPackages)
                            {
                                // Matches the marker by name: "master.geodatabase.FileStitching"
                                // loses its last extension and is compared, upper-cased, with the
                                // file name of each StitchMasterFile. The first package with a
                                // match is restitched, and the package loop then stops.
                                List<DataDownloadFile> files = p.DataDownloadFiles.Where(f => !string.IsNullOrEmpty(f.StitchMasterFile) && Path.GetFileName(f.StitchMasterFile).ToUpper() == Path.GetFileNameWithoutExtension(packageStitching).ToUpper()).ToList();
                                if (files.Count > 0)
                                {
                                    DataDownloadFile ddf = files[0];

                                    bool isMMPK = IsMMPK(ddf.StitchMasterFile);

                                    if (isMMPK)
                                    {
                                        List<string> possibleStitchGeodatabases = new List<string>();
                                        possibleStitchGeodatabases.AddRange(await GetStitchGeodatabasesFromMMPKAsync(ddf.StitchMasterFile));

                                        foreach (string possibleSG in possibleStitchGeodatabases)
                                        {
                                            await StitchGeodatabases(ddf.StitchMasterFile, isMMPK, possibleSG, possibleStitchGeodatabases, true);
                                        }

                                        DelayInstallStitchedMMPK(possibleStitchGeodatabases, ddf.StitchMasterFile);
                                    }
                                    else
                                    {
                                        await StitchGeodatabases(ddf.StitchMasterFile, isMMPK);
                                    }

                                    // InstallRequired.txt is written once no stitch marker is
                                    // left.
                                    if (AllStitchingCompleted())
                                    {
                                        File.Create(Path.Combine(m_DownloadDirectory, "InstallRequired.txt")).Close();
                                        await EFMessenger.infoMsg("Please reload BrameNex to install downloaded data files ...");
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error configuring download tool.");
            }
        }

        /// <summary>
        /// Only true flags are applied, so packages absent from the file keep CheckForUpdates
        /// false. For a package whose flag is applied and whose first file is mirrored, the local
        /// file's date is shown as PackageDate.
        /// </summary>
        private void LoadDataDownloadSettings()
        {
            try
            {
                using (FileStream stream = new FileStream(_newDataDownloadSettingsFileName, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DataDownloadSettings));

                    DataDownloadSettings downloadSettings = (DataDownloadSettings)serializer.Deserialize(stream);

                    foreach (DataDownloadPackageSetting download in downloadSettings.DataDownloadPackageSettings)
                    {
                        if (download.AutomaticallyCheckForUpdates)
                        {
                            lock (DownloadPackages)
                            {
                                foreach (DownloadPackageSettings packageSettings in DownloadPackages)
                                {
                                    if (download.PackageName == packageSettings.PackageName)
                                    {
                                        packageSettings.CheckForUpdates = true;

                                        // Just initialize and display the local modified date for a mirror file.
                                        DataDownloadFile ddf = packageSettings.DataDownloadFiles[0];

                                        if (ddf.IsFromMirrorDirectory)
                                        {
                                            string localFile = Path.Combine(EFUtils.GetAppDirectory(ddf.AppDirectory), ddf.FileName);
                                            if (File.Exists(localFile))
                                            {
                                                FileInfo fi = new FileInfo(localFile);
                                                // In a custom format, "/" is replaced by the current
                                                // culture's date separator.
                                                packageSettings.PackageDate = fi.LastWriteTime.ToString("MM/dd/yy");
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error loading data download settings.");
            }
        }

        /// <summary>
        /// Writes the current CheckForUpdates flag of every grid package, replacing the whole file.
        /// Called on first use and whenever a flag changes.
        /// </summary>
        private void CreateDataDownloadSettings()
        {
            try
            {
                DataDownloadSettings dataDownloadSettings = new DataDownloadSettings();
                dataDownloadSettings.DataDownloadPackageSettings = new List<DataDownloadPackageSetting>();

                lock (DownloadPackages)
                {
                    foreach (DownloadPackageSettings packageSettings in DownloadPackages)
                    {
                        dataDownloadSettings.DataDownloadPackageSettings.Add(new DataDownloadPackageSetting
                        {
                            PackageName = packageSettings.PackageName,
                            AutomaticallyCheckForUpdates = packageSettings.CheckForUpdates
                        });
                    }
                }

                if (File.Exists(_newDataDownloadSettingsFileName))
                {
                    File.Delete(_newDataDownloadSettingsFileName);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(DataDownloadSettings));
                using (StreamWriter file = new StreamWriter(_newDataDownloadSettingsFileName))
                {
                    serializer.Serialize(file, dataDownloadSettings);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error creating data download settings.");
            }
        }

        /// <summary>
        /// Flips the flag, and the PropertyChanged handler then saves the settings. An unknown name
        /// throws into the catch.
        /// </summary>
        public void ToggleCheckForUpdates(Object parameter)
        {
            try
            {
                lock (DownloadPackages)
                {
                    DownloadPackageSettings packageSettings = DownloadPackages.FirstOrDefault(d => d.PackageName == parameter.ToString());
                    packageSettings.CheckForUpdates = !packageSettings.CheckForUpdates;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error toggling check for updates flag.");
            }
        }

        /// <summary>
        /// Counts newer files for every package with CheckForUpdates on and updates its badge. With
        /// automatic downloads on, a package that has new files and is idle and enabled is
        /// downloaded. The packages are copied under the lock because the loop awaits, and C# does
        /// not allow await inside a lock block.
        /// </summary>
        public async Task<bool> CheckForUpdates()
        {
            if (RestartRequired)
            {
                return false;
            }

            _m_StopCheckForUpdatesTimer = true;

            List<string> newFilesToDownload = new List<string>();
            ICollection<DownloadPackageSettings> copyPackages = null;

            lock (DownloadPackages)
            {
                copyPackages = DownloadPackages.ToList();
            }

            foreach (DownloadPackageSettings packageSettings in copyPackages)
            {
                if (packageSettings.CheckForUpdates)
                {
                    foreach (DataDownloadPackage dataDownloadPackage in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                    {
                        if (dataDownloadPackage.PackageName == packageSettings.PackageName)
                        {
                            packageSettings.DownloadEnabled = ApplicationManager.ConnectedToInternet && (dataDownloadPackage.AvailableOnCellular || !IsCurrentConnectionCellular);

                            int downloadCount = 0;
                            foreach (DataDownloadFile dataDownloadFile in dataDownloadPackage.DataDownloadFiles)
                            {
                                // Check for incremental master geodatabase
                                if (dataDownloadFile.Incremental)
                                {
                                    // Incremental counts change only the package badge. The global
                                    // indicator below counts newFilesToDownload, which incremental
                                    // files never enter.
                                    downloadCount += await IncrementalUpdatesAvailable(packageSettings, dataDownloadFile);
                                }
                                else
                                {
                                    if (dataDownloadFile.IsFromMirrorDirectory)
                                    {
                                        List<KeyValuePair<string, DateTime>> remoteFiles = await EFHttp.DirHttp(ConfigManager.DownloadToolSettings.DataDownloadUrl, dataDownloadFile.MirrorDirectory);

                                        foreach (KeyValuePair<string, DateTime> remoteFile in remoteFiles)
                                        {
                                            string locallyDownloadedFile = Path.Combine(EFUtils.GetAppDirectory("Data"), remoteFile.Key);
                                            if (NewMirrorFileExists(locallyDownloadedFile, remoteFile.Key, remoteFile.Value))
                                            {
                                                newFilesToDownload.Add(remoteFile.Key);
                                                downloadCount += 1;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if ((await NewFileExists(dataDownloadFile)) != null)
                                        {
                                            // A file already fully downloaded and waiting for
                                            // install is not counted again.
                                            if (NewFileDownloaded(dataDownloadFile) == false)
                                            {
                                                if (!newFilesToDownload.Contains(dataDownloadFile.FileToDownload))
                                                {
                                                    newFilesToDownload.Add(dataDownloadFile.FileToDownload);
                                                }
                                                downloadCount += 1;
                                            }
                                        }
                                    }
                                }
                            }

                            packageSettings.DownloadCount = downloadCount;
                            packageSettings.DownloadCountText = SetOverlayCountText(downloadCount);
                            packageSettings.DownloadCountVisible = (packageSettings.DownloadCount > 0);

                            // Example: with 2 new files, automatic downloads on, and the package
                            // idle and enabled, DownloadPackage is started without being awaited.
                            if ((downloadCount > 0) && (ConfigManager.DownloadToolSettings.AutomaticDownloads) && !packageSettings.Downloading && packageSettings.DownloadEnabled)
                            {
                                DownloadPackage(dataDownloadPackage.PackageName);
                            }
                        }
                    }
                }
                else
                {
                    // Packages with checking off get a cleared, hidden badge.
                    packageSettings.DownloadCount = 0;
                    packageSettings.DownloadCountVisible = false;
                }
            }

            Events.EFEventManager.UpdateDownloadCountIndicator(this, newFilesToDownload.Count());

            _m_StopCheckForUpdatesTimer = false;

            return true;
        }

        /// <summary>
        /// Returns the server's modified time when it differs from the installed version's date and
        /// the download directory does not already hold a copy stamped with it. The installed date
        /// comes from the local file for mirror data and from the processed record otherwise.
        /// Returns null when offline, when the server gives DateTime.MinValue, or when nothing is
        /// newer.
        /// </summary>
        private async Task<DateTime?> NewFileExists(DataDownloadFile dataDownloadFile)
        {
            if (ApplicationManager.ConnectedToInternet)
            {
                DateTime uriLastModifiedDate = await EFHttp.GetHttpLastModifiedDate(new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + dataDownloadFile.FileToDownload));
                DateTime processedFileLastModifiedDate;

                if (dataDownloadFile.IsFromMirrorDirectory)
                {
                    // Forward slashes in the relative path are turned into backslashes.
                    string locallyDownloadedFile = Path.Combine(EFUtils.GetAppDirectory(dataDownloadFile.AppDirectory), dataDownloadFile.FileToDownload.Replace("/", "\\"));
                    processedFileLastModifiedDate = GetLocalLastWriteTime(locallyDownloadedFile);
                }
                else
                {
                    string localProcessedFilepath = Path.Combine(m_ProcessedDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));
                    processedFileLastModifiedDate = GetLocalLastWriteTime(localProcessedFilepath);
                }

                // A missing local file reports the fixed placeholder time .NET gives for absent
                // files. That differs from a real server date, so the file counts as new.
                if (uriLastModifiedDate != DateTime.MinValue && uriLastModifiedDate != processedFileLastModifiedDate)
                {
                    if (File.Exists(Path.Combine(m_DownloadDirectory, dataDownloadFile.FileToDownload)))
                    {
                        string localDownloadFilepath = Path.Combine(m_DownloadDirectory, dataDownloadFile.FileToDownload);
                        DateTime localDownloadLastModifiedDate = GetLocalLastWriteTime(localDownloadFilepath);

                        if (localDownloadLastModifiedDate != uriLastModifiedDate)
                        {
                            return uriLastModifiedDate;
                        }
                    }
                    else
                    {
                        return uriLastModifiedDate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same test as NewFileExists for a mirror file whose server time came from the
        /// directory listing. True when the local copy's time differs and the download directory
        /// has either no copy or one with a different time.
        /// </summary>
        private bool NewMirrorFileExists(string mirrorFile, string fileToDownload, DateTime uriLastModifiedTime)
        {
            // Get local date
            DateTime processedFileLastModifiedDate = GetLocalLastWriteTime(mirrorFile);

            if (uriLastModifiedTime != processedFileLastModifiedDate)
            {
                if (File.Exists(Path.Combine(m_DownloadDirectory, Path.GetFileName(fileToDownload))))
                {
                    string localDownloadFilepath = Path.Combine(m_DownloadDirectory, Path.GetFileName(fileToDownload));
                    DateTime localDownloadLastModifiedDate = GetLocalLastWriteTime(localDownloadFilepath);

                    if (localDownloadLastModifiedDate != uriLastModifiedTime)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Complete means the download file exists without a .FileDownloading marker.
        /// </summary>
        private bool NewFileDownloaded(DataDownloadFile dataDownloadFile)
        {
            string localDownloadFilepath = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));
            string localDownloadFilempathIng = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload + ".FileDownloading"));

            return (File.Exists(localDownloadFilepath) && !File.Exists(localDownloadFilempathIng));
        }

        /// <summary>
        /// Returns local time. A missing file gives the .NET placeholder time rather than an
        /// exception.
        /// </summary>
        private DateTime GetLocalLastWriteTime(string filePath)
        {
            FileInfo fi = new FileInfo(filePath);
            return fi.LastWriteTime;
        }

        /// <summary>
        /// Saves the settings when a package's CheckForUpdates changes. Selecting the package also
        /// flashes its extent, and turning checks off hides its badge.
        /// </summary>
        private void DownloadPackageSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CheckForUpdates")
            {
                // Save the package settings
                DownloadPackageSettings packageSettings = sender as DownloadPackageSettings;

                lock (DownloadPackages)
                {
                    SelectedDownloadPackage = DownloadPackages.FirstOrDefault(d => d.PackageName == packageSettings.PackageName);
                }

                if (!SelectedDownloadPackage.CheckForUpdates)
                {
                    SelectedDownloadPackage.DownloadCountVisible = false;
                }

                CreateDataDownloadSettings();
            }
        }

        /// <summary>
        /// Prepares and queues one file. It skips URIs already in flight, resolves and guards the
        /// local path, writes the operating-company marker, removes a stale stitched geodatabase
        /// master, and creates or renews the .FileDownloading marker. It then resumes a partial
        /// file, installs a complete mirror file, or queues a fresh download. The finally block
        /// clears QueueingNewStitchFile on every exit.
        /// </summary>
        public async Task DownloadFile(DataDownloadFile dataDownloadFile, DownloadFile downloadFile, DateTime lastModifiedDate, bool downloadOnCellular = true)
        {
            try
            {
                Uri uri = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + dataDownloadFile.FileToDownload);

                // Make sure this file isn't already being downloaded...
                if (m_FilesDownloading != null && m_FilesDownloading.Any())
                {
                    lock (m_FilesDownloading)
                    {
                        foreach (Uri downloading in m_FilesDownloading)
                        {
                            if (downloading != null && downloading.AbsoluteUri == uri.ToString())
                            {
                                return;
                            }
                        }
                    }
                }

                // reset percentage downloaded
                downloadFile.Percentage = 0;

                string localPath;
                if (dataDownloadFile.IsFromMirrorDirectory)
                {
                    localPath = Path.Combine(m_DownloadDirectory, dataDownloadFile.FileToDownload);

                    if (!IsPathInsideDirectory(m_DownloadDirectory, localPath))
                    {
                        return;
                    }
                }
                else
                {
                    localPath = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));
                }
                string localPathMarker = localPath + ".FileDownloading";

                // Mark the operating company the data is downloaded for
                string operatingCompanyFile = Path.Combine(m_DownloadDirectory, ConfigManager.OperatingCompany + ".OperatingCompany");
                // FilesToInstall skips this marker, so its presence alone does not trigger an
                // install prompt.
                if (!File.Exists(operatingCompanyFile))
                {
                    File.Create(operatingCompanyFile).Close();
                }

                // A new file for a master makes the previously stitched geodatabase master in the
                // download directory stale. .mmpk masters are left in place.
                if (!string.IsNullOrWhiteSpace(dataDownloadFile.StitchMasterFile))
                {
                    string stitchFile = Path.Combine(m_DownloadDirectory, dataDownloadFile.StitchMasterFile);
                    if (File.Exists(stitchFile))
                    {
                        string ext = Path.GetExtension(stitchFile);
                        if (string.IsNullOrEmpty(ext) || !".mmpk".Equals(ext.ToLower()))
                        {
                            File.Delete(stitchFile);
                        }
                    }
                }


                // Need to make sure we download the newest...
                //If marker file already exists, the last modified date of the file intended to be downloaded will be checked
                if (File.Exists(localPathMarker))
                {
                    var markerDateTime = GetLocalLastWriteTime(localPathMarker);

                    // If the marker and the server have the same time, the partial file belongs to
                    // this version and can be resumed. A different time discards both files and
                    // starts over with a new marker.
                    if (lastModifiedDate != markerDateTime)
                    {
                        // Delete the incomplete download...
                        File.Delete(localPathMarker);

                        // Delete the newer incomplete download...
                        if (File.Exists(localPath)) { File.Delete(localPath); }

                        CreateFileMarker(localPath, lastModifiedDate);
                    }
                }
                else
                {
                    CreateFileMarker(localPath, lastModifiedDate);
                }

                if (File.Exists(localPath))
                {
                    long localFileSize = EFUtils.GetLocalFileSize(localPath);

                    long uriFileSize = await EFHttp.GetHttpFileSize(uri);

                    // A smaller local file resumes from its current length: 25 MB of 100 MB queues
                    // the rest and reports 25%.
                    if (localFileSize < uriFileSize)
                    {
                        // adding complete SizeDownloaded on initial add
                        if (dataDownloadFile.IsFromMirrorDirectory)
                        {
                            downloadFile.DownloadingMirrorFiles.Add(new DownloadFileStatus()
                            {
                                Filename = dataDownloadFile.FileToDownload,
                                Size = uriFileSize,
                                Percentage = (int)(((double)localFileSize / (double)uriFileSize) * 100),
                                Uri = uri,
                                NewModifiedDate = lastModifiedDate
                            });
                        }
                        else
                        {
                            downloadFile.NewModifiedDate = lastModifiedDate;
                        }

                        await EnqueueFileForDownload(uri, uriFileSize, localPath, localFileSize, downloadFile, dataDownloadFile, downloadOnCellular);
                        return;
                    }
                    else
                    {
                        //This clause isn't reached unless it is mirror file, since non-mirror file's local and remote
                        //files sizes are checked prior to download calling this method
                        if (dataDownloadFile.IsFromMirrorDirectory)
                        {
                            // A complete mirror file is installed now, without going through the
                            // queue.
                            if (string.IsNullOrEmpty(downloadFile.FileToDownload))
                            {
                                downloadFile.FileToDownload = dataDownloadFile.FileToDownload;
                            }

                            await InstallFile(downloadFile, true, uri);
                        }
                    }
                }
                else
                {
                    long httpFileSize = await EFHttp.GetHttpFileSize(uri);

                    // adding complete but haven't downloaded
                    if (dataDownloadFile.IsFromMirrorDirectory && !downloadFile.DownloadingMirrorFiles.Exists(d => d.Filename == dataDownloadFile.FileToDownload))
                    {
                        // A mirror file not yet tracked gets an entry at 0%; otherwise the row's
                        // NewModifiedDate is set.
                        downloadFile.DownloadingMirrorFiles.Add(new DownloadFileStatus()
                        {
                            Filename = dataDownloadFile.FileToDownload,
                            Size = httpFileSize,
                            Percentage = 0,
                            Uri = uri,
                            NewModifiedDate = lastModifiedDate
                        });
                    }
                    else
                    {
                        downloadFile.NewModifiedDate = lastModifiedDate;
                    }

                    await EnqueueFileForDownload(uri, httpFileSize, localPath, 0, downloadFile, dataDownloadFile, downloadOnCellular);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error downloading files.");
            }
            finally
            {
                QueueingNewStitchFile = false;
            }
        }

        /// <summary>
        /// Routes the file to the required queue or the general queue. Its URI is added to the
        /// in-flight list at once so duplicate checks see it, and the queue is started only when no
        /// download is running.
        /// </summary>
        private async Task EnqueueFileForDownload(Uri uri, long httpFileSize, string outputFilePath, long localFileSize, DownloadFile downloadFile, DataDownloadFile dataDownloadFile, bool downloadOnCellular = true)
        {
            QueuedDownloadFile qdf = new QueuedDownloadFile() {
                FileUri = uri, HttpFileSize = httpFileSize, LocalFileSize = localFileSize, OutputFilePath = outputFilePath,
                FileToDownload = downloadFile, FileDataToDownload = dataDownloadFile, DownloadOnCellular = downloadOnCellular
            };

            if (dataDownloadFile.PackageType != null && dataDownloadFile.PackageType.ToUpper() == "REQUIRED")
            {
                _requiredDataDownloadQueue.Enqueue(qdf);
            }
            else
            {
                _nonRequiredFileDownloadQueue.Enqueue(qdf);
            }

            lock (m_FilesDownloading)
            {
                m_FilesDownloading.Add(uri);
            }

            if (!_fileDownloading)
            {
                await DequeueFileForDownload();
            }
        }

        /// <summary>
        /// Takes required files first. DownloadHttpFile is started but not awaited, so this task
        /// completes without waiting for the download. The next dequeue comes from the end of
        /// DownloadHttpFile, and with both queues empty the chain stops.
        /// </summary>
        private async Task DequeueFileForDownload()
        {
            QueuedDownloadFile fileToDL = null;

            if (_requiredDataDownloadQueue.Count > 0)
            {
                fileToDL = _requiredDataDownloadQueue.Dequeue();
            }
            else if (_nonRequiredFileDownloadQueue.Count > 0)
            {
                fileToDL = _nonRequiredFileDownloadQueue.Dequeue();
            }

            if (fileToDL != null)
            {
                DownloadHttpFile(fileToDL.FileUri, fileToDL.HttpFileSize, fileToDL.OutputFilePath, fileToDL.LocalFileSize,
                    fileToDL.FileToDownload, fileToDL.FileDataToDownload, fileToDL.DownloadOnCellular);
            }
        }

        /// <summary>
        /// Checks stitch-bound files only. For an incremental file with a tracker, that tracker's
        /// answer is returned at once, even when it is false. Other files return true at the first
        /// one the server has newer.
        /// </summary>
        private async Task<bool> PackageHasNewFileToDownloadAndStitch(string packageName)
        {
            foreach (DataDownloadPackage dataDownloadPackage in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                if (dataDownloadPackage.PackageName == packageName)
                {
                    foreach (DataDownloadFile df in dataDownloadPackage.DataDownloadFiles)
                    {
                        if (!string.IsNullOrWhiteSpace(df.StitchMasterFile))
                        {
                            if (df.Incremental)
                            {
                                if (IncrementalTrackingData.TryGetValue(dataDownloadPackage.PackageName, out var incrementalTracking) &&
                                    incrementalTracking.ClientTrackingData.TryGetValue(df.Label, out var clientData))
                                {
                                    return await clientData.NewFileToDownload();
                                }
                            }
                            else if ((await NewFileExists(df)) != null)
                            {
                                return true;
                            }
                        }
                    }

                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// True when a stitch-bound file of the package, whole or partial, is in the download
        /// directory. The server is not contacted.
        /// </summary>
        private bool IsPackageDownloadingStitchFile(string packageName)
        {
            foreach (DataDownloadPackage dataDownloadPackage in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                if (dataDownloadPackage.PackageName == packageName)
                {
                    foreach (DataDownloadFile df in dataDownloadPackage.DataDownloadFiles)
                    {
                        if (!string.IsNullOrWhiteSpace(df.StitchMasterFile) && File.Exists(Path.Combine(m_DownloadDirectory, Path.GetFileName(df.FileToDownload))))
                        {
                            return true;
                        }
                    }

                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// For every required file, rebuilds its status row from what is on disk, then asks the
        /// server and starts DownloadFile, without awaiting it, when something is newer. The
        /// cellular flag comes from the parent REQUIRED package, found by file name or else by
        /// mirror directory; when no package is found, the flag is false.
        /// </summary>
        private async Task LoadRequiredDataFiles()
        {
            try
            {
                foreach (var dataDownloadFile in await GetRequiredDataFiles())
                {
                    //Get the parent package to determine if this is in mirroredfile directory
                    var requiredDataDownloadPackage = ConfigManager.DownloadToolSettings.GetDataDownloadPackages().Where(d => d.PackageType.ToUpper() == "REQUIRED" && d.DataDownloadFiles.Any(x => x.FileName == dataDownloadFile.FileName)).FirstOrDefault();
                    if (requiredDataDownloadPackage == null)
                    {
                        //Try by directory name
                        requiredDataDownloadPackage = ConfigManager.DownloadToolSettings.GetDataDownloadPackages().Where(d => d.PackageType.ToUpper() == "REQUIRED" && d.DataDownloadFiles.Any(x => x.MirrorDirectory == dataDownloadFile.MirrorDirectory)).FirstOrDefault();
                    }

                    string locallyDownloadedDataFiles = EFUtils.GetAppDirectory(dataDownloadFile.AppDirectory);
                    string locallyDownloadedDataUnzipped = Path.Combine(EFUtils.GetAppDirectory(dataDownloadFile.AppDirectory), dataDownloadFile.FileName);
                    // Directory paths count as present as well, matching SetPackageStatus.
                    bool localFileExists = File.Exists(locallyDownloadedDataUnzipped) || Directory.Exists(locallyDownloadedDataUnzipped);

                    if (!localFileExists && dataDownloadFile.IsFromMirrorDirectory)
                    {
                        // Mirror files are also looked for at
                        // AppDirectory/MirrorDirectory/FileName.
                        string locallyMirroredDataUnzipped = Path.Combine(Path.Combine(locallyDownloadedDataFiles, dataDownloadFile.MirrorDirectory), dataDownloadFile.FileName);
                        localFileExists = File.Exists(locallyMirroredDataUnzipped) || Directory.Exists(locallyMirroredDataUnzipped);
                    }

                    bool localTempFileExists = File.Exists(Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload) + ".FileDownloading"));
                    string tempFile = Path.Combine(m_DownloadDirectory, Path.GetFileName(dataDownloadFile.FileToDownload));
                    bool tempFileExists = !localTempFileExists && File.Exists(tempFile);

                    DownloadFile downloadFile = new DownloadFile
                    {
                        Label = dataDownloadFile.Label,
                        FileName = dataDownloadFile.FileName,
                        MirrorDirectory = dataDownloadFile.MirrorDirectory,
                        Downloaded = tempFileExists || localFileExists,
                        Percentage = (!localTempFileExists && (tempFileExists || localFileExists)) ? 100 : 0,
                        AppDirectory = locallyDownloadedDataFiles,
                        FileToDownload = dataDownloadFile.FileToDownload
                    };
                    DownloadFile existingFile = null;

                    lock (DownloadedFiles)
                    {
                        // Any row with the same label is replaced by the new one.
                        existingFile = DownloadedFiles.FirstOrDefault(x => x.Label == downloadFile.Label);
                    }

                    if (existingFile == null)
                    {
                        lock (DownloadedFiles)
                        {
                            DownloadedFiles.Add(downloadFile);
                        }
                    }
                    else
                    {
                        lock (DownloadedFiles)
                        {
                            DownloadedFiles.Remove(existingFile);
                        }

                        lock (DownloadedFiles)
                        {
                            DownloadedFiles.Add(downloadFile);
                        }
                    }

                    downloadFile.NewModifiedDate = await NewFileExists(dataDownloadFile);

                    if (downloadFile.NewModifiedDate != null)
                    {
                        DownloadFile(dataDownloadFile, downloadFile, (DateTime)downloadFile.NewModifiedDate, requiredDataDownloadPackage?.AvailableOnCellular ?? false);
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error loading required data files.");
            }
        }
        #endregion
        #region Events
        /// <summary>
        /// Resolved once for the type from the global dependency service. Used for the completion
        /// log entry and for tracking warnings.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>(DependencyFetchTarget.GlobalInstance).GetLog("C:\\Users\\devuser\\source\\repos\\work\\BrameNex_Mobile\\CyroRex\\CyroRex.Shared\\ViewModels\\DownloadToolViewModel.cs");
        /// <summary>
        /// Subscribed only while the tool is selected. It recomputes DownloadEnabled with
        /// downloading packages excluded; SetPackageStatus then recomputes status and
        /// DownloadEnabled from the marker files.
        /// </summary>
        private void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
        {
            bool isConnected = e.IsConnected;

            lock (DownloadPackages)
            {
                foreach (DownloadPackageSettings d in DownloadPackages)
                {
                    // when connected, we can assume we can download from the internet
                    d.DownloadEnabled = isConnected && !d.Downloading && (d.AvailableOnCellular || !IsCurrentConnectionCellular);
                }
            }

            SetPackageStatus();
        }

        private void StartCheckForUpdatesTimer()
        {
            // Background update checks are handed to Backgrounder.
            Backgrounder.Instance.StartBackgroundOperations();
        }
        /// <summary>
        /// The timer callback returns true, so it fires every two seconds for the life of the app;
        /// _m_StopStatusUpdateTimer only skips its work. The timer is started through the main
        /// thread.
        /// </summary>
        private void StartStatusUpdateTimer()
        {
            SetPackageStatus();

            // Start timer to update the status of the packages...
            Device.BeginInvokeOnMainThread(() =>
            {
                Device.StartTimer(TimeSpan.FromSeconds(2), () =>
                {
                    if (!_m_StopStatusUpdateTimer)
                    {
                        SetPackageStatus();
                    }

                    return true;
                });
            });
        }

        private void ShowDownloadStatus(object parameter)
        {
            DownloadGridVisible = true;
            PackageGridVisible = false;
        }

        private void ShowPackageList(object parameter)
        {
            DownloadGridVisible = false;
            PackageGridVisible = true;
        }

        /// <summary>
        /// Every add or remove of an in-flight URI recomputes CanReload.
        /// </summary>
        private void M_FilesDownloading_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                ObservableCollection<Uri> FilesDownloading = (ObservableCollection<Uri>)sender;

                CanReload = (FilesDownloading.Count == 0 && !StitchingInProgress);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error firing FilesDownloading_CollectionChanged event.");
            }
        }

        /// <summary>
        /// Moves the old settings file to the per-portal-group name once. If both files exist, the
        /// old one is deleted and the new one kept.
        /// </summary>
        private void RenameDownloadSettingsFile()
        {
            if (File.Exists(_dataDownloadSettingsFileName))
            {
                if (File.Exists(_newDataDownloadSettingsFileName))
                {
                    File.Delete(_dataDownloadSettingsFileName);
                }
                else
                {
                    File.Move(_dataDownloadSettingsFileName, _newDataDownloadSettingsFileName);
                }
            }
        }

        /// <summary>
        /// Creates one tracker per incremental file, grouped by package and keyed by label. Each
        /// tracker receives the progress callback, IncrementalDownloadCleanup and
        /// DownloadCompleted. A second file with the same label in one package makes Add throw; the
        /// exception is caught, logged and shown as a warning.
        /// </summary>
        private void SetUpIncrementalData()
        {
            foreach (DataDownloadPackage downloadPackage in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                var incrementalFiles = downloadPackage.DataDownloadFiles.Where(f => f.Incremental).ToList();
                foreach (DataDownloadFile downloadFile in incrementalFiles)
                {

                    if (!IncrementalTrackingData.TryGetValue(downloadPackage.PackageName, out var tracking))
                    {
                        tracking = new PackageTrackingData(downloadPackage.PackageName);
                        IncrementalTrackingData.Add(downloadPackage.PackageName, tracking);
                    }

                    try
                    {
                        var clientData = ClientFileTrackingData.CreateClientTrackingData(downloadFile, tracking,
                            new EFHttp.CallBack(FileDownloadPercentageCallback), IncrementalDownloadCleanup, DownloadCompleted);
                        tracking.ClientTrackingData.Add(downloadFile.Label, clientData);
                    }
                    catch (Exception ex)
                    {
                        string message = "Error loading tracking data for " + downloadFile.Label;
                        nlogLogger.Warn(message, ex);
                        EFMessenger.warningMsg(message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when no tracker exists for the package or the label.
        /// </summary>
        private async Task<int> IncrementalUpdatesAvailable(DownloadPackageSettings packageSettings, DataDownloadFile downloadFile)
        {
            if (!IncrementalTrackingData.TryGetValue(packageSettings.PackageName, out var tracking))
            {
                return 0;
            }

            if (!tracking.ClientTrackingData.TryGetValue(downloadFile.Label, out var clientData))
            {
                return 0;
            }

            return await clientData.FilesToDownload();
        }

        /// <summary>
        /// Returns 0 when there is no tracker or it has nothing new. Otherwise it ensures a status
        /// row, matched by FileName, writes the package's .PackageDownloading marker, and returns
        /// the count from DownloadAndApplyData.
        /// </summary>
        private async Task<int> DownloadIncrementalData(DataDownloadPackage dataDownloadPackage, DataDownloadFile dataDownloadFile)
        {
            if (!IncrementalTrackingData.TryGetValue(dataDownloadPackage.PackageName, out var tracking))
            {
                return 0;
            }

            if (!tracking.ClientTrackingData.TryGetValue(dataDownloadFile.Label, out var clientData))
            {
                return 0;
            }

            if ((await clientData.FilesToDownload()) == 0)
            {
                EFMessenger.toastMsg("No new files to download for " + dataDownloadPackage.PackageName + " ...");
                return 0;
            }

            bool found = false;
            foreach (DownloadFile downloadFile in DownloadedFiles)
            {
                if (downloadFile.FileName == dataDownloadFile.FileName)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                DownloadFile downloadedDataElement = new DownloadFile
                {
                    Label = dataDownloadFile.Label,
                    FileName = dataDownloadFile.FileName,
                    MirrorDirectory = dataDownloadFile.MirrorDirectory,
                    Downloaded = false,
                    Percentage = 0,
                    AppDirectory = dataDownloadFile.AppDirectory,
                    FileToDownload = dataDownloadFile.FileToDownload
                };

                DownloadedFiles.Add(downloadedDataElement);
            }

            string packageMarkerFile = Path.Combine(m_DownloadDirectory, dataDownloadPackage.PackageName + ".PackageDownloading");
            if (!File.Exists(packageMarkerFile))
            {
                File.Create(packageMarkerFile);
            }

            return await clientData.DownloadAndApplyData(dataDownloadFile.StitchMasterFile);
        }

        /// <summary>
        /// Do actions needed when a package has finished tracking information checks.  In general, this means
        /// indicating percentage as complete, and then running other commonly-called methods.
        /// </summary>
        /// <param name="label">Label of package to check.  A given "label" should only be listed once across all packages.</param>
        private async Task IncrementalDownloadCleanup(string label)
        {
            foreach (var downloadFile in DownloadedFiles)
            {
                if (downloadFile.Label == label)
                {
                    downloadFile.Percentage = 100;
                }
            }
            // The CheckForUpdates call that follows refreshes all badges and may start automatic
            // downloads.
            CheckPackagesDownloaded();
            await CheckForUpdates();

            if (FilesToInstall() && AllStitchingCompleted())
            {
                EFMessenger.warningMsg("Please close BrameNex and restart to install downloaded data files ...");
            }
        }

        /// <summary>
        /// async void event handler; Initialize catches its own exceptions.
        /// </summary>
        public override async void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            await Initialize();
        }

        /// <summary>
        /// Choosing the download tool attaches its handlers; choosing any other tool detaches them.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFEnums.EFTools.downloadTool)
            {
                // Set up new tool
                SetTool();
            }
            else
            {
                // Clean up when unchosen
                UnsetTool();
            }
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            // Not needed here
        }

        public override void SetTool()
        {
            _m_StopStatusUpdateTimer = false;
            EFEventManager.evIsConnectedChanged += new EventHandler<IsConnectedChangedEventArgs>(EFEventManager_evIsConnectedChanged);
        }

        public override void UnsetTool()
        {
            _m_StopStatusUpdateTimer = true;
            // A new delegate instance still removes the earlier subscription, because delegate
            // equality compares target and method.
            EFEventManager.evIsConnectedChanged -= new EventHandler<IsConnectedChangedEventArgs>(EFEventManager_evIsConnectedChanged);
        }
        #endregion
        #region Install
        /// <summary>
        /// Each installer checks its own condition: locator name, routing name, extension or mirror
        /// flag. An .mmpk file is then installed, and a failure warns and sets RestartRequired. The
        /// result is true in every case.
        /// </summary>
        private async Task<bool> InstallRequiredFiles(DownloadFile requiredData, Uri uri)
        {
            await InstallLocatorFiles(requiredData);
            await InstallRoutingFiles(requiredData);
            await InstallExes(requiredData);
            await InstallMirrorFile(requiredData, uri);

            //Check if the filename is null and if it's an MMPK, stitching/merging handled and can't install
            if (!string.IsNullOrEmpty(requiredData.FileName) && IsMMPK(requiredData.FileName))
            {
                if (!(await InstallFile(requiredData, true, null)))
                {
                    await EFMessenger.warningMsg("A new version of the " + requiredData.FileName + " has just been downloaded.  Please update your downloaded data packages to get the latest data ...");
                    RestartRequired = true;
                }
            }
            return true;
        }
        #endregion
    }
}
