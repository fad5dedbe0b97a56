using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Models;
using Esri.ArcGISRuntime.Data;
using System.Collections;
using CyroRex.Components;
using static CyroRex.ViewModels.TracingToolViewModel;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Symbology;
using Xamarin.Forms;
using static CyroRex.Components.EFEnums;
using System.Diagnostics;
using CyroRex.Behaviors;

namespace CyroRex.ViewModels
{
    /// <summary>
    /// This partial class contains the queries made by the TracingToolView model that it needs (besides the actual
    /// tracing queries) in order to fulfill its data-binding requirements.
    /// </summary>
    public partial class TracingToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Tries to find a zone-device feature for the feature with the given global ID. If zoneId > 0, the search
        /// is restricted to the zone with that ID. When nothing is found, the EF_ZONE_OTHER_FEATURE table is searched.
        /// For gas traces, the found rows are added to m_zones when their zone is not yet contained.
        /// </summary>
        private async Task<Feature> GetZoneDeviceForFeatureAsync(string globalID, int zoneId, GeometryType geometryType)
        {
            string zoneType = string.Empty;
            string devPrefix = string.Empty;
            if (geometryType == GeometryType.Point)
            {
                zoneType = "DEVICE";
                devPrefix = "DEV";
            }
            else if (geometryType == GeometryType.Polyline)
            {
                zoneType = "LINE";
                devPrefix = "LINE";
            }
            else
            {
                zoneType = "OTHER_FEATURE";
                devPrefix = "OTHER";
            }
            var tblDevice = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_" + zoneType);
            // Global IDs are matched as braced upper-case text, and single quotes are doubled so
            // the literal stays intact; for example, the ID ab'c becomes '{AB''C}'.
            string queryString = devPrefix + "_FEATURE_CLASS_OBJECTID = '{" + globalID.ToUpper().Replace("'", "''") + "}'";          
            if (zoneId > 0)
            {
                queryString += " AND EF_ZONE_OBJECTID=" + zoneId.ToString();
            }
            var qryZone = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblDevice, queryString);
            // When the geometry-specific table has no row, the lookup falls back to
            // EF_ZONE_OTHER_FEATURE. For geometry that is neither a point nor a polyline, this
            // repeats the first query against the same table.
            if (qryZone.Count() == 0)
            {
                tblDevice = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_OTHER_FEATURE");
                queryString = "OTHER_FEATURE_CLASS_OBJECTID = '{" + globalID.ToUpper().Replace("'", "''") + "}'";
                if (zoneId > 0)
                {
                    queryString += " AND EF_ZONE_OBJECTID=" + zoneId.ToString();
                }
                qryZone = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblDevice, queryString);
            }
            // Only the first row is returned. Without a zoneId filter, a feature referenced by
            // several zones yields whichever row the query returns first.
            Feature foundZoneDevice = qryZone.FirstOrDefault();
            if (m_TracingType == TracingType.Gas && m_activeTool != MapToolType.AddSqueeze)
            {
                foreach (Feature f in qryZone)
                {
                    // Rows are compared by EF_ZONE_OBJECTID, so a zone already present in m_zones
                    // is not added again. This branch runs for gas traces unless the active tool's
                    // is AddSqueeze.
                    if (!m_zones.Select(z => z.Attributes["EF_ZONE_OBJECTID"]).Contains(f.Attributes["EF_ZONE_OBJECTID"]))
                    {
                        m_zones.Add(f);
                    }
                }
            }

            // This pass also adds rows when the active tool is AddOpenValve, whatever the trace
            // type. Rows are added only when their EF_ZONE_OBJECTID is not yet in m_zones.
            if (((m_TracingType == TracingType.Gas && m_activeTool != MapToolType.AddSqueeze) || (m_activeTool == MapToolType.AddOpenValve)))
            {
                foreach (Feature f in qryZone)
                {
                    var eltsInM_zones = m_zones.Select(z => z.Attributes["EF_ZONE_OBJECTID"]);
                    if (!eltsInM_zones.Contains(f.Attributes["EF_ZONE_OBJECTID"]))
                    {
                        m_zones.Add(f);
                    }
                }
            }
            return foundZoneDevice;
        }

        /// <summary>
        /// Gets all zone devices for a zone with ID = zoneID.  Has two optional parameters.  If startOnly is true, then
        /// the results will be filtered to contain only devices where IS_START = true, IS_END = false.
        /// If valveFilter is true, then the results will be filtered to contain only devices of the following 
        /// valve featureclasses:
        /// EF_GS01_VALVE=133
        /// EF_GST01_IKEO=125
        /// EF_GS01_SQUEEZE = 120
        /// 
        /// precondition: zone with ID=zoneID exists.
        /// </summary>
        private async Task<ICollection<Feature>> GetZoneDevicesAsync(int zoneID, bool startOnly, bool valveFilter = false)
        {
            var tblZone = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE");
            var tblZoneDevice = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_DEVICE");
            bool zdIsStart = false;
            bool zdIsEnd = false;
            short zdDevicekey = -1;
            List<int> valveCodes = new List<int>();

            // Set up the list of possible valve codes.
            valveCodes.AddRange(new List<int>()
            {
                133, // [EF_GS01_VALVE] BRAMENEX_GAS.GP;
                125, // [EF_GST01_IKEO] BRAMENEX_GAS.GP;
                120  // [EF_GS01_SQUEEZE] BRAMENEX_GAS.GP;
            }
           );

            // Build up list-o-features to return.
            var zoneDevices = new List<Feature>();
            if (tblZone != null && tblZoneDevice != null)
            {
                string strQuery = "EF_ZONE_OBJECTID=" + zoneID.ToString();
                var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZoneDevice, strQuery);
                if (foundFeatures != null)
                {
                    foreach (var foundDeviceRow in foundFeatures)
                    {
                        zdIsStart = Convert.ToBoolean(foundDeviceRow.Attributes["IS_START"]);
                        zdIsEnd = Convert.ToBoolean(foundDeviceRow.Attributes["IS_END"]);
                        // A device counts as a start device only when IS_START is true and IS_END
                        // is false. When startOnly is false, every row found is kept.
                        if ((startOnly & zdIsStart & !zdIsEnd) // start-only devices
                            || !startOnly)  // all devices we found
                        {
                            // With valveFilter, keep only the valve codes we want.
                            if (valveFilter)
                            {
                                // The class code is unboxed as a short, so the attribute must hold
                                // a short value for this cast to succeed.
                                zdDevicekey = (short)foundDeviceRow.Attributes["DEV_FEATURE_CLASS_NAME"];
                                if (valveCodes.Contains(zdDevicekey))
                                {
                                    zoneDevices.Add(foundDeviceRow);
                                }
                            }
                            else
                            {
                                zoneDevices.Add(foundDeviceRow);
                            }
                        }
                    }
                }
            }
            return zoneDevices;
        }

        /// <summary>
        /// Get all devices for a given EF_ZONE (zone variable is the row in the EF_ZONE table).
        /// </summary>
        private async Task<ICollection<Feature>> GetZoneDevicesAsync(Feature zone, bool startOnly, bool valveFilter = false)
        {
            var tblZone = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE");
            ICollection<Feature> zoneFeatures = null;
            if (tblZone != null)
            {
                // The zone's ID is read from the EF_ZONE object-ID field and passed to the zone-ID
                // overload. When the EF_ZONE table is missing, this returns null, not an empty
                // collection.
                zoneFeatures = await GetZoneDevicesAsync(Convert.ToInt32(zone.Attributes[((GeodatabaseFeatureTable)tblZone).ObjectIdField].ToString()), startOnly, valveFilter);
            }
            return zoneFeatures;
        }

        /// <summary>
        /// Get all lines in a EF_ZONE (zone variable is the row in the EF_ZONE table).
        /// </summary>
        private async Task<Feature[]> GetZoneLinesAsync(Feature zone)
        {
            var tblZoneLines = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_LINE");
            string strQuery = "EF_ZONE_OBJECTID=" + zone.Attributes[((GeodatabaseFeatureTable)tblZoneLines).ObjectIdField].ToString();
            var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZoneLines, strQuery);
            List<Feature> lines = new List<Feature>();
            foreach (var f in foundFeatures)
            {
                lines.Add(f);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Get all other features in a EF_ZONE (zone variable is the row in the EF_ZONE table).
        /// </summary>
        private async Task<Feature[]> GetZoneOthersAsync(Feature zone)
        {
            var tblZoneOthers= zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_OTHER_FEATURE");
            string strQuery = "EF_ZONE_OBJECTID=" + zone.Attributes[((GeodatabaseFeatureTable)tblZoneOthers).ObjectIdField].ToString();
            var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZoneOthers, strQuery);
            List<Feature> others = new List<Feature>();
            foreach (var f in foundFeatures)
            {
                others.Add(f);
            }
            return others.ToArray();
        }

        /// <summary>
        /// Gets a list of zone features for the given feature; if restrictToSelectedSubtypes == true, it will check for
        /// Zone Subtype filter control and will determine which zones are acceptable (i.e., it will also take into 
        /// account which zones were selected in the ZoneSubtype dropdown, if it was being used).
        /// </summary>
        private async Task<List<Feature>> GetZonesForFeatureAsync(Feature aFeature, bool restrictToSelectedSubtypes = false)
        {
            List<Feature> foundZones = new List<Feature>();
            if (aFeature != null)
            {
                try
                {
                    GeodatabaseFeatureTable geoFeatureTable = (GeodatabaseFeatureTable)aFeature.FeatureTable;
                    string globalID = GetGlobalIDForFeature(aFeature, geoFeatureTable.GlobalIdField);
                    // -1 is passed as the object ID because the global ID identifies the feature.
                    // The table name is supplied both as alias and as name, so the selected asset
                    // is not consulted.
                    RetrievedZones retrievedZones = await GetZonesForFeature(-1, globalID, restrictToSelectedSubtypes, geoFeatureTable.TableName, aFeature.FeatureTable.TableName);
                    if(retrievedZones.ZoneFeatures != null)
                    {
                        foundZones.AddRange(retrievedZones.ZoneFeatures);
                    }
                }
                catch
                {
                }
            }
            // A null feature, or any exception while looking up zones, yields an empty list.
            return foundZones;
        }

        /// <summary>
        /// Gets valid zones based on a specified globalID, possibly including a restriction to the zone 
        /// subtypes contained within the view model. If the view model does not 
        /// contain zone subtypes, it gets all valid zones by default.
        /// </summary>
        private async Task<RetrievedZones> GetZonesForFeature(int objectId, string globalID, 
            bool restrictToSelectedSubtypes = false, string featureAlias=null, string featureName=null)
        {
            BusyContent = "Getting zones for feature...";
            IsBusy = true;
            string gotFromRefTable = null;
            ArrayList zoneReferences = new ArrayList();
            HashSet<string> uniqueZoneIDs = new HashSet<string>();
            if (ConfigManager.TracingToolSettings.SimulateLatency)
            {
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            }
            if(string.IsNullOrEmpty(featureAlias) && string.IsNullOrEmpty(featureName))
            {
                // Without explicit table names, the selected asset supplies them. This path
                // returns null rather than an empty result when there is no selected feature or
                // objectId is not positive, so callers must check for null.
                if (m_SelectedAsset.Feature == null || objectId <= 0)
                {
                    IsBusy = false;
                    return null;
                }
                else
                {
                    GeodatabaseFeatureTable geoFeatureTable = (GeodatabaseFeatureTable)m_SelectedAsset.Feature.FeatureTable;
                    featureAlias = geoFeatureTable.TableName;
                    featureName = m_SelectedAsset.Feature.FeatureTable.TableName;
                }
            }
            // Reference tables are tried in the order device, other feature, line. The first table
            // that yields rows wins, ZoneRefType records which one it was, and the later tables
            // are not queried.
            await AppendZoneRefsForFeature(zoneReferences, "EF_ZONE_DEVICE", "DEV_FEATURE_CLASS_NAME", 
                "DEV_FEATURE_CLASS_OBJECTID", featureName, objectId, globalID);
            if (zoneReferences.Count > 0)
            {
                gotFromRefTable = "EF_ZONE_DEVICE";
            }
            else
            {
                await AppendZoneRefsForFeature(zoneReferences, "EF_ZONE_OTHER_FEATURE", "OTHER_FEATURE_CLASS_NAME", 
                    "OTHER_FEATURE_CLASS_OBJECTID", featureName, objectId, globalID);
                if (zoneReferences.Count > 0)
                {
                    gotFromRefTable = "EF_ZONE_OTHER_FEATURE";
                }
                else
                {
                    await AppendZoneRefsForFeature(zoneReferences, "EF_ZONE_LINE", "LINE_FEATURE_CLASS_NAME",
                        "LINE_FEATURE_CLASS_OBJECTID", featureName, objectId, globalID);
                    if (zoneReferences.Count > 0)
                    {
                        gotFromRefTable = "EF_ZONE_LINE";
                    }
                }
            }
            // Several reference rows can point to the same zone. The set keeps each zone ID once.
            foreach(Feature refFeature in zoneReferences)
            {
                string zoneID = refFeature.Attributes["EF_ZONE_OBJECTID"].ToString();
                if (!uniqueZoneIDs.Contains(zoneID))
                {
                    uniqueZoneIDs.Add(zoneID);
                }
            }
            List<Feature> zones = new List<Feature>();
            // The IDs become one IN list. For example, the IDs 12 and 40 produce "OBJECTID IN
            // (12,40)" when the object-ID field is OBJECTID.
            if(uniqueZoneIDs.Count > 0)
            {
                // Query the EF_ZONES class to get the actual zone features:
                List<long> allowableZoneSubtypes = null;
                // The subtype filter applies only when it is requested and the dropdown is shown.
                // Otherwise the list stays null, and CanTraceZone then accepts every zone.
                if (restrictToSelectedSubtypes && ShowZoneSubtypeItems)
                {
                    allowableZoneSubtypes = GetAllowableZoneSubtypeIDs();
                }

                var tblZone = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE");
                string carrier = string.Empty;
                string builtList = string.Empty;
                foreach (string id in uniqueZoneIDs)
                {
                    builtList += carrier + id;
                    carrier = ",";
                }
                string strQuery = ((GeodatabaseFeatureTable)tblZone).ObjectIdField + " IN (" + builtList + ")";
                var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZone, strQuery);
                foreach (var zone in foundFeatures)
                {
                    if (CanTraceZone(zone, allowableZoneSubtypes))
                    {
                        zones.Add(zone);
                    }
                }
            }
            IsBusy = false;
            return new RetrievedZones() { ZoneFeatures = zones, ZoneRefType = gotFromRefTable };
        }

        /// <summary>
        /// Returns a flag to indicate whether this zone can be traced or not, based on the list of zone types that 
        /// were selected in the UI by the user. If the incoming list of zone type IDs is null, this method always 
        /// returns true.
        /// </summary>
        private bool CanTraceZone(Feature aZone, List<long> allowableZoneTypeIDs)
        {
            bool okayToTrace = (aZone != null);
            if (okayToTrace && allowableZoneTypeIDs != null)
            {
                // The type ID is unboxed as an int and widened to long for the lookup. An
                // attribute stored as any other type throws here.
                int subtypeID = (int)aZone.Attributes["EF_ZONE_TYPE_ID"];
                okayToTrace = allowableZoneTypeIDs.Contains(subtypeID);
            }
            return okayToTrace;
        }

        /// <summary>
        /// Returns a list of the Zone subtype IDs generated from the enabled Zone Subtypes (UseInTrace == true).
        /// </summary>
        private List<long> GetAllowableZoneSubtypeIDs()
        {
            List<long> allowableIDs = new List<long>();
            foreach (ZoneSubtype aSubtype in ZoneSubtypeItems)
            {
                if (aSubtype.UseInTrace)
                {
                    allowableIDs.Add(aSubtype.ZoneSubtypeID);
                }
            }
            return allowableIDs;
        }

        /// <summary>
        /// This method clears the ZoneSubtypeItems. Unless doClear is set to true, it then retrieves the 
        /// ZoneSubtypeItems for the trace start asset, sorted on ZoneSubtype Name. The ZoneSubtypeItems is used by
        /// the UI in order to filter the zones sent back by the Tracing Task. An empty result list is a flag to 
        /// the UI that there were no zones associated with the identified asset.
        /// </summary>
        private async Task<bool> SetZoneSubtypes(bool doClear = false)
        {
            // The clear happens without notifications because both properties are raised once
            // below, after the list is refilled.
            ClearZoneSubtypeItems(false);
            if (!doClear)
            {
                var unsortedZoneSubtypes = await GetZoneSubtypesForTraceStartAsset();
                foreach (var aSubtype in unsortedZoneSubtypes)
                {
                    _ZoneSubtypeItems.Add(aSubtype);
                }
            }
            OnPropertyChanged("ZoneSubtypeItems");
            OnPropertyChanged("ShowZoneSubtypeItems");
            return true;
        }

        private void ClearZoneSubtypeItems(bool notifyPropertyChanged = true)
        {
            _ZoneSubtypeItems.Clear();
            if (notifyPropertyChanged)
            {
                OnPropertyChanged("ZoneSubtypeItems");
                OnPropertyChanged("ShowZoneSubtypeItems");
            }
        }

        /// <summary>
        /// Returns a List of ZoneSubtype objects based on the zone(s) found for the currently selected asset.
        /// </summary>
        private async Task<List<ZoneSubtype>> GetZoneSubtypesForTraceStartAsset()
        {
            List<ZoneSubtype> zoneSubtypes = new List<ZoneSubtype>();
            HashSet<long> zoneTypeIDs = new HashSet<long>();
            if (m_SelectedAsset != null && !string.IsNullOrEmpty(m_SelectedAsset.GlobalId))
            {
                RetrievedZones retrievedZones = await GetZonesForFeature(m_SelectedAsset.ObjectId, m_SelectedAsset.GlobalId);
                foreach (Feature zoneRow in retrievedZones?.ZoneFeatures ?? new List<Feature>())
                {
                    try
                    {
                        // Rows whose EF_ZONE_TYPE_ID is not an int are skipped silently. The set
                        // removes repeated types.
                        zoneTypeIDs.Add((int)zoneRow.Attributes["EF_ZONE_TYPE_ID"]);
                    }
                    catch { }
                }
                if (zoneTypeIDs.Count > 0)
                {
                    var tblZoneType = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_TYPE");
                    QueryParameters queryParams = new QueryParameters();
                    queryParams.ReturnGeometry = false;
                    foreach (long zoneTypeID in zoneTypeIDs)
                    {
                        // Zone type IDs are used directly as object IDs of EF_ZONE_TYPE rows.
                        queryParams.ObjectIds.Add(zoneTypeID);
                    }
                    var qryZoneTypeResults = await tblZoneType.QueryFeaturesAsync(queryParams);
                    foreach (Feature aZoneType in qryZoneTypeResults)
                    {
                        zoneSubtypes.Add(new ZoneSubtype(aZoneType));
                    }
                }
            }
            if (zoneSubtypes.Count > 0)
            {
                // Items are sorted by name with string.CompareTo, which is culture-sensitive.
                zoneSubtypes.Sort((item1, item2) => { return item1.ZoneSubtypeName.CompareTo(item2.ZoneSubtypeName); });
            }
            return zoneSubtypes;
        }

        /// <summary>
        /// Gets the zone associated with a given zoneID.  zoneID is given as the OBJECTID of a row in the EF_ZONE
        /// table.
        /// </summary>
        private async Task<Feature> GetZoneAsync(int zoneId)
        {
            var tblZone = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE");
            // Only the first matching zone is returned. The result is null when no zone has this
            // object ID.
            string strQuery = ((GeodatabaseFeatureTable)tblZone).ObjectIdField + " = " + zoneId.ToString() + string.Empty;
            var foundFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZone, strQuery);
            return foundFeatures.FirstOrDefault();
        }

        /// <summary>
        /// Appends the rows of a zone reference table to the zoneReferences list. This method allows us to 
        /// query for relevant zone-defining device refs, zone-defining line refs, or zone-defining
        /// other refs. Returns false when no feature class code is found for featureName.
        /// </summary>
        private async Task<bool> AppendZoneRefsForFeature(ArrayList zoneReferences, string tableName, string featureClassFieldName,
            string objIdFieldName, string featureName, int objectId, string globalId)
        {
            var tblRefTable = zoneGDBCache.GetFeatureTableOrFeatureClass(tableName);
            int featureClassID = zoneGDBCache.GetFeatureClassCodeByName(featureName);
            // A class code of zero or less means the feature name is unknown. Nothing is appended,
            // so the caller sees no rows and moves on to the next reference table.
            if (featureClassID <= 0)
            {
                return false;
            }
            string strRefQuery = string.Empty;
            // Without a global ID, a row must match both the class code and the object ID. With a
            // global ID, the global ID alone is matched and the class code is ignored.
            if (string.IsNullOrEmpty(globalId))
            {
                strRefQuery = featureClassFieldName + "=" + featureClassID.ToString() + " AND " + objIdFieldName + "=" + objectId.ToString();
            }
            else
            {
                strRefQuery = objIdFieldName + "='{" + globalId.ToUpper().Replace("'", "''") + "}'";
            }
            var foundRefFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblRefTable, strRefQuery);
            foreach (var refRow in foundRefFeatures)
            {
                zoneReferences.Add(refRow);
            }
            return true;
        }

        /// <summary>
        /// Returns the Zone Type feature from the EF_ZONE_TYPE table based on the zone-type ID on the incoming zone.
        /// </summary>
        private async Task<Feature> GetZoneTypeFeatureAsync(Feature zone)
        {
            Feature zoneType = null;
            var tblZoneTypes = zoneGDBCache.GetFeatureTable("EF_ZONE_TYPE");
            // Only the first matching zone-type row is kept. The result is null when the zone's
            // type ID matches no row.
            string strQuery = ((GeodatabaseFeatureTable)tblZoneTypes).ObjectIdField + "=" + zone.Attributes["EF_ZONE_TYPE_ID"].ToString();
            var foundZoneTypeFeatures = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)tblZoneTypes, strQuery);
            foreach (var zoneRow in foundZoneTypeFeatures)
            {
                zoneType = zoneRow;
                break;
            }
            return zoneType;
        }

        /// <summary>
        /// This method is intended for Gas Trace only, but is constructed to be somewhat general. Upon identifying a 
        /// trace start feature, we do the following:
        /// 1. Restrict to Downstream.
        /// 2. Restrict to protective and/or affected only, depending on user tool selection
        /// 3. Check to see if there are any Restrictions defined on the start asset. If so, we collect info
        ///    about the restrictions in order to filter the elements returned by the tracing task.
        /// 4. Call the tracing task 
        /// </summary>
        /// <param name="protectiveOnly"></param>
        /// <param name="customersOnly"></param>
        private async Task<bool> TraceDownstreamFeatures(bool protectiveOnly, bool customersOnly)
        {
            // When a stop point sits on the start asset, only a warning is shown and no trace
            // runs. The method still returns true.
            if (StopPointAndStartPointSameAsset())
            {
                EFMessenger.warningMsg("The start point is the same asset as at least one stop point.  Remove the stop point placed on the same asset and try again.");
            }
            else
            {
                if (protectiveOnly && !customersOnly)
                {
                    BusyContent = "Tracing downstream protective devices...";
                }
                else if (!protectiveOnly & customersOnly)
                {
                    BusyContent = "Tracing downstream affected customers...";
                }
                else
                {
                    BusyContent = "Tracing downstream features...";
                }
                IsBusy = true;
                if (ConfigManager.TracingToolSettings.SimulateLatency)
                {
                    await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
                }
                int objId = m_SelectedAsset.ObjectId;
                RetrievedZones retrievedZones = await GetZonesForFeature(objId, m_SelectedAsset.GlobalId, true);
                // When a nodal trace is used, the zone walk below is skipped entirely.
                if (await ShouldUseNodalTraceAsync(retrievedZones))
                {
                    await PerformNodalTraceAsync(false, protectiveOnly, customersOnly, false, false,
                        m_SelectedAsset.GlobalId, new List<string>());
                }
                else
                {
                    TraceRestriction restrictions = null;
                    // Restrictions come only from the first zone found, and only when the last
                    // identify did not report an EF zone device.
                    if (retrievedZones.ZoneFeatures.Count > 0 && !m_LastIdentifiedFeaturesHadEFZoneDevice)
                    {
                        restrictions = await GetTraceRestrictionsAsync(retrievedZones.ZoneFeatures.ElementAt(0), m_LastMapPoint, true, true);
                    }

                    string refType = retrievedZones.ZoneRefType;
                    // m_zones is replaced by the zones found here. GetZoneDeviceForFeatureAsync
                    // may append further rows to it during the loop below.
                    m_zones = retrievedZones.ZoneFeatures;
                    var geometryType = m_SelectedAsset.ObjectGraphic.Geometry.GeometryType;
                    if (m_zones != null && m_zones.Count > 0 && refType != null)
                    {
                        List<Feature> downstreamFeatures = new List<Feature>();
                        foreach (Feature foundZone in m_zones.ToList())
                        {
                            if (refType.Equals("EF_ZONE_DEVICE"))
                            {
                                // The global ID is preferred. Without one, the object ID text is
                                // used in its place and is still queried in braced global-ID form.
                                Feature zoneDevice = await GetZoneDeviceForFeatureAsync(
                                    !string.IsNullOrEmpty(m_SelectedAsset.GlobalId) ? m_SelectedAsset.GlobalId : m_SelectedAsset.ObjectId.ToString(),
                                    Convert.ToInt32(foundZone.Attributes["OBJECTID"]), geometryType);
                                bool devZoneIsStart = false;
                                if (zoneDevice != null)
                                {
                                    // For device references, a zone is walked only when the asset
                                    // is a start device of that zone, that is, IS_START is true
                                    // and IS_END is false.
                                    devZoneIsStart = Convert.ToBoolean(zoneDevice.Attributes["IS_START"])
                                        && !Convert.ToBoolean(zoneDevice.Attributes["IS_END"]);
                                    if (devZoneIsStart)
                                    {
                                        // Each zone gets a fresh visited set, so zones do not
                                        // share visited state with one another.
                                        await GetDownstreamFeaturesForZone(foundZone, downstreamFeatures, devZoneIsStart, new HashSet<int>(), restrictions);
                                    }
                                }
                            }
                            else if (refType.Equals("EF_ZONE_LINE") || refType.Equals("EF_ZONE_OTHER_FEATURE"))
                            {
                                Feature zoneDevice = await GetZoneDeviceForFeatureAsync(
                                    !string.IsNullOrEmpty(m_SelectedAsset.GlobalId) ? m_SelectedAsset.GlobalId : m_SelectedAsset.ObjectId.ToString(),
                                    Convert.ToInt32(foundZone.Attributes["OBJECTID"]), geometryType);
                                if (zoneDevice != null)
                                {
                                    // For line or other-feature references, any matching zone row
                                    // starts the walk, with the start flag forced to true.
                                    await GetDownstreamFeaturesForZone(foundZone, downstreamFeatures, true, new HashSet<int>(), restrictions);
                                }
                            }
                        }
                        // Filtering for protective devices or customers happens once, after the
                        // features from every zone have been collected.
                        downstreamFeatures = FilterFoundFeatures(downstreamFeatures, protectiveOnly, customersOnly);
                        if (ConfigManager.TracingToolSettings.ExcludeStartPoint)
                        {
                            // The start asset is removed only after filtering, and only when
                            // ExcludeStartPoint is set.
                            RemoveStartPointFromFeatureList(downstreamFeatures);
                        }
                        await AddFeaturesToAssetItems(downstreamFeatures);
                        if (ConfigManager.TracingToolSettings.ZoomToTrace)
                        {
                            await ZoomToTrace();
                        }
                        // Zoom-to-trace is enabled after every successful zone trace, even when
                        // automatic zooming is turned off.
                        ZoomToTraceCommand.IsEnabled = true;
                    }
                    else
                    {
                        // No zones found for the currently selected start point; no trace could be done, report
                        // an error:
                        await EFMessenger.warningMsg("No zones found for selected feature. Please try again...");
                    }
                }
                // The busy flag is cleared on both the zone path and the nodal path.
                IsBusy = false;
            }
            return true;
        }
    }
}
