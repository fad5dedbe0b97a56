/*
 * Boots the app and tracks its lifecycle. The constructor licenses and initializes the ArcGIS
 * runtime, reading optional extension keys and a licensing switch from ApplicationConfig.xml, then
 * shows MapPage inside a NavigationPage. OnStart, OnSleep and OnResume start location updates,
 * attach and detach the connectivity handler, and save and restore the breadcrumb animation state
 * across sleep, with the static IsSleeping flag keeping sleep and resume paired. Every
 * connectivity check goes through IsConnected, which combines device connectivity with portal
 * reachability and publishes the result through EFEventManager. Small data types carry captured
 * locations and build SQLite connection strings.
 */
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Models;
using Esri.ArcGISRuntime;
using Newtonsoft.Json;
using NLog;
using Plugin.Connectivity;
using Syncfusion.Licensing;
using System;
using System.IO;
using System.Xml;
using Xamarin.Forms;
using CyroRex.ViewModels;
using System.Collections.Generic;
using CyroRex.Utils;
using System.Linq;
using CyroRex.Events;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace CyroRex
{
    public partial class App : Application
    {
        /// <summary>
        /// Resolved once, when the type is first used, from the platform's INLogManager; every
        /// method here logs through it.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();
        /// <summary>
        /// Shared, platform-supplied location service; OnStart starts it, and both OnStart and
        /// OnResume log its authorization status.
        /// </summary>
        public static ILocationManager LocationManager = DependencyService.Get<ILocationManager>();
        /// <summary>
        /// Static so the sleep and resume handlers agree on state; OnSleep sets it and OnResume
        /// clears it, which makes each a no-op when called out of turn.
        /// </summary>
        public static bool IsSleeping { get; set; } = false;
        public static bool HasResumed { get; set; } = false;
        public static Task BackgroundTaskIDForAnimation { get; internal set; }
        /// <summary>
        /// Breadcrumb animation state captured in OnSleep and written back to WorkManagementTool in
        /// OnResume.
        /// </summary>
        public bool IsWasBreadcrumbAnimationRunningBeforeSleep = false;

        /// <summary>
        /// Used by IsConnected to read the saved portal selection.
        /// </summary>
        private PortalSelectionViewModel _portalSelectionViewModel { get; set; } = new PortalSelectionViewModel();
        
        public App()
        {
            try
            {
                nlogLogger.Trace("Entering App");
                SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
                InitializeComponent();
                // Licensing, runtime initialization and the main page are all handled only when
                // the ArcGIS runtime is not yet initialized.
                if (!ArcGISRuntimeEnvironment.IsInitialized)
                {
                    // When the config switch is on, no license is set at all and the runtime is
                    // initialized unlicensed.
                    if (!DoSuppressLicensingForDevelopment())
                    {
                        string[] arcGisLicenseExtensions = RetrieveArcGISLicenseExtensions();
                        string runtimeLicenseKey = "YOUR_ARCGIS_RUNTIME_LICENSE_KEY";
                        // With no extension keys in the config, the single-argument overload is
                        // used; otherwise the keys are passed alongside the runtime key.
                        if (arcGisLicenseExtensions.Length == 0)
                        {
                            ArcGISRuntimeEnvironment.SetLicense(runtimeLicenseKey);
                        }
                        else
                        {
                            ArcGISRuntimeEnvironment.SetLicense(runtimeLicenseKey, arcGisLicenseExtensions);
                        }
                    }
                    // A failed initialization is only logged, so the main page is still created
                    // afterwards.
                    try
                    {
                        ArcGISRuntimeEnvironment.Initialize();
                    }
                    catch (Exception arctimeException)
                    {
                        nlogLogger.Error(arctimeException, arctimeException.Message);
                    }

                    MainPage = new NavigationPage(new MapPage());
                    // Keeps ApplicationManager's screen size in step with the page from here on.
                    MainPage.SizeChanged += MainPage_SizeChanged;
                }
            }
            catch (Exception ex)
            {
                // Any other startup failure is logged as fatal and the application is closed.
                nlogLogger.Fatal(ex, ex.Message);
                EFUtils.CloseApplication();
            }
            nlogLogger.Trace("Exiting App");
        }

        /// <summary>
        /// True only when Settings has a DebugSuppressLicensing element whose text, lowercased, is
        /// exactly true; for example TRUE gives true, while yes or an empty element gives false. A
        /// missing file or an exception during the scan leaves the result false unless it was
        /// already set.
        /// </summary>
        private bool DoSuppressLicensingForDevelopment()
        {
            bool doSupressLicensing = false;
            XmlNode LastLocalConfiguration = GetLastLocalConfiguration();
            if (LastLocalConfiguration != null)
            {
                try
                {
                    foreach (XmlNode configurationProperty in LastLocalConfiguration.ChildNodes)
                    {
                        if (configurationProperty.NodeType == XmlNodeType.Element && configurationProperty.Name.Equals("DebugSuppressLicensing"))
                        {
                            foreach (XmlNode licensingParam in configurationProperty.ChildNodes)
                            {
                                if (licensingParam.NodeType == XmlNodeType.Text && !String.IsNullOrEmpty(licensingParam.Value) && "true".Equals(licensingParam.Value.ToLower()))
                                {
                                    doSupressLicensing = true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return doSupressLicensing;
        }

        /// <summary>
        /// Returns the first Settings element of ApplicationConfig.xml, located through the
        /// IEFCloudFile service, or null when the service or file is missing or the file cannot be
        /// loaded. Both config readers call this, so the file is parsed once for each.
        /// </summary>
        private XmlNode GetLastLocalConfiguration()
        {
            XmlNode xmlNode = null;
            IEFCloudFile efCloudFile = DependencyService.Get<IEFCloudFile>();
            if (efCloudFile != null)
            {
                string registeredServiceConfigurationPath = efCloudFile.GetFilePathAndName("ApplicationConfig.xml");
                if (File.Exists(registeredServiceConfigurationPath))
                {
                    XmlDocument selmezoServiceConfig = new XmlDocument();
                    // With no resolver, DTDs and external entities referenced by the file are not
                    // fetched while loading.
                    selmezoServiceConfig.XmlResolver = null;
                    try
                    {
                        selmezoServiceConfig.Load(registeredServiceConfigurationPath);
                        xmlNode = selmezoServiceConfig.GetElementsByTagName("Settings")[0];
                    }
                    catch { }
                }
            }
            return xmlNode;
        }

        /// <summary>
        /// Collects the text of each LicenseKey under Settings, GeneralAppSettings and
        /// ArcGISRuntimeExtensionLicenses, in document order and keeping duplicates; two LicenseKey
        /// elements give a two-item array. Empty text is skipped, an exception mid-scan returns
        /// whatever was gathered so far, and no config gives an empty array.
        /// </summary>
        private string[] RetrieveArcGISLicenseExtensions()
        {
            List<string> arcGisLicenseExtensions = new List<string>();
            XmlNode LastLocalConfiguration = GetLastLocalConfiguration();
            if (LastLocalConfiguration != null)
            {
                try
                {
                    foreach (XmlNode generalNode in LastLocalConfiguration.ChildNodes)
                    {
                        if (generalNode.NodeType == XmlNodeType.Element && generalNode.Name.Equals("GeneralAppSettings"))
                        {
                            foreach (XmlNode extensionsNode in generalNode.ChildNodes)
                            {
                                if (extensionsNode.NodeType == XmlNodeType.Element && extensionsNode.Name.Equals("ArcGISRuntimeExtensionLicenses"))
                                {
                                    foreach (XmlNode licenseKeyNode in extensionsNode.ChildNodes)
                                    {
                                        if (licenseKeyNode.NodeType == XmlNodeType.Element && licenseKeyNode.Name.Equals("LicenseKey"))
                                        {
                                            foreach (XmlNode licensingParam in licenseKeyNode.ChildNodes)
                                            {
                                                if (licensingParam.NodeType == XmlNodeType.Text && !String.IsNullOrEmpty(licensingParam.Value))
                                                {
                                                    arcGisLicenseExtensions.Add(licensingParam.Value);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return arcGisLicenseExtensions.ToArray();
        }

        private void MainPage_SizeChanged(object sender, EventArgs e)
        {
            ApplicationManager.screenHeight = MainPage.Height;
            ApplicationManager.screenWidth = MainPage.Width;
        }

        /// <summary>
        /// Async void, so the lifecycle call returns at the first await. Location updates start
        /// with background use enabled and recording off, then one connectivity check runs before
        /// the change handler is attached.
        /// </summary>
        protected override async void OnStart()
        {
            LocationManager.Start(isUsedInTheBackground: true, isCurrentlyRecordingGPSCoords: false);
            nlogLogger.Info("Current location permission for OnStart: " + LocationManager.LocationAuthorizationStatus);
            await IsConnected();
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
        }

        protected override void OnSleep()
        {
            nlogLogger.Trace("Entering OnSleep");
            try
            {
                // A second OnSleep without an OnResume in between returns here, so the handler is
                // not removed twice and the saved animation state is not overwritten.
                if (App.IsSleeping)
                    return;
                App.IsSleeping = true;
                // Connectivity changes are ignored while asleep; OnResume reattaches the handler
                // after its own check.
                CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
                IsWasBreadcrumbAnimationRunningBeforeSleep = ApplicationManager.WorkManagementTool.IsBreadCrumbAnimationRunning;
                base.OnSleep();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error putting application to sleep");
            }
            nlogLogger.Trace("Exiting OnSleep");
        }

        protected override async void OnResume()
        {
            nlogLogger.Trace("Entering OnResume");
            // A resume without a preceding sleep returns here, which keeps the handler attached in
            // OnStart from being attached a second time.
            if (!IsSleeping)
                return;
            base.OnResume();
            nlogLogger.Info("Current location permission for OnResume: " + LocationManager.LocationAuthorizationStatus);
            try
            {
                await IsConnected();
                CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
                // Cleared only after the check and resubscription; if either throws, the flag
                // stays set.
                IsSleeping = false;
                nlogLogger.Trace("OnResume Method Called");
                ApplicationManager.WorkManagementTool.IsBreadCrumbAnimationRunning = IsWasBreadcrumbAnimationRunningBeforeSleep;
                // Breadcrumbing restarts only if the animation was running when the app went to
                // sleep.
                if (IsWasBreadcrumbAnimationRunningBeforeSleep)
                {
                    EFEventManager.StartGPSBreadcrumbing(this);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error resuming the application.");
            }
            nlogLogger.Trace("Exiting OnResume");
        }

        /// <summary>
        /// Determines if the application should use work offline instead of the online portal workflow.
        /// 
        /// First determines whether the device is connected (using Plugin.Connectivity).
        /// Next, determines if the current portal is set in the settings.  If so, determine if the endpoint is resolvable.
        /// </summary>
        private async Task<bool> IsConnected() 
        {
            nlogLogger.Trace("Entering IsConnected");
            bool connected = false;
            try
            {
                // Starts from device connectivity; with a portal configured, the result also needs
                // the portal endpoint to resolve, so a device that is online with an unreachable
                // portal gives false.
                connected = CrossConnectivity.Current.IsConnected;
                var userPortalFile = _portalSelectionViewModel.ReadUserPortalFile();
                if (userPortalFile.IsPortalSetAlready)
                {
                    var isAvailable = await PortalEndpointValidator.Instance.IsEndpointResolvable(
                            userPortalFile.OrganizationUrl, userPortalFile.IsIntegratedWindowsAuthentication);
                    connected = CrossConnectivity.Current.IsConnected && isAvailable;
                }
                nlogLogger.Trace("Connected: " + connected);
                // Published on every call with a null sender, whether or not the value changed.
                EFEventManager.IsConnectedChanged(null, connected);
            }
            catch (Exception ex)
            {
                // On failure the event is not raised, and the value set so far, possibly the bare
                // device state, is returned.
                EFMessenger.ShowAndLogExceptions(ex, "Error checking if application is connected to internet.");
            }
            nlogLogger.Trace("Exiting IsConnected");
            return connected;
        }

        /// <summary>
        /// Each change reruns the full check, so portal reachability is re-evaluated as well.
        /// </summary>
        private async void Current_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            nlogLogger.Trace("Entering Current_ConnectivityChanged");
            await IsConnected();
            nlogLogger.Trace("Exiting Current_ConnectivityChanged");
        }
    }

    /// <summary>
    /// One location fix as captured by the device; Velocity and Course are nullable so a fix can
    /// lack them.
    /// </summary>
    public class LocationCollectedFromDevice
    {
        public DateTime TimeCollected { get; set; }
        public double LatitudeCaptured { get; set; }
        public double LongitudeCaptured { get; set; }
        public double HorizontalAccuracy { get; set; }
        public double? Velocity { get; set; }
        public double? Course { get; set; }
        public string ExceptionMessage { get; set; }

        public bool IsCollectedInBackground { get; set; }

    }

    public class PositionEventArgs
    {
        public LocationCollectedFromDevice Position { get; set; }
        /// <summary>
        /// Takes longitude before latitude, unlike the field order; for example (t, 10.5, 59.9,
        /// ...) stores LongitudeCaptured 10.5 and LatitudeCaptured 59.9.
        /// </summary>
        public PositionEventArgs(DateTime timeCaptured,
                                 double longitude,
                                 double latitude,
                                 double horizontalAccuracy,
                                 double? velocity,
                                 double? course, bool isCollectedInBackground)
        {
            Position = new LocationCollectedFromDevice()
            {
                TimeCollected = timeCaptured,
                LatitudeCaptured = latitude,
                LongitudeCaptured = longitude,
                HorizontalAccuracy = horizontalAccuracy,
                Velocity = velocity,
                Course = course,
                IsCollectedInBackground = isCollectedInBackground
            };
        }
    }

    public class SqliteConstants
    {
        /// <summary>
        /// For example, path "/data/app" and fileName "x.db" give "Data Source=/data/app/x.db;Pooling=False;".
        /// Each connection opens the file as it is then, as a stitch master replaced by a new copy.
        /// </summary>
        public static string GetSqliteConnectionString(string path, string fileName = ApplicationInitializer.CloudDatabaseFileName)
        {
            var dbPath = Path.Combine(path, fileName);
            return "Data Source=" + dbPath + ";Pooling=False;";
        }

    }
}
