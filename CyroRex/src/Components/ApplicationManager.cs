using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Security.Managers;
using CyroRex.Utils;
using CyroRex.ViewModels;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Xml.Serialization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.Components
{
    /// <summary>
    /// Static hub that holds the app-wide state (settings, map, tool view models, session) and
    /// drives load, reload and sign-in handling.
    /// </summary>
    public class ApplicationManager
    {
        /// <summary>
        /// Exercises a native NLog Implementation.
        /// </summary>
        /// Platform specific projects include a custom target to NLog - AppLogger.
        internal static INLogLogger nlogLogger;

        internal static AppSettings AppSetts;
        internal static MapPage Parent;
        internal static MapView MainMapView;
        internal static Map MainMap;
        internal static MapPageViewModel MainMapPage;
        internal static DownloadToolViewModel DownloadTool;
        internal static AddDataToolViewModel AddDataTool;
        internal static BasemapsToolViewModel BasemapsTool;
        internal static BookmarksToolViewModel BookmarksTool;
        internal static ConfigManager ConfigManager;
        internal static GoogleStreetViewToolViewModel GoogleStreetViewTool;
        internal static TracingToolViewModel TracingTool;
        internal static CircuitViewerToolViewModel CircuitViewerTool;
        internal static CircuitFilterToolViewModel CircuitFilterTool;
        internal static MeasureToolViewModel MeasureTool;
        internal static AddressSearchToolViewModel AddressSearchTool;
        internal static IdentifyToolViewModel IdentifyTool;
        internal static AssetSearchToolViewModel AssetSearchTool;
        internal static WorkManagementToolViewModel WorkManagementTool;
        internal static ClickIntegrationToolViewModel ClickIntegrationTool;
        internal static MapMarkupToolViewModel MapMarkupTool;
        internal static AdministrativeToolsViewModel AdministrativeTools;
        /// <summary>
        /// Shared counter for ids handed out across the app; it starts at zero for each process.
        /// </summary>
        internal static long UniqueIdCounter = 0;
        internal static List<IdentifiableLayer> IdentifiableLayers = new List<IdentifiableLayer>();
        internal static Dictionary<string, string> LayerDefinitionQueries = new Dictionary<string, string>();
        internal static SessionManager SessionManager;
        internal static PortalManager PortalManager;
        internal static string GlobalUserId;
        internal static string SelectedPortalGroupId;
        internal static string SelectedPortalGroupName;
        internal static bool ForceSignIn = false;
        internal static double screenWidth;
        internal static double screenHeight;
        internal static List<ToolButtonControl> AppToolButtonControls = new List<ToolButtonControl>();
        internal static MemoryCheckVM MemoryCheck = new MemoryCheckVM();

        private static IEFCloudFile efCloudFile = DependencyService.Get<IEFCloudFile>(DependencyFetchTarget.GlobalInstance);
        public static string DocumentsDirectory => PlatformHelper.DocumentsDirectory;

        public static string UrlScheme;
        public static string UrlSchemeHost;
        public static string UrlSchemeQuery;

        internal static bool LoginAuthenticated = false;

        private static bool _connectedToInternet;
        public static bool ConnectedToInternet
        {
            get { return _connectedToInternet; }
            set
            {
                _connectedToInternet = value;
            }
        }

        private static bool _signedIn = false;
        public static bool SignedIn
        {
            get { return _signedIn; }
            set
            {
                _signedIn = value;
            }

        }

        internal static bool IsCurrentConnectionCellular
        {
            get
            {
                var isConnectedViaCellular = false;

                if (Connectivity.ConnectionProfiles.Contains(ConnectionProfile.Cellular))
                {
                    // Connection is 3g/4g/2g
                    isConnectedViaCellular = true;
                }

                return isConnectedViaCellular;
            }
        }

        /// <summary>
        /// Subscribes once per process, before any static member is first used, so connectivity and
        /// tool changes are tracked from the start.
        /// </summary>
        static ApplicationManager()
        {
            EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
            EFEventManager.evEFToolChanged += EFEventManager_evEFToolChanged;
        }

        /// <summary>
        /// Starts the application
        /// </summary>
        [SuppressMessage("", "CS4014")]
        public static void LoadApplication(bool isStartUp = false)
        {
            if (nlogLogger == null)
            {
                // The logger is created on first use because this method can run before anything
                // else sets it.
                nlogLogger = DependencyService.Get<INLogManager>(DependencyFetchTarget.GlobalInstance).GetLog("C:\\Users\\jdoe.JDOE-PC\\source\\repos\\work\\EpochField_Mobile\\EFCloud\\EFCloud.Shared\\Components\\ApplicationManager.cs");
            }

            nlogLogger.Trace("Entering LoadApplication");

            PortalManager = new PortalManager();
            // The handler is attached before GetPortalSettings so a completion raised during that
            // call is not missed.
            PortalManager.PortalSettingsSetCompleted += PortalManager_PortalSettingsSetCompleted;
            PortalManager.GetPortalSettings(isStartUp);

            nlogLogger.Trace("Exiting LoadApplication");
        }

        /// <summary>
        /// Configuration to fetch the app and service details
        /// </summary>
        private static async void PortalManager_PortalSettingsSetCompleted(object sender, PortalSelectionViewModel.PortalSelectionEventArgs e)
        {
            try
            {
                if (nlogLogger == null)
                {
                    nlogLogger = DependencyService.Get<INLogManager>(DependencyFetchTarget.GlobalInstance).GetLog("C:\\Users\\jdoe.JDOE-PC\\source\\repos\\work\\EpochField_Mobile\\EFCloud\\EFCloud.Shared\\Components\\ApplicationManager.cs");
                }

                nlogLogger.Trace("Entering PortalManager_PortalSettingsSetCompleted");

                EFEventManager.SplashScreenTextChanged(null, "Loading application ...");

                // Cleared so LoadAppSettings rereads the embedded file instead of keeping values
                // changed by an earlier portal.
                AppSetts = null;

                // Retrieve the initial appSettings and load them into memory
                LoadAppSettings();

                if (AppSetts == null)
                {
                    throw new ApplicationException("Unable to retrieve initial app settings.  Exiting app ...");
                }

                // Set some variables if the portalend isn't Agol
                if (!e.PortalSettings.IsAGOL)
                {
                    // For a non-AGOL portal, the service URL and client id from the selected
                    // portal replace the values from the embedded settings.
                    AppSetts.ServiceUri = e.PortalSettings.OrganizationUrl;
                    AppSetts.ClientId = e.PortalSettings.AppId;
                }

                AppSetts.IsIntegratedWindowsAuthentication = e.PortalSettings.IsIntegratedWindowsAuthentication;

                // Create a new SessionManager for this instance
                SessionManager = new SessionManager(AppSetts.ServiceUri, AppSetts.ClientId, AppSetts.RedirectUri, AppSetts.SaveCredentials, AppSetts.PersistSession, AppSetts.TokenLifetime, AppSetts.RefreshTokenFile, AppSetts.ArcGISLicenseFile, AppSetts.UserDetailsFile, AppSetts.IsIntegratedWindowsAuthentication);

                // These exceptions return to portal selection instead of reaching the outer
                // handler, which would shut the app down.
                try
                {
                    //Sign in to the portal
                    await SessionManager.SignIn(e.IsStartUp);
                }
                catch (OperationCanceledException ex)
                {
                    nlogLogger.Trace("Operation cancelled Exception");

                    // Valid user credenetials were not entered before being canceled
                    if (ex.Data[@"Cancel Reason"] != null && ex.Data[@"Cancel Reason"].Equals(@"Invalid Login"))
                    {
                        // Clears all user credentials and sign out of session manager
                        AuthenticationManager.Current.RemoveAllCredentials();
                    }

                    // Clear the portal selection so it can be re-selected
                    PortalManager.Reset();
                    return;
                }
                catch (HttpRequestException)
                {
                    nlogLogger.Trace(" Http Request Exception");
                    // Clear the portal selection so it can be re-selected
                    PortalManager.Reset();
                    return;
                }
                catch (InvalidOperationException)
                {
                    // No reset here; cancelling portal selection is left to the event subscribers.
                    EFEventManager.PortalSelectionCancelled(new object());
                    return;
                }

                // Create a new config manager.    This loads all of the configuration settings that the user currently has access to based on their portal group settings
                if (!string.IsNullOrEmpty(AppSetts.ConfigFileName))
                {
                    // The constructor is expected to publish itself through the static
                    // ConfigManager, which the next line reads.
                    new ConfigManager(AppSetts);

                    // Verifies that security config file exists and group name has been retrieved from it
                    if (!ConfigManager.ConfigLoaded)
                    {
                        SessionManager.SignOut(true);

                        // Clear the portal selection so it can be re-selected
                        PortalManager.Reset();
                        return;
                    }
                }

                // Sets the rotation to whatever setting is in the general app settings
                MainMapView.InteractionOptions = new MapViewInteractionOptions();
                // Rotation stays off when no general settings were loaded.
                MainMapView.InteractionOptions.IsRotateEnabled = ConfigManager.GeneralAppSettings != null ? ConfigManager.GeneralAppSettings.EnableMapRotation : false;

                // General application setup that occurs after successful login and configuration checks
                await ConfigManager.PostAuthenticationConfiguration();

                // Updates the theme if there is one configured
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (ConfigManager.GeneralAppSettings?.Theme != null)
                    {
                        ThemeUtil.ChangeTheme(ConfigManager.GeneralAppSettings?.Theme);
                    }
                });

                // Checked only after post-authentication setup, so a missing company still aborts
                // through HandleSignInError.
                if (string.IsNullOrEmpty(ConfigManager.OperatingCompany))
                {
                    throw new Exception("Operating company not set in application config ...");
                }

                nlogLogger.Trace("Exiting PortalManager_PortalSettingsSetCompleted");
            }
            catch (Exception ex)
            {
                // Any failure left here ends in HandleSignInError, which closes the app unless the
                // message names an invalid client id.
                nlogLogger.Error(ex, ex.Message);
                HandleSignInError(ex);
            }
        }

        /// <summary>
        /// Load the appsettings.xml into memory as a singleton
        /// </summary>
        public static void LoadAppSettings()
        {
            //If the configuration data has already been loaded, then skip
            if (AppSetts != null)
            {
                // Settings are cached for the life of the process;
                // PortalManager_PortalSettingsSetCompleted clears AppSetts first to force a
                // reread.
                return;
            }
            //Assumes that there is only one config file.
            string configFileName = Application.Current.GetType().Assembly.GetManifestResourceNames().FirstOrDefault(c => c.EndsWith("AppSettings.xml"));

            if (!string.IsNullOrEmpty(configFileName))
            {
                using (var stream = Application.Current.GetType().Assembly.GetManifestResourceStream(configFileName))
                using (var reader = new StreamReader(stream))
                {
                    AppSetts = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Clears all downloaded packages and reloads the configuration settings
        /// </summary>
        public static void ReloadApplication()
        {
            try
            {
                // Marked unloaded first so other code does not use the old configuration while
                // reset is in progress.
                ConfigManager.ConfigLoaded = false;

                // Hide the tool
                Parent.SetToolPanelState(EFEnums.ToolPanelState.Close);

                // Reset the download tool
                DownloadTool.DownloadPackages.Clear();
                DownloadTool.DownloadedFiles.Clear();

                // Show map splash screen
                MainMapPage.SplashScreenVisible = true;

                // Reset the fields holding the login credentials
                MainMapPage.LoggedInUser = string.Empty;
                MainMapPage.PortalGroupName = string.Empty;

                // Reset the variables holding the Network connection.
                MainMapPage.m_IsConnectedChangedCount = 0;
                // Cleared so the next loaded map zooms to full extent again.
                MainMapPage.m_InitialZoomFull = false;

                // Reset the map layers
                MainMapPage.Map.Basemap.BaseLayers.Clear();
                // Base layers are cleared before CleanMap sets the map to null, while the map can
                // still be reached.
                CleanMap();

                // Clear the list containg identify configuration
                IdentifiableLayers.Clear();

                // Make sure the BasemapsTool is initialized to true for the next load
                BasemapsTool.InitialLoad = true;
                AddDataTool.m_InitialLoad = true;

                // this is to end any currently running background task
                WorkManagementTool.IsBusy = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error reloading the application.");
            }
            finally
            {
                // Runs even after a failure so subscribers get the current connection state again
                // and can restart loading.
                EFEventManager.IsConnectedChanged(null, ConnectedToInternet);
            }
        }

        /// <summary>
        /// Cleans the map
        /// </summary>
        private static void CleanMap()
        {
            // Removal goes from the end so the remaining indexes stay valid.
            for (int i = MainMapPage.Map.OperationalLayers.Count - 1; i >= 0; i--)
            {
                MainMapPage.Map.OperationalLayers.RemoveAt(i);
            }

            MainMapPage.Map = null;

            // Forces collection of the dropped map and its layers before the next map is built.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Handles the exceptions related to login attempts
        /// </summary>
        /// <param name="ex">The exception</param>
        private static async void HandleSignInError(Exception ex)
        {
            // Only an invalid client id leads to a forced fresh sign-in; every other error signs
            // out and closes the app.
            if (!ex.Message.Contains("invalid client_id")) // application client ID does not match the one in the configuration
            {
                if (ex is OperationCanceledException)
                {
                    // user cancelled the login attempt
                    EFMessenger.ShowAndLogExceptions(ex, "Valid credentials were not entered.  Shutting down application.", true);

                }
                else if (string.IsNullOrEmpty(ex.Message))
                {
                    EFMessenger.ShowAndLogExceptions(ex, "An unknown error has occurred.  Shutting down application.", true);
                }
                else
                {
                    EFMessenger.ShowAndLogExceptions(ex, ex.Message + " Shutting down application.", true);
                }

                if (SessionManager != null)
                {
                    SessionManager.SignOut(true);
                }

                EFUtils.CloseApplication();
            }
            else
            {
                if (SessionManager != null)
                {
                    SessionManager.SignOut(true);
                }

                ForceSignIn = true;
            }

            // ForceSignIn stays true after this, so later errors with other messages also attempt
            // a sign-in after close is requested.
            if (ForceSignIn)
            {
                if (SessionManager != null)
                {
                    try
                    {
                        await SessionManager.SignIn(false);
                    }
                    catch (Exception signInEx)
                    {
                        nlogLogger.Error(signInEx, signInEx.Message);
                        // Clear the portal selection so it can be re-selected
                        PortalManager.Reset();
                    }
                }

            }
        }

        /// <summary>
        /// Fetch all the Feature Layers configured under the map
        /// </summary>
        public static IReadOnlyList<FeatureLayer> GetAllMapFeatureLayers()
        {
            // Walks the layer tree breadth-first with a queue, so feature layers in nested groups
            // at any depth are included.
            List<FeatureLayer> featureLayers = new List<FeatureLayer>();
            Queue<GroupLayer> groupLayers = new Queue<GroupLayer>();
            // With no map loaded only an empty list is returned.
            if (MainMap != null)
            {
                foreach (var mapLayer in MainMap.AllLayers)
                {
                    if (mapLayer is GroupLayer layer)
                    {
                        groupLayers.Enqueue(layer);
                    }
                    else if (mapLayer is FeatureLayer)
                    {
                        featureLayers.Add((FeatureLayer)mapLayer);
                    }
                }
            }
            // loop the group layers and get all child feature layers.
            while (groupLayers.Count > 0)
            {
                foreach (var childLayer in groupLayers.Dequeue().Layers)
                {
                    if (childLayer is GroupLayer groupLayer)
                    {
                        groupLayers.Enqueue(groupLayer);
                    }
                    else if (childLayer is FeatureLayer featureLayer)
                    {
                        featureLayers.Add(featureLayer);
                    }
                }
            }

            return featureLayers.AsReadOnly();
        }

        #region Event handling methods

        /// <summary>
        /// Event occurs whenever the internet connectivity changes
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event parameter</param>
        private static void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
        {
            //Set the global variable flag
            ConnectedToInternet = e.IsConnected;
        }

        /// <summary>
        /// Event occurs whenever the user selects a tool from the menu tools
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event parameter</param>
        private static void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            try
            {
                // Any tool other than identify resets the active map tool.
                if (e.CurrentTool != EFEnums.EFTools.identifyTool)
                {
                    Events.EFEventManager.MapToolChanged(null, EFEnums.MapToolType.None, string.Empty);
                }

                // Exactly one tool panel flag is true, or none if the tool matches no panel.
                MainMapPage.AddDataToolVisible = (e.CurrentTool == EFEnums.EFTools.addDataTool);
                MainMapPage.AddressSearchToolVisible = (e.CurrentTool == EFEnums.EFTools.AddressSearchTool);
                MainMapPage.AssetSearchToolVisible = (e.CurrentTool == EFEnums.EFTools.assetSearchTool);
                MainMapPage.BasemapsToolVisible = (e.CurrentTool == EFEnums.EFTools.BasemapsTool);
                MainMapPage.BookmarksToolVisible = (e.CurrentTool == EFEnums.EFTools.bookmarksTool);

                MainMapPage.CircuitFilterToolVisible = (e.CurrentTool == EFEnums.EFTools.CircuitFilterTool);
                MainMapPage.CircuitViewerToolVisible = (e.CurrentTool == EFEnums.EFTools.CircuitViewerTool);

                MainMapPage.ClickIntegrationToolVisible = (e.CurrentTool == EFEnums.EFTools.clickIntegrationTool);
                MainMapPage.DownloadToolVisible = (e.CurrentTool == EFEnums.EFTools.downloadTool);
                MainMapPage.GoogleStreetViewToolVisible = (e.CurrentTool == EFEnums.EFTools.GoogleStreetViewTool);
                MainMapPage.IdentifyToolVisible = (e.CurrentTool == EFEnums.EFTools.identifyTool);
                MainMapPage.MapMarkupToolVisible = (e.CurrentTool == EFEnums.EFTools.MapMarkupTool);
                MainMapPage.MeasureToolVisible = (e.CurrentTool == EFEnums.EFTools.MeasureTool);
                MainMapPage.AdministrativeToolsVisible = (e.CurrentTool == EFEnums.EFTools.AdministrativeTools);
                MainMapPage.TracingToolVisible = (e.CurrentTool == EFEnums.EFTools.tracingTool);
                MainMapPage.WorkManagementToolVisible = (e.CurrentTool == EFEnums.EFTools.workManagementTool);
                MainMapPage.SimulatorToolVisible = (e.CurrentTool == EFEnums.EFTools.SimulatorTool);
                Parent.SetToolPanelState(EFEnums.ToolPanelState.Open);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error changing tools");
            }
        }

        /// <summary>
        /// Checks if a serialized copy of the user credentials exists
        /// </summary>
        /// <returns>True - exists, False - does not exist</returns>
        public static bool CachedCredentialsFound()
        {
            // Makes sure the settings are loaded, since this can be called before the application
            // load starts.
            LoadAppSettings();
            return File.Exists(efCloudFile.GetFilePathAndName(ApplicationManager.AppSetts.UserDetailsFile));
        }

        public static bool IwaEnabled()
        {
            LoadAppSettings();
            return (ApplicationManager.AppSetts.IsIntegratedWindowsAuthentication);
        }

        #endregion
    }
}
