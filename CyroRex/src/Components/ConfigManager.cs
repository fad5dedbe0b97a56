/*
 * Loads the application's XML configuration into static settings shared across the app, then runs
 * the setup that depends on them. The constructor picks the debug config file when present,
 * otherwise the configured one, deserializes it into a ConfigFile and copies each section into a
 * static property. Only after a successful load does it create app directories, read the embedded
 * geodatabase column mappings and raise a connectivity event. PostAuthenticationConfiguration is a
 * separate static step that reads those settings, so it depends on the load having run first: it
 * uploads logs, clears and installs downloaded data, removes geodatabases flagged by a .delete
 * marker file and raises the config-loaded events.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CyroRex;
using CyroRex.Interfaces;
using CyroRex.Logging;
using CyroRex.Models;
using Xamarin.Forms;
using CyroRex.Events;
using CyroRex.Utils;
using System.Linq;
using System.Xml;
using System.Collections.Generic;

namespace CyroRex.Components
{
    public class ConfigManager
    {
        #region private Properties

        /// <summary>
        /// When a file with this name exists in the cloud-file folder it takes precedence over
        /// AppSettings.ConfigFileName; its presence alone decides which file the constructor loads.
        /// </summary>
        private const string DEBUG_CONFIG_FILE_NAME = "ApplicationConfig.debug.xml";
        /// <summary>
        /// Static initializer, resolved when the class is first used, so an INLogManager
        /// implementation must already be registered with DependencyService by then.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();
        /// <summary>
        /// Shared instance used by CheckAndDeleteFiles to unregister a geodatabase from its sync
        /// endpoint before the file is deleted.
        /// </summary>
        private static EFLocalGDBStallion _localGDBStallion = new EFLocalGDBStallion();
        /// <summary>
        /// Set to true only after every section has been copied; it gates the directory, mapping
        /// and connectivity steps in the finally block of LoadConfigurationSettings, and this class
        /// never sets it back to false.
        /// </summary>
        public static bool ConfigLoaded = false;

        #endregion

        #region public Properties

        /// <summary>
        /// One download manager shared by every call of PostAuthenticationConfiguration, for
        /// temporary-data cleanup and package install.
        /// </summary>
        private static EFDownloadManager m_DownloadManager = new EFDownloadManager();

        /// <summary>
        /// Backing fields for the static settings: null until LoadConfigurationSettings runs, and
        /// null afterwards for any section absent from the XML, because XmlSerializer leaves
        /// unmatched fields at their default; PostAuthenticationConfiguration tests for null before
        /// use.
        /// </summary>
        private static ObservableCollection<CyroRex.Models.MapService> _basemaps;
        private static ObservableCollection<CyroRex.Models.MapService> _operationalLayers;
        private static CyroRex.Models.GeneralAppSettings _generalAppSettings;
        private static CyroRex.Models.UrlSchemeSettings _urlSchemeSettings;
        private static CyroRex.Models.GeoFenceSettings _GeoFenceSettings;
        private static CyroRex.Models.BookmarkToolSettings _bookmarkToolSettings;
        private static CyroRex.Models.CircuitViewerToolSettings _circuitViewerToolSettings;
        private static CyroRex.Models.CircuitFilterToolSettings _circuitFilterToolSettings;
        private static CyroRex.Models.AssetSearchToolSettings _assetSearchToolSettings;
        private static CyroRex.Models.MeasureToolSettings _measureToolSettings;
        private static CyroRex.Models.LocationStallionSettings _locationStallionSettings;
        private static CyroRex.Models.AddressSearchToolSettings _addressSearchToolSettings;
        private static CyroRex.Models.IdentifyToolSettings _identifyToolSettings;
        private static CyroRex.Models.WorkManagementToolSettings _workManagementToolSettings;
        private static CyroRex.Models.TracingToolSettings _tracingToolSettings;
        private static CyroRex.Models.ClickIntegrationToolSettings _clickIntegrationToolSettings;
        private static CyroRex.Models.MapMarkupToolSettings _mapMarkupToolSettings;
        private static CyroRex.Models.DownloadToolSettings _downloadToolSettings;
        private static GeodatabaseColumnMappings _geodatabaseColumnMappings;
        private static CyroRex.Models.GoogleStreetViewToolSettings _googleStreetViewToolSettings;
        private static GPSSettings _gPSSettings;
        private static CyroRex.Models.AttachmentSettings _attachmentSettings;
        private static CyroRex.Models.LoggingSettings _loggingSettings;

        /// <summary>
        /// Checks only for the fixed name ApplicationConfig.xml, not the debug file or the name
        /// passed in AppSettings, so it can be false while the constructor still loads a file.
        /// </summary>
        public static bool ConfigFileExists
        {
            get
            {
                return File.Exists(DependencyService.Get<IEFCloudFile>().GetFilePathAndName("ApplicationConfig.xml"));
            }
        }

        /// <summary>
        /// Copied from the OperatingCompany element on load; static, so shared by every
        /// ConfigManager instance.
        /// </summary>
        public static string OperatingCompany { get; set; }

        public string OperatingCompany2 { get; set; }

        public static string AppEnvironment { get; set; }

        /// <summary>
        /// Keeps the AppSettings passed to the most recent constructor call.
        /// </summary>
        private static CyroRex.Models.AppSettings InitialAppSettings { get; set; }

        /// <summary>
        /// A load assigns a new collection rather than filling the existing one, so code holding
        /// the old reference, or a CollectionChanged handler on it, does not see the reloaded
        /// basemaps.
        /// </summary>
        public static ObservableCollection<CyroRex.Models.MapService> Basemaps
        {
            get { return _basemaps; }
            set { _basemaps = value; }
        }

        /// <summary>
        /// Replaced wholesale on load, in the same way as Basemaps.
        /// </summary>
        public static ObservableCollection<CyroRex.Models.MapService> OperationalLayers
        {
            get { return _operationalLayers; }
            set { _operationalLayers = value; }
        }

        //general app settings
        public static CyroRex.Models.GeneralAppSettings GeneralAppSettings
        {
            get { return _generalAppSettings; }
            set { _generalAppSettings = value; }
        }

        //External Routing Software integration settings
        public static CyroRex.Models.ExternalRoutingSoftwareSettings ExternalRoutingSoftwareSettings { get; set; }

        //url scheme, for launching app from url
        public static CyroRex.Models.UrlSchemeSettings UrlSchemeSettings
        {
            get { return _urlSchemeSettings; }
            set { _urlSchemeSettings = value; }
        }

        //GeoFence Settings
        public static CyroRex.Models.GeoFenceSettings GeoFenceSettings
        {
            get { return _GeoFenceSettings; }
            set { _GeoFenceSettings = value; }
        }

        //BookmarkTool settings
        public static CyroRex.Models.BookmarkToolSettings BookmarkToolSettings
        {
            get { return _bookmarkToolSettings; }
            set { _bookmarkToolSettings = value; }
        }

        //CircuitViewer Tool settings
        public static CyroRex.Models.CircuitViewerToolSettings CircuitViewerToolSettings
        {
            get { return _circuitViewerToolSettings; }
            set { _circuitViewerToolSettings = value; }
        }

        //Circuit Filter tool settings
        public static CyroRex.Models.CircuitFilterToolSettings CircuitFilterToolSettings
        {
            get { return _circuitFilterToolSettings; }
            set { _circuitFilterToolSettings = value; }
        }

        //Asset Search (Attribute search) tool settings
        public static CyroRex.Models.AssetSearchToolSettings AssetSearchToolSettings
        {
            get { return _assetSearchToolSettings; }
            set { _assetSearchToolSettings = value; }
        }

        //Measure Tool Settings
        public static CyroRex.Models.MeasureToolSettings MeasureToolSettings
        {
            get { return _measureToolSettings; }
            set { _measureToolSettings = value; }
        }

        //Location Stallion - Job in the field settings
        public static CyroRex.Models.LocationStallionSettings LocationStallionSettings
        {
            get { return _locationStallionSettings; }
            set { _locationStallionSettings = value; }
        }

        //Address search tool settings
        public static CyroRex.Models.AddressSearchToolSettings AddressSearchToolSettings
        {
            get { return _addressSearchToolSettings; }
            set { _addressSearchToolSettings = value; }
        }

        //Identify tool settings
        public static CyroRex.Models.IdentifyToolSettings IdentifyToolSettings
        {
            get { return _identifyToolSettings; }
            set { _identifyToolSettings = value; }
        }

        //Work Management Tool Settings
        public static CyroRex.Models.WorkManagementToolSettings WorkManagementToolSettings
        {
            get { return _workManagementToolSettings; }
            set { _workManagementToolSettings = value; }
        }

        //Tracing Tool Settings
        public static CyroRex.Models.TracingToolSettings TracingToolSettings
        {
            get { return _tracingToolSettings; }
            set { _tracingToolSettings = value; }
        }

        public static CyroRex.Models.ClickIntegrationToolSettings ClickIntegrationToolSettings
        {
            get { return _clickIntegrationToolSettings; }
            set { _clickIntegrationToolSettings = value; }
        }

        //Map Markup Tool Settings
        public static CyroRex.Models.MapMarkupToolSettings MapMarkupToolSettings
        {
            get { return _mapMarkupToolSettings; }
            set { _mapMarkupToolSettings = value; }
        }

        //Download Tool Settings
        public static CyroRex.Models.DownloadToolSettings DownloadToolSettings
        {
            get { return _downloadToolSettings; }
            set { _downloadToolSettings = value; }
        }
        /// <summary>
        /// Not part of the config XML; filled from an embedded resource by
        /// GetGeodatabaseColumnMappings after a successful load.
        /// </summary>
        public static GeodatabaseColumnMappings GeodatabaseColumnMappings
        {
            get { return _geodatabaseColumnMappings; }
            set { _geodatabaseColumnMappings = value; }
        }

        //Google Street View Tool settings
        public static CyroRex.Models.GoogleStreetViewToolSettings GoogleStreetViewToolSettings
        {
            get { return _googleStreetViewToolSettings; }
            set { _googleStreetViewToolSettings = value; }
        }

        //GPS Settings
        public static CyroRex.Models.GPSSettings GPSSettings
        {
            get { return _gPSSettings; }
            set { _gPSSettings = value; }
        }

        //Attachment Settings
        public static CyroRex.Models.AttachmentSettings AttachmentSettings
        {
            get { return _attachmentSettings; }
            set { _attachmentSettings = value; }
        }
        /// <summary>
        /// Never returns null: a missing LoggingSettings section, or a failed load, yields a
        /// default instance, which lets the constructor read MinLogLevel without a null check.
        /// </summary>
        public static CyroRex.Models.LoggingSettings LoggingSettings
        {
            get
            {
                if (_loggingSettings == null)
                {
                    _loggingSettings = new CyroRex.Models.LoggingSettings();
                }

                return _loggingSettings;
            }
            set { _loggingSettings = value; }
        }
        #endregion

        #region public Methods

        //constructor
        public ConfigManager(CyroRex.Models.AppSettings appSettings)
        {
            // Resolves the config path, loads it, then applies the configured log level; any
            // exception, including one thrown from the finally step of the load, is reported here
            // rather than rethrown.
            try
            {
                // Stored first, so it is set even if the load below fails.
                InitialAppSettings = appSettings;

                //load config file values
                var appFile = DependencyService.Get<IEFCloudFile>();

                // DependencyService.Get returns null when no IEFCloudFile is registered; then
                // nothing is loaded and the static settings keep whatever values they already had.
                if (appFile != null)
                {
                    //use debug config file if it exists, otherwise, use the hardcoded one.
                    string configFile = appFile.GetFilePathAndName(DEBUG_CONFIG_FILE_NAME);
                    // Example: with ApplicationConfig.debug.xml present,
                    // appSettings.ConfigFileName is ignored; without it, the path is built from
                    // appSettings.ConfigFileName.
                    if (File.Exists(configFile) == false)
                    {
                        configFile = appFile.GetFilePathAndName(appSettings.ConfigFileName);
                    }

                    // Open and parse errors are reported inside this call; afterwards MinLogLevel
                    // is read through LoggingSettings, whose getter supplies a default when the
                    // file lacked that section or failed to load.
                    LoadConfigurationSettings(configFile);

                    //set the log level 
                    DependencyService.Get<INLogManager>().SetLogLevel(LogManager.GetLogLevelFromString(LoggingSettings.MinLogLevel));
                }
                else
                {
                    EFMessenger.ShowAndLogExceptions(new Exception("Unable to access config file."), "Unable to access config file.");
                }
            }
            catch (Exception ex)
            {
                // Also receives the exception GetGeodatabaseColumnMappings can throw from the
                // finally block of the load, in which case the log level step above is skipped.
                EFMessenger.ShowAndLogExceptions(ex, "Error constructing Config Manager.", true);
            }
        }

        /// <summary>
        /// Deserializes the file into a ConfigFile and copies each section into the static
        /// properties. Errors from opening or parsing are reported and swallowed; the finally block
        /// then runs the dependent setup only when ConfigLoaded is true.
        /// </summary>
        private void LoadConfigurationSettings(string configFile)
        {
            try
            {
                //read the config file
                using (FileStream reader = new FileStream(configFile, FileMode.Open))
                {
                    // Reaching here means the file opened; a missing file throws from the
                    // FileStream constructor above. Deserialize wraps XML errors in an
                    // InvalidOperationException whose InnerException carries the detail, which the
                    // catch below adds to the message.
                    var rs = new XmlSerializer(typeof(ConfigFile));
                    var mySettings = (ConfigFile)rs.Deserialize(reader);

                    // Every section is overwritten, with null for elements absent from the file,
                    // so values from an earlier load do not survive a reload.
                    OperatingCompany = mySettings.OperatingCompany;
                    AppEnvironment = mySettings.AppEnvironment;
                    Basemaps = mySettings.Basemaps;
                    OperationalLayers = mySettings.OperationalLayers;
                    GeneralAppSettings = mySettings.GeneralAppSettings;
                    UrlSchemeSettings = mySettings.UrlSchemeSettings;
                    GeoFenceSettings = mySettings.GeoFenceSettings;
                    BookmarkToolSettings = mySettings.BookmarkToolSettings;
                    CircuitViewerToolSettings = mySettings.CircuitViewerToolSettings;
                    CircuitFilterToolSettings = mySettings.CircuitFilterToolSettings;
                    AssetSearchToolSettings = mySettings.AssetSearchToolSettings;
                    MeasureToolSettings = mySettings.MeasureToolSettings;
                    AddressSearchToolSettings = mySettings.AddressSearchToolSettings;
                    LocationStallionSettings = mySettings.LocationStallionSettings;
                    IdentifyToolSettings = mySettings.IdentifyToolSettings;
                    WorkManagementToolSettings = mySettings.WorkManagementToolSettings;
                    TracingToolSettings = mySettings.TracingToolSettings;
                    DownloadToolSettings = mySettings.DownloadToolSettings;
                    AttachmentSettings = mySettings.AttachmentSettings;
                    ClickIntegrationToolSettings = mySettings.ClickIntegrationToolSettings;
                    MapMarkupToolSettings = mySettings.MapMarkupToolSettings;
                    ExternalRoutingSoftwareSettings = mySettings.ExternalRoutingSoftwareSettings;
                    GPSSettings = mySettings.GPSSettings;
                    GoogleStreetViewToolSettings = mySettings.GoogleStreetViewToolSettings;
                    LoggingSettings = mySettings.LoggingSettings;

                    // Reached only if deserialization and every copy above succeeded.
                    ConfigLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // Example: a parse error yields "Error loading config file '<path>'." followed by
                // the exception message on the next line and, when present, the inner exception
                // message on a third line.
                var message = $"Error loading config file '{configFile}'.{Environment.NewLine}{ex.Message}";
                // The inner message is appended only when it is non-empty, so no blank trailing
                // line is added.
                if (ex.InnerException != null && ex.InnerException.Message != string.Empty)
                {
                    message += $"{Environment.NewLine}{ex.InnerException.Message}";
                }

                EFMessenger.ShowAndLogExceptions(ex, message, true);
            }
            finally
            {
                //if the config file wasn't loaded, and we're doing automated testing (EF-1602), just don't do these steps
                if (ConfigLoaded)
                {
                    // Directories are created first; the mappings are then read from an embedded
                    // resource and throw if they cannot be read, which propagates out of this
                    // finally block to the constructor's catch and skips the event below.
                    CreateRequiredDirectories();
                    GetGeodatabaseColumnMappings();

                    // Passes this instance as sender and the current
                    // ApplicationManager.ConnectedToInternet value, raised only after the settings
                    // are in place.
                    EFEventManager.IsConnectedChanged(this, ApplicationManager.ConnectedToInternet);
                }
            }
        }
        /// <summary>
        /// Creates each directory listed in GeneralAppSettings.ApplicationDirectories under its
        /// ParentDir through the platform IAppDirectory service. The first failure throws, the
        /// catch reports it and the remaining directories are not attempted; a null
        /// GeneralAppSettings or directory list ends in the same catch.
        /// </summary>
        private void CreateRequiredDirectories()
        {
            try
            {
                //build the directories we need for the app
                //these are defined in the config manager and come across on the Directory object
                var directoryBuilder = DependencyService.Get<IAppDirectory>();

                // With no IAppDirectory registered, the step is skipped without a message.
                if (directoryBuilder != null)
                {
                    foreach (var directory in GeneralAppSettings.ApplicationDirectories)
                    {
                        if (directoryBuilder.GenerateAppDirectory(directory.Name, directory.ParentDir) == false)
                        {
                            throw new Exception($"Application directory {directory.Name} could not be created!!!  Exiting app ...");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error creating required directories");
            }
        }

        /// <summary>
        /// All config that requires a user, server, or network setting needs to be done here
        /// </summary>
        /// <returns></returns>
        public static async Task PostAuthenticationConfiguration()
        {

            // Steps run in a fixed order: logs are uploaded first, temporary data is cleared
            // before downloads are installed, and the config-loaded events are raised last, after
            // all cleanup. Exceptions from the awaited steps are not caught here and fault the
            // returned Task.
            EFEventManager.SplashScreenTextChanged(null, "Performing post authentication configuration ...");

            nlogLogger.Trace("entering post authention configuration");

            // Upload any saved log messages as soon as possible.
            await LogManager.UploadLoggingDatabase();

            //remove temp dirs
            await m_DownloadManager.DeleteTemporaryData();

            //check for downloaded data
            if (DownloadToolSettings != null && DownloadToolSettings.Visible)
            {
                // Packages flagged for deletion are removed before the install and stitched files
                // after it; all three run only when the download tool is configured and visible.
                m_DownloadManager.RemovePackagesMarkedForDeletion();

                await m_DownloadManager.InstallDownloadedData();

                m_DownloadManager.RemoveStitchedFiles();
            }

            //For existing features (EF-724) that may have been synched, delete any old MapMarkup geodatabases

            //Do this only when authenticated to the sync server.
            if (MapMarkupToolSettings != null && MapMarkupToolSettings.Visible)
            {
                // Runs only for a configured, visible markup tool; the delete helper itself
                // returns early when no SyncEndpoint is set.
                await DeleteMapMarkupToolGeodatabase();
            }
            // Work management geodatabases are handled the same way when that tool is configured
            // and visible.
            if (WorkManagementToolSettings != null && WorkManagementToolSettings.Visible)
            {
                await DeleteWorkManagementToolGeodatabases();
            }

            // Raised after every cleanup above; the second event carries the
            // OperationalLayersConfig data type.
            EFEventManager.ConfigLoaded(MethodBase.GetCurrentMethod().DeclaringType, new EventArgs());
            EFEventManager.AppDataLoaded(MethodBase.GetCurrentMethod().DeclaringType, AppDataLoadedEventArgs.DataType.OperationalLayersConfig);
        }
        /// <summary>
        /// Deletes the mapmarkup geodatabase path.
        /// In 4.3 we delete instead of archiving.
        /// First attempt to unregister from the Sync Server
        /// Delete the GDB
        /// Last, the .delete file
        /// </summary>
        /// <returns>The map markup tool geodatabase.</returns>
        private static async Task DeleteMapMarkupToolGeodatabase()
        {
            // Removes the markup geodatabase flagged by a <GdbName>.delete marker in the tool's
            // data directory, unregistering it from SyncEndpoint first. Nothing is done when no
            // SyncEndpoint is configured or the directory does not exist.
            var stallionDirectory = EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(MapMarkupToolSettings.DataDirectory));

            if (MapMarkupToolSettings == null || string.IsNullOrWhiteSpace(MapMarkupToolSettings.SyncEndpoint))
            {
                return;
            }

            if (Directory.Exists(stallionDirectory))
            {
                string deleteFilePath = Path.Combine(stallionDirectory, $"{MapMarkupToolSettings.GdbName }.delete");
                // new Uri throws UriFormatException for a SyncEndpoint that is not an absolute
                // URI; it is not caught here, so it surfaces from PostAuthenticationConfiguration.
                Uri endpoint = new Uri(MapMarkupToolSettings.SyncEndpoint);

                await CheckAndDeleteFiles(deleteFilePath, endpoint);
            }
        }

        /// <summary>
        /// Deletes the work management tool geodatabases.
        /// In 4.3 we delete instead of archiving.
        /// First attempt to unregister from the Sync Server
        /// Delete the GDB
        /// Last, the .delete file
        /// </summary>
        /// <returns>The work management tool geodatabases.</returns>
        private static async Task DeleteWorkManagementToolGeodatabases()
        {
            // Same steps as DeleteMapMarkupToolGeodatabase, driven by WorkManagementToolSettings:
            // the <GdbName>.delete marker in its data directory decides whether the geodatabase is
            // unregistered and removed.
            var stallionDirectory = EFUtils.CreatePortalGroupSubdirectory(EFUtils.GetAppDirectory(WorkManagementToolSettings.DataDirectory));

            if (WorkManagementToolSettings == null || string.IsNullOrWhiteSpace(WorkManagementToolSettings.SyncEndpoint))
            {
                return;
            }

            if (Directory.Exists(stallionDirectory))
            {
                Uri endpoint = new Uri(WorkManagementToolSettings.SyncEndpoint);
                string gdbName = WorkManagementToolSettings.GdbName;

                string deleteFilePath = Path.Combine(stallionDirectory, $"{gdbName}.delete");

                await CheckAndDeleteFiles(deleteFilePath, endpoint);
            }
        }

        /// <summary>
        /// The .delete file is a marker: only when it exists is the geodatabase beside it
        /// unregistered and deleted, then the marker itself is deleted. Each step swallows its own
        /// failure, so a failed unregister still lets the file be deleted and none of these steps
        /// throws to the caller.
        /// </summary>
        static async Task CheckAndDeleteFiles(string deleteFilePath, Uri endpoint)
        {
            if (File.Exists(deleteFilePath))//There is a NEW gdb that needs to be copied into this location
            {
                // Removing the suffix gives the geodatabase path, e.g. <dir>/markup.delete becomes
                // <dir>/markup.
                string geodatabasePath = deleteFilePath.Replace(".delete", string.Empty);

                // If the geodatabase is already gone, only the marker is removed.
                if (File.Exists(geodatabasePath))
                {
                    try
                    {
                        //Try to unregister the geodatabase and delete it from the File system.
                        await _localGDBStallion.UnregisterGeodatabase(geodatabasePath, endpoint);
                    }
                    catch
                    {
                        //swallow
                    }

                    try
                    {
                        File.Delete(geodatabasePath);
                    }
                    catch
                    {
                        //Swallow
                    }
                }

                // The marker is deleted last, so if the work above is interrupted it remains and
                // the cleanup is tried again on the next run.
                try
                {
                    File.Delete(deleteFilePath);
                }
                catch
                {
                    //Swallow
                }
            }
        }
        #endregion private methods

        /// <summary>
        /// Parses the geodatabase column mappings xml file into a structure.
        /// </summary>
        private void GetGeodatabaseColumnMappings()
        {
            // Get the resource stream.

            // Hardcode the file to "GeodatabaseColumnMappings.xml", whereas the config file used to save this.
            var resourceName = Xamarin.Forms.Application.Current.GetType().Assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("GeodatabaseColumnMappings.xml"));

            // The resource is found by its name suffix in the assembly of the running Application
            // subclass; if none matches, resourceName is null and GetManifestResourceStream throws
            // ArgumentNullException. There is no catch here, so any failure goes back through the
            // finally block of LoadConfigurationSettings to the constructor.
            using (Stream stream = Xamarin.Forms.Application.Current.GetType().Assembly
                                            .GetManifestResourceStream(resourceName))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    var rs = new XmlSerializer(typeof(GeodatabaseColumnMappings));
                    // Replaces the shared static mappings on each successful config load.
                    GeodatabaseColumnMappings = (GeodatabaseColumnMappings)rs.Deserialize(reader);

                }
            }

            // A null result is turned into an exception, reported by the constructor's catch.
            if (GeodatabaseColumnMappings == null)
            {
                throw new Exception("Unable to retrieve geodatabase column mappings.  Exiting app ...");
            }
        }
    } //end class

    /// <summary>
    /// Shape of the config XML: the root must be Settings, each public field binds to the child
    /// element named in its attribute, and elements absent from the file leave their field null.
    /// </summary>
    [XmlRootAttribute("Settings")]
    public class ConfigFile
    {
        [XmlElement("OperatingCompany")]
        public string OperatingCompany;

        [XmlElement("AppEnvironment")]
        public string AppEnvironment;

        /// <summary>
        /// XmlArray reads a Basemaps wrapper whose children are the MapService items; with no
        /// XmlArrayItem the item element name defaults to the type name.
        /// </summary>
        [XmlArray("Basemaps")]
        public ObservableCollection<CyroRex.Models.MapService> Basemaps;

        [XmlArray("OperationalLayers")]
        public ObservableCollection<CyroRex.Models.MapService> OperationalLayers;

        [XmlElement("GeneralAppSettings")]
        public CyroRex.Models.GeneralAppSettings GeneralAppSettings;

        [XmlElement("UrlSchemeSettings")]
        public CyroRex.Models.UrlSchemeSettings UrlSchemeSettings;

        [XmlElement("GeoFenceSettings")]
        public CyroRex.Models.GeoFenceSettings GeoFenceSettings;

        [XmlElement("BookmarkToolSettings")]
        public CyroRex.Models.BookmarkToolSettings BookmarkToolSettings;

        [XmlElement("CircuitViewerToolSettings")]
        public CyroRex.Models.CircuitViewerToolSettings CircuitViewerToolSettings;

        [XmlElement("CircuitFilterToolSettings")]
        public CyroRex.Models.CircuitFilterToolSettings CircuitFilterToolSettings;

        [XmlElement("AssetSearchToolSettings")]
        public CyroRex.Models.AssetSearchToolSettings AssetSearchToolSettings;

        [XmlElement("MeasureToolSettings")]
        public CyroRex.Models.MeasureToolSettings MeasureToolSettings;

        [XmlElement("AddressSearchToolSettings")]
        public CyroRex.Models.AddressSearchToolSettings AddressSearchToolSettings;

        [XmlElement("LocationStallionSettings")]
        public CyroRex.Models.LocationStallionSettings LocationStallionSettings;

        [XmlElement("IdentifyToolSettings")]
        public CyroRex.Models.IdentifyToolSettings IdentifyToolSettings;

        [XmlElement("WorkManagementToolSettings")]
        public CyroRex.Models.WorkManagementToolSettings WorkManagementToolSettings;

        [XmlElement("TracingToolSettings")]
        public CyroRex.Models.TracingToolSettings TracingToolSettings;

        [XmlElement("DownloadToolSettings")]
        public CyroRex.Models.DownloadToolSettings DownloadToolSettings;

        [XmlElement("AttachmentSettings")]
        public CyroRex.Models.AttachmentSettings AttachmentSettings;

        [XmlElement("ClickIntegrationToolSettings")]
        public CyroRex.Models.ClickIntegrationToolSettings ClickIntegrationToolSettings;

        [XmlElement("MapMarkupToolSettings")]
        public CyroRex.Models.MapMarkupToolSettings MapMarkupToolSettings;

        [XmlElement("ExternalRoutingSoftwareSettings")]
        public CyroRex.Models.ExternalRoutingSoftwareSettings ExternalRoutingSoftwareSettings;

        [XmlElement("GPSSettings")]
        public GPSSettings GPSSettings;

        /// <summary>
        /// The element is named GoogleStreetViewSettings, unlike the field, so the XML must use
        /// that shorter name.
        /// </summary>
        [XmlElement("GoogleStreetViewSettings")]
        public CyroRex.Models.GoogleStreetViewToolSettings GoogleStreetViewToolSettings;

        /// <summary>
        /// May be absent; ConfigManager.LoggingSettings then supplies a default.
        /// </summary>
        [XmlElement("LoggingSettings")]
        public CyroRex.Models.LoggingSettings LoggingSettings;
    }

    /// <summary>
    /// Used to hold column mappings for geodatabases.
    /// </summary>
    [XmlRootAttribute("GeodatabaseColumnMappings")]
    public class GeodatabaseColumnMappings
    {
        /// <summary>
        /// With no name given, the wrapper element takes the field name Geodatabases and holds one
        /// Geodatabase element per mapping.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Geodatabase")]
        public List<GeodatabaseMapping> Geodatabases;
    }
}
