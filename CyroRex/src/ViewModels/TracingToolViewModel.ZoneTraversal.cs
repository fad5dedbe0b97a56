/*
 * Finds the zones a trace can move into from a given zone by reading the EF_ADJACENT_ZONE table in
 * the cached zone geodatabase, and trims each zone's polyline so it stops at user-added stop
 * points. GetZoneGeometrySplitByStopPoints picks an entry point for the zone and cuts the line at
 * the stop points that touch it. GetUpstreamZoneIDAsync and GetDownstreamZoneIDsAsync read the
 * adjacency records for a zone. Downstream candidates pass through
 * RestrictionsPreventDownstreamTraversalAsync, which checks whitelisted bounding devices and how
 * close the next zone's devices lie to the line already traversed. The methods share view-model
 * state: AddedStopPointList, m_startPoint, m_TraceExtent, the tracing graphics layer and the
 * m_gasZones map. HighlightPolylinesOnMap draws the result lines and widens the trace extent, and
 * AddSqueezeOpenValveMarker drops a snapped marker for the active squeeze or open-valve tool.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Tasks.Offline;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using CyroRex.Utils;
using System.Linq;
using CyroRex.Models;
using Xamarin.Forms;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Esri.ArcGISRuntime.ArcGISServices;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        #region Tracing Tool Private Methods

        /// <summary>
        /// Starts from the whole zone polyline, or from partialZone when one is given, and collects
        /// the stop points on that zone. It then finds an entry point and asks PathDeriver for the
        /// line running from the entry point until it meets a stop point. It returns null when the
        /// zone or its geometry is null. When there are no stop points or no entry point, it
        /// returns the starting geometry unchanged.
        /// </summary>
        private async Task<Polyline> GetZoneGeometrySplitByStopPoints(Feature aZone, bool goingUpstream = false, Feature inFeature = null, Polyline partialZone = null, MapPoint entryPoint = null)
        {
            Polyline zoneSplitUp = null;
            if (aZone != null && aZone.Geometry != null)
            {
                zoneSplitUp = aZone.Geometry as Polyline;
                List<MapPoint> splitPoints = null;
                if (partialZone == null)
                {
                    // With no partial geometry, every stop point that lists this zone counts,
                    // wherever it lies along the zone.
                    splitPoints = GetStopPointLocationsTouchingZone(aZone);
                }
                else
                {
                    zoneSplitUp = partialZone;
                    // With a partial geometry, only stop points within the 5 tolerance of that
                    // partial line are used, so points on parts of the zone already cut away are
                    // ignored.
                    splitPoints = GetStopPointLocationsTouchingZone(aZone, zoneSplitUp);
                }
                if (entryPoint == null)
                {
                    if (goingUpstream)
                    {
                        if (inFeature == null)
                        {
                            // Tracing upstream with no incoming feature means this is the first
                            // zone, so the trace's own start point is the entry.
                            entryPoint = m_startPoint;
                        }
                        else
                        {
                            /* If the zone is CACHED, then we have a real Geometry feature to use that won't reference the in-zone Feature Table. */
                            Feature thisFeature = await GetRealFeatureForZoneFeatureAsync(inFeature);
                            if (thisFeature != null)
                            {
                                try
                                {
                                    // The as-cast gives null for any non-point geometry, so the
                                    // entry point stays null and no split takes place.
                                    entryPoint = thisFeature.Geometry as MapPoint;
                                }
                                catch { }
                            }
                        }
                    }
                    else//going downstream
                    {
                        // Downstream, the entry comes from the zone's devices rather than from a
                        // caller-supplied feature.
                        entryPoint = await GetEntryLocationForHierarchicalZone(aZone);
                    }
                }
                // Both a stop point and an entry point are needed for a split; otherwise the
                // geometry is returned as-is.
                if (splitPoints.Count > 0 && entryPoint != null)
                {
                    zoneSplitUp = PathDeriver.DerivePolylineStoppingAtPoints(zoneSplitUp, entryPoint, splitPoints.ToArray());
                }
            }
            return zoneSplitUp;
        }

        /// <summary>
        /// Walks the zone's devices in the order GetZoneDevicesAsync returns them and returns the
        /// first non-null derivation point. It returns null when the zone has no devices or when
        /// none of them yields a point.
        /// </summary>
        private async Task<MapPoint> GetEntryLocationForHierarchicalZone(Feature aZone)
        {
            MapPoint entryLocation = null;

            var allZoneDevices = await GetZoneDevicesAsync(aZone, true, false);
            foreach (var device in allZoneDevices)
            {
                entryLocation = await GetShortestPathDerivationPointAsync(device);
                if (entryLocation != null)
                {
                    break;
                }
            }
            return entryLocation;
        }

        /// <summary>
        /// Collects the locations of the added stop points that lie on the given zone (and, if given, near the partial zone geometry).
        /// </summary>
        private List<MapPoint> GetStopPointLocationsTouchingZone(Feature aZone, Polyline partialZone = null)
        {
            List<MapPoint> stopPointsList = new List<MapPoint>();
            if (aZone != null)
            {
                foreach (var stopPoint in AddedStopPointList)
                {
                    foreach (var feature in stopPoint.GetZones())
                    {
                        if (AreSameFeature(aZone, feature))
                        {
                            bool eligible = true;
                            if (partialZone != null)
                            {
                                // The 5 is the tolerance passed to InAllowableDistance. A stop
                                // point that is on the zone but farther than that from the partial
                                // line is skipped.
                                eligible = InAllowableDistance(stopPoint.MapPoint, partialZone, 5);
                            }
                            if (eligible)
                            {
                                stopPointsList.Add(stopPoint.MapPoint);
                                // The break stops the scan of this stop point's zones, so each
                                // stop point is added at most once even if its zone list names the
                                // zone twice.
                                break;
                            }
                        }
                    }
                }
            }
            return stopPointsList;
        }

        /// <summary>
        /// Checks if a given zone feature contains any stop points on it... 
        /// </summary>
        private bool IsStopPointOnZone(Feature aZone)
        {
            bool stopPointIsOnZone = false;
            if (aZone != null)
            {

                foreach (var stopPoint in AddedStopPointList)
                {
                    foreach (var feature in stopPoint.GetZones())
                    {
                        if (AreSameFeature(aZone, feature))
                        {
                            stopPointIsOnZone = true;
                            break;
                        }
                    }
                    // The inner break only leaves the zone loop, so this second break is what ends
                    // the scan at the first match.
                    if (stopPointIsOnZone)
                    {
                        break;
                    }
                }
            }
            return stopPointIsOnZone;
        }
        /// <summary>
        /// This handles converting a list of initial OBJECTIDs for eligible zone features and matching them to their GDB counterparts, 
        /// or the ones that are contained inside of "this" zone.
        /// </summary>
        private List<Feature> GetRestrictedZoneFeatures(IEnumerable<Feature> fullList, List<int> validIDs)
        {
            List<Feature> restrictedSet = new List<Feature>();
            int thisID = -1;
            foreach (Feature feat in fullList)//zoneFeatures
            {
                // OBJECTID is read through its string form. A value that is not numeric text makes
                // Convert.ToInt32 throw FormatException.
                thisID = Convert.ToInt32(feat.Attributes["OBJECTID"].ToString());
                // Features keep the order of fullList. List.Contains is a linear search, so the
                // cost grows with the size of both inputs.
                if (validIDs.Contains(thisID))
                {
                    restrictedSet.Add(feat);
                }
            }
            return restrictedSet;
        }

        private void HighlightPolylinesOnMap(List<Polyline> polylines)
        {
            // One highlight symbol, built from the configured trace colour and width, is shared by
            // every graphic added in this call.
            var symbol = EFUtils.GetLineHighlightSymbol(GetSpecifiedColor(ConfigManager.TracingToolSettings.TraceBrushColor), Convert.ToDouble(ConfigManager.TracingToolSettings.TraceBrushWidth));
            Graphic thisGraphic = null;
            // m_TraceExtent persists across calls, so each call widens the extent that earlier
            // calls built rather than starting over.
            EnvelopeBuilder envBuilder = new EnvelopeBuilder(m_TraceExtent);
            foreach (Polyline thisPolyline in polylines)
            {
                if (m_TraceExtent == null)
                {
                    // The first polyline seen while no extent exists becomes the extent, and the
                    // builder is re-seeded from it. For example, lines spanning x 0–10 and then x
                    // 5–20 give an extent of x 0–20.
                    m_TraceExtent = thisPolyline.Extent;
                    envBuilder = new EnvelopeBuilder(m_TraceExtent);
                }
                else
                {
                    // The union is built in envBuilder and then stored back into m_TraceExtent.
                    envBuilder.UnionOf(thisPolyline.Extent);
                    m_TraceExtent = envBuilder.ToGeometry();
                }

                thisGraphic = new Graphic();
                thisGraphic.Geometry = thisPolyline;
                thisGraphic.Symbol = symbol;
                m_TracingToolGraphicsLayer.Graphics.Add(thisGraphic);
            }
        }

        /// <summary>
        /// Returns the object id of one upstream neighbour, or 0 when there is none or the
        /// candidate is rejected. When stopperedPolyline is given, the neighbour is rejected if any
        /// of its devices with geometry lies farther than the 5 tolerance from that polyline.
        /// </summary>
        private async Task<int> GetUpstreamZoneIDAsync(Feature zone, Polyline stopperedPolyline = null)
        {
            int upstreamID = 0;
            FeatureTable adjacentZoneTable = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ADJACENT_ZONE");

            // The zone's object id is read using the ObjectIdField name of the adjacent-zone
            // table, converted to Int64, then turned into text for the query.
            string zoneId = Convert.ToInt64(zone.Attributes[((GeodatabaseFeatureTable)adjacentZoneTable).ObjectIdField]).ToString();
            // For zone 42 the clause becomes (EF_ZONE1_OBJECTID=42 AND IS_ZONE2_UPSTREAM=1) OR
            // (EF_ZONE2_OBJECTID=42 AND IS_ZONE1_UPSTREAM=1). This matches records where the other
            // side is marked upstream.
            string queryString = "(EF_ZONE1_OBJECTID=" + zoneId + " AND IS_ZONE2_UPSTREAM=1) OR (EF_ZONE2_OBJECTID=" + zoneId + " AND IS_ZONE1_UPSTREAM=1)";
            var results = await m_LocalGDBStallion.QueryFeatureTable(adjacentZoneTable as GeodatabaseFeatureTable, queryString);

            foreach (var result in results)
            {
                // Whichever side holds the current zone, the other side is the upstream zone.
                if (result.Attributes["EF_ZONE1_OBJECTID"].ToString().Equals(zoneId))
                {
                    upstreamID = Convert.ToInt32(result.Attributes["EF_ZONE2_OBJECTID"]);
                }
                else
                {
                    upstreamID = Convert.ToInt32(result.Attributes["EF_ZONE1_OBJECTID"]);
                }
                // Only the first matching record is used. If several upstream neighbours exist,
                // the rest are ignored.
                break;
            }

            // The device distance check is skipped when no upstream zone was found or no polyline
            // was supplied.
            if (upstreamID > 0 && stopperedPolyline != null)
            {
                var allZoneDevices = await GetZoneDevicesAsync(upstreamID, true,false);
                foreach(Feature dev in allZoneDevices)
                {
                    Feature feat = await GetRealFeatureForZoneFeatureAsync(dev);
                    if (feat != null && feat.Geometry != null && 
                        !InAllowableDistance(stopperedPolyline, feat.Geometry, 5))
                    {
                        // A single device outside the tolerance rejects the whole upstream zone.
                        upstreamID = 0; /* bad */ break;
                    }
                }
            }
            return upstreamID;
        }

        /// <summary>
        /// Returns the ids of the neighbours that this zone is upstream of and that the restriction
        /// checks allow. The HashSet drops duplicate ids, and the order of the returned array is
        /// not defined.
        /// </summary>
        private async Task<int[]> GetDownstreamZoneIDsAsync(Feature zone, TraceRestriction restriction, Polyline actualTraversed = null)
        {
            List<Feature> adjacentRecs = new List<Feature>();
            FeatureTable adjacentZoneTable = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ADJACENT_ZONE");
            long zoneId = Convert.ToInt64(zone.Attributes[((GeodatabaseFeatureTable)adjacentZoneTable).ObjectIdField]);

            #region Finding adjacent zone records
            int zone1id = -1;
            int zone2id = -1;
            short zone1up = -1;
            short zone2up = -1;
            HashSet<int> foundIDs = new HashSet<int>();
            bool stopTraversal = false;
            string queryString = string.Empty;

            // The two queries gather the records where this zone appears on either side. A record
            // with the zone on both sides would be added twice, but the HashSet collapses the
            // result.
            queryString = "EF_ZONE1_OBJECTID=" + zoneId.ToString();
            var results = await m_LocalGDBStallion.QueryFeatureTable(adjacentZoneTable as GeodatabaseFeatureTable, queryString);
            foreach (var result in results)
            {
                adjacentRecs.Add(result);
            }

            queryString = "EF_ZONE2_OBJECTID=" + zoneId.ToString();
            results = await m_LocalGDBStallion.QueryFeatureTable(adjacentZoneTable as GeodatabaseFeatureTable, queryString);
            foreach (var result in results)
            {
                adjacentRecs.Add(result);
            }
            #endregion

            #region Matching to real zone records
            foreach (var adjacentRec in adjacentRecs)
            {
                // These direct unboxing casts need the attributes to be boxed as exactly int and
                // short. Any other stored type throws InvalidCastException.
                zone1id = (int)adjacentRec.Attributes["EF_ZONE1_OBJECTID"];
                zone2id = (int)adjacentRec.Attributes["EF_ZONE2_OBJECTID"];
                zone1up = (short)adjacentRec.Attributes["IS_ZONE1_UPSTREAM"];
                zone2up = (short)adjacentRec.Attributes["IS_ZONE2_UPSTREAM"];

                if (zone1id == zoneId) /* Current zone is ZONE1 */
                {
                    // Example: zone1up=1 and zone2up=0 means this zone feeds zone2, so zone2 is a
                    // candidate. When both flags are 1 or both are 0, the neighbour is skipped.
                    if (zone1up == 1 && zone2up == 0)
                    {  /* sweet.  it is upstream of zone2, give that buddy up. */
                        stopTraversal = await RestrictionsPreventDownstreamTraversalAsync(zone, restriction, zone2id, actualTraversed);
                        if (!stopTraversal) foundIDs.Add(zone2id);
                    }
                }
                else if (zone2id == zoneId)/* Current zone is ZONE2 */
                {
                    // Like the ZONE1 branch, each neighbor is checked on its own, so a restriction
                    // that stops one neighbor does not skip later ZONE2-side neighbors.
                    if (zone2up == 1 && zone1up == 0)
                    {  /* sweet.  it is upstream of zone 1, give that buddy up. */
                        stopTraversal = await RestrictionsPreventDownstreamTraversalAsync(zone, restriction, zone1id, actualTraversed);
                        if (!stopTraversal) foundIDs.Add(zone1id);
                    }
                }
            }
            #endregion

            return foundIDs.ToArray();
        }

        /// <summary>
        /// Handles direction restrictions set by bounding valves: decides whether the trace may go on into the next zone.
        /// </summary>
        private async Task<bool> RestrictionsPreventDownstreamTraversalAsync(Feature zone, TraceRestriction restriction, int nextZoneId, Polyline actualTraversed = null)
        {
            bool stopTraversal = false;
            ICollection<Feature> nextDevices = null;/* crosses zones if need be */
            short featureClassNameRestricted = -1;
            string objectIDStringRestricted = null;
            short featureClassNameUpstream = -1;
            string objectIDStringUpstream = null;
            List<Feature> restrictedDevices;
            // The whitelist stage applies only when the restriction is tied to this exact zone
            // object. Traversal starts blocked and is freed only if a device of the next zone
            // matches a whitelisted device.
            if (restriction != null && restriction.Zone == zone)
            {
                stopTraversal = true;
                restrictedDevices = restriction.WhitelistBoundingDevices;
                // If the next zone has no devices, traversal stays blocked under a restriction.
                nextDevices = await GetZoneDevicesAsync(nextZoneId, true, false);
                foreach (Feature f in nextDevices)
                {
                    featureClassNameUpstream = (short)f.Attributes["DEV_FEATURE_CLASS_NAME"];
                    objectIDStringUpstream = f.Attributes["DEV_FEATURE_CLASS_OBJECTID"].ToString();
                    foreach (Feature f2 in restrictedDevices)
                    {
                        featureClassNameRestricted = (short)f2.Attributes["DEV_FEATURE_CLASS_NAME"];
                        objectIDStringRestricted = f2.Attributes["DEV_FEATURE_CLASS_OBJECTID"].ToString();
                        // A device matches a whitelisted one when both the class-name code and the
                        // object id text are equal.
                        if (featureClassNameRestricted == featureClassNameUpstream && objectIDStringRestricted.Equals(objectIDStringUpstream))
                        {
                            stopTraversal = false;
                            break;
                        }
                    }
                    if (!stopTraversal)
                    {
                        // One match is enough. Later devices cannot set the flag back to true, so
                        // stopping here only saves work.
                        break;//just stop here in all cases... IT DOES GET CONFUSING.
                    }
                }
            }
            // The distance stage runs only when the whitelist stage allowed the move and a
            // traversed line was given.
            if (!stopTraversal && actualTraversed != null)
            {
                nextDevices = await GetZoneDevicesAsync(nextZoneId, true, false);
                foreach (Feature f in nextDevices)
                {
                    Feature realFeature = await GetRealFeatureForZoneFeatureAsync(f);
                    // Only devices whose real feature is a polyline are tested; point or missing
                    // geometries neither block nor allow.
                    if (realFeature != null && realFeature.Geometry != null
                        && realFeature.Geometry.GeometryType == GeometryType.Polyline)
                    {
                        if (!InAllowableDistance(actualTraversed, realFeature.Geometry, 5))
                        {
                            // The loop keeps going after this, but once set the flag is never
                            // cleared, so the result is already fixed.
                            stopTraversal = true; //Don't venture into that zone :-(
                        }
                    }
                }
            }
            return stopTraversal;
        }


        /// <summary>
        /// This is a combined method to handle the new visual representation of hierarchical squeeze trace 
        /// recommendations.  It's basically the old, old AddSqueezeMarker() method as it was originally, but 
        /// it takes into account the current selected hierarchical tabbed squeeze list view item.
        /// 
        /// It also uses magnetized coordinates. 2018/10/30.
        /// 
        /// For open valves - this needed to support mulitple geometries so it's actually kind of a pain in the neck,
        /// all things considered...
        /// </summary>
        private async Task AddSqueezeOpenValveMarker(MapPoint mapPoint)
        {
            ObservableCollection<EFHierarchicalResultItem> currentBindableTemp = new ObservableCollection<EFHierarchicalResultItem>();
            ProximityResult bestResult = null;
            SelectFromMultipleObject assetTemp;
            // The squeeze tool snaps the click onto the selected polyline. The other tool snaps
            // onto the selected point, whose nearest coordinate is the point itself.
            if (m_activeTool == Components.EFEnums.MapToolType.AddSqueeze)
            {
                currentBindableTemp = CurrentBindableSqueezeItems;
                bestResult = GeometryEngine.NearestCoordinate(m_SelectedAsset_Squeeze.ObjectGraphic.Geometry as Polyline, mapPoint);
                assetTemp = m_SelectedAsset_Squeeze;
            }
            else
            {
                currentBindableTemp = CurrentBindableOpenValveItems;
                bestResult = GeometryEngine.NearestCoordinate(m_SelectedAsset_OpenValve.ObjectGraphic.Geometry as MapPoint, mapPoint);
                assetTemp = m_SelectedAsset_OpenValve;
            }
            // The marker point is rebuilt from X, Y and the spatial reference only, so any Z or M
            // of the nearest coordinate is not carried.
            MapPoint snappedMapPoint = new MapPoint(bestResult.Coordinate.X, bestResult.Coordinate.Y, bestResult.Coordinate.SpatialReference);
            PictureMarkerSymbol squeezeMarkerSymbol = await EFUtils.GetPointLocationPictureMarkerSymbol((m_activeTool == Components.EFEnums.MapToolType.AddSqueeze) ? ConfigManager.TracingToolSettings.SqueezeClickIcon : ConfigManager.TracingToolSettings.OpenValveClickIcon, 36, 36, 0);

            Graphic trafficGraphic = new Graphic(snappedMapPoint, squeezeMarkerSymbol); /*Let's make a point not clicked here - but rather based on the in-line placement of the coordinate-subdivided line */

            /* Here we handle determining all of the duplicate attributes. */
            foreach (var item in assetTemp.ObjectGraphic.Attributes)
            {
                // The marker copies every attribute of the selected asset's graphic so it can be
                // identified later like that asset.
                trafficGraphic.Attributes.Add(item);
            }
            // LayerName comes from the last item of the active bindable list. An empty list gives
            // index -1 and throws ArgumentOutOfRangeException.
            trafficGraphic.Attributes.Add(new System.Collections.Generic.KeyValuePair<string, object>("LayerName", currentBindableTemp[currentBindableTemp.Count - 1].LayerName));
            trafficGraphic.Attributes.Add(new System.Collections.Generic.KeyValuePair<string, object>("LayerType", (m_activeTool == Components.EFEnums.MapToolType.AddSqueeze) ? "Squeeze" : "OpenValve"));
            // Attributes.Add throws on a duplicate key, so the copied attributes must not already
            // contain LayerName, LayerType or FEATURE_TYPE.
            trafficGraphic.Attributes.Add("FEATURE_TYPE", assetTemp.ObjectHeader.ToUpper());

            m_TracingToolGraphicsLayer.Graphics.Add(trafficGraphic);
            // Moving the marker to the last index puts it at the end of the collection, after the
            // trace highlights.
            m_TracingToolGraphicsLayer.Graphics.Move(m_TracingToolGraphicsLayer.Graphics.IndexOf(trafficGraphic), m_TracingToolGraphicsLayer.Graphics.Count - 1);

            if (m_activeTool == Components.EFEnums.MapToolType.AddSqueeze)
            {
                m_SqueezePointList.Add(snappedMapPoint);
            }
            else
            {
                m_OpenValvePointList.Add(snappedMapPoint);

                // Other non-squeeze tools only record the point. Only the open-valve tool also
                // files the point under each zone in m_gasZones.
                if (m_activeTool == Components.EFEnums.MapToolType.AddOpenValve)
                {/* But we put the zone in the geometry for easy access eventually...*/
                    // The keys are captured before the loop, so a zone added during this loop is
                    // not in the list. A zone that appears twice in m_zones would be added a
                    // second time.
                    var addedZondIDs = m_gasZones.Select(z => z.Key).ToList();



                    foreach (var theirFeature in m_zones)
                    {
                        int thisZone = (int)theirFeature.Attributes["EF_ZONE_OBJECTID"];
                        var zoneFeature = await GetZoneAsync(thisZone);
                        // A new record holding this point and the zone geometry is built for each
                        // zone. It is used only when the zone is not yet known.
                        var sz = new gasSavedZone
                        {
                            mapPoints = new List<MapPoint>(),
                            zoneGeometry = zoneFeature.Geometry
                        };
                        sz.mapPoints.Add(snappedMapPoint);
                        if (!addedZondIDs.Contains(thisZone))
                        {
                            m_gasZones.Add(thisZone, sz);
                        }
                        else if (m_gasZones[thisZone].mapPoints.Where(mp => GeometryEngine.Equals(mp, snappedMapPoint)).Count() == 0)
                        {
                            m_gasZones[thisZone].mapPoints.Add(snappedMapPoint);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
