/*
 * Carries out a request that another app sends through the URL scheme, using the host, query and
 * full URL that ApplicationManager already holds. CheckUrlScheme picks a handler by the lowercased
 * host name. Most handlers read a "json" query parameter, URL-decode it and deserialize it into
 * one of the nested classes below. They then draw graphics in a shared overlay, move the map
 * viewpoint, or hand the data to ClickIntegrationTool or AddressSearchTool. The overlay field is
 * only set by CheckUrlScheme, so each handler must run through it and never be called directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CyroRex.Components;
using System.Web;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Symbology;
using CyroRex.Utils;
using Esri.ArcGISRuntime.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Linq;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Views;
using CyroRex.Models;
using CyroRex.Models.ClickIntegration;
using CyroRex.Interfaces;

namespace CyroRex.Components
{
    /// <summary>
    /// Static only, with no instance state beyond the two fields below, so every request shares one
    /// overlay and one logger.
    /// </summary>
    public static class UrlScheme
    {
        /// <summary>
        /// Hosts are compared after ToLower(), so each of these values must stay all lowercase or
        /// its case label can never match.
        /// </summary>
        const string _EpochFieldUrlSchemeRequestJumpToApp = "jumptoapp";
        const string _EpochFieldUrlSchemeRequestZoomToCoord = "zoomtocoord";
        const string _EpochFieldUrlSchemeRequestZoomToCoords = "zoomtocoords";
        const string _EpochFieldUrlSchemeRequestZoomToAssets = "zoomtoassets";
        const string _EpochFieldUrlSchemeRequestZoomToQuery = "zoomtoquery";
        const string _EpochFieldUrlSchemeRequestDrivingRouteToTask = "generateroute";
        const string _EpochFieldUrlSchemeRequestRouteForEntireDay = "generateroutes";
        const string _EpochFieldUrlSchemeRequestHighlightAssets = "highlightassets";
        const string _EpochFieldUrlSchemeRequestSelfAssignTasks = "selfassigntasks";
        const string _EpochFieldurlSchemeRequestAttachToObject = "attachtoobject";
        const string _EpochFieldurlSchemeRequestRetrieveFormData = "retrieveformdata";

        /// <summary>
        /// Assigned at the start of each CheckUrlScheme call and null before the first one; the
        /// handlers clear it and add pins and highlights to it.
        /// </summary>
        static GraphicsOverlay m_GraphicsOverlay;
        /// <summary>
        /// Resolved through DependencyService when the class is first used; here it is only written
        /// to from the catch block in UrlSchemeRequestZoomToQuery.
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions; the try below turns every
        /// failure from an awaited handler into a user message instead.
        /// </summary>
        public static async void CheckUrlScheme()
        {
            try
            {
                // See if we have any url scheme request
                if (ApplicationManager.UrlScheme == null) return;

                // Without the UrlSchemeSettings section the handlers would have no ZoomScale,
                // HighlightColor or PinDropTypes to read, so processing stops here with a message.
                if (ConfigManager.UrlSchemeSettings == null)
                {
                    await EFMessenger.infoMsg("Url Scheme setting not set in application config file...");
                    return;
                }

                // Fetched before dispatch because every handler that draws reads m_GraphicsOverlay
                // without checking it for null.
                m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("UrlSchemeRequest");

                // Debug echo of the whole decoded URL; the message is not awaited, so dispatch
                // goes on while it is on screen.
                if (ConfigManager.UrlSchemeSettings.IsDebugUrlScheme)
                {
                    EFMessenger.infoMsg($"UrlScheme[{WebUtility.UrlDecode(ApplicationManager.UrlScheme)}]");
                }

                // Processing requests
                // For any further url scheme request, put its reference here
                switch (ApplicationManager.UrlSchemeHost.ToLower())
                {
                    // The host is lowercased first, so "ZoomToCoord" and "zoomtocoord" both land
                    // here; a null host throws inside ToLower and ends in the catch below.
                    case _EpochFieldUrlSchemeRequestZoomToCoord:
                        await UrlSchemeRequestZoomToCoord();
                        break;

                    case _EpochFieldUrlSchemeRequestZoomToCoords:
                        await UrlSchemeRequestZoomToCoords();
                        break;

                    case _EpochFieldUrlSchemeRequestZoomToAssets:
                        await UrlSchemeRequestZoomToAssets();
                        break;

                    case _EpochFieldUrlSchemeRequestZoomToQuery:
                        await UrlSchemeRequestZoomToQuery();
                        break;

                    case _EpochFieldUrlSchemeRequestDrivingRouteToTask:
                        await UrlSchemeRequestDrivingRouteToTask();
                        break;

                    case _EpochFieldUrlSchemeRequestRouteForEntireDay:
                        await UrlSchemeRequestRouteForEntireDay();
                        break;

                    case _EpochFieldUrlSchemeRequestHighlightAssets:
                        await UrlSchemeRequestHighlightAssets();
                        break;

                    case _EpochFieldUrlSchemeRequestSelfAssignTasks:
                        await UrlSchemeRequestSelfAssignTasks();
                        break;

                    case _EpochFieldurlSchemeRequestAttachToObject:
                        await UrlSchemeRequestAttachToObject();
                        break;

                    case _EpochFieldurlSchemeRequestRetrieveFormData:
                        await UrlSchemeRequestRetrieveFormData();
                        break;

                    // A jumptoapp request only brings the app to the front, so it has no handler
                    // and shows no message.
                    case _EpochFieldUrlSchemeRequestJumpToApp:
                        //Default action, do nothing.
                        break;

                    // Any host not listed above, including a misspelled one, gets only this
                    // message and changes nothing on the map.
                    default:
                        await EFMessenger.infoMsg($"Invalid request {ApplicationManager.UrlSchemeHost}");
                        break;

                }
            }
            catch (Exception ex)
            {
                // Handlers are awaited, so exceptions from JSON parsing, casts or null lists
                // inside them surface here as their Message text.
                await EFMessenger.infoMsg($"Failed to process request.{Environment.NewLine}{ex.Message}");
            }
        }

        /// <summary>
        /// Passes an attach-to-object payload to ClickIntegrationTool without touching the overlay
        /// or the map view.
        /// </summary>
        static async Task UrlSchemeRequestAttachToObject()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            // ParseQueryString returns null when the query has no "json" key, which is the case
            // checked next.
            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            // A missing json key shows the full incoming URL so the user can see what the calling
            // app sent.
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            // ParseQueryString has already decoded the value once and this decodes it again, so
            // any '+' or '%xx' still in the JSON after the first pass becomes a space or its
            // character here.
            string jsonstr = WebUtility.UrlDecode(s);
            // The JsonProperty attribute on clickObject maps the JSON key "object", which is a C#
            // keyword, onto that property.
            ClickObjectForAttachToObject clickObjectForAttachToObject = (ClickObjectForAttachToObject)JsonConvert.DeserializeObject(jsonstr, typeof(ClickObjectForAttachToObject));
            ApplicationManager.ClickIntegrationTool.AttachToObject(clickObjectForAttachToObject);
        }

        /// <summary>
        /// Switches to the click integration tool and clears the map tool before it even checks the
        /// query. Then it turns the JSON into ClickFeature objects and lets ClickIntegrationTool
        /// highlight them.
        /// </summary>
        static async Task UrlSchemeRequestHighlightAssets()
        {
            // Task.Run calls the event handlers on a thread-pool thread, and each call is awaited,
            // so the map tool change starts only after the tool change has returned.
            await Task.Run(() =>
            {
                Events.EFEventManager.EFToolChanged(null, EFEnums.EFTools.clickIntegrationTool, string.Empty);
            });

            await Task.Run(() =>
            {
                Events.EFEventManager.MapToolChanged(null, EFEnums.MapToolType.None, "");
            });

            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            string jsonstr = WebUtility.UrlDecode(s);
            // Parsed as dynamic because the layer names are data, not fixed property names, so no
            // typed class can describe them.
            dynamic urlSchemeRequest = JsonConvert.DeserializeObject(jsonstr);

            // We have to turn it into known object
            List<ClickFeature> clickFeatures = new List<ClickFeature>();
            // The loops read "objects" as a JSON object: each property name becomes a ClickFeature
            // Name and its value is a list of {id, status} items. For example
            // {"objects":{"Poles":[{"id":"7","status":"open"}]}} gives one feature named Poles
            // with one asset.
            foreach (dynamic clickFeature in urlSchemeRequest.objects)
            {
                // Enumerating a JSON property yields its single value, so this loop runs once per
                // property, and the assets list is that value.
                foreach (dynamic feature in clickFeature)
                {
                    // Name is taken from the outer loop variable, the property itself, not from
                    // the value enumerated here.
                    ClickFeature cfeature = new ClickFeature() {Name = clickFeature.Name};
                    foreach (dynamic assets in feature)
                    {
                        ClickFeature.ClickAsset clickAsset = new ClickFeature.ClickAsset()
                        {
                            id = assets.id, status = assets.status
                        };

                        cfeature.Assets.Add(clickAsset);
                    }

                    clickFeatures.Add(cfeature);
                }
            }

            // Clean up
            m_GraphicsOverlay.Graphics.Clear();

            // The overlay is cleared first so pins or highlights from an earlier request do not
            // stay next to the new ones.
            await ApplicationManager.ClickIntegrationTool.HighlightAssets(clickFeatures);
        }

        /// <summary>
        /// Builds a multi-stop route from {"routes":[{"lat":..,"lng":..},...]} and opens the
        /// address search tool on it.
        /// </summary>
        static async Task UrlSchemeRequestRouteForEntireDay()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            string jsonstr = WebUtility.UrlDecode(s);

            Routes routes = (Routes)JsonConvert.DeserializeObject(jsonstr, typeof(Routes));
            // An empty list gets the invalid-request message; a JSON without a routes key leaves
            // the list null and throws here, which CheckUrlScheme reports.
            if(routes.routes.Count == 0)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");

                return;
            }

            List<MapPoint> mapPoints = routes.routes.Select(latLong => new MapPoint(Convert.ToDouble(latLong.lng), Convert.ToDouble(latLong.lat), new SpatialReference(4326))).ToList();
            // The routing service is started before the search UI is set up and searched, and the
            // tool is switched to only after the search is awaited.
            await EFLocationStallion.InitializeRoutingService();
            await ApplicationManager.AddressSearchTool.SetUpAddressRouteSearchUI(ViewModels.AddressSearchToolViewModel.AddressSearchTypes.RouteSearch, mapPoints);
            await ApplicationManager.AddressSearchTool.AddressSearch();

            // Flip to search/routing tool
            Events.EFEventManager.EFToolChanged(null, EFEnums.EFTools.AddressSearchTool, string.Empty);            
        }

        /// <summary>
        /// Routes to a single destination given as plain lat and lng query parameters rather than
        /// JSON.
        /// </summary>
        static async Task UrlSchemeRequestDrivingRouteToTask()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            // GetLatLongFromUrlScheme has already shown a message when either value is missing, so
            // this only returns.
            LatLongFromScheme latLongFromScheme = await GetLatLongFromUrlScheme();
            if (!latLongFromScheme.IsLatLongSupplied) {
                return;
            } 

            // The point stays in WGS84; SetUpAddressRouteSearchUI receives it unprojected.
            MapPoint mapPoint = new MapPoint(Convert.ToDouble(latLongFromScheme.Coordinates.lng), Convert.ToDouble(latLongFromScheme.Coordinates.lat), new SpatialReference(4326));

            await EFLocationStallion.InitializeRoutingService();
            await ApplicationManager.AddressSearchTool.SetUpAddressRouteSearchUI(ViewModels.AddressSearchToolViewModel.AddressSearchTypes.RouteSearch, mapPoint);
            await ApplicationManager.AddressSearchTool.AddressSearch();

            // Flip to search/routing tool
            Events.EFEventManager.EFToolChanged(null, EFEnums.EFTools.AddressSearchTool, string.Empty);
        }

        /// <summary>
        /// Zooms to one lat/lng from the query and marks it with a pin, leaving that pin as the
        /// only graphic in the overlay.
        /// </summary>
        static async Task UrlSchemeRequestZoomToCoord()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            LatLongFromScheme latLongFromScheme = await GetLatLongFromUrlScheme();
            if (!latLongFromScheme.IsLatLongSupplied)
            {
                return;
            }

            // Unlike UrlSchemeRequestZoomToCoords, the point is not projected here; it is passed
            // to SetMapViewpoint in WGS84.
            MapPoint mapPoint = new MapPoint(Convert.ToDouble(latLongFromScheme.Coordinates.lng), Convert.ToDouble(latLongFromScheme.Coordinates.lat), new SpatialReference(4326));

            // ZoomScale comes from the UrlSchemeSettings config, so the zoom depth can be changed
            // without code changes.
            await EFUtils.SetMapViewpoint(mapPoint, ConfigManager.UrlSchemeSettings.ZoomScale, 0.5);

            // Add a pin to indicate where the focal point is
            Graphic graphic = new Graphic
            {
                Geometry = mapPoint,
                Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol()
            };

            // Clean up
            m_GraphicsOverlay.Graphics.Clear();

            // The overlay was cleared just before this line, so exactly one pin remains after the
            // request.
            m_GraphicsOverlay.Graphics.Add(graphic);
        }

        /// <summary>
        /// Reads the lat and lng query values. Both must be present, or it shows a message and
        /// returns an instance with IsLatLongSupplied false and Coordinates null. InvariantCulture
        /// makes "45.5" parse the same on a device whose locale writes decimals with a comma. A
        /// value that is not a number throws FormatException, which reaches CheckUrlScheme.
        /// </summary>
        static async Task<LatLongFromScheme> GetLatLongFromUrlScheme() {
            var sLat = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("lat");
            var sLong = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("lng");
            if (sLat == null || sLong == null)
            {
                await EFMessenger.infoMsg($"Longitude and/or Latitude fields are invalid.{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return new LatLongFromScheme();
            }

            return new LatLongFromScheme()
            {
                IsLatLongSupplied = true,
                Coordinates = new Coord()
                {
                    lat = Convert.ToDouble(sLat, CultureInfo.InvariantCulture),
                    lng = Convert.ToDouble(sLong, CultureInfo.InvariantCulture)
                }
            };
        }

        /// <summary>
        /// Places a pin per coordinate from {"coords":[...]}, then zooms to the single point or to
        /// the box around them all.
        /// </summary>
        static async Task UrlSchemeRequestZoomToCoords()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return; 
            }

            // Both this overlay and the click integration layer are cleared before the JSON is
            // parsed, so even a request rejected below for an empty list removes the old graphics.
            m_GraphicsOverlay.Graphics.Clear();
            EFUtils.GetToolGraphicsLayer("ClickIntegrationToolGraphicsLayer").Graphics.Clear();

            string jsonstr = WebUtility.UrlDecode(s);
            Coords coords = (Coords)JsonConvert.DeserializeObject(jsonstr, typeof(Coords));
            if(coords.coords.Count == 0)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");

                return;
            }

            // The bounds are kept in lat/lng degrees from the raw input, while the pins themselves
            // are projected to the map's spatial reference.
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            bool firstCoord = true;
            Geometry firstGeometry = null;

            // Each coordinate is projected from WGS84 into the main map's spatial reference so the
            // pin lands where the map draws it.
            foreach (Coord coord in coords.coords)
            {
                // Project the coordinate to the map's spatial reference
                Geometry geometry = GeometryEngine.Project(new MapPoint(Convert.ToDouble(coord.lng), Convert.ToDouble(coord.lat), new SpatialReference(4326)), ApplicationManager.MainMap.SpatialReference);

                //All EndPoints
                Graphic graphic = new Graphic
                {
                    Geometry = geometry,
                    Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol(FindGraphic(coord.type), 48, 48, 24)
                };

                // Type, CallID and Number are added as attributes only when the JSON supplies a
                // non-empty value, so other code reading them must allow for absent keys.
                if (!string.IsNullOrEmpty(coord.type))
                {
                    graphic.Attributes.Add("Type", coord.type);
                }

                if (!string.IsNullOrEmpty(coord.callid))
                {
                    graphic.Attributes.Add("CallID", coord.callid);
                }

                if (!string.IsNullOrEmpty(coord.number))
                {
                    graphic.Attributes.Add("Number", coord.number);
                }

                m_GraphicsOverlay.Graphics.Add(graphic);

                // The first coordinate seeds all four bounds. If it lacks lat or lng the bounds
                // stay at 0 yet still count as seeded, so later points are compared with 0 and the
                // box stretches to include (0, 0).
                if (firstCoord)
                {
                    if (coord.lng != null)
                    {
                        if (coord.lat != null)
                        {
                            minX = coord.lng.Value;
                            minY = coord.lat.Value;
                            maxX = coord.lng.Value;
                            maxY = coord.lat.Value;
                        }
                    }
    
                    // The projected geometry of the first coordinate is kept for the single-point
                    // case below.
                    firstGeometry = graphic.Geometry;
    
                    firstCoord = false;
                }
                else
                {
                    if (coord.lng != null)
                    {
                        if (coord.lat != null)
                        {
                            // Example: coordinates (lng -80, lat 40) and (lng -79, lat 41) give
                            // minX -80, minY 40, maxX -79, maxY 41.
                            minX = Math.Min(minX, coord.lng.Value);
                            minY = Math.Min(minY, coord.lat.Value);
                            maxX = Math.Max(maxX, coord.lng.Value);
                            maxY = Math.Max(maxY, coord.lat.Value);
                        }
                    }
                }

                
            }

            // use bounding box if there is more than one coord... else simply zoom  in at single coords
            if(coords.coords.Count == 1)
            {
                // With one coordinate the map centers on its projected point at the configured
                // ZoomScale instead of fitting a zero-size box.
                await EFUtils.SetMapViewpoint(EFUtils.GetGeomCenter(firstGeometry), ConfigManager.UrlSchemeSettings.ZoomScale, 0.5);
            }
            else
            {
                // The box is built in WGS84 from the degree bounds and expanded by a factor of
                // 1.50, so the pins on its edges are not drawn against the map border.
                Envelope envelop = new Envelope(minX, minY, maxX, maxY, new SpatialReference(4326));
                await EFUtils.SetMapViewpoint(EFUtils.ExpandEnvelope(envelop.Extent, 1.50), 0.5);
            }
        }

        /// <summary>
        /// JSON shape {"objects":[{"name":"Poles","ids":[1,2]}]}, where name is matched against
        /// layer names in the map.
        /// </summary>
        class ZoomToAssets
        {
            public List<ZoomToAssetObjects> objects { get; set; }
        }

        class ZoomToAssetObjects
        {
            public string name { get; set; }

            /// <summary>
            /// Held as long values so that string.Join below writes them as bare numbers in an SQL
            /// IN list.
            /// </summary>
            public List<long> ids { get; set; }
        }
        /// <summary>
        /// Finds assets by ID in every map layer whose name matches, highlights each one in the
        /// overlay, and zooms to the box around their centers.
        /// </summary>
        static async Task UrlSchemeRequestZoomToAssets()
        {
            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            // Clean up
            m_GraphicsOverlay.Graphics.Clear();

            string jsonstr = WebUtility.UrlDecode(s);
            ZoomToAssets zoomToAssets = (ZoomToAssets)JsonConvert.DeserializeObject(jsonstr, typeof(ZoomToAssets));
            // An empty list is reported as invalid; a JSON without an objects key leaves it null
            // and throws, which CheckUrlScheme reports.
            if (zoomToAssets.objects.Count == 0)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");

                return;
            }

            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            bool firstCoord = true;
            bool gotFeatures = false;

            // One QueryParameters instance is reused for every layer, and only its WhereClause
            // changes per object.
            QueryParameters queryParameters = new QueryParameters();
            queryParameters.ReturnGeometry = true;

            List<Layer> assetLayers = new List<Layer>();
            MapPoint mapPoint = null;
            foreach (ZoomToAssetObjects zoomToAssetObjects in zoomToAssets.objects)
            {
                // The layer list is reused across objects, so it is cleared to keep one object's
                // layers out of the next one's query.
                assetLayers.Clear();

                foreach (FeatureLayer featureLayer in ApplicationManager.GetAllMapFeatureLayers())
                {
                    // Every map feature layer is cast to GeodatabaseFeatureTable; a layer backed
                    // by another table type throws InvalidCastException.
                    GeodatabaseFeatureTable featureTable = (GeodatabaseFeatureTable)featureLayer.FeatureTable;
                    // A layer matches on either its service layer name or its table name, compared
                    // case-insensitively through ToLower.
                    if (featureTable.LayerInfo.ServiceLayerName.ToLower() == zoomToAssetObjects.name.ToLower())
                    {
                        assetLayers.Add(featureLayer);
                    }
                    else if (featureTable.TableName.ToLower() == zoomToAssetObjects.name.ToLower())
                    {
                        assetLayers.Add(featureLayer);
                    }
                }

                if (assetLayers == null || assetLayers.Count == 0)
                {
                    await EFMessenger.warningMsg($"Cannot find {zoomToAssetObjects.name} layer in the map ...\n\nIdentify geodatabase may not have been downloaded yet, or {zoomToAssetObjects.name} may not exist in that geodatabase ...");
                    // A name with no matching layer gets a warning, and the loop goes on to the
                    // remaining objects instead of stopping.
                    continue;
                }
                else
                {
                    // Query for the features we need to act upon
                    queryParameters.WhereClause = $"{ConfigManager.ClickIntegrationToolSettings.ClickIDField} in ({string.Join(",", zoomToAssetObjects.ids)})";

                    foreach (Layer assetLayer in assetLayers)
                    {
                        // With ClickIDField "ASSETID" and ids [1,2,3] the clause is "ASSETID in
                        // (1,2,3)"; the query is run on each matching layer in turn.
                        foreach (Feature feature in (await ((GeodatabaseFeatureTable)((FeatureLayer)assetLayer).FeatureTable).QueryFeaturesAsync(queryParameters)).ToList())
                        {
                            gotFeatures = true;
                            // The bounds use each feature's center, not its full extent, so a
                            // single polygon asset yields a box that is only its center point.
                            mapPoint = EFUtils.GetGeomCenter(feature.Geometry);
                            //Highlight the feature
                            Graphic graphic = new Graphic
                            {
                                Geometry = feature.Geometry
                            };
                            // The configured hex color becomes the fill or stroke of the
                            // highlight; it is read again for every feature.
                            var symbol = EFUtils.GetColorFromHex(ConfigManager.UrlSchemeSettings.HighlightColor);
                            // Points get a 24-size circle, lines an 8-width line, and polygons and
                            // envelopes a solid fill; any other geometry type gets no symbol set
                            // here.
                            switch(feature.Geometry.GeometryType)
                            {
                                case GeometryType.Point:
                                    SimpleMarkerSymbol simpleMarkerSymbol = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, System.Drawing.Color.FromArgb(symbol.A, symbol.R, symbol.G, symbol.B), 24);
                                    graphic.Symbol = simpleMarkerSymbol;
                                    break;
                                case GeometryType.Polyline:
                                    SimpleLineSymbol simpleLineSymbol = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, System.Drawing.Color.FromArgb(symbol.A, symbol.R, symbol.G, symbol.B), 8);
                                    graphic.Symbol = simpleLineSymbol;
                                    break;
                                case GeometryType.Polygon:
                                case GeometryType.Envelope:
                                    var simpleFillSymbol = new SimpleFillSymbol();
                                    simpleFillSymbol.Color = System.Drawing.Color.FromArgb(symbol.A, symbol.R, symbol.G, symbol.B);
                                    simpleFillSymbol.Style = SimpleFillSymbolStyle.Solid;
                                    graphic.Symbol = simpleFillSymbol;
                                    break;
                            }
                        
                            m_GraphicsOverlay.Graphics.Add(graphic);

                            // Same seeding as in UrlSchemeRequestZoomToCoords, but here every
                            // center is non-null, so no (0, 0) case arises.
                            if (firstCoord)
                            {
                                minX = mapPoint.X;
                                minY = mapPoint.Y;
                                maxX = mapPoint.X;
                                maxY = mapPoint.Y;

                                firstCoord = false;
                            }
                            else
                            {
                                minX = Math.Min(minX, mapPoint.X);
                                minY = Math.Min(minY, mapPoint.Y);
                                maxX = Math.Max(maxX, mapPoint.X);
                                maxY = Math.Max(maxY, mapPoint.Y);
                            }
                        }
                    }
                }
            }

            // set view to show asset(s)
            if (gotFeatures)
            {
                // The box takes the spatial reference of the last center found, so all matched
                // features are assumed to share one reference.
                Envelope envelop = new Envelope(minX, minY, maxX, maxY, mapPoint.SpatialReference);
                await EFUtils.SetMapViewpoint(EFUtils.ExpandEnvelope(envelop.Extent, 1.50), 0.5);
            }
        }

        /// <summary>
        /// Unlike the other click handlers, both tool changes run directly on the calling thread
        /// and are not wrapped in Task.Run.
        /// </summary>
        static async Task UrlSchemeRequestRetrieveFormData()
        {
            Events.EFEventManager.EFToolChanged(null, EFEnums.EFTools.clickIntegrationTool, string.Empty);
            Events.EFEventManager.MapToolChanged(null, EFEnums.MapToolType.ReturnFormData, "");

            // first verify query not empty or null   
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            string jsonstr = WebUtility.UrlDecode(s);
            // TaskLatitude and TaskLongitude are plain doubles, so a key left out of the JSON
            // reads as 0, not NaN.
            ClickFormInfoForRetrieveFormValue clickFormInfoForRetrieveFormValues = (ClickFormInfoForRetrieveFormValue)JsonConvert.DeserializeObject(jsonstr, typeof(ClickFormInfoForRetrieveFormValue));

            // if it has Click Task location, zoom in so that Identify won't timeout
            if (!double.IsNaN(clickFormInfoForRetrieveFormValues.TaskLongitude) && !double.IsNaN(clickFormInfoForRetrieveFormValues.TaskLatitude))
            {
                // The task point is projected from WGS84 into the map's reference before zooming,
                // so the following Identify has a smaller area to search.
                MapPoint projectPoint = (MapPoint)GeometryEngine.Project(new MapPoint(clickFormInfoForRetrieveFormValues.TaskLongitude, clickFormInfoForRetrieveFormValues.TaskLatitude, new SpatialReference(4326)), ApplicationManager.MainMap.SpatialReference);
                await EFUtils.SetMapViewpoint(projectPoint, ConfigManager.UrlSchemeSettings.ZoomScale, 0.5);
            }

            // Asset category and form type together pick the LayerTranslations rows used below.
            string assetTypeForRetrieveFormData = clickFormInfoForRetrieveFormValues.AssetCategory;
            string formType = clickFormInfoForRetrieveFormValues.FormType;

            // now process the request
            List<FeatureLayer> updateFormAssetLayers = new List<FeatureLayer>();
            IReadOnlyList<FeatureLayer> mapFeatureLayers = ApplicationManager.GetAllMapFeatureLayers();
            // If no asset type is given (empty) (or if asset type is not specified), simply pass the Form data without checking layers.
            if (String.IsNullOrEmpty(assetTypeForRetrieveFormData))
            {
                // With no asset category the form data goes to ClickIntegrationTool with an empty
                // layer list and no layer check.
                ApplicationManager.ClickIntegrationTool.PassFormDataFromClick(clickFormInfoForRetrieveFormValues, updateFormAssetLayers);
            }
            else
            {
                // Both fields must match exactly, including case, unlike the case-insensitive
                // feature class comparison below.
                var matchingLayerTranslation = ConfigManager.ClickIntegrationToolSettings.LayerTranslations.Where(l => l.AssetCategory == assetTypeForRetrieveFormData && l.FormType == formType).ToList();
                if (matchingLayerTranslation is null || matchingLayerTranslation.Count == 0)
                {
                    await EFMessenger.warningMsg($"{assetTypeForRetrieveFormData} layer is not present in the ClickIntegrationTool configuration translation table.  Please contact your EpochField administrator ...");
                    return;
                }

                // Find all matching asset layers
                foreach (LayerTranslation layerTranslation in matchingLayerTranslation)
                {
                    // Feature class names are compared case-insensitively, and a layer is added
                    // once for each translation that names it.
                    foreach (FeatureLayer featureLayer in mapFeatureLayers)
                    {
                        GeodatabaseFeatureTable featureTable = (GeodatabaseFeatureTable)featureLayer.FeatureTable;
                        if (featureTable.TableName.ToLower() == layerTranslation.FeatureClassName.ToLower())
                        {
                            updateFormAssetLayers.Add(featureLayer);
                        }
                    }
                }

                // Translations may exist in config while the data is missing on the device; that
                // case warns and passes nothing on.
                if (updateFormAssetLayers.Count == 0)
                {
                    await EFMessenger.warningMsg($"Cannot find {assetTypeForRetrieveFormData} layer in the map ...\n\nEnsure you have all data downloaded. Otherwise, contact your EpochField administrator ...");
                }
                else
                {
                    // Got the layers, pass the form data to EFClickIntegration.
                    // It will figure out which query to look at.
                    ApplicationManager.ClickIntegrationTool.PassFormDataFromClick(clickFormInfoForRetrieveFormValues, updateFormAssetLayers);
                }
            }
        }

        /// <summary>
        /// Each handler calls this before reading the query. It shows a message when the query is
        /// empty, and that message is not awaited. HighlightAssets, SelfAssignTasks and
        /// RetrieveFormData have already switched tools by the time it runs.
        /// </summary>
        private static bool IsUrlSchemeQueryEmptyOrNull()
        {
            if (string.IsNullOrEmpty(ApplicationManager.UrlSchemeQuery))
            {
                EFMessenger.infoMsg($"It looks like EpochField hasn't been sent any data from the calling application.{Environment.NewLine}{Environment.NewLine}Please go back to the calling application and try again");
            }

            return string.IsNullOrEmpty(ApplicationManager.UrlSchemeQuery);
        }

        /// <summary>
        /// Result of GetLatLongFromUrlScheme; when IsLatLongSupplied is false, Coordinates is null.
        /// </summary>
        public class LatLongFromScheme
        {
            public bool IsLatLongSupplied { get; set; }
            public Coord Coordinates { get; set; }
        }

        /// <summary>
        /// Target of the "generateroutes" JSON; each entry is one stop.
        /// </summary>
        public class Routes
        {
            public List<LatLong> routes { get; set; }
        }

        /// <summary>
        /// Target of the "zoomtocoords" JSON.
        /// </summary>
        public class Coords
        {
            public List<Coord> coords { get; set; }
        }

        /// <summary>
        /// Adds the optional pin details that UrlSchemeRequestZoomToCoords stores as graphic
        /// attributes; type also chooses the pin image through FindGraphic.
        /// </summary>
        public class Coord : LatLong
        {
            public string callid { get; set; }

            public string number { get; set; }

            public string type { get; set; }
        }

        /// <summary>
        /// Nullable, so a key missing from the JSON stays null instead of 0, letting the
        /// bounding-box code skip it.
        /// </summary>
        public class LatLong
        {
            public double? lat { get; set; }

            public double? lng { get; set; }
        }

        /// <summary>
        /// Name is the layer name read in UrlSchemeRequestHighlightAssets, and Assets starts empty
        /// so assets can be added without a null check.
        /// </summary>
        public class ClickFeature
        {
            public string Name { get; set; }
            public List<ClickAsset> Assets { get; set; } = new List<ClickAsset>();
            /// <summary>
            /// A public field that UrlSchemeRequestHighlightAssets leaves empty.
            /// </summary>
            public Dictionary<string, string> LookupByID = new Dictionary<string, string>();

            public class ClickAsset
            {
                public string id { get; set; }
                public string status { get; set; }
            }
        }

        /// <summary>
        /// Target of the "selfassigntasks" JSON, shaped as
        /// {"Tasks":[{"callID":..,"number":..,"lat":..,"lng":..,"type":..}]}.
        /// </summary>
        public class SelfAssignTasks
        {
            public List<ClickTask> Tasks { get; set; }

            public class ClickTask
            {
                public string callID { get; set; }
                public string number { get; set; }
                /// <summary>
                /// Nullable so tasks without a location can be filtered out before work orders are
                /// built.
                /// </summary>
                public double? lat { get; set; }
                public double? lng { get; set; }
                public string type { get; set; }
            }
        }

        //Payload portion of what EF expects
        public class ClickObjectForAttachToObject
        {
            /// <summary>
            /// Maps the JSON key "object" onto this property, since "object" cannot be used as a C#
            /// property name.
            /// </summary>
            [JsonProperty(PropertyName = "object")]
            public string clickObject { get; set; }

            public string identifier { get; set; }

            public string attachmentUdp { get; set; }
        }

        /// <summary>
        /// Target of the "retrieveformdata" JSON; AssetCategory and FormType select layer
        /// translations, and the task coordinates drive the initial zoom.
        /// </summary>
        public class ClickFormInfoForRetrieveFormValue
        {
            public string FormExternalRefId { get; set; }
            public string FormType { get; set; }
            public string Status { get; set; }
            public string AssetCategory { get; set; }
            public double TaskLatitude { get; set; }
            public double TaskLongitude { get; set; }
        }

        /// <summary>
        /// Turns the tasks sent by the calling app into work orders that ClickIntegrationTool shows
        /// on the map for the user to pick from.
        /// </summary>
        static async Task UrlSchemeRequestSelfAssignTasks()
        {
            // Same tool switch as in UrlSchemeRequestHighlightAssets, done on a thread-pool thread
            // before the query is checked.
            await Task.Run(() =>
            {
                Events.EFEventManager.EFToolChanged(null, EFEnums.EFTools.clickIntegrationTool, string.Empty);
            });

            await Task.Run(() =>
            {
                Events.EFEventManager.MapToolChanged(null, EFEnums.MapToolType.None, "");
            });

            // first verify query not empty or null
            if (IsUrlSchemeQueryEmptyOrNull()) return;

            var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");
            if (s == null)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                return;
            }

            m_GraphicsOverlay.Graphics.Clear();

            string jsonstr = WebUtility.UrlDecode(s);
            SelfAssignTasks selfAssignTasks = (SelfAssignTasks)JsonConvert.DeserializeObject(jsonstr, typeof(SelfAssignTasks));
            // An empty Tasks list is rejected; a missing Tasks key leaves it null and throws,
            // which CheckUrlScheme reports.
            if (selfAssignTasks.Tasks.Count == 0)
            {
                await EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");

                return;
            }

            // Show our options to user
            IEnumerable<ClickWorkOrder> workOrders = selfAssignTasks.Tasks.Where(x=> (x.lat.HasValue && x.lng.HasValue)).Select(x => new ClickWorkOrder()
            {
                CallID = x.callID,
                Number = x.number, 
                Latitude = x.lat.Value,
                Longitude = x.lng.Value,
                Type = x.type
            });

            // The Where/Select above is lazy, so tasks with no lat or lng are dropped, and the
            // work orders built, only when SetupWorkOrdersOnMap enumerates them.
            await ApplicationManager.ClickIntegrationTool.SetupWorkOrdersOnMap(workOrders);
        }

        /// <summary>
        /// Searches map layers for a field value and highlights one matching feature, letting the
        /// user choose when there are several. Its own catch logs and warns, so its errors never
        /// reach CheckUrlScheme's message.
        /// </summary>
        static async Task UrlSchemeRequestZoomToQuery()
        {
            try
            {
                // first verify query not empty or null
                if (IsUrlSchemeQueryEmptyOrNull()) return;

                var s = HttpUtility.ParseQueryString(ApplicationManager.UrlSchemeQuery).Get("json");

                string jsonstr = string.Empty;
                if (s == null)
                {
                    // With no json parameter the JSON is read from the clipboard instead, and is
                    // URL-decoded the same way.
                    var clipboardText = await Xamarin.Essentials.Clipboard.GetTextAsync();
                    if (string.IsNullOrEmpty(clipboardText))
                    {
                        EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");
                        return;
                    }

                    jsonstr = WebUtility.UrlDecode(clipboardText);
                }
                else
                {
                    jsonstr = WebUtility.UrlDecode(s);
                }

                // Expects
                // {"queryObjects":[{"type","exactSearch","layerName","fieldName","value"}]}; a
                // missing key makes jsonValue null, and Count() on it throws into the catch below.
                JToken jsonValue = JObject.Parse(jsonstr)["queryObjects"];
                if (jsonValue.Count() == 0)
                {
                    EFMessenger.infoMsg($"Invalid request{Environment.NewLine}{ApplicationManager.UrlScheme}");

                    return;
                }

                bool gotFeatures = false;

                QueryParameters queryParameters = new QueryParameters();
                queryParameters.ReturnGeometry = true;

                List<Feature> features = new List<Feature>();
                string fieldName = string.Empty;
                // Query objects are tried in order, and the first one whose layers return any
                // feature ends the loop.
                foreach (var coordStr in jsonValue)
                {
                    var type = (string)coordStr["type"];
                    // Casting a missing exactSearch token to bool throws, which the catch below
                    // reports.
                    var exactSearch = (bool)coordStr["exactSearch"];
                    var mapLayerName = (string)coordStr["layerName"];
                    // Kept outside the loop because the selection list below labels each feature
                    // with this field; after the break it holds the fieldName of the entry that
                    // found features.
                    fieldName = (string)coordStr["fieldName"];
                    var fieldValue = (string)coordStr["value"];

                    // Get all layers that match
                    List<Layer> layers = EFUtils.GetMapLayersByNames(EFUtils.MapLayerNameToFeatureClassNames(mapLayerName));
                    if (layers == null || layers.Count == 0)
                    {
                        EFMessenger.warningMsg($"Cannot find {mapLayerName} layer in the map ...\n\nIdentify geodatabase may not have been downloaded yet, or {mapLayerName} may not exist in that geodatabase ...");
                        continue;
                    }
                    else
                    {
                        // An empty value is skipped, since it would match every row in a LIKE
                        // search.
                        if (fieldValue == null || fieldValue == string.Empty) continue;

                        foreach (Layer layer in layers)
                        {
                            GeodatabaseFeatureTable featureTable = (GeodatabaseFeatureTable)((FeatureLayer)layer).FeatureTable;
                            // The field is looked up case-insensitively, and its real name is put
                            // in the where clause; a layer without that field is skipped.
                            Field queryField = featureTable.Fields.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
                            if (queryField == null) continue;

                            // Query for the features we need to act upon
                            if (exactSearch)
                            {
                                // Single quotes are doubled, so O'Brien becomes IN ('O''Brien');
                                // the LIKE form wraps the value in wildcards, so "12" becomes LIKE
                                // ('%12%').
                                queryParameters.WhereClause = $"{queryField.Name} IN ('{fieldValue.Replace("'", "''")}')";
                            }
                            else
                            {
                                queryParameters.WhereClause = $"{queryField.Name} LIKE ('%{fieldValue.Replace("'", "''")}%')";
                            }

                            var res = await featureTable.QueryFeaturesAsync(queryParameters);
                            // Each layer's results are appended to features, so hits from every
                            // matching layer are kept.
                            features.AddRange(res);
                        }

                        if (features.Count > 0)
                        {
                            gotFeatures = true;
                            break;
                        }
                    }
                }

                Feature selectedFeature = null;
                // One hit is used directly; several open a picker, and none ends with a toast.
                if (features.Count == 1)
                {
                    //Only 1 returned, automatically select it
                    selectedFeature = features[0];
                }
                else if (features.Count > 1)
                {
                    //Too many values, present the results to the user.
                    ObservableCollection <SelectFromMultipleObject> objectsToSelectFrom = new ObservableCollection<SelectFromMultipleObject>();
                    // Id is the index into features, so the picker's SelectedObject.Id maps
                    // straight back to the chosen feature.
                    var i = 0;
                    foreach(Feature feature in features)
                    {
                        objectsToSelectFrom.Add(new SelectFromMultipleObject()
                        {
                            Id = i++, 
                            ObjectHeader = feature.GetAttributeValue(fieldName).ToString(), 
                            ObjectIdVisible = false
                        });
                    }
                    SelectFromMultipleObjectsWindow selectFromMultipleObjectsWindow = new SelectFromMultipleObjectsWindow("YesNo.png", "View object", $"Select object ({features.Count}):", objectsToSelectFrom, false, false);
                    // The picker is shown modally, and PageClosedTask resolves when it closes.
                    await Application.Current.MainPage.Navigation.PushModalAsync(selectFromMultipleObjectsWindow, true);

                    // A non-null result means the user made a choice, whose Id then picks the
                    // feature.
                    if (await selectFromMultipleObjectsWindow.PageClosedTask != null)
                    {
                        selectedFeature = features[selectFromMultipleObjectsWindow.SelectedObject.Id];
                    }
                }
                else
                {
                    EFMessenger.toastMsg("Your query did not return any results. Please try again...");
                    return;
                }

                // Zoom to the selected feature
                MapPoint mapPoint = EFUtils.GetGeomCenter(selectedFeature.Geometry);
                            
                //Highlight the feature
                Graphic graphic = new Graphic
                {
                    Geometry = selectedFeature.Geometry
                };
                // The configured hex color is converted once into a System.Drawing.Color for
                // whichever symbol fits the geometry.
                var symbol = EFUtils.GetColorFromHex(ConfigManager.UrlSchemeSettings.HighlightColor);
                var highlightedSymbol = System.Drawing.Color.FromArgb(symbol.A, symbol.R, symbol.G, symbol.B);

                switch(selectedFeature.Geometry.GeometryType)
                {
                    case GeometryType.Point:
                        SimpleMarkerSymbol simpleMarkerSymbol = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, highlightedSymbol, 24);
                        graphic.Symbol = simpleMarkerSymbol;
                        break;
                    case GeometryType.Polyline:
                        SimpleLineSymbol simpleLineSymbol = new SimpleLineSymbol(SimpleLineSymbolStyle.Solid, highlightedSymbol, 8);
                        graphic.Symbol = simpleLineSymbol;
                        break;
                    case GeometryType.Polygon:
                    case GeometryType.Envelope:
                        var simpleFillSymbol = new SimpleFillSymbol();
                        simpleFillSymbol.Color = highlightedSymbol;
                        simpleFillSymbol.Style = SimpleFillSymbolStyle.Solid;
                        graphic.Symbol = simpleFillSymbol;
                        break;
                }

                // The overlay is not cleared in this handler, so graphics from an earlier request
                // stay next to this highlight.
                m_GraphicsOverlay.Graphics.Add(graphic);

                // set view to show asset(s)
                if (gotFeatures)
                {
                    // gotFeatures is always true here, because reaching this point means at least
                    // one feature was found. The view fits the selected feature's extent expanded
                    // by 1.50, and the call is not awaited.
                    EFUtils.SetMapViewpoint(EFUtils.ExpandEnvelope(graphic.Geometry.Extent, 1.50), 0.5);
                }
            }
            catch (Exception ex)
            {
                // Logged with the full exception before the user sees only its message.
                nlogLogger.Error(ex, ex.Message);
                EFMessenger.warningMsg(ex.Message);
            }
        }        

        /// <summary>
        /// Picks the pin image for a coordinate type from the configured PinDropTypes, comparing
        /// types case-insensitively; an unknown type falls back to "RedStickpin.png", and a null
        /// type matches only an entry whose Type is also null.
        /// </summary>
        public static string FindGraphic(string type)
        {
            var pinDropType = ConfigManager.UrlSchemeSettings.PinDropTypes.Find(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase));

            if (pinDropType != null)
            {
                return pinDropType.Graphic;
            }
            else
            {
                return "RedStickpin.png";
            }
        }
    }
}
