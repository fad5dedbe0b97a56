#region Namespaces
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using ICSharpCode.SharpZipLib.Zip;
using Matcha.BackgroundService;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = System.Drawing.Color;
using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;
using GeometryEngine = Esri.ArcGISRuntime.Geometry.GeometryEngine;
#endregion


namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        #region Private Functions

        /// <summary>
        /// Go through all the zone features passed and compare the OIDs with those of the feature
        /// features passed in. Calculate if the features are adjacent or overlaping.
        /// 
        /// This is used in order to create a set of features on a restricted zone that have started
        /// or stopped the trace on that zone.
        /// </summary>
        /// <param name="zoneFeatures">Features on a zone that reside on the same points for
        /// subsequent features.</param>
        /// <param name="correspondingFeatures">Other features that may have the same OIDs
        /// of the zone features</param>
        /// <param name="polylines">If the corresponding features are polygons, then the
        /// polylines passed in are the boundaries for those polygons. But if the corresponding
        /// features are already polylines, then that same collection passed in (polylines) are
        /// used for the geometry comparison.</param>
        /// <param name="usePolylineLineCheck">If the corresponding features contain polyline
        /// geometries, then set this flag to true so that the code knows how to properly check
        /// for adjacenct or overlapping features. If the corresponding features are polygons then
        /// set this value to false</param>
        /// <returns>OIDs that are adjacent / overlapping</returns>
        private List<int> GetOIDsTouchingRestrictedZone(List<Feature> zoneFeatures,
            List<Feature> correspondingFeatures, List<Polyline> polylines, bool usePolylineLineCheck)
        {
            List<int> retVal = new List<int>();
            int index = 0;
            // Distances use the units of the geometries' spatial reference, with no projection
            // here.
            double acceptableTraceDistance = 0.1;
            Feature correspondingFeature;
            MapPoint point;
            Polyline polyline;
            int currentOID = -1;

            // Zone features and corresponding features are matched by position, so both lists must
            // be in the same order; any extra zone features are ignored.
            foreach (Feature feature in zoneFeatures)
            {
                currentOID = Convert.ToInt32(feature.Attributes["OBJECTID"].ToString());
                if (index >= correspondingFeatures.Count)
                {
                    break;
                }
                correspondingFeature = correspondingFeatures.ElementAt(index);
                if (correspondingFeature != null && correspondingFeature.Geometry != null)
                {
                    if (usePolylineLineCheck)
                    {
                        // A true flag needs polyline geometry on each corresponding feature, and a
                        // false flag needs point geometry; a feature of another kind makes the
                        // cast throw.
                        polyline = (Polyline)correspondingFeature.Geometry;
                        foreach (Polyline aZoneBoundary in polylines)
                        {
                            // A line counts as touching only when at least two of its vertices lie
                            // on the boundary, so a line that only crosses it at one vertex is
                            // left out.
                            if (ArePolylinesPartlyCoincident(aZoneBoundary, polyline, acceptableTraceDistance))
                            {
                                retVal.Add(currentOID);
                                break;
                            }
                        }
                    }
                    else
                    {
                        point = (MapPoint)correspondingFeature.Geometry;
                        foreach (Polyline aZoneBoundary in polylines)
                        {
                            // A point counts when it lies within 0.1 units of any zone boundary.
                            if (GeometryEngine.Distance(point, aZoneBoundary) <= acceptableTraceDistance)
                            {
                                retVal.Add(currentOID);
                                break;
                            }
                        }
                    }
                }
                index++;
            }

            return retVal;
        }


        /// <summary>
        /// For a given polyline, check to see if there are multiple points that are
        /// intersecting with the second polyline
        /// </summary>
        private bool ArePolylinesPartlyCoincident(Polyline line1, Polyline line2, double tolerance)
        {
            int numMatches = 0;
            List<MapPoint> foundPoints = new List<MapPoint>();

            foreach (ReadOnlyPart part in line1.Parts)
            {
                foreach (MapPoint point in part.Points)
                {
                    // Vertices already counted are skipped, so a vertex repeated in the line
                    // cannot on its own make up the two matches.
                    if (GeometryEngine.Distance(point, line2) <= tolerance &&
                        !PointCollectionIncludes(foundPoints, point))
                    {
                        numMatches++;
                        foundPoints.Add(point);
                    }
                    if (numMatches > 1)
                    {
                        break;
                    }
                }
                if (numMatches > 1)
                {
                    break;
                }
            }

            return numMatches > 1;
        }


        /// <summary>
        /// Go through the list and see if this point is equal to any other point in the list.
        /// </summary>
        private bool PointCollectionIncludes(List<MapPoint> points, MapPoint point)
        {
            bool retVal = false;
            foreach (MapPoint current in points)
            {
                // Only an exact zero distance counts as the same point; no tolerance is applied
                // here.
                if (GeometryEngine.Distance(current, point) == 0)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }


        /// <summary>
        /// For a given polyline, determine what proper final "buckets" in which the
        /// polyline should exist. This is based on distance from existing polylines
        /// and which set is the closet.
        /// </summary>
        /// <param name="lefts">Existing left-hand line features from the source
        /// polygon.</param>
        /// <param name="rights">Existing right-hand line features from the source
        /// polygon.</param>
        /// <param name="others">The features that need to be bucketed and/or split.</param>
        private void AssignPolylinesToLeftRightSets(List<Polyline> lefts, List<Polyline> rights, List<Polyline> others)
        {
            double minDist = -1, newDist = -1;
            string lastSet = null;
            Polyline lastPolyline = null;

            // Each pass moves one polyline, the one nearest to any current left or right line, so
            // a newly placed line can pull the next-nearest into its set.
            while (others.Count > 0)
            {
                minDist = -1;
                lastSet = null;
                lastPolyline = null;
                foreach (Polyline aPolyline in others)
                {
                    foreach (Polyline left in lefts)
                    {
                        newDist = GeometryEngine.Distance(aPolyline, left);
                        // A negative minDist means nothing has been measured yet in this pass, so
                        // the first distance is always taken.
                        if (minDist < 0 || newDist < minDist)
                        {
                            minDist = newDist;
                            lastSet = "left";
                            lastPolyline = aPolyline;
                        }
                    }
                    foreach (Polyline right in rights)
                    {
                        newDist = GeometryEngine.Distance(aPolyline, right);
                        if (minDist < 0 || newDist < minDist)
                        {
                            minDist = newDist;
                            lastSet = "right";
                            lastPolyline = aPolyline;
                        }
                    }
                }
                others.Remove(lastPolyline);

                // lastSet is null if both lefts and rights are empty, so at least one of them must
                // hold a line before this is called.
                if (lastSet.Equals("right"))
                {
                    rights.Add(lastPolyline);
                }
                else
                {
                    lefts.Add(lastPolyline);
                }
            }
        }


        /// <summary>
        /// Given a geometry to split, and a point around which to split the line geometry,
        /// this method returns a polyline that can be used to split the first geometry
        /// </summary>
        private Polyline GetLineForSplitting(Polyline geometryToSplit, MapPoint splittingPoint)
        {
            // This starts as the half-length of each candidate line and also as the first
            // clearance each end must keep from the line being split.
            double minDist = 1;
            SpatialReference spatialRef = geometryToSplit.SpatialReference;
            List<List<MapPoint>> points = GetSplittingLineCandidates(splittingPoint, geometryToSplit.SpatialReference, minDist);
            MapPoint point0;
            MapPoint point1;
            double distP0 = -1, distP1 = -1, distPointToPointsAverage = -1;
            double bigDist = -1;
            List<MapPoint> retPoints = null;
            // Each pass halves the clearance needed from the line, e.g. 1, 0.5, 0.25, while the
            // candidates stay two units long; the loop ends only when some candidate has both ends
            // farther from the line than that clearance.
            while (retPoints == null)
            {
                foreach (var aPointsCollection in points)
                {
                    point0 = aPointsCollection.ElementAt(0);
                    point1 = aPointsCollection.ElementAt(1);
                    distP0 = GeometryEngine.Distance(point0, geometryToSplit);
                    distP1 = GeometryEngine.Distance(point1, geometryToSplit);
                    distPointToPointsAverage = (distP0 + distP1) / 2;
                    // Both ends must clear the line so the cut crosses it instead of ending on it;
                    // among those, the one whose ends lie farthest on average wins.
                    if (distP0 > minDist && distP1 > minDist && distPointToPointsAverage > bigDist)
                    {
                        bigDist = distPointToPointsAverage;
                        retPoints = aPointsCollection;
                    }
                }

                if (retPoints == null)
                {
                    minDist /= 2;
                }
            }

            return new Polyline(retPoints, spatialRef);
        }


        /// <summary>
        /// Generate candidate lines by which to split polygons.
        /// </summary>
        /// <param name="spatialRef">Spatial reference for the candidate lines</param>
        /// <param name="lineHalfLen">Half the length of the candidate lines</param>
        private List<List<MapPoint>> GetSplittingLineCandidates(MapPoint splittingPoint, SpatialReference spatialRef, double lineHalfLen)
        {
            List<List<MapPoint>> retList = new List<List<MapPoint>>();
            List<MapPoint> pointList = new List<MapPoint>();
            pointList.Add(new MapPoint(splittingPoint.X, splittingPoint.Y - lineHalfLen, spatialRef));
            pointList.Add(new MapPoint(splittingPoint.X, splittingPoint.Y + lineHalfLen, spatialRef));
            retList.Add(pointList);
            pointList = new List<MapPoint>();
            pointList.Add(new MapPoint(splittingPoint.X - lineHalfLen, splittingPoint.Y, spatialRef));
            pointList.Add(new MapPoint(splittingPoint.X + lineHalfLen, splittingPoint.Y, spatialRef));
            retList.Add(pointList);
            pointList = new List<MapPoint>();
            pointList.Add(new MapPoint(splittingPoint.X - lineHalfLen, splittingPoint.Y - lineHalfLen, spatialRef));
            pointList.Add(new MapPoint(splittingPoint.X + lineHalfLen, splittingPoint.Y + lineHalfLen, spatialRef));
            retList.Add(pointList);
            pointList = new List<MapPoint>();
            pointList.Add(new MapPoint(splittingPoint.X - lineHalfLen, splittingPoint.Y + lineHalfLen, spatialRef));
            pointList.Add(new MapPoint(splittingPoint.X + lineHalfLen, splittingPoint.Y - lineHalfLen, spatialRef));
            retList.Add(pointList);

            return retList;
        }


        /// <summary>
        /// Trace upstream and find the top protective device in the chain.
        /// 
        /// When the nodal trace applies to the selected asset, that trace is used;
        /// otherwise the zone-based method is employed.
        /// </summary>
        private async Task<bool> TraceUpstreamProtectiveDevices(bool oneDeviceOnly, IReadOnlyList<string> tableNameWhitelist)
        {
            // Update the busy content as to what this is about to do
            if (oneDeviceOnly)
            {
                BusyContent = "Tracing first upstream protective device...";
            }
            else
            {
                BusyContent = "Tracing upstream protective devices...";
            }
            IsBusy = true;
            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }

            int objectId = m_SelectedAsset.ObjectId;
            string refType;
            TraceRestriction restriction = null;
            RetrievedZones retrieved = await GetZonesForFeature(objectId, m_SelectedAsset.GlobalId, true);

            // The nodal trace leaves IsBusy as the caller set it; only the zone branch clears it
            // here.
            if (await ShouldUseNodalTraceAsync(retrieved))
            {
                await PerformNodalTraceAsync(
                    isUpstream: true,
                    protectiveOnly: true,
                    customersOnly: false,
                    upstreamOneLevelOnly: oneDeviceOnly,
                    suppressHighlights: false,
                    startFeature: m_SelectedAsset.GlobalId,
                    tableWhitelist: tableNameWhitelist);
            }
            else
            {
                // Trace restrictions are only looked up when zones were found and the
                // last identified features did not already contain an EF Zone Device.
                if (retrieved.ZoneFeatures.Count > 0 && !m_LastIdentifiedFeaturesHadEFZoneDevice)
                {
                    restriction = await GetTraceRestrictionsAsync(retrieved.ZoneFeatures.ElementAt(0),
                        m_LastMapPoint, false, true);
                }

                // Go through the related zones and try to find the upstream protective
                // devices, stopping at the first zone that yields any.

                refType = retrieved.ZoneRefType;
                m_zones = retrieved.ZoneFeatures;

                GeometryType geometryType = m_SelectedAsset.ObjectGraphic.Geometry.GeometryType;
                
                if (m_zones != null && m_zones.Count > 0 && refType != null)
                {
                    List<Feature> upstreamFeatures = new List<Feature>();
                    foreach (Feature foundZone in m_zones)
                    {
                        // Be mindful that a zone might not have any protective devices, so do
                        // not assume that passing the zone into this method will return any.
                        Feature zoneDevFeatures = await GetZoneDeviceForFeatureAsync(
                            (!String.IsNullOrEmpty(m_SelectedAsset.GlobalId) ? m_SelectedAsset.GlobalId : m_SelectedAsset.ObjectId.ToString()),
                            Convert.ToInt32(foundZone.Attributes["OBJECTID"]),
                            geometryType);
                        bool bConsiderZone = false;

                        if (zoneDevFeatures != null)
                        {
                            // For EF_ZONE_DEVICE, an asset that starts the zone without also ending
                            // it is that zone's own start device, so the zone's devices are left out
                            // and the walk begins upstream; otherwise they lie upstream of the asset
                            // and are included.
                            if (refType.Equals("EF_ZONE_DEVICE"))
                            {
                                bConsiderZone = (Convert.ToBoolean(zoneDevFeatures.Attributes["IS_START"]) && !Convert.ToBoolean(zoneDevFeatures.Attributes["IS_END"]));
                            }

                            await GetUpstreamStartFeaturesForZone(foundZone, upstreamFeatures, !bConsiderZone, 
                                oneDeviceOnly, new HashSet<int>(), false, restriction, m_SelectedAsset.Feature, tableNameWhitelist);
                        }
                        // Zones are tried in order and the first one that gives any upstream
                        // feature ends the search.
                        if (upstreamFeatures.Count > 0)
                        {
                            break;
                        }
                    }

                    // Filtering and start-point removal happen after the zone loop, so a zone
                    // whose only find is the start point still stops the search.
                    upstreamFeatures = FilterFoundFeatures(upstreamFeatures, true, false);
                    if (ConfigManager.TracingToolSettings.ExcludeStartPoint && upstreamFeatures.Any())
                    {
                        RemoveStartPointFromFeatureList(upstreamFeatures);
                    }
                    await AddFeaturesToAssetItems(upstreamFeatures);

                    if (ConfigManager.TracingToolSettings.ZoomToTrace)
                    {
                        await ZoomToTrace();
                    }
                    ZoomToTraceCommand.IsEnabled = true;
                }
                else
                {
                    await EFMessenger.warningMsg("No zones found for selected feature. Please try again...");
                }
                IsBusy = false;
            }

            return true;
        }


        /// <summary>
        /// Find the upstream start features for the passed zone without any trace restriction
        /// or table name whitelist.
        /// </summary>
        private async Task<List<Feature>> GetUpstreamStartFeaturesForZone(Feature startZone, List<Feature> upstreamFeatures,
            bool usePassedZone, bool oneStartFeatureOnly, HashSet<int> processedZones, bool suppressHighlight = false,
            Feature inFeature = null)
        {
            return await GetUpstreamStartFeaturesForZone(startZone, upstreamFeatures, usePassedZone, oneStartFeatureOnly,
                processedZones, suppressHighlight, null, inFeature, null);
        }


        /// <summary>
        /// Find the zone devices at the passed zone (if requested) and then walk upstream from
        /// zone to zone, collecting the zone devices found along the way.
        /// </summary>
        /// <param name="upstreamFeatures">A non-null reference to a List-collection of Feature objects that
        /// can be modified (Added to) in place.</param>
        /// <param name="usePassedZone">True if the zone devices of the passed zone itself are included.</param>
        /// <param name="oneStartFeatureOnly">True if the walk stops as soon as any feature is found.</param>
        /// <param name="processedZones">IDs of zones already handled, so no zone is visited twice.</param>
        /// <param name="tableNameWhitelist">A listing of table names to use to qualify found
        /// upstream features. If this is null or empty, all found features are considered
        /// qualified.</param>
        private async Task<List<Feature>> GetUpstreamStartFeaturesForZone(Feature startZone, List<Feature> upstreamFeatures,
            bool usePassedZone, bool oneStartFeatureOnly, HashSet<int> processedZones, bool suppressHighlight,
            TraceRestriction restrictions, Feature inFeature = null, IReadOnlyList<string> tableNameWhitelist = null)
        {
            BusyContent = "Getting features for zone...";
            IsBusy = true;
            Feature nextInFeature = null;
            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }

            // If there is a stop point on the zone, only the portion of the zone before it is used.
            bool isStopPointOnZone = IsStopPointOnZone(startZone);
            Polyline stoppedPolyline = null;
            if (isStopPointOnZone)
            {
                stoppedPolyline = await GetZoneGeometrySplitByStopPoints(startZone, true, inFeature);
            }

            if (usePassedZone)
            {
                ICollection<Feature> zoneDevicesFeatures = await GetZoneDevicesAsync(startZone, true, false);
                zoneDevicesFeatures = await ParseDueToStopPoints(isStopPointOnZone, stoppedPolyline, zoneDevicesFeatures);
                upstreamFeatures.AddRange(zoneDevicesFeatures);
                if (zoneDevicesFeatures != null && zoneDevicesFeatures.Count == 1)
                {
                    nextInFeature = zoneDevicesFeatures.ElementAt(0);
                }

                if (!suppressHighlight)
                {
                    // Only the restriction zone is drawn with its whitelist, unless a shortest
                    // path can be drawn from one incoming feature to exactly one device.
                    if (restrictions != null && GeometryEngine.Equals(restrictions.Zone.Geometry, startZone.Geometry))
                    {
                        if (ConfigManager.TracingToolSettings.DeriveShortestPath && inFeature != null &&
                            zoneDevicesFeatures != null && zoneDevicesFeatures.Count == 1)
                        {
                            await HighlightZoneOnMapAsync(startZone, inFeature, zoneDevicesFeatures, stoppedPolyline);
                        }
                        else
                        {
                            HighlightPolylinesOnMap(restrictions.ZoneRenderWhitelist);
                        }
                    }
                    else
                    {
                        await HighlightZoneOnMapAsync(startZone, inFeature, zoneDevicesFeatures, stoppedPolyline);
                    }
                }
            }

            // Walk upstream zone by zone until there is no upstream zone left, a zone repeats, or
            // (when only one start feature is wanted) something has been found.
            int upstreamZoneID = await GetUpstreamZoneIDAsync(startZone, stoppedPolyline);
            // Filtering here covers the devices of the passed zone, so a whitelist that removes
            // them all lets the walk go on upstream even when only one feature is wanted.
            await FilterFoundFeaturesOnWhitelistAsync(upstreamFeatures, tableNameWhitelist);
            // An upstream zone ID of zero or less ends the walk; processedZones also ends it if a
            // zone comes round again.
            while (upstreamZoneID > 0)
            {
                await FilterFoundFeaturesOnWhitelistAsync(upstreamFeatures, tableNameWhitelist);
                // The whitelist filter runs at the top of every pass, so the one-feature stop and
                // the empty check only see devices that passed the table filter, not raw finds.
                if ((oneStartFeatureOnly && upstreamFeatures.Count > 0) || processedZones.Contains(upstreamZoneID))
                {
                    break;
                }
                processedZones.Add(upstreamZoneID);

                // This still reads the devices of the zone that was just walked from, before
                // startZone moves upstream, so nextInFeature is the single device linking the two
                // zones, or null when there are zero or several.
                ICollection<Feature> currentZoneDevices = await GetZoneDevicesAsync(startZone, true, false);
                if (currentZoneDevices != null && currentZoneDevices.Count == 1)
                {
                    nextInFeature = currentZoneDevices.ElementAt(0);
                }
                else
                {
                    nextInFeature = null;
                }

                startZone = await GetZoneAsync(upstreamZoneID);
                isStopPointOnZone = IsStopPointOnZone(startZone);
                // The recursive call starts with a fresh walk from the upstream zone but shares
                // processedZones, so any zone already visited here or deeper stops that branch
                // instead of looping.
                await GetUpstreamStartFeaturesForZone(startZone, upstreamFeatures, true, oneStartFeatureOnly, processedZones, false,
                    restrictions, nextInFeature, tableNameWhitelist);
                if (isStopPointOnZone)
                {
                    stoppedPolyline = await GetZoneGeometrySplitByStopPoints(startZone, true, nextInFeature);
                }
                else
                {
                    stoppedPolyline = null;
                }
                upstreamZoneID = await GetUpstreamZoneIDAsync(startZone, stoppedPolyline);
            }

            return upstreamFeatures;
        }


        /// <summary>
        /// Keep only those zone features whose real feature belongs to a table (by display name,
        /// table name or layer name) found in the whitelist. If the whitelist is null or empty,
        /// the list is left as it is.
        /// </summary>
        /// <param name="zoneDevFeatures">The zone features to filter in place.</param>
        /// <param name="tableNameWhitelist">The allowed table names, compared case-insensitively.</param>
        private async Task<bool> FilterFoundFeaturesOnWhitelistAsync(List<Feature> zoneDevFeatures, IReadOnlyList<string> tableNameWhitelist)
        {
            if (tableNameWhitelist != null && tableNameWhitelist.Count > 0)
            {
                List<Feature> newList = new List<Feature>();
                foreach (Feature zoneFeature in zoneDevFeatures)
                {
                    Feature realFeature = await GetRealFeatureForZoneFeatureAsync(zoneFeature);
                    // When a whitelist is given, zone features with no real feature are always
                    // removed.
                    if (realFeature != null)
                    {
                        GeodatabaseFeatureTable featTable = (GeodatabaseFeatureTable)realFeature.FeatureTable;
                        string layerName = await GetBestLayerNameFor(realFeature);
                        List<string> namesToCheck = new List<string>();
                        namesToCheck.Add(featTable.DisplayName);
                        namesToCheck.Add(featTable.TableName);
                        namesToCheck.Add(layerName);
                        bool allowed = false;
                        foreach (string name in namesToCheck)
                        {
                            if (name != null)
                            {
                                foreach (string tableName in tableNameWhitelist)
                                {
                                    // Names are matched case-insensitively against display name,
                                    // table name and layer name; any one match keeps the feature.
                                    if (name.ToLower().Equals(tableName.ToLower()))
                                    {
                                        allowed = true;
                                        break;
                                    }
                                }
                                if (allowed)
                                {
                                    break;
                                }
                            }
                        }
                        if (allowed)
                        {
                            newList.Add(zoneFeature);
                        }
                    }
                }
                // The list is refilled in place so the caller's reference sees the filtered
                // result.
                zoneDevFeatures.Clear();
                zoneDevFeatures.AddRange(newList);
            }
            return true;
        }


        /// <summary>
        /// Find all features that are at the passed zone as a downstream feature, without any
        /// trace restriction.
        /// </summary>
        private async Task<List<Feature>> GetDownstreamFeaturesForZone(Feature zone, List<Feature> downstreamFeatures,
            bool includeZoneItself, HashSet<int> processedZones)
        {
            return await GetDownstreamFeaturesForZone(zone, downstreamFeatures, includeZoneItself, processedZones, null);
        }


        /// <summary>
        /// Find all features that are at the passed zone as a downstream feature. This will
        /// check EF_ZONE_DEVICE, EF_ZONE_LINE, and EF_ZONE_OTHER_FEATURE.
        /// </summary>
        /// <param name="downstreamFeatures">A non-null reference to a List-collection of Feature objects that can be modified (Added to) in place.</param>
        /// <param name="processedZones">IDs of zones already handled, so no zone is visited twice.</param>
        private async Task<List<Feature>> GetDownstreamFeaturesForZone(Feature zone, List<Feature> downstreamFeatures, 
            bool includeZoneItself, HashSet<int> processedZones, TraceRestriction restriction)
        {
            BusyContent = "Getting features for zone...";
            IsBusy = true;
            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }

            // Find all features whose geometry is at the zone and add it to the list.

            // At this point it looks like Arc is handling esriGeometryCurve tables differently so that
            // the layer includes esriArcGeometry. The Trace logic, however, chokes on the presence of
            // these geometries. For the very small number of tables that were created with this setting,
            // we'll exclude them from being dealt with by skipping zones which have a curved geometry!
            if (zone.Geometry != null && zone.Geometry.HasCurves)
            {
                return null;
            }

            // Check to see if this zone has an upstream stop feature on it, if so then save the portion
            // of the polyline before that stop point, and in the case of these specific tables, only
            // return things that reside on that portion.
            bool isStopPointOnZone = IsStopPointOnZone(zone);
            Polyline stoppedPolyline = null;
            if (includeZoneItself)
            {
                // Do the basic stuff first. Find the zone devices and then the line features
                ICollection<Feature> zoneDevicesFeatures;
                Feature[] zoneLinesFeatures;
                Feature[] zoneOthersFeatures;

                // Check to see if we'll need to handle a restriction on this zone. If the zone is the one for the
                // restriction, then we need to highlight differently so that only those restricted features are
                // rendered.
                if (restriction != null && GeometryEngine.Equals(restriction.Zone.Geometry, zone.Geometry))
                {
                    // If the zone has a stop point on it, even if the zone is a restriction, the stop point must be
                    // associated to the end of the restriction. If not, then it's a coincidence that this zone be
                    // the same as the restriction zone, but it really isn't for our purposes.
                    bool renderedRestrictionWithStop = false;
                    if (isStopPointOnZone)
                    {
                        Polyline geomToUse = restriction.GetFullPolyline();
                        if (geomToUse != null)
                        {
                            stoppedPolyline = await GetZoneGeometrySplitByStopPoints(zone, false, null, geomToUse, restriction.SplitPoint);
                            if (stoppedPolyline == null)
                            {
                                isStopPointOnZone = false;
                            }
                            else
                            {
                                await HighlightZoneOnMapAsync(zone, null, null, stoppedPolyline);
                                renderedRestrictionWithStop = true;
                            }
                        }    
                    }
                    if (!renderedRestrictionWithStop)
                    {
                        HighlightPolylinesOnMap(restriction.ZoneRenderWhitelist);
                    }
                }
                else
                {
                    if (isStopPointOnZone)
                    {
                        stoppedPolyline = await GetZoneGeometrySplitByStopPoints(zone, false);
                        if (stoppedPolyline != null)
                        {
                            await HighlightZoneOnMapAsync(zone, null, null, stoppedPolyline);
                        }
                    }
                    else
                    {
                        await HighlightZoneOnMapAsync(zone);
                    }
                }

                zoneDevicesFeatures = await GetZoneDevicesAsync(zone, false, false);
                zoneDevicesFeatures = await ParseDueToStopPoints(isStopPointOnZone, stoppedPolyline, zoneDevicesFeatures);

                // If this is the restriction zone, only pull out features that should be restricted.
                if (restriction != null && GeometryEngine.Equals(restriction.Zone.Geometry, zone.Geometry))
                {
                    // The restriction must hold whitelist entries under EF_ZONE_DEVICE,
                    // EF_ZONE_LINE and EF_ZONE_OTHER_FEATURE, or these lookups throw.
                    downstreamFeatures.AddRange(GetRestrictedZoneFeatures(zoneDevicesFeatures, restriction.WhitelistZoneOIDs["EF_ZONE_DEVICE"]));
                }
                else
                {
                    downstreamFeatures.AddRange(zoneDevicesFeatures);
                }

                zoneLinesFeatures = await GetZoneLinesAsync(zone);
                zoneLinesFeatures = await ParseDueToStopPoints(isStopPointOnZone, stoppedPolyline, zoneLinesFeatures);
                if (restriction != null && GeometryEngine.Equals(restriction.Zone.Geometry, zone.Geometry))
                {
                    downstreamFeatures.AddRange(GetRestrictedZoneFeatures(zoneLinesFeatures, restriction.WhitelistZoneOIDs["EF_ZONE_LINE"]));
                }
                else
                {
                    downstreamFeatures.AddRange(zoneLinesFeatures);
                }

                zoneOthersFeatures = await GetZoneOthersAsync(zone);
                zoneOthersFeatures = await ParseDueToStopPoints(isStopPointOnZone, stoppedPolyline, zoneOthersFeatures);
                if (restriction != null && GeometryEngine.Equals(restriction.Zone.Geometry, zone.Geometry))
                {
                    downstreamFeatures.AddRange(GetRestrictedZoneFeatures(zoneOthersFeatures, restriction.WhitelistZoneOIDs["EF_ZONE_OTHER_FEATURE"]));
                }
                else
                {
                    downstreamFeatures.AddRange(zoneOthersFeatures);
                }
            }

            // For all downstream zones, add them to the collection of zones to process, unless
            // we've already processed them (a dictionary containing ones already processed will
            // do the trick).
            List<int> downstreamZoneIDs = (await GetDownstreamZoneIDsAsync(zone, restriction, stoppedPolyline)).ToList();
            foreach (int downstreamZoneID in downstreamZoneIDs)
            {
                if (!processedZones.Contains(downstreamZoneID))
                {
                    processedZones.Add(downstreamZoneID);
                    zone = await GetZoneAsync(downstreamZoneID);
                    await GetDownstreamFeaturesForZone(zone, downstreamFeatures, true, processedZones, restriction);
                }
            }

            // Put them into the list that was passed, and was supposed to have the results come back in it

            return downstreamFeatures;
        }


        /// <summary>
        /// Cycle through the set of features passed in and selectively return only those that should
        /// be part of the resulting list. This is determined by first seeing if there is a stop point
        /// or zone on the zone that must be dealt with. If not, then there's no reason to process the
        /// list on passed in because nothing would change and that same list would be returned to the
        /// caller anyway.
        /// 
        /// But if there is a stop point / zone on the zone where the features are located, then the
        /// source feature geometry must be compared to the zone's stop point, and only features at or
        /// above the stop point/ stopped polyline (derived from the stop point geometry) will be
        /// included in the final returned list.
        /// </summary>
        /// <param name="isStopPointInEffect">True if there is a stop point / zone found</param>
        /// <param name="cutBackPolyline">The stop polyline that should be used to determine if the
        /// zone features and the stop point and/or stop zone are on the same portion of a the same
        /// physical features; only if so will a zone feature by included in the final list.</param>
        /// <param name="features">A set of zone feature (aka EF_ZONE_DEVICE, EF_ZONE_LINE, or
        /// EF_ZONE_OTHER_FEATURES) that must be checked against the stoppedPolyline in order to
        /// determine if they represent true features that should be included, or fictitious
        /// ones that would be the result of a stop point occurring on the same location as the
        /// zone features.</param>
        private async Task<ICollection<Feature>> ParseDueToStopPoints(bool isStopPointInEffect, Polyline cutBackPolyline,
            ICollection<Feature> features)
        {
            Feature[] featureArray = features?.ToArray();
            List<Feature> resultingFeatures = new List<Feature>();
            // A null input gives an empty list, never null.
            if (features != null)
            {
                Feature[] zoneDevicesFeatures = await ParseDueToStopPoints(isStopPointInEffect, cutBackPolyline, featureArray);
                resultingFeatures.AddRange(zoneDevicesFeatures);
            }
            return resultingFeatures;
        }


        /// <summary>
        /// This is an overloaded implementation of the method that takes in a collection of
        /// features an returns a collection of features, but this one takes an array of features
        /// </summary>
        private async Task<Feature[]> ParseDueToStopPoints(bool isStopPointInEffect, Polyline cutBackPolyline,
            Feature[] features)
        {
            List<Feature> parsedFeatures = new List<Feature>();
            if (features != null)
            {
                if (isStopPointInEffect)
                {
                    // Put the zone devices into the final list of resulting features only if
                    // they live on the same linework as the stop point / stop zone polyline.
                    if (cutBackPolyline != null)
                    {
                        foreach (Feature aFeature in features)
                        {
                            Feature realFeature = await GetRealFeatureForZoneFeatureAsync(aFeature);
                            // Each zone feature is checked through its real feature's geometry;
                            // features with no real feature are dropped.
                            if (realFeature != null && InAllowableDistance(cutBackPolyline, realFeature.Geometry))
                            {
                                parsedFeatures.Add(aFeature);
                            }
                        }
                    }
                }
                else
                {
                    // If there is not any stop zone / stop point that might have the effect of
                    // potentially creating fictitious structures, then just put all of the
                    // zone devices into the resulting features.
                    parsedFeatures.AddRange(features);
                }
            }
            return parsedFeatures.ToArray();
        }


        /// <summary>
        /// Returns a value indicating if the first geometry is within some acceptable distance
        /// for the second one.
        /// </summary>
        /// <param name="acceptableMeters">The maximum distance in meters between the provided
        /// geometries that determine if they are deemed "within" the allowable distance. This
        /// is useful because we sometimes need to check close-but-not-identical geometries
        /// and then treat them as the same (e.g. a stop feature might be +/- 0.01 meters from
        /// the line feature it stops on so we need to see them as one in the same).</param>
        private bool InAllowableDistance(Geometry geom1, Geometry geom2, double acceptableMeters = 5)
        {
            // A null geometry on either side counts as within distance.
            bool retVal = true;
            // Both geometries are projected to Web Mercator (WKID 3857) so the distance is in
            // meters; Mercator stretches distances away from the equator, so the 5 m limit is only
            // approximate.
            SpatialReference wkid102100 = SpatialReference.Create(3857);
            if (geom1 != null && geom2 != null)
            {
                geom1 = GeometryEngine.Project(geom1, wkid102100);
                geom2 = GeometryEngine.Project(geom2, wkid102100);
                double distance = GeometryEngine.Distance(geom1, geom2);
                if (distance > acceptableMeters)
                {
                    retVal = false;
                }
            }
            return retVal;
        }
        #endregion
    }
}
