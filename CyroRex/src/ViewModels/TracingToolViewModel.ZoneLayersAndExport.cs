/*
 * Builds the tracing tool's tab and option state from configuration, loads the gas and electric
 * zone geodatabases onto the map, finds features by global id, marks the selected asset and its
 * start point on the map, and exports trace results to CSV. SetTraceTabs and
 * PopulateTraceOptionLists read the configured trace options, and LoadZoneData then uses the tab
 * flags to choose which zone geodatabases to open, passing each to AddZoneFeatureLayersToMap to
 * fill the matching zone cache. Feature lookups go through GetLayerByName and
 * GetAssociatedFeatureAsync, whose where clause uses the feature id column that
 * GetGlobalIDForFeature can overwrite. Export reads CurrentBindableAssetItems, the same collection
 * SetExportEnableDisable checks to enable the export command.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Esri.ArcGISRuntime.Mapping;
using System.IO;
using Xamarin.Forms;
using System.Collections.Concurrent;
using Syncfusion.SfDataGrid.XForms;
using System.Diagnostics;

using AsyncAwaitBestPractices.MVVM;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;
using CyroRex.Models;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Symbology;
using static CyroRex.Models.TracingToolSettings;
using static CyroRex.Components.ConfigManager;
using CyroRex.Utils;
using CyroRex.Components;

namespace CyroRex.ViewModels
{
    /// <summary>
    /// Main View Model for a Tracing Tool object.
    /// </summary>
    public partial class TracingToolViewModel : ViewModelBase
    {

        /// <summary>
        /// Turns tab flags on from the configured trace options, then picks the starting tab; flags
        /// are only ever set true here, so a second call cannot hide a tab that is already showing.
        /// </summary>
        private void SetTraceTabs()
        {
            foreach (TraceOption tracingToolOptionSettings in ConfigManager.TracingToolSettings.TraceOptions)
            {
                // Type is upper-cased before comparing, so "electric", "Electric" and "ELECTRIC"
                // all match; one electric option turns on the electric, options and stop-points
                // tabs together.
                if (tracingToolOptionSettings.Type.ToUpper() == "ELECTRIC")
                {
                    ElectricTabVisible = true;
                    OptionsTabVisible = true;
                    StopPointsTabVisible = true;
                }
                if (tracingToolOptionSettings.Type.ToUpper() == "GAS")
                {
                    GasTabVisible = true;
                }
            }

            // Now set the defaults based on what is visible
            if (ElectricTabVisible)
            {
                // Electric wins when both networks are configured: tab 0 with the electric and
                // options panels shown, and the stop-points panel kept hidden although its tab is
                // visible. If neither type is configured, no tab, tracing type or panel is set.
                SelectedTabIndex = 0;
                m_TracingType = TracingType.Electric;
                ElectricTraceVisible = true;
                OptionsTraceVisible = true;
                StopPointsTraceVisible = false;
            }
            else if (GasTabVisible)
            {
                // Gas is the default only when no electric option exists, and it selects tab index
                // 1.
                SelectedTabIndex = 1;
                m_TracingType = TracingType.Gas;
                GasTraceVisible = true;
            }
        }

        /// <summary>
        /// iterate the settings and pick out the options for electric and gas building separate individual entry lists
        /// </summary>
        private void PopulateTraceOptionLists()
        {
            // This filter compares Type upper-cased, the same way as the tab check above.
            ElectricTraceOptions = new ObservableCollection<TraceOption>(ConfigManager.TracingToolSettings.TraceOptions.Where(x => x.Type.ToUpper() == TracingType.Electric.ToString().ToUpper()));
            // The first electric option becomes current. The tracing type is switched to Electric
            // whenever any electric option exists, whatever SetTraceTabs chose before.
            if (ElectricTraceOptions.Count > 0)
            {
                m_TracingType = TracingType.Electric;
                CurrentElectricTraceOption = ElectricTraceOptions[0];
            }
            GasTraceOptions = new ObservableCollection<TraceOption>(ConfigManager.TracingToolSettings.TraceOptions.Where(x => x.Type.ToUpper() == TracingType.Gas.ToString().ToUpper()));
            // The first gas option becomes current, but unlike the electric branch this leaves
            // m_TracingType unchanged.
            if (GasTraceOptions.Count > 0)
            {
                CurrentGasTraceOption = GasTraceOptions[0];
            }
        }


        /// <summary>
        /// Opens the electric and gas zone geodatabases found in the data directory and adds their feature layers to the map.
        /// </summary>
        private async Task LoadZoneData()
        {
            //Set the busy spinner message
            BusyContent = "Loading zone data...";
            // The busy flag is cleared once at the end, after both geodatabases have been handled.
            IsBusy = true;

            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                // With SimulateLatency on, every load waits the configured number of milliseconds
                // first.
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }

            // The zone geodatabase file names from the settings are resolved against this
            // application data directory.
            var dataDir = EFUtils.GetAppDirectory(ConfigManager.TracingToolSettings.DataDirectory);

            // Each zone geodatabase loads if its network has a trace tab and the file exists; a
            // missing file is skipped silently. Electric loads last, as the zone cache follows the
            // last one loaded and the tabs start on electric when it has one.
            if (GasTabVisible && File.Exists(Path.Combine(dataDir, ConfigManager.TracingToolSettings.GasZoneGdb)))
            {
                // The opened geodatabase goes to AddZoneFeatureLayersToMap together with the gas
                // cache, which records each of its tables.
                var lgdb = await m_LocalGDBStallion.OpenGeodatabase(Path.Combine(dataDir, ConfigManager.TracingToolSettings.GasZoneGdb));
                await AddZoneFeatureLayersToMap(lgdb, gasZoneGDBCache, "Gas");
            }

            if (ElectricTabVisible && File.Exists(Path.Combine(dataDir, ConfigManager.TracingToolSettings.ElectricZoneGdb)))
            {
                var lgdb = await m_LocalGDBStallion.OpenGeodatabase(Path.Combine(dataDir, ConfigManager.TracingToolSettings.ElectricZoneGdb));
                await AddZoneFeatureLayersToMap(lgdb, electricZoneGDBCache, "Electric");
            }

            // The loaded flag is set even when neither file existed and nothing was added to the
            // map.
            m_ZoneDataLoaded = true;

            IsBusy = false;
        }

        /// <summary>
        /// Go through the table list geodatabase table list and add each valid feature layer to the map.
        /// </summary>
        private async Task AddZoneFeatureLayersToMap(Geodatabase zoneGDB, CyroRex.Models.ZoneGeodatabaseCache cachedGDB, string traceType)
        {
            //Set the busy spinner message
            BusyContent = "Adding zone feature layers to map...";
            IsBusy = true;
            // The extent begins as null so that the first loaded layer supplies it, and each later
            // layer is unioned into it.
            Envelope extentEnvelope = null;
            bool featureLayerInitialized = false;

            //Travel the geodatabase table list and render all feature tables that have a geometry.  
            var GDBFeatures = zoneGDB.GeodatabaseFeatureTables.ToList();
            // Every table is visited and cached in the finally block, whether or not a layer was
            // built for it.
            foreach (GeodatabaseFeatureTable featureTable in GDBFeatures)
            {
                try
                {
                    // Reset per table so that the finally block sees only the outcome of the
                    // current table.
                    featureLayerInitialized = false;
                    // Tables without geometry get no layer and are cached only as plain tables.
                    if (featureTable.GeometryType != Esri.ArcGISRuntime.Geometry.GeometryType.Unknown)
                    {
                        //Create a feature layer from the feature table.
                        FeatureLayer featureLayer = new FeatureLayer();

                        // The layer Id joins the configured zone layer name and the table name,
                        // e.g. "{ElectricZoneFeatureLayerName}_{TableName}", so layers from the
                        // two geodatabases keep distinct Ids even when their tables share names.
                        // Any traceType other than "Electric" takes the gas naming.
                        if (traceType == "Electric")
                        {
                            featureLayer = new FeatureLayer()
                            {
                                Id = string.Format("{0}_{1}", ConfigManager.TracingToolSettings.ElectricZoneFeatureLayerName, featureTable.TableName),
                                Name = featureTable.TableName,
                                FeatureTable = featureTable,
                                RenderingMode = FeatureRenderingMode.Static
                            };
                            // m_traceTypeIndex is a field, so this count of geometry tables keeps
                            // growing across calls for both geodatabases.
                            m_traceTypeIndex++;
                        }
                        else
                        {
                            featureLayer = new FeatureLayer()
                            {
                                Id = string.Format("{0}_{1}", ConfigManager.TracingToolSettings.GasZoneFeatureLayerName, featureTable.TableName),
                                Name = featureTable.TableName,
                                FeatureTable = featureTable,
                                RenderingMode = FeatureRenderingMode.Static
                            };
                            m_traceTypeIndex++;
                        }

                        //Set the layer's visibility from the settings.
                        await featureLayer.LoadAsync();
                        // A layer that fails to load is not added to the map, and its table falls
                        // through to CacheFeatureTable.
                        if (featureLayer.LoadError == null)
                        {
                            featureLayer.IsVisible = ConfigManager.TracingToolSettings.DisplayZoneDataOnMap;
                            // Loaded layers are added to the map as soon as they load, with
                            // visibility taken from the DisplayZoneDataOnMap setting.
                            ApplicationManager.MainMapView.Map.OperationalLayers.Add(featureLayer);

                            //Accumulate the extent of the loaded layers to eventually reflect the full extent of the view.
                            if (extentEnvelope == null) extentEnvelope = featureLayer.FullExtent;
                            else
                            {
                                // EnvelopeBuilder.UnionOf grows the running envelope so that it
                                // covers both the previous extent and this layer's full extent.
                                var envBuilder = new EnvelopeBuilder(extentEnvelope);
                                envBuilder.UnionOf(featureLayer.FullExtent);
                                extentEnvelope = envBuilder.ToGeometry();
                            }

                            featureLayerInitialized = true;
                        }
                    }
                }
                finally
                {
                    // Loaded layers are cached as feature classes, and every other table is cached
                    // as a plain table. The try has no catch, so an exception from LoadAsync still
                    // caches the table before it leaves this method.
                    if (featureLayerInitialized)
                    {
                        cachedGDB.CacheFeatureClass(featureTable);
                    }
                    else
                    {
                        cachedGDB.CacheFeatureTable(featureTable);
                    }
                }
            }

            // The running geometry-table count is compared with the number of TracingType names.
            // For example, if the enum had two names and two geometry tables had been counted,
            // only the busy flag clears; any other count makes this geodatabase's cache the
            // current zoneGDBCache.
            if(m_traceTypeIndex == Enum.GetNames(typeof(TracingType)).Length)
            {
                IsBusy = false;
            }
            else
            {
                zoneGDBCache = cachedGDB;
            }
        }


        /// <summary>
        /// Zoom to the current trace extent.
        /// </summary>
        public async void ZoomToTrace(object parameter)
        {
            // The async void wrapper lets a command call ZoomToTrace; exceptions raised here are
            // not returned to a caller.
            await ZoomToTrace();
        }

        private async Task ZoomToTrace()
        {
            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }

            // With no trace extent recorded yet, nothing is zoomed.
            if (m_TraceExtent == null) return;

            EnvelopeBuilder envBuilder = new EnvelopeBuilder(m_TraceExtent);
            // EnvelopeBuilder.Expand scales the envelope about its center, so a 100 x 100 extent
            // with a factor of 1.5 becomes 150 x 150. The general buffer percent is then applied
            // by ZoomMapToEnvelope.
            envBuilder.Expand(ConfigManager.TracingToolSettings.ZoomFactor);
            var env = envBuilder.ToGeometry();
            // set the extent to the configured expanded percent
            EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, env);

        }

        private async Task<List<string>> GetParticipatingLayerNames()
        {
            // Any tracing type other than Electric reads the gas cache.
            if(m_TracingType == TracingType.Electric)
            {
                // Names come from the zone cache only when the cached name list for this type is
                // still empty and the cache holds data.
                if (CachedParticipatingLayerNames_Electric.Count == 0 && electricZoneGDBCache != null && electricZoneGDBCache.HasCachedData())
                {
                    return await electricZoneGDBCache.GetFeatureClassNamesAsync();
                }
            }
            else
            {
                if (CachedParticipatingLayerNames_Gas.Count == 0 && gasZoneGDBCache != null && gasZoneGDBCache.HasCachedData())
                {
                    return await gasZoneGDBCache.GetFeatureClassNamesAsync();
                }
            }
            // Null means either that names were already cached for this type or that no zone cache
            // data exists, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Filters the identification result set based up the currently selected object.
        /// </summary>
        private void FilterIdentifiedItems()
        {
            //find all items matching the selected asset's global id
            if (m_SelectedAsset != null && m_GeoElements != null)
            {
                // m_GeoElements is replaced by a new list that keeps only the entries whose
                // feature id attribute, as a string, equals the selected asset's GlobalId exactly,
                // including letter case and braces.
                var tempCollection = new List<Tuple<string, GeoElement>>();
                foreach (var item in m_GeoElements)
                {
                    var layerName = item.Item1;
                    var geoItem = item.Item2;
                    var geoItemature = geoItem.Attributes[ConfigManager.TracingToolSettings.FeatureIdColumnName];
                    if (geoItemature.ToString() == m_SelectedAsset.GlobalId)
                    {
                        tempCollection.Add(new Tuple<string, GeoElement>(layerName, geoItem));
                    }
                }
                m_GeoElements = tempCollection;
            }
        }

        private async Task MarkSelectedAssetOnMap(MapPoint mapPoint = null)
        {
            // Without a selected asset, nothing is drawn and no gas zones are recorded.
            if (m_SelectedAsset == null) return;

            //Mark the result location on the map by reading the asset object geometry.
            var pointGraphic = new Graphic();
            // The asset's geometry is reused; polylines get the line highlight symbol, and points
            // and every other geometry type get the picture marker.
            pointGraphic.Geometry = m_SelectedAsset.ObjectGraphic.Geometry;
            //set the symbology appropriately
            if (pointGraphic.Geometry.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Point)
            {
                pointGraphic.Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol();
            }
            else if (pointGraphic.Geometry.GeometryType == Esri.ArcGISRuntime.Geometry.GeometryType.Polyline)
            {
                pointGraphic.Symbol = EFUtils.GetLineHighlightSymbol();
            }
            else
            {
                pointGraphic.Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol();
            }
            
            //Attach the whole input attribute dictionary to the graphic so we can access the object later.
            foreach (var att in m_SelectedAsset.ObjectGraphic.Attributes)
            {
                // The asset's attributes are copied one by one so that the new graphic carries the
                // same keys, including any ID used by the duplicate check below.
                pointGraphic.Attributes.Add(att);
            }

            //Attach the header
            pointGraphic.Attributes.Add("FEATURE_TYPE", m_SelectedAsset.ObjectHeader.ToUpper());

            //If the graphic's already been added, another performance hit is present, so check the existing graphics first.
            var matchingGraphic = (from x in m_TracingToolGraphicsLayer.Graphics where x.Attributes.ContainsKey("ID") && x.Attributes["ID"].ToString() == m_SelectedAsset.ObjectId.ToString() select x).FirstOrDefault();
            // The asset graphic is added only when no existing graphic has an ID attribute whose
            // string equals the asset's ObjectId; the start-point graphic below is added on every
            // call.
            if (matchingGraphic == null)
            {
                m_TracingToolGraphicsLayer.Graphics.Add(pointGraphic);
            }

            // find the closest coordinate between the trace point and the assets geometry
            ProximityResult nearestResult = GeometryEngine.NearestCoordinate(pointGraphic.Geometry, mapPoint);
            var startPoinGraphic = new Graphic();
            m_startPoint = new MapPoint(nearestResult.Coordinate.X, nearestResult.Coordinate.Y, nearestResult.Coordinate.SpatialReference);
            startPoinGraphic.Geometry = m_startPoint;
            startPoinGraphic.Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol();

            m_TracingToolGraphicsLayer.Graphics.Add(startPoinGraphic);

            //now save our entry zone features for future exporting and display
            if (m_TracingType == TracingType.Gas)
            {
                // Each zone is keyed by EF_ZONE_OBJECTID; a zone already in m_gasZones from an
                // earlier call gets the map point added to its saved points.
                foreach (var zone in m_zones)
                {
                    // Each zone's EF_ZONE_OBJECTID attribute is cast to int and used both to fetch
                    // the zone geometry and as the dictionary key.
                    var thisZone = zone.Attributes["EF_ZONE_OBJECTID"];
                    var result = await GetZoneAsync((int)thisZone);
                    //add it to our dictionary
                    gasSavedZone gSZ = new gasSavedZone();
                    gSZ.mapPoints = new List<MapPoint>();
                    gSZ.zoneGeometry = result.Geometry;

                    
                    //add the map point to our saved zone points
                    gSZ.mapPoints.Add(m_LastMapPoint); 

                    //add this saves zone to the dictionary
                    if (m_gasZones.ContainsKey((int)thisZone))
                    {
                        // For a zone already stored, only the point is appended; the geometry just
                        // fetched and the new gasSavedZone are not used.
                        m_gasZones[(int)thisZone].mapPoints.Add(m_LastMapPoint);
                    }
                    else
                    {
                        m_gasZones.Add((int)thisZone, gSZ);
                    }
                    
                }
            }

        }

        private async Task<FeatureWithLayer> GetAssociatedFeatureAsync(string globalid, string layerName,
            List<Layer> layers = null, bool suppressWarning = false)
        {
            FeatureWithLayer foundThing = null;
            try
            {
                //get our network layer
                if (layers == null)
                {
                    // Without explicit layers, candidates come from a name, table name or display
                    // name match in the map.
                    layers = GetLayerByName(layerName);
                }

                if (layers == null || layers.Count() == 0)
                {
                    // The missing-layer toast appears once per view model because
                    // m_MissingLayerDisplayed is never reset here; suppressWarning silences it for
                    // a single call.
                    if (!m_MissingLayerDisplayed && !suppressWarning)
                    {
                        EFMessenger.toastMsg(String.Format("Unable to find the feature layer {0} in the map.", layerName));
                        m_MissingLayerDisplayed = true;
                    }
                    return null;
                }

                foreach (var layer in layers)
                {
                    if (layer is FeatureLayer)
                    {
                        FeatureLayer tmpLayer = (FeatureLayer)layer;
                        // The id is normalized to upper case in braces, e.g. "ab-12" becomes
                        // "{AB-12}"; once it starts with "{", later loop passes leave it
                        // unchanged. An id that already has braces is only upper-cased.
                        globalid = globalid.ToUpper();
                        if (!globalid.StartsWith("{"))
                        {
                            globalid = "{" + globalid + "}";
                        }
                        // Single quotes are doubled so that the id stays one SQL string literal;
                        // for example O'B becomes 'O''B'.
                        var whereClause = ConfigManager.TracingToolSettings.FeatureIdColumnName + " = '" + globalid.Replace("'", "''") + "'";
                        if (!string.IsNullOrEmpty(tmpLayer.DefinitionExpression))
                        {
                            // The layer's own definition expression is ANDed in, so features that
                            // the layer filters out cannot be found.
                            whereClause = string.Format("({0}) AND {1}", tmpLayer.DefinitionExpression, whereClause);
                        }

                        //build our params and run it
                        var qryParams = new QueryParameters
                        {
                            MaxFeatures = 1,
                            ReturnGeometry = true,
                            WhereClause = whereClause,
                            OutSpatialReference = ApplicationManager.MainMapView.SpatialReference,
                        };

                        // The table is cast to GeodatabaseFeatureTable; an exception from the cast
                        // or the query lands in the catch below and returns null.
                        var qryResult = await ((GeodatabaseFeatureTable)tmpLayer.FeatureTable).QueryFeaturesAsync(qryParams);
                        // The first layer that returns a feature wins, and the rest are not
                        // queried.
                        if (qryResult.Count() > 0)
                        {
                            var resultItems = qryResult.ToList();
                            foundThing = new FeatureWithLayer();
                            foundThing.FeatureRecord = resultItems[0];
                            foundThing.FeatureLayer = tmpLayer;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown and logged rather than rethrown, so a failed lookup looks
                // like "not found" to callers.
                EFMessenger.ShowAndLogExceptions(ex, "");
            }

            return foundThing;
        }

        private async Task<Feature> GetAssociatedFeature(string globalid, string layerName, 
            List<Layer> layers = null, bool suppressWarning = false)
        {
            // This wrapper drops the layer and returns only the feature record, or null when
            // nothing was found.
            var theResultThatWeNeed = await GetAssociatedFeatureAsync(globalid, layerName, layers, suppressWarning);
            Feature foundThing = null;
            if (theResultThatWeNeed != null) foundThing = theResultThatWeNeed.FeatureRecord;
            return foundThing;
        }

        /// <summary>
        /// using a feature get the globalid for that feature based upon what the configuration 
        ///  and app settings are
        /// </summary>
        private string GetGlobalIDForFeature(Feature feature, string globalIDFieldName)
        {
            // The configured id column is tried first and the supplied field name second; null or
            // empty names are skipped.
            List<string> fieldNames = new List<string>();
            fieldNames.Add(ConfigManager.TracingToolSettings.FeatureIdColumnName);
            fieldNames.Add(globalIDFieldName);

            string returnValue = string.Empty;
            foreach (string f in fieldNames)
            {
                if (!string.IsNullOrEmpty(f) && feature.Attributes.ContainsKey(f))
                {
                    try
                    {
                        // A value whose ToString throws is ignored, and the next field name is
                        // tried.
                        returnValue = feature.Attributes[f].ToString();
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(returnValue))
                    {
                        // The first field that gives a non-empty value overwrites the shared
                        // FeatureIdColumnName setting, so later where clauses and identify
                        // filtering use that field.
                        ConfigManager.TracingToolSettings.FeatureIdColumnName = f;
                        break;
                    }

                }
            }
            // An empty string comes back when neither field exists or holds a value.
            return returnValue;
        }

        /// <summary>
        /// Gets a layer by user-assigned name/alias.
        /// </summary>
        private List<Layer> GetLayerByName(string layerName)
        {
            //look to see if this is a name, then an id
            var layers = EFUtils.GetMapLayersByName(layerName);

            // A HashSet collects the matches, so a layer found both by the EFUtils lookup and by
            // the scan below appears once; the list order follows the set and is not otherwise
            // defined.
            HashSet<Layer> workingLayers = new HashSet<Layer>();
            if (layers != null)
            {
                foreach (var l in layers)
                {
                    workingLayers.Add(l);
                }
            }

            // look directly at the map feature layers
            var mapFeatureLayers = CyroRex.Components.ApplicationManager.GetAllMapFeatureLayers();

            layers = new List<Layer>();
            foreach (FeatureLayer fl in mapFeatureLayers)
            {
                // Layer name, table name and display name are compared case-insensitively through
                // ToLower; the first match adds the layer and moves on.
                if (layerName.ToLower().Equals(fl.Name.ToLower()))
                {
                    workingLayers.Add(fl);
                    continue;                    
                }
                else
                {
                    // Exceptions while reading the table or its names are swallowed, and that
                    // layer is simply left out.
                    try
                    {
                        var featureTable = fl.FeatureTable;
                        if (layerName.ToLower().Equals(featureTable.TableName.ToLower()) || 
                            layerName.ToLower().Equals(featureTable.DisplayName.ToLower()))
                        {
                            workingLayers.Add(fl);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            foreach (Layer l in workingLayers)
            {
                layers.Add(l);
            }

            // The result is never null; with no matches it is an empty list, which
            // GetAssociatedFeatureAsync treats as a missing layer.
            return layers;
        }

        private void SetExportEnableDisable()
        {
            var enable = false;
            if (CurrentBindableAssetItems != null && CurrentBindableAssetItems.Count > 0)
            {
                var r = CurrentBindableAssetItems[0];
                if (r != null)
                {
                    // Only the first item is checked, and its Feature, not RealFeature, decides
                    // whether export is enabled.
                    enable = r.Feature != null;
                }
            }
            ExportResultsCommand.IsEnabled = enable;
        }

        private void ExportResults(object parameter)
        {
            try
            {
                var features = new List<Feature>();

                if (CurrentBindableAssetItems != null && CurrentBindableAssetItems.Count > 0)
                {
                    foreach (var item in CurrentBindableAssetItems)
                    {
                        // Items without a RealFeature are left out of the export.
                        if(item.RealFeature != null)
                        {
                            features.Add(item.RealFeature);
                        }
                    }
                }


                if (features.Count > 0)
                {
                    // GetTempFileName creates an empty temp file; appending ".csv" gives a
                    // separate path that the writer creates.
                    var tmpFile = Path.GetTempFileName() + ".csv";

                    List<string> fieldNames = new List<string>();
                    List<FieldType> fieldTypes = new List<FieldType>(); ;

                    bool errorFields = false;
                    using (StreamWriter sw = new StreamWriter(tmpFile))
                    {
                        // write the data
                        foreach (var item in features)
                        {
                            var lineItemDelimitter = string.Empty;
                            // The header is written once, from the first feature's table, and that
                            // field list and its types are reused for every row, so later features
                            // are read by the same field names.
                            if (fieldNames.Count == 0)
                            {
                                var fieldDelimitter = string.Empty;
                                foreach (var field in item.FeatureTable.Fields)
                                {
                                    // Blob, geometry, raster and XML fields are skipped; every
                                    // other field name is written in double quotes.
                                    if (field.FieldType != FieldType.Blob &&
                                        field.FieldType != FieldType.Geometry &&
                                        field.FieldType != FieldType.Raster &&
                                        field.FieldType != FieldType.Xml)
                                    {
                                        sw.Write(string.Format("{0}\"{1}\"", fieldDelimitter, field.Name));
                                        fieldDelimitter = ",";

                                        fieldNames.Add(field.Name);
                                        fieldTypes.Add(field.FieldType);
                                    }
                                }

                                if (fieldNames.Count == 0)
                                {
                                    // With no exportable column, the loop stops after the first
                                    // feature and a warning is shown in place of launching the
                                    // file.
                                    errorFields = true;
                                    break;
                                }
                                sw.Write("\n");
                            }

                            var index = 0;
                            foreach (var field in fieldNames)
                            {
                                // fieldTypes is filled in step with fieldNames, so index selects
                                // the type that belongs to each field.
                                var value = GetExportFormattedValue(item.Attributes[field], fieldTypes[index]);
                                sw.Write(string.Format("{0}{1}", lineItemDelimitter, value));
                                lineItemDelimitter = ",";
                                index++;
                            }
                            sw.Write("\n");
                        }

                    }
                    if (errorFields)
                    {
                        EFMessenger.warningMsg("No fields suitable for export were found in the current feature set.");
                    }
                    else
                    {
                        //Present the file for viewing.
                        Task.Run(async () =>
                        {
                            await EFUtils.LaunchFile(tmpFile, string.Format("BrameNex Trace Results Export"), true);
                        });
                    }
                }
                else
                {
                    EFMessenger.warningMsg("No features found for export.");
                }

            }
            catch (Exception ex)
            {
                // Any failure while collecting or writing is logged with its stack trace, and the
                // user sees a generic warning.
                Logger.Error(ex, string.Format("TracingToolViewModel.ExportResults\n{0}\n{1}", ex.Message, ex.StackTrace));
                EFMessenger.warningMsg("A problem was encountered exporting the results.  The error information has been logged.  Please contact your system administrator.");
            }

        }

        private string GetExportFormattedValue(object aValue, FieldType fieldType)
        {
            var returnValue = string.Empty;
            // A null value becomes an empty cell, and so does any field type not listed below.
            if (aValue != null)
            {
                if (fieldType == FieldType.Text)
                {
                    returnValue = aValue.ToString();
                    // Text is CSV-quoted with inner quotes doubled; for example, say "hi" becomes
                    // "say ""hi""".
                    returnValue = string.Format("\"{0}\"", returnValue.Replace("\"", "\"\""));
                }
                else if (fieldType == FieldType.Float32 ||
                    fieldType == FieldType.Float64 ||
                    fieldType == FieldType.Int16 ||
                    fieldType == FieldType.Int32 ||
                    fieldType == FieldType.OID)
                {
                    // Numbers are formatted with the invariant culture, so the decimal point is
                    // always "."; any commas are then stripped so that a value cannot split into
                    // two columns.
                    returnValue = Convert.ToString(aValue, System.Globalization.CultureInfo.InvariantCulture);
                    returnValue = returnValue.Replace(",", string.Empty);
                }
                else if (fieldType == FieldType.GlobalID ||
                    fieldType == FieldType.Guid ||
                    fieldType == FieldType.Date)
                {
                    // GUIDs and dates keep their default ToString text, so date format follows the
                    // current culture; commas and newlines are removed before quoting.
                    returnValue = aValue.ToString();
                    returnValue = returnValue.Replace(",", string.Empty);
                    returnValue = returnValue.Replace("\n", string.Empty);
                    returnValue = string.Format("\"{0}\"", returnValue);
                }
            }

            return returnValue;
        }

        private void ToggleDisplayTraceResults(object parameter)
        {
            // Only the flag is flipped here; ShowOrRemoveTraceResultsInMap applies it to the
            // graphics layer.
            var isVisible = !DisplayTraceResultsInMap;
            DisplayTraceResultsInMap = isVisible;
        }

        private void ShowOrRemoveTraceResultsInMap()
        {
            // Before the graphics layer exists, the flag is kept but nothing on the map changes.
            if (m_TracingToolGraphicsLayer != null)
            {
                m_TracingToolGraphicsLayer.IsVisible = DisplayTraceResultsInMap;
            }

        }

        /// <summary>
        /// Calculates the number of IdentifiableLayer objects that are part of this instance that match the type.
        /// </summary>
        /// <param name="tracingType">TracingType</param>
        /// <returns>The number of matching identifiable layers.</returns>
        private int getMapServiceCount(TracingType tracingType)
        {
            // This is a case-sensitive substring test on the enum name, so "Electric" matches a
            // layer named "ElectricDistribution" but not "electric".
            return ApplicationManager.IdentifiableLayers.Where(x => x.IdentifiableLayerName.Contains(tracingType.ToString())).Count();
        }
    }
}
