/*
 * Backs an address and route search panel on the map. It keeps the entry rows the user types into
 * in AddressItems and geocodes them through EFLocationStallion. In-app results are drawn on a tool
 * graphics overlay and the map zooms to them; when external navigation software is configured, a
 * route search instead fills that software's URL scheme and launches it. PerformAddressSearch and
 * PerformRouteSearch switch between a one-address layout and a start/stops/end layout, and each
 * switch rebuilds the rows through SetUpAddressRouteSearchUI, which records m_AddressSearchType,
 * the mode that every search and button check reads. A separate lat/long tab filters typed
 * coordinates, shows them as a single candidate and can hand them to route mode through
 * PromptForRoutePosition. The overlay is assigned only when configuration loads, SetTool builds
 * the list panel once, and UnsetTool clears drawn results but keeps the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.UI;
using AsyncAwaitBestPractices.MVVM;
using System.Collections.ObjectModel;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Controls;
using CyroRex.Utils;
using CyroRex.Models;
using CyroRex.Behaviors;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Symbology;
using Xamarin.Forms.Xaml;
using CyroRex.Interfaces;
using CyroRex.Events;


namespace CyroRex.ViewModels
{
    //A class that represents the view model for the Address Search Tool UI.  It handles the view logic, and pattern from a view model perspective.
    public class AddressSearchToolViewModel : ViewModelWithStackLayoutBase
    {
        #region Private Members

        //A boolean value that determines if the address UI for the address search tool is visible.
        private bool _addressUIVisible = true;

        //A boolean value thatdetermines if the address search is to be performed when an address is entered.
        private bool _performAddressSearch = true;

        //An observable collection that holds the address search items.
        private ObservableCollection<AddressSearchItem> _addressItems = new ObservableCollection<AddressSearchItem>();

        /// <summary>
        /// Backing field for LocatorCandidates. Searches replace it with a new collection rather
        /// than clearing it, so the view rebinds through the property change; LatLongSearch is the
        /// one path that adds into it directly.
        /// </summary>
        public ObservableCollection<LocatorCandidate> _LocatorCandidates = new ObservableCollection<LocatorCandidate>();

        //A graphics overlay that helps show the results on the map.
        private GraphicsOverlay m_GraphicsOverlay;

        //Mantains which address search type is selected.
        private AddressSearchTypes m_AddressSearchType;
        // The route search set-up that turning route search on last started.
        private Task m_RouteSearchSetUp = Task.CompletedTask;

        //A graphic that holds the currently selected route's information.
        private Graphic m_SelectedRouteGraphic;

        //The literal that needs to be replaced in the destination address url scheme
        private const string DESTINATION_LIT = "%DESTINATION%";
        /// <summary>
        /// Placeholders that IsSuccessfulReplacementsOnUrlScheme looks for in a configured
        /// navigation URL scheme, alongside DESTINATION_LIT; %X% and %Y% take the destination's
        /// WGS84 longitude and latitude.
        /// </summary>
        private const string X_LIT = "%X%";
        private const string Y_LIT = "%Y%";
        /// <summary>
        /// The four split-address placeholders. IsExternalRoutingAddressConfigSetToSplit reports
        /// split mode when any one of them appears in the scheme, and the split branch fills them
        /// from the end, City, State and Zip rows.
        /// </summary>
        private const string ADDRESS_LINE_LIT = "%ADDRESS%";
        private const string CITY_LIT = "%CITY%";
        private const string STATE_LIT = "%STATE%";
        private const string ZIP_LIT = "%ZIP%";

        /// <summary>
        /// Used when the solved route comes back in meters but miles are configured: 2500 meters
        /// times this factor is about 1.553 miles, shown as 1.6.
        /// </summary>
        private const double METERS_TO_MILES_CONVERSION_FACTOR = 0.000621371;
        /// <summary>
        /// Used when the solved route comes back in miles but metric is configured: a 10-mile route
        /// times this factor gives 16.0934, shown as 16.1 km.
        /// </summary>
        private const double MILES_TO_KILOMETERS_CONVERSION_FACTOR = 1.60934;

        #endregion Private Members

        /// <summary>
        /// Registers this instance in ApplicationManager.AddressSearchTool so other code reaches
        /// the same view model, then builds the commands. Setting PerformAddressSearch to true here
        /// changes nothing, since that field already starts true and route mode starts false; the
        /// rows are first built when configuration loads.
        /// </summary>
        public AddressSearchToolViewModel()
        {
            ApplicationManager.AddressSearchTool = this;
            // Must run before anything touches the commands, because setters such as LatitudeText
            // and the setup methods set IsEnabled on them.
            WireCommands();
            PerformAddressSearch = true;
        }

        #region Public Methods

        /// <summary>
        /// The two layouts of the entry rows; SetUpAddressRouteSearchUI stores the chosen one in
        /// m_AddressSearchType.
        /// </summary>
        public enum AddressSearchTypes
        {
            AddressSearch, RouteSearch
        }

        /// <summary>
        /// Holds "km" or "mi", chosen in AddressSearch from the configured measurement units when a
        /// route is solved.
        /// </summary>
        private string _distanceUnits;

        //A string that holds the distance units returned from a route search
        public string DistanceUnits
        {
            get
            {
                return _distanceUnits;
            }
            set
            {
                if (_distanceUnits != value)
                {
                    _distanceUnits = value;
                    OnPropertyChanged("DistanceUnits");
                }
            }
        }

        //A boolean value that determines if the lat/long UI for the address search tool is visible.
        private bool _latLongUIVisible = false;

        #region Color Properties

        /// <summary>
        /// Maps a tab's visibility flag to the theme's active or inactive tab color. The two tab
        /// color properties have no setters, so UpdateTabUI raises their change notices after the
        /// flags move.
        /// </summary>
        private Color GetTabColor(bool isUIVisible)
        {
            if (isUIVisible)
            {
                return ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
            }
            else
            {
                return ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
            }
        }

        /// <summary>
        /// Expose the AddressTabColor
        /// </summary>
        public Color AddressTabColor
        {
            get
            {
                return this.GetTabColor(this.AddressUIVisible);
            }
        }

        /// <summary>
        /// Expose the LatLongTabColor
        /// </summary>
        public Color LatLongTabColor
        {
            get
            {
                return this.GetTabColor(this.LatLongUIVisible);
            }
        }

        #endregion

        /// <summary>
        /// Expose the IsVisible for Address UI
        /// </summary>
        public bool AddressUIVisible
        {
            get
            {
                return _addressUIVisible;
            }
            set
            {
                if (_addressUIVisible != value)
                {
                    _addressUIVisible = value;
                    OnPropertyChanged("AddressUIVisible");
                }
            }
        }

        /// <summary>
        /// Expose the IsVisible for Lat Long UI
        /// </summary>
        public bool LatLongUIVisible
        {
            get
            {
                return _latLongUIVisible;
            }
            set
            {
                if (_latLongUIVisible != value)
                {
                    _latLongUIVisible = value;
                    OnPropertyChanged("LatLongUIVisible");
                }
            }
        }


        /// <summary>
        /// Expose the PerformAdressSearch
        /// </summary>
        public bool PerformAddressSearch
        {
            get
            {
                return _performAddressSearch;
            }
            set
            {
                // Address and route mode are kept opposite by each setter calling the other. Trace
                // from route mode: setting this to true first sets PerformRouteSearch to false.
                // That setter flips its own field and, seeing false, sets PerformAddressSearch to
                // true, which updates this field and runs the address setup once. Back here, the
                // field already equals value, so nothing repeats.
                if (this.PerformRouteSearch)
                {
                    this.PerformRouteSearch = !this.PerformRouteSearch;
                }
                if (_performAddressSearch != value)
                {
                    _performAddressSearch = value;
                    OnPropertyChanged("PerformAddressSearch");

                    //Set the UI
                    if (value)
                        SetUpAddressRouteSearchUI(AddressSearchTypes.AddressSearch);
                    else
                        this.PerformRouteSearch = true;
                }
            }
        }

        //A boolean value that maintains whether a route search will be conducted.
        private bool _performRouteSearch = false;

        //Expose the IsRouteSearch property to the view.
        public bool PerformRouteSearch
        {
            get
            {
                return _performRouteSearch;
            }
            set
            {
                // Trace from address mode: setting this to true first sets PerformAddressSearch to
                // false. That setter in turn sets PerformRouteSearch to true, and this nested call
                // flips this field and stores the route setup task. Back here, the field already
                // equals value, so the setup runs once.
                if (this.PerformAddressSearch)
                {
                    this.PerformAddressSearch = false;
                }
                if (_performRouteSearch != value)
                {
                    _performRouteSearch = value;

                    OnPropertyChanged("PerformRouteSearch");
                    if (value)
                    {
                        // The task is kept rather than awaited because a setter cannot await.
                        // PromptForRoutePosition awaits it so that the start and end rows exist
                        // before it looks them up and fills them.
                        m_RouteSearchSetUp = SetUpAddressRouteSearchUI(AddressSearchTypes.RouteSearch);
                    }
                    else
                    {
                        this.PerformAddressSearch = true;
                    }
                }
            }
        }

        //Exposes the collection of address search items to the view.
        public ObservableCollection<AddressSearchItem> AddressItems
        {
            get
            {
                return _addressItems;
            }
            set
            {
                if (_addressItems != value)
                {
                    _addressItems = value;
                    OnPropertyChanged("AddressItems");
                }
            }
        }

        //A string that holds the latitude text.
        private string _latitudeText;

        //Exposes the latitude text string to the view.
        public string LatitudeText
        {
            get
            {
                return _latitudeText;
            }
            set
            {
                // Only the filtered text is stored and raised, so the bound entry shows "12a" as
                // "12". The notice is raised even when the text is unchanged, and the lat/long
                // search button is re-checked each time.
                _latitudeText = GetValidLatLongNumberString(value);
                OnPropertyChanged("LatitudeText");

                EnableLatLongSearchButton();
            }
        }

        //A string that holds the longitude text.
        private string _longitudeText;

        //Exposes the longitude text string to the view.
        public string LongitudeText
        {
            get
            {
                return _longitudeText;
            }
            set
            {
                // Filtered the same way as LatitudeText; both setters feed
                // EnableLatLongSearchButton, which needs both texts to be non-empty.
                _longitudeText = GetValidLatLongNumberString(value);
                OnPropertyChanged("LongitudeText");

                EnableLatLongSearchButton();
            }
        }

        //A list of location candidates to show on the UI
        public ObservableCollection<LocatorCandidate> LocatorCandidates
        {
            get
            {
                return _LocatorCandidates;
            }
            set
            {
                // Notifies only when a new instance is assigned; additions to the same collection
                // reach the view through ObservableCollection's own change events.
                if (_LocatorCandidates != value)
                {
                    _LocatorCandidates = value;

                    OnPropertyChanged("LocatorCandidates");
                }
            }
        }

        //The locator candidate that is current on UI
        public LocatorCandidate _CurrentCandidate;
        /// <summary>
        /// Setting a non-null candidate clears the overlay, drops a labeled marker at the
        /// candidate's location and zooms there; setting null only raises the notice.
        /// </summary>
        public LocatorCandidate CurrentCandidate
        {
            get
            {
                return _CurrentCandidate;
            }
            set
            {
                // The notice and the map work below run on every set, even with the same
                // candidate, so tapping a candidate again redraws it and zooms again.
                _CurrentCandidate = value;
                OnPropertyChanged("CurrentCandidate");

                if (CurrentCandidate != null)
                {
                    if (m_GraphicsOverlay != null)
                    {
                        // Clearing the whole overlay removes every graphic on it, earlier markers
                        // included, so one candidate marker is shown at a time.
                        m_GraphicsOverlay.Graphics.Clear();
                    }

                    EFMapOverlayStallion.AddPointGraphicWithOverlayAttributes(CurrentCandidate.Location, m_GraphicsOverlay, CurrentCandidate.Address, "Address Search Result", null);

                    // Centers the map on the candidate at the configured address search zoom
                    // scale.
                    EFUtils.SetMapViewpoint(CurrentCandidate.Location, ConfigManager.AddressSearchToolSettings.ZoomScale, 0.5);
                }
            }
        }

        /// <summary>
        /// Backing field for LocatorCandidatesVisibility. It starts true; address and lat/long
        /// searches set it true, and route searches set it false.
        /// </summary>
        private bool _locatorCandidatesVisibility = true;

        //Exposes the LocatorCandidatesVisibility
        public bool LocatorCandidatesVisibility
        {
            get
            {
                return _locatorCandidatesVisibility;
            }
            set
            {
                if (_locatorCandidatesVisibility != value)
                {
                    _locatorCandidatesVisibility = value;
                    OnPropertyChanged("LocatorCandidatesVisibility");
                }
            }
        }

        //A boolean value that determines if the UI for routing list view is visable
        private bool _routingListViewVisibility = false;

        //Exposes the RoutingListViewVisibility
        public bool RoutingListViewVisibility
        {
            get
            {
                return _routingListViewVisibility;
            }
            set
            {
                if (_routingListViewVisibility != value)
                {
                    _routingListViewVisibility = value;
                    OnPropertyChanged("RoutingListViewVisibility");
                }
            }
        }

        //The selected point to point route that is current on UI
        private PointToPointRoute _selectedRouteItem;

        public PointToPointRoute SelectedRouteItem
        {
            get
            {
                return _selectedRouteItem;
            }
            set
            {
                // Highlighting happens only when the selection changes to a non-null step, so
                // tapping the already selected step again does not highlight it again.
                if (_selectedRouteItem != value)
                {
                    _selectedRouteItem = value;
                    OnPropertyChanged("SelectedRouteItem");

                    if (value != null)
                    {
                        // The step's MapPoint is drawn as a highlight, which is removed about two
                        // seconds after the zoom settles.
                        HighlightRoute(value.MapPoint);
                    }
                }
            }
        }

        //A list of point to point route's to show on the UI
        public List<PointToPointRoute> _DirectionInfo;

        /// <summary>
        /// A plain List, so the view learns of new steps only when the whole list is replaced;
        /// ClearResults, UnsetTool and a solved route each assign a new one.
        /// </summary>
        public List<PointToPointRoute> DirectionInfo
        {
            get
            {
                return _DirectionInfo;
            }
            set
            {
                if (_DirectionInfo != value)
                {
                    _DirectionInfo = value;
                    OnPropertyChanged("DirectionInfo");
                }
            }
        }

        //A double value that holds the total route distance
        private double _totalRouteDistance;

        //Exposes the total route distance
        public double TotalRouteDistance
        {
            get
            {
                return _totalRouteDistance;
            }
            set
            {
                if (_totalRouteDistance != value)
                {
                    // Holds the route length already converted to DistanceUnits and rounded to one
                    // decimal; ClearResults and UnsetTool reset it to 0.
                    _totalRouteDistance = value;
                    OnPropertyChanged("TotalRouteDistance");
                }
            }
        }

        //A boolean value that determines if the total route distance control is visible or not
        private bool _totalRouteDistanceVisibility;

        //Exposes the total route distanceVisablility
        public bool TotalRouteDistanceVisibility
        {
            get
            {
                return _totalRouteDistanceVisibility;
            }
            set
            {
                if (_totalRouteDistanceVisibility != value)
                {
                    _totalRouteDistanceVisibility = value;
                    OnPropertyChanged("TotalRouteDistanceVisibility");
                }
            }
        }

        /// <summary>
        /// Backs IsUseCurrentLocationEnabled, which the current-location command reads as its
        /// can-execute check.
        /// </summary>
        private bool isUseCurrentLocationEnabled = true;

        // Specify the setting info if external routing software is installed and configured to use in app settings
        // otherwise return false value.
        public bool IsExternalRoutingSoftwareAvailableAndConfigured
        {
            get
            {
                // False when no external routing settings are loaded. Otherwise it needs the
                // installed flag plus a non-empty navigation-by-address URL scheme on the first
                // GPS navigation entry that lists the current runtime platform, such as Android or
                // iOS. A lat/long scheme alone does not count.
                if (ConfigManager.ExternalRoutingSoftwareSettings == null)
                {
                    return false;
                }

                if (ConfigManager.ExternalRoutingSoftwareSettings.IsExternalRoutingSoftwareInstalled)
                {
                    // The ?. chain yields null as soon as any level, or the platform match, is
                    // missing, and null fails the check below.
                    var routingSoftwareUrlScheme = ConfigManager.ExternalRoutingSoftwareSettings?
                                                .GPSNavigationSettings?
                                                .Where(p => p.RunTimePlatforms.Any(x => x == Device.RuntimePlatform.ToString()))?
                                                .FirstOrDefault()?.GPSNavigationActionSettings?
                                                .GPSNavigationActionByAddress?.UrlScheme?.ToString();

                    if (!string.IsNullOrEmpty(routingSoftwareUrlScheme))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The setter raises neither a property change nor a can-execute change, so code that
        /// changes it must call RaiseCanExecuteChanged on UseCurrentGPSLocationCommandAsync, as the
        /// route setup does.
        /// </summary>
        public bool IsUseCurrentLocationEnabled
        {
            get
            {
                return isUseCurrentLocationEnabled;
            }
            set
            {
                isUseCurrentLocationEnabled = value;
            }
        }

        /// <summary>
        /// Switch statment to send the address to to external routing software based on routeToUrlScheme parameter passed.
        /// </summary>
        /// <param name="routeToUrlScheme"></param>
        public async Task AddressSearch(string routeToUrlScheme)
        {
            // In route mode this hands off to external navigation software instead of solving a
            // route in the app; in address mode it runs the same DoAddressSearch as the other
            // overload. Results are cleared and IsBusy is set first, and finally resets IsBusy on
            // every exit, early returns included.
            try
            {
                ClearResults();
                ShowCancel = false;
                IsBusy = true;

                switch (m_AddressSearchType)
                {
                    case AddressSearchTypes.RouteSearch:
                    {

                        // The start and end rows are found by type rather than by position, so
                        // stops or split City/State/Zip rows placed between them do not matter.
                        var fromStreetAddress =
                            AddressItems.Where(sa => sa.TypeOfAddress == AddressSearchItem.AddressType.FromAddress)?.FirstOrDefault();

                        var toStreetAddress =
                            AddressItems.Where(ea => ea.TypeOfAddress == AddressSearchItem.AddressType.ToAddress)?.FirstOrDefault();


                        // Same start and end is detected by comparing the texts without case and,
                        // only when those match, the points' JSON. If both rows are missing, both
                        // sides are null and compare equal, so the same message shows.
                        if (fromStreetAddress?.AddressText.ToUpper() == toStreetAddress?.AddressText.ToUpper() &&
                            fromStreetAddress?.LocationPoint.ToJson() == toStreetAddress?.LocationPoint.ToJson())
                        {
                            EFMessenger.toastMsg("Cannot create route for same start and end points ...");
                            return;
                        }

                        // An empty scheme, or one whose placeholders cannot all be filled, ends
                        // the search without launching anything and without a message.
                        if (!string.IsNullOrEmpty(routeToUrlScheme))
                        {
                            string routeToUrl = string.Empty;
                            if (IsSuccessfulReplacementsOnUrlScheme(routeToUrlScheme, out routeToUrl))
                            {
                                EFUtils.LaunchUrlScheme(routeToUrl);
                            }
                        }
                        break;
                    }
                    case AddressSearchTypes.AddressSearch:
                        await DoAddressSearch();
                        break;
                    // Any other mode throws, and the catch below shows and logs it.
                    default:
                        throw new NotImplementedException("Address search type is not implemented");
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error searching for address with route to URL");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Specify the setting info if external routing software address configuration is set to
        /// SPLIT (Address would be divided in to 4 parts in app settings )
        /// </summary>
        public bool IsExternalRoutingAddressConfigSetToSplit
        {
            // Reads the same by-address scheme as IsExternalRoutingSoftwareAvailableAndConfigured,
            // which it checks first, so the scheme is non-empty here. Split mode means at least
            // one of the four address-part placeholders appears; a scheme with only %DESTINATION%
            // is not split.
            get
            {
                if (!IsExternalRoutingSoftwareAvailableAndConfigured)
                {
                    return false;
                }

                string routingSoftwareUrlScheme = ConfigManager.ExternalRoutingSoftwareSettings?
                                                .GPSNavigationSettings?
                                                .Where(p => p.RunTimePlatforms.Any(x => x == Device.RuntimePlatform.ToString()))?.FirstOrDefault()?.GPSNavigationActionSettings?
                                                .GPSNavigationActionByAddress?.UrlScheme;

                return routingSoftwareUrlScheme.Contains(ADDRESS_LINE_LIT) ||
                    routingSoftwareUrlScheme.Contains(CITY_LIT) ||
                    routingSoftwareUrlScheme.Contains(STATE_LIT) ||
                    routingSoftwareUrlScheme.Contains(ZIP_LIT);
            }
        }

        /// <summary>
        /// Replace literals in url scheme with values from Address items and returns operation status.
        /// </summary>
        /// <param name="routeToUrlScheme">The url scheme which could contain replacement literals.</param>
        /// <param name="routeToUrl">Url with replaced valued in place of literals.</param>
        private bool IsSuccessfulReplacementsOnUrlScheme(string routeToUrlScheme, out string routeToUrl)
        {
            // Fills the scheme from the ToAddress row only, using one style chosen in priority
            // order: %DESTINATION%, then %X% together with %Y%, then the split address parts.
            // routeToUrl starts as the raw scheme, so on a false return it holds the scheme
            // unfilled or partly filled. A scheme with none of the placeholders returns false.
            var toAddress = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.ToAddress)?.FirstOrDefault();
            bool isSuccessfulOperation = false;
            routeToUrl = routeToUrlScheme;
            if (toAddress == null)
            {
                return isSuccessfulOperation;
            }

            if (routeToUrlScheme.Contains(DESTINATION_LIT))
            {
                routeToUrl = routeToUrlScheme.Replace(DESTINATION_LIT, toAddress?.AddressText);

                isSuccessfulOperation = !routeToUrl.Contains(DESTINATION_LIT) ? true : false;
            }
            else if (routeToUrlScheme.Contains(X_LIT) && routeToUrlScheme.Contains(Y_LIT))
            {
                // The end point is first projected to WGS84 (wkid 4326), so X is the longitude and
                // Y the latitude. An end point at latitude 45.5 and longitude -122.6 fills %X%
                // with -122.6 and %Y% with 45.5. If the projection does not give a MapPoint, the
                // result stays false.
                if(GeometryEngine.Project(toAddress.LocationPoint as Geometry, new SpatialReference(4326)) is MapPoint toLatLon)
                {
                    // The invariant culture keeps a period as the decimal separator in the URL,
                    // whatever the device locale.
                    routeToUrl = routeToUrlScheme.Replace(X_LIT, toLatLon.X.ToString(CultureInfo.InvariantCulture));
                    routeToUrl = routeToUrl.Replace(Y_LIT, toLatLon.Y.ToString(CultureInfo.InvariantCulture));
                    isSuccessfulOperation = !routeToUrl.Contains(X_LIT) && !routeToUrl.Contains(Y_LIT);
                }
                
            }
            else if(IsExternalRoutingAddressConfigSetToSplit)
            {
                // The street line comes from the end row, and city, state and zip come from the
                // separate rows AddEndAddress adds in split mode; each placeholder is replaced
                // with the text of its row.
                var toAddressAddress = toAddress.AddressText;
                var toCityAddress = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.CityPartOfAddress)?.FirstOrDefault();
                var toStateAddress = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.StatePartOfAddress)?.FirstOrDefault();
                var toZipAddress = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.ZipPartOfAddress)?.FirstOrDefault();

                routeToUrl = routeToUrlScheme.Replace(ADDRESS_LINE_LIT, toAddressAddress);
                routeToUrl = routeToUrl.Replace(CITY_LIT, toCityAddress.AddressText);
                routeToUrl = routeToUrl.Replace(STATE_LIT, toStateAddress.AddressText);
                routeToUrl = routeToUrl.Replace(ZIP_LIT, toZipAddress.AddressText);

                // Success means no placeholder survived the replacements.
                isSuccessfulOperation = !routeToUrl.Contains(ADDRESS_LINE_LIT) && 
                    !routeToUrl.Contains(CITY_LIT) && 
                    !routeToUrl.Contains(STATE_LIT) && 
                    !routeToUrl.Contains(STATE_LIT) && 
                    !routeToUrl.Contains(ZIP_LIT);
            }

            return isSuccessfulOperation;
        }

        //Performs an address or route search.
        public async Task AddressSearch()
        {
            // The in-app search: route mode solves a route over every row in list order, and
            // address mode geocodes the first row. Results are cleared and IsBusy is set first,
            // and finally resets IsBusy on every exit.
            try
            {
                ClearResults();
                ShowCancel = false;
                IsBusy = true;

                switch (m_AddressSearchType)
                {
                    case AddressSearchTypes.RouteSearch:
                        // Compares the first two rows, which are the start and either the end or,
                        // when stops exist, the first stop. Texts are compared without case, and
                        // the points' JSON only when the texts match.
                        if (AddressItems[0].AddressText.ToUpper() == AddressItems[1].AddressText.ToUpper() && AddressItems[0].LocationPoint.ToJson() == AddressItems[1].LocationPoint.ToJson())
                        {
                            EFMessenger.toastMsg("Cannot create route for same start and end points ...");
                            return;
                        }

                        //Get my collection of items from the route dictionary
                        //Did this to preserve order.  I didnt want to use a list because it keeps the last one around.  If the items change, it doesnt address it  
                        var routeDict = new Dictionary<MapPoint, string>();

                        //Keep a reference of the endpoints items
                        var routeEndpointDict = new Dictionary<MapPoint, AddressSearchItem.AddressType>();

                        // The results area switches to the route step list and the total distance
                        // before the stops are located.
                        LocatorCandidatesVisibility = false;
                        RoutingListViewVisibility = true;
                        TotalRouteDistanceVisibility = true;
                        BusyContent = "Generating route ...";

                        //Create a location for my route stops (Start, Stops, End)
                        foreach (AddressSearchItem sItem in AddressItems)
                        {
                            // Rows are located one after another in list order, which sets the
                            // order in which they are added to routeDict for SolveRoute.
                            await GetLocationPointFromEsri(sItem, routeDict, routeEndpointDict);
                        }

                        //It does not have any of the routes endpoints ... alert the user
                        if (routeEndpointDict.Count == 0)
                        {
                            EFMessenger.toastMsg("Could not find any points of the route ...");
                            return;
                        }
                        //Alert the user because the endpoints weren't ALL found
                        else if (routeEndpointDict.Count < routeDict.Count)
                        {
                            // The message follows the type recorded for the first endpoint found:
                            // FromAddress means the start was found, so the end is reported as
                            // missing, and ToAddress means the reverse.
                            var curEndpoint = routeEndpointDict.ElementAt(0);
                            switch (curEndpoint.Value)
                            {
                                case AddressSearchItem.AddressType.FromAddress:
                                    EFMessenger.toastMsg("Unable to find the route's ending location ...");
                                    break;
                                case AddressSearchItem.AddressType.ToAddress:
                                    EFMessenger.toastMsg("Unable to find the route's starting location ...");
                                    break;
                            }

                            return;
                        }

                        //Create a route list from the route dictionary
                        DirectionInfo = await EFLocationStallion.SolveRoute(routeDict, m_GraphicsOverlay);

                        // SolveRoute receives the ordered stops and the tool's overlay. A null or
                        // empty step list means no route, and the distance fields keep the zero
                        // set by ClearResults.
                        if (DirectionInfo == null || DirectionInfo.Count < 1)
                        {
                            EFMessenger.toastMsg("Unable to determine route ...");
                        }
                        else
                        {
                            //Get the direction info, merge it

                            double routeDistanceTotal = 0;

                            // Only the first step's ParentRoute is read, as it carries the whole
                            // route's total length and unit system.
                            var tempRouteInfo = DirectionInfo[0].ParentRoute;

                            // The configured units are compared case-insensitively, so "Metric" or
                            // "METRIC" also selects km; any other value gives miles.
                            if (ConfigManager.GeneralAppSettings.MeasurementUnits.ToLower() == "metric")
                            {
                                DistanceUnits = "km";
                            }
                            else
                            {
                                DistanceUnits = "mi";
                            }

                            // Converts the route length to the configured units. Example: a
                            // 10-mile Imperial route with metric settings gives 16.0934 km; a
                            // 2500-meter Metric route gives 2.5 km with metric settings, or about
                            // 1.553 miles otherwise.
                            switch (tempRouteInfo.RouteDistanceUnits)
                            {
                                //Miles
                                case UnitSystem.Imperial:
                                    if (ConfigManager.GeneralAppSettings.MeasurementUnits.ToLower() == "metric")
                                    {
                                        routeDistanceTotal = tempRouteInfo.RouteTotalLength * MILES_TO_KILOMETERS_CONVERSION_FACTOR;
                                    }
                                    else
                                    {
                                        routeDistanceTotal = tempRouteInfo.RouteTotalLength;
                                    }
                                    break;

                                //Meters
                                case UnitSystem.Metric:
                                    if (ConfigManager.GeneralAppSettings.MeasurementUnits.ToLower() == "metric")
                                    {
                                        routeDistanceTotal = tempRouteInfo.RouteTotalLength / 1000;
                                    }
                                    else
                                    {
                                        routeDistanceTotal = tempRouteInfo.RouteTotalLength * METERS_TO_MILES_CONVERSION_FACTOR;
                                    }
                                    break;
                                default:
                                    // An unrecognized unit system throws here and is reported by
                                    // the catch below, leaving TotalRouteDistance at 0.
                                    throw new NotImplementedException("Solve Route has come back with a distance unit type that we dont recognize");
                            }

                            // Formatting with "#0.0" and parsing back rounds to one decimal:
                            // 1.5534 becomes "1.6" and then 1.6, and 0.04 becomes 0.0.
                            var tempRouteDistanceTotal = routeDistanceTotal.ToString("#0.0");

                            TotalRouteDistance = Convert.ToDouble(tempRouteDistanceTotal);
                        }
                        break;
                    case AddressSearchTypes.AddressSearch:
                        await DoAddressSearch();
                        break;
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error searching for address");
            }
            finally
            {
                IsBusy = false;
            }
        }

        //Locates the address entered and shows the found candidates.
        private async Task DoAddressSearch()
        {
            // Shows the candidate list instead of the route views, then locates the first row's
            // text. Errors inside are shown and logged, and the empty-result message below still
            // follows them.
            TotalRouteDistanceVisibility = false;
            LocatorCandidatesVisibility = true;
            RoutingListViewVisibility = false;
            BusyContent = "Locating address ...";

            try
            {
                // Text containing "Current Location", such as the "[Your Current Location]" set by
                // UseCurrentGPSLocation, is not geocoded as typed. Instead the row's point is
                // reverse geocoded, and the first result's one-line address is searched.
                if (AddressItems[0].AddressText.Contains("Current Location"))
                {
                    //Get the address of the current location first
                    var geocodeResults = await EFLocationStallion.ReverseGeocode(AddressItems[0].LocationPoint, ConfigManager.AddressSearchToolSettings.ReverseGeocodeTolerance);

                    // With no reverse geocode results, LocatorCandidates stays the empty
                    // collection ClearResults made, which leads to the not-found message below.
                    if (geocodeResults.Any())
                    {
                        LocatorCandidates = await EFLocationStallion.FindLocationCandidatesWithSuggestions(
                            EFLocationStallion.FormatReverseGeocodeAddressString(geocodeResults.ElementAt(0), EFLocationStallion.AddressFormatType.OneLine));
                    }
                }
                else
                {
                    LocatorCandidates = await EFLocationStallion.FindLocationCandidatesWithSuggestions(AddressItems[0].AddressText);
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error getting search results.");
            }

            // Selecting the first candidate draws it and zooms to it through the CurrentCandidate
            // setter.
            if (LocatorCandidates == null || !LocatorCandidates.Any())
            {
                EFMessenger.toastMsg("Unable to find location ...");
            }
            else
            {
                CurrentCandidate = LocatorCandidates[0];
            }
        }

        #endregion

        #region Commands

        //Address search tab tapped
        public RelayCommand AddressTabTappedCommand { get; private set; }

        //Lat long tab tapped
        public RelayCommand LatLongTabTappedCommand { get; private set; }

        /// <summary>
        /// Sends a tapped list item to CurrentCandidate or SelectedRouteItem according to its type;
        /// see ItemTapped.
        /// </summary>
        public RelayCommand ItemTappedCommand { get; private set; }


        //Clears the address search.
        public RelayCommand ClearAddressSearchCommand { get; private set; }

        //Uses the current location as the address text.
        public IAsyncCommand UseCurrentGPSLocationCommandAsync { get; private set; }

        //Searches the map for lat/long.
        public RelayCommand LatLongSearchCommand { get; private set; }

        //Performs route operation for lat/long.
        public RelayCommand LatLongRouteCommand { get; private set; }

        //Clears the lat/long search.
        public RelayCommand ClearLatLongSearchCommand { get; private set; }

        /// <summary>
        /// Command that handles wiring up all the commands and their handlers
        /// </summary>
        protected sealed override void WireCommands()
        {
            // Search, lat/long search and lat/long route start disabled.
            // EnableAddressSearchButton, EnableLatLongSearchButton and LatLongSearch turn them on
            // once their inputs are ready; the remaining commands start enabled.
            AddressTabTappedCommand = new RelayCommand(
                AddressTabTapped)
            {
                IsEnabled = true
            };

            LatLongTabTappedCommand = new RelayCommand(
                LatLongTabTapped)
            {
                IsEnabled = true
            };

            ItemTappedCommand = new RelayCommand(
                ItemTapped)
            {
                IsEnabled = true
            };


            // Bound to the async void AddressSearch(object), which picks the external-software
            // overload or the in-app overload.
            SearchCommand = new RelayCommand(
                AddressSearch)
            {
                IsEnabled = false
            };

            ClearAddressSearchCommand = new RelayCommand(
                (object parameter) =>
                {
                    ClearAddressSearch();
                })
            {
                IsEnabled = true
            };

            // The can-execute check reads IsUseCurrentLocationEnabled each time it is queried,
            // which is why the route setup raises RaiseCanExecuteChanged after changing that flag.
            UseCurrentGPSLocationCommandAsync = new AsyncCommand(
                     UseCurrentGPSLocation, (object _) => IsUseCurrentLocationEnabled);

            LatLongSearchCommand = new RelayCommand(
                LatLongSearch)
            {
                IsEnabled = false
            };

            LatLongRouteCommand = new RelayCommand(
                LatLongRoute)
            {
                IsEnabled = false
            };

            ClearLatLongSearchCommand = new RelayCommand(
                ClearLatLongSearch)
            {
                IsEnabled = true
            };

            // The handlers for adding and removing stop rows are the AddAdditionalEntry and
            // RemoveEntry overrides further down.
            AddAdditionalEntryCommand = new RelayCommand(
                AddAdditionalEntry)
            {
                IsEnabled = true
            };

            RemoveEntryCommand = new RelayCommand(
                RemoveEntry)
            {
                IsEnabled = true
            };
        }

        #endregion Commands

        #region Command Methods

        //Updates the tab to marks which tab is selected.
        private void UpdateTabUI()
        {
            // The color properties are computed, so both are raised here whenever the tab flags
            // change.
            OnPropertyChanged("LatLongTabColor");
            OnPropertyChanged("AddressTabColor");
        }

        //Address search command method.
        private async void AddressSearch(object parameter)
        {
            // async void so it can serve as a command handler. With external software ready it
            // sends the by-address URL scheme; otherwise it runs the in-app search. Both overloads
            // catch their own errors.
            if (IsExternalRoutingSoftwareAvailableAndConfigured)
            {         
                await AddressSearch(GetRouteToUrlScheme(true));
            }
            else
            {
                await AddressSearch();
            }
        }


        /// <summary>
        /// Generates external software call url based on device and isDestinationAnAddress parameter
        /// </summary>
        /// <param name="isDestinationAnAddress"></param>
        private string GetRouteToUrlScheme(bool isDestinationAnAddress)
        {
            // Picks the lat/long or by-address scheme from the first GPS navigation entry that
            // lists the current runtime platform. It returns null when any level is missing, which
            // AddressSearch(string) treats as nothing to launch.
            if (!isDestinationAnAddress)
            {
                return
                        ConfigManager.ExternalRoutingSoftwareSettings?
                        .GPSNavigationSettings?
                        .Where(p => p.RunTimePlatforms.Any(x => x == Device.RuntimePlatform.ToString()))?
                        .FirstOrDefault()?.GPSNavigationActionSettings?
                        .GPSNavigationActionByLatLong?.UrlScheme;
            }

            return ConfigManager.ExternalRoutingSoftwareSettings?.GPSNavigationSettings?
                .Where(p => p.RunTimePlatforms.Any(x => x == Device.RuntimePlatform.ToString()))?
                .FirstOrDefault()?.GPSNavigationActionSettings?
                .GPSNavigationActionByAddress?.UrlScheme;
        }

        //Gets the location point based on items address from Esri.
        private async Task GetLocationPointFromEsri(AddressSearchItem addressItem, Dictionary<MapPoint, string> routeDict, Dictionary<MapPoint, AddressSearchItem.AddressType> routeEndpointDict)
        {
            // Resolves one row to a map point and records it in both dictionaries, tagging every
            // row as FromAddress. A row that already has a point is used as is; otherwise its text
            // is geocoded and, failing that, parsed as "[lat, long]".
            if (addressItem.LocationPoint == null)
            {
                //Locate it online
                LocatorCandidates = EFLocationStallion.ConvertLocatorResultsToLocatorCandidates(
                        await EFLocationStallion.FindLocation(addressItem.AddressText), false
                    );

                // Geocoding replaces the view's LocatorCandidates with the results, and the first
                // candidate's location and address go to the route. That point is not stored on
                // the row, so a later search geocodes the text again.
                if (LocatorCandidates != null)
                {
                    routeDict.Add(LocatorCandidates[0].Location, LocatorCandidates[0].Address);

                    routeEndpointDict.Add(LocatorCandidates[0].Location, AddressSearchItem.AddressType.FromAddress);
                }
                else
                {
                    // Text typed as coordinates, such as "[45.5, -122.6]", becomes a WGS84 point
                    // that is stored on the row, so later searches use it directly.
                    addressItem.LocationPoint = GetMapPointFromText(addressItem.AddressText);

                    if (addressItem.LocationPoint != null)
                    {
                        routeDict.Add(addressItem.LocationPoint, addressItem.AddressText);

                        routeEndpointDict.Add(addressItem.LocationPoint, AddressSearchItem.AddressType.FromAddress);
                    }
                    else
                    {
                        // The row is left out of both dictionaries, so the route goes on without
                        // it.
                        await EFMessenger.warningMsg("Unable to derive location for " + addressItem.AddressText + " ...");
                    }
                }
            }
            else
            {
                routeDict.Add(addressItem.LocationPoint, addressItem.AddressText);

                routeEndpointDict.Add(addressItem.LocationPoint, AddressSearchItem.AddressType.FromAddress);
            }
        }

        //Used to enable the address search button.
        private void EnableAddressSearchButton()
        {
            // Re-evaluated at the end of each setup and whenever a subscribed row's AddressText
            // changes. Adding stops is offered only in route mode without external software.
            try
            {
                // Search is disabled first, so any failure or unmet condition leaves it off. Adding
                // stops follows the route mode, as the route set-up turns it on.
                SearchCommand.IsEnabled = false;
                AddAdditionalEntryCommand.IsEnabled = m_AddressSearchType == AddressSearchTypes.RouteSearch && !IsExternalRoutingSoftwareAvailableAndConfigured;
                switch (m_AddressSearchType)
                {
                    case AddressSearchTypes.AddressSearch:
                        // Address mode needs at least one row and the local locator service
                        // started; the button then follows whether the FromAddress text is empty.
                        if (AddressItems.Count > 0 && EFLocationStallion.ELS_LocalLocatorServiceStarted)
                        {
                            SearchCommand.IsEnabled = !string.IsNullOrEmpty(AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.FromAddress).FirstOrDefault().AddressText);
                        }

                        break;
                    case AddressSearchTypes.RouteSearch:
                        // Route mode needs at least two rows, either the in-app routing service or
                        // external software, and non-empty start and end texts.
                        if (AddressItems.Count > 1)
                        {
                            if (EFLocationStallion.ELS_RoutingServiceStarted || IsExternalRoutingSoftwareAvailableAndConfigured)
                            {
                                var startItem = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.FromAddress).FirstOrDefault();
                                var endItem = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.ToAddress).FirstOrDefault();

                                if (startItem != null && endItem != null && !string.IsNullOrEmpty(startItem.AddressText) && !string.IsNullOrEmpty(endItem.AddressText))
                                {
                                    SearchCommand.IsEnabled = true;
                                }
                            }
                        }

                        break;
                    default:
                        // A mode outside the enum throws here and is reported by the catch.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error enabling address search button");
            }
        }

        /// <summary>
        ///     Break down the simple string that holds the x and y values, return the maps
        ///        x or y location, based in the index number provided
        /// </summary>
        /// <param name="latLongText"></param>
        /// <returns></returns>
        private MapPoint GetMapPointFromText(string latLongText)
        {
            // Parses coordinate text in the "[lat, long]" form that LatLongRoute builds;
            // parentheses are stripped too. Example: "[45.5, -122.6]" loses its brackets, splits
            // into "45.5" and " -122.6", and gives a WGS84 point with X -122.6 and Y 45.5. Text
            // without exactly one comma, or with a part that is not a number, returns null; an
            // error is logged and also gives null.
            MapPoint tempPoint = null;

            try
            {
                latLongText = latLongText.Replace("[", string.Empty);
                latLongText = latLongText.Replace("]", string.Empty);
                latLongText = latLongText.Replace("(", string.Empty);
                latLongText = latLongText.Replace(")", string.Empty);

                String[] tempStringArray = latLongText.Split(',');

                if (tempStringArray.Length != 2)
                {
                    return null;
                }

                var latInput = tempStringArray[0].Trim();
                var longInput = tempStringArray[1].Trim();

                double latitude = 0.0;

                // Parsing uses the invariant culture, as the text holds a period as its separator.
                if (!System.Double.TryParse(latInput, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude))
                {
                    return null;
                }

                double longitude = 0.0;

                if (!System.Double.TryParse(longInput, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                {
                    return null;
                }

                tempPoint = GetLocationFromLatLong(latitude, longitude);
            }
            catch (Exception eX)
            {
                nlogLogger.Error(eX.Message, eX);
            }

            return tempPoint;
        }

        //Clears the address data.
        private void ClearAddressData()
        {
            // Empties the rows and the drawn results together, so a setup keeps no rows or markers
            // from the previous mode.
            AddressItems.Clear();
            ClearResults();
        }

        //Clears the address search results
        private async void ClearAddressSearch()
        {
            // async void because it runs from a command. The rows are rebuilt for the current
            // m_AddressSearchType, so clearing in route mode gives a fresh start and end layout.
            ClearAddressData();

            //Redo the setup
            await SetUpAddressRouteSearchUI(m_AddressSearchType);
        }

        //Clears the previous search results from the UI.
        private void ClearResults()
        {
            // Runs before every search so old markers, steps and candidates never mix with new
            // ones. Routing from a lat/long point is turned off until LatLongSearch produces a new
            // point.
            if (m_GraphicsOverlay != null)
            {
                m_GraphicsOverlay.Graphics.Clear();
            }

            m_SelectedRouteGraphic = null;
            DirectionInfo = new List<PointToPointRoute>();
            LocatorCandidates = new ObservableCollection<LocatorCandidate>();
            LatLongRouteCommand.IsEnabled = false;
            TotalRouteDistance = 0;
        }

        /// <summary>
        /// Performs the lat/long portion of the address search.
        /// </summary>
        public void LatLongSearch(object parameter)
        {
            // Validates both texts, turns them into a WGS84 point and shows it as a single
            // candidate, so the view and map treat it like a geocoded address. Each rejected input
            // shows a message and returns, and finally resets IsBusy on every path.
            try
            {
                RoutingListViewVisibility = false;
                TotalRouteDistanceVisibility = false;
                LocatorCandidatesVisibility = true;
                IsBusy = true;
                BusyContent = "Finding lat/long ...";
                // Must come before the candidate is added, since it replaces LocatorCandidates
                // with a new empty collection.
                ClearResults();

                //Make sure the lat is a number
                double latitude = 0.0;

                if (!System.Double.TryParse(LatitudeText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude))
                {
                    // Reached, for example, when the filtered text is just "-" or ".": that is
                    // enough to enable the search button, but it is not a number.
                    EFMessenger.toastMsg("Invalid latitude value.  Values should be between -90.0 and 90.0 ...");
                    return;
                }

                //Make sure the long is a number
                double longitude = 0.0;

                if (!System.Double.TryParse(LongitudeText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                {
                    EFMessenger.toastMsg("Invalid longitude value.  Values should be between -180.0 and 180.0 ...");
                    return;
                }

                //Check the values
                if ((latitude < -90.0) || (latitude > 90.0) || (longitude < -180.0) || (longitude > 180.0))
                {
                    // Example: latitude 95 parses but fails here. The bounds themselves are
                    // accepted, so 90 and -180 pass.
                    EFMessenger.toastMsg("Invalid lat/long values.  Latitude values should be between -90.0 and 90.0, and longitude values should be between -180.0 and 180.0 ...");
                    return;
                }

                // Create the search location.
                MapPoint searchLocation = GetLocationFromLatLong(latitude, longitude);

                if (double.IsNaN(searchLocation.X) || double.IsNaN(searchLocation.Y))
                {
                    EFMessenger.toastMsg("Invalid lat/long values ...");
                    return;
                }

                //Create a locator candidate so I can keep the UI consitent
                var tempCandidate = new LocatorCandidate()
                {
                    Address = "Lat: " + LatitudeText + ", Long: " + LongitudeText,
                    Score = 0,
                    Location = searchLocation
                };

                //Add the candidate to the list
                LocatorCandidates.Add(tempCandidate);

                // Selecting the candidate draws the point and zooms to it; its label reads like
                // "Lat: 45.5, Long: -122.6", built from the texts as typed.
                CurrentCandidate = LocatorCandidates[0];

                // Routing from this point is offered only when the in-app routing service or
                // external software is available.
                if (EFLocationStallion.ELS_RoutingServiceStarted || IsExternalRoutingSoftwareAvailableAndConfigured)
                {
                    LatLongRouteCommand.IsEnabled = true;
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error searching for Lat/Long");
            }
            finally
            {
                IsBusy = false;
            }
        }

        //Gets the location from the latitue and longitude given.
        private MapPoint GetLocationFromLatLong(double latitude, double longitude)
        {
            // MapPoint takes X first, so the longitude goes to X and the latitude to Y. The point
            // is replaced by null when X or Y prints as "Infinity".
            var returnPoint = new MapPoint(longitude, latitude, SpatialReferences.Wgs84);

            if (returnPoint.X.ToString() == "Infinity" || returnPoint.Y.ToString() == "Infinity")
            {
                returnPoint = null;
            }

            return returnPoint;
        }

        //Enables the lat/long search button
        private void EnableLatLongSearchButton()
        {
            try
            {
                // Checks only that both texts are non-empty; whether they are numbers in range is
                // left to LatLongSearch.
                if (!string.IsNullOrEmpty(LatitudeText) && !string.IsNullOrEmpty(LongitudeText))
                {
                    LatLongSearchCommand.IsEnabled = true;
                }
                else
                {
                    LatLongSearchCommand.IsEnabled = false;
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error enabling Lat/Long search button");
            }
        }

        /// <summary>
        /// Clears the lat long search and inputs
        /// </summary>
        public void ClearLatLongSearch(object parameter)
        {
            // Going through the setters also runs EnableLatLongSearchButton, which turns the
            // search button off.
            LatitudeText = string.Empty;
            LongitudeText = string.Empty;

            ClearResults();
        }

        /// <summary>
        /// Prompts the user to place the lat/long in an from or to route position.
        /// </summary>
        public async Task<bool> PromptForRoutePosition(string addressText, MapPoint location)
        {
            // Set the route search to true so it shows the correct UI
            PerformRouteSearch = true;
            // Waits for the route setup that this switch started, so its start and end rows exist
            // before they are looked up below. If route mode was already on, the stored task is
            // the earlier one and the existing rows are reused.
            await m_RouteSearchSetUp;
            bool toFrom = false;
            // With external software configured the user is not asked: toFrom stays false, so the
            // point becomes the end row, the destination the URL scheme is filled from.
            if (!IsExternalRoutingSoftwareAvailableAndConfigured)
            {
                toFrom = await EFMessenger.choiceMsg("Would you like to route to or from this location?", "Set Route Position", "From", "To");
            }

            //From
            if (toFrom)
            {
                //Set the from text
                var tempCandidate = AddressItems.Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.FromAddress).FirstOrDefault();

                // A row of the chosen type is created only when missing; either way, its text and
                // point are set to the given values.
                if (tempCandidate == null)
                {
                    tempCandidate = new AddressSearchItem()
                    {
                        AddressText = addressText,
                        LocationPoint = location,
                        TypeOfAddress = AddressSearchItem.AddressType.FromAddress
                    };

                    AddressItems.Add(tempCandidate);
                }

                tempCandidate.AddressText = addressText;
                tempCandidate.LocationPoint = location;
            }
            else //To
            {
                //Set the To text
                var tempCandidate = AddressItems
                                    .Where(x => x.TypeOfAddress == AddressSearchItem.AddressType.ToAddress).FirstOrDefault();

                if (tempCandidate == null)
                {
                    tempCandidate = new AddressSearchItem()
                    {
                        AddressText = addressText,
                        LocationPoint = location,
                        TypeOfAddress = AddressSearchItem.AddressType.ToAddress
                    };

                    AddressItems.Add(tempCandidate);
                }

                tempCandidate.AddressText = addressText;
                tempCandidate.LocationPoint = location;
            }

            // Shows the address tab so the user sees the filled route rows.
            AddressTabTapped(null);

            if (IsExternalRoutingSoftwareAvailableAndConfigured)
            {
                // We pass true if destination is address and false if it is lat/long
                await AddressSearch(GetRouteToUrlScheme(false));
            }

            // True means the point became the start; false means it became the end.
            return toFrom;
        }


        /// <summary>
        /// Performs a route using the values from the lat/long
        /// </summary>
        public async void LatLongRoute(object parameter)
        {
            try
            {
                //Get the map point
                MapPoint latLongPoint = GetLocationFromLatLong(Convert.ToDouble(LatitudeText.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(LongitudeText.Trim(), CultureInfo.InvariantCulture));

                //Build the address text from the lat/long
                string addressText = "[" + LatitudeText.Trim() + ", " + LongitudeText.Trim() + "]";

                var isStartPosition = await PromptForRoutePosition(addressText, latLongPoint);
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error getting Lat/Long route");
            }
        }

        //Zoom to location selected with the Item Tapped in address search
        private void ItemTapped(object parameter)
        {
            try
            {
                // A parameter of any other type is ignored.
                if (parameter is LocatorCandidate)
                {
                    CurrentCandidate = (LocatorCandidate)parameter;
                }
                else if (parameter is PointToPointRoute)
                {
                    SelectedRouteItem = (PointToPointRoute)parameter;
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error zooming to location selected with the Item Tapped in address search");
            }
        }

        //Highlights a route when it is selected and zooms to it on the map.
        private void HighlightRoute(MapPoint routePt)
        {
            // Posted to the main thread because it changes map graphics and the map view's event
            // subscription. Only the previous highlight is removed. The new graphic is kept in
            // m_SelectedRouteGraphic so ClearGraphics can find it, and the ViewpointChanged
            // handler is attached before zooming so the zoom's own change is seen.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    ClearGraphics();

                    CyroRex.Components.ApplicationManager.MainMapView.ViewpointChanged += MainMapView_ViewpointChanged;

                    var highlightSymbol = EFUtils.GetPointHighlightSymbol();

                    var tempGraphic = new Graphic()
                    {
                        Geometry = routePt,
                        Symbol = highlightSymbol
                    };

                    m_SelectedRouteGraphic = tempGraphic;
                    m_GraphicsOverlay.Graphics.Add(tempGraphic);

                    EFUtils.SetMapViewpoint(routePt, ConfigManager.AddressSearchToolSettings.ZoomScale, 0.5);
                }
                catch (Exception exc)
                {
                    EFMessenger.ShowAndLogExceptions(exc, "Error highlighting the route.");
                }
            });
        }

        //Marks the that the map viewpoint changed.  Waits two seconds and clears the graphics
        private void MainMapView_ViewpointChanged(object sender, EventArgs e)
        {
            // Changes while the map is still navigating are ignored. Once it settles, a one-shot
            // 2000 ms timer removes the highlight (returning false keeps the timer from repeating)
            // and the handler detaches itself, so the highlight clears about two seconds after the
            // zoom ends.
            if (!CyroRex.Components.ApplicationManager.MainMapView.IsNavigating)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
                {
                    ClearGraphics();
                    return false;
                });

                CyroRex.Components.ApplicationManager.MainMapView.ViewpointChanged -= MainMapView_ViewpointChanged;
            }
        }

        //Clears the graphics from the map
        public void ClearGraphics()
        {
            // Removes only the route highlight; candidate markers and other overlay graphics stay.
            // With no highlight, it only nulls the field.
            if (m_SelectedRouteGraphic != null)
            {
                m_GraphicsOverlay.Graphics.Remove(m_SelectedRouteGraphic);
            }

            m_SelectedRouteGraphic = null;
        }

        //Uses the current location as the address text.
        private async Task UseCurrentGPSLocation()
        {
            // toStop records that this method started the GPS, so finally stops it again and
            // leaves the GPS as it was found, including after the early return for a missing
            // location.
            var toStop = false;
            try
            {
                if (CyroRex.Components.ApplicationManager.MainMapView.LocationDisplay == null)
                {
                    EFMessenger.toastMsg("There are no GPS capabilities currently available ...");
                    return;
                }

                if (CyroRex.Components.ApplicationManager.MainMapView.LocationDisplay.Started == false)
                {
                    toStop = true;
                    await CyroRex.Components.ApplicationManager.MainMapPage.ActivateGPS();
                }

                if (CyroRex.Components.ApplicationManager.MainMapView.LocationDisplay.MapLocation == null)
                {
                    EFMessenger.toastMsg("Unable to determine GPS location. This could be due to operating the GPS inside a building or no connected GPS device ...");
                    return;
                }

                IsBusy = true;
                BusyContent = "Finding address for lat/long ...";
                await Task.Delay(100);

                // Y is passed as the latitude and X as the longitude, together with the map view's
                // spatial reference.
                var tempMatPoint = EFLocationStallion.GetLocationFromLatLong(CyroRex.Components.ApplicationManager.MainMapView.LocationDisplay.MapLocation.Y, CyroRex.Components.ApplicationManager.MainMapView.LocationDisplay.MapLocation.X, CyroRex.Components.ApplicationManager.MainMapView.SpatialReference);

                // The start row gets the text "[Your Current Location]", which DoAddressSearch
                // recognizes, and is read-only when external software is configured. In address
                // mode the existing first row is reused and relabeled "Start:".
                AddStartAddress("[Your Current Location]", tempMatPoint, IsExternalRoutingSoftwareAvailableAndConfigured);

            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error using the current GPS Location");
            }
            finally
            {
                IsBusy = false;

                if (toStop)
                {
                    await CyroRex.Components.ApplicationManager.MainMapPage.StopGPS(null);
                }
            }
        }

        #region Tab Control Command Methods

        //Executes the address search tab method.
        private void AddressTabTapped(object parameter)
        {
            try
            {
                // Keeps the two tab flags opposite, then recolors both tabs.
                // PromptForRoutePosition also calls it with a null parameter.
                AddressUIVisible = true;
                LatLongUIVisible = false;
                UpdateTabUI();
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error navigating to the Address tab.");
            }
        }

        //Executes the lat/long search tab method.
        private void LatLongTabTapped(object parameter)
        {
            try
            {
                // The mirror of AddressTabTapped, for the lat/long tab.
                AddressUIVisible = false;
                LatLongUIVisible = true;
                UpdateTabUI();
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error showing the Lat/Long Tab");
            }
        }

        #endregion

        #endregion Command Methods


        #region Setup methods
        // Sets the UI for address search or a route search.
        private async Task SetUpAddressRouteSearchUI(AddressSearchTypes addrSearchType)
        {
            // Passes a null point, which the point overload wraps in a one-item list; the list
            // overload then treats the list as having no points and builds empty rows.
            await SetUpAddressRouteSearchUI(addrSearchType, (MapPoint)null);
        }

        /// <summary>
        /// Rebuilds AddressItems for a mode, storing the mode first because
        /// EnableAddressSearchButton and later searches read it. Address mode gets one fixed
        /// "Address:" row. In route mode, one point becomes the end with the current GPS location
        /// as the start, and two or more points become the start, the end and the stops between,
        /// each reverse geocoded. Without points, the start is the GPS location when external
        /// software is configured and empty otherwise, and the end is empty. Errors are shown and
        /// logged.
        /// </summary>
        public async Task SetUpAddressRouteSearchUI(AddressSearchTypes addrSearchType, List<MapPoint> stopMapPoints)
        {
            try
            {
                //Hold on to my type
                m_AddressSearchType = addrSearchType;

                //Clear out my address data so I dont have items that I shouldnt
                ClearAddressData();

                //Clear out collection to readd based on addressSearchType
                AddressSearchItem addressItem;
                switch (addrSearchType)
                {
                    case AddressSearchTypes.AddressSearch:
                        UIStackLayout.HeightRequest = 50;

                        //Add the address item w/ the right text
                        addressItem = new AddressSearchItem()
                        {
                            TypeOfAddress = AddressSearchItem.AddressType.FromAddress,
                            AddressLabel = "Address:",
                            IsRemovable = false
                        };
                        addressItem.PropertyChanged += AddressSearchItem_PropertyChanged;
                        AddressItems.Add(addressItem);
                        break;
                    case AddressSearchTypes.RouteSearch:
                        // Route rows need a taller panel: 180 for a start plus the split Address,
                        // City, State and Zip rows, otherwise 100.
                        UIStackLayout.HeightRequest = IsExternalRoutingAddressConfigSetToSplit ? 180 : 100;
                        IsUseCurrentLocationEnabled = !IsExternalRoutingSoftwareAvailableAndConfigured;
                        // Raised by hand because IsUseCurrentLocationEnabled's setter notifies
                        // nothing; with external software configured, the current-location command
                        // is off.
                        UseCurrentGPSLocationCommandAsync.RaiseCanExecuteChanged();
                        AddAdditionalEntryCommand.IsEnabled = !IsExternalRoutingSoftwareAvailableAndConfigured;

                        // A list whose first point is null, like the one the single-point overload
                        // builds from null, counts as having no points.
                        if (stopMapPoints != null && stopMapPoints.Count > 0 && stopMapPoints[0] != null)
                        {
                            if (stopMapPoints.Count == 1)
                            {
                                await UseCurrentGPSLocation();
                            }
                            else
                            {
                                //Start Address
                                await AddStartAddress(stopMapPoints[0]);
                            }

                            //End Address
                            await AddEndAddress(stopMapPoints[stopMapPoints.Count - 1]);

                            //Stop Addresses
                            for (int i = 1; i < stopMapPoints.Count - 1; i++)
                            {
                                // The end is added before the stops because AddStopAddress inserts
                                // in front of the last row: [Start, End] becomes [Start, Stop 1,
                                // End], then [Start, Stop 1, Stop 2, End].
                                await AddStopAddress(i, stopMapPoints[i]);
                            }
                        }
                        else
                        {
                            if (IsExternalRoutingSoftwareAvailableAndConfigured)
                            {
                                //By default use GPS if available
                                await UseCurrentGPSLocation();

                                // Set all available route entries to not be read only
                                EnableAddAdditionalEntries(0);
                            }
                            else
                            {
                                AddStartAddress(string.Empty, null, IsExternalRoutingSoftwareAvailableAndConfigured);
                            }
                            // Common End Address
                            await AddEndAddress(null);
                        }

                        break;
                }

                // Runs after every rebuild so the search button matches the new rows.
                EnableAddressSearchButton();
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e, "Error setting up the Address Route Search UI");
            }
        }

        /// <summary>
        /// Wraps the one point as the end of a route, so in route mode the current GPS location
        /// becomes the start.
        /// </summary>
        public async Task SetUpAddressRouteSearchUI(AddressSearchTypes addrSearchType, MapPoint endMapPoint)
        {
            await SetUpAddressRouteSearchUI(addrSearchType, new List<MapPoint> {endMapPoint });
        }

        //Adds a start address to the AddressItem collection.
        private async Task AddStartAddress(MapPoint addressMapPoint)
        {
            // Builds the start row from a point; its text is the first reverse geocode result on
            // one line. With no results, ElementAt(0) throws, and the setup's catch reports it. A
            // null point gives an empty start row.
            var addressText = string.Empty;

            if (addressMapPoint != null)
            {
                var geocodeResults = await EFLocationStallion.ReverseGeocode(addressMapPoint, ConfigManager.AddressSearchToolSettings.ReverseGeocodeTolerance);

                addressText = EFLocationStallion.FormatReverseGeocodeAddressString(geocodeResults.ElementAt(0), EFLocationStallion.AddressFormatType.OneLine);
            }

            var addressItem = new AddressSearchItem()
            {
                TypeOfAddress = AddressSearchItem.AddressType.FromAddress,
                AddressLabel = "Start:",
                AddressText = addressText,
                LocationPoint = addressMapPoint,
                IsRemovable = false
            };
            addressItem.PropertyChanged += AddressSearchItem_PropertyChanged;
            AddressItems.Add(addressItem);
        }

        //Adds a start address to the AddressItem collection.
        private void AddStartAddress(string addressText, MapPoint addressMapPoint, bool isReadOnly)
        {
            // Fills the first row as the start whatever its type, creating it only when the list
            // is empty. A null point leaves the row's point unchanged, and isReadOnly locks the
            // row when external software supplies the route.
            AddressSearchItem addressItem;
            if (AddressItems.Count == 0)
            {
                addressItem = new AddressSearchItem()
                {
                    TypeOfAddress = AddressSearchItem.AddressType.FromAddress,
                    IsRemovable = false
                };
                addressItem.PropertyChanged += AddressSearchItem_PropertyChanged;
                AddressItems.Add(addressItem);
            }
            else
            {
                addressItem = AddressItems[0];
            }

            addressItem.AddressLabel = "Start:";
            addressItem.AddressText = addressText;
            addressItem.IsReadOnly = isReadOnly;

            if (addressMapPoint != null)
            {
                addressItem.LocationPoint = addressMapPoint;
            }
        }

        //Adds a stop address to the AddressItem collection.
        private async Task AddStopAddress(int stopIndex, MapPoint stopMapPoint)
        {
            // Stop rows are removable and carry a unique ID from the shared
            // ApplicationManager.UniqueIdCounter, which RemoveEntry matches on. They are inserted
            // before the last row, which is the end row in the plain route layout.
            var addressText = string.Empty;

            if (stopMapPoint != null)
            {
                var geocodeResults = await EFLocationStallion.ReverseGeocode(stopMapPoint, ConfigManager.AddressSearchToolSettings.ReverseGeocodeTolerance);

                addressText = EFLocationStallion.FormatReverseGeocodeAddressString(geocodeResults.ElementAt(0), EFLocationStallion.AddressFormatType.OneLine);
            }

            var addressItem = new AddressSearchItem()
            {
                TypeOfAddress = AddressSearchItem.AddressType.StopAddress,
                AddressLabel = string.Format("Stop {0}:", stopIndex),
                AddressText = addressText,
                IsRemovable = true,
                ID = ApplicationManager.UniqueIdCounter++
            };

            if (stopMapPoint != null)
            {
                addressItem.LocationPoint = stopMapPoint;
            }
            addressItem.PropertyChanged += AddressSearchItem_PropertyChanged;

            AddressItems.Insert(AddressItems.Count - 1, addressItem);
        }

        //Adds an end address to the AddressItem collection.
        private async Task AddEndAddress(MapPoint endMapPoint)
        {
            // Builds the end row, reverse geocoding a given point the same way as the start. A
            // null point gives an empty row.
            var addressText = string.Empty;

            if (endMapPoint != null)
            {
                var geocodeResults = await EFLocationStallion.ReverseGeocode(endMapPoint, ConfigManager.AddressSearchToolSettings.ReverseGeocodeTolerance);

                addressText = EFLocationStallion.FormatReverseGeocodeAddressString(geocodeResults.ElementAt(0), EFLocationStallion.AddressFormatType.OneLine);
            }

            // Split mode labels the row "Address:" because there it holds only the street line of
            // the destination.
            var addressItem = new AddressSearchItem()
            {
                TypeOfAddress = AddressSearchItem.AddressType.ToAddress,
                //Lets use address if only App using SplitConfiguration and not just based on one of the router
                //otherwise use End as label
                AddressLabel = IsExternalRoutingAddressConfigSetToSplit ?  "Address:" : "End:",
                AddressText = addressText,
                IsRemovable = false
            };

            if (endMapPoint != null)
            {
                addressItem.LocationPoint = endMapPoint;
            }
            addressItem.PropertyChanged += AddressSearchItem_PropertyChanged;
            AddressItems.Add(addressItem);

            // The City, State and Zip rows follow the end row and are read by the split branch of
            // IsSuccessfulReplacementsOnUrlScheme. They get no PropertyChanged handler, so editing
            // them does not re-check the search button.
            if(IsExternalRoutingAddressConfigSetToSplit)
            {
                AddressItems.Add(new AddressSearchItem()
                {
                    TypeOfAddress = AddressSearchItem.AddressType.CityPartOfAddress,
                    AddressLabel = "City:",
                    IsRemovable = false
                });

                AddressItems.Add(new AddressSearchItem()
                {
                    TypeOfAddress = AddressSearchItem.AddressType.StatePartOfAddress,
                    AddressLabel = "State:",
                    IsRemovable = false
                });

                AddressItems.Add(new AddressSearchItem()
                {
                    TypeOfAddress = AddressSearchItem.AddressType.ZipPartOfAddress,
                    AddressLabel = "Zip:",
                    IsRemovable = false
                });
            }
        }
        #endregion // Setup methods

        //Handles street address property changed.
        private void AddressSearchItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only text changes matter; other property changes leave the button as it is.
            if (e.PropertyName == "AddressText")
            {
                EnableAddressSearchButton();
            }
        }

        //Performs validation on the lat/long text fields.
        private string GetValidLatLongNumberString(string proposedValue)
        {
            //Start with empty string to build upon
            string validValue = string.Empty;

            //Check for decimal
            bool haveDecimal = false;

            //Valid numbers
            string numbers = "0123456789";

            //Trim before we start
            if (!string.IsNullOrEmpty(proposedValue))
            {
                // Filters text to an optional leading minus, digits and one decimal point,
                // dropping everything else. Example: " -12.3.4a" is trimmed to "-12.3.4a" and
                // keeps '-', '1', '2', the first '.', '3' and '4', giving "-12.34". A minus after
                // the start is dropped, so "4-5" gives "45", and null or blank input gives an
                // empty string.
                proposedValue = proposedValue.Trim();
            }

            //Iterate each value
            if (!string.IsNullOrEmpty(proposedValue))
            {
                for (int i = 0; i < proposedValue.Length; i++)
                {
                    var proposedChar = proposedValue[i];
                    // A minus counts only at index 0, which is why the text is trimmed first.
                    if (proposedChar == '-')
                    {
                        if (i == 0)
                        {
                            validValue = string.Format("{0}{1}", validValue, proposedChar);
                        }
                        continue;
                    }

                    if (proposedChar == '.')
                    {
                        if (!haveDecimal)
                        {
                            validValue = string.Format("{0}{1}", validValue, proposedChar);
                            haveDecimal = true;
                        }
                        continue;
                    }

                    if (numbers.Contains(proposedChar))
                    {
                        validValue = string.Format("{0}{1}", validValue, proposedChar);
                    }
                }
            }

            return validValue;
        }

        public override void EFEventManager_evConfigLoaded(object sender, System.EventArgs e)
        {
            try
            {
                // The tool's overlay is fetched by name here, and every drawing method depends on
                // it. The address setup that follows is not awaited, so its task runs on and
                // reports its own errors.
                m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("AddressSearchToolGraphicsLayer");

                SetUpAddressRouteSearchUI(AddressSearchTypes.AddressSearch);
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error firing evConfigLoaded event in address search");
            }
        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            // Any tool other than this one and the empty, basemaps and bookmarks tools unsets this
            // one and clears its drawn results.
            if (e.CurrentTool == EFEnums.EFTools.AddressSearchTool)
            {
                SetTool();
            }
            else
            {
                if (e.CurrentTool == EFEnums.EFTools.EmptyTool
                    || e.CurrentTool == EFEnums.EFTools.BasemapsTool 
                    || e.CurrentTool == EFEnums.EFTools.bookmarksTool)
                {
                    //Quick fix for suggestionlist to not disappear when other tools are selected/unselected.
                }
                else
                {
                    UnsetTool();
                }
            }
        }

        /// <summary>
        /// Map tool changes need no reaction in this tool.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
        }

        #region EFTool Implementation

        /// <summary>
        /// Adds One additional Route waypoint entry in the ui, event though end user could add multiple entries, each time by default lets add one at the time.
        /// </summary>
        /// <param name="parameter"></param>
        protected override void AddAdditionalEntry(object parameter)
        {
            // This is posted to the UI thread, which owns the bound collection, and is not awaited.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The new stop's number is the current stop count plus one, so with two stops the
                // new row is labeled "Stop 3:".
                await AddStopAddress(AddressItems.Count(x =>
                           x.TypeOfAddress == AddressSearchItem.AddressType.StopAddress) + 1,
                            null);
            });
        }

        /// <summary>
        /// Removes Route waypoint entry in the ui, of given id.
        /// </summary>
        /// <param name="parameter"></param>
        protected override void RemoveEntry(object parameter)
        {
            // The parameter must be a boxed long. Anything else, a boxed int included, gives null,
            // and nothing is removed.
            var idToRemove = parameter as long?;

            if (idToRemove == null)
            {
                return;
            }

            //Remove
            var itemToRemove = AddressItems.FirstOrDefault(x => x.ID == idToRemove);
            // When no row has the ID, Remove returns false and changes nothing.
            AddressItems.Remove(itemToRemove);

            // update all stops number/names
            for (int i = 0; i < AddressItems.Count; i++)
            {
                // Stops are renumbered by their index in the whole list, which works because the
                // start sits at index 0. Example: removing Stop 1 from [Start, Stop 1, Stop 2,
                // Stop 3, End] relabels the rest "Stop 1:" and "Stop 2:".
                if (AddressItems[i].AddressLabel.Contains("Stop"))
                {
                    //Since first stop (numbered 0) is removed lets update remaining stops.
                    AddressItems[i].AddressLabel = "Stop " + i.ToString() + ":";
                }
            }
        }


        /// <summary>
        /// Handles all event and command firing that needs to occur when the tool is set
        /// </summary>
        public override void SetTool()
        {
            try
            {
                // Starts the location services each time the tool is set, but builds the panel
                // only once, while StackLayoutUI is null.
                EFLocationStallion.Initialize();

                if (StackLayoutUI == null)
                {
                    CreateUI(new DataTemplate(() =>
                    {
                        try
                        {
                            //Create a list of addresses
                            ListView tempListView = new ListView(ListViewCachingStrategy.RecycleElement)
                            {
                                ItemsSource = AddressItems
                            };
                            // Clearing the selection at once keeps rows from staying highlighted
                            // and lets the same row raise ItemSelected again.
                            tempListView.ItemSelected += (s, e) =>
                            {
                                ((ListView)s).SelectedItem = null;
                            };
                            UIStackLayout.Orientation = StackOrientation.Vertical;
                            UIStackLayout.VerticalOptions = LayoutOptions.StartAndExpand;
                            tempListView.ItemTemplate = new DataTemplate(() =>
                            {
                                //View = method of TextCell, where textCell is data template of listview with stacklayout holding search route entry.
                                return Controls.TextCell.TextCellWithIdEntryAndButton;
                            });
                            UIStackLayout.Children.Add(tempListView);

                            return UIStackLayout;
                        }
                        catch (Exception exc)
                        {
                            EFMessenger.ShowAndLogExceptions(exc, "Error creating the UI in Address Search tool.");
                            return null;
                        }
                    }));
                }
            }
            catch (Exception exc)
            {
                EFMessenger.ShowAndLogExceptions(exc, "Error setting the tool in the Address Search");
            }
        }

        /// <summary>
        /// Handles all of the pieces that need to be cleaned up / shut down when unsetting the tool.
        /// </summary>
        public override void UnsetTool()
        {
            // Clears drawn results, the highlight and the route steps, but keeps the rows,
            // candidates and mode, so the inputs are still there when the tool is set again.
            if (m_GraphicsOverlay != null)
            {
                m_GraphicsOverlay.Graphics.Clear();
            }

            m_SelectedRouteGraphic = null;

            DirectionInfo = new List<PointToPointRoute>();
            TotalRouteDistance = 0;
        }
        #endregion // EFTool Implementation

        /// <summary>
        /// Resolved once through DependencyService when the class is first used;
        /// GetMapPointFromText logs its parse errors through it.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();
    }
}
