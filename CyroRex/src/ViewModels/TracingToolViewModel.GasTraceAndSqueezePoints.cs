/*
 * Traces a gas network inside squeeze zones and manages the squeeze and open-valve points that
 * bound that trace. GasTrace gathers zone features and sorts them into point, valve and line lists
 * by feature class code. It then collects bounding device locations named in the config, cuts the
 * zone geometry at the start point, bounding points and squeeze points, and trims from the start
 * point. Recursive helpers split polylines at a point and group parts, either by geometric
 * touching or by shared endpoints that stop at squeezes and at bounding devices with no open
 * valve. Tap handlers let the user pick squeeze or open-valve assets on the map, and the remove
 * methods swap in a handler that clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Xamarin.Forms;
using System.Threading.Tasks;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.Components;
using CyroRex.Views;
using CyroRex.Events;
using static CyroRex.Components.EFEnums;
using Esri.ArcGISRuntime;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        // ********* Methods *********
        private async Task<List<Feature>> GasTrace(String traceOption)
        {
            // Four buckets are filled from the zone features below; which ones are returned
            // depends on traceOption.
            List<Feature> pointFeaturesInZones = new List<Feature>();
            List<Feature> valveFeaturesInZones = new List<Feature>();
            List<Feature> lineFeaturesInZones = new List<Feature>();
            List<Feature> allGasFeaturesInZones = new List<Feature>();

            // Query feature table 
            var pointValveFeatureClassCodes = await zoneGDBCache.GetFeatureTableOrFeatureClass("EF_FEATURE_CLASS_CODE").QueryFeaturesAsync(new QueryParameters() { MaxFeatures = 0 });
            // Point codes are every class whose name does not contain "pipe", compared in lower
            // case, so valve classes are point classes too unless their name also contains "pipe".
            var pointFeaturesCodes = pointValveFeatureClassCodes.Where(f => !f.Attributes["FEATURE_CLASS_NAME"].ToString().ToLower().Contains("pipe")).Select(f => f.Attributes["FEATURE_CLASS_CODE"]).Distinct().ToList();
            // Valve codes are a subset of the class codes, picked by "valve" in the name, so one
            // device feature can land in both the point and valve lists.
            var valveFeaturesCodes = pointValveFeatureClassCodes.Where(f => f.Attributes["FEATURE_CLASS_NAME"].ToString().ToLower().Contains("valve")).Select(f => f.Attributes["FEATURE_CLASS_CODE"]).Distinct().ToList();


            // Loop over each squeeze zones and get features in zones
            foreach (var zone in m_zones)
            {
                // Each zone appends into the shared list, so a feature found in two zones may
                // appear twice.
                await GetAllFeaturesForZoneGas(zone, allGasFeaturesInZones);
            }

            // The zone geometries are captured here and later drawn by GasTrace_ReturnFeatures;
            // they are read from m_gasZones, not from m_zones.
            m_zonesGeom = m_gasZones.Select(zone => zone.Value.zoneGeometry).ToList();

            //Filter Gas features 
            foreach (var f in allGasFeaturesInZones)
            {
                var attributes = f.Attributes;

                // The attribute key decides the feature kind: device keys are tested first, then
                // line keys, and anything else is handled as a point through the OTHER_ keys.
                if (attributes.ContainsKey("DEV_FEATURE_CLASS_NAME"))
                {
                    // Both checks run independently, with no else between them, so a valve feature
                    // whose code is in both lists goes into both buckets.
                    if (pointFeaturesCodes.Contains(attributes["DEV_FEATURE_CLASS_NAME"]))
                    {
                        pointFeaturesInZones.Add(f);
                    }
                    if (valveFeaturesCodes.Contains(attributes["DEV_FEATURE_CLASS_NAME"]))
                    {
                        valveFeaturesInZones.Add(f);
                    }
                }
                else if (attributes.ContainsKey("LINE_FEATURE_CLASS_NAME"))
                {
                    lineFeaturesInZones.Add(f);
                }
                else // Other features - treat as point
                {
                    // Other features are kept only if they have the OTHER_ code key and that code
                    // is a point code; the rest are dropped.
                    if (attributes.ContainsKey("OTHER_FEATURE_CLASS_NAME") && pointFeaturesCodes.Contains(attributes["OTHER_FEATURE_CLASS_NAME"]))
                    {
                        pointFeaturesInZones.Add(f);
                    }
                }
            }

            // Without the bounding device list no barrier can be found, so the trace stops with a
            // warning and returns null instead of a list.
            if (ConfigManager.TracingToolSettings.GasBoundingDeviceList == null)
            {
                await EFMessenger.warningMsg("GasBoundingDeviceList not set in application config.");
                return null;
            }

            // The config value is split on commas as it stands, so any spaces around names stay
            // part of each entry.
            string[] boundingFeatureClassList = ConfigManager.TracingToolSettings.GasBoundingDeviceList.Split(',');
            foreach (var feature in pointFeaturesInZones)
            {
                string objID;
                string featureClassName = string.Empty;
                if (feature.Attributes.ContainsKey("DEV_FEATURE_CLASS_OBJECTID"))
                {
                    objID = feature.Attributes["DEV_FEATURE_CLASS_OBJECTID"].ToString();
                    // The unboxing cast to short needs the attribute to hold a boxed short; any
                    // other numeric type throws InvalidCastException.
                    featureClassName = zoneGDBCache.GetFeatureClassNameByCode((short)feature.Attributes["DEV_FEATURE_CLASS_NAME"]);
                }
                else // includes OTHER_FEATURE_CLASS_NAME asset types
                {
                    // Features here without a DEV_ key are assumed to carry the OTHER_ object id
                    // and code keys, since only such features were put in the point list.
                    objID = feature.Attributes["OTHER_FEATURE_CLASS_OBJECTID"].ToString();
                    featureClassName = zoneGDBCache.GetFeatureClassNameByCode((short)feature.Attributes["OTHER_FEATURE_CLASS_NAME"]);
                }
                var featureLayerName = EFUtils.MapFeatureClassNameToLayerName(featureClassName);
                // Only devices whose mapped layer name is in the configured list act as barriers;
                // their associated feature's point is what blocks the trace.
                if (IsFeatureClassNameInList(EFUtils.MapFeatureClassNameToLayerName(featureClassName), boundingFeatureClassList))
                {
                    var box = await GetAssociatedFeature(objID, featureClassName, null, false);
                    if (box != null)
                    {
                        // IsExistingPoint keeps one entry per location, so two bounding devices at
                        // the same spot add a single barrier point.
                        if (!IsExistingPoint(m_boundingFeaturePointList, (MapPoint)box.Geometry))
                        {
                            m_boundingFeaturePointList.Add((MapPoint)box.Geometry);
                        }
                    }
                }
            }
            // The cuts run in a fixed order: the start point first, then every bounding point,
            // then every squeeze point, so TrimGeometry sees the zone geometry split at all of
            // them.
            CutGeometry(m_startPoint);
    
            foreach (MapPoint pt in m_boundingFeaturePointList)
            {
                CutGeometry(pt);
            }
            
            foreach (MapPoint pt in m_SqueezePointList)
            {
                CutGeometry(pt);
            }
            // Trimming comes last, once every cut is in place, and starts from the same start
            // point the trace began at.
            TrimGeometry(m_startPoint);

            // Trace options are compared by exact string; the customers option returns the same
            // point list as the point features option, and any unknown option falls to the
            // combined list.
            if (traceOption == m_GasValvesOnlyName)
            {
                return valveFeaturesInZones;
            }
            else if (traceOption == m_GasPointFeaturesOnlyName)
            {
                return pointFeaturesInZones;
            }
            else if (traceOption == m_GasPipesOnlyName)
            {
                return lineFeaturesInZones;
            }
            else if (traceOption == m_GasCustomersOnlyName)
            {
                return pointFeaturesInZones;
            }
            else
            {
                // The combined result holds points and lines but not a separate valve list,
                // because valves already sit in the point list.
                List<Feature> allFeaturesInZones = new List<Feature>();
                allFeaturesInZones.AddRange(pointFeaturesInZones);
                allFeaturesInZones.AddRange(lineFeaturesInZones);
                return allFeaturesInZones;
            }
        }

        // split a polyline by a mapPoint which resides somewhen in the middle of the
        // polyline. Returns 2 Polyline, or if mapPoint is not found, a list with 1 line.
        private List<Polyline> SplitPolyline(Polyline polyline, MapPoint mapPoint)
        {
            // If the point is not on the line at all, the original polyline comes back alone in
            // the list, so callers can treat both cases the same.
            if (!GeometryEngine.Within(mapPoint, polyline))
                return new List<Polyline>() { polyline };

            var toReturn = new List<Polyline>();
            var otherParts = new List<Part>();
            Part a1 = null, a2 = null; // The part split positions
            foreach (var partOriginal in polyline.Parts)
            {
                // Each part is wrapped as its own polyline so the within test can find which part
                // holds the point.
                var part = new Polyline(partOriginal);
                if (GeometryEngine.Within(mapPoint, part))
                {
                    var points = new List<MapPoint>();
                    foreach (var point in partOriginal.Points)
                    {
                        if (points.Count == 0)
                        {
                            points.Add(point);
                        }
                        else
                        {
                            var bothPoints = new List<MapPoint>() { points[points.Count - 1], point };
                            var line = new Polyline(bothPoints, mapPoint.SpatialReference);
                            // A vertex that equals the split point within 0.0001 also ends the
                            // first half, so splitting exactly at a vertex still yields two
                            // pieces.
                            if (GeometryEngine.Within(mapPoint, line) || mapPoint.Equals(point, 0.0001))
                            {
                                points.Add(mapPoint);
                                a1 = new Part(points, mapPoint.SpatialReference);
                                // The split point is both the last vertex of a1 and the first of
                                // the new point list, so the two halves share that point.
                                points.Clear();
                                points.Add(mapPoint);
                            }
                            points.Add(point);
                        }
                    }
                    // a2 holds whatever follows the split; if no segment held the point, it holds
                    // the whole part and a1 stays null.
                    a2 = new Part(points, mapPoint.SpatialReference);
                }
                else
                {
                    otherParts.Add(new Part(partOriginal.Points, mapPoint.SpatialReference));
                }
            }

            if (a1 != null)
            {
                // a1 is grouped first and GroupConnectingParts removes what it takes, so a part
                // touching both halves joins a1 and never a2.
                var parts = GroupConnectingParts(otherParts, a1);
                parts.Add(a1);
                toReturn.Add(new Polyline(parts, mapPoint.SpatialReference));
            }
            if (a2 != null)
            {
                var parts = GroupConnectingParts(otherParts, a2);
                parts.Add(a2);
                toReturn.Add(new Polyline(parts, mapPoint.SpatialReference));
            }
            return toReturn;
        }

        // Finds all connected parts and removes them from the original list.
        private List<Part> GroupConnectingParts(List<Part> parts, Part startPart)
        {
            var toReturn = new List<Part>();
            var toRemove = new List<Part>();

            // The part is wrapped as a polyline because Touches works on geometries, not on raw
            // parts.
            var startLine = new Polyline(startPart);
            foreach (var item in parts)
            {
                var line = new Polyline(item);
                if (GeometryEngine.Touches(startLine, line))
                {
                    toReturn.Add(item);
                    toRemove.Add(item);
                }
            }
            // Matches leave the shared list before recursing, so each part is collected only once
            // and the recursion ends once no touching parts remain; this also empties the caller's
            // list of them.
            foreach (var item in toRemove)
            {
                parts.Remove(item);
            }
            foreach (var item in toRemove)
            {
                toReturn.AddRange(GroupConnectingParts(parts, item));
            }

            return toReturn;
        }


        // Returns all parts that connect to the given startpoint and removes them from parts
        private List<Part> TraceNonHierarchicalNetwork(List<Part> parts, MapPoint startPoint)
        {
            var toReturn = new List<Part>();
            var toRemove = new List<Part>();

            // The trace's own start point is never a barrier, even if a squeeze or bounding device
            // sits on it; otherwise the trace would stop before it began.
            if(!startPoint.Equals(m_startPoint, 0.0001))
            {
                if (DoesSqueezeExistAtPoint(startPoint) || DoesBoundingFeatureExistAtPoint(startPoint))
                {
                    return toReturn;
                }
            }

            foreach (var item in parts)
            {
                // Connection is by endpoint match within 0.0001, not by geometric touching, so a
                // part joined mid-span to another is not followed.
                if (item.StartPoint.Equals(startPoint, 0.0001) || item.EndPoint.Equals(startPoint, 0.0001))
                {
                    toReturn.Add(item);
                    toRemove.Add(item);
                }
            }
            // Matched parts are removed before recursing, so the shared list acts as the visited
            // set and loops in the network can't recurse forever.
            foreach (var item in toRemove)
            {
                parts.Remove(item);
            }
            foreach (var item in toRemove)
            {
                // recurse into network traversal to get follow-up points and make sure those
                // are added in the same group as the start point.
                if (item.StartPoint.Equals(startPoint, 0.0001))
                {
                    toReturn.AddRange(TraceNonHierarchicalNetwork(parts, item.EndPoint));
                }
                else
                {
                    toReturn.AddRange(TraceNonHierarchicalNetwork(parts, item.StartPoint));
                }
            }
            return toReturn;
        }

        //Used for GAS only trace
        private bool DoesSqueezeExistAtPoint(MapPoint mapPoint)
        {
            // Point match uses a 0.0001 tolerance in map units, the same as the trace helpers.
            foreach (MapPoint m in m_SqueezePointList)
            {
                if (mapPoint.Equals(m, 0.0001))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A bounding device blocks the trace only if no open valve sits at the same point, so an
        /// open valve overrides the barrier.
        /// </summary>
        private bool DoesBoundingFeatureExistAtPoint(MapPoint mapPoint)
        {
            foreach (MapPoint m in m_boundingFeaturePointList)
            {
                if (mapPoint.Equals(m, 0.0001))
                    if(!DoesOpenValveExistAtPoint(mapPoint))
                    {
                        return true;
                    }
            }
            return false;
        }

        private bool DoesOpenValveExistAtPoint(MapPoint mapPoint)
        {
            foreach (MapPoint m in m_OpenValvePointList)
            {
                if (mapPoint.Equals(m, 0.0001))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Draws each zone geometry in the configured trace colour and width, grows the trace
        /// extent to cover them, then loads the features into the asset list.
        /// </summary>
        private async Task<bool> GasTrace_ReturnFeatures(List<Feature> featureResults)
        {
            BusyContent = "Tracing gas features...";
            IsBusy = true;

            foreach (var geo in m_zonesGeom)
            {
                Graphic gr = new Graphic(geo, (Symbol)EFUtils.GetLineHighlightSymbol(GetSpecifiedColor(ConfigManager.TracingToolSettings.TraceBrushColor),
                            (double)ConfigManager.TracingToolSettings.TraceBrushWidth));
                m_TracingToolGraphicsLayer.Graphics.Add(gr);
                // The extent is only unioned, never reset here, so it keeps any extent already
                // stored from earlier calls.
                if(m_TraceExtent == null)
                {
                    m_TraceExtent = gr.Geometry.Extent;
                }
                else
                {
                    EnvelopeBuilder builder = new EnvelopeBuilder(m_TraceExtent);
                    builder.UnionOf(gr.Geometry.Extent);
                    m_TraceExtent = builder.ToGeometry();
                }
            }
            sortGraphics();
            await AddFeaturesToAssetItems(featureResults, null,null);
            // Zooming is optional by config, but the zoom command is enabled either way so the
            // user can zoom later.
            if (ConfigManager.TracingToolSettings.ZoomToTrace)
            {
                await ZoomToTrace();
            }
            ZoomToTraceCommand.IsEnabled = true;
            IsBusy = false;
            return true;
        }
        /// <summary>
        /// Handler order matters: the trace-point handler is detached, and the squeeze handler is
        /// detached before being attached so repeated calls leave it subscribed just once.
        /// </summary>
        public void AddSqueezePoint(object sender)
        {
            m_activeTool = MapToolType.AddSqueeze;
            EFEventManager.MapToolChanged(this, m_activeTool, "");
            // Make sure we not waste resources
            ApplicationManager.MainMapView.GeoViewTapped -= AddTracePoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
            // The shared handler picks squeeze or open-valve mode from m_TracingTypeGas, not from
            // m_activeTool.
            ApplicationManager.MainMapView.GeoViewTapped += AddSqueezeOpenValvePoint_OnMapViewTapped;
        }

        public void AddOpenValvePoint(object sender)
        {
            m_activeTool = MapToolType.AddOpenValve;
            EFEventManager.MapToolChanged(this, m_activeTool, "");
            // Make sure we not waste resources
            ApplicationManager.MainMapView.GeoViewTapped -= AddTracePoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped += AddSqueezeOpenValvePoint_OnMapViewTapped;
        }

        /// <summary>
        /// Runs as async void, so every failure is caught here and shown, and the finally block
        /// resets IsBusy on every exit, including the early returns.
        /// </summary>
        private async void AddSqueezeOpenValvePoint_OnMapViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                m_SelectedAsset_Squeeze = null;
                m_SelectedAsset_OpenValve = null;

                ObservableCollection<SelectFromMultipleObject> itemCollection = new ObservableCollection<SelectFromMultipleObject>();
                if (m_TracingTypeGas == TracingTypeGas.Squeezes)
                {
                    BusyContent = "Adding open valve point...";
                    // The chosen list is the one the user's pick is checked against, and it is
                    // cleared before the identify so stale entries from an earlier tap don't
                    // count.
                    itemCollection = m_SqueezeList;
                }
                else
                {
                    BusyContent = "Adding squeeze point...";
                    itemCollection = m_OpenValveList;
                }

                IsBusy = true;
                Boolean enableSqueezeButtons = false;
                Boolean enableOpenValveButtons = false;

                itemCollection.Clear();

                // Put the priority on the point layers
                Point position = e.Position;
                // The list is read right after this identify, so an empty list afterwards means
                // nothing usable was hit at the tap.
                await IdentifyFeatures(position);

                m_LastMapPoint = e.Location;
                if (itemCollection.Count == 0)
                {
                    if (m_TracingTypeGas == TracingTypeGas.Squeezes)
                    {
                        EFMessenger.toastMsg("You did not select a pipe. Please try again...");
                    }
                    else
                    {
                        EFMessenger.toastMsg("You did not select a device. Please try again...");
                    }
                    return;
                }

                SelectFromMultipleObjectsWindow sfmowAdd = new SelectFromMultipleObjectsWindow("AddTracePoint_ToolHeader.png",
                                                                                               "Add OpenValve Point",
                                                                                               String.Format("Select an Asset ({0}):", itemCollection.Count),
                                                                                               itemCollection,
                                                                                               false,
                                                                                               false);

                SelectFromMultipleObject sfmoClose = null;
                // Several hits open a modal picker and wait for it to close; a null result means
                // it was dismissed, so nothing is added.
                if (itemCollection.Count > 1)
                {
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(sfmowAdd, true);
                    sfmoClose = await sfmowAdd.PageClosedTask;
                    if (sfmoClose == null)
                    {
                        return;
                    }
                }
                else
                {
                    sfmoClose = itemCollection[0];
                }

                if (m_TracingTypeGas == TracingTypeGas.Squeezes)
                {
                    m_SelectedAsset_Squeeze = sfmoClose;
                }
                else
                {
                    m_SelectedAsset_OpenValve = sfmoClose;
                }

                AddSelectedAssetToListBox_SqueezesOpenValves(sfmoClose);

                // The marker goes at the tap location, not at the picked asset's geometry.
                await AddSqueezeOpenValveMarker(e.Location);


                // Button states come from the point lists' counts after the marker is added, so
                // each group turns on as soon as it holds a point.
                if (m_SqueezePointList.Count > 0)
                {
                    enableSqueezeButtons = true;
                }
                RemoveSqueezePointCommand.IsEnabled = enableSqueezeButtons;
                RemoveAllSqueezePointsCommand.IsEnabled = enableSqueezeButtons;
                ZoomToSqueezesCommand.IsEnabled = enableSqueezeButtons;
                HighlightSqueezeCommand.IsEnabled = enableSqueezeButtons;


                if (m_OpenValvePointList.Count > 0)
                {
                    enableOpenValveButtons = true;
                }
                RemoveOpenValvePointCommand.IsEnabled = enableOpenValveButtons;
                RemoveAllOpenValvePointsCommand.IsEnabled = enableOpenValveButtons;
                ZoomToOpenValvesCommand.IsEnabled = enableOpenValveButtons;
                HighlightOpenValvesCommand.IsEnabled = enableOpenValveButtons;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        public void RemoveSqueezePoint(object sender)
        {
            try
            {
                m_activeTool = MapToolType.RemoveSqueezes;
                EFEventManager.MapToolChanged(this, m_activeTool, "");

                // The selection is cleared before arming the clear tool, so the next tap starts
                // with no chosen item.
                SelectedSqueezeItem = null;

                RemoveSqueezeOpenValvePoint();
            }
            catch (Exception ex) 
            { 
                EFMessenger.ShowAndLogExceptions(ex); 
            }
        }

        public void RemoveOpenValvePoint(object sender)
        {
            try
            {
                m_activeTool = MapToolType.RemoveOpenValves;
                EFEventManager.MapToolChanged(this, m_activeTool, "");

                SelectedOpenValveItem = null;

                RemoveSqueezeOpenValvePoint();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Arms a clear mode: sets a flag and swaps the map tap handler from adding points to
        /// clearing them; with no graphics layer it does nothing.
        /// </summary>
        public void RemoveSqueezeOpenValvePoint()
        {
            try
            {
                if (m_TracingToolGraphicsLayer == null)
                {
                    return;
                }

                m_ClearMarkers = true;
                // Make sure we not waste resources
                ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
                // The clear handler is attached without first detaching it, so each call adds one
                // more subscription.
                ApplicationManager.MainMapView.GeoViewTapped += ClearSqueezesOpenValves_OnMapViewTapped;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
    }
}
