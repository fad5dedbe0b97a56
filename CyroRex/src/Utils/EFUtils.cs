/*
 * Static helpers for the app's map screens, working mostly on the single map view and map held in
 * ApplicationManager. The layer loaders open tiled, raster, vector tile, geodatabase and mobile
 * map package sources. They add the results to the basemap or to the operational layers, often
 * deferring the add to the main thread, and record identify and definition-query metadata in
 * ApplicationManager collections. The name-based lookups later search those collections. The
 * attribute helpers rename, decode, reorder and quote attribute dictionaries against a table's
 * fields or configured field orders; DecodeSubTypes turns subtype codes into the names that
 * DecodeCodedValues compares against. Other helpers flash highlights in one shared graphics
 * overlay, zoom, convert colours and MIME types, resolve app directories, request permissions,
 * share files and queue outbound change records, skipping some duplicates made since the last
 * sync.
 */
using AsyncAwaitBestPractices;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.ClickIntegration;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Rasters;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.UI;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Color = Xamarin.Forms.Color;
using Device = Xamarin.Forms.Device;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using System.Xml.Serialization;

namespace CyroRex.Utils
{
    public class EFUtils
    {
        public enum ZoomType
        {
            Envelope = 0,
            Scale = 1
        }

        /// <summary>
        /// These strings are written to the CHANGE_TYPE attribute of outbound queue records;
        /// OutboundRecordAlreadyExists checks for duplicates only for WorkPointMove,
        /// WorkPointComplete and WorkLineComplete.
        /// </summary>
        public const string ChangeTypeWorkOrderCreate = "WorkOrderCreate";
        public const string ChangeTypeWorkOrderUpdate = "WorkOrderUpdate";
        public const string ChangeTypeWorkOrderComplete = "WorkOrderComplete";
        public const string ChangeTypeWorkPointCreate = "WorkPointCreate";
        public const string ChangeTypeWorkPointMove = "WorkPointMove";
        public const string ChangeTypeWorkPointComplete = "WorkPointComplete";
        public const string ChangeTypeWorkPointDelete = "WorkPointDelete";
        public const string ChangeTypeWorkLineCreate = "WorkLineCreate";
        public const string ChangeTypeWorkLineMove = "WorkLineMove";
        public const string ChangeTypeWorkLineComplete = "WorkLineComplete";
        public const string ChangeTypeWorkLineDelete = "WorkLineDelete";
        public const string ChangeTypeWorkPolygonCreate = "WorkPolygonCreate";
        public const string ChangeTypeWorkPolygonMove = "WorkPolygonMove";
        public const string ChangeTypeWorkPolygonComplete = "WorkPolygonComplete";
        public const string ChangeTypeWorkPolygonDelete = "WorkPolygonDelete";

        /// <summary>
        /// Read from Xamarin.Essentials Preferences under a key prefixed with the selected portal
        /// group id, giving one last-sync date per group, for example "G1-LastSyncDate".
        /// </summary>
        private const string LastSyncDateKey = "LastSyncDate";

        /// <summary>
        /// Resolved when the class is first initialised, so an INLogManager must be registered with
        /// DependencyService before any EFUtils member is touched; otherwise GetLog is called on
        /// null and the type initializer fails.
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        #region Widely Used ArcGIS Utilities

        /// <summary>
        /// Turns panning on and raises the tool-changed event with no sender and an empty string,
        /// so listeners can update to the Pan tool.
        /// </summary>
        public static void ActivatePanTool()
        {
            ApplicationManager.MainMapView.InteractionOptions.IsPanEnabled = true;
            EFEventManager.MapToolChanged(null, EFEnums.MapToolType.Pan, string.Empty);
        }

        /// <summary>
        /// Runs File.Copy on a thread-pool thread so the caller is not blocked. File.Copy does not
        /// overwrite, so an existing destination file raises an IOException.
        /// </summary>
        public static async Task CopyFileAsync(string sourcePath, string destinationPath)
        {
            Exception thrownException = null;

            await Task.Run(() =>
            {
                try
                {
                    // Code that may throw IOException, UnauthorizedAccessException, PathTooLongException, or ArgumentException
                    File.Copy(sourcePath, destinationPath);
                }
                catch (Exception ex)
                {
                    thrownException = ex;
                }
            });

            // A failure inside the worker is captured and rethrown here, so the awaiting caller
            // receives the copy exception instead of a silent failure.
            if (thrownException != null)
            {
                throw thrownException;
            }
        }

        public static void ListAppDirectories()
        {
            var dirs = System.IO.Directory.EnumerateDirectories(@"./");

            foreach (string dir in dirs)
            {
                //Do not delete please useful for debugging
            }
        }

        /// <summary>
        /// Background operations are stopped before the platform close is requested. If no
        /// ICloseApplication is registered, the background work still stops but the app stays open.
        /// </summary>
        public static void CloseApplication()
        {
            Backgrounder.Instance.StopBackgroundOperations();

            var closeApp = DependencyService.Get<ICloseApplication>();
            if (closeApp != null)
                closeApp.CloseApplication();
        }

        /// <summary>
        /// Empty or null messages are dropped, and logging is silently skipped when no ILogger
        /// implementation is registered.
        /// </summary>
        public static void Log(string logMessage)
        {
            if (string.IsNullOrEmpty(logMessage))
                return;

            var logger = DependencyService.Get<ILogger>();
            if (logger != null)
                logger.Log(logMessage);
        }

        /// <summary>
        /// Same contract as the string overload: a null exception or a missing ILogger makes this a
        /// no-op.
        /// </summary>
        public static void Log(Exception exception)
        {
            if (exception == null)
                return;

            var logger = DependencyService.Get<ILogger>();
            if (logger != null)
                logger.Log(exception);
        }

        #region String Utilities

        /// <summary>
        /// Doubles every single quote so the text can sit inside a quoted SQL literal; for example,
        /// O'Neil becomes O''Neil. A null argument throws.
        /// </summary>
        public static string SanitizeTickInString(string theText)
        {
            return theText.Replace("'", "''");
        }

        #endregion String Utilities

        #region Map Utilities

        /// <summary>
        /// Both overloads animate the main map view to the new viewpoint over the given number of
        /// seconds and complete when SetViewpointAsync does.
        /// </summary>
        public static async Task SetMapViewpoint(Envelope env,double durationInSeconds)
        {
            await ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(env), TimeSpan.FromSeconds(durationInSeconds));
        }

        public static async Task SetMapViewpoint(MapPoint mp, double scale, double durationInSeconds)
        {
            await ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(mp, scale), TimeSpan.FromSeconds(durationInSeconds));
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and the zoom runs fire-and-forget. The
        /// envelope is widened on every side by the given percent of its own width and height
        /// before zooming over half a second.
        /// </summary>
        public static async void ZoomMapToEnvelope(double zoomBufferPercent, Envelope envelope)
        {
            //Calculate the differences between min max lat and long
            double xDiff = envelope.XMax - envelope.XMin;
            double yDiff = envelope.YMax - envelope.YMin;

            //Calculate out buffers for lat and long
            double xBuffer = xDiff * (zoomBufferPercent / 100);
            double yBuffer = yDiff * (zoomBufferPercent / 100);

            //Buffer the mins and maxes of out lat and long
            double bXmin = envelope.XMin - xBuffer;
            // Example: XMin 1000, XMax 1100 and 10 percent give xDiff 100 and xBuffer 10, so the
            // buffered range is 990 to 1110. A zero-width envelope gets no X buffer at all.
            double bYmin = envelope.YMin - yBuffer;
            double bXmax = envelope.XMax + xBuffer;
            double bYmax = envelope.YMax + yBuffer;

            //Set the extent based off these new Envelope values
            envelope = new Envelope(bXmin, bYmin, bXmax, bYmax, envelope.SpatialReference);

            // Any failure of the viewpoint animation is swallowed, because an async void method
            // has no caller that could observe it.
            try
            {
                await ApplicationManager.MainMapView.SetViewpointAsync(new Esri.ArcGISRuntime.Mapping.Viewpoint(envelope), TimeSpan.FromSeconds(0.5));
            }
            catch { }   //Ignore errors
        }

        /// <summary>
        /// Matches the table's service layer name against layerName case-insensitively and returns
        /// the first match; having no match is treated as an error rather than returning null.
        /// </summary>
        public static GeodatabaseFeatureTable FindGeodatabaseFeatureTableByLayerName(Geodatabase geodatabase, string layerName)
        {
            var ft = geodatabase.GeodatabaseFeatureTables.FirstOrDefault(t => t.LayerInfo.ServiceLayerName.ToLower() == layerName.ToLower());
            if (ft == null)
                throw new Exception("Could not find layer " + layerName + " in geodatabase.");

            return ft;
        }

        /// <summary>
        /// Returns the SetViewpointAsync task, so callers can await the half-second zoom; the void
        /// overload below starts the same call without waiting for it.
        /// </summary>
        public static Task<bool> ZoomMapToScaleAndCenterAsync(double zoomScale, MapPoint centerPoint)
        {
            return ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(centerPoint, zoomScale), TimeSpan.FromSeconds(0.5));
        }

        public static void ZoomMapToScaleAndCenter(double zoomScale, MapPoint centerPoint)
        {
            ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(centerPoint, zoomScale), TimeSpan.FromSeconds(0.5));
        }

        /// <summary>
        /// Function will zoom either to an Envelope or Point within the desired scale level
        /// </summary>
        /// <param name="intelligentEnvelopeZoom">If scale is not met (i.e. geom is an envelope), bypass zooming</param>
        public static void IntelligentMapZoom(Esri.ArcGISRuntime.Geometry.Geometry zoomToGeom, double zoomScale, bool intelligentEnvelopeZoom = false)
        {
            var tempEnv = ApplicationManager.MainMapView.VisibleArea.Extent;

            // For a point, the view zooms in only when the current scale denominator is larger
            // than zoomScale (for example, at 1:50000 with a target of 2000). At 1:1000 the map is
            // just recentred and the closer zoom is kept.
            if (zoomToGeom is MapPoint)
            {
                if (ApplicationManager.MainMapView.MapScale > zoomScale)
                    ZoomMapToScaleAndCenter(zoomScale, zoomToGeom as MapPoint);
                else
                    ApplicationManager.MainMapView.SetViewpointCenterAsync(zoomToGeom as MapPoint);
            }
            else
            {
                // For any other geometry the zoomScale argument is ignored; the buffered extent
                // from the app settings is used, unless intelligentEnvelopeZoom is true, in which
                // case nothing happens.
                if (!(intelligentEnvelopeZoom))
                    ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, zoomToGeom.Extent);
            }
        }

        /// <summary>
        /// Each edge moves outward by the absolute value of its own coordinate times the factor.
        /// Example: XMin -1000 and XMax 500 with factor 0.1 give -1100 and 550, so edges far from
        /// the origin grow more. The result takes the main map view's spatial reference, not the
        /// input's.
        /// </summary>
        public static Envelope ExpandWebMercatorEnvelope(Envelope orignalEnv, double expansionFactor)
        {
            EnvelopeBuilder expandedEnvelope = new EnvelopeBuilder(orignalEnv.XMin - Math.Abs((orignalEnv.XMin * expansionFactor)),
                                                                     orignalEnv.YMin - Math.Abs((orignalEnv.YMin * expansionFactor)),
                                                                     orignalEnv.XMax + Math.Abs((orignalEnv.XMax * expansionFactor)),
                                                                     orignalEnv.YMax + Math.Abs((orignalEnv.YMax * expansionFactor)),
                                                                     ApplicationManager.MainMapView.SpatialReference);
            return expandedEnvelope.ToGeometry();
        }

        /// <summary>
        /// EnvelopeBuilder.Expand scales the width and height by the factor around the envelope's
        /// centre, so 2 doubles both dimensions and values below 1 shrink them.
        /// </summary>
        public static Envelope ExpandEnvelope(Envelope originalEnv, double expansionFactor)
        {
            EnvelopeBuilder expandedEnvelope = new EnvelopeBuilder(originalEnv);
            expandedEnvelope.Expand(expansionFactor);

            return expandedEnvelope.ToGeometry();
        }

        /// <summary>
        /// Default point highlight: a 30-unit magenta diamond, used by FlashGraphic for MapPoint
        /// geometries.
        /// </summary>
        public static SimpleMarkerSymbol GetPointHighlightSymbol()
        {
            return GetPointHighlightSymbol(SimpleMarkerSymbolStyle.Diamond, System.Drawing.Color.Magenta, 30);
        }

        public static SimpleMarkerSymbol GetPointHighlightSymbol(SimpleMarkerSymbolStyle symbolStyle, System.Drawing.Color symbolColor, double symbolSize)
        {
            SimpleMarkerSymbol mssHighlight = new SimpleMarkerSymbol
            {
                Color = symbolColor,
                Style = symbolStyle,
                Size = symbolSize
            };

            return mssHighlight;
        }

        public static SimpleLineSymbol GetLineHighlightSymbol(System.Drawing.Color lineColor, double lineWidth)
        {
            SimpleLineSymbol lsHighlight = new SimpleLineSymbol
            {
                Color = lineColor,
                Width = lineWidth
            };

            return lsHighlight;
        }

        public static SimpleLineSymbol GetLineHighlightSymbol()
        {
            return GetLineHighlightSymbol(System.Drawing.Color.Magenta, 6);
        }

        /// <summary>
        /// The fill colour 0x33FF00FF is magenta with an alpha byte of 0x33, so the default polygon
        /// highlight is mostly transparent, with an opaque 2-unit magenta outline.
        /// </summary>
        public static SimpleFillSymbol GetPolygonHighlightSymbol()
        {
            return GetPolygonHighlightSymbol(System.Drawing.Color.FromArgb(0x33FF00FF), System.Drawing.Color.Magenta, 2);
        }

        public static SimpleFillSymbol GetPolygonHighlightSymbol(System.Drawing.Color fillColor, System.Drawing.Color outlineColor, double outlineWidth)
        {
            SimpleFillSymbol fsHighlight = new SimpleFillSymbol
            {
                Color = fillColor,
                Style = SimpleFillSymbolStyle.Solid
            };

            fsHighlight.Outline = new SimpleLineSymbol
            {
                Color = outlineColor,
                Width = outlineWidth
            };

            return fsHighlight;
        }

        /// <summary>
        /// The fill 0xFF00FF has a zero alpha byte and so draws fully transparent; the outline is
        /// magenta with alpha 0x50.
        /// </summary>
        public static SimpleFillSymbol GetPolygonLightHighlightSymbol(int outlineWidth = 2)
        {
            return GetPolygonHighlightSymbol(System.Drawing.Color.FromArgb(0xFF00FF), System.Drawing.Color.FromArgb(0x50FF00FF), outlineWidth);
        }

        /// <summary>
        /// The domain must be a CodedValueDomain. Each coded value is appended as a LookupItem
        /// holding the code and name as strings; existing items in the list are kept.
        /// </summary>
        public static void PopulateListFromDomain(ref ObservableCollection<LookupItem> lookupList, Domain fieldDomain)
        {
            foreach (CodedValue cv in (fieldDomain as CodedValueDomain).CodedValues)
            {
                LookupItem li = new LookupItem()
                {
                    Code = cv.Code.ToString(),
                    Description = cv.Name.ToString()
                };
                lookupList.Add(li);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first item with a matching ItemId, checking each
        /// item before descending into its SubItems, or null if the id is not found anywhere.
        /// </summary>
        public static EFHierarchicalResultItem GetHierarchicalResultItemById(long itemId, ObservableCollection<EFHierarchicalResultItem> itemList)
        {
            EFHierarchicalResultItem parentHri = null;

            // Iterate through all non-sub results
            foreach (EFHierarchicalResultItem hri in itemList)
            {
                if (hri.ItemId == itemId)
                {
                    parentHri = hri;
                }
                else
                {
                    if (hri.SubItems == null)
                        continue;
                    parentHri = EFUtils.GetHierarchicalResultItemById(itemId, hri.SubItems);
                }

                if (parentHri != null)
                    break;
            }

            return parentHri;
        }

        /// <summary>
        /// Keys are compared after upper-casing both sides. When no key matches, the method returns
        /// string.Empty rather than null, so callers can call ToString on the result without a null
        /// check.
        /// </summary>
        public static object DictionaryCaseInsensitiveSearch(IDictionary<string, object> dictionary, string key)
        {
            foreach (KeyValuePair<string, object> kvp in dictionary)
            {
                if (kvp.Key.ToUpper() == key.ToUpper())
                    return kvp.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// When nothing matches, FirstOrDefault yields a default pair whose Value is null, which
        /// the null check skips. A matching entry whose stored value is null is also left in place.
        /// </summary>
        public static void DictionaryCaseInsensitiveDelete(IDictionary<string, object> dictionary, string key)
        {
            var entry = dictionary.Where(x => x.Key.ToLower() == key.ToLower()).FirstOrDefault();
            if (entry.Value != null)
                dictionary.Remove(entry.Key);
        }

        /// <summary>
        /// Case-insensitive column name lookup; returns an empty string when the layer has no such
        /// field.
        /// </summary>
        public static string FindAliasFromColumnName(ArcGISFeatureLayerInfo layerInfo, string columnName)
        {
            foreach (Field f in layerInfo.Fields)
            {
                if (f.Name.ToUpper() == columnName.ToUpper())
                    return f.Alias;
            }

            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the graphic's attributes so that keys matching a field name use that field's
        /// alias. Null values become empty strings, and keys with no matching field keep their
        /// original name.
        /// </summary>
        public static void SetAttributeKeysToAliasName(ArcGISFeatureLayerInfo layerInfo, Graphic graphic)
        {
            Dictionary<string, object> newAttributes = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> kvp in graphic.Attributes)
            {
                bool hasBeenAdded = false;

                foreach (Field f in layerInfo.Fields)
                {
                    // If an earlier key already took this alias, the current key falls through and
                    // is stored under its original name, so no attribute is lost to a duplicate
                    // alias.
                    if (f.Name.ToUpper() == kvp.Key.ToUpper() && !(newAttributes.ContainsKey(f.Alias)))
                    {
                        newAttributes.Add(f.Alias, kvp.Value != null ? kvp.Value : string.Empty);
                        hasBeenAdded = true;
                        break;
                    }
                }

                if (!(hasBeenAdded))
                {
                    newAttributes.Add(kvp.Key, kvp.Value != null ? kvp.Value : string.Empty);
                }
            }

            // Clear out graphic attributes and add in new ones
            graphic.Attributes.Clear();
            foreach (KeyValuePair<string, object> kvp in newAttributes)
            {
                graphic.Attributes.Add(kvp);
            }
        }

        /// <summary>
        /// Loads the first embedded resource whose name ends with RedStickpin.png as a 48 by 48
        /// picture symbol shifted vertically by half its height.
        /// </summary>
        public static async Task<PictureMarkerSymbol> GetPointLocationPictureMarkerSymbol()
        {
            // Create and define PictureMarkerSymbol showing red pin with standard point location symbology
            System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = thisAssembly.GetManifestResourceNames().FirstOrDefault(c => c.EndsWith("RedStickpin.png"));
            var pinSymbol = await PictureMarkerSymbol.CreateAsync(thisAssembly.GetManifestResourceStream(resourceName));
            pinSymbol.Width = 48.0;
            pinSymbol.Height = 48.0;
            pinSymbol.OffsetY = 24.0;

            return pinSymbol;
        }

        /// <summary>
        /// Same as the parameterless version, but with the resource chosen by name suffix and a
        /// caller-chosen size and offset; the first resource whose name ends with filename wins.
        /// </summary>
        public static async Task<PictureMarkerSymbol> GetPointLocationPictureMarkerSymbol(string filename, double width = 48.0, double height = 48.0, double yOffset = 24.0)
        {
            System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = thisAssembly.GetManifestResourceNames().FirstOrDefault(c => c.EndsWith(filename));
            var pinSymbol = await PictureMarkerSymbol.CreateAsync(thisAssembly.GetManifestResourceStream(resourceName));
            pinSymbol.Width = width;
            pinSymbol.Height = height;
            pinSymbol.OffsetY = yOffset;

            return pinSymbol;
        }

        /// <summary>
        /// Points are returned as they are; polylines and polygons give the centre of their extent;
        /// any other geometry type, such as an envelope or multipoint, gives null.
        /// </summary>
        public static MapPoint GetGeomCenter(Esri.ArcGISRuntime.Geometry.Geometry geom)
        {
            MapPoint mapPoint = null;

            if (geom is MapPoint)
            {
                mapPoint = geom as MapPoint;
            }
            else if (geom is Polyline)
            {
                mapPoint = (geom as Polyline).Extent.GetCenter();
            }
            else if (geom is Polygon)
            {
                mapPoint = (geom as Polygon).Extent.GetCenter();
            }
            return mapPoint;
        }

        /// <summary>
        /// Holds the overlay that FlashGraphic last fetched or created. It stays null until the
        /// first flash, which is why ClearFlashGraphics checks it.
        /// </summary>
        static GraphicsOverlay m_FlashGraphicsOverlay;

        /// <summary>
        /// Flashes once with the default options and without staying highlighted.
        /// </summary>
        public static void FlashGraphic(Graphic flashGraphic)
        {
            FlashGraphic(flashGraphic, false);
        }

        /// <summary>
        /// The work is posted to the main thread, so the graphic appears only after this method
        /// returns. The graphic's own Symbol is overwritten with the highlight symbol for its
        /// geometry type.
        /// </summary>
        public static void FlashGraphic(Graphic flashGraphic, bool IsStayHighlighted = false, bool clearAllHighlight = true, bool flashTwice = false)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Looked up by the id FlashGraphicsLayer on every call, so the overlay is created
                // on first use and then reused.
                m_FlashGraphicsOverlay = GetToolGraphicsLayer("FlashGraphicsLayer");

                if (flashGraphic != null)
                {
                    m_FlashGraphicsOverlay.IsVisible = true;
                    if (clearAllHighlight)
                        m_FlashGraphicsOverlay.Graphics.Clear();

                    //Set the flash graphic symbol depending on the geometry type
                    if (flashGraphic.Geometry is Polygon || flashGraphic.Geometry is Esri.ArcGISRuntime.Geometry.Envelope)
                    {
                        flashGraphic.Symbol = GetPolygonHighlightSymbol();
                    }
                    else if (flashGraphic.Geometry is Polyline)
                    {
                        flashGraphic.Symbol = GetLineHighlightSymbol();
                    }
                    else if (flashGraphic.Geometry is MapPoint)
                    {
                        flashGraphic.Symbol = GetPointHighlightSymbol();
                    }

                    m_FlashGraphicsOverlay.Graphics.Add(flashGraphic);

                    // After two seconds the whole flash overlay is cleared, which also removes
                    // other graphics that are staying highlighted. Returning false stops the timer
                    // from repeating.
                    if (!IsStayHighlighted)
                    {
                        Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(2000), delegate ()
                        {
                            ClearFlashGraphics();
                            // The repeat flash runs 300 ms after clearing and passes false for
                            // both staying highlighted and flashing twice, so a graphic flashes
                            // exactly two times.
                            if (flashTwice)
                                Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(300), () => { FlashGraphic(flashGraphic, false, clearAllHighlight); return false; });
                            return false;
                        });
                    }
                }
            });
        }

        public static void ClearFlashGraphics()
        {
            if (m_FlashGraphicsOverlay != null)
                m_FlashGraphicsOverlay.Graphics.Clear();
        }

        /// <summary>
        /// Layer names are compared after StripLayersScalePrefix removes their digits and colons,
        /// so a layer named 1:2000Poles matches a request for poles.
        /// </summary>
        public static Layer GetMapLayerByName(string lyrName)
        {
            return ApplicationManager.MainMap.AllLayers.FirstOrDefault(l => StripLayersScalePrefix(l.Name).ToUpper() == lyrName.ToUpper());
        }

        /// <summary>
        /// The lock on the OperationalLayers collection object only serialises against other code
        /// that locks the same object. Group layers are flattened so that nested layers match too.
        /// </summary>
        public static List<Layer> GetMapLayersByName(string lyrName)
        {
            lock (ApplicationManager.MainMap.OperationalLayers)
            {
                return GetAllOperationalLayersAndSubLayers().Where(l => StripLayersScalePrefix(l.Name).ToUpper() == lyrName.ToUpper()).ToList();
            }
        }

        public static List<Layer> GetMapLayersByNames(List<string> lyrNames)
        {
            lock (ApplicationManager.MainMap.OperationalLayers)
            {
                return GetAllOperationalLayersAndSubLayers().Where(ml => lyrNames.Any(l => StripLayersScalePrefix(ml.Name).ToUpper() == l.ToUpper())).ToList();
            }
        }

        /// <summary>
        /// Builds a pre-order list: each layer is added before the layers inside it, recursing
        /// through nested group layers to any depth.
        /// </summary>
        private static List<Layer> GetAllOperationalLayersAndSubLayers()
        {
            List<Layer> layers = new List<Layer>();

            foreach (Layer lyr in ApplicationManager.MainMap.OperationalLayers)
            {
                layers.Add(lyr);
                if (lyr is Esri.ArcGISRuntime.Mapping.GroupLayer)
                {
                    var groupLayer = lyr as Esri.ArcGISRuntime.Mapping.GroupLayer;

                    layers = layers.Concat(GetAllOperationalLayersAndSubLayers(groupLayer.Layers)).ToList();
                }
            }

            return layers;
        }

        /// <summary>
        /// Same pre-order flattening as above, applied to the children of a group layer.
        /// </summary>
        private static List<Layer> GetAllOperationalLayersAndSubLayers(LayerCollection layers)
        {
            List<Layer> tempLayers = new List<Layer>();

            foreach (Layer lyr in layers)
            {
                tempLayers.Add(lyr);
                if (lyr is Esri.ArcGISRuntime.Mapping.GroupLayer)
                {
                    var groupLayer = lyr as Esri.ArcGISRuntime.Mapping.GroupLayer;

                    tempLayers = tempLayers.Concat(GetAllOperationalLayersAndSubLayers(groupLayer.Layers)).ToList();
                }
            }

            return tempLayers;
        }

        /// <summary>
        /// Unlike the other lookups, this one compares the full name without stripping digits, and
        /// it also requires a case-insensitive match on the layer Id.
        /// </summary>
        public static List<Layer> GetMapLayerByNameAndId(string lyrName, string lyrId)
        {
            return ApplicationManager.MainMap.AllLayers.Where(l => l.Name.ToUpper() == lyrName.ToUpper() && l.Id.ToUpper() == lyrId.ToUpper()).ToList();
        }

        /// <summary>
        /// File.GetAttributes throws when the path does not exist, so callers must pass an existing
        /// file or directory.
        /// </summary>
        public static bool IsPathDirectory(string filePath)
        {
            var attr = File.GetAttributes(filePath);
            return attr.HasFlag(FileAttributes.Directory);
        }

        /// <summary>
        /// Names of the application directories that GetAppDirectory looks up.
        /// </summary>
        public static class AppDirectory
        {
            public const string Download = "Download";
            public const string Processed = "Processed";
            public const string Temp = "Temp";
        }

        /// <summary>
        /// Throws both when no IAppDirectory implementation is registered and when the platform
        /// returns a null or empty path for the requested name.
        /// </summary>
        public static string GetAppDirectory(string appDir)
        {
            var theDir = DependencyService.Get<IAppDirectory>();
            if (theDir != null)
            {
                string path = theDir.GetAppDirectory(appDir);
                if (string.IsNullOrEmpty(path))
                    throw new Exception("Unable to find " + appDir + " directory ...");

                return path;
            }
            else
            {
                throw new Exception("Unable to access application directory dependency service!!!");
            }
        }

        public static string GetMMPKDirectory()
        {
            return GetAppDirectory("MMPK");
        }

        /// <summary>
        /// The layer is loaded before it is added. Operational tiled layers are added straight to
        /// the map on the calling thread, unlike the raster and vector variants below, which post
        /// the add to the main thread.
        /// </summary>
        public static async Task LoadTileLayer(Uri lyrUri,EFEnums.LayerType lyrType,bool isVisible = true,string lyrName = null)
        {
            // Open the tile layer
            var tLyr = new ArcGISTiledLayer(lyrUri);

            await tLyr.LoadAsync();

            switch (lyrType)
            {
                case EFEnums.LayerType.Basemap:
                    ApplicationManager.MainMap.Basemap.BaseLayers.Add(tLyr);

                    // A CustomMaxScale of zero or less leaves the layer's own maximum scale
                    // untouched.
                    if (ConfigManager.GeneralAppSettings.CustomMaxScale > 0)
                        tLyr.MaxScale = ConfigManager.GeneralAppSettings.CustomMaxScale;

                    break;
                case EFEnums.LayerType.Operational:
                    tLyr.IsVisible = isVisible;
                    tLyr.Name = lyrName;
                    ApplicationManager.MainMap.OperationalLayers.Add(tLyr);
                    break;
            }
        }

        /// <summary>
        /// Builds a Raster from the URI, loads it, and then adds it as a basemap or operational
        /// layer. A failed load only produces a warning message with the load error and stack
        /// trace.
        /// </summary>
        public static async Task LoadRasterTileLayer(Uri uri,EFEnums.LayerType lyrType,bool isVisible = true, string lyrName = null)
        {
            Raster rasterLayer = null;
            if (uri.IsFile)
            {
                // For file URIs, the text after the file scheme prefix is used as the raster path,
                // because Raster here is given a plain path instead of the URI string.
                string[] splitterSep = new string[] { "file:///", "file://" };
                rasterLayer = new Raster(uri.ToString().Split(splitterSep, StringSplitOptions.RemoveEmptyEntries)[0]);
            }
            else
            {
                rasterLayer = new Raster(uri.ToString());
            }

            var tifRasterLayer = new RasterLayer(rasterLayer);

            await tifRasterLayer.LoadAsync();

            if (tifRasterLayer.LoadStatus == LoadStatus.Loaded)
            {
                switch (lyrType)
                {
                    case EFEnums.LayerType.Basemap:
                        ApplicationManager.MainMap.Basemap.BaseLayers.Add(tifRasterLayer);
                        if (ConfigManager.GeneralAppSettings.CustomMaxScale > 0)
                            (tifRasterLayer as Layer).MaxScale = ConfigManager.GeneralAppSettings.CustomMaxScale;
                        break;
                    case EFEnums.LayerType.Operational:
                        (tifRasterLayer as Layer).IsVisible = isVisible;
                        (tifRasterLayer as Layer).Name = lyrName;

                        // Because this add is posted to the main thread, the layer may not yet be
                        // in OperationalLayers when the returned task completes.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ApplicationManager.MainMap.OperationalLayers.Add(tifRasterLayer);
                        });
                        break;
                }
            }
            else if (tifRasterLayer.LoadStatus == LoadStatus.FailedToLoad)
            {
                await EFMessenger.warningMsg(tifRasterLayer.Name + " failed to load ..." + Environment.NewLine + tifRasterLayer.LoadError.Message + Environment.NewLine + tifRasterLayer.LoadError.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as the raster loader: load, then add as basemap or operational layer, with
        /// operational adds posted to the main thread and load failures reported as warnings.
        /// </summary>
        public static async Task LoadVectorTileLayer(Uri lyrUri, EFEnums.LayerType lyrType, bool isVisible = true, string lyrName = null)
        {
            // Open the tile layer
            var vtLyr = new ArcGISVectorTiledLayer(lyrUri);

            await vtLyr.LoadAsync();

            if (vtLyr.LoadStatus == LoadStatus.Loaded)
            {
                switch (lyrType)
                {
                    case EFEnums.LayerType.Basemap:
                        ApplicationManager.MainMap.Basemap.BaseLayers.Add(vtLyr);

                        if (ConfigManager.GeneralAppSettings.CustomMaxScale > 0)
                            vtLyr.MaxScale = ConfigManager.GeneralAppSettings.CustomMaxScale;

                        break;
                    case EFEnums.LayerType.Operational:
                        vtLyr.IsVisible = isVisible;
                        vtLyr.Name = lyrName;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ApplicationManager.MainMap.OperationalLayers.Add(vtLyr);
                        });
                        break;
                }
            }
            else if (vtLyr.LoadStatus == LoadStatus.FailedToLoad)
            {
                await EFMessenger.warningMsg(vtLyr.Name + " failed to load ..." + Environment.NewLine + vtLyr.LoadError.Message + Environment.NewLine + vtLyr.LoadError.StackTrace);
            }
        }

        /// <summary>
        /// This function only adds Esri feature layers to the map.
        /// </summary>
        /// <param name="url">URL.</param>
        public static async Task LoadFeatureLayers(string url, string parentLayerName, EFEnums.LayerLoadType lyrLoadType, List<LayerDefinitionExpression> layerDefinitionExpressions)
        {
            // Check to see if layer already exists in map
            int layerCount = ApplicationManager.MainMap.OperationalLayers.Count();
            // The geodatabase is skipped when any operational feature layer already comes from the
            // same path, compared case-insensitively, so reloading a service does not duplicate
            // its layers.
            for (int i = 0; i < layerCount; i++)
            {
                Layer l = ApplicationManager.MainMap.OperationalLayers.ElementAt(i);

                if (l != null)
                {
                    if (l is FeatureLayer)
                    {
                        // The explicit cast assumes every operational feature layer is backed by a
                        // GeodatabaseFeatureTable; any other table type makes the cast throw.
                        if (((GeodatabaseFeatureTable)(l as FeatureLayer).FeatureTable).Geodatabase.Path.ToLower() == url.ToLower())
                            return;
                    }
                }
            }

            var myGeodatabase = await Geodatabase.OpenAsync(url);
            if (myGeodatabase != null)
            {
                // Get all the included feature layers
                var featTabs = myGeodatabase.GeodatabaseFeatureTables.ToList();

                // Iterate from highest order feature/table to lowest
                for (int i = featTabs.Count - 1; i >= 0; i--)
                {
                    // Adding layers in reverse table order means the first table in the
                    // geodatabase is added last, so it draws on top of the others.
                    var featTab = featTabs[i];
                    //Load the layer
                    var fl = new FeatureLayer(featTab)
                    {
                        RenderingMode = FeatureRenderingMode.Dynamic
                    };

                    await fl.LoadAsync();

                    if (fl.LoadStatus == LoadStatus.Loaded)
                    {
                        // Identify layers are registered and then hidden. Their Id encodes the
                        // parent layer name and initial visibility, for example Water|True, so the
                        // visibility tools can restore them.
                        if (lyrLoadType == EFEnums.LayerLoadType.IdentifyLayer)
                        {
                            ApplicationManager.IdentifiableLayers.Add(
                                    new IdentifiableLayer
                                    {
                                        ParentLayerName = parentLayerName,
                                        IdentifiableLayerName = fl.Name,
                                        InitialLayerVisibility = fl.IsVisible,
                                        ServiceLayerName = featTab.LayerInfo.ServiceLayerName
                                    });

                            //Ensure layer id using initial visibility as this is inherited from map service layer in the TOC
                            //This is needed to for visibility tool management
                            fl.Id = parentLayerName + "|" + fl.IsVisible.ToString();

                            //Ensure labels are enabled
                            fl.LabelsEnabled = true;

                            //Do not display on map, otherwise legend will populate with mulitple items
                            fl.IsVisible = false;
                        }

                        // Set layers definition query from properties define feature layer query expression
                        if (layerDefinitionExpressions != null)
                        {
                            foreach (var ldef in layerDefinitionExpressions)
                            {
                                // Only the first definition expression whose LayerName equals the
                                // service layer name, ignoring case, is applied.
                                if (ldef.LayerName.ToLower() == featTab.LayerInfo.ServiceLayerName.ToLower())
                                {
                                    fl.DefinitionExpression = ldef.DefinitionExpression;
                                    // Last() refers to the IdentifiableLayer added a few lines
                                    // earlier for this same layer; this relies on nothing else
                                    // adding to IdentifiableLayers between the two steps.
                                    if (lyrLoadType == EFEnums.LayerLoadType.IdentifyLayer)
                                        ApplicationManager.IdentifiableLayers.Last().DefinitionExpression = fl.DefinitionExpression;

                                    break;
                                }
                            }
                        }

                        // The add is posted to the main thread, so the loop continues loading the
                        // next table before this layer is actually in the map.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ApplicationManager.MainMap.OperationalLayers.Add(fl);
                        });
                    }
                    else if (fl.LoadStatus == LoadStatus.FailedToLoad)
                    {
                        await EFMessenger.warningMsg(fl.Name + " failed to load ..." + Environment.NewLine + fl.LoadError.Message + Environment.NewLine + fl.LoadError.StackTrace);
                    }
                }
            }
            else
            {
                await EFMessenger.warningMsg(parentLayerName + " layer cannot be added to the map because its geodatabase (" + url + ") cannot be loaded ...");
            }
        }

        /// <summary>
        /// Copies the operational layers of one map inside the service's mobile map package into
        /// the main map, tagging each copy with the service label as its Id and registering it as
        /// identifiable.
        /// </summary>
        public static async Task LoadMobileMapPackageMapLayers(MapService ms)
        {
            MobileMapPackage mmPkg;
            Map map;
            try
            {
                mmPkg = await ms.GetMobileMapPackageAsync(true);
                if (mmPkg != null)
                {
                    if (mmPkg.Maps.Count > 0)
                    {
                        // MobileMapPackageMapIndex is cast to int and used directly; an index
                        // beyond the package's maps throws and ends up in the warning handler
                        // below.
                        map = mmPkg.Maps[(int)ms.MobileMapPackageMapIndex];

                        //Maintain the reference scale
                        ApplicationManager.MainMapView.Map.ReferenceScale = map.ReferenceScale;

                        for (int i = 0; i < map.OperationalLayers.Count; i++)
                        {
                            // Clones are added instead of the package's own layers, which stay in
                            // the package map and keep serving as the source of definition
                            // expressions.
                            Layer lyr = map.OperationalLayers[i].Clone();

                            lyr.Id = ms.Label;
                            // A hidden service hides every cloned layer; a visible service keeps
                            // each layer's visibility from the package.
                            lyr.IsVisible = ms.Visible ? map.OperationalLayers[i].IsVisible : false;

                            if (lyr is FeatureLayer)
                            {
                                var fLyr = lyr as FeatureLayer;

                                //Ensure labels are enabled
                                fLyr.LabelsEnabled = true;
                                fLyr.RenderingMode = FeatureRenderingMode.Dynamic;
                                fLyr.DefinitionExpression = (map.OperationalLayers[i] as FeatureLayer).DefinitionExpression;

                                // The definition query is recorded under a key of Id, name and
                                // minimum scale, for example Electric|Poles|5000, so layers that
                                // share a name at different scales stay apart.
                                ApplicationManager.LayerDefinitionQueries[$"{lyr.Id}|{lyr.Name}|{lyr.MinScale}"] = (map.OperationalLayers[i] as FeatureLayer).DefinitionExpression;
                            }
                            else if (lyr is GroupLayer)
                            {
                                // Group layer clones are walked in parallel with their source
                                // groups so that nested feature layers get the same Id, labels and
                                // definition queries.
                                SetupLayersUnderGroupLayer((lyr as GroupLayer), map.OperationalLayers[i] as GroupLayer);
                            }

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                ApplicationManager.MainMapView.Map.OperationalLayers.Add(lyr);
                            });

                            ApplicationManager.IdentifiableLayers.Add(
                                new IdentifiableLayer
                                {
                                    ParentLayerName = ms.Label,
                                    IdentifiableLayerName = lyr.Name,
                                    InitialLayerVisibility = ms.Visible
                                });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including an invalid map index, becomes a warning. Layers added
                // before the failure stay in the map.
                await EFMessenger.warningMsg("Problem adding " + ms.Label + " to map.  Please report error to your BrameNex administrator ..." + System.Environment.NewLine + System.Environment.NewLine + e.Message);
            }
        }

        /// <summary>
        /// Walks a cloned group layer and its source together by child position, assuming the clone
        /// keeps the source's child order. Definition queries are copied by layer name, and Ids are
        /// propagated down, one recursion level per nested group.
        /// </summary>
        static void SetupLayersUnderGroupLayer(GroupLayer targetLayer, GroupLayer sourceLayer)
        {
            Dictionary<string, string> layerDefinitionQueries = new Dictionary<string, string>();
            List<List<GroupLayer>> nestedGroupLayerReferences = new List<List<GroupLayer>>();
            int groupLayerIndex = -1;

            // groupLayerIndex counts every source child, not only groups, so it stays aligned with
            // the target's child positions.
            foreach (Layer lyr in sourceLayer.Layers)
            {
                groupLayerIndex++;

                //Populate Layer definition queries under this group layer
                if (lyr is FeatureLayer)
                {
                    FeatureLayer featLyr = lyr as FeatureLayer;

                    var layerDefinitionQuery = featLyr.DefinitionExpression;

                    // Definition queries are keyed by layer name, so when two sibling feature
                    // layers share a name, the later one's query is applied to both.
                    if (!(string.IsNullOrEmpty(layerDefinitionQuery)))
                        layerDefinitionQueries[featLyr.Name] = layerDefinitionQuery;
                }
                else if (lyr is GroupLayer)
                {
                    GroupLayer groupLayerSourceFromGroupLayer = null;

                    try
                    {
                        // If the target has no child at this position, the exception is swallowed
                        // and the pair is skipped, so that nested group gets no further setup.
                        groupLayerSourceFromGroupLayer = targetLayer.Layers[groupLayerIndex] as GroupLayer;
                    }
                    catch (Exception) { }

                    if (groupLayerSourceFromGroupLayer != null)
                    {
                        List<GroupLayer> groupLayerReferences = new List<GroupLayer>();
                        // Each entry pairs the target group with its source group for the
                        // recursive loop below.
                        groupLayerReferences.Add(groupLayerSourceFromGroupLayer);
                        groupLayerReferences.Add(lyr as GroupLayer);

                        nestedGroupLayerReferences.Add(groupLayerReferences);
                    }
                }
            }

            //Setup target layer layers (e.g. layer definition queries)
            foreach (Layer lyr in targetLayer.Layers)
            {
                if (lyr is FeatureLayer)
                {
                    FeatureLayer featLyr = lyr as FeatureLayer;

                    featLyr.LabelsEnabled = true;

                    // Each feature layer takes its group's Id, which for a package layer is the
                    // service label set by LoadMobileMapPackageMapLayers.
                    featLyr.Id = targetLayer.Id;

                    if (layerDefinitionQueries.ContainsKey(featLyr.Name))
                    {
                        featLyr.DefinitionExpression = layerDefinitionQueries[featLyr.Name];
                        // Uses the same Id|Name|MinScale key format as the top-level package
                        // layers, so lookups treat nested and top-level layers alike.
                        ApplicationManager.LayerDefinitionQueries[$"{featLyr.Id}|{featLyr.Name}|{featLyr.MinScale}"] = layerDefinitionQueries[featLyr.Name];
                    }
                }

                if (lyr is GroupLayer)
                {
                    GroupLayer gl = lyr as GroupLayer;

                    gl.Id = targetLayer.Id;

                    if (gl.Layers.Any())
                    {
                        foreach (Layer nlyr in gl.Layers)
                        {
                            nlyr.Id = gl.Id;    //ID must match in case node is cleared ...
                        }
                    }
                }
            }

            // Each pair holds the target group first and the source group second, matching the
            // parameter order of this method.
            foreach (var gls in nestedGroupLayerReferences)
            {
                // Recursively call until all FeatureLayers have been updated ...
                SetupLayersUnderGroupLayer(gls[0], gls[1]);
            }
        }

        /// <summary>
        /// Produces a tree mirroring the operational layers, with group layers holding their
        /// children in SubLayers. Entries are identified by layer Id, not Name, so several entries
        /// can share one identifier.
        /// </summary>
        public static List<OperationalLayersVisibility> SaveOperationalLayerVisiblity()
        {
            var operationalLayersVisibilities = new List<OperationalLayersVisibility>();
            foreach (var layer in ApplicationManager.MainMapView.Map.OperationalLayers)
            {
                SaveLayer(operationalLayersVisibilities, layer);
            }
            return operationalLayersVisibilities;
        }

        /// <summary>
        /// A group adds its own entry and then recurses into its children's list; any other layer
        /// adds a flat entry. Group layers therefore never appear flattened at this level.
        /// </summary>
        static void SaveLayer(List<OperationalLayersVisibility> operationalLayersVisibilities, Layer layer)
        {
            if (layer is GroupLayer)
            {
                var groupLayer = layer as GroupLayer;
                var grpOpLayerVisibility = new OperationalLayersVisibility();
                grpOpLayerVisibility.LayerName = groupLayer.Id;
                grpOpLayerVisibility.IsVisible = groupLayer.IsVisible;
                operationalLayersVisibilities.Add(grpOpLayerVisibility);

                groupLayer.Layers.ForEach(l => SaveLayer(grpOpLayerVisibility.SubLayers, l));
                return;
            }

            var opLayerVisibility = new OperationalLayersVisibility();
            opLayerVisibility.LayerName = layer.Id;
            opLayerVisibility.IsVisible = layer.IsVisible;
            operationalLayersVisibilities.Add(opLayerVisibility);
        }

        #endregion Map Utilities

        #region Attribute Utilities

        /// <summary>
        /// new Uri throws on a malformed string before anything is opened.
        /// </summary>
        public static void LaunchUrl(string url)
        {
            Device.OpenUri(new System.Uri(url));
        }

        /// <summary>
        /// The action and data are joined by plain string concatenation with no escaping, so
        /// dataText must already be valid inside a URI.
        /// </summary>
        public static void LaunchUrlSchemeNative(string actionurl, string dataText)
        {
            Device.OpenUri(new System.Uri(actionurl + dataText));
        }

        public static void LaunchUrlScheme(string actionurl)
        {
            Device.OpenUri(new System.Uri(actionurl));
        }

        /// <summary>
        /// This method contains no await, so it runs synchronously and returns an already-completed
        /// task.
        /// </summary>
        public static async Task LaunchUrlScheme(string url,string cbText)
        {
            // String build the format needed based on action needed - open app, append things in here
            LaunchUrlSchemeNative(url, cbText);
        }

        /// <summary>
        /// Loads the table only when it has never been loaded. Then it matches name against each
        /// field's alias or name, ignoring case, and returns null when no field matches.
        /// </summary>
        public static async Task<FieldType?> GetFieldType(GeodatabaseFeatureTable gdbFeatureTable, string name)
        {
            if(gdbFeatureTable.LoadStatus == Esri.ArcGISRuntime.LoadStatus.NotLoaded)
                await gdbFeatureTable.LoadAsync();
            
            if(gdbFeatureTable.Fields != null)
            {
                foreach (Field f in gdbFeatureTable.Fields)
                {
                    if (f.Alias.ToUpper() == name.ToUpper() || f.Name.ToUpper() == name.ToUpper())
                        return f.FieldType;
                }
            }

            return null;
        }

        /// <summary>
        /// Same renaming as the layer-info overload, but keys with no matching field keep their
        /// original value here, including null, instead of being turned into an empty string.
        /// </summary>
        public static void SetAttributeKeysToAliasName(GeodatabaseFeatureTable gdbFeatureTable, Graphic graphic)
        {
            Dictionary<string, object> newAttributes = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> kvp in graphic.Attributes)
            {
                bool hasBeenAdded = false;

                foreach (Field f in gdbFeatureTable.Fields)
                {
                    if (f.Name.ToUpper() == kvp.Key.ToUpper() && !(newAttributes.ContainsKey(f.Alias)))
                    {
                        newAttributes.Add(f.Alias, kvp.Value != null ? kvp.Value : string.Empty);
                        hasBeenAdded = true;
                        break;
                    }
                }

                if (!(hasBeenAdded))
                {
                    newAttributes.Add(kvp.Key, kvp.Value);
                }
            }

            // Clear out graphic attributes and add in new ones
            graphic.Attributes.Clear();
            foreach (KeyValuePair<string, object> kvp in newAttributes)
            {
                graphic.Attributes.Add(kvp);
            }
        }

        /// <summary>
        /// Builds a value ready for a where clause. Example: a Guid value abc-1 becomes '{ABC-1}',
        /// and a text value O'Neil becomes 'O''Neil'. Other field types are returned unquoted. A
        /// key whose field cannot be found throws.
        /// </summary>
        public static async Task<string> GetAttributeKeyValue(GeodatabaseFeatureTable gdbFeatureTable,IDictionary<string, object> attributes,string key)
        {
            FieldType? fType = await GetFieldType(gdbFeatureTable, key);

            if (fType == null)
                throw new Exception("Could not find field type for " + key + " ...");

            string value = DictionaryCaseInsensitiveSearch(attributes, key).ToString();
            switch (fType)
            {
                // Values already containing a brace are assumed to be wrapped, so only bare GUIDs
                // get braces added before the whole string is upper-cased and quoted.
                case FieldType.Guid:
                    //Format for query : “column_name = ‘value’”
                    if (!value.Contains("{"))
                        value = "{" + value + "}"; //Add encapsulating brackets

                    value = "'" + value.ToUpper() + "'";     //Capitalize GUID
                    break;
                case FieldType.Text:
                    value = "'" + SanitizeTickInString(value) + "'";
                    break;
            }

            return value;
        }

        /// <summary>
        /// Despite the name, keys matching a field's column name are re-keyed to that field's alias
        /// in a new dictionary; the input is left unchanged. Date values are converted to local
        /// time, and nulls in matched fields become empty strings.
        /// </summary>
        public static Dictionary<string, object> SetAttributeKeysToColumnName(GeodatabaseFeatureTable gdbFeatureTable, Dictionary<string, object> dictionary)
        {
            Dictionary<string, object> newAttributes = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> attribute in dictionary)
            {
                bool hasBeenAdded = false;
                //Get the field by column name (if it exists)
                Esri.ArcGISRuntime.Data.Field columnField = gdbFeatureTable.Fields.FirstOrDefault(f => f.Name.ToUpper() == attribute.Key.ToUpper());
                if (columnField != null && !(newAttributes.ContainsKey(columnField.Alias)))
                {
                    if (columnField.FieldType != FieldType.Date)
                    {
                        newAttributes.Add(columnField.Alias, attribute.Value != null ? attribute.Value : string.Empty);
                    }
                    else
                    {
                        //Dates from the map server are set to GMT 0, meaning that there is no timezone offset
                        //They need to be the local/client timezone so generate a local date here if the attribute value is not null
                        if (attribute.Value != null)
                        {
                            // Date attributes are expected to be boxed DateTimeOffset values; any
                            // other type makes this cast throw.
                            DateTime dt = ((DateTimeOffset)attribute.Value).ToLocalDateTime();
                            newAttributes.Add(columnField.Alias, dt);
                        }
                        else
                        {
                            newAttributes.Add(columnField.Alias, string.Empty);
                        }
                    }

                    hasBeenAdded = true;
                }

                if (!(hasBeenAdded))
                {
                    newAttributes.Add(attribute.Key, attribute.Value);
                }
            }

            return newAttributes;
        }

        /// <summary>
        /// Matches keys against field aliases, ignoring case, and re-keys them with the alias's
        /// exact casing. Unlike the geodatabase overload, it rewrites the caller's dictionary in
        /// place.
        /// </summary>
        public static void SetAttributeKeysToColumnName(ServiceFeatureTable serviceFeatureTable, Dictionary<string, object> dictionary)
        {
            Dictionary<string, object> newAttributes = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> attribute in dictionary)
            {
                bool hasBeenAdded = false;

                foreach (Field f in serviceFeatureTable.Fields)
                {
                    if (f.Alias.ToUpper() == attribute.Key.ToUpper() && !(newAttributes.ContainsKey(f.Alias)))
                    {
                        newAttributes.Add(f.Alias, attribute.Value != null ? attribute.Value : string.Empty);
                        hasBeenAdded = true;
                        break;
                    }
                }

                if (!(hasBeenAdded))
                {
                    newAttributes.Add(attribute.Key, attribute.Value);
                }
            }

            // The caller's dictionary is cleared and refilled, so any reference to it sees the
            // re-keyed entries.
            dictionary.Clear();
            foreach (KeyValuePair<string, object> kvp in newAttributes)
            {
                dictionary.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Searches the configured mappings by geodatabase type, then table name, then column name,
        /// all ignoring case, and returns the actual column name. A missing mapping at any level
        /// throws.
        /// </summary>
        public static string MapGeodatabaseColumn(string geodatabaseType, string layerName, string columnName)
        {
            foreach (GeodatabaseMapping gcm in ConfigManager.GeodatabaseColumnMappings.Geodatabases)
            {
                if (gcm.Type.ToUpper() == geodatabaseType.ToUpper())
                {
                    foreach (GeodatabaseTable gt in gcm.GeodatabaseTables)
                    {
                        if (gt.Name.ToUpper() == layerName.ToUpper())
                        {
                            foreach (GeodatabaseColumnMapping gcMap in gt.GeodatabaseColumnMappings)
                            {
                                if (gcMap.ColumnName.ToUpper() == columnName.ToUpper())
                                    return gcMap.ActualColumnName;
                            }
                        }
                    }
                }
            }

            throw new Exception("Unmapped geodatabase column " + columnName + " in layer '" + layerName + "' for " + geodatabaseType + " ...");
        }

        /// <summary>
        /// Returns the service layer name of the first feature layer found for the feature class,
        /// or an empty string when none is found.
        /// </summary>
        public static string MapFeatureClassNameToLayerName(string featureClassName)
        {
            foreach (Layer l in GetMapLayersByFeatureClassName(featureClassName))
            {
                if (l != null)
                {
                    if (l is FeatureLayer)
                        return ((l as FeatureLayer).FeatureTable as GeodatabaseFeatureTable).LayerInfo.ServiceLayerName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects the Name of every layer whose service layer name or table name matches,
        /// descending into group layers that do not themselves match.
        /// </summary>
        public static List<string> MapLayerNameToFeatureClassNames(string layerName)
        {
            // Due to nested layers with duplicate feature classes possibility, need to recurse through to check for all occurances

            List<string> fcNames = new List<string>();
            foreach (Layer ml in ApplicationManager.MainMapView.Map.AllLayers)
            {
                if (MapLayerNameToFeatureClassMatch(layerName, ml))
                {
                    fcNames.Add(ml.Name);
                }
                else if (ml is GroupLayer)
                {
                    var groupLayer = ml as GroupLayer;

                    AddFeatureClassNames(layerName, groupLayer.Layers, fcNames);
                }
            }

            return fcNames;
        }

        /// <summary>
        /// Recursive helper that appends matching layer names from a group's children into the
        /// shared result list.
        /// </summary>
        static void AddFeatureClassNames(string layerName, LayerCollection layers, List<string> featureClassNames)
        {
            foreach (Layer layer in layers)
            {
                if (MapLayerNameToFeatureClassMatch(layerName, layer))
                {
                    featureClassNames.Add(layer.Name);
                }
                else if (layer is GroupLayer)
                {
                    var groupLayer = layer as GroupLayer;

                    AddFeatureClassNames(layerName, groupLayer.Layers, featureClassNames);
                }
            }
        }

        /// <summary>
        /// Non-feature layers never match. Feature layers must be backed by a
        /// GeodatabaseFeatureTable, or the explicit cast throws.
        /// </summary>
        static bool MapLayerNameToFeatureClassMatch(string layerName, Layer layer)
        {
            if (layer is FeatureLayer)
            {
                GeodatabaseFeatureTable geodatabaseFeatureTable = (GeodatabaseFeatureTable)(layer as FeatureLayer).FeatureTable;

                // Match service layer name ...
                if (geodatabaseFeatureTable.LayerInfo.ServiceLayerName.ToLower() == layerName.ToLower())
                {
                    return true;
                }
                // Match table name ...
                else if (geodatabaseFeatureTable.TableName.ToLower() == layerName.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on service layer name first and then on table name, ignoring case; a layer is
        /// added at most once because the checks are exclusive.
        /// </summary>
        public static List<Layer> GetMapLayersByFeatureClassName(string fcName)
        {
            // Runtime 100.3.0 issue: Loads of tables remain in MapView, while returning null for single tables called within.
            // (Footprint not exist error in file geodatabase). Opening similar tables in ArcMap leaves the mxd file uncorrupted.
            // Issue only exists when geodatabase is locked after importing

            List<Layer> fcmLayers = new List<Layer>();

            try
            {
                foreach (FeatureLayer l in ApplicationManager.GetAllMapFeatureLayers())
                {
                    GeodatabaseFeatureTable geodatabaseFeatureTable = (GeodatabaseFeatureTable)l.FeatureTable;

                    // Match service layer name ...
                    if (geodatabaseFeatureTable.LayerInfo.ServiceLayerName.ToLower() == fcName.ToLower())
                    {
                        fcmLayers.Add(l);
                    }
                    // Match table name ...
                    else if (geodatabaseFeatureTable.TableName.ToLower() == fcName.ToLower())
                    {
                        fcmLayers.Add(l);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while iterating is logged, and the layers matched so far are still
                // returned.
                nlogLogger.Error(e, e.Message);
            }

            return fcmLayers;
        }

        #endregion Attribute Utilities

        #region Misc Utilites

        /// <summary>
        /// The stream must be seekable. It is rewound to the start first, so the whole content is
        /// copied no matter where it was positioned.
        /// </summary>
        public static byte[] ReadByteArrayFromStream(Stream stream)
        {
            stream.Position = 0;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        public static Esri.ArcGISRuntime.UI.GraphicsOverlay GetToolGraphicsLayer(string grLyrName)
        {
            return GetToolGraphicsLayer(grLyrName, GraphicsRenderingMode.Dynamic);
        }

        /// <summary>
        /// Returns the overlay with the given id, creating and adding one with the requested
        /// rendering mode when the lookup yields null. The rendering mode applies only when a new
        /// overlay is created.
        /// </summary>
        public static Esri.ArcGISRuntime.UI.GraphicsOverlay GetToolGraphicsLayer(string grLyrName, GraphicsRenderingMode graphicsRenderingMode)
        {
            Esri.ArcGISRuntime.UI.GraphicsOverlay retGrLayer = ApplicationManager.MainMapView.GraphicsOverlays[grLyrName];
            Esri.ArcGISRuntime.UI.GraphicsOverlay gl = null;

            if (retGrLayer == null)
            {
                gl = new Esri.ArcGISRuntime.UI.GraphicsOverlay
                {
                    Id = grLyrName,
                    RenderingMode = graphicsRenderingMode
                };
                ApplicationManager.MainMapView.GraphicsOverlays.Add(gl);
            }
            else
            {
                gl = retGrLayer;
            }

            return gl;
        }

        /// <summary>
        /// Determines mime type of attachment based on file extension ...
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            string mimeType = string.Empty;

            switch (extension.ToLower())
            {
                case ".doc":
                case ".docx":
                    mimeType = "application/msword";
                    break;
                case ".pdf":
                    mimeType = "application/pdf";
                    break;
                case ".xls":
                case ".xlsx":
                    mimeType = "application/vnd.ms-excel";
                    break;
                case ".jpg":
                case ".jpeg":
                    mimeType = "image/jpeg";
                    break;
                case ".txt":
                    mimeType = "text/plain";
                    break;
                case ".tif":
                case ".tiff":
                    mimeType = "image/tiff";
                    break;
                case ".png":
                    mimeType = "image/png";
                    break;
                case ".bmp":
                    mimeType = "image/bmp";
                    break;
                default:
                    mimeType = "*/*";
                    break;
            }

            return mimeType;
        }

        /// <summary>
        /// The second collection reclaims objects whose finalizers ran during
        /// WaitForPendingFinalizers.
        /// </summary>
        public static void ForceGarbageCollection()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect(); //Force the finalizers to be called ...
        }

        /// <summary>
        /// Removes every digit and colon anywhere in the name, not only at the start; for example,
        /// 1:5000Parcels becomes Parcels and Zone2 becomes Zone.
        /// </summary>
        public static string StripLayersScalePrefix(string layerName)
        {
            return Regex.Replace(layerName, @"[\d:]", string.Empty);
        }

        /// <summary>
        /// Produces #AARRGGBB with alpha first; for example, opaque red (R 1, G 0, B 0, A 1)
        /// becomes #FFFF0000. Components are truncated, not rounded, when scaled to 0 to 255.
        /// </summary>
        public static string ConvertXamarinFormsColorToHex(Xamarin.Forms.Color color)
        {
            int red = (int)(color.R * 255);
            int green = (int)(color.G * 255);
            int blue = (int)(color.B * 255);
            int alpha = (int)(color.A * 255);
            return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", alpha, red, green, blue);
        }

        /// <summary>
        /// Masking with 0xFFFFFF drops the alpha byte, so the result is always #RRGGBB; for
        /// example, opaque magenta gives #FF00FF.
        /// </summary>
        public static string ConvertSystemColorToHex(System.Drawing.Color c)
        {
            return String.Format("#{0:X6}", (c.ToArgb() & 0xFFFFFF));
        }

        /// <summary>
        /// The first three hex pairs are parsed as the red, green and blue bytes. A six-digit value
        /// such as #FF8800 gives the opaque colour 255, 136, 0; fewer than six digits makes
        /// Substring throw.
        /// </summary>
        public static System.Drawing.Color GetColorFromHex(string hex)
        {
            // Remove # if present
            hex = hex.Replace("#", string.Empty);

            byte r = (byte)Convert.ToUInt32(hex.Substring(0, 2), 16);
            byte g = (byte)Convert.ToUInt32(hex.Substring(2, 2), 16);
            byte b = (byte)Convert.ToUInt32(hex.Substring(4, 2), 16);

            // Hex length can be either 6 or 8 - 8 is read as ARGB
            if (hex.Length == 8)
            {
                byte a = (byte)Convert.ToUInt32(hex.Substring(6, 2), 16);
                // For eight digits, the four parsed bytes are passed to FromArgb in the order they
                // were read.
                return System.Drawing.Color.FromArgb(r, g, b, a);
            }

            // Else assume RGB
            return System.Drawing.Color.FromArgb(r, g, b);
        }

        public static string GetPortalGroupId()
        {
            return ApplicationManager.SelectedPortalGroupId;
        }

        /// <summary>
        /// Creates &lt;initialPath&gt;/&lt;portal group id&gt;/&lt;lower-case user name&gt; and a
        /// temp folder inside it when they are missing, then returns the user folder, not the temp
        /// folder.
        /// </summary>
        public static string CreatePortalGroupSubdirectory(string initialPath)
        {
            string newPath = Path.Combine(initialPath, GetPortalGroupId());

            newPath = Path.Combine(newPath, ApplicationManager.SessionManager.UserName.ToLower());

            if (!Directory.Exists(newPath))
                Directory.CreateDirectory(newPath);

            string tempPath = Path.Combine(newPath, "temp");
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);

            return newPath;
        }

        #endregion Misc Utilites

        #region Tool Specific Helpers

        /// <summary>
        /// Only the first service whose label matches, ignoring case, is searched. Relationships
        /// are returned where the layer is either the origin or the destination class.
        /// </summary>
        public static List<EFRelationship> GetRelationships(string mapServiceName, string layerName)
        {
            List<EFRelationship> efRelationships = new List<EFRelationship>();

            foreach (MapService ms in ConfigManager.OperationalLayers)
            {
                if (mapServiceName.ToLower() == ms.Label.ToLower())
                {
                    foreach (EFRelationship r in ms.Relationships)
                    {
                        if (r.OriginClass.ToLower() == layerName.ToLower() || r.DestinationClass.ToLower() == layerName.ToLower())
                        {
                            efRelationships.Add(r);
                        }
                    }
                    break;  //Don't need to loop any more ...
                }
            }

            return efRelationships;
        }

        /// <summary>
        /// Two items count as equal when ObjectID and LayerName both match; the layer name
        /// comparison is case-sensitive.
        /// </summary>
        public static bool HierarchicalResultItemExistsInList(List<EFHierarchicalResultItem> hriList, EFHierarchicalResultItem hri)
        {
            foreach (EFHierarchicalResultItem lhri in hriList)
            {
                if (lhri.ObjectID == hri.ObjectID && lhri.LayerName == hri.LayerName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no configured click URL has the given name, compared ignoring case.
        /// </summary>
        public static ClickUrl GetClickUrl(string name)
        {
            return ConfigManager.ClickIntegrationToolSettings.ClickUrls.FirstOrDefault(c => c.Name.ToUpper() == name.ToUpper());
        }

        #endregion Tool Specific Helpers

        #region SubTypes and Domains

        // Gets the display field name from the feature layer info. If the display field name
        // is not present in the field names from the actual featuretable, we need to get
        // the display field name. (Could happen based on the geodatabase).
        public static string SafeGetDisplayFieldName(ArcGISFeatureLayerInfo layerInfo, FeatureTable aTable)
        {
            List<string> actualFieldNames = new List<string>();
            string displayFieldName = layerInfo.DisplayFieldName;
            char[] sep = new char[] { '.' };
            string displayItems = null;

            foreach (Field f in aTable.Fields)
            {
                actualFieldNames.Add(f.Name);
            }

            // When the configured display field is missing from the table, the last dot-separated
            // part is tried ignoring case; for example, dbo.Parcels.OWNER is tried as OWNER. A
            // null display field name is returned unchanged.
            if (displayFieldName != null && !(actualFieldNames.Contains(displayFieldName)))
            {
                string[] displayaArray = displayFieldName.Split(sep);
                displayItems = displayaArray[displayaArray.Length - 1];

                displayFieldName = null;
                foreach (String fieldName in actualFieldNames)
                {
                    if (fieldName.ToUpper().Equals(displayItems.ToUpper()))
                    {
                        displayFieldName = fieldName;
                        break;
                    }
                }

                // If even that part matches no field, the table's first field is used; a table
                // with no fields yields null.
                if (displayFieldName == null)
                {
                    foreach (String fieldName in actualFieldNames)
                    {
                        displayFieldName = fieldName;
                        break;
                    }
                }
            }
            return displayFieldName;
        }

        /// <summary>
        /// Replaces the subtype field's code with the matching subtype name, in place. Any failure,
        /// including a table that is not a GeodatabaseFeatureTable, is swallowed and leaves the
        /// attributes as they were.
        /// </summary>
        public static void DecodeSubTypes(FeatureTable featureTable, Dictionary<string, object> attributes)
        {
            try
            {
                GeodatabaseFeatureTable geodatabaseFeatureTable = (GeodatabaseFeatureTable)featureTable;
                if (!(string.IsNullOrEmpty(geodatabaseFeatureTable.SubtypeField)))
                {
                    string subTypeKey = geodatabaseFeatureTable.SubtypeField.ToLower();
                    string actualSubTypeKey = null;
                    object subTypeValue = null;

                    // The subtype field is found by a case-insensitive key match, and the caller's
                    // original key casing is kept when the value is replaced.
                    foreach (string attKey in attributes.Keys)
                    {
                        if (attKey.ToLower().Equals(subTypeKey))
                        {
                            actualSubTypeKey = attKey;
                            subTypeValue = attributes[attKey];
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(actualSubTypeKey) && subTypeValue != null && geodatabaseFeatureTable.FeatureSubtypes != null)
                    {
                        // Codes and values are compared as formatted strings, so a boxed short 3
                        // and an int 3 both match a subtype code of 3.
                        string subTypeValueString = string.Format("{0}", subTypeValue);

                        foreach (var fs in geodatabaseFeatureTable.FeatureSubtypes)
                        {
                            if (subTypeValueString.Equals(string.Format("{0}", fs.Code)))
                            {
                                attributes[actualSubTypeKey] = fs.Name;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// For each table field present under its alias or name, a subtype-specific coded domain is
        /// applied first and then the field's own coded domain. Values are replaced with coded
        /// names in place.
        /// </summary>
        public static void DecodeCodedValues(FeatureTable featureTable, Dictionary<string, object> attributes)
        {
            foreach (var field in featureTable.Fields)
            {
                string actualFieldKey = string.Empty;
                if (attributes.ContainsKey(field.Alias))
                {
                    actualFieldKey = field.Alias;
                }
                else if (attributes.ContainsKey(field.Name))
                {
                    actualFieldKey = field.Name;
                }
                else
                {
                    continue;
                }
                // The explicit cast requires an ArcGISFeatureTable; any other feature table type
                // throws here.
                ArcGISFeatureTable geodatabaseFeatureTable = (ArcGISFeatureTable)featureTable;
                if (geodatabaseFeatureTable.FeatureSubtypes != null && !(string.IsNullOrEmpty(geodatabaseFeatureTable.SubtypeField)) &&
                        attributes[actualFieldKey] != null)
                {
                    string subTypeFieldKey = geodatabaseFeatureTable.SubtypeField.ToUpper();

                    // The subtype field key is looked up in upper case and its value is compared
                    // with subtype names. This lookup depends on DecodeSubTypes having already
                    // replaced the subtype code with its name under an upper-case key.
                    if (attributes.ContainsKey(subTypeFieldKey))
                    {
                        string subTypeFieldValue = attributes[subTypeFieldKey].ToString();
                        var fsDomain = (from subtypeArr in geodatabaseFeatureTable.FeatureSubtypes
                                        where (subtypeArr.Name == subTypeFieldValue)
                                        from domain in subtypeArr.Domains
                                        where (domain.Key == field.Name)
                                        select domain.Value).FirstOrDefault() as CodedValueDomain;

                        if (fsDomain != null)
                        {
                            string code = attributes[actualFieldKey].ToString();
                            // A code that is not in the subtype's domain is replaced with an empty
                            // string instead of being kept.
                            attributes[actualFieldKey] = fsDomain.CodedValues.FirstOrDefault(c => c.Code.ToString().Equals(code))?.Name ?? string.Empty;
                        }
                    }
                }
                // This runs on the value that the subtype step may already have decoded, so a
                // value replaced with a name usually finds no code match here and stays as it is.
                if (field.Domain != null && field.Domain is CodedValueDomain &&
                        attributes[actualFieldKey] != null)
                {
                    string code = attributes[actualFieldKey].ToString();
                    foreach (var codedValue in (field.Domain as CodedValueDomain).CodedValues)
                    {
                        if (codedValue.Code.ToString().Equals(code))
                        {
                            attributes[actualFieldKey] = codedValue.Name;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Codes are compared with object.Equals, so the boxed types must agree; a short 1 does not
        /// equal an int 1. Returns null when no code matches.
        /// </summary>
        public static object GetDomainValueFromCode(Domain fieldDomain, object code)
        {
            foreach (CodedValue cv in (fieldDomain as CodedValueDomain).CodedValues)
            {
                if (cv.Code.Equals(code))
                    return cv.Name;
            }

            return null;
        }

        #endregion SubTypes and Domains

        #region Geodatabase utilities

        /// <summary>
        /// Copies attributes in the table's field order, matching by alias or by name ignoring
        /// case. Attributes that match no field are dropped, and a null table yields an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> SetAttributeOrderToMxdOrder(GeodatabaseFeatureTable geodatabaseFeatureTable, IDictionary<string, object> attributes,bool usesAlias)
        {
            Dictionary<string, object> newAttributes = new Dictionary<string, object>();

            if (geodatabaseFeatureTable != null)
            {
                try
                {
                    foreach (Field fieldInfo in geodatabaseFeatureTable.Fields)
                    {
                        var att = attributes.FirstOrDefault(k => k.Key.ToLower() == (usesAlias ? fieldInfo.Alias.ToLower() : fieldInfo.Name.ToLower()));
                        if (!att.Equals(default(KeyValuePair<string, object>)))
                        {
                            newAttributes.Add(att.Key, att.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any error, the whole input is copied unreordered so callers still get
                    // every attribute.
                    nlogLogger.Error(ex, ex.Message);

                    //Fallback
                    newAttributes = new Dictionary<string, object>(attributes);
                }
            }

            return newAttributes;
        }

        #endregion Geodatabase utilities

        /// <summary>
        /// When the table name is configured, the listed fields come first in configured order,
        /// followed by the rest in their original order. Example: attributes A, B, C with
        /// configured order C, A are inserted as C, A, B.
        /// </summary>
        public static Dictionary<string, object> CustomFieldTablesOrdering(string incomingTablename, IDictionary<string, object> attributes)
        {
            var newAttributes = new Dictionary<string, object>(attributes);
            var customTableList = ConfigManager.GeneralAppSettings.CustomOrderTables;
            if (customTableList.Any())
            {
                var tableName = incomingTablename.ToLower();
                var customTable = customTableList.FirstOrDefault(l => l.TableName.ToLower() == tableName);
                if (customTable != null)
                {
                    // pendingFields refers to the caller's dictionary, so each moved entry is also
                    // removed from the caller's attributes; afterwards the caller's dictionary
                    // holds only the unlisted fields.
                    var pendingFields = attributes;
                    newAttributes.Clear();
                    foreach (var reorderField in customTable.Fields)
                    {
                        var att = pendingFields.FirstOrDefault(k => k.Key.ToLower() == reorderField.ToLower());
                        if (!att.Equals(default(KeyValuePair<string, object>)))
                        {
                            pendingFields.Remove(att);
                            newAttributes.Add(att.Key, att.Value);
                        }
                    }
                    foreach (var att in pendingFields)
                    {
                        newAttributes.Add(att.Key, att.Value);
                    }
                }
            }
            return newAttributes;
        }

        /// <summary>
        /// Same reordering as CustomFieldTablesOrdering, keyed by layer name from the custom order
        /// layers, with the same removal of moved entries from the caller's dictionary.
        /// </summary>
        public static Dictionary<string, object> CustomFieldOrdering(string incomingLayername, IDictionary<string, object> attributes)
        {
            var newAttributes = new Dictionary<string, object>(attributes);
            var customOrderlayers = ConfigManager.GeneralAppSettings.CustomOrderLayers;
            if (customOrderlayers.Any())
            {
                var layerName = incomingLayername.ToLower();
                var layer = customOrderlayers.FirstOrDefault(l => l.LayerName.ToLower() == layerName);
                if (layer != null)
                {
                    var pendingFields = attributes;
                    newAttributes.Clear();
                    foreach (var reorderField in layer.Fields)
                    {
                        var att = pendingFields.FirstOrDefault(k => k.Key.ToLower() == reorderField.ToLower());
                        if (!att.Equals(default(KeyValuePair<string, object>)))
                        {
                            pendingFields.Remove(att);
                            newAttributes.Add(att.Key, att.Value);
                        }
                    }
                    foreach (var att in pendingFields)
                    {
                        newAttributes.Add(att.Key, att.Value);
                    }
                }
            }
            return newAttributes;
        }

        /// <summary>
        /// Add throws on a duplicate key, so the target graphic must not already hold any of the
        /// source's attribute names.
        /// </summary>
        public static void CopyGraphicAttributesToNewGraphic(Graphic oldGr, Graphic newGr)
        {
            // Copy all attributes from select graphic features to new graphic ...
            foreach (KeyValuePair<string, object> kvp in oldGr.Attributes)
            {
                newGr.Attributes.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Only fields the target table reports as editable are copied; the others keep the values
        /// the new feature was created with.
        /// </summary>
        public static void CopyFeatureAttributeValuesToNewFeature(Feature oldFeat, Feature newFeat)
        {
            // Copy all attributes from select graphic features to new graphic ...
            foreach (KeyValuePair<string, object> kvp in oldFeat.Attributes)
            {
                Field field = newFeat.FeatureTable.GetField(kvp.Key);
                if (field.IsEditable)
                {
                    newFeat.SetAttributeValue(field, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Adds one pending row, with STATUS 1 and the creation time, to the outbound queue table,
        /// unless a matching move or complete record has already been queued since the last sync.
        /// </summary>
        public static async Task CreateOutboundRecord(GeodatabaseFeatureTable outboundQueueGeodatabaseFeatureTable, Guid epochWorkGlobalID, string changeType, Guid changeRecordGlobalID)
        {
            if (await OutboundRecordAlreadyExists(outboundQueueGeodatabaseFeatureTable, changeType, changeRecordGlobalID))
            {
                // Skip adding a new one ....
                return;
            }
            else
            {
                var outboundFeature = outboundQueueGeodatabaseFeatureTable.CreateFeature();

                outboundFeature.Attributes["EPOCH_WORK_GLOBALID"] = epochWorkGlobalID;
                outboundFeature.Attributes["CHANGE_TYPE"] = changeType;
                outboundFeature.Attributes["CHANGE_RECORD_GLOBALID"] = changeRecordGlobalID;
                outboundFeature.Attributes["CREATION_DATE"] = DateTime.Now.ToServerDateTime();  //Times are now stored as 0 offset from GMT for all servers
                outboundFeature.Attributes["STATUS"] = "1";

                await outboundQueueGeodatabaseFeatureTable.AddFeatureAsync(outboundFeature);
            }
        }

        private static async Task<bool> OutboundRecordAlreadyExists(GeodatabaseFeatureTable outboundQueueGeodatabaseFeatureTable, string changeType, Guid changeRecordGlobalID)
        {
            // DateTime.MinValue is used when no sync has been recorded for the selected portal
            // group, so every earlier matching record counts as a duplicate.
            var lastSyncDate = Preferences.Get(ApplicationManager.SelectedPortalGroupId + "-" + LastSyncDateKey, DateTime.MinValue);

            switch (changeType)
            {
                // Only these three change types are checked. Creates, deletes and every other type
                // return false, so a new outbound row is always added for them.
                case ChangeTypeWorkPointMove:
                case ChangeTypeWorkPointComplete:
                case ChangeTypeWorkLineComplete:
                    // Only do queries for certain edits, i.e. not line/point/polygon create ...
                    QueryParameters qpe = new QueryParameters
                    {
                        WhereClause = "CHANGE_RECORD_GLOBALID = '{" + changeRecordGlobalID.ToString().ToUpper() + "}' AND CHANGE_TYPE = '" + changeType + "' AND DATETIME(CREATION_DATE) > DATETIME('" + lastSyncDate.ToServerDateTime().ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "')",
                        ReturnGeometry = false,
                        MaxFeatures = 1
                    };

                    // There is already at least 1 outbound edit
                    if ((await outboundQueueGeodatabaseFeatureTable.QueryFeaturesAsync(qpe)).Any())
                    {
                        return true;
                    }
                    break;
                    // Geometry not important for creates, since can drag a point around before offline distribution submittal
            }

            return false;
        }

        /// <summary>
        /// Returns true immediately when the permission is already granted. After a request, any
        /// result other than Denied or Disabled counts as granted, and a result missing from the
        /// map counts as refused.
        /// </summary>
        public static async Task<bool> RequestPermission(Permission permission)
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(permission);
            if (status == PermissionStatus.Granted)
                return true;

            var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { permission });
            if (results.ContainsKey(permission))
            {
                status = results[permission];
                if (status == PermissionStatus.Denied || status == PermissionStatus.Disabled)
                    return false;
                else
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sends a blocking HEAD request and returns its Content-Length. The result is -1 when the
        /// header is missing or not a number, and request failures propagate to the caller.
        /// </summary>
        public static long GetFileSize(string url, NetworkCredential netCred = null)
        {
            long result = -1;

            WebRequest req = WebRequest.Create(url);

            if (netCred != null)
                req.Credentials = netCred;

            req.Method = "HEAD";

            using (WebResponse resp = req.GetResponse())
            {
                long ContentLength;
                if (long.TryParse(resp.Headers.Get("Content-Length"), out ContentLength))
                    result = ContentLength;
            }

            return result;
        }

        /// <summary>
        /// Despite the name, digits also pass: the result is true when every character is a letter
        /// or digit, and false for null or empty input.
        /// </summary>
        public static bool IsAllLetters(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            foreach (char ch in s)
            {
                if (!char.IsLetterOrDigit(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Advances the last character and upper-cases the result; for example, AB becomes AC and
        /// an empty or null string gives A.
        /// </summary>
        public static string IncrementLetter(string s)
        {
            if (s == null || s.Length == 0)
            {
                return "A";
            }

            // split into 1st part char and 2nd part char
            char c = s[s.Length - 1];
            string s1 = s.Substring(0, s.Length - 1).ToUpper();

            // A last character at or above Z in character order, which includes every lower-case
            // letter, makes the whole result just Z.
            if (c < 'Z') // is not "CZ" or "9Z"
            {
                // next letter
                c++;
                return (s1 + c.ToString()).ToUpper();
            }
            else
            {
                return "Z";
            }
        }

        /// <summary>
        /// Names must match exactly, including case; any unrecognised value falls back to feet.
        /// </summary>
        public static LinearUnit GetLinearUnit(string unit)
        {
            LinearUnit lu = LinearUnits.Feet;

            switch (unit)
            {
                case "Millimeters":
                    lu = LinearUnits.Millimeters;
                    break;
                case "Centimeters":
                    lu = LinearUnits.Centimeters;
                    break;
                case "Meters":
                    lu = LinearUnits.Meters;
                    break;
                case "Kilometers":
                    lu = LinearUnits.Kilometers;
                    break;
                case "Inches":
                    lu = LinearUnits.Inches;
                    break;
                case "Feet":
                    lu = LinearUnits.Feet;
                    break;
                case "Yards":
                    lu = LinearUnits.Yards;
                    break;
                case "Miles":
                    lu = LinearUnits.Miles;
                    break;
                case "NauticalMiles":
                    lu = LinearUnits.NauticalMiles;
                    break;
            }

            return lu;
        }

        /// <summary>
        /// Tries the Xamarin.Essentials share sheet first. The return value reports only whether
        /// sharing succeeded, so it stays false even when the platform open fallback runs.
        /// </summary>
        public static async Task<bool> LaunchFile(string fileName, string title, bool tryOtherMeans = false)
        {
            bool shared = false;
            try
            {
                await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest
                {
                    Title = title,
                    File = new ShareFile(fileName)
                });

                shared = true;
            }
            catch
            {
                //Do nothing - Xamarin forms may not support the opening of the file/file type
            }

            // The fallback runs only when sharing threw and the caller asked for it; if no
            // IOpenFile implementation is registered, nothing happens.
            if (!shared & tryOtherMeans)
            {
                //Use os specific method ...
                var theDep = DependencyService.Get<IOpenFile>();
                if (theDep != null)
                    theDep.OpenAFile(fileName);
            }

            return shared;
        }

        //Note this should only be used by handheld so that it is "android" compatible
        public static void TextToSpeech(string text)
        {
            // The text-to-speech service is resolved once and cached in the static field for later
            // calls.
            if (TTSPlayer == null)
            {
                TTSPlayer = DependencyService.Get<ITextToSpeech>();
            }
            TTSPlayer.Speak(text);
        }

        static ITextToSpeech TTSPlayer;

        /// <summary>
        /// Returns true when no IDeviceStats implementation is registered. Otherwise the file must
        /// be strictly smaller than the free internal storage.
        /// </summary>
        public static bool IsEnoughSpaceForFileCopy(string file)
        {
            var diStats = DependencyService.Get<IDeviceStats>();
            if (diStats != null)
            {
                // Get available space on internal storage - rather than physical internal, since external could be all full
                long fSize = diStats.FreeInternalStorage;

                // A missing source file has size 0, so it passes unless the free space reported is
                // zero or less.
                if (EFUtils.GetLocalFileSize(file) >= fSize)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns 0 for a path that does not exist instead of throwing.
        /// </summary>
        public static long GetLocalFileSize(string filePath)
        {
            if (!(File.Exists(filePath)))
                return 0;

            FileInfo fi = (FileInfo)new FileInfo(filePath);
            return fi.Length;
        }

        #endregion Misc Utilites
    }
}
