/*
 * Drives the main map page. It exposes bindable flags and texts for the toolbar, splash screen and
 * status badges, plus relay commands for the buttons. Static EFEventManager events push state into
 * it: the first connectivity event builds the Map and may start a login from cached credentials,
 * config loading sets the start extent, which tool buttons show, the navigation handler and
 * geofencing, and app-data events close the splash once basemaps and operational layers have both
 * loaded. The GPS button steps through three states kept in GPSToolTaps. Zoom previous and next
 * walk an extent list that MainMapView_NavigationCompleted fills. Location updates drive
 * ProcessGeoFence, which warns about nearby features once each.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;

using Plugin.Media;
using Plugin.Media.Abstractions;

using CyroRex.Commanding;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Security.Managers;
using CyroRex.Utils;
using CyroRex.Views;

namespace CyroRex.ViewModels
{
    public class MapPageViewModel : ViewModelBase
    {
        #region Private Fields
        /// <summary>
        /// Image for the GPS button when GPS is off or in recenter mode; ActivateGPS, StopGPS and
        /// the error path all switch back to it.
        /// </summary>
        private const string gpsToolImage = "GPS_Toolbar40.png";
        private const string gpsActiveToolImage = "GPS_Toolbar40.png";
        /// <summary>
        /// Shown only in the second GPS state, while the location display auto-pans in Navigation
        /// mode.
        /// </summary>
        private const string gpsFollowMeToolImage = "GPSFollowMe_Toolbar40.png";
        /// <summary>
        /// Target of ZoomFullExtent. EFEventManager_evConfigLoaded sets it from the configured
        /// FullExtent; before that, LayerViewStateChangedEvent fills it from the first visible
        /// area, but only while it is still null.
        /// </summary>
        private Envelope m_InitialMapExtent;
        /// <summary>
        /// Set by the basemaps data-loaded event; the splash screen closes only when this and
        /// m_OperationalLayersLoaded are both true.
        /// </summary>
        private bool m_BasemapsLoaded;
        private bool m_OperationalLayersLoaded;
        /// <summary>
        /// Features already warned about, keyed "objectId|layerName", e.g. object id 42 in
        /// configured layer "Poles" gives "42|Poles". A key stays until its feature leaves the
        /// buffer, so each feature is announced once per visit.
        /// </summary>
        private ConcurrentDictionary<string, Feature> m_GeoFenceWarnedFeatures = new ConcurrentDictionary<string, Feature>();
        private EFLocalGDBStallion m_LocalGdbStallion = new EFLocalGDBStallion();
        /// <summary>
        /// Extents recorded after each finished navigation, oldest first; _mapExtentHistoryIndex
        /// points at the entry being shown and is -1 while the list is empty.
        /// </summary>
        private List<Envelope> _mapExtentHistory = new List<Envelope>();
        private int _mapExtentHistoryIndex = -1;
        /// <summary>
        /// False while a previous/next jump is in flight, so the NavigationCompleted it causes is
        /// not recorded as a new extent; the handler then sets it back to true.
        /// </summary>
        private bool _mapExtentHistoryNewExtent = true;
        /// <summary>
        /// Counts connectivity events; only the first one creates the Map and checks for cached
        /// credentials.
        /// </summary>
        public long m_IsConnectedChangedCount = 0;
        /// <summary>
        /// Set once the splash screen has closed after both data loads, so later data-loaded events
        /// do not close it again or re-run the URL scheme check.
        /// </summary>
        public bool m_InitialZoomFull = false;
        /// <summary>
        /// Resolved once, when the type is initialized, through the Xamarin.Forms
        /// DependencyService.
        /// </summary>
        private static INLogLogger nlogLogger = Xamarin.Forms.DependencyService.Get<INLogManager>().GetLog();
        /// <summary>
        /// Read on every location update; evConfigLoaded sets it when the geofence settings turn
        /// GeoFenceMe on.
        /// </summary>
        public bool m_GeoFenceMeEnabled = false;
        /// <summary>
        /// Created in the constructor with a count of one, so at most one ProcessGeoFence pass runs
        /// at a time.
        /// </summary>
        private System.Threading.SemaphoreSlim GeofencingLock;
        /// <summary>
        /// Position handled by the last geofence pass; ShouldGeoFence compares each new position
        /// with it to skip identical fixes.
        /// </summary>
        private MapPoint LastGeofencePoint;
        /// <summary>
        /// Keeps the memory debug timer from starting again if config loads a second time.
        /// </summary>
        private bool m_DebugTimerStarted = false;
        /// <summary>
        /// Overlay taken from EFUtils.GetToolGraphicsLayer during config load; ProcessGeoFence
        /// draws the tolerance buffer on it.
        /// </summary>
        private GraphicsOverlay m_GraphicsOverlay;
        #endregion Private Fields

        #region Public Fields
        /// <summary>
        /// Position in the GPS button cycle: 0 off, 1 recentering, 2 navigation follow-me.
        /// ActivateGPS advances it and StopGPS resets it.
        /// </summary>
        public int GPSToolTaps { get; set; }

        private Map _map;
        /// <summary>
        /// Assigned on the first connectivity event; like the other properties here, it raises
        /// PropertyChanged only when the value actually changes.
        /// </summary>
        public Map Map
        {
            get
            {
                return _map;
            }
            set
            {
                if (_map != value)
                {
                    _map = value;
                    OnPropertyChanged(nameof(Map));
                }
            }
        }

        private bool _basemapsToolVisible;
        public bool BasemapsToolVisible
        {
            get
            {
                return _basemapsToolVisible;
            }
            set
            {
                if (_basemapsToolVisible != value)
                {
                    _basemapsToolVisible = value;
                    OnPropertyChanged(nameof(BasemapsToolVisible));
                }
            }
        }

        private bool _addDataToolVisible;
        public bool AddDataToolVisible
        {
            get
            {
                return _addDataToolVisible;
            }
            set
            {
                if (_addDataToolVisible != value)
                {
                    _addDataToolVisible = value;
                    OnPropertyChanged(nameof(AddDataToolVisible));
                }
            }
        }

        private bool _AddDataToolButtonVisible;
        public bool AddDataToolButtonVisible
        {
            get
            {
                return _AddDataToolButtonVisible;
            }
            set
            {
                if (_AddDataToolButtonVisible != value)
                {
                    _AddDataToolButtonVisible = value;
                    OnPropertyChanged(nameof(AddDataToolButtonVisible));
                }
            }
        }

        private bool _bookmarksToolVisible;
        public bool BookmarksToolVisible
        {
            get
            {
                return _bookmarksToolVisible;
            }
            set
            {
                if (_bookmarksToolVisible != value)
                {
                    _bookmarksToolVisible = value;
                    OnPropertyChanged(nameof(BookmarksToolVisible));
                }
            }
        }

        private bool _BookmarksToolButtonVisible;
        public bool BookmarksToolButtonVisible
        {
            get
            {
                return _BookmarksToolButtonVisible;
            }
            set
            {
                if (_BookmarksToolButtonVisible != value)
                {
                    _BookmarksToolButtonVisible = value;
                    OnPropertyChanged(nameof(BookmarksToolButtonVisible));
                }
            }
        }

        private bool _circuitViewerToolVisible;
        public bool CircuitViewerToolVisible
        {
            get
            {
                return _circuitViewerToolVisible;
            }
            set
            {
                if (_circuitViewerToolVisible != value)
                {
                    _circuitViewerToolVisible = value;
                    OnPropertyChanged(nameof(CircuitViewerToolVisible));
                }
            }
        }

        private bool _circuitFilterToolVisible;
        public bool CircuitFilterToolVisible
        {
            get
            {
                return _circuitFilterToolVisible;
            }
            set
            {
                if (_circuitFilterToolVisible != value)
                {
                    _circuitFilterToolVisible = value;
                    OnPropertyChanged(nameof(CircuitFilterToolVisible));
                }
            }
        }

        private bool _googleStreetViewToolVisible;
        public bool GoogleStreetViewToolVisible
        {
            get
            {
                return _googleStreetViewToolVisible;
            }
            set
            {
                if (_googleStreetViewToolVisible != value)
                {
                    _googleStreetViewToolVisible = value;
                    OnPropertyChanged(nameof(GoogleStreetViewToolVisible));
                }
            }
        }

        private bool _measureToolVisible;
        public bool MeasureToolVisible
        {
            get
            {
                return _measureToolVisible;
            }
            set
            {
                if (_measureToolVisible != value)
                {
                    _measureToolVisible = value;
                    OnPropertyChanged(nameof(MeasureToolVisible));
                }
            }
        }

        private bool _MeasureToolButtonVisible;
        public bool MeasureToolButonVisible
        {
            get
            {
                return _MeasureToolButtonVisible;
            }
            set
            {
                if (_MeasureToolButtonVisible != value)
                {
                    _MeasureToolButtonVisible = value;
                    OnPropertyChanged(nameof(MeasureToolButonVisible));
                }
            }
        }

        private bool _addressSearchToolVisible;
        public bool AddressSearchToolVisible
        {
            get
            {
                return _addressSearchToolVisible;
            }
            set
            {
                if (_addressSearchToolVisible != value)
                {
                    _addressSearchToolVisible = value;
                    OnPropertyChanged(nameof(AddressSearchToolVisible));
                }
            }
        }

        private bool _AddressSearchToolButtonVisible;
        public bool AddressSearchToolButtonVisible
        {
            get
            {
                return _AddressSearchToolButtonVisible;
            }
            set
            {
                if (_AddressSearchToolButtonVisible != value)
                {
                    _AddressSearchToolButtonVisible = value;
                    OnPropertyChanged(nameof(AddressSearchToolButtonVisible));
                }
            }
        }

        private bool _identifyToolVisible;
        public bool IdentifyToolVisible
        {
            get
            {
                return _identifyToolVisible;
            }
            set
            {
                if (_identifyToolVisible != value)
                {
                    _identifyToolVisible = value;
                    OnPropertyChanged(nameof(IdentifyToolVisible));
                }
            }
        }

        private bool _IdentifyToolButtonVisible;
        public bool IdentifyToolButtonVisible
        {
            get
            {
                return _IdentifyToolButtonVisible;
            }
            set
            {
                if (_IdentifyToolButtonVisible != value)
                {
                    _IdentifyToolButtonVisible = value;
                    OnPropertyChanged(nameof(IdentifyToolButtonVisible));
                }
            }
        }

        private bool _assetSearchToolVisible;
        public bool AssetSearchToolVisible
        {
            get
            {
                return _assetSearchToolVisible;
            }
            set
            {
                if (_assetSearchToolVisible != value)
                {
                    _assetSearchToolVisible = value;
                    OnPropertyChanged(nameof(AssetSearchToolVisible));
                }
            }
        }

        private bool _AssetSearchToolButtonVisible;
        public bool AssetSearchToolButtonVisible
        {
            get
            {
                return _AssetSearchToolButtonVisible;
            }
            set
            {
                if (_AssetSearchToolButtonVisible != value)
                {
                    _AssetSearchToolButtonVisible = value;
                    OnPropertyChanged(nameof(AssetSearchToolButtonVisible));
                }
            }
        }

        private bool _workManagementToolVisible;
        public bool WorkManagementToolVisible
        {
            get
            {
                return _workManagementToolVisible;
            }
            set
            {
                if (_workManagementToolVisible != value)
                {
                    _workManagementToolVisible = value;
                    OnPropertyChanged(nameof(WorkManagementToolVisible));
                }
            }
        }

        private bool _clickIntegrationToolVisible;
        public bool ClickIntegrationToolVisible
        {
            get
            {
                return _clickIntegrationToolVisible;
            }
            set
            {
                if (_clickIntegrationToolVisible != value)
                {
                    _clickIntegrationToolVisible = value;
                    OnPropertyChanged(nameof(ClickIntegrationToolVisible));
                }
            }
        }

        private bool _tracingToolVisible;
        public bool TracingToolVisible
        {
            get
            {
                return _tracingToolVisible;
            }
            set
            {
                if (_tracingToolVisible != value)
                {
                    _tracingToolVisible = value;
                    OnPropertyChanged(nameof(TracingToolVisible));
                }
            }
        }

        private bool _tracingToolButtonVisible;
        public bool TracingToolButtonVisible
        {
            get
            {
                return _tracingToolButtonVisible;
            }
            set
            {
                if (_tracingToolButtonVisible != value)
                {
                    _tracingToolButtonVisible = value;
                    OnPropertyChanged(nameof(TracingToolButtonVisible));
                }
            }
        }

        private bool _mapMarkupToolVisible;
        public bool MapMarkupToolVisible
        {
            get
            {
                return _mapMarkupToolVisible;
            }
            set
            {
                if (_mapMarkupToolVisible != value)
                {
                    _mapMarkupToolVisible = value;
                    OnPropertyChanged(nameof(MapMarkupToolVisible));
                }
            }
        }

        private bool _mapMarkupToolButtonVisible;
        public bool MapMarkupToolButtonVisible
        {
            get
            {
                return _mapMarkupToolButtonVisible;
            }
            set
            {
                if (_mapMarkupToolButtonVisible != value)
                {
                    _mapMarkupToolButtonVisible = value;
                    OnPropertyChanged(nameof(MapMarkupToolButtonVisible));
                }
            }
        }

        private bool _downloadToolVisible;
        public bool DownloadToolVisible
        {
            get
            {
                return _downloadToolVisible;
            }
            set
            {
                if (_downloadToolVisible != value)
                {
                    _downloadToolVisible = value;
                    OnPropertyChanged(nameof(DownloadToolVisible));
                }
            }
        }

        private bool _DownloadToolButtonVisible;
        public bool DownloadToolButtonVisible
        {
            get
            {
                return _DownloadToolButtonVisible;
            }
            set
            {
                if (_DownloadToolButtonVisible != value)
                {
                    _DownloadToolButtonVisible = value;
                    OnPropertyChanged(nameof(DownloadToolButtonVisible));
                }
            }
        }

        private bool _administrativeToolsVisible;
        public bool AdministrativeToolsVisible
        {
            get
            {
                return _administrativeToolsVisible;
            }
            set
            {
                if (_administrativeToolsVisible != value)
                {
                    _administrativeToolsVisible = value;
                    OnPropertyChanged(nameof(AdministrativeToolsVisible));
                }
            }
        }

        private bool _connectedToInternet;
        public bool ConnectedToInternet
        {
            get
            {
                return _connectedToInternet;
            }
            set
            {
                if (_connectedToInternet != value)
                {
                    _connectedToInternet = value;
                    OnPropertyChanged(nameof(ConnectedToInternet));
                }
            }
        }

        private bool _gPSIsActive;
        public bool GPSIsActive
        {
            get
            {
                return _gPSIsActive;
            }
            set
            {
                if (value != _gPSIsActive)
                {
                    _gPSIsActive = value;
                    OnPropertyChanged(nameof(GPSIsActive));
                }
            }
        }

        /// <summary>
        /// Plain auto-property; unlike the properties around it, it raises no change notification.
        /// </summary>
        public bool GPSBeingEnabled { get; set; }

        /// <summary>
        /// Starts with the GPS-off image so the button shows a state before any tap.
        /// </summary>
        private string _gPSToolImage = gpsToolImage;
        public string GPSToolImage
        {
            get
            {
                return _gPSToolImage;
            }
            set
            {
                if (_gPSToolImage != value)
                {
                    _gPSToolImage = value;
                    OnPropertyChanged(nameof(GPSToolImage));
                }
            }
        }

        private bool _gPSButtonEnabled;
        public bool GPSButtonEnabled
        {
            get
            {
                return _gPSButtonEnabled;
            }
            set
            {
                if (_gPSButtonEnabled != value)
                {
                    _gPSButtonEnabled = value;
                    OnPropertyChanged(nameof(GPSButtonEnabled));
                }
            }
        }

        private string _loggedInUser;
        public string LoggedInUser
        {
            get
            {
                return _loggedInUser;
            }
            set
            {
                if (_loggedInUser != value)
                {
                    _loggedInUser = value;
                    OnPropertyChanged(nameof(LoggedInUser));
                }
            }
        }

        private string _portalGroupName;
        public string PortalGroupName
        {
            get
            {
                return _portalGroupName;
            }
            set
            {
                if (_portalGroupName != value)
                {
                    _portalGroupName = value;
                    OnPropertyChanged(nameof(PortalGroupName));
                }
            }
        }

        private string _currentMapScale;
        public string CurrentMapScale
        {
            get
            {
                return _currentMapScale;
            }
            set
            {
                if (_currentMapScale != value)
                {
                    _currentMapScale = value;
                    OnPropertyChanged(nameof(CurrentMapScale));
                }
            }
        }

        private string _selectedWorkOrderDisplayValue;
        public string SelectedWorkOrderDisplayValue
        {
            get
            {
                return _selectedWorkOrderDisplayValue;
            }
            set
            {
                if (_selectedWorkOrderDisplayValue != value)
                {
                    _selectedWorkOrderDisplayValue = value;
                    OnPropertyChanged(nameof(SelectedWorkOrderDisplayValue));
                }
            }
        }

        private bool _selectedWorkOrderDisplayValueVisible;
        public bool SelectedWorkOrderDisplayValueVisible
        {
            get
            {
                return _selectedWorkOrderDisplayValueVisible;
            }
            set
            {
                if (_selectedWorkOrderDisplayValueVisible != value)
                {
                    _selectedWorkOrderDisplayValueVisible = value;
                    OnPropertyChanged(nameof(SelectedWorkOrderDisplayValueVisible));
                }
            }
        }

        private string _activeToolText;
        public string ActiveToolText
        {
            get
            {
                return _activeToolText;
            }
            set
            {
                if (_activeToolText != value)
                {
                    _activeToolText = value;
                    OnPropertyChanged(nameof(ActiveToolText));
                }
            }
        }

        private bool _splashScreenVisible = true;
        /// <summary>
        /// Starts visible. Its setter keeps IsToolbarVisible the opposite of this flag, e.g. hiding
        /// the splash shows the toolbar.
        /// </summary>
        public bool SplashScreenVisible
        {
            get
            {
                return _splashScreenVisible;
            }
            set
            {
                if (_splashScreenVisible != value)
                {
                    _splashScreenVisible = value;
                    // Set before this property's own notification, so a change raises
                    // IsToolbarVisible's PropertyChanged first.
                    IsToolbarVisible = !_splashScreenVisible;
                    OnPropertyChanged(nameof(SplashScreenVisible));
                }
            }
        }

        private string _splashScreenText = "Checking for internet connection ...";
        /// <summary>
        /// Holds the startup text until EFEventManager_evSplashScreenTextChanged replaces it.
        /// </summary>
        public string SplashScreenText
        {
            get
            {
                return _splashScreenText;
            }
            set
            {
                if (_splashScreenText != value)
                {
                    _splashScreenText = value;
                    OnPropertyChanged(nameof(SplashScreenText));
                }
            }
        }

        private bool _isToolbarVisible = true;
        /// <summary>
        /// Starts true even though the splash also starts visible; it follows the splash only once
        /// SplashScreenVisible changes.
        /// </summary>
        public bool IsToolbarVisible
        {
            get
            {
                return _isToolbarVisible;
            }
            set
            {
                if (_isToolbarVisible != value)
                {
                    _isToolbarVisible = value;
                    OnPropertyChanged(nameof(IsToolbarVisible));
                }
            }
        }

        private int _downloadCount = 0;
        /// <summary>
        /// Raw count from the download indicator event; DownloadCountText holds the capped text
        /// that is shown.
        /// </summary>
        public int DownloadCount
        {
            get
            {
                return _downloadCount;
            }
            set
            {
                if (_downloadCount != value)
                {
                    _downloadCount = value;
                    OnPropertyChanged(nameof(DownloadCount));
                }
            }
        }

        private string _downloadCountText;
        /// <summary>
        /// Either the count as text or "9+" for counts above nine.
        /// </summary>
        public string DownloadCountText
        {
            get
            {
                return _downloadCountText;
            }
            set
            {
                if (_downloadCountText != value)
                {
                    _downloadCountText = value;
                    OnPropertyChanged(nameof(DownloadCountText));
                }
            }
        }

        private bool _downloadCountVisible = false;
        public bool DownloadCountVisible
        {
            get
            {
                return _downloadCountVisible;
            }
            set
            {
                if (_downloadCountVisible != value)
                {
                    _downloadCountVisible = value;
                    OnPropertyChanged(nameof(DownloadCountVisible));
                }
            }
        }

        private string _newWorkAssignmentCount;
        /// <summary>
        /// Shown text for new work assignments, capped at "9+" like the download badge.
        /// </summary>
        public string NewWorkAssignmentCount
        {
            get
            {
                return _newWorkAssignmentCount;
            }
            set
            {
                if (_newWorkAssignmentCount != value)
                {
                    _newWorkAssignmentCount = value;
                    OnPropertyChanged(nameof(NewWorkAssignmentCount));
                }
            }
        }

        private bool _newWorkAssignmentCountVisible = false;
        public bool NewWorkAssignmentCountVisible
        {
            get
            {
                return _newWorkAssignmentCountVisible;
            }
            set
            {
                if (_newWorkAssignmentCountVisible != value)
                {
                    _newWorkAssignmentCountVisible = value;
                    OnPropertyChanged(nameof(NewWorkAssignmentCountVisible));
                }
            }
        }

        private bool _workManagementToolButtonVisible;
        public bool WorkManagementToolButtonVisible
        {
            get
            {
                return _workManagementToolButtonVisible;
            }
            set
            {
                if (_workManagementToolButtonVisible != value)
                {
                    _workManagementToolButtonVisible = value;
                    OnPropertyChanged(nameof(WorkManagementToolButtonVisible));
                }
            }
        }

        private bool _clickIntegrationToolButtonVisible;
        public bool ClickIntegrationToolButtonVisible
        {
            get
            {
                return _clickIntegrationToolButtonVisible;
            }
            set
            {
                if (_clickIntegrationToolButtonVisible != value)
                {
                    _clickIntegrationToolButtonVisible = value;
                    OnPropertyChanged(nameof(ClickIntegrationToolButtonVisible));
                }
            }
        }

        private bool _circuitViewerToolButtonVisible;
        public bool CircuitViewerToolButtonVisible
        {
            get
            {
                return _circuitViewerToolButtonVisible;
            }
            set
            {
                if (_circuitViewerToolButtonVisible != value)
                {
                    _circuitViewerToolButtonVisible = value;
                    OnPropertyChanged(nameof(CircuitViewerToolButtonVisible));
                }
            }
        }

        private bool _circuitFilterToolButtonVisible;
        public bool CircuitFilterToolButtonVisible
        {
            get
            {
                return _circuitFilterToolButtonVisible;
            }
            set
            {
                if (_circuitFilterToolButtonVisible != value)
                {
                    _circuitFilterToolButtonVisible = value;
                    OnPropertyChanged(nameof(CircuitFilterToolButtonVisible));
                }
            }
        }

        private bool _googleStreetViewToolButtonVisible;
        public bool GoogleStreetViewToolButtonVisible
        {
            get
            {
                return _googleStreetViewToolButtonVisible;
            }
            set
            {
                if (_googleStreetViewToolButtonVisible != value)
                {
                    _googleStreetViewToolButtonVisible = value;
                    OnPropertyChanged(nameof(GoogleStreetViewToolButtonVisible));
                }
            }
        }

        private bool _showMemoryDebugButton = false;
        public bool ShowMemoryDebugButton
        {
            get
            {
                return _showMemoryDebugButton;
            }
            set
            {
                if (_showMemoryDebugButton != value)
                {
                    _showMemoryDebugButton = value;
                    OnPropertyChanged(nameof(ShowMemoryDebugButton));
                }
            }
        }

        /// <summary>
        /// Computed on each read and null when ApplicationManager.MemoryCheck is null; the
        /// five-second timer started in evConfigLoaded raises its change notification.
        /// </summary>
        public string MemoryDebugText { get { return ApplicationManager.MemoryCheck?.GetCurrentText(); } }

        private bool _logInToolButtonVisible = true;
        /// <summary>
        /// Visible until config loads, when evConfigLoaded hides it.
        /// </summary>
        public bool LogInToolButtonVisible
        {
            get
            {
                return _logInToolButtonVisible;
            }
            set
            {
                if (_logInToolButtonVisible != value)
                {
                    _logInToolButtonVisible = value;
                    OnPropertyChanged(nameof(LogInToolButtonVisible));
                }
            }
        }

        private bool _zoomToolButtonsVisible;
        public bool ZoomToolButtonsVisible
        {
            get
            {
                return _zoomToolButtonsVisible;
            }
            set
            {
                if (_zoomToolButtonsVisible != value)
                {
                    _zoomToolButtonsVisible = value;
                    OnPropertyChanged(nameof(ZoomToolButtonsVisible));
                }
            }
        }

        private bool _simulatorToolButtonVisible;
        public bool SimulatorToolButtonVisible
        {
            get
            {
                return _simulatorToolButtonVisible;
            }
            set
            {
                if (_simulatorToolButtonVisible != value)
                {
                    _simulatorToolButtonVisible = value;
                    OnPropertyChanged(nameof(SimulatorToolButtonVisible));
                }
            }
        }

        private bool _simulatorToolVisible;
        public bool SimulatorToolVisible
        {
            get
            {
                return _simulatorToolVisible;
            }
            set
            {
                if (_simulatorToolVisible != value)
                {
                    _simulatorToolVisible = value;
                    OnPropertyChanged(nameof(SimulatorToolVisible));
                }
            }
        }

        #endregion Public Fields

        #region Constructor

        /// <summary>
        /// Registers this instance as ApplicationManager.MainMapPage and builds the commands before
        /// subscribing, because the handlers set IsEnabled on those commands. The subscriptions are
        /// on static events, so they keep this view model referenced for as long as they stay
        /// attached.
        /// </summary>
        public MapPageViewModel() : base(string.Empty)
        {
            ApplicationManager.MainMapPage = this;
            WireCommands();
            EFEventManager.evAppDataLoaded += EFEventManager_evAppDataLoaded;
            EFEventManager.evSplashScreenTextChanged += EFEventManager_evSplashScreenTextChanged;
            EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
            EFEventManager.evDownloadCountIndicatorUpdated += EFEventManager_evDownloadCountIndicatorUpdated;
            EFEventManager.evNewWorkAssignmentCountIndicatorUpdated += EFEventManager_evNewWorkAssignmentsCountIndicatorUpdated;
            EFEventManager.evPortalSelectionCancelled += EFEventManager_evPortalSelectionCancelled;
            // One slot: ProcessGeoFence's WaitAsync succeeds only when no other pass holds it.
            GeofencingLock = new SemaphoreSlim(1, 1);
        }
        #endregion Constructor

        #region Commands
        public RelayCommand LaunchToolCommand { get; private set; }
        public RelayCommand BaseMapsToolCommand { get; private set; }
        public RelayCommand ActivateGPSCommand { get; private set; }
        public RelayCommand ZoomFullExtentCommand { get; private set; }
        public RelayCommand ZoomPreviousCommand { get; private set; }
        public RelayCommand ZoomNextCommand { get; private set; }
        public RelayCommand PanModeCommand { get; private set; }
        public RelayCommand SetMapScaleCommand { get; private set; }
        public RelayCommand LogInCommand { get; private set; }
        public RelayCommand ShowMemoryDebugCommand { get; private set; }

        /// <summary>
        /// Creates every command with its starting enabled state. Basemaps, full extent and pan
        /// wait for LoadDefaultMap; previous and next wait for the extent history; login waits for
        /// the connectivity handler.
        /// </summary>
        private void WireCommands()
        {
            LaunchToolCommand = new RelayCommand(LaunchTool) { IsEnabled = true };
            BaseMapsToolCommand = new RelayCommand(BaseMapsTool) { IsEnabled = false };
            ActivateGPSCommand = new RelayCommand(ActivateGPSCmd) { IsEnabled = true };
            ZoomFullExtentCommand = new RelayCommand(ZoomFullExtent) { IsEnabled = false };
            ZoomPreviousCommand = new RelayCommand(ZoomPreviousExtent) { IsEnabled = false };
            ZoomNextCommand = new RelayCommand(ZoomNextExtent) { IsEnabled = false };
            PanModeCommand = new RelayCommand(PanMode) { IsEnabled = false };
            SetMapScaleCommand = new RelayCommand(SetMapScale) { IsEnabled = true };
            LogInCommand = new RelayCommand(LogIn) { IsEnabled = false };
            ShowMemoryDebugCommand = new RelayCommand(ShowMemoryDebugPage) { IsEnabled = true };
        }

        /// <summary>
        /// The command parameter must be a boxed EFTools value; any other type makes the cast
        /// throw, and a null parameter throws on unboxing.
        /// </summary>
        public void LaunchTool(object parameter)
        {
            EFEventManager.EFToolChanged(this, (EFTools)parameter);
        }

        /// <summary>
        /// Ignores its parameter and always raises the tool change for the basemaps tool.
        /// </summary>
        public void BaseMapsTool(object parameter)
        {
            EFEventManager.EFToolChanged(this, EFTools.BasemapsTool);
        }

        /// <summary>
        /// async void bridge for the command; ActivateGPS catches and reports its own exceptions.
        /// </summary>
        private async void ActivateGPSCmd(object parameter)
        {
            await ActivateGPS();
        }

        /// <summary>
        /// Does the same as the third GPS state: rotation reset first, then the button is reset,
        /// GPS is deactivated and GPSToolTaps goes to 0, so the next tap starts the cycle again.
        /// </summary>
        public async Task StopGPS(object parameter = null)
        {
            await ApplicationManager.MainMapView.SetViewpointRotationAsync(0);
            GPSToolImage = gpsToolImage;
            GPSIsActive = false;
            EFLocationStallion.DeactivateGPS();
            GPSToolTaps = 0;
        }

        /// <summary>
        /// Each tap advances one state. Taps 0 initializes GPS with Recenter panning and moves to
        /// 1. Taps 1 switches to Navigation with the follow-me image and moves to 2. Taps 2 resets
        /// rotation, stops GPS and returns to 0. Any exception resets everything to the off state.
        /// </summary>
        public async Task ActivateGPS()
        {
            try
            {
                // A refused permission or missing GPS settings returns before the switch, so
                // GPSToolTaps is left unchanged and the next tap tries the same state again.
                bool gpsRequestAccepted = await EFUtils.RequestPermission(Plugin.Permissions.Abstractions.Permission.Location);
                if (!gpsRequestAccepted)
                {
                    await EFMessenger.warningMsg("Unable to start GPS. Please open your location settings on your device to enable Location Services.");
                    return;
                }

                if (ConfigManager.GPSSettings == null)
                {
                    await EFMessenger.warningMsg("Unable to start GPS.  GPS Settings in configuration file is not set up.");
                    return;
                }

                //Turn off the calibration display in case it is open
                DependencyService.Get<ICompassCalibration>().ToggleCalibrationDisplay(false);

                // Trace of a full cycle: 0 to 1 (Recenter), 1 to 2 (Navigation), 2 to 0 (stopped).
                // GPSToolTaps becomes 1 whether or not InitializeGPS returned true.
                switch (GPSToolTaps)
                {
                    case 0:
                        if (EFLocationStallion.InitializeGPS())
                        {
                            GPSToolImage = gpsToolImage;
                            GPSIsActive = true;
                            // The auto-pan mode is set before the display is enabled, so the first
                            // displayed location already recenters.
                            ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode.Recenter;
                            ApplicationManager.MainMapView.LocationDisplay.IsEnabled = true;
                        }
                        GPSToolTaps++;
                        break;
                    case 1:
                        GPSToolImage = gpsFollowMeToolImage;
                        GPSIsActive = true;
                        ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = LocationDisplayAutoPanMode.Navigation;
                        // With GPSUserControlDisabled the count goes back to 0 instead of 2. The
                        // next tap then runs case 0 again, so the button switches between Recenter
                        // and Navigation and never reaches the stop state.
                        if (ConfigManager.GeneralAppSettings != null && ConfigManager.GeneralAppSettings.GPSUserControlDisabled)
                        {
                            GPSToolTaps = 0;
                            break;
                        }
                        GPSToolTaps++;
                        break;
                    case 2:
                        // Navigation mode can rotate the map, so north-up is restored before GPS
                        // is turned off.
                        await ApplicationManager.MainMapView.SetViewpointRotationAsync(0);
                        GPSToolImage = gpsToolImage;
                        GPSIsActive = false;
                        EFLocationStallion.DeactivateGPS();
                        GPSToolTaps = 0;
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any failure in the sequence leaves the button in the off state with the count
                // reset.
                GPSToolImage = gpsToolImage;
                GPSIsActive = false;
                EFLocationStallion.DeactivateGPS();
                GPSToolTaps = 0;
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Subscribes to location changes only when InitializeGPS succeeds; each successful call
        /// adds another subscription to the same handler.
        /// </summary>
        public void GeoFenceMe()
        {
            if (EFLocationStallion.InitializeGPS())
            {
                ApplicationManager.MainMapView.LocationDisplay.LocationChanged += LocationDisplay_LocationChanged;
                EFMessenger.toastMsg("Geofencing has started ...");
            }
        }

        /// <summary>
        /// async void event handler. Fixes without a position are ignored, and m_GeoFenceMeEnabled
        /// is checked on every update, so clearing the flag stops processing without unsubscribing.
        /// </summary>
        private async void LocationDisplay_LocationChanged(object sender, Esri.ArcGISRuntime.Location.Location e)
        {
            if (e.Position != null)
            {
                if (m_GeoFenceMeEnabled)
                {
                    await ProcessGeoFence(e.Position);
                }
            }
        }

        /// <summary>
        /// Waits at most 25 ms for GeofencingLock; if another pass holds it, the update is dropped
        /// without processing. Inside, it warns about newly intersected features, drops features no
        /// longer intersected, then holds the lock for at least 10 s in total. It returns true in
        /// every case.
        /// </summary>
        private async Task<bool> ProcessGeoFence(MapPoint userPosition)
        {
            var startGeoFenceTime = DateTime.UtcNow;

            if (await GeofencingLock.WaitAsync(25))
            {
                try
                {
                    // An exact repeat of the last processed position skips the queries but still
                    // reaches the 10 s hold below.
                    if (ShouldGeoFence(userPosition))
                    {
                        LastGeofencePoint = userPosition;
                        // Projected to Web Mercator so each layer's Tolerance is applied as a
                        // buffer distance in that spatial reference's units (meters).
                        MapPoint latestPositionWebMercator = GeometryEngine.Project(userPosition, SpatialReferences.WebMercator) as MapPoint;

                        foreach (GeoFenceLayer gfl in ConfigManager.GeoFenceSettings.GeoFenceLayers)
                        {
                            // Several map layers can share one configured name; every one of them
                            // is queried.
                            List<Layer> layersWithNameFound = EFUtils.GetMapLayersByName(gfl.Name);
                            // One buffer per configured layer, using that layer's own tolerance.
                            Geometry buffPoly = GeometryEngine.Buffer(latestPositionWebMercator, gfl.Tolerance);

                            //When configured attach the geofenced polygon to the graphics overlay so its displayed on the map view
                            if (ConfigManager.GeoFenceSettings.ShowTolerancePolygon)
                            {
                                // Cleared before each add, so with several configured layers only
                                // the last layer's buffer stays drawn.
                                m_GraphicsOverlay.Graphics.Clear();
                                Esri.ArcGISRuntime.UI.Graphic buffGraphic = new Esri.ArcGISRuntime.UI.Graphic();
                                buffGraphic.Geometry = buffPoly;
                                buffGraphic.Symbol = EFUtils.GetPolygonLightHighlightSymbol();
                                m_GraphicsOverlay.Graphics.Add(buffGraphic);
                            }

                            //When more than 1 layer with the same name is loaded in the map its warnings still need to get triggered
                            foreach (Layer l in layersWithNameFound)
                            {
                                // Only feature layers are queried. The table is cast to
                                // GeodatabaseFeatureTable; any exception goes to the outer catch
                                // and ends the rest of this pass.
                                if (l is FeatureLayer)
                                {
                                    FeatureLayer flyr = (FeatureLayer)l;
                                    GeodatabaseFeatureTable gft = (GeodatabaseFeatureTable)flyr.FeatureTable;
                                    // ConfigureAwait(true) resumes on the captured context, so the
                                    // overlay and message calls that follow run where this method
                                    // started.
                                    FeatureQueryResult fr = await m_LocalGdbStallion.QueryFeatureTable(gft, buffPoly, SpatialRelationship.Intersects).ConfigureAwait(true);

                                    if (fr != null)
                                    {
                                        // Collects lines for every newly intersected feature in
                                        // this layer, so each layer produces at most one warning
                                        // message per pass.
                                        StringBuilder fenceText = new StringBuilder();

                                        foreach (Feature feat in fr)
                                        {
                                            // The key pairs the object id with the configured
                                            // layer name, not the map layer's name, so duplicate
                                            // map layers with that name share keys and a feature
                                            // is warned about only once.
                                            long featureFid = Convert.ToInt64(feat.GetAttributeValue(gft.ObjectIdField).ToString());
                                            string identifiedFeat = featureFid.ToString() + "|" + gfl.Name;

                                            if (!m_GeoFenceWarnedFeatures.ContainsKey(identifiedFeat))
                                            {
                                                // Each entry already ends with AppendLine, so this
                                                // extra AppendLine puts a blank line between
                                                // entries.
                                                if (fenceText.Length > 0)
                                                {
                                                    fenceText.AppendLine();
                                                }

                                                //When a warning field is configured get the actual display value
                                                string warningVal = GetSubtypeOrDomainString(feat, gfl);

                                                // warningVal is looked up before this check. When
                                                // the feature has the warning field, the message
                                                // names the upper-cased layer and that display
                                                // value; concatenating a null value adds nothing.
                                                // Otherwise a generic message names the layer.
                                                if (feat.Attributes.ContainsKey(gfl.WarningField))
                                                {
                                                    fenceText.AppendLine("You are in the vicinity of " + flyr.Name.ToUpper() + " " + warningVal + " ...");
                                                }
                                                else
                                                {
                                                    fenceText.AppendLine("You are in the vicinity of a location of interest in the " + flyr.Name + " layer ...");
                                                }

                                                // TryAdd returns false when the key is already
                                                // present. The loop ends on success or after 100
                                                // attempts, and the log entry is written when the
                                                // counter reaches 100.
                                                int maxRetries = 0;
                                                bool addSuccessful;

                                                do
                                                {
                                                    addSuccessful = m_GeoFenceWarnedFeatures.TryAdd(identifiedFeat, feat);
                                                    maxRetries++;
                                                }
                                                while (addSuccessful == false && maxRetries < 100);

                                                if (maxRetries == 100)
                                                {
                                                    nlogLogger.Warn("Maximum number of retries of 100 hit to add " + identifiedFeat + " has been hit", new object[] { });
                                                }
                                            }
                                        }

                                        // No message is raised when every intersected feature was
                                        // already warned about.
                                        if (fenceText.Length > 0)
                                        {
                                            // When speech is configured, it is started before the
                                            // warning message is shown; both use the same text.
                                            if (ConfigManager.GeoFenceSettings.TextToSpeech)
                                            {
                                                EFUtils.TextToSpeech(fenceText.ToString());
                                            }

                                            EFMessenger.warningMsg(fenceText.ToString());
                                        }
                                    }
                                }
                            }
                        }

                        //Look through the features that have been warned to see if they are still within distance
                        //with dictionary must use foreach loop
                        List<KeyValuePair<string, Feature>> kvpList = new List<KeyValuePair<string, Feature>>();

                        foreach (KeyValuePair<string, Feature> kvp in m_GeoFenceWarnedFeatures)
                        {
                            // Index 0 of the key is the object id and index 1 is the configured
                            // layer name, as built when the key was added.
                            string[] splitKey = kvp.Key.Split('|');
                            string gflName = splitKey[1];
                            // Finds the configured layer by upper-cased name, so the comparison
                            // ignores case.
                            double tolerance = ConfigManager.GeoFenceSettings.GeoFenceLayers.FirstOrDefault(g => g.Name.ToUpper() == gflName.ToUpper()).Tolerance;

                            // Rebuilt for each key from the same projected position, using that
                            // key's layer tolerance.
                            Geometry buffPolyFinal = GeometryEngine.Buffer(latestPositionWebMercator, tolerance);
                            // The query goes against the feature's own table and the whole buffer,
                            // not against that feature alone. The key stays only when the result
                            // holds the feature with the object id stored in the key.
                            GeodatabaseFeatureTable gft = (GeodatabaseFeatureTable)kvp.Value.FeatureTable;
                            FeatureQueryResult fr = await m_LocalGdbStallion.QueryFeatureTable(gft, buffPolyFinal, SpatialRelationship.Intersects).ConfigureAwait(true);
                            if (fr == null || !fr.Any(f => Convert.ToString(f.GetAttributeValue(gft.ObjectIdField)) == splitKey[0]))
                            {
                                //Don't want to remove during a foreach
                                kvpList.Add(kvp);
                            }
                        }

                        //Remove from the dictionary
                        foreach (KeyValuePair<string, Feature> kvp in kvpList)
                        {
                            Feature removedVal;

                            // TryRemove returns false when the key is already gone. As with
                            // adding, the loop stops on success or after 100 attempts, and the log
                            // entry is written at 100.
                            int maxRetries = 0;
                            bool removeSuccessful;

                            do
                            {
                                removeSuccessful = m_GeoFenceWarnedFeatures.TryRemove(kvp.Key, out removedVal);
                                maxRetries++;
                            }
                            while (removeSuccessful == false && maxRetries < 100);

                            if (maxRetries == 100)
                            {
                                nlogLogger.Warn("Maximum number of retries of 100 hit to remove " + kvp.Key + " has been hit", new object[] { });
                            }
                        }
                    }

                    //At some point some places will All but stop GPS updates so adding this to ensure
                    //that at a minimum every 10 seconds the map extent is being checked
                    var endGeoFenceTime = DateTime.UtcNow;
                    // Pads each pass to 10 s, e.g. a pass that took 1,500 ms waits another 8,500
                    // ms. Updates that arrive during the wait fail the 25 ms WaitAsync and are
                    // dropped.
                    TimeSpan geoFenceDuration = endGeoFenceTime - startGeoFenceTime;
                    if (geoFenceDuration.TotalMilliseconds < 10000)
                    {
                        await Task.Delay(Convert.ToInt32(10000 - geoFenceDuration.TotalMilliseconds));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown and logged; the finally block still releases the lock so
                    // later updates can run.
                    EFMessenger.ShowAndLogExceptions<Exception>(ex);
                }
                finally
                {
                    GeofencingLock.Release();
                }
            }

            return true;
        }

        /// <summary>
        /// True on the first call, because LastGeofencePoint is still null, and true whenever the
        /// distance to the last processed point is not exactly zero, so any movement triggers a
        /// pass.
        /// </summary>
        private bool ShouldGeoFence(MapPoint pointToFence)
        {
            bool shouldFence = true;

            if (LastGeofencePoint != null)
            {
                if (GeometryEngine.Distance(pointToFence, LastGeofencePoint) == 0)
                {
                    shouldFence = false;
                }
            }

            return shouldFence;
        }

        /// <summary>
        /// Turns the feature's WarningField value into display text. It returns the subtype name
        /// when the field is the table's subtype field, otherwise the coded-value domain name,
        /// otherwise the raw value upper-cased. It returns null when the attribute is null or any
        /// step throws.
        /// </summary>
        private string GetSubtypeOrDomainString(Feature feat, GeoFenceLayer gfl)
        {
            string fieldNameToCheck = gfl.WarningField;
            try
            {
                object attributeValue = feat.GetAttributeValue(fieldNameToCheck);
                if (attributeValue == null)
                {
                    return null;
                }

                // Upper-cased before comparing, e.g. a stored 3 becomes "3" and matches a subtype
                // or domain code whose text is "3".
                string fieldValue = attributeValue.ToString().ToUpper();
                FeatureTable ft = feat.FeatureTable;
                // The cast to ArcGISFeatureTable throws for other table types; the catch below
                // logs this and returns null.
                ArcGISFeatureTable agft = (ArcGISFeatureTable)feat.FeatureTable;

                //Check if field found is the SubType field
                if (agft.FeatureSubtypes != null && !string.IsNullOrEmpty(agft.SubtypeField))
                {
                    //Make sure error isn't thrown when SubType field is not found and does not have a name
                    string subTypeField = agft.SubtypeField;
                    // Subtype fields are matched ignoring case, while the domain field search
                    // below compares names exactly.
                    if (fieldNameToCheck.ToUpper() == subTypeField.ToUpper())
                    {
                        FeatureSubtype subtype = agft.FeatureSubtypes.FirstOrDefault(fst => fst.Code.ToString() == fieldValue);
                        if (subtype != null)
                        {
                            string desc = subtype.Name;
                            if (!string.IsNullOrEmpty(desc))
                            {
                                // An empty subtype name falls through to the domain lookup instead
                                // of being returned.
                                return desc;
                            }
                        }
                    }
                }

                //Check if it is domain field
                //Get field first
                Field fld = null;
                foreach (Field fd in ft.Fields)
                {
                    if (fd.Name == fieldNameToCheck)
                    {
                        fld = fd;
                        break;
                    }
                }

                // The field was not found by its exact name, so there is no domain to read.
                if (fld == null)
                {
                    //Couldn't find coded value field desc so return whatever the attribute is
                    return fieldValue;
                }

                CodedValueDomain domain = fld.Domain as CodedValueDomain;

                if (domain == null)
                {
                    //Couldn't find coded value field desc so return whatever the attribute is
                    return fieldValue;
                }

                foreach (CodedValue cv in domain.CodedValues)
                {
                    if (cv.Code.ToString() == fieldValue)
                    {
                        return cv.Name;
                    }
                }

                //Couldn't find coded value field desc so return whatever the attribute is
                return fieldValue;
            }
            catch (Exception ex)
            {
                // Logged at Info level with message and stack trace; the caller then adds nothing
                // for the value.
                nlogLogger.Info("No subtype or domain found for " + fieldNameToCheck + ":\n" + ex.Message + "\n" + ex.StackTrace, new object[] { });

                return null;
            }
        }

        /// <summary>
        /// Navigates to m_InitialMapExtent; the resulting NavigationCompleted records it in the
        /// extent history like any other move.
        /// </summary>
        public async void ZoomFullExtent(object parameter)
        {
            try
            {
                await EFUtils.SetMapViewpoint(m_InitialMapExtent, 0.5);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Steps back one entry, e.g. history [A,B,C] at index 2 goes to B at index 1, and another
        /// tap goes to A at index 0, which disables the command. The command is enabled only once
        /// the index passes 0.
        /// </summary>
        public async void ZoomPreviousExtent(object parameter)
        {
            try
            {
                if (_mapExtentHistoryIndex != 0)
                {
                    _mapExtentHistoryIndex--;
                    if (_mapExtentHistoryIndex == 0)
                    {
                        ZoomPreviousCommand.IsEnabled = false;
                    }
                    // Cleared before navigating so the NavigationCompleted this jump causes does
                    // not add the extent to the history again.
                    _mapExtentHistoryNewExtent = false;
                    await EFUtils.SetMapViewpoint(_mapExtentHistory[_mapExtentHistoryIndex], 0.5);
                    // After a step back there is always a later entry, so Next is enabled.
                    if (!ZoomNextCommand.IsEnabled)
                    {
                        ZoomNextCommand.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message, new object[] { });
                EFMessenger.warningMsg("Error zooming to previous extent. See log for details.");
            }
        }

        /// <summary>
        /// Mirror of ZoomPreviousExtent, e.g. history [A,B,C] at index 0 moves to B; reaching the
        /// last index, 2, disables Next.
        /// </summary>
        public async void ZoomNextExtent(object parameter)
        {
            try
            {
                if (_mapExtentHistoryIndex < _mapExtentHistory.Count - 1)
                {
                    _mapExtentHistoryIndex++;
                    if (_mapExtentHistoryIndex == _mapExtentHistory.Count - 1)
                    {
                        ZoomNextCommand.IsEnabled = false;
                    }
                    _mapExtentHistoryNewExtent = false;
                    await EFUtils.SetMapViewpoint(_mapExtentHistory[_mapExtentHistoryIndex], 0.5);
                    if (!ZoomPreviousCommand.IsEnabled)
                    {
                        ZoomPreviousCommand.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message, new object[] { });
                EFMessenger.warningMsg("Error zooming to next extent. See log for details.");
            }
        }

        /// <summary>
        /// Turns panning back on in the map view and announces the Pan tool with an empty dynamic
        /// tool name.
        /// </summary>
        public void PanMode(object parameter)
        {
            ApplicationManager.MainMapView.InteractionOptions.IsPanEnabled = true;
            EFEventManager.MapToolChanged(this, MapToolType.Pan, "");
        }

        /// <summary>
        /// Replaces the map view's default background grid with a plain Gainsboro background whose
        /// grid lines are transparent.
        /// </summary>
        private void RemoveMapViewGrid()
        {
            var newBackground = new BackgroundGrid()
            {
                Color = System.Drawing.Color.Gainsboro,
                GridLineColor = System.Drawing.Color.Transparent
            };
            ApplicationManager.MainMapView.BackgroundGrid = newBackground;
        }

        /// <summary>
        /// Shows the memory check page modally on the application's main page.
        /// </summary>
        private async void ShowMemoryDebugPage(object parameter)
        {
            MemoryCheckView page1 = new MemoryCheckView();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(page1);
        }

        /// <summary>
        /// Asks for a scale in a modal page and waits for its PageClosedTask. An empty or null
        /// result means the page was cancelled.
        /// </summary>
        private async void SetMapScale(object parameter)
        {
            GetInfoFromUser win = new GetInfoFromUser(String.Empty, "Enter Map Scale:", "Set Map Scale",
                "MapMarkup_ToolHeader32.png", true, LayoutOptions.Center);

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(win);

            //Wait for user to enter a scale and close the page
            string resultVal = await win.PageClosedTask;

            if (String.IsNullOrEmpty(resultVal))
            {
                return;
            }

            //Verify user entered a valid int
            int scale;
            // Commas are removed before parsing, so "24,000" gives 24000; input such as "1.5"
            // fails int.TryParse and only shows a toast.
            bool validNumber = int.TryParse(resultVal.Replace(",", String.Empty), out scale);
            if (validNumber)
            {
                // Keeps the centre of the current visible extent and only changes the scale.
                await EFUtils.SetMapViewpoint(ApplicationManager.MainMapView.VisibleArea.Extent.GetCenter(), scale, 0.5);
            }
            else
            {
                EFMessenger.toastMsg("Invalid map scale ...");
            }
        }

        /// <summary>
        /// Shows the splash screen before loading, as the cached-credentials path does; unlike that
        /// path, LoadApplication is called without the true argument.
        /// </summary>
        public void LogIn(object parameter)
        {
            SplashScreenVisible = true;
            ApplicationManager.LoadApplication();
        }

        /// <summary>
        /// Needs a portal already set; then either cached credentials or IwaEnabled is enough to
        /// return true.
        /// </summary>
        private bool CachedCredentialsFound()
        {
            PortalManager pm = new PortalManager();
            if (!pm.IsPortalAlreadySet())
            {
                return false;
            }

            if (ApplicationManager.CachedCredentialsFound())
            {
                return true;
            }

            if (ApplicationManager.IwaEnabled())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to 1 unless CustomMaxScale is above 1, e.g. 500 gives 500 while 0 or 1 gives
        /// 1.
        /// </summary>
        private double GetMapMaxScale()
        {
            double maxScale = 1;

            if (ConfigManager.GeneralAppSettings != null)
            {
                if (ConfigManager.GeneralAppSettings.CustomMaxScale > 1)
                {
                    maxScale = ConfigManager.GeneralAppSettings.CustomMaxScale;
                }
            }

            return maxScale;
        }

        /// <summary>
        /// After the warning task completes, stores the user details with empty values in the
        /// second and fourth fields, deletes the config file and closes the application.
        /// </summary>
        private async Task TimeZoneNotFoundlog()
        {
            await EFMessenger.warningMsg("Valid time zone was not found. Contact your application administrator. Application will shut down.");
            nlogLogger.Error("Valid time zone was not found. Shutting down application.", new object[] { });
            ApplicationManager.SessionManager.StoreUserDetails(ApplicationManager.GlobalUserId, string.Empty,
                ConfigManager.OperatingCompany, string.Empty);
            ApplicationManager.SessionManager.DeleteConfigFile(); //So when they try again the host value is prompted for
                                                                  //since that is ultimagely the root of the issue.
            EFUtils.CloseApplication();
        }

        /// <summary>
        /// Uses a topographic basemap so the map shows something before any config loads, then
        /// enables the basemaps, full extent and pan commands.
        /// </summary>
        private void LoadDefaultMap()
        {
            Map.Basemap = Basemap.CreateTopographic();
            BaseMapsToolCommand.IsEnabled = true;
            ZoomFullExtentCommand.IsEnabled = true;
            PanModeCommand.IsEnabled = true;

            // The handler removes itself after its first run, so only the first layer view state
            // change captures the extent.
            if (ApplicationManager.MainMapView != null)
            {
                //Find initial map view extent once it has loaded so we can use it in later zoom selections
                ApplicationManager.MainMapView.LayerViewStateChanged += LayerViewStateChangedEvent;
            }
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Marks basemaps or operational layers as loaded; once both have loaded it closes the
        /// splash screen a single time. Every event then checks the configured server time zones.
        /// </summary>
        private void EFEventManager_evAppDataLoaded(object sender, AppDataLoadedEventArgs e)
        {
            try
            {
                switch (e.LoadedDataType)
                {
                    case AppDataLoadedEventArgs.DataType.Basemaps:
                        m_BasemapsLoaded = true;
                        //Bookmarks will be loaded at the same time as operational layers since they require the
                        //layer names to be loaded before through the "AddDataTool.LoadBookmarkData" method
                        ZoomFullExtent(null); //Adjusts the starting viewpoint instead of starting where the app last stopped
                        break;
                    case AppDataLoadedEventArgs.DataType.OperationalLayers:
                        m_OperationalLayersLoaded = true;
                        break;
                }

                //Both the operational layers and basemaps
                //will need to be finished loading before the splash screen is closed out.
                if (m_BasemapsLoaded && m_OperationalLayersLoaded && !m_InitialZoomFull)
                {
                    // Runs once, after both data types have loaded; m_InitialZoomFull keeps later
                    // events from repeating it.
                    SplashScreenVisible = false;
                    m_InitialZoomFull = true;
                    UrlScheme.CheckUrlScheme();
                }

                // Runs on every data-loaded event. The first configured id that exists among the
                // device's time zones is stored as ServerTimeZoneId, and the outer loop stops on
                // that match.
                bool validTimeZoneWasFound = false;

                //Find time zone id villidation; if not valid shutdown the app
                foreach (string timeZone in ConfigManager.GeneralAppSettings.ServerTimeZoneIds)
                {
                    foreach (TimeZoneInfo t in TimeZoneInfo.GetSystemTimeZones())
                    {
                        if (t.Id == timeZone)
                        {
                            ConfigManager.GeneralAppSettings.ServerTimeZoneId = timeZone;
                            validTimeZoneWasFound = true;
                            break;
                        }
                    }

                    if (validTimeZoneWasFound)
                    {
                        break;
                    }
                }

                // With no match, the app warns the user and shuts down through
                // TimeZoneNotFoundlog.
                if (!validTimeZoneWasFound)
                {
                    TimeZoneNotFoundlog();
                }

                SelectedWorkOrderDisplayValueVisible = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Copies the text from the event into the bound splash text.
        /// </summary>
        private void EFEventManager_evSplashScreenTextChanged(object sender, SplashScreenTextChangedEventArgs e)
        {
            SplashScreenText = e.SplashScreenText;
        }

        /// <summary>
        /// Login stays enabled only while online and not signed in. The GPS button is on while
        /// online unless config disables user GPS control, and always off while offline. The first
        /// event builds the map; later online events while signed out reload the default map.
        /// </summary>
        private void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e)
        {
            try
            {
                m_IsConnectedChangedCount++;

                ConnectedToInternet = e.IsConnected;
                // Reads ApplicationManager.SignedIn, which evConfigLoaded sets to true.
                LogInCommand.IsEnabled = (ConnectedToInternet && !ApplicationManager.SignedIn);

                if (ConnectedToInternet)
                {
                    if (ConfigManager.GeneralAppSettings != null)
                    {
                        GPSButtonEnabled = !ConfigManager.GeneralAppSettings.GPSUserControlDisabled;
                        ActivateGPSCommand.IsEnabled = GPSButtonEnabled;
                    }
                    else
                    {
                        GPSButtonEnabled = true;
                        ActivateGPSCommand.IsEnabled = GPSButtonEnabled;
                    }
                }
                else
                {
                    GPSButtonEnabled = false;
                    ActivateGPSCommand.IsEnabled = GPSButtonEnabled;
                }

                //Its the first time this is being called at startup. For some reason it actually gets called twice.
                //So the login can be triggered without the below code
                if (m_IsConnectedChangedCount == 1)
                {
                    // Built in Web Mercator, the same spatial reference used for the configured
                    // full extent and the geofence buffers.
                    Map = new Map(SpatialReferences.WebMercator);
                    Map.MinScale = 1E+10; //So map doesn't zoom any further on load fail

                    double maximumZoom = GetMapMaxScale();
                    // GetMapMaxScale gives 1 unless a larger CustomMaxScale is configured.
                    Map.MaxScale = maximumZoom;

                    //Add the layer observer to each map object
                    LayerObserver.Instance.ObserveMap(Map);

                    // Offline the map starts with no basemap; a later online event while signed
                    // out loads it through the else branch below.
                    if (ConnectedToInternet)
                    {
                        LoadDefaultMap();
                    }

                    // Published only after the layer observer is attached and the default map is
                    // loaded.
                    ApplicationManager.MainMap = Map;
                    RemoveMapViewGrid();

                    // Also true offline, so a returning user can start from cached credentials
                    // without a connection.
                    bool cachedCredentialsFound = CachedCredentialsFound();

                    if (!ConnectedToInternet && !cachedCredentialsFound)
                    {
                        EFMessenger.infoMsg("App is offline and cached credentials were not found. You may log in once connectivity is established.");
                    }

                    //If user has been logged in before show the splash screen
                    //and fire off the login function
                    if (cachedCredentialsFound)
                    {
                        EFEventManager.SplashScreenTextChanged(this, "Cached credentials found. Logging in...");
                        SplashScreenVisible = true;
                        // Passes true, which LogIn does not, for the cached-credentials login.
                        ApplicationManager.LoadApplication(true);
                    }
                }
                else if (ConnectedToInternet && !ApplicationManager.SignedIn)
                {
                    // Each later online event while signed out sets the topographic basemap again
                    // and attaches the one-time extent handler again.
                    LoadDefaultMap();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Keeps whatever extent was set first, either from config or from an earlier event, and
        /// detaches itself after the first call.
        /// </summary>
        private void LayerViewStateChangedEvent(object sender, EventArgs e)
        {
            if (m_InitialMapExtent == null)
            {
                m_InitialMapExtent = ApplicationManager.MainMapView.VisibleArea.Extent;
            }

            ApplicationManager.MainMapView.LayerViewStateChanged -= LayerViewStateChangedEvent;
        }

        /// <summary>
        /// Hides the badge first, then shows it only for non-zero counts: 0 gives "0" hidden, 5
        /// gives "5" shown, 12 gives "9+" shown while DownloadCount keeps 12.
        /// </summary>
        private void EFEventManager_evDownloadCountIndicatorUpdated(object sender, NewCountIndicatorUpdatedEventArgs e)
        {
            try
            {
                DownloadCountVisible = false;
                if (e.DownloadCount == 0)
                {
                    DownloadCountText = e.DownloadCount.ToString();
                    DownloadCount = e.DownloadCount;
                }
                else if (e.DownloadCount > 9)
                {
                    DownloadCountText = "9+";
                    DownloadCount = e.DownloadCount;
                    DownloadCountVisible = true;
                }
                else
                {
                    DownloadCountText = e.DownloadCount.ToString();
                    DownloadCount = e.DownloadCount;
                    DownloadCountVisible = true;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Same capping as the download badge, using the DownloadCount value of the shared event
        /// args type: 0 hidden, 1 to 9 shown as the number, above 9 shown as "9+".
        /// </summary>
        private void EFEventManager_evNewWorkAssignmentsCountIndicatorUpdated(object sender, NewCountIndicatorUpdatedEventArgs e)
        {
            try
            {
                NewWorkAssignmentCountVisible = false;
                if (e.DownloadCount == 0)
                {
                    NewWorkAssignmentCount = e.DownloadCount.ToString();
                }
                else if (e.DownloadCount > 9)
                {
                    NewWorkAssignmentCount = "9+";
                    NewWorkAssignmentCountVisible = true;
                }
                else
                {
                    NewWorkAssignmentCount = e.DownloadCount.ToString();
                    NewWorkAssignmentCountVisible = true;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// Cancelling portal selection only hides the splash; the toolbar becomes visible through
        /// the SplashScreenVisible setter.
        /// </summary>
        private void EFEventManager_evPortalSelectionCancelled(object sender, EventArgs e)
        {
            SplashScreenVisible = false;
        }

        /// <summary>
        /// Attached in evConfigLoaded. When GPS is in follow-me state (taps 2) but the auto-pan
        /// mode is no longer Navigation, ActivateGPS is called, which runs the stop state. It then
        /// updates the scale text and records the new extent unless a previous/next jump caused
        /// this navigation.
        /// </summary>
        private void MainMapView_NavigationCompleted(object sender, EventArgs e)
        {
            try
            {
                var initialStatus = ApplicationManager.MainMapView.LocationDisplay.AutoPanMode;
                if (initialStatus != LocationDisplayAutoPanMode.Navigation)
                {
                    if (GPSToolTaps == 2)
                    {
                        ActivateGPS();
                    }
                }

                // Convert.ToInt32 rounds to the nearest whole number and "#,##0" adds group
                // separators from the current culture, e.g. 24000.4 gives "24,000".
                CurrentMapScale = Convert.ToInt32(ApplicationManager.MainMapView.MapScale).ToString("#,##0");

                if (_mapExtentHistoryNewExtent)
                {
                    // A new navigation after stepping back drops the forward entries, e.g. [A,B,C]
                    // at index 0 becomes [A], then the new extent D is appended at index 1, giving
                    // [A,D].
                    if (_mapExtentHistory.Count > _mapExtentHistoryIndex + 1)
                    {
                        int removeCounter = _mapExtentHistory.Count - (_mapExtentHistoryIndex + 1);
                        while (removeCounter-- > 0)
                        {
                            _mapExtentHistory.RemoveAt(_mapExtentHistory.Count - 1);
                        }
                    }
                    _mapExtentHistoryIndex++;
                    // The sender must be the MapView that raised the event; its visible extent is
                    // recorded.
                    MapView currentMapView = (MapView)sender;
                    _mapExtentHistory.Add(currentMapView.VisibleArea.Extent);

                    if (ZoomNextCommand.IsEnabled)
                    {
                        ZoomNextCommand.IsEnabled = false;
                    }
                    // Previous is enabled as soon as a second entry exists, i.e. the index is
                    // above 0.
                    if (!ZoomPreviousCommand.IsEnabled && _mapExtentHistoryIndex > 0)
                    {
                        ZoomPreviousCommand.IsEnabled = true;
                    }
                }
                else
                {
                    // This navigation came from a previous/next jump, so nothing is recorded and
                    // the next navigation counts as new again.
                    _mapExtentHistoryNewExtent = true;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        #endregion Event Handlers

        #region Methods
        /// <summary>
        /// Left empty: the map page does nothing when a tool is set.
        /// </summary>
        public override void SetTool()
        {

        }

        /// <summary>
        /// Left empty: the map page does nothing when a tool is unset.
        /// </summary>
        public override void UnsetTool()
        {

        }
        #endregion Methods

        #region Overrides
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            ApplicationManager.SignedIn = true;
            try
            {
                m_InitialMapExtent = new Envelope(Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[0]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[1]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[2]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[3]), SpatialReferences.WebMercator);

                //Max Extent
                double maximumZoom = GetMapMaxScale();
                Map.MaxScale = maximumZoom; //This messes with bookmarks. Any initial viewpoint that doesn't have scale sets the
                                            //map zoom to max scale
                Map.InitialViewpoint = new Viewpoint(m_InitialMapExtent);
                // Announces that no map tool is active after the map settings are applied.
                EFEventManager.MapToolChanged(this, MapToolType.None);

                PortalGroupName = ApplicationManager.SelectedPortalGroupName;

                // Each tool button takes its Visible setting only when its config section exists;
                // otherwise the button keeps its current value, false by default.
                if (ConfigManager.WorkManagementToolSettings != null)
                {
                    WorkManagementToolButtonVisible = ConfigManager.WorkManagementToolSettings.Visible;
                }

                if (ConfigManager.CircuitViewerToolSettings != null)
                {
                    CircuitViewerToolButtonVisible = ConfigManager.CircuitViewerToolSettings.Visible;
                }

                if (ConfigManager.CircuitFilterToolSettings != null)
                {
                    CircuitFilterToolButtonVisible = ConfigManager.CircuitFilterToolSettings.Visible;
                }

                if (ConfigManager.ClickIntegrationToolSettings != null)
                {
                    ClickIntegrationToolButtonVisible = ConfigManager.ClickIntegrationToolSettings.Visible;
                }

                if (ConfigManager.MapMarkupToolSettings != null)
                {
                    MapMarkupToolButtonVisible = ConfigManager.MapMarkupToolSettings.Visible;
                }

                if (ConfigManager.TracingToolSettings != null)
                {
                    TracingToolButtonVisible = ConfigManager.TracingToolSettings.Visible;
                }

                if (ConfigManager.GoogleStreetViewToolSettings != null)
                {
                    GoogleStreetViewToolButtonVisible = ConfigManager.GoogleStreetViewToolSettings.Visible;
                }

                if (ConfigManager.AddressSearchToolSettings != null)
                {
                    AddressSearchToolButtonVisible = ConfigManager.AddressSearchToolSettings.Visible;
                }

                if (ConfigManager.GPSSettings != null)
                {
                    // The simulator button is shown only when UseGPSDevice equals 4; nothing here
                    // hides it again.
                    if (ConfigManager.GPSSettings.UseGPSDevice == 4)
                    {
                        SimulatorToolButtonVisible = true;
                    }
                }

                // These tool buttons are shown whenever config loads, with no setting to hide
                // them.
                AddDataToolButtonVisible = true;
                BookmarksToolButtonVisible = true;
                MeasureToolButonVisible = true;
                IdentifyToolButtonVisible = true;
                AssetSearchToolButtonVisible = true;
                DownloadToolButtonVisible = true;
                ZoomToolButtonsVisible = true;

                // The login button goes away once config has loaded.
                LogInToolButtonVisible = false;

                if (!m_DebugTimerStarted && ConfigManager.GeneralAppSettings != null)
                {
                    ShowMemoryDebugButton = ConfigManager.GeneralAppSettings.ShowMemoryDebugButton;
                    if (ShowMemoryDebugButton)
                    {
                        m_DebugTimerStarted = true;
                        System.TimeSpan deviceTime = TimeSpan.FromSeconds(5);
                        // The callback returns true, so the timer repeats every 5 seconds for the
                        // life of the app, refreshing MemoryDebugText whenever MemoryCheck exists.
                        Device.StartTimer(deviceTime, () =>
                        {
                            if (CyroRex.Components.ApplicationManager.MemoryCheck != null)
                            {
                                OnPropertyChanged("MemoryDebugText");
                            }

                            return true;
                        });
                    }
                }

                //Wire-up map navigation event
                ApplicationManager.MainMapView.NavigationCompleted += MainMapView_NavigationCompleted;

                // Turning GeoFenceMe on sets the flag before subscribing, so the first location
                // update is already processed.
                if (ConfigManager.GeoFenceSettings != null)
                {
                    if (ConfigManager.GeoFenceSettings.GeoFenceMe)
                    {
                        m_GeoFenceMeEnabled = true;
                        GeoFenceMe();
                    }
                }

                // Only while GPS is off: with GPSUserControlDisabled the button and command are
                // disabled here as well as in the connectivity handler.
                if (!GPSIsActive)
                {
                    if (ConfigManager.GeneralAppSettings != null)
                    {
                        if (ConfigManager.GeneralAppSettings.GPSUserControlDisabled)
                        {
                            GPSButtonEnabled = false;
                            ActivateGPSCommand.IsEnabled = GPSButtonEnabled;
                        }
                    }
                }

                //Create graphics overlay for use in other tools later
                m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("GPSGraphicsLayer");
                // ProcessGeoFence clears this overlay and draws on it when ShowTolerancePolygon is
                // configured.
                m_GraphicsOverlay.IsVisible = true; //This has to start out as true otherwise none of the tools can use it later
            }
            catch (Exception ex)
            {
                CyroRex.Components.EFMessenger.ShowAndLogExceptions<Exception>(ex);
            }
        }

        /// <summary>
        /// A non-empty dynamic tool name wins; otherwise the text is the description of the tool
        /// type enum value.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(e.DynamicToolName))
            {
                ActiveToolText = e.ToolType.GetDescription();
            }
            else
            {
                ActiveToolText = e.DynamicToolName;
            }
        }

        /// <summary>
        /// Left empty: the map page does nothing when the app tool changes.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {

        }
        #endregion Overrides
    }
}
