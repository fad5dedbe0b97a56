/*
 * Runs a nodal trace on the zone geodatabase and turns the traversed records into map features,
 * one merged highlight polyline and entries in the result list, with the busy indicator shown for
 * the whole run. The trace method builds a table whitelist and collects stop point global IDs and
 * the checked zone subtypes. It passes them to the tracing engine, groups the returned global IDs
 * by table and resolves each ID to a feature through the layers that match that table. Other
 * helpers report whether any retrieved zone's type is flagged for nodal tracing and compare
 * features by table and object ID. They also build a trace restriction by cutting a zone line at a
 * split point, taking one side as upstream by distance to the zone's start feature, and recording
 * which zone device, other and line object IDs touch the kept side.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Rasters;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using System;
using System.Collections.Generic;
using System.IO;
using CyroRex.Components;
using CyroRex.Models;
using Xamarin.Forms;
using CyroRex.Utils;
using System.IO.Compression;
using System.Drawing;
using CyroRex.Views;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Linq;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Utils.Tracing;

namespace CyroRex.ViewModels
{
    /**
     * A view model-view pair that can drive a map control. Shows functionality
     * that could be used on a per-map-view basis.
     */
    public partial class TracingToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the engine's TracingResult, but most of the work is side effects: foundFeatures
        /// is filled, the highlight graphic and m_TraceExtent are updated, and
        /// AddFeaturesToAssetItems receives the features. The finally block always re-enables
        /// zooming and clears IsBusy, and an exception still propagates to the caller.
        /// </summary>
        private async Task<TracingResult> PerformNodalTraceAsync(bool isUpstream, bool protectiveOnly, bool customersOnly, bool upstreamOneLevelOnly, bool suppressHighlights, string startFeature, IReadOnlyList<string> tableWhitelist)
        {

            // The engine result replaces this value. If a step throws before that, the method
            // exits through the finally block and returns nothing.
            TracingResult result = TracingResult.Undefined;
            // The busy flag and text are set before the one-second delay so the view can draw them
            // before the engine call, which runs synchronously on this thread.
            IsBusy = true;
            BusyContent = "Performing requested trace...";
            //sloppy, but for UI update
            await Task.Delay(1000);

            // The caller's tables plus, in customer mode, the configured customer classes. It
            // replaces the tableWhitelist parameter further down, so every later filter sees both
            // sources.
            List<string> combinedWhitelist = new List<string>();
            HashSet<string> directlyAddedFeatureNames = new HashSet<string>();

            // A null caller whitelist is allowed and adds nothing.
            if (tableWhitelist != null)
            {
                foreach (string table in tableWhitelist)
                {
                    combinedWhitelist.Add(table);
                }
            }

            if (customersOnly)
            {
                // A null setting is replaced with an empty string so that the Split call below has
                // a string to work on.
                if (string.IsNullOrEmpty(ConfigManager.TracingToolSettings.CustomerFeatureClassList))
                {
                    ConfigManager.TracingToolSettings.CustomerFeatureClassList = string.Empty;
                }
                
                // The comma-separated setting is split as is, with no trimming, so each entry has
                // to match a table name exactly apart from letter case.
                string[] layers = ConfigManager.TracingToolSettings.CustomerFeatureClassList.Split(',');
                foreach (string layer in layers)
                {
                    combinedWhitelist.Add(layer);
                }
            }

            // From here on, the parameter holds the combined list.
            tableWhitelist = combinedWhitelist.AsReadOnly();

            try
            {
                // The geodatabase path is the app directory resolved for the configured data
                // directory, joined with the configured zone geodatabase file name.
                string workingGDBPath = Path.Combine((EFUtils.GetAppDirectory(ConfigManager.TracingToolSettings.DataDirectory)), ConfigManager.TracingToolSettings.ElectricZoneGdb);

                //Hack to support custom stop point global ids
                startFeature = "{" + startFeature.ToUpper() + "}";

                // zoneIDs holds the names of the zone subtypes checked for use. customStartIDs
                // holds stop point global IDs in the same brace-wrapped upper-case form as
                // startFeature.
                List<string> zoneIDs = new List<string>();
                List<string> customStartIDs = new List<string>();
                TracingResults results;
                Dictionary<string, List<Feature>> foundFeatures = new Dictionary<string, List<Feature>>();

                //Invasive this time
                //Because...scale-dependent layers :^)
                foreach (TraceStopPoint tsp in AddedStopPointList)
                {
                    if (!string.IsNullOrEmpty(tsp.NodalStopGlobalID))
                    {
                        // Adds braces only when they are missing. For example, "ab-12" and
                        // "{ab-12}" both become "{AB-12}", so the engine gets one form.
                        string testID = tsp.NodalStopGlobalID.ToUpper();
                        if (!testID.StartsWith("{"))
                        {
                            testID = "{" + testID + "}";
                        }
                        customStartIDs.Add(testID);
                    }
                }

                // Subtype filtering applies only while the subtype list is shown. Otherwise
                // zoneIDs stays empty.
                if (ShowZoneSubtypeItems)
                {
                    foreach (ZoneSubtype aZoneSubtype in ZoneSubtypeItems)
                    {
                        if (aZoneSubtype.UseInTrace)
                        {
                            zoneIDs.Add(aZoneSubtype.ZoneSubtypeName);
                        }
                    }
                }

                // All options, the start ID, stop IDs, zone subtypes and whitelist go in one call.
                // The result object carries Result, the TraversedRecords used in normal mode and
                // the ResultSet used in protective mode.
                results = NodalTracingEngine.Instance.PerformTrace(workingGDBPath, isUpstream, protectiveOnly, customersOnly, upstreamOneLevelOnly, suppressHighlights, startFeature, customStartIDs, zoneIDs, tableWhitelist);
                result = results.Result;

                // Created on the first line geometry found, taking its spatial reference. It stays
                // null when no polyline is found, and then no highlight is drawn.
                PolylineBuilder builder = null;
                zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_LINE");

                //Storing an owner array for each asset
                Dictionary<string, HashSet<string>> recordsToFind = new Dictionary<string, HashSet<string>>();

                //Set O(1)
                HashSet<string> tablesToExcludeFromFeatureSearch = new HashSet<string>();
                // polylineTables lists every table whose line records supply geometry to the
                // merged highlight. tablesToExcludeFromFeatureSearch lists line tables that passed
                // only because they are lines, so their features are drawn but not listed.
                HashSet<string> polylineTables = new HashSet<string>();

                BusyContent = "Analyzing trace results...";

                // The progress counters count global IDs: the total is summed after deduplication
                // and the processed count rises once for each ID.
                long totalRecords = 0;
                long processedRecords = 0;

                foreach (TracingDatabaseRecord aRecord in results.TraversedRecords)
                {
                    // Starts true, so every table passes when there is no whitelist. In protective
                    // mode it is forced false, so only line records pass this loop; the protective
                    // records themselves come from ResultSet further down.
                    bool foundField = true;
                    if (protectiveOnly)
                    {
                        foundField = false;
                    }
                    else if (tableWhitelist != null && tableWhitelist.Count > 0)
                    {
                        foundField = false;
                        //whitelist restriction is only added for non-optimized perf version
                        foreach (string aTable in tableWhitelist)
                        {
                            // The comparison ignores case because both sides are lowered, so
                            // "Meter" matches "METER".
                            if (aTable.ToLower().Equals(aRecord.AssetTableName.ToLower()))
                            {
                                foundField = true;
                                break;
                            }
                        }
                    }

                    // This works out to foundField or the record is a line. A line from a table
                    // outside the whitelist still gets through, but it is marked for drawing only.
                    if (foundField || (aRecord.RecordType == TracingDatabaseRecordType.Line && !foundField))
                    {
                        //lines as customers (this editing is hacky, should make it more easily configurable via ConfigManager)
                        if (!string.IsNullOrEmpty(aRecord.AssetTableName) && (!string.IsNullOrEmpty(aRecord.AssetGlobalID)))
                        {
                            //hacky version for lines as customers. So simple!
                            if (aRecord.RecordType == TracingDatabaseRecordType.Line)
                            {
                                // A line table that failed the whitelist is kept for geometry but
                                // left out of foundFeatures in the lookup loop below.
                                if (!foundField)
                                {
                                    tablesToExcludeFromFeatureSearch.Add(aRecord.AssetTableName);
                                }
                                // Every accepted line record's table is marked for geometry
                                // merging, whether or not it is whitelisted.
                                polylineTables.Add(aRecord.AssetTableName);
                            }

                            // IDs are grouped per table in a set, so a global ID reached twice in
                            // the trace is looked up only once.
                            if (!recordsToFind.ContainsKey(aRecord.AssetTableName))
                            {
                                recordsToFind[aRecord.AssetTableName] = new HashSet<string>();
                            }
                            recordsToFind[aRecord.AssetTableName].Add(aRecord.AssetGlobalID);
                        }
                    }
                }

                // In protective mode the records come from ResultSet, keyed by table name, and are
                // filtered by the same case-insensitive whitelist. They are merged into the same
                // per-table sets.
                if (protectiveOnly)
                {
                    foreach (string aTablePath in results.ResultSet.Keys)
                    {
                        bool foundField = true;

                        if (tableWhitelist != null && tableWhitelist.Count > 0)
                        {
                            foundField = false;
                            //whitelist restriction is only added for non-optimized perf
                            foreach (string aTable in tableWhitelist)
                            {
                                if (aTable.ToLower().Equals(aTablePath.ToLower()))
                                {
                                    foundField = true;
                                    break;
                                }
                            }
                        }

                        if (foundField)
                        {
                            foreach (string aGlobalId in results.ResultSet[aTablePath])
                            {
                                if (!recordsToFind.ContainsKey(aTablePath))
                                {
                                    recordsToFind[aTablePath] = new HashSet<string>();
                                }
                                recordsToFind[aTablePath].Add(aGlobalId);
                            }
                        }
                    }
                }

                //Update statistics
                foreach (string aTableName in recordsToFind.Keys)
                {
                    // The total is the count of distinct IDs across all tables and is the
                    // denominator for the percentage shown.
                    totalRecords += recordsToFind[aTableName].Count;
                }

                BusyContent = "Finding features hit in trace\n0%...";
                int lastReported = 0;
                
                foreach (string tableName in recordsToFind.Keys)
                {
                    // When no layer matches the table, its IDs are counted as processed without a
                    // lookup, so the percentage can still reach 100.
                    List<Layer> possibleLayers = GetLayerByName(tableName);

                    if (possibleLayers.Count == 0)
                    {
                        //update processed count
                        processedRecords += recordsToFind[tableName].Count;
                    }
                    else
                    {
                        foreach (string globalID in recordsToFind[tableName])
                        {
                            processedRecords++;
                            // This runs only inside the per-ID loop, so totalRecords is at least 1
                            // here. For example, 37 of 200 gives 18.5, and Math.Round rounds half
                            // to even, which gives 18.
                            int progressGuesstimate = Convert.ToInt32(Math.Round((processedRecords * 100.0) / (totalRecords * 1.0)));

                            //Only update the UI if progress has gone up 5% since the last update for non-small AOI sets
                            if ((progressGuesstimate % 5 == 0) && (progressGuesstimate != lastReported))
                            {
                                // The text changes only at a new multiple of 5. With 3 records the
                                // values are 33, 67 and 100, so only 100% is ever shown; with many
                                // records each multiple shows once.
                                BusyContent = string.Format("Finding features hit in trace\n{0}%...", progressGuesstimate);
                                lastReported = progressGuesstimate;
                            }

                            // When ExcludeStartPoint is set, the trace's own start asset is
                            // skipped. IsStartPointGlobalID puts both IDs in the same form first,
                            // so brace or case differences do not matter.
                            if (!ConfigManager.TracingToolSettings.ExcludeStartPoint || !IsStartPointGlobalID(globalID, startFeature))
                            {
                                // Searches only the layers matched to this table. A null result
                                // leaves foundFeature null, and that ID adds nothing.
                                FeatureWithLayer featureWithLayer = await GetAssociatedFeatureAsync(globalID, tableName, possibleLayers, true);
                                
                                Feature foundFeature = null;
                                if (featureWithLayer != null)
                                {
                                    foundFeature = featureWithLayer.FeatureRecord;
                                }

                                //Stuff record into traversal set if it's a polyline
                                if (foundFeature != null)
                                {
                                    //hack for customers as polylines 1/2
                                    if (!tablesToExcludeFromFeatureSearch.Contains(tableName))
                                    {
                                        // Features are keyed by layer name after
                                        // EFUtils.StripLayersScalePrefix. Layers whose names
                                        // differ only in what that method removes therefore share
                                        // one list.
                                        string layerName = EFUtils.StripLayersScalePrefix(featureWithLayer.FeatureLayer.Name);
                                        
                                        if (!foundFeatures.ContainsKey(layerName))
                                        {
                                            foundFeatures[layerName] = new List<Feature>();
                                        }

                                        foundFeatures[layerName].Add(foundFeature);
                                        // Records that this layer held a feature hit by the trace
                                        // itself, as opposed to features pulled in through
                                        // relationships on the next line.
                                        directlyAddedFeatureNames.Add(layerName);

                                        // Related features are added to the same dictionary, so
                                        // the result list shows them next to the traced ones.
                                        await AddFeaturesViaRelationshipsAsync(foundFeature, foundFeatures);
                                    }

                                    //hack for customers as polylines 2/2
                                    if (polylineTables.Contains(tableName))
                                    {
                                        Polyline geom = null;
                                        try
                                        {
                                            // A geometry that is not a Polyline throws
                                            // InvalidCastException on the cast. The catch leaves
                                            // geom null, so that feature adds nothing to the
                                            // highlight.
                                            geom = (Polyline)foundFeature.Geometry;
                                        }
                                        catch { /* don't care - leave null in that case */ }

                                        if (geom != null)
                                        {
                                            if (builder == null)
                                            {
                                                // The first polyline found sets the builder's
                                                // spatial reference.
                                                builder = new PolylineBuilder(geom.SpatialReference);
                                            }

                                            // Every path of every traced line is added to one
                                            // multipart polyline, so a single graphic covers the
                                            // whole trace.
                                            builder.AddParts(geom.Parts);
                                        }
                                    }
                                }

                                foundFeature = null;
                            }
                        }
                    }
                }

                BusyContent = "Deriving traced lines for display...";

                if (builder != null)
                {
                    Polyline fullGeometry = builder.ToGeometry();

                    if (fullGeometry != null)
                    {
                        // m_TraceExtent is assigned only here, from the merged lines. The zoom
                        // step below uses it.
                        m_TraceExtent = fullGeometry.Extent;

                        if (!suppressHighlights)
                        {
                            Graphic fullGraphic = new Graphic
                            {
                                Geometry = fullGeometry,
                                Symbol = EFUtils.GetLineHighlightSymbol(GetSpecifiedColor(ConfigManager.TracingToolSettings.TraceBrushColor), ConfigManager.TracingToolSettings.TraceBrushWidth)
                            };

                            // Clearing first leaves the layer with only this trace's highlight.
                            m_TracingToolGraphicsLayer.Graphics.Clear();
                            m_TracingToolGraphicsLayer.Graphics.Add(fullGraphic);
                        }
                    }
                }

                BusyContent = "Adding features to result list...";
                // Passes null as the first argument. The collected features are grouped by layer
                // name, and the directly-hit layer names go with them.
                await AddFeaturesToAssetItems(null, foundFeatures, directlyAddedFeatureNames);

                if (ConfigManager.TracingToolSettings.ZoomToTrace && m_TraceExtent != null)
                {
                    await ZoomToTrace();
                }
            }

            finally
            {
                // This runs on success or failure, so the busy overlay never stays up after an
                // exception.
                ZoomToTraceCommand.IsEnabled = true;
                IsBusy = false;
            }
            return result;
        }

        /// <summary>
        /// Compares two global IDs after upper-casing both and adding braces where missing. For
        /// example, "abc" and "{ABC}" both become "{ABC}" and match. A null or empty argument gives
        /// false.
        /// </summary>
        private bool IsStartPointGlobalID(string testID, string startID)
        {
            bool match = false;
            if (!string.IsNullOrEmpty(testID) && !string.IsNullOrEmpty(startID))
            {
                testID = testID.ToUpper();
                startID = startID.ToUpper();

                if (!testID.StartsWith("{"))
                {
                    testID = "{" + testID + "}";
                }

                if (!startID.StartsWith("{"))
                {
                    startID = "{" + startID + "}";
                }

                match = startID.Equals(testID);
            }

            return match;
        }

        /// <summary>
        /// Returns true when at least one zone's type row has is_nodal_trace equal to 1. It does
        /// not stop at the first match, so every zone is queried. An empty ZoneFeatures list, or a
        /// geodatabase without the ef_zone_type table or that field, gives false.
        /// </summary>
        private async Task<bool> ShouldUseNodalTraceAsync(RetrievedZones zones)
        {
            bool nodalTrace = false;
            foreach (Feature zone in zones.ZoneFeatures)
            {
                // The zone's EF_ZONE_TYPE_ID value is used as an object ID in the zone type table.
                long zoneType = Convert.ToInt64(zone.GetAttributeValue("EF_ZONE_TYPE_ID"));
                // The cast requires a geodatabase-backed table; any other table type throws here.
                GeodatabaseFeatureTable zoneTable = (GeodatabaseFeatureTable)zone.FeatureTable;
                GeodatabaseFeatureTable zoneTypeTable = null;
                Geodatabase workingGDB = zoneTable.Geodatabase;
                string fieldValueName = null;

                // Table and field names are matched case-insensitively, but the field's actual
                // name is kept so the where clause uses its real spelling.
                foreach (GeodatabaseFeatureTable geodatabaseFeatureTable in workingGDB.GeodatabaseFeatureTables)
                {
                    if (geodatabaseFeatureTable.TableName.ToLower().Equals("ef_zone_type"))
                    {
                        zoneTypeTable = geodatabaseFeatureTable;
                        foreach (Field field in zoneTypeTable.Fields)
                        {
                            if (field.Name.ToLower().Equals("is_nodal_trace"))
                            {
                                fieldValueName = field.Name;
                                break;
                            }
                        }
                        break;
                    }
                }

                if (zoneTypeTable != null && fieldValueName != null)
                {
                    QueryParameters queryParams = new QueryParameters();
                    queryParams.WhereClause = string.Format("{0} = 1", fieldValueName);
                    // The object ID and the where clause both apply. The count is therefore 1 only
                    // when that exact type row has the flag set, and 0 otherwise.
                    queryParams.ObjectIds.Add(zoneType);

                    var zoneCount = await zoneTypeTable.QueryFeatureCountAsync(queryParams);
                    if (zoneCount > 0)
                    {
                        nodalTrace = true;
                    }
                }
            }
            return nodalTrace;
        }

        /// <summary>
        /// True when any added stop point's placed-on feature is the same row as the selected
        /// asset's feature. The loops keep running after a match, and a null selection gives false.
        /// </summary>
        private bool StopPointAndStartPointSameAsset()
        {
            bool matchedAsset = false;
            if (m_SelectedAsset != null)
            {
                if (m_SelectedAsset.Feature != null)
                {
                    Feature startFeature = m_SelectedAsset.Feature;
                    foreach (TraceStopPoint anAddedStopPoint in AddedStopPointList)
                    {
                        foreach (Feature zoneFeature in anAddedStopPoint.GetPlacedOnFeatures())
                        {
                            if (AreSameFeature(zoneFeature, startFeature))
                            {
                                matchedAsset = true;
                            }
                        }
                    }
                }
            }

            return matchedAsset;
        }

        /// <summary>
        /// Two features count as the same when their table names are equal, their tables use the
        /// same object ID field name and the object ID values are equal.
        /// </summary>
        private bool AreSameFeature(Feature feat1, Feature feat2)
        {
            bool areSame = false;
            try
            {
                if (feat1.FeatureTable.TableName.Equals(feat2.FeatureTable.TableName))
                {
                    GeodatabaseFeatureTable left = (GeodatabaseFeatureTable)feat1.FeatureTable;
                    GeodatabaseFeatureTable right = (GeodatabaseFeatureTable)feat2.FeatureTable;

                    //assumption being made here: object id true for both tables
                    String field1Guess = left.ObjectIdField;
                    String field2Guess = right.ObjectIdField;

                    if (!string.IsNullOrEmpty(field1Guess) && !string.IsNullOrEmpty(field2Guess))
                    {
                        if (field1Guess.Equals(field2Guess))
                        {
                            // Unboxing with (Int64) needs the attribute to be stored as a long.
                            // Any other stored type, a null, or a table that is not a geodatabase
                            // table throws, and the empty catch below turns that into false.
                            long obj1ID = (Int64)feat1.GetAttributeValue(field1Guess);
                            long obj2ID = (Int64)feat2.GetAttributeValue(field2Guess);

                            if (obj1ID == obj2ID)
                            {
                                areSame = true;
                            }
                        }
                    }
                }
            }
            catch { }

            return areSame;
        }

        /// <summary>
        /// Cuts the zone's line at the split point and keeps the downstream or the upstream side as
        /// the rendering whitelist. When setGlobalRestrictions is true it also records which zone
        /// rows touch the kept side. It returns null for lines with curves, so callers must check
        /// for null.
        /// </summary>
        private async Task<TraceRestriction> GetTraceRestrictionsAsync(Feature zone, MapPoint splitPoint, bool isDownstream, bool setGlobalRestrictions = true)
        {
            TraceRestriction restrictions = new TraceRestriction(zone);
            Polyline aLine = (Polyline)zone.Geometry;

            //don't render curved lines without a HELL of a lot more work for something that caller has to catch first
            if (aLine.HasCurves)
            {
                return null;
            }

            // The caller's point is moved onto the line itself before the cutter is built, and the
            // moved point is what gets stored in SplitPoint.
            splitPoint = GeometryEngine.NearestCoordinate(aLine, splitPoint).Coordinate;

            Polyline cut = GetLineForSplitting(aLine, splitPoint);
            Geometry[] pre_derivations = GeometryEngine.Cut(aLine, cut);

            List<Polyline> leftGeoms = new List<Polyline>();
            List<Polyline> rightGeoms = new List<Polyline>();
            List<Polyline> derivedFromMulti = new List<Polyline>();

            List<Polyline> upstreamGeoms = null;
            List<Polyline> downstreamGeoms = null;

            //Mobile 1:N cut results: break a multi-split 
            //result into distinct polylines for distinct treatment for directionality.
            int counter = 0;
            // Cut results at positions 0 and 1 are taken as the left and right pieces. Every later
            // result is broken into single-part polylines, which are then sorted onto a side.
            foreach (var geom in pre_derivations)
            {
                if (counter == 0)
                {
                    leftGeoms.Add((Polyline)geom);
                }
                else if (counter == 1)
                {
                    rightGeoms.Add((Polyline)geom);
                }
                else
                {
                    derivedFromMulti.AddRange(GetDecomposedPolylines(((Polyline)geom)));
                }
                counter++;
            }

            //if one side is empty, that's all the info we can really give, 1-sided zone
            if (leftGeoms.Count == 0 || rightGeoms.Count == 0)
            {
                // When Cut gives fewer than two pieces, everything found is treated as upstream
                // and downstream is empty. For example, a single result means an upstream request
                // keeps the whole piece and a downstream request renders nothing.
                downstreamGeoms = new List<Polyline>();
                upstreamGeoms = new List<Polyline>();
                upstreamGeoms.AddRange(leftGeoms);
                upstreamGeoms.AddRange(rightGeoms);
                upstreamGeoms.AddRange(derivedFromMulti);
            }
            else
            {
                // derivedFromMulti is used in this branch only through this call, together with
                // the two side lists.
                AssignPolylinesToLeftRightSets(leftGeoms, rightGeoms, derivedFromMulti);

                // Returns "left" or "right". The matching list becomes upstream and the other list
                // becomes downstream.
                string polylineSide = await UpstreamPolylineSetAsync(zone, leftGeoms, rightGeoms);

                if (polylineSide.Equals("left"))
                {
                    upstreamGeoms = leftGeoms;
                    downstreamGeoms = rightGeoms;
                }
                else
                {
                    upstreamGeoms = rightGeoms;
                    downstreamGeoms = leftGeoms;
                }
            }
            
            if (isDownstream)
            {
                // Only pieces that are non-null and have an extent are kept. The restricted-OID
                // pass gets the same filtered list that is rendered.
                restrictions.ZoneRenderWhitelist = FilterBadPolylines(downstreamGeoms);
                if (setGlobalRestrictions)
                {
                    await SetRestrictedOIDsForZoneAsync(zone, restrictions, restrictions.ZoneRenderWhitelist);
                }
            }
            else
            {
                restrictions.ZoneRenderWhitelist = FilterBadPolylines(upstreamGeoms);
                if (setGlobalRestrictions)
                {
                    await SetRestrictedOIDsForZoneAsync(zone, restrictions, restrictions.ZoneRenderWhitelist);
                }
            }

            if (restrictions != null)
            {
                // restrictions is always non-null at this point, because it was created at the top
                // of the method.
                restrictions.SplitPoint = splitPoint;
            }
            
            return restrictions;
        }

        /// <summary>
        /// Makes one single-part polyline per part, keeping the spatial reference. For example, a
        /// polyline with 3 paths becomes 3 polylines.
        /// </summary>
        private List<Polyline> GetDecomposedPolylines(Polyline aPolyline)
        {
            List<Polyline> result = new List<Polyline>();
            SpatialReference sr = aPolyline.SpatialReference;
            foreach (var aPath in aPolyline.Parts)
            {
                List<IEnumerable<MapPoint>> pointList = new List<IEnumerable<MapPoint>>();
                IReadOnlyList<MapPoint> aList = aPath.Points;
                pointList.Add(aList);
                result.Add(new Polyline(pointList, sr));
            }
            return result;
        }

        /// <summary>
        /// Builds a new list without null entries and without polylines whose Extent is null. The
        /// input list is left unchanged.
        /// </summary>
        private List<Polyline> FilterBadPolylines(List<Polyline> polylines)
        {
            List<Polyline> filtered = new List<Polyline>();
            foreach (var polyline in polylines)
            {
                if (polyline != null)
                {
                    if(polyline.Extent != null)
                    {
                        filtered.Add(polyline);
                    }
                }
            }
            return filtered;
        }

        /// <summary>
        /// Decides which side is upstream by how close it is to the zone's upstream start feature.
        /// The answer stays "left" unless there is exactly one start feature, it resolves to a real
        /// feature, and it has a geometry.
        /// </summary>
        private async Task<string> UpstreamPolylineSetAsync(Feature zone, List<Polyline> leftPolylines, List<Polyline> rightPolylines)
        {
            string upstreamSide = "left";
            double minLeftDist = -1;
            double minRightDist = -1;
            double distance = -1;

            List<Feature> startZoneFeatures = new List<Feature>();

            // The final true asks for at most one start point, which is why only a count of
            // exactly 1 is used below.
            startZoneFeatures = await GetUpstreamStartFeaturesForZone(zone,
                startZoneFeatures,
                true,
                true,
                new HashSet<int>(),
                true, //we only need one start point at most here
                null);

            List<Feature> features = null;
            Feature startingFeature = null;
            MapPoint startPointGeom = null;

            if (startZoneFeatures.Count == 1)
            {
                features = await GetRealFeaturesForZoneFeaturesAsync(startZoneFeatures);

                if (features.Count > 0)
                {
                    startingFeature = features.ElementAt(0);
                }

                if (startingFeature != null)
                {
                    if (startingFeature.Geometry != null)
                    {
                        // The start feature's geometry is cast to MapPoint, so a start feature
                        // with any other geometry type throws here.
                        startPointGeom = (MapPoint)startingFeature.Geometry;

                        // Each side is scored by its closest piece. -1 means no piece has been
                        // measured yet.
                        foreach (Polyline aLinestring in leftPolylines)
                        {
                            distance = GeometryEngine.Distance(startPointGeom, aLinestring);
                            if (minLeftDist < 0 || distance < minLeftDist)
                            {
                                minLeftDist = distance;
                            }
                        }

                        foreach (Polyline aLinestring in rightPolylines)
                        {
                            distance = GeometryEngine.Distance(startPointGeom, aLinestring);
                            if (minRightDist < 0 || distance < minRightDist)
                            {
                                minRightDist = distance;
                            }
                        }

                        // Right wins only when it is strictly closer. For example, left 12.0 and
                        // right 3.5 gives "right", while a tie stays "left". An empty right list
                        // leaves -1, which compares as smaller, so it also gives "right".
                        if (minRightDist < minLeftDist)
                        {
                            upstreamSide = "right";
                        }
                    }
                }
            }
            return upstreamSide;
        }

        /// <summary>
        /// Resolves each zone row to its real feature and leaves out rows that resolve to null. The
        /// output can be shorter than the input, so positions in the two lists may not line up.
        /// </summary>
        private async Task<List<Feature>> GetRealFeaturesForZoneFeaturesAsync(List<Feature> zoneFeatures)
        {
            List<Feature> realFeatures = new List<Feature>();
            Feature realFeature = null;

            foreach (Feature zoneFeature in zoneFeatures)
            {
                realFeature = await GetRealFeatureForZoneFeatureAsync(zoneFeature);
                if (realFeature != null)
                {
                    realFeatures.Add(realFeature);
                }
            }

            return realFeatures;
        }

        /// <summary>
        /// Maps a zone row to the feature it stands for. The table name is matched exactly, letter
        /// case included, to choose the object ID column and class-code column. Any other table
        /// returns the zone feature itself.
        /// </summary>
        private async Task<Feature> GetRealFeatureForZoneFeatureAsync(Feature zoneFeature)
        {
            Feature foundFeature = null;
            string objectIDField = null;
            string codeField = null;

            switch(zoneFeature.FeatureTable.TableName)
            {
                case "EF_ZONE_DEVICE":
                    objectIDField = "DEV_FEATURE_CLASS_OBJECTID";
                    codeField = "DEV_FEATURE_CLASS_NAME";
                    break;
                case "EF_ZONE_LINE":
                    objectIDField = "LINE_FEATURE_CLASS_OBJECTID";
                    codeField = "LINE_FEATURE_CLASS_NAME";
                    break;
                case "EF_ZONE_OTHER_FEATURE":
                    objectIDField = "OTHER_FEATURE_CLASS_OBJECTID";
                    codeField = "OTHER_FEATURE_CLASS_NAME";
                    break;
                default:
                    break;
            }

            if (objectIDField == null || codeField == null)
            {
                foundFeature = zoneFeature;
            }
            else
            {
                // For example, an EF_ZONE_LINE row whose LINE_FEATURE_CLASS_OBJECTID is 42 gives
                // "42". The class code is read as a 16-bit number and mapped to a feature class
                // name by zoneGDBCache.
                string objectID = string.Format("{0}", zoneFeature.Attributes[objectIDField]);
                string fcName = zoneGDBCache.GetFeatureClassNameByCode(Convert.ToInt16(zoneFeature.Attributes[codeField]));
                // Passes null as the layer argument and false as the last argument, unlike the
                // trace's own lookup, which passes candidate layers and true.
                foundFeature = await GetAssociatedFeature(objectID, fcName, null, false);
            }

            return foundFeature;
        }

        //A-B-A or B-A-B logic doesn't apply because at the node point the outgoing or incoming
        //features are on both sides, so they're included anyway
        private async Task<bool> SetRestrictedOIDsForZoneAsync(Feature zone, TraceRestriction restrictions, List<Polyline> polylines)
        {
            // Collects the zone's device, other and line rows and resolves each group to real
            // features. For each zone table it records the object IDs that touch the kept
            // polylines; only the line group is called with true as the last argument.
            Dictionary<String, List<int>> restrictedOIDs = new Dictionary<string, List<int>>();

            List<Feature> boundingZoneFeatures = new List<Feature>();
            List<Feature> otherZoneFeatures = new List<Feature>();
            List<Feature> lineZoneFeatures = new List<Feature>();

            // The two false arguments control which devices GetZoneDevicesAsync returns; the
            // result is used as the zone's bounding devices.
            ICollection<Feature> boundingFeatures = await GetZoneDevicesAsync(zone, false, false);
            boundingZoneFeatures.AddRange(boundingFeatures);

            Feature[] otherFeatures = await GetZoneOthersAsync(zone);
            otherZoneFeatures.AddRange(otherFeatures);

            Feature[] lineFeatures = await GetZoneLinesAsync(zone);
            lineZoneFeatures.AddRange(lineFeatures);

            List<Feature> realBoundingFeatures = await GetRealFeaturesForZoneFeaturesAsync(boundingZoneFeatures);
            List<Feature> realOtherFeatures = await GetRealFeaturesForZoneFeaturesAsync(otherZoneFeatures);
            List<Feature> realLineFeatures = await GetRealFeaturesForZoneFeaturesAsync(lineZoneFeatures);

            restrictedOIDs["EF_ZONE_DEVICE"] = GetOIDsTouchingRestrictedZone(boundingZoneFeatures, realBoundingFeatures, polylines, false);
            restrictedOIDs["EF_ZONE_OTHER_FEATURE"] = GetOIDsTouchingRestrictedZone(otherZoneFeatures, realOtherFeatures, polylines, false);
            restrictedOIDs["EF_ZONE_LINE"] = GetOIDsTouchingRestrictedZone(lineZoneFeatures, realLineFeatures, polylines, true);

            // The dictionary is keyed by zone table name and always holds entries for
            // EF_ZONE_DEVICE, EF_ZONE_OTHER_FEATURE and EF_ZONE_LINE.
            restrictions.WhitelistZoneOIDs = restrictedOIDs;

            int oid = -1;
            //hacky reused subset flow
            foreach (Feature aBound in boundingZoneFeatures)
            {
                // OBJECTID is read as text and converted to Int32, so it can be compared with the
                // device ID list built above. A bounding device whose ID is in that list is kept
                // as a whitelisted bounding device.
                oid = Convert.ToInt32(aBound.Attributes["OBJECTID"].ToString());

                if (restrictedOIDs["EF_ZONE_DEVICE"].Contains(oid))
                {
                    restrictions.WhitelistBoundingDevices.Add(aBound);
                }
            }

            // Always true; the results are delivered through the restrictions object.
            return true;
        }
    }
}
