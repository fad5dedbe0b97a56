using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace CyroRex.Utils.Tracing
{
    /// <summary>
    /// Walks the node graph held in EF_ZONE_DEVICE, EF_ZONE_LINE and EF_ZONE_OTHER_FEATURE. Records
    /// link when one record's out node equals another's in node inside the same zone.
    /// </summary>
    public class NodalTracingEngine
    {
        //Singleton variables
        static NodalTracingEngine _Instance = null;
        private Dictionary<String, String[]> TracingTablesFields;

        public event TraceRecordTraversedEventHandler TraceRecordTraversed;

        /// <summary>
        /// Lazily created with no locking. Two threads reading this first at the same time could
        /// each build an instance, and subscribers on the discarded one would then miss events.
        /// </summary>
        public static NodalTracingEngine Instance
        {
            get
            {
                if (null == _Instance)
                {
                    _Instance = new NodalTracingEngine();
                }
                return _Instance;
            }
        }

        private NodalTracingEngine()
        {
            // Each value holds the column with the asset global ID at index 0 and the feature
            // class code column at index 1. AddTraceResults and FindStartRecords both depend on
            // that order.
            TracingTablesFields = new Dictionary<string, string[]>();
            String[] deviceFields = { "DEV_FEATURE_CLASS_OBJECTID", "DEV_FEATURE_CLASS_NAME" };
            String[] lineFields = { "LINE_FEATURE_CLASS_OBJECTID", "LINE_FEATURE_CLASS_NAME" };
            String[] otherFields = { "OTHER_FEATURE_CLASS_OBJECTID", "OTHER_FEATURE_CLASS_NAME" };
            TracingTablesFields["EF_ZONE_DEVICE"] = deviceFields;
            TracingTablesFields["EF_ZONE_LINE"] = lineFields;
            TracingTablesFields["EF_ZONE_OTHER_FEATURE"] = otherFields;
        }

        /// <summary>
        /// Opens its own connection for each call and closes it on return. Result is left Undefined
        /// only if an exception escapes, since every branch below sets it.
        /// </summary>
        public TracingResults PerformTrace(String tracingDatabase, bool isUpstream, bool protectiveOnly, bool customersOnly, bool upstreamOneLevelOnly, bool suppressHighlights, String startFeature, List<String> stopFeatures, List<String> zoneSubTypes, IReadOnlyList<String> tableWhitelist)
        {
            TracingResults results = new TracingResults();
            using (var connection = new SqliteConnection($"Data Source={tracingDatabase}"))
            {
                connection.Open();

                //Short hand case.  The user elected to stop at the specified feature (stop feature).  In this case, don't
                //bother to do the trace.
                if (IsStartFeatureInStopFeatures(startFeature, stopFeatures))
                {
                    // A start feature that is also a stop feature returns with an empty ResultSet
                    // and no traversal events.
                    results.Result = TracingResult.StartAndStopAreSame;
                }
                else
                {
                    //We perform the trace in two steps.  First, we find all of the start records, and then we look for all records that
                    //flow off of it.

                    // Until proven otherwise, assume that the only starting records we foudn are tie points.
                    // We mark this false if we find any non-tie points
                    bool allRecordsAreTiePoints = true;
                    List<TracingDatabaseRecord> startRecords = new List<TracingDatabaseRecord>();
                    // Find all of the potential starting features (could have more than one, based on FLISR tool, since there are underlying assets)
                    List<TracingDatabaseRecord> potentialStartRecords = FindStartRecords(startFeature, zoneSubTypes, isUpstream, connection);
                    // Tie points are dropped as starting points because ShouldProceed never walks
                    // through one.
                    foreach (TracingDatabaseRecord startRecord in potentialStartRecords)
                    {
                        if (!startRecord.IsTiePoint)
                        {
                            // We found at least one (non-tie point), so this is a legit problem to solve
                            allRecordsAreTiePoints = false;

                            // Since we are continuing on, save the non-tie point to the startRecords (in case, we find more
                            // than one start (generation and substation both at the start of the feeder)
                            startRecords.Add(startRecord);
                        }
                    }

                    // For some reason, all the records we found to start the trace from are tie-points, 
                    // so we can't complete the trace, reported tie point
                    if (allRecordsAreTiePoints && potentialStartRecords.Count > 0)
                    {
                        // Reported only when at least one start was found and every one was a tie
                        // point. If nothing was found at all, the result falls through to
                        // NoStartFound instead.
                        results.Result = TracingResult.TiePoint;
                    }
                    else if (startRecords.Count == 0)
                    {
                        // Nothing to start the trace from
                        results.Result = TracingResult.NoStartFound;
                    }
                    else
                    {                        
                        //Keep track of the records we have viewed
                        Dictionary<TracingDatabaseRecordType, HashSet<long>> processedRecords = new Dictionary<TracingDatabaseRecordType, HashSet<long>>();
                        // One visited set is shared across every start record. An asset reached
                        // from one start is therefore not expanded again from another, so the
                        // ResultSet holds the union without repeats.
                        processedRecords[TracingDatabaseRecordType.Device] = new HashSet<long>();
                        processedRecords[TracingDatabaseRecordType.InterestingFeature] = new HashSet<long>();
                        processedRecords[TracingDatabaseRecordType.Line] = new HashSet<long>();

                        foreach (TracingDatabaseRecord startRecord in startRecords)
                        {
                            AddTraceResults(startRecord, results, isUpstream, upstreamOneLevelOnly, connection, processedRecords, tableWhitelist, stopFeatures, suppressHighlights, protectiveOnly);
                        }

                        //We've finished - make sure we are marked as success
                        results.Result = TracingResult.Success;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Compares global IDs with a case-insensitive match. A null or empty start feature never
        /// matches, and a null entry in stopFeatures would throw.
        /// </summary>
        private bool IsStartFeatureInStopFeatures(String startFeature, List<String> stopFeatures)
        {
            bool startInStopFeature = false;
            if (null != stopFeatures && !String.IsNullOrEmpty(startFeature))
            {
                foreach (String stopFeature in stopFeatures)
                {
                    if (startFeature.ToUpper().Equals(stopFeature.ToUpper()))
                    {
                        startInStopFeature = true;
                        break;
                    }
                }
            }
            return startInStopFeature;
        }

        /*
         * Method that traces asset positions from a starting point, either upstream or downstream.
         * Actually, it employs the notion of a Queue.  The initial record is enqueued.  We will walk through
         * that queue until empty.  If an asset proceeds from or to the current one, we enqueue those, and the
         * process continues.  We only visit each asset once.
         */
        private void AddTraceResults(TracingDatabaseRecord startRecord, TracingResults traceResults, bool isUpstream, bool upstreamOneLevelOnly, SqliteConnection connection, Dictionary<TracingDatabaseRecordType, HashSet<long>> processedRecords, IReadOnlyList<String> tableWhitelist, List<String> stopFeatures, bool suppressHighlighting, bool protectiveOnly)
        {
            // Breadth-first walk. Duplicates can sit in the queue, because one node may be
            // enqueued from two parents before either is dequeued. The visited check after dequeue
            // keeps each one to a single expansion.
            Queue<TracingDatabaseRecord> qNodalTraceRecords = new Queue<TracingDatabaseRecord>();
            qNodalTraceRecords.Enqueue(startRecord);
            while (qNodalTraceRecords.Count > 0)
            {
                TracingDatabaseRecord currentRecord = qNodalTraceRecords.Dequeue();
                // The event and TraversedRecords fire for every dequeue, including repeats that
                // are skipped below. Listeners may see the same asset more than once.
                RaisedRecordTraversedEvent(currentRecord, !suppressHighlighting);
                traceResults.AddTraversedRecord(currentRecord);
                if (!processedRecords[currentRecord.RecordType].Contains(currentRecord.ObjectID))
                {
                    processedRecords[currentRecord.RecordType].Add(currentRecord.ObjectID);

                    bool includeRecordInResult = true;
                    if (protectiveOnly)
                    {
                        // In protective-only mode, only non-tie-point devices enter the ResultSet.
                        // Lines and other features are still walked through to reach devices
                        // beyond them.
                        if (currentRecord.RecordType != TracingDatabaseRecordType.Device || currentRecord.IsTiePoint)
                        {
                            includeRecordInResult = false;
                        }
                    }
                    if (includeRecordInResult)
                    {
                        // Results are grouped by asset table name, which can be null if the
                        // feature class code has no match. A null key would make this dictionary
                        // throw.
                        if (!traceResults.ResultSet.ContainsKey(currentRecord.AssetTableName))
                        {
                            traceResults.ResultSet[currentRecord.AssetTableName] = new HashSet<string>();
                        }
                        traceResults.ResultSet[currentRecord.AssetTableName].Add(currentRecord.AssetGlobalID);
                    }

                    // So, lets get the field names to query the database for the next set of records - upstream OR downstream
                    string outNode = currentRecord.OutNode;
                    // Downstream moves from NODE_CODE_1 to NODE_CODE_2. Upstream swaps the columns
                    // so the same query walks the reverse way.
                    string outField = "NODE_CODE_2";
                    string inField = "NODE_CODE_1";
                    if (isUpstream)
                    {
                        outField = "NODE_CODE_1";
                        inField = "NODE_CODE_2";
                    }

                    //If there is only one protective device in each branch we need to stop tracing.
                    //Not all devices are candidates to stop.  Only protective devices.                   
                    if (!"0".Equals(outNode) && ShouldProceed(currentRecord, startRecord, isUpstream, upstreamOneLevelOnly, tableWhitelist, stopFeatures))
                    {

                        //Trace where query will succesively be for devices, lines, and other asset types.
                        foreach (string tableName in TracingTablesFields.Keys)
                        {
                            string objectIdField = TracingTablesFields[tableName][0];
                            string assetClassField = TracingTablesFields[tableName][1];
                            // Table and column names come only from TracingTablesFields, and the
                            // out node is bound as a parameter. The zone ID is a long, so the zone
                            // filter keeps the walk inside the current zone.
                            string query = $"SELECT OBJECTID, {assetClassField}, {objectIdField}, {outField} FROM {tableName} WHERE {inField}=$outNode AND EF_ZONE_OBJECTID={currentRecord.ZoneID}";
                            // Starts one below the parent's number and is incremented once per new
                            // child. For a parent on branch 3 with two unvisited children, the
                            // children get 3 and 4.
                            int branchNumber = currentRecord.BranchNumber - 1;

                            bool isDeviceRecord = false;
                            if (tableName.Equals("EF_ZONE_DEVICE"))
                            {
                                // We need more fields - for tie points                           
                                isDeviceRecord = true;
                                query = $"SELECT OBJECTID, {assetClassField}, {objectIdField}, {outField}, IS_TIE_POINT FROM {tableName} WHERE {inField}=$outNode AND EF_ZONE_OBJECTID={currentRecord.ZoneID}";
                            }
                            using (var cmd = new SqliteCommand())
                            {
                                cmd.Connection = connection;
                                cmd.CommandText = query;
                                cmd.Parameters.AddWithValue("$outNode", outNode ?? String.Empty);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        long objectId = reader.GetInt64(0);
                                        TracingDatabaseRecordType recordType = TracingDatabaseRecord.GetRecordTypeForTableName(tableName);
                                        // Only children not yet expanded are enqueued. This check
                                        // does not stop the same child being queued twice within a
                                        // single pass, as explained above.
                                        if (!processedRecords[recordType].Contains(objectId))
                                        {
                                            branchNumber++;
                                            //Use FC code name from EF_FEATURE_CLASS_CODE to get the actual name of the asset
                                            short featureClassCode = reader.GetInt16(1);
                                            String assetTableName = GetAssetTableName(featureClassCode, connection);
                                            string assetGlobalID = reader.GetString(2);
                                            string newOutNode = reader.GetString(3);

                                            //Increment the hierarchy level from the source
                                            int level = currentRecord.HierarchyLevel + 1;


                                            bool isTiePoint = false;
                                            if (isDeviceRecord)
                                            {
                                                // Only device rows carry IS_TIE_POINT, so this
                                                // column index exists only in the device query.
                                                isTiePoint = (reader.GetInt16(4) == 1);
                                            }
                                            // The parent's out node becomes this record's in node,
                                            // and it keeps the parent's zone.
                                            TracingDatabaseRecord newRecord = new TracingDatabaseRecord(recordType, objectId, assetGlobalID, assetTableName, outNode, newOutNode, currentRecord.ZoneID, level, branchNumber, isTiePoint);
                                            qNodalTraceRecords.Enqueue(newRecord);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Decides whether to expand past a record. The start record is exempt from the one-level
        /// upstream rule, so the first device above it can still be reached.
        /// </summary>
        private bool ShouldProceed(TracingDatabaseRecord nextRecord, TracingDatabaseRecord startRecord, bool isUpstream, bool upstreamOneLevelOnly, IReadOnlyList<String> tableWhitelist, List<String> stopFeatures)
        {
            bool proceedWithTrace = true;
            // In one-level upstream mode, a device stops the trace unless a non-empty whitelist
            // leaves its table out. With no whitelist, every device stops it.
            if (isUpstream && upstreamOneLevelOnly && !ReferenceEquals(nextRecord, startRecord))
            {
                proceedWithTrace = (nextRecord.RecordType != TracingDatabaseRecordType.Device);
                if (!proceedWithTrace)
                {
                    //Check against the whitelist, if any
                    if (null != tableWhitelist && tableWhitelist.Count > 0)
                    {
                        if (String.IsNullOrEmpty(nextRecord.AssetTableName))
                        {
                            // Shounldn't ever happen, but just make sure
                            proceedWithTrace = true;
                        }
                        else
                        {
                            //The whitelist is not empty, so we check to see if the table is in it.  If not in there, we can proceed
                            bool tableNameFoundInList = false;
                            foreach (String tableName in tableWhitelist)
                            {
                                // Case-insensitive. A device whose table is listed stops the
                                // trace, and one whose table is not listed lets it go on.
                                if (tableName.ToLower().Equals(nextRecord.AssetTableName.ToLower()))
                                {
                                    //We found it - case insensitively
                                    tableNameFoundInList = true;
                                    break;
                                }
                            }
                            if (!tableNameFoundInList)
                            {
                                //No match, so we can proceed
                                proceedWithTrace = true;
                            }
                        }
                    }
                }
            }

            //Was there a stop feature set
            if (proceedWithTrace && null != stopFeatures && stopFeatures.Count > 0 && !String.IsNullOrEmpty(nextRecord.AssetGlobalID))
            {
                foreach (string stopFeature in stopFeatures)
                {
                    if (nextRecord.AssetGlobalID.ToUpper().Equals(stopFeature.ToUpper()))
                    {
                        proceedWithTrace = false;
                        break;
                    }
                }
            }

            //No matter what, we can't proceed through a tie point
            if(proceedWithTrace && nextRecord.RecordType == TracingDatabaseRecordType.Device && nextRecord.IsTiePoint ) {
                proceedWithTrace = false;
            }

            return proceedWithTrace;
        }

        /// <summary>
        /// The same global ID may match rows in several tables or zones, so this can return more
        /// than one start. Rows outside the requested zone subtypes are left out.
        /// </summary>
        private List<TracingDatabaseRecord> FindStartRecords(String startFeatureGlobalID, List<String> zoneSubTypes, bool isUpstream, SqliteConnection connection)
        {
            List<TracingDatabaseRecord> startRecords = new List<TracingDatabaseRecord>();
            // We look through all of the tables with assets that are involved in tracing in order to find out whether 
            // the asset we are looking for is in those tables
            foreach (string tableName in TracingTablesFields.Keys)
            {
                bool isDeviceRecord = tableName.Equals("EF_ZONE_DEVICE");
                string objectIDField = TracingTablesFields[tableName][0];
                string assetClassField = TracingTablesFields[tableName][1];
                string query = $"SELECT OBJECTID, EF_ZONE_OBJECTID, {assetClassField}, NODE_CODE_1, NODE_CODE_2 FROM {tableName} WHERE {objectIDField}=$startFeature";
                if (isDeviceRecord)
                {
                    // We need an additional field from the device record - is_tie_point
                    query = $"SELECT OBJECTID, EF_ZONE_OBJECTID, {assetClassField}, NODE_CODE_1, NODE_CODE_2, IS_TIE_POINT FROM {tableName} WHERE {objectIDField}=$startFeature";
                }
                using (var cmd = new SqliteCommand())
                {
                    cmd.Connection = connection;
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("$startFeature", startFeatureGlobalID ?? String.Empty);
                    using (var reader = cmd.ExecuteReader())
                    {
                        //Query based on the feature class identifier
                        while (reader.Read())
                        {
                            long objectId = reader.GetInt64(0);
                            long zoneId = reader.GetInt64(1);
                            short featureClassCode = reader.GetInt16(2);
                            //Use FC code name from EF_FEATURE_CLASS_CODE to get the actual name of the asset
                            string assetTableName = GetAssetTableName(featureClassCode, connection);
                            string out_node = reader.GetString(3);
                            string in_node = reader.GetString(4);

                            bool isTiePoint = false;
                            if (isDeviceRecord)
                            {
                                isTiePoint = (reader.GetInt16(5) == 1);
                            }

                            //Only add the start record if it is appropriate per the trace criteria
                            if (ZoneIsInSubtypes(zoneId, zoneSubTypes, connection))
                            {
                                if (isUpstream)
                                {
                                    //If upstream, my in-node is my start node
                                    TracingDatabaseRecord record = new TracingDatabaseRecord(TracingDatabaseRecord.GetRecordTypeForTableName(tableName), objectId, startFeatureGlobalID, assetTableName, in_node, out_node, zoneId, 0, 0, isTiePoint);
                                    startRecords.Add(record);
                                }
                                else
                                {
                                    //Otherwise, my out-node is my start node
                                    TracingDatabaseRecord record = new TracingDatabaseRecord(TracingDatabaseRecord.GetRecordTypeForTableName(tableName), objectId, startFeatureGlobalID, assetTableName, out_node, in_node, zoneId, 0, 0, isTiePoint);
                                    startRecords.Add(record);
                                }
                            }

                        }
                    }
                }
            }

            return startRecords;
          }

        /// <summary>
        /// An empty or null subtype list accepts every zone. Otherwise a zone that is not in
        /// EF_ZONE keeps the -1 sentinel and is rejected.
        /// </summary>
        private bool ZoneIsInSubtypes(long zoneID, List<String> zoneSubTypes, SqliteConnection connection)
        {
            bool zoneIsInSubTypes = false;
            if (null == zoneSubTypes || zoneSubTypes.Count == 0)
            {
                //No subtypes specified, so we are always in
                zoneIsInSubTypes = true;
            }
            else
            {
                //Otherwise first find teh zone type
                String query = $"SELECT EF_ZONE_TYPE_ID FROM EF_ZONE WHERE OBJECTID={zoneID}";
                long zoneTypeId = -1;
                using (var cmd = new SqliteCommand())
                {
                    cmd.Connection = connection;
                    cmd.CommandText = query;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            zoneTypeId = reader.GetInt64(0);
                        }
                    }
                }
                if (zoneTypeId > -1)
                {
                    // Now get the zone subtype
                    query = $"SELECT ZONE_SUBTYPE FROM EF_ZONE_TYPE WHERE OBJECTID={zoneTypeId}";
                    using (var cmd = new SqliteCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandText = query;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                String zoneSubType = reader.GetString(0);
                                if (!String.IsNullOrEmpty(zoneSubType))
                                {
                                    foreach (String subType in zoneSubTypes)
                                    {
                                        // Case-insensitive match against the zone's subtype.
                                        if (subType.ToLower().Equals(zoneSubType.ToLower()))
                                        {
                                            zoneIsInSubTypes = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return zoneIsInSubTypes;
        }

        //Uses FC code name from EF_FEATURE_CLASS_CODE to get the actual name of the asset
        private string GetAssetTableName(short tableCode, SqliteConnection connection)
        {
            string tableName = null;
            String query = $"SELECT FEATURE_CLASS_NAME FROM EF_FEATURE_CLASS_CODE WHERE FEATURE_CLASS_CODE={tableCode}";           
            using (var cmd = new SqliteCommand())
            {
                cmd.Connection = connection;
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tableName = reader.GetString(0);
                    }
                }
            }
            return tableName;
        }

        /// <summary>
        /// Runs synchronously on the tracing thread for each dequeued record.
        /// </summary>
        private void RaisedRecordTraversedEvent(TracingDatabaseRecord record, bool shouldHighlight)
        {
            if (null != TraceRecordTraversed)
            {
                TracingRecordTraversedEventArgs ea = new TracingRecordTraversedEventArgs();
                ea.TracingRecord = record;
                ea.ShouldHighlight = shouldHighlight;
                TraceRecordTraversed(this, ea);
            }
        }
    }

    public class TracingDatabaseRecord
    {
        public TracingDatabaseRecordType RecordType
        {
            get { return _RecordType; }
        }

        public long ObjectID
        {
            get { return _ObjectID; }
        }

        public String AssetGlobalID
        {
            get { return _AssetGlobalID; }
        }

        public String AssetTableName
        {
            get { return _AssetTableName; }
        }

        public String InNode
        {
            get { return _InNode; }
        }

        public String OutNode
        {
            get { return _OutNode; }
        }


        public long ZoneID
        {
            get { return _ZoneID; }
        }

        public int HierarchyLevel
        {
            get { return _HierarchyLevel; }
        }

        public int BranchNumber
        {
            get { return _BranchNumber; }
        }

        public bool IsTiePoint
        {
            get { return _IsTiePoint; }
        }

        private TracingDatabaseRecordType _RecordType = TracingDatabaseRecordType.Undefined;
        private long _ObjectID = -1;
        private String _AssetGlobalID = null;
        private String _AssetTableName = null;
        private String _InNode = null;
        private String _OutNode = null;
        private long _ZoneID = -1;
        private int _HierarchyLevel = 0;
        private int _BranchNumber = 0;
        private bool _IsTiePoint = false;

        public TracingDatabaseRecord(TracingDatabaseRecordType recordType, long objectID, string assetGlobalID, string assetTableName, string inNode, string outNode, long zoneID, int hierarchy, int branchNumber, bool isTiePoint)
        {
            _RecordType = recordType;
            _ObjectID = objectID;
            _AssetGlobalID = assetGlobalID;
            _AssetTableName = assetTableName;
            _InNode = inNode;
            _OutNode = outNode;
            _ZoneID = zoneID;
            _HierarchyLevel = hierarchy;
            _BranchNumber = branchNumber;
            _IsTiePoint = isTiePoint;
        }
        
        public static TracingDatabaseRecordType GetRecordTypeForTableName(String tableName)
        {
            TracingDatabaseRecordType type = TracingDatabaseRecordType.Undefined;
            if (!String.IsNullOrEmpty(tableName))
            {
                if ("ef_zone_device".Equals(tableName.ToLower()))
                {
                    type = TracingDatabaseRecordType.Device;
                }
                else if ("ef_zone_line".Equals(tableName.ToLower()))
                {
                    type = TracingDatabaseRecordType.Line;
                }
                else if ("ef_zone_other_feature".Equals(tableName.ToLower()))
                {
                    type = TracingDatabaseRecordType.InterestingFeature;
                }
            }
            return type;
        }
    }


    public class TracingRecordTraversedEventArgs :EventArgs
    {
        public TracingDatabaseRecord TracingRecord { get; set; }
        public bool ShouldHighlight { get; set; }
    }


    public class TracingResults
    {
        private Dictionary<String, HashSet<String>> _ResultSet;
        private List<TracingDatabaseRecord> _TraversedRecords;
        private TracingResult _Result = TracingResult.Undefined;

        public TracingResult Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        public Dictionary<String, HashSet<String>> ResultSet
        {
            get { return _ResultSet; }
        }

        public IReadOnlyList<TracingDatabaseRecord> TraversedRecords
        {
            get { return _TraversedRecords.AsReadOnly(); }
        }

        public TracingResults()
        {
            _ResultSet = new Dictionary<string, HashSet<string>>();
            _TraversedRecords = new List<TracingDatabaseRecord>();
        }

        public void AddTraversedRecord(TracingDatabaseRecord traversedRecord)
        {
            _TraversedRecords.Add(traversedRecord);
        }
    }
}
