/*
 * Caches ArcGIS feature tables by name in two dictionaries, one for feature classes and one for
 * other tables. The first table added under a name wins, and looking up an unknown name returns
 * null. GetFeatureTableOrFeatureClass searches feature classes first, then tables, and throws when
 * neither holds the name. ZoneGeodatabaseCache keys tables by their service layer name instead.
 * When the EF_FEATURE_CLASS_CODE table is cached, it loads a code-to-name map from that table, and
 * on the first GetFeatureClassNamesAsync call it loads a lower-cased name list from the same
 * table. Until that table is cached, both lookups find nothing.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;

using System;
using System.Linq;
using Esri.ArcGISRuntime.Tasks.Offline;

namespace CyroRex.Models
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class ZoneGeodatabaseCache : GeodatabaseCache
    {
        /// <summary>
        /// Filled from EF_FEATURE_CLASS_CODE; this list holds lower-cased names, while the code map
        /// below keeps names in their stored case.
        /// </summary>
        List<string> _featureClassNames;
        Dictionary<int, string> _featureClassCodes;

        public ZoneGeodatabaseCache() : base()
        {
            _featureClassNames = new List<string>();
            _featureClassCodes = new Dictionary<int, string>();
        }

        private async Task CacheFeatureClassNames()
        {
            // Until the code table is cached there is nothing to query, and the name list stays empty.
            if (FeatureTables.ContainsKey("EF_FEATURE_CLASS_CODE"))
            {
                QueryParameters qp = new QueryParameters();
                // Only attribute values are read, so geometry is not requested.
                qp.ReturnGeometry = false;
                // The clause 1=1 matches every row.
                qp.WhereClause = "1=1";
                qp.MaxFeatures = 0;

                //Feature Class Names
                var featureTable = (FeatureTables["EF_FEATURE_CLASS_CODE"] as GeodatabaseFeatureTable);
                var featureClassNameEnumerator = await featureTable.QueryFeaturesAsync(qp);

                foreach (var featureClassName in featureClassNameEnumerator)
                {
                    string className = featureClassName.Attributes["FEATURE_CLASS_NAME"].ToString().ToLower();

                    if (!string.IsNullOrEmpty(className))
                    {
                        // Names are appended with no duplicate check, so a name on two rows
                        // appears twice.
                        _featureClassNames.Add(className);
                    }
                }
            }
        }

        private async Task CacheFeatureClassCodes()
        {
            //Feature Classes
            QueryParameters qp = new QueryParameters();
            qp.WhereClause = "1=1";
            qp.MaxFeatures = 0;

            // The indexer throws if the code table is not cached; CacheFeatureTable calls this
            // only after adding that table.
            var featureTable = (FeatureTables["EF_FEATURE_CLASS_CODE"] as GeodatabaseFeatureTable);

            var enumerator = await featureTable.QueryFeaturesAsync(qp);

            foreach (Feature f in enumerator)
            {
                // Rows without a FEATURE_CLASS_CODE attribute are skipped.
                if (f.Attributes.ContainsKey("FEATURE_CLASS_CODE"))
                {
                    int code = Convert.ToInt32(f.Attributes["FEATURE_CLASS_CODE"]);
                    string name = f.Attributes["FEATURE_CLASS_NAME"].ToString();

                    // For a repeated code the first row's name is kept, e.g. rows (4, Pole) and
                    // (4, Tower) leave 4 mapped to Pole.
                    if (!_featureClassCodes.ContainsKey(code))
                    {
                        _featureClassCodes.Add(code, name);
                    }
                }
            }
        }

        /// <summary>
        /// Because this is async void, control returns to the caller at the first await, so the
        /// code map may still be filling when the call returns, and the caller cannot catch a query
        /// failure.
        /// </summary>
        public override async void CacheFeatureTable(FeatureTable featureTable)
        {
            // The key is the service layer name, so a table whose TableName differs is stored
            // under its LayerInfo name.
            var tableName = GetRealZoneTableName(featureTable);

            if (!FeatureTables.ContainsKey(tableName))
            {
                FeatureTables.Add(tableName, featureTable);
            }

            // A repeated call for the code table queries again, but codes that are already present
            // keep their names.
            if (tableName.Equals("EF_FEATURE_CLASS_CODE"))
            {
                await CacheFeatureClassCodes();
            }
        }

        public async Task<List<string>> GetFeatureClassNamesAsync()
        {
            // An empty list triggers a fresh query on every call, so calls keep retrying until
            // names are found. The cached list instance itself is returned, so a caller that edits
            // it edits the cache.
            if (_featureClassNames.Count.Equals(0))
            {
                await CacheFeatureClassNames();
            }

            return _featureClassNames;
        }

        /// <summary>
        /// Expects a GeodatabaseFeatureTable. Whatever TableName holds, the result always ends up
        /// equal to LayerInfo.ServiceLayerName.
        /// </summary>
        private string GetRealZoneTableName(FeatureTable featureTable)
        {
            string realZoneTableName = string.Empty;
            var table = featureTable as GeodatabaseFeatureTable;
            string definedTableName = table.TableName;

            realZoneTableName = definedTableName;

            //if defined table name in SyncFeatureTable/GeodatabaseFeatureTable is not right, we have to
            //cache right feature table name from its LayerInfo. 
            string serviceLayerName = table.LayerInfo.ServiceLayerName;

            if (serviceLayerName != realZoneTableName)
            {
                realZoneTableName = serviceLayerName;
            }

            return realZoneTableName;
        }

        public string GetFeatureClassNameByCode(int code)
        {
            // Returns an empty string, never null, for an unknown code or a code mapped to null.
            string result = string.Empty;

            if (_featureClassCodes.ContainsKey(code) && _featureClassCodes[code] != null)
            {
                result = _featureClassCodes[code];
            }

            return result;
        }

        public int GetFeatureClassCodeByName(string name)
        {
            // Case is ignored by lower-casing both sides, so Pole and POLE match.
            var results = from x in _featureClassCodes
                          where x.Value.ToLower().Equals(name.ToLower())
                          select x;

            if (results.Count() > 1)
            {
                throw new Exception($"More than one feature class code found for the following name: {name}!");
            }

            // With no match, FirstOrDefault yields a default pair and the method returns 0.
            return results.FirstOrDefault().Key;
        }
    }

    public class GeodatabaseCache
    {
        /// <summary>
        /// In this class both maps are keyed by TableName; ZoneGeodatabaseCache overrides how
        /// tables are keyed.
        /// </summary>
        protected Dictionary<string, FeatureTable> FeatureClasses;
        protected Dictionary<string, FeatureTable> FeatureTables;

        public GeodatabaseCache()
        {
            FeatureClasses = new Dictionary<string, FeatureTable>();
            FeatureTables = new Dictionary<string, FeatureTable>();
        }

        /// <summary>
        /// A later table with the same TableName is ignored and the first one stays.
        /// </summary>
        public virtual void CacheFeatureClass(FeatureTable featureClass)
        {
            if (!FeatureClasses.ContainsKey(featureClass.TableName))
            {
                FeatureClasses.Add(featureClass.TableName, featureClass);
            }
        }

        public virtual void CacheFeatureTable(FeatureTable featureTable)
        {
            if (!FeatureTables.ContainsKey(featureTable.TableName))
            {
                FeatureTables.Add(featureTable.TableName, featureTable);
            }
        }

        public FeatureTable GetFeatureClass(string name)
        {
            FeatureTable featureClass = null;

            if (FeatureClasses.ContainsKey(name))
            {
                featureClass = FeatureClasses[name];
            }

            return featureClass;
        }

        public FeatureTable GetFeatureTable(string name)
        {
            FeatureTable featureTable = null;

            if (FeatureTables.ContainsKey(name))
            {
                featureTable = FeatureTables[name];
            }

            return featureTable;
        }

        /// <summary>
        /// True when either map holds at least one table.
        /// </summary>
        public bool HasCachedData()
        {
            return FeatureClasses.Count > 0 || FeatureTables.Count > 0;
        }

        public List<FeatureTable> GetFeatureClassList()
        {
            // Builds a new list, so changing it leaves the cache intact, though the table objects
            // are shared.
            List<FeatureTable> featureClassList = new List<FeatureTable>();

            foreach (var d in FeatureClasses.Values)
            {
                featureClassList.Add(d);
            }

            return featureClassList;
        }

        public FeatureTable GetFeatureTableOrFeatureClass(string name)
        {
            // Feature classes are checked first, so a name present in both maps returns the class.
            FeatureTable featureTable = GetFeatureClass(name);

            if (featureTable == null)
            {
                featureTable = GetFeatureTable(name);
            }
            if (featureTable == null)
            {
                throw new Exception($"Failed to get feature table or feature class for the following feature name: {name}!");
            }

            return featureTable;
        }
    }
}
