/*
 * Wraps the ArcGIS Runtime local geocoding, reverse geocoding, route solving and location display
 * setup behind static members that share one state. Initialize resolves the data directory from
 * settings. It then creates the locator task and the route task, either from standalone files or
 * from a mobile map package that both can share, with the creation guarded by one lock. Search and
 * reverse search run only after the locator-started flag is set. They fill a shared
 * GeocodeParameters from the current map view and turn results into score-sorted LocatorCandidate
 * collections. SolveRoute turns route maneuvers into a directions list and draws the route line
 * and stop markers on a graphics overlay. InitializeGPS picks a location data source from the GPS
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components.GPS;
using Xamarin.Forms;

using Color = System.Drawing.Color;
using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;

namespace CyroRex.Components
{
    public class EFLocationStallion
    {
        #region "Locator Service"

        /// <summary>
        /// Set to true only after a locator task has been obtained. FindLocation and ReverseGeocode
        /// show a warning and return null while it is false, and LocationInitialized reports it.
        /// </summary>
        public static bool ELS_LocalLocatorServiceStarted = false;
        /// <summary>
        /// Shared by every geocode, suggest and reverse geocode call. It is assigned inside
        /// m_LockInstance by the creation continuation, or directly from the mobile map package.
        /// </summary>
        private static LocatorTask ELS_LocalLocatorTask;
        /// <summary>
        /// One parameter object reused by FindLocation and FindSuggestions. FindSuggestions lowers
        /// its MaxResults for a while and then resets it from settings, so searches that run at the
        /// same time see each other's values.
        /// </summary>
        private static GeocodeParameters ELS_GeocodeParams = new GeocodeParameters();
        /// <summary>
        /// Holds the single locator creation started from the standalone file, so a later caller
        /// awaits the same task instead of starting a second creation.
        /// </summary>
        private static Task m_LocatorInitializeTask;
        /// <summary>
        /// Guards the check-then-create of both initialization tasks and the assignment of the
        /// created locator and route tasks inside their continuations.
        /// </summary>
        private static object m_LockInstance = new object();

        #endregion

        #region "Routing Service"


        /// <summary>
        /// Set to true once a route task exists, built either from the routing geodatabase or from
        /// the first transportation network found in the mobile map package.
        /// </summary>
        public static bool ELS_RoutingServiceStarted = false;

        /// <summary>
        /// Re-resolved from settings by Initialize and by each of the two initializers, so each
        /// call uses the current configured directory.
        /// </summary>
        private static string m_NetworkDataDirectory;

        /// <summary>
        /// Plays the same role as m_LocatorInitializeTask, but for the route task created from the
        /// routing geodatabase.
        /// </summary>
        private static Task m_RouteInitializeTask;
        private static RouteTask ELS_LocalRouteTask;

        /// <summary>
        /// Set back to Local at the start of each reverse geocode.
        /// </summary>
        private static ReverseGeocodeType ELS_ReverseGeocodeType = ReverseGeocodeType.Local;


        private static PictureMarkerSymbol ELS_LocationMarkerSymbol;
        private static LineSymbol ELS_RouteLineSymbol;


        /// <summary>
        /// Opened at most once and shared as the fallback source for both the locator and the route
        /// task when their standalone files are absent.
        /// </summary>
        private static MobileMapPackage LocatorHolderMMPK = null;

        #endregion

        #region "Address Matching"

        /// <summary>
        /// Chooses the layout written by FormatReverseGeocodeAddressString, which
        /// updateAdressString later splits back into its parts.
        /// </summary>
        public enum AddressFormatType
        {
            OneLine,
            TwoLines,
            CommaSeparated,
        }

        private enum ReverseGeocodeType
        {
            Local,
            Online,
        }

        #endregion


        /// <summary>
        /// Because this is async void, callers cannot await it. The locator is fully set up before
        /// routing starts, and the catch only sees exceptions that escape the two initializers,
        /// since each of them catches its own.
        /// </summary>
        public static async void Initialize()
        {
            try
            {
                m_NetworkDataDirectory = EFUtils.GetAppDirectory(ConfigManager.LocationStallionSettings.NetworkDataDirectory);

                var locatorInitialized = await InitializeLocatorServices();
                var routeInitialized = await InitializeRoutingService();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error initialzing the address locator or routing service");
            }
        }

        /// <summary>
        /// Returns false only when the standalone locator file exists and a locator task was
        /// already created. Every other path returns true, including the ones where an error was
        /// reported through EFMessenger. Callers therefore have to read
        /// ELS_LocalLocatorServiceStarted to learn whether geocoding is ready.
        /// </summary>
        public static async Task<bool> InitializeLocatorServices()
        {
            try
            {
                m_NetworkDataDirectory = EFUtils.GetAppDirectory(ConfigManager.LocationStallionSettings.NetworkDataDirectory);

                // The standalone locator file wins. The mobile map package is consulted only when
                // this file does not exist.
                string filepath = Path.Combine(m_NetworkDataDirectory, ConfigManager.LocationStallionSettings.LocalLocator);

                if (File.Exists(filepath))
                {
                    lock (m_LockInstance)
                    {
                        // An existing locator makes the call return early, without awaiting
                        // anything and without changing the started flag.
                        if (ELS_LocalLocatorTask != null) return false;

                        // Call Create async
                        if (m_LocatorInitializeTask == null)
                        {
                            // The continuation rethrows a faulted creation, so awaiting
                            // m_LocatorInitializeTask raises the error into the catch blocks
                            // below. A successful result is stored under the same lock that guards
                            // the check above.
                            m_LocatorInitializeTask = LocatorTask.CreateAsync(new Uri(filepath)).ContinueWith(t =>
                            {
                                if (t.IsFaulted) throw t?.Exception;

                                lock (m_LockInstance)
                                {
                                    ELS_LocalLocatorTask = (t as Task<LocatorTask>).Result;
                                }
                            });
                        }
                    }

                    // Awaited outside the lock because a lock body cannot contain an await.
                    // ConfigureAwait(false) lets the flag update below run on a pool thread.
                    await m_LocatorInitializeTask.ConfigureAwait(false);

                    ELS_LocalLocatorServiceStarted = true;
                }
                else
                {
                    // Fallback path, taken only when a package file name is configured and no
                    // locator exists yet.
                    if (!String.IsNullOrEmpty(ConfigManager.LocationStallionSettings.LocatorHolderMMPK) && ELS_LocalLocatorTask == null)
                    {
                        string fileLocatorMMPK = Path.Combine(m_NetworkDataDirectory, ConfigManager.LocationStallionSettings.LocatorHolderMMPK);
                        if (File.Exists(fileLocatorMMPK))
                        {
                            if (LocatorHolderMMPK == null)
                            {
                                // The opened package is kept in LocatorHolderMMPK so that
                                // InitializeRoutingService can reuse it without opening the file
                                // again.
                                LocatorHolderMMPK = await MobileMapPackage.OpenAsync(fileLocatorMMPK);
                            }

                            ELS_LocalLocatorTask = LocatorHolderMMPK.LocatorTask as LocatorTask;
                            ELS_LocalLocatorServiceStarted = true;
                        }
                    }
                }

            }
            catch (FileNotFoundException ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error initializing locator services");
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error initializing locator service.");
            }

            return true;
        }

        /// <summary>
        /// Unlike InitializeLocatorServices, this returns true on every path, including when a
        /// route task already exists. ELS_RoutingServiceStarted is the only signal of readiness.
        /// </summary>
        public static async Task<bool> InitializeRoutingService()
        {
            try
            {
                m_NetworkDataDirectory = EFUtils.GetAppDirectory(ConfigManager.LocationStallionSettings.NetworkDataDirectory);

                string filepath = Path.Combine(m_NetworkDataDirectory, ConfigManager.LocationStallionSettings.RoutingGeodatabase);

                if (File.Exists(filepath))
                {
                    lock (m_LockInstance)
                    {
                        if (ELS_LocalRouteTask != null) return true;

                        // Call Create async
                        if (m_RouteInitializeTask == null)
                        {
                            // Builds the route task from the geodatabase file and the network name
                            // in settings. The continuation rethrows faults so the catch blocks
                            // report them.
                            m_RouteInitializeTask = RouteTask.CreateAsync(filepath, ConfigManager.LocationStallionSettings.RoutingNetworkName).ContinueWith(t =>
                            {
                                if (t.IsFaulted) throw t?.Exception;

                                lock (m_LockInstance)
                                {
                                    ELS_LocalRouteTask = (t as Task<RouteTask>).Result;
                                }
                            });
                        }
                    }

                    await m_RouteInitializeTask.ConfigureAwait(false);

                    ELS_RoutingServiceStarted = true;
                }
                else
                {
                    // Same fallback as the locator: it reuses the shared mobile map package named
                    // by the LocatorHolderMMPK setting, and is skipped if a route task already
                    // exists.
                    if (!String.IsNullOrEmpty(ConfigManager.LocationStallionSettings.LocatorHolderMMPK) && ELS_LocalRouteTask == null)
                    {
                        string fileLocatorMMPK = Path.Combine(m_NetworkDataDirectory, ConfigManager.LocationStallionSettings.LocatorHolderMMPK);
                        if (File.Exists(fileLocatorMMPK))
                        {
                            if (LocatorHolderMMPK == null)
                            {
                                LocatorHolderMMPK = await MobileMapPackage.OpenAsync(fileLocatorMMPK);
                            }

                            // Maps are loaded in order. The inner break takes only the first
                            // transportation network of a map, and the outer break stops at the
                            // first map that supplied one. A package with no networks leaves
                            // routing not started.
                            foreach (Map aMap in LocatorHolderMMPK.Maps)
                            {
                                await aMap.LoadAsync();

                                if (aMap.TransportationNetworks != null)
                                {
                                    foreach (TransportationNetworkDataset trxDataSet in aMap.TransportationNetworks)
                                    {
                                        ELS_LocalRouteTask = await RouteTask.CreateAsync(trxDataSet);
                                        ELS_RoutingServiceStarted = true;
                                        break;
                                    }
                                }

                                if (ELS_RoutingServiceStarted)
                                    break;
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error initializing routing services");
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error initializing routing services");
            }

            return true;
        }

        #region "Locator functions"
        public static bool LocationInitialized()
        {
            return ELS_LocalLocatorServiceStarted;
        }

        /// <summary>
        /// Returns null, never an empty list, in four cases: when the locator has not started
        /// (after a warning), when nothing is found, when no candidate meets MinScore, or when any
        /// exception occurs.
        /// </summary>
        public static async Task<IReadOnlyList<GeocodeResult>> FindLocation(string locationText)
        {
            try
            {
                //Check to see if the Locator Service has started or is started already.  Return out if this is the case.
                if (!ELS_LocalLocatorServiceStarted)
                {
                    await EFMessenger.warningMsg("Locator service has not started yet.  Please try your search again ...");
                    return null;
                }


                // Biases candidates toward the center of the visible map area. Results come back
                // in the map view's spatial reference, so they can be drawn directly.
                ELS_GeocodeParams.PreferredSearchLocation = ApplicationManager.MainMapView.VisibleArea.Extent.GetCenter();
                ELS_GeocodeParams.MaxResults = ConfigManager.LocationStallionSettings.MaxLocations;
                ELS_GeocodeParams.CountryCode = "USA";
                ELS_GeocodeParams.OutputSpatialReference = ApplicationManager.MainMapView.SpatialReference;
                ELS_GeocodeParams.MinScore = ConfigManager.LocationStallionSettings.MinScore;

                // Needs ApplicationManager.MainMapView to be set. If it is null, the lines above
                // throw and the catch returns null.
                var addresses = await ELS_LocalLocatorTask.GeocodeAsync(locationText, ELS_GeocodeParams).ConfigureAwait(false);

                if (addresses == null || addresses.Count == 0)
                    return null;

                return addresses;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Geocoded candidates come first, then suggestion candidates converted with the suggestion
        /// flag, which gives them score 1. Each half is sorted on its own, and duplicates are
        /// removed only within each half. The result is an empty collection rather than null when
        /// both find nothing.
        /// </summary>
        public static async Task<ObservableCollection<LocatorCandidate>> FindLocationCandidatesWithSuggestions(string locationText)
        {
            IReadOnlyList<GeocodeResult> results = await FindLocation(locationText);

            ObservableCollection<LocatorCandidate> allCandidates = ConvertLocatorResultsToLocatorCandidates(results, false);

            if (allCandidates == null)
                allCandidates = new ObservableCollection<LocatorCandidate>();

            ObservableCollection<LocatorCandidate> suggestions = ConvertLocatorResultsToLocatorCandidates(await FindSuggestions(locationText, results), false, true);

            if (suggestions == null)
                suggestions = new ObservableCollection<LocatorCandidate>();

            foreach (LocatorCandidate lc in suggestions)
            {
                allCandidates.Add(lc);
            }

            return allCandidates;
        }

        /// <summary>
        /// Suggestions only fill the slots that geocoding left empty. For example, with MaxResults
        /// 10 and 7 local results, remaining is 3, so at most the first 3 suggestions are geocoded.
        /// When the local results already fill MaxResults, they are returned unchanged.
        /// </summary>
        private static async Task<IReadOnlyList<GeocodeResult>> FindSuggestions(string locationText, IReadOnlyList<GeocodeResult> localResults)
        {
            if (ELS_LocalLocatorTask == null)
                return null;
            if (localResults == null || localResults.Count < ELS_GeocodeParams.MaxResults)
            {
                List<GeocodeResult> suggestionResults = new List<GeocodeResult>();

                var localResultCount = localResults == null ? 0 : localResults.Count;

                int remaining = ELS_GeocodeParams.MaxResults - localResultCount;

                // The shared MaxResults is lowered to remaining here and restored from settings
                // after the loop.
                ELS_GeocodeParams.MaxResults = remaining;

                //get suggest results for the locator
                IReadOnlyList<SuggestResult> suggestions = await ELS_LocalLocatorTask.SuggestAsync(locationText);

                for (int i = 0; i < remaining; i++)
                {
                    if (i >= suggestions.Count)
                        break;

                    // Each suggestion is geocoded separately and only its top result is kept.
                    // Suggestions with no match add nothing, so fewer than remaining results can
                    // come back.
                    IReadOnlyList<GeocodeResult> result = await ELS_LocalLocatorTask.GeocodeAsync(suggestions[i]).ConfigureAwait(false);

                    if (result.Count > 0)
                        suggestionResults.Add(result.First());
                }

                ELS_GeocodeParams.MaxResults = ConfigManager.LocationStallionSettings.MaxLocations;

                return suggestionResults;
            }

            return localResults;
        }

        /// <summary>
        /// Returns null for null or empty input, when every result is dropped by
        /// GenerateLocatorCandidate, or on any exception. Otherwise the candidates are sorted by
        /// descending score, and ties keep their input order because OrderByDescending is stable.
        /// With onlyBestCandidate set, a one-item collection holding the highest score is returned.
        /// </summary>
        public static ObservableCollection<LocatorCandidate> ConvertLocatorResultsToLocatorCandidates(IReadOnlyList<GeocodeResult> results, bool onlyBestCandidate, bool suggestion = false)
        {
            try
            {
                if (results != null && results.Count > 0)
                {
                    ObservableCollection<LocatorCandidate> locatorCandidates = new ObservableCollection<LocatorCandidate>();

                    foreach (GeocodeResult gr in results)
                    {
                        // Passes the candidates built so far, so GenerateLocatorCandidate can drop
                        // a result that repeats an earlier one.
                        LocatorCandidate locatorCandidate = GenerateLocatorCandidate(gr, ref locatorCandidates, suggestion);

                        if (locatorCandidate != null)
                            locatorCandidates.Add(locatorCandidate);
                    }

                    if (locatorCandidates.Count > 0)
                    {
                        var orderedlocatorCandidates = locatorCandidates.OrderByDescending(t => t.Score).ToList();

                        ObservableCollection<LocatorCandidate> OrderedLocatorCandidates = new ObservableCollection<LocatorCandidate>();

                        foreach (var item in orderedlocatorCandidates)
                        {
                            OrderedLocatorCandidates.Add(item);
                        }

                        if (onlyBestCandidate)
                        {
                            ObservableCollection<LocatorCandidate> returnableCandidate = new ObservableCollection<LocatorCandidate>();
                            returnableCandidate.Add(OrderedLocatorCandidates[0]);

                            return returnableCandidate;
                        }
                        else
                        {
                            return OrderedLocatorCandidates;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static LocatorCandidate GenerateLocatorCandidate(GeocodeResult gr, ref ObservableCollection<LocatorCandidate> locatorCandidates, bool suggestion = false)
        {
            try
            {
                // Reads the Score and Match_addr attributes. A missing key or a value that cannot
                // be converted throws, and the catch turns that into a null, dropped candidate.
                // The raw score must reach MinScore even for suggestions, which then get Score 1.
                // Convert.ToInt32 rounds half to even, so 86.5 becomes 86 and 87.5 becomes 88.
                double score = Convert.ToDouble(gr.Attributes["Score"]);

                if (score >= ConfigManager.LocationStallionSettings.MinScore)
                {
                    LocatorCandidate lc = new LocatorCandidate()
                    {
                        Address = gr.Attributes["Match_addr"].ToString(),
                        Score = suggestion ? 1 : Convert.ToInt32(score),
                        Location = gr.DisplayLocation,
                    };

                    // A duplicate needs both the same address and the same rounded score. The same
                    // address with a different score is kept as a separate candidate.
                    if (locatorCandidates.Where(c => c.Address == lc.Address && c.Score == lc.Score).Count() == 0)
                    {
                        return lc;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion "locator functions"

        #region "reverse locator functions"

        /// <summary>
        /// Turns any geometry into one point before reverse geocoding. A polyline gives the start
        /// of the first segment of its first part, rebuilt in the map view's spatial reference. A
        /// polygon gives the center of its extent. Other geometry types leave the point null.
        /// Returns null when the locator has not started or on any exception.
        /// </summary>
        public static async Task<IReadOnlyList<GeocodeResult>> ReverseGeocode(Geometry location, int tolerance)
        {
            try
            {
                //Check to see if the Locator Service has started or is started already.  Return out if this is the case.
                if (!ELS_LocalLocatorServiceStarted)
                {
                    await EFMessenger.warningMsg("Locator service has not started yet.  Please try your search again ...");
                    return null;
                }

                MapPoint point = null;

                // Convert Geometry to Point
                switch (location.GeometryType)
                {
                    case GeometryType.Point:
                        point = location as MapPoint;
                        break;
                    case GeometryType.Polyline:
                        Polyline pl = location as Polyline;
                        point = new MapPoint(pl.Parts[0][0].StartPoint.X, pl.Parts[0][0].StartPoint.Y, ApplicationManager.MainMapView.SpatialReference);
                        break;
                    case GeometryType.Polygon:
                        point = (location as Polygon).Extent.GetCenter();
                    break;
                }

                // Derive Address from Point
                try
                {
                    ELS_ReverseGeocodeType = ReverseGeocodeType.Local;

                    var customStepCount = ELS_LocalLocatorTask.LocatorInfo;

                    //Get gecode results
                    ReverseGeocodeParameters parameters = new ReverseGeocodeParameters();
                    // Tolerance is passed as the search distance. MaxResults 1 means the list
                    // holds at most one address. The "*" attribute name requests every field, so
                    // FormatReverseGeocodeAddressString can look for Street, Address, City, State,
                    // Region, ZIP or Postal.
                    parameters.MaxDistance = tolerance;
                    parameters.OutputSpatialReference = ApplicationManager.MainMapView.SpatialReference;
                    parameters.MaxResults = 1;
                    parameters.ResultAttributeNames.Add("*");
                    return await ELS_LocalLocatorTask.ReverseGeocodeAsync(point, parameters);
                }
                catch
                {
                    return null;
                }

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts either the Street or Address key, State or Region, and ZIP or Postal, so results
        /// from different locators work. Every missing field is gathered into one
        /// InvalidDataException message instead of stopping at the first. For example, street "12
        /// Main St", city "Springfield", state "IL" and ZIP "62701" give "12 Main St Springfield IL
        /// 62701" in OneLine, "12 Main St, Springfield, IL, 62701" in CommaSeparated, and two lines
        /// otherwise.
        /// </summary>
        public static string FormatReverseGeocodeAddressString(GeocodeResult result, AddressFormatType addressFormatType)
        {
            //Combine the Address,City, State, ZIP
            //These can differ depending on the locator service.  This checks for the entities in Local and Online Locator services.

            string missingFieldsMessage = "Invalid location data. The following field(s) were not found:";
            bool exceptionNeeded = false;

            //Get the street address or address.
            if (!result.Attributes.TryGetValue("Street", out object street))
            {
                if (!result.Attributes.TryGetValue("Address", out street))
                {
                    missingFieldsMessage += "\nStreet/Address";
                    exceptionNeeded = true;
                }
            }


            //Get the city entity
            if (!result.Attributes.TryGetValue("City", out object city))
            {
                missingFieldsMessage += "\nCity";
                exceptionNeeded = true;
            }

            //Get the state
            if (!result.Attributes.TryGetValue("State", out object state))
            {
                if (!result.Attributes.TryGetValue("Region", out state))
                {
                    missingFieldsMessage += "\nState/Region";
                    exceptionNeeded = true;
                }
            }

            //Get the zip
            if (!result.Attributes.TryGetValue("ZIP", out object zip))
            {
                if (!result.Attributes.TryGetValue("Postal", out zip))
                {
                    missingFieldsMessage += "\nZIP/Postal";
                    exceptionNeeded = true;
                }
            }

            //if an entity is missing that invalidates the string. throw
            if (exceptionNeeded)
            {
                throw new InvalidDataException(missingFieldsMessage);
            }

            // These are direct casts, so an attribute value that is not a string throws
            // InvalidCastException to the caller.
            string fieldStreet = (string)street;
            string fieldCity = (string)city;
            string fieldState = (string)state;
            string fieldZip = (string)zip;
            string format;

            //Configure format for the string
            if (addressFormatType == AddressFormatType.OneLine)
                format = string.Format("{0} {1} {2} {3}", fieldStreet, fieldCity, fieldState, fieldZip);
            else if (addressFormatType == AddressFormatType.CommaSeparated)
                format = string.Format("{0}, {1}, {2}, {3}", fieldStreet, fieldCity, fieldState, fieldZip);
            else
                format = string.Format("{0}\n{1}, {2} {3}", fieldStreet, fieldCity, fieldState, fieldZip);

            return format;
        }


        /// <summary>
        /// The input is split on spaces for OneLine and on commas for CommaSeparated. With OneLine,
        /// the last three words are the city, state and ZIP and the words before them the street.
        /// An input with too few pieces fails in the catch and returns an empty WorkAddressGeoCode.
        /// TwoLines, null or empty input sets only FormattedAddressString.
        /// </summary>
        public static WorkAddressGeoCode updateAdressString(string result, AddressFormatType addressFormatType)
        {
            WorkAddressGeoCode waGeo = new WorkAddressGeoCode();

            try
            {

                waGeo.FormattedAddressString = result;
                //Configure format for the string
                if (addressFormatType == AddressFormatType.OneLine && !string.IsNullOrEmpty(result))
                {
                    // Only the last three words are fixed, so a city with a space shifts the
                    // fields. "1 A St New York NY 10001" gives street "1 A St New" and city
                    // "York".
                    var stringEntries = result.Split(' ');
                    int cityEntry = stringEntries.Length - 3;
                    waGeo.Street = string.Join(" ", stringEntries, 0, cityEntry);
                    waGeo.City = stringEntries[cityEntry];
                    waGeo.State = stringEntries[cityEntry + 1];
                    waGeo.ZipCode = stringEntries[cityEntry + 2];
                }

                else if (addressFormatType == AddressFormatType.CommaSeparated && !string.IsNullOrEmpty(result))
                {
                    // Split keeps the space after each comma, so "12 Main St, Springfield, IL,
                    // 62701" yields the city " Springfield" with a leading space. Anything after a
                    // fourth comma is ignored.
                    var stringEntries = result.Split(',');
                    waGeo.Street = stringEntries[0];
                    waGeo.City = stringEntries[1];
                    waGeo.State = stringEntries[2];
                    waGeo.ZipCode = stringEntries[3];
                }
            }
            catch (Exception ex)
            {
                // The fresh object also drops the FormattedAddressString that was set before
                // parsing failed.
                waGeo = new WorkAddressGeoCode();
                EFMessenger.infoMsg("Error Parsing the address. Please Enter the address again");
            }
            return waGeo;
        }



        #endregion reverse locator functions

        #region "GPS Functions"

        /// <summary>
        /// Builds the point with X as longitude and Y as latitude in spatRef. It projects the point
        /// to WKID 4326, the decimal-degree geographic system, only when spatRef has a different
        /// WKID. Returns null when a projected coordinate prints as "Infinity" or when anything
        /// throws.
        /// </summary>
        public static MapPoint GetLocationFromLatLong(double latitude, double longitude, SpatialReference spatRef)
        {
            try
            {
                //This is standard Lat/Long in decimal places
                SpatialReference mapSpatialReference = new SpatialReference(4326);

                //Map location from MapView to that of Decimal Spatial Ref for transformation
                MapPoint mapSpatialRefPoint = new MapPoint(longitude, latitude, spatRef);

                MapPoint transformedPoint;

                //Ensure both spatial are in the same geographic extent
                if (mapSpatialRefPoint.SpatialReference.Wkid != mapSpatialReference.Wkid)
                {
                    transformedPoint = GeometryEngine.Project(mapSpatialRefPoint, mapSpatialReference) as MapPoint;
                }
                else
                {
                    transformedPoint = mapSpatialRefPoint;
                }

                //Ensure returned transformed point is of proper lat/long doubles.
                if (transformedPoint.X.ToString() == "Infinity" || transformedPoint.Y.ToString() == "Infinity")
                {
                    return null;
                }

                return transformedPoint;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Stops follow the dictionary's enumeration order: each key is a stop location and each
        /// value is its display name. Requires InitializeRoutingService to have set the route task;
        /// otherwise the first call throws and the general catch returns null. The route line and
        /// marker graphics are added to grOverlay.
        /// </summary>
        public static async Task<List<PointToPointRoute>> SolveRoute(Dictionary<MapPoint, string> routeDict, GraphicsOverlay grOverlay)
        {
            try
            {
                RouteParameters routeParameters = await ELS_LocalRouteTask.CreateDefaultParametersAsync();
                routeParameters.OutputSpatialReference = ApplicationManager.MainMap.SpatialReference;
                routeParameters.ReturnDirections = true;
                routeParameters.DirectionsDistanceUnits = UnitSystem.Imperial;

                //Set the stops based on the MapPoints from the routeDict
                List<Stop> stops = routeDict.Select(routeStop => new Stop(routeStop.Key)).ToList();
                routeParameters.SetStops(stops);

                //Create a SimpleLineSystem for the Polyline directions.  This will be a handy constant variable.
                ELS_RouteLineSymbol = new SimpleLineSymbol
                {
                    Color = Color.Blue,
                    Style = SimpleLineSymbolStyle.Dash,
                    Width = 8
                };

                //Solve the route
                RouteResult fc = await ELS_LocalRouteTask.SolveRouteAsync(routeParameters).ConfigureAwait(false);

                // count numbers each direction that is added. LPCount counts the Stop maneuvers
                // seen so far and indexes routeDict to name the next stop.
                int LPCount = 0;
                int count = 0;
                int LPTotal = 0;

                PolylineBuilder routeLineBuilder = new PolylineBuilder(ApplicationManager.MainMap.SpatialReference);
                List<PointToPointRoute> directionsList = new List<PointToPointRoute>();

                //Grab the result route
                foreach (Esri.ArcGISRuntime.Tasks.NetworkAnalysis.Route route in fc.Routes)
                {
                    PointToPointRoute.EpochFieldRoute bramenexroute = new PointToPointRoute.EpochFieldRoute()
                    {
                        RouteName = route.RouteName,
                        RouteParameters = routeParameters,
                        RouteTotalLength = route.TotalLength,
                        RouteDistanceUnits = ELS_LocalRouteTask.RouteTaskInfo.DirectionsDistanceUnits,
                    };

                    //For each point in the route, parse out the directions and add them to the list of directions in the PointToPointRoute Object
                    foreach (DirectionManeuver direction in route.DirectionManeuvers)
                    {
                        // The polylines of every maneuver in every route go into one builder, so
                        // all routes are drawn as a single graphic.
                        if (direction.Geometry is Polyline)
                        {
                            Polyline line = (Polyline)direction.Geometry;
                            routeLineBuilder.AddParts(line.Parts);
                        }

                        // Retrieve point info from geometry. This application always returns a polyline as geometry, but the best
                        // practice would be to check the geometry type first
                        MapPoint location = null;
                        if (direction.Geometry is MapPoint)
                        {
                            location = (MapPoint)direction.Geometry;
                        }
                        else if (direction.Geometry is Polyline)
                        {
                            location = ((Polyline)direction.Geometry).Parts[0].StartPoint;
                        }

                        PointToPointRoute route_directions;
                        switch (direction.ManeuverType)
                        {
                            case DirectionManeuverType.Depart:
                                {
                                    //We only need the first point which is the Start Location
                                    if (count != 0)
                                        continue;

                                    // Here LPCount is always 0, so the name is the first routeDict
                                    // entry and the image is RouteStart.png.
                                    route_directions = new PointToPointRoute(count++, "Depart from " +
                                        routeDict.ElementAt(LPCount).Value, string.Empty, location,
                                             GetManeuverImage(direction.ManeuverType, LPCount > 0), 0, bramenexroute);
                                }
                                break;
                            case DirectionManeuverType.Stop:
                                {
                                    // Tells intermediate stops apart from the final arrival. Take
                                    // maneuvers Depart, TurnLeft, Stop, Depart, TurnRight, Stop (6
                                    // in total) for stops A, B, C. The first Stop has count 2, and
                                    // 2 < 5 holds, so it reads "Stop (1) at B". The second Depart
                                    // is skipped. The last Stop has count 4, and 4 < 3 fails, so
                                    // it reads "Arrive at C".
                                    bool isStop = count < route.DirectionManeuvers.Count - 1 - LPCount * 2;
                                    LPCount++;
                                    route_directions = new PointToPointRoute(count++,
                                        (isStop ? "Stop (" + LPCount.ToString() + ") at " : "Arrive at ") + routeDict.ElementAt(LPCount).Value,
                                        direction.DirectionText, location, GetManeuverImage(direction.ManeuverType, isStop), isStop ? LPCount : 0, bramenexroute);
                                }
                                break;
                            default:
                                {
                                    route_directions = new PointToPointRoute(count++, direction.DirectionText, string.Empty,
                                           location, GetManeuverImage(direction.ManeuverType), 0, bramenexroute);
                                }
                                break;
                        }

                        directionsList.Add(route_directions);
                    }
                }

                // The overlay is made visible before any graphics are added, so the route and
                // markers show as soon as they are added.
                grOverlay.IsVisible = true;

                //build polyline
                var finalPl = routeLineBuilder.ToGeometry();

                //Add graphic based off of the ELS_RouteLineSystem Variable above.
                Graphic fcRouteGraphic = new Graphic(finalPl, ELS_RouteLineSymbol);
                grOverlay.Graphics.Add(fcRouteGraphic);

                //Various symbols to apply
                PictureMarkerSymbol startSym = await EFUtils.GetPointLocationPictureMarkerSymbol("RouteStart.png", 36, 36, 0);
                PictureMarkerSymbol endSym = await EFUtils.GetPointLocationPictureMarkerSymbol("RouteEnd.png", 36, 36, 0);
                PictureMarkerSymbol stopSym = await EFUtils.GetPointLocationPictureMarkerSymbol("RouteStops.png", 36, 36, 0);

                //Parsing the routeDict and adding Stops/Start/End
                for (int i = 0; i < routeDict.Count; i++)
                {
                    Graphic fcMapGraphicRoute = new Graphic
                    {
                        Geometry = routeDict.ElementAt(i).Key
                    };

                    Graphic textGraphic = null;

                    string descriptionAtrributes;

                    if (i == 0)
                    {
                        descriptionAtrributes = string.Format("Route {0}", "Start Point");
                        fcMapGraphicRoute.Symbol = startSym;

                    } else if (i == routeDict.Count - 1)
                    {
                        descriptionAtrributes = string.Format("Route {0}", "End Point");
                        fcMapGraphicRoute.Symbol = endSym;
                    }
                    else
                    {
                        descriptionAtrributes = string.Format("Route {0}", string.Format("Stop {0}", i));
                        fcMapGraphicRoute.Symbol = stopSym;

                        //create text graphic for number in the middle of the arrow

                        TextSymbol stopNumberSymbol = new TextSymbol()
                        {
                            Color = Color.Blue,
                            Size = 24,
                            FontFamily = "Arial",
                            Text = i.ToString(),
                            FontWeight = FontWeight.Normal
                        };

                        textGraphic = new Graphic()
                        {
                            Geometry = routeDict.ElementAt(i).Key,
                            Symbol = stopNumberSymbol,
                            ZIndex = 1000
                        };
                    }

                    EFMapOverlayStallion.AddPointGraphicWithOverlayAttributes(fcMapGraphicRoute.Geometry as MapPoint, grOverlay, routeDict.ElementAt(i).Value,  descriptionAtrributes, fcMapGraphicRoute.Symbol, textGraphic);

                }

                // Zooms the map to the route line's extent, expanded through EFUtils by 0.0005.
                await EFUtils.SetMapViewpoint(EFUtils.ExpandWebMercatorEnvelope(finalPl.Extent, 0.0005), 0.5);

                return directionsList;
            }

            catch (ArcGISException)
            {
                EFMessenger.warningMsg("Unable to resolve all locations");
                return null;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error solving routing");
                return null;
            }
        }

        //directionStrings - Driving directions returned as text to send to route layer
        //directionsStringType - Type of routing (will only return drive directions)
        private static string GetDirectionStringValue(IReadOnlyList<DirectionMessage> directionStrings, DirectionMessageType directionsStringType)
        {
            DirectionMessage m = directionStrings.FirstOrDefault(d => d.Type == directionsStringType);

            if (m == null)
            {
                return string.Empty;
            }

            return m.Text;
        }

        //routeManeuverType - Find the direction that the route should take (turn left, etc)
        private static string GetManeuverImage(DirectionManeuverType routeManeuverType)
        {
            return GetManeuverImage(routeManeuverType, false);
        }

        /// <summary>
        /// Turn, bear, fork, ramp, roundabout and straight images come from settings. Depart and
        /// Stop use fixed file names, and maneuver types not listed return an empty string. A Stop
        /// with isStop set becomes RouteStops.png; the non-short-circuit &amp; gives the same
        /// result as &amp;&amp; for two bools.
        /// </summary>
        private static string GetManeuverImage(DirectionManeuverType routeManeuverType, bool isStop)
        {
            string imageName = string.Empty;

            switch (routeManeuverType)
            {
                case DirectionManeuverType.BearLeft:
                    imageName = ConfigManager.LocationStallionSettings.Bear_left;
                    break;

                case DirectionManeuverType.BearRight:
                    imageName = ConfigManager.LocationStallionSettings.Bear_right;
                    break;

                case DirectionManeuverType.Depart:
                    imageName = "RouteStart.png";
                    break;

                case DirectionManeuverType.ForkLeft:
                    imageName = ConfigManager.LocationStallionSettings.Fork_left;
                    break;

                case DirectionManeuverType.ForkRight:
                    imageName = ConfigManager.LocationStallionSettings.Fork_right;
                    break;

                case DirectionManeuverType.RampLeft:
                    imageName = ConfigManager.LocationStallionSettings.Ramp_left;
                    break;

                case DirectionManeuverType.RampRight:
                    imageName = ConfigManager.LocationStallionSettings.Ramp_right;
                    break;

                case DirectionManeuverType.Roundabout:
                    imageName = ConfigManager.LocationStallionSettings.Roundabout;
                    break;

                case DirectionManeuverType.SharpLeft:
                case DirectionManeuverType.TurnLeft:
                    imageName = ConfigManager.LocationStallionSettings.Turn_left;
                    break;

                case DirectionManeuverType.SharpRight:
                case DirectionManeuverType.TurnRight:
                    imageName = ConfigManager.LocationStallionSettings.Turn_right;
                    break;

                case DirectionManeuverType.Stop:
                    imageName = "RouteEnd.png";
                    break;

                case DirectionManeuverType.Straight:
                    imageName = ConfigManager.LocationStallionSettings.Straight;
                    break;
            }

            if (routeManeuverType == DirectionManeuverType.Stop & isStop)
            {
                imageName = "RouteStops.png";
            }

            return imageName;
        }

        /// <summary>
        /// Returns false only when GPS settings are missing, and throws on an unknown device type.
        /// INTERNAL_GPS_DEVICE keeps whatever data source is already set. Every accepted type then
        /// applies the ping animation setting and enables the location display.
        /// </summary>
        public static bool InitializeGPS()
        {
            if (ConfigManager.GPSSettings == null) return false;

            string filePathAndName;

            switch (ConfigManager.GPSSettings.UseGPSDevice)
            {
                case (int)GPSSettings.DeviceType.SERIAL_PORT_GPS_DEVICE:
                    // Use connected device
                    ApplicationManager.MainMapView.LocationDisplay.DataSource = new SerialPortGpsLocationProvider();
                    ApplicationManager.MainMapView.LocationDisplay.AcquiringSymbol = ApplicationManager.MainMapView.LocationDisplay.DefaultSymbol;
                    break;

                case (int)GPSSettings.DeviceType.NMEA_FILE:
                    // Use NMEA file
                    filePathAndName = DependencyService.Get<IEFCloudFile>().GetFilePathAndName(ConfigManager.GPSSettings.NMEAFilePath);
                    ApplicationManager.MainMapView.LocationDisplay.DataSource = new FileGpsLocationProvider() { Path = filePathAndName };
                    break;
                case (int)GPSSettings.DeviceType.INTERNAL_GPS_DEVICE:
                    break;
                case (int)GPSSettings.DeviceType.GPS_SIM_PROVIDER:
                    ApplicationManager.MainMapView.LocationDisplay.DataSource = new GpsSimulatorLocationProvider();
                    ApplicationManager.MainMapView.LocationDisplay.AcquiringSymbol = ApplicationManager.MainMapView.LocationDisplay.DefaultSymbol;
                    break;
                case (int)GPSSettings.DeviceType.GPSD_SIM_PROVIDER:
                    
                    // The app's location manager is stopped before the simulator takes over the
                    // location display.
                    App.LocationManager.Stop();

                    // The simulator source is created once and reused on later calls.
                    if(_simulatorDataSource == null)
                    {
                        _simulatorDataSource = new GpsSimulatorLocationDataSource();
                    }

                    ApplicationManager.MainMapView.LocationDisplay.DataSource = _simulatorDataSource;
                    ApplicationManager.MainMapView.LocationDisplay.AcquiringSymbol = ApplicationManager.MainMapView.LocationDisplay.DefaultSymbol;

                    //Call simloaded to load the simulator in a seperate thread.
                    EFEventManager.SimulatorLoaded(null);

                    break;
                default:
                    throw new Exception("Invalid gps type of " + ConfigManager.GPSSettings.UseGPSDevice.ToString() + " specified in application config file.");
            }

            ApplicationManager.MainMapView.LocationDisplay.ShowPingAnimationSymbol = ConfigManager.GPSSettings.ShowPingAnimation;
            ApplicationManager.MainMapView.LocationDisplay.IsEnabled = true;

            return true;
        }

        /// <summary>
        /// Turns off the location display only when it exists and the main page's geofence mode is
        /// off; it then raises StopGPS. When geofencing is on, nothing changes.
        /// </summary>
        public static void DeactivateGPS()
        {
            if (ApplicationManager.MainMapView.LocationDisplay != null && !ApplicationManager.MainMapPage.m_GeoFenceMeEnabled)
            {
                ApplicationManager.MainMapView.LocationDisplay.IsEnabled = false;
                EFEventManager.StopGPS(null);
            }
        }

        //Handling for Simulator
        private static GpsSimulatorLocationDataSource _simulatorDataSource = null;
    }
}
