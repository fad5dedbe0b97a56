/*
 * Merges SQLite mobile geodatabases into one master file, and applies incremental change files to
 * a region geodatabase. PerformStitchingAsync attaches each source file to an open master
 * connection under a fixed alias. StitchGeodatabase then copies feature classes and plain tables
 * in one transaction per source, using one of three copy paths chosen by whether each side is a
 * replica. ApplyIncrementalChangesToRegionGeodatabase attaches a delta file and replays its
 * updates, inserts and deletes, with triggers dropped and recreated around the work. Both paths
 * register the next_gdb_archive_oid and derive_pkid SQL functions on their connection, and these
 * functions read counters and maps held in this instance's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using CyroRex.Interfaces;
using CyroRex.Models;
using Microsoft.Data.Sqlite;

namespace CyroRex.Utils
{
    /// <summary>
    /// Lazily created singleton, so the archive-OID counters and the PKID map are shared by every
    /// caller of Instance. It also reports progress through CurrentStitchingMessage.
    /// </summary>
    public class GeodatabaseStitcher : NotifyBase
    {
        /// <summary>
        /// Schema alias under which each source geodatabase is attached to the master connection.
        /// Every cross-database query in the stitch path refers to it as toMerge.table.
        /// </summary>
        private static string AttachedSqliteName = "toMerge";
        /// <summary>
        /// Extra column added to master replica tables during replica-to-replica stitching. It
        /// keeps the source row's gdb_archive_oid so spatial index rows from the source can be
        /// mapped to the new master rows.
        /// </summary>
        private static string ArchiveOidTrackingField = "original_gdb_archive_oid";
        /// <summary>
        /// Created on first access and then returned on every later access, so all state in the
        /// fields below persists between stitching runs.
        /// </summary>
        public static GeodatabaseStitcher Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new GeodatabaseStitcher();
                }
                return _Instance;
            }
        }
        private static GeodatabaseStitcher _Instance = null;
        /// <summary>
        /// Per-table counters behind the next_gdb_archive_oid SQL function. Each key holds the next
        /// value to hand out, and SetupNextGdbArchiveOid must seed a table's key before any SQL
        /// calls the function for that table.
        /// </summary>
        private Dictionary<string, long> NextGdbArchiveOIDs;
        /// <summary>
        /// Maps a source gdb_archive_oid to a master row identifier. PopulatePKIDMap fills it and
        /// derive_pkid drains it, one entry per lookup.
        /// </summary>
        private Dictionary<int, int> PKIDMap;
        private INLogLogger Logger;

        private string _CurrentStitchingMessage;
        /// <summary>
        /// Progress text for the UI; it raises a property change only when the value actually
        /// differs.
        /// </summary>
        public string CurrentStitchingMessage
        {
            get
            {
                return _CurrentStitchingMessage;
            }
            set
            {
                if (_CurrentStitchingMessage != value)
                {
                    _CurrentStitchingMessage = value;
                    this.OnPropertyChanged("CurrentStitchingMessage");
                }
            }
        }

        /// <summary>
        /// Resolves the logger through the Xamarin.Forms DependencyService and starts with empty
        /// counter and PKID maps.
        /// </summary>
        private GeodatabaseStitcher() : base("")
        {
            Logger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\developer\\source\\repos\\work\\EpochField_Mobile\\EFCloud\\EFCloud.Shared\\Utils\\GeodatabaseStitcher.cs");
            NextGdbArchiveOIDs = new Dictionary<string, long>();
            PKIDMap = new Dictionary<int, int>();
        }

        /// <summary>
        /// Stitches every entry of geodatabases (key = file path, value = display name) into
        /// newMasterGeodatabase. The work runs on one open master connection: each source is
        /// attached, merged on a worker thread, then detached before the next source. A failure in
        /// one source becomes a warning and the loop moves on. The method returns WasSuccessful =
        /// true after the loop even when some sources or tables failed; callers must also check
        /// WarningMessages. When stitchGeodatabaseSetting is set, currentGdbData entries are
        /// consumed (removed) as their geodatabases are processed.
        /// </summary>
        public async Task<GeodatabaseStitchResults> PerformStitchingAsync(string newMasterGeodatabase, List<KeyValuePair<string, string>> geodatabases,
           bool isMMPK, List<string> possibleMMPKStitchGeodatabases, string mmpkStitchGeodatabase, bool stitchGeodatabaseSetting, 
           bool deleteMMPKData, bool anythingMarkedForDeletion, string uniqueIdField,
           string stitchFileInstalling, Dictionary<string, GDBData> currentGdbData)
        {
            GeodatabaseStitchResults results = new GeodatabaseStitchResults();
            // Replica status of the master is read once, on its own connection, and then decides
            // the copy path for every source.
            bool masterIsReplica = IsReplicaGeodatabase(newMasterGeodatabase);
            string newMasterGeodatabaseSqliteConnection = SqliteConstants.GetSqliteConnectionString(newMasterGeodatabase);
            string largestGeodatabase = string.Empty;

            // Cleared so a message left from an earlier run does not show before the first source
            // is reached.
            CurrentStitchingMessage = null;

            using (var masterSQLiteConnection = new SqliteConnection(newMasterGeodatabaseSqliteConnection))
            {
                // Archive-OID counters from a previous run are discarded, because they hold
                // maximum values read from other files.
                NextGdbArchiveOIDs.Clear();
                // The functions are registered before Open so that SQL run on this connection can
                // call next_gdb_archive_oid and derive_pkid.
                CreateSqliteFunctions(masterSQLiteConnection);

                masterSQLiteConnection.Open();
                // Journaling and synchronous writes are switched off for speed, so the master file
                // is not protected against a crash during stitching. Both cache-size settings are
                // also raised.
                using (var pragmaCommand = new SqliteCommand(string.Empty, masterSQLiteConnection))
                {
                    pragmaCommand.CommandText = "PRAGMA journal_mode = OFF";
                    pragmaCommand.ExecuteNonQuery();
                    pragmaCommand.CommandText = "PRAGMA synchronous = OFF";
                    pragmaCommand.ExecuteNonQuery();
                    pragmaCommand.CommandText = "PRAGMA default_cache_size = 2000";
                    pragmaCommand.ExecuteNonQuery();
                    pragmaCommand.CommandText = "PRAGMA cache_size = 2000";
                    pragmaCommand.ExecuteNonQuery();
                }

                // Built once and reused after each source, so the alias is free again for the next
                // attach.
                string detachString = string.Format("detach {0}", AttachedSqliteName);
                using (var attachSQLiteCommand = new SqliteCommand(string.Empty, masterSQLiteConnection))
                {
                    // Records that the master has already had its one full clear in MMPK mode, so
                    // later sources only add data.
                    List<string> clearedGDBs = new List<string>();
                    Exception thrownException = null;
                    foreach (KeyValuePair<string, string> geodatabase in geodatabases)
                    {
                        // In MMPK mode, each source is matched to its best stitch candidate, and
                        // only sources whose match equals mmpkStitchGeodatabase are merged; all
                        // others are skipped.
                        if (isMMPK) // we have to calc largest ourselves, just use provided MMPK stich geodatabase
                        {
                            largestGeodatabase = SelectCorrectMMPKGeodatabase(geodatabase.Key, possibleMMPKStitchGeodatabases);
                            if (mmpkStitchGeodatabase != largestGeodatabase)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (geodatabase.Key == largestGeodatabase)
                            {
                                continue;
                            }
                        }

                        // first check that we have enough storage space for a copy of the largest geodatabase.
                        if (!EFUtils.IsEnoughSpaceForFileCopy(largestGeodatabase))
                        {
                            // Returns before anything is attached, without setting WasSuccessful,
                            // so the caller sees only this warning.
                            results.WarningMessages.Add("There is not enough storage space to stitch the data together."
                                + Environment.NewLine + "Please free some storage space and restart EpochField ...");
                            return results;
                        }
                        // The path is bound as a parameter, while the alias is concatenated from
                        // the constant field.
                        attachSQLiteCommand.CommandText = "attach @attachPath as " + AttachedSqliteName;
                        attachSQLiteCommand.Parameters.Clear();
                        attachSQLiteCommand.Parameters.AddWithValue("@attachPath", geodatabase.Key);
                        // Both checks open the source file on separate connections before it is
                        // attached. View definitions are only needed when the source is a replica,
                        // because the replica-to-non-replica path reads from its views.
                        bool mergeGeodatabaseIsReplica = IsReplicaGeodatabase(geodatabase.Key);
                        Dictionary<string, string> replicaViewDefs = new Dictionary<string, string>();
                        if (mergeGeodatabaseIsReplica)
                        {
                            replicaViewDefs = GetReplicaViewDefinitions(geodatabase.Key);
                        }

                        // Attaches the source; everything below refers to it through the alias
                        // until the detach at the end of this iteration.
                        attachSQLiteCommand.ExecuteNonQuery();
                        CurrentStitchingMessage = "Stitching " + Path.GetFileNameWithoutExtension(geodatabase.Value) + " ...";
                        // Reset for each source so an earlier failure is not reported again for
                        // this one.
                        thrownException = null;
                        // Stitching runs on a thread-pool thread but is awaited, so sources are
                        // still processed one after another on the shared connection. Exceptions
                        // are captured instead of escaping, which lets the loop log them and
                        // continue.
                        await Task.Run(() => {
                            try
                            {
                                Dictionary<string, List<string>> gdbDataToDelete = new Dictionary<string, List<string>>();
                                if (stitchGeodatabaseSetting)
                                {
                                    // get data in stitch gdb
                                    GDBData startGdbData;
                                    // Only sources with a recorded earlier snapshot get deletion
                                    // detection. The source's current unique IDs are compared with
                                    // the snapshot, and IDs that have disappeared are deleted from
                                    // the master. For example, a snapshot of T:[a,b,c] and a
                                    // current list of T:[b] deletes a and c.
                                    if (currentGdbData.TryGetValue(geodatabase.Key, out startGdbData))
                                    {
                                        // get new data from downloaded gdb
                                        Dictionary<string, List<string>> dlGdbData = GetGdbTableData(startGdbData.Path, uniqueIdField);
                                        // Removes the entry from the caller's dictionary, so the
                                        // same snapshot is not compared twice.
                                        currentGdbData.Remove(geodatabase.Key);
                                        gdbDataToDelete = GetGdbDataToDelete(startGdbData.TableData, dlGdbData);
                                    }
                                }
                                if (isMMPK)
                                {
                                    // Only the first source merged into this master runs with
                                    // deleteMMPKData = true, which empties each copied table
                                    // before inserting. Later sources append. The single |
                                    // evaluates both flags, which makes no difference here because
                                    // both are plain bools.
                                    if ((deleteMMPKData | anythingMarkedForDeletion) && !clearedGDBs.Contains(newMasterGeodatabase))
                                    {
                                        string[] failedTables = StitchGeodatabase(masterSQLiteConnection, gdbDataToDelete, uniqueIdField, 
                                            masterIsReplica, mergeGeodatabaseIsReplica, replicaViewDefs, true);  // only delete data once!
                                        results.AppendWarnings(failedTables);
                                        clearedGDBs.Add(newMasterGeodatabase);
                                    }
                                    else
                                    {
                                        string[] failedTables = StitchGeodatabase(masterSQLiteConnection, gdbDataToDelete, uniqueIdField, 
                                            masterIsReplica, mergeGeodatabaseIsReplica, replicaViewDefs, false);
                                        results.AppendWarnings(failedTables);
                                    }
                                }
                                else
                                {
                                    string[] failedTables = StitchGeodatabase(masterSQLiteConnection, gdbDataToDelete, uniqueIdField, 
                                        masterIsReplica, mergeGeodatabaseIsReplica, replicaViewDefs, false);
                                    results.AppendWarnings(failedTables);
                                }
                            }
                            catch (Exception ex)
                            {
                                thrownException = ex;
                            }                            
                        });

                        // notify user that this geodatabase failed to stitch
                        if (thrownException != null)
                        {
                            // Logs the captured exception and adds a user warning naming the
                            // source. This source's transaction in StitchGeodatabase was already
                            // rolled back by its finally block.
                            string message = "Error while stitching " + geodatabase.Value + ".";
                            Logger.Error(thrownException, message);
                            results.WarningMessages.Add(message + Environment.NewLine + Environment.NewLine + "If the database schema has changed you will need to delete "
                                + "all packages and download them again.");
                        }
                        // The detach runs whether or not stitching failed, so the alias is free
                        // for the next attach.
                        attachSQLiteCommand.CommandText = detachString;
                        attachSQLiteCommand.ExecuteNonQuery();
                    }
                    // Removes the caller-supplied marker file once the loop has finished.
                    if (File.Exists(stitchFileInstalling))
                    {
                        File.Delete(stitchFileInstalling);
                    }
                    // Set even when warnings were collected; only the early storage return leaves
                    // it unset.
                    results.WasSuccessful = true;
                }
            }
            return results;
        }

        /// <summary>
        /// Picks the candidate whose table-name set overlaps most with geodatabaseFile. With one
        /// candidate, that candidate is returned without opening any file. With an empty list the
        /// loop never runs and null is returned.
        /// </summary>
        private string SelectCorrectMMPKGeodatabase(string geodatabaseFile, List<string> candidates)
        {
            string selectedChoice = null;
            // A single candidate is trusted outright, which saves opening the source and the
            // candidate.
            if (candidates.Count == 1)
            {
                selectedChoice = candidates[0];
            }
            else
            {
                IReadOnlyList<string> tableNamesGeodatabaseFile = GetTableNamesViaSQLite(geodatabaseFile);

                string bestPotentialStitchingCandidate = null;
                double bestOverlapPercentage = 0.0;
                foreach (string potentialStitchingCandidate in candidates)
                {
                    IReadOnlyList<string> tableNamesPotentialStitchingCandidate = GetTableNamesViaSQLite(potentialStitchingCandidate);
                    double compareResult = CompareSQLiteTableSets(tableNamesGeodatabaseFile, tableNamesPotentialStitchingCandidate);

                    // The first candidate is always taken, even at 0% overlap. After that a
                    // candidate replaces it only with a strictly higher score, so ties keep the
                    // earliest candidate.
                    if (String.IsNullOrEmpty(bestPotentialStitchingCandidate) || (compareResult > bestOverlapPercentage))
                    {
                        bestPotentialStitchingCandidate = potentialStitchingCandidate;
                        bestOverlapPercentage = compareResult;
                    }
                }
                selectedChoice = bestPotentialStitchingCandidate;
            }
            return selectedChoice;
        }

        /// <summary>
        /// Computes shared entries as a percentage of all distinct entries (intersection over
        /// union). For example, {a,b,c} against {b,c,d,e} gives 2 shared, 1 only in the first and 2
        /// only in the second, so 2*100/5 = 40. Duplicates in a list are counted once per
        /// occurrence.
        /// </summary>
        private double CompareSQLiteTableSets(IReadOnlyList<string> setOne, IReadOnlyList<string> setTwo)
        {
            double entriesInBothSets = 0;
            double entriesOnlyInFirstSet = 0;
            double entriesOnlyInSecondSet = 0;
            double overlapPercentage = 0;

            foreach (var entryFromFirstSet in setOne)
            {
                if (setTwo.Contains(entryFromFirstSet))
                {
                    entriesInBothSets++;
                }
                else
                {
                    entriesOnlyInFirstSet++;
                }
            }

            foreach (var entryFromSecondSet in setTwo)
            {
                if (!setOne.Contains(entryFromSecondSet))
                {
                    entriesOnlyInSecondSet++;
                }
            }

            // Two empty sets give 0 instead of a division by zero.
            if (entriesInBothSets + entriesOnlyInFirstSet + entriesOnlyInSecondSet > 0)
            {
                overlapPercentage = (entriesInBothSets * 100) / (entriesInBothSets + entriesOnlyInFirstSet + entriesOnlyInSecondSet);
            }

            return overlapPercentage;
        }

        /// <summary>
        /// Opens its own connection to the file and lists every table name from sqlite_master.
        /// </summary>
        private IReadOnlyList<string> GetTableNamesViaSQLite(string sqliteDatabase)
        {
            var tableNames = new List<string>();

            var geodatabaseSqliteConnection = SqliteConstants.GetSqliteConnectionString(sqliteDatabase);
            var databaseQuery = @"SELECT name FROM sqlite_master WHERE type = 'table'";
            using (var sqliteConnection = new SqliteConnection(geodatabaseSqliteConnection))
            {
                sqliteConnection.Open();
                using (var sqliteCommand = new SqliteCommand(databaseQuery, sqliteConnection))
                using (var sqliteDataReader = sqliteCommand.ExecuteReader())
                {
                    while (sqliteDataReader.Read())
                    {
                        tableNames.Add(sqliteDataReader.GetString(0));
                    }
                }
            }

            return tableNames.AsReadOnly();
        }

        /// <summary>
        /// Copies every non-empty table of the attached source into the master inside one
        /// transaction. Feature classes come first, then plain tables. Insert failures inside the
        /// guarded blocks are logged and returned as failed table names, and the rest of the work
        /// still commits. Any other exception leaves commit false, so the finally block rolls back
        /// and the exception reaches the caller. If the master is a replica and the source is not,
        /// no rows are copied.
        /// </summary>
        private string[] StitchGeodatabase(SqliteConnection connection, Dictionary<string, List<string>> gdbDataToDelete, string uniqueIdField, bool masterIsReplica,
            bool toMergeIsReplica, Dictionary<string, string> replicaViewDefs, bool deleteMMPKData = false)
        {
            List<string> failedTables = new List<string>();
            bool commit = false;
            // One transaction per source geodatabase: either all its tables are merged or none
            // are.
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    using (var sqliteCommand = connection.CreateCommand())
                    {
                        sqliteCommand.Transaction = transaction;
                        // The feature class list is read from the master, so tables that exist
                        // only in the source are never copied.
                        foreach (FeatureClassDetails featureClass in FindGeodatabaseFeatureClasses(connection, transaction))
                        {
                            using (var insertCommand = new SqliteCommand(string.Empty, connection))
                            {
                                insertCommand.Transaction = transaction;
                                // A row count of 0 also covers a table missing from the source,
                                // because the counting query's failure is turned into 0.
                                if (GetMergeTableRowCount(connection, featureClass.Name, transaction) == 0)
                                {
                                    continue;
                                }
                                try
                                {
                                    // The master's insert trigger for this geometry column is
                                    // dropped before rows are copied, and it is not recreated
                                    // here. A failure to drop is only logged.
                                    insertCommand.CommandText = "DROP TRIGGER IF EXISTS st_insert_trigger_" + featureClass.Name + "_" + featureClass.GeometryColumnName;
                                    insertCommand.ExecuteNonQuery();
                                }
                                catch (Exception dropTriggerException)
                                {
                                    string message = "Failed to drop trigger " + featureClass.Name + "_" + featureClass.GeometryColumnName + ".";
                                    Logger.Error(dropTriggerException, message);
                                }

                                // Neither side is a replica: incoming rows replace master rows
                                // that have the same primary key.
                                if (!masterIsReplica && !toMergeIsReplica)
                                {
                                    // Clearing matching keys first keeps the later INSERT ...
                                    // SELECT * from violating the primary key for rows that
                                    // already exist in the master.
                                    insertCommand.CommandText = "DELETE FROM " + featureClass.Name + " WHERE " + featureClass.PrimaryKey +
                                        " IN (SELECT " + featureClass.PrimaryKey + " FROM " + AttachedSqliteName + "." + featureClass.Name + ")";
                                    insertCommand.ExecuteNonQuery();
                                    // Removes rows whose unique IDs vanished from the source since
                                    // the earlier snapshot. This is a no-op when the table has no
                                    // entry in gdbDataToDelete.
                                    DeleteRemovedData(connection, featureClass.Name, gdbDataToDelete, uniqueIdField, transaction);

                                    try
                                    {
                                        // On the first source of an MMPK run, the whole table is
                                        // emptied, so the master ends up holding only this
                                        // source's rows.
                                        if (deleteMMPKData)
                                        {
                                            insertCommand.CommandText = "DELETE FROM " + featureClass.Name;
                                            insertCommand.ExecuteNonQuery();
                                        }
                                        // SELECT * relies on the source and master tables having
                                        // the same columns in the same order; a mismatch is logged
                                        // and the table is added to failedTables.
                                        insertCommand.CommandText = "INSERT INTO " + featureClass.Name + " SELECT * FROM " + AttachedSqliteName + "." + featureClass.Name;
                                        insertCommand.ExecuteNonQuery();
                                    }
                                    catch (Exception insertException)
                                    {
                                        string message = "Failed to insert into " + featureClass.Name + ".";
                                        Logger.Error(insertException, message);
                                        failedTables.Add(featureClass.Name);
                                    }

                                    // update spatial index - remove deleted and changed records
                                    insertCommand.CommandText = "DELETE FROM st_spindex__" + featureClass.Name + "_" + featureClass.GeometryColumnName +
                                        " WHERE pkid IN (SELECT pkid FROM " + AttachedSqliteName + ".st_spindex__" + featureClass.Name + "_" + featureClass.GeometryColumnName + ")" +
                                        " OR pkid NOT IN (SELECT " + featureClass.PrimaryKey + " FROM " + featureClass.Name + ")";
                                    // The second condition also clears index rows for master
                                    // features deleted above, so no index entry points at a
                                    // missing row.
                                    insertCommand.ExecuteNonQuery();

                                    // Copies the source's index rows unchanged, which assumes the
                                    // source's pkid values match the master rows just copied from
                                    // it.
                                    insertCommand.CommandText = "INSERT INTO st_spindex__" + featureClass.Name + "_" + featureClass.GeometryColumnName +
                                        " SELECT * FROM " + AttachedSqliteName + ".st_spindex__" + featureClass.Name + "_" + featureClass.GeometryColumnName;
                                    insertCommand.ExecuteNonQuery();

                                    // Recomputes the layer extent from the whole index, one bound
                                    // per statement. An empty index yields 0 for every bound.
                                    insertCommand.CommandText = "UPDATE gdb_layers SET minx = (SELECT IFNULL(min(minx), 0) FROM st_spindex__" +
                                        featureClass.Name + "_" + featureClass.GeometryColumnName + ") WHERE table_name = '" + featureClass.Name + "'";
                                    insertCommand.ExecuteNonQuery();
                                    insertCommand.CommandText = "UPDATE gdb_layers SET maxx = (SELECT IFNULL(max(maxx), 0) FROM st_spindex__" +
                                        featureClass.Name + "_" + featureClass.GeometryColumnName + ") WHERE table_name = '" + featureClass.Name + "'";
                                    insertCommand.ExecuteNonQuery();
                                    insertCommand.CommandText = "UPDATE gdb_layers SET miny = (SELECT IFNULL(min(miny), 0) FROM st_spindex__" +
                                        featureClass.Name + "_" + featureClass.GeometryColumnName + ") WHERE table_name = '" + featureClass.Name + "'";
                                    insertCommand.ExecuteNonQuery();
                                    insertCommand.CommandText = "UPDATE gdb_layers SET maxy = (SELECT IFNULL(max(maxy), 0) FROM st_spindex__" +
                                        featureClass.Name + "_" + featureClass.GeometryColumnName + ") WHERE table_name = '" + featureClass.Name + "'";
                                    insertCommand.ExecuteNonQuery();
                                }
                                else
                                {
                                    if (toMergeIsReplica)
                                    {
                                        if (masterIsReplica)
                                        {
                                            // add tracking field to master featureClass table if it doesn't exist
                                            AddGdbArchiveOIDTrackingField(connection, transaction, featureClass.Name);

                                            // Copies only source rows whose GlobalID is not yet in
                                            // the master. Each new row gets a fresh master archive
                                            // OID, and the source archive OID is kept in the
                                            // tracking column. The statement's builder also seeds
                                            // the counter, so the order here is build first, then
                                            // execute.
                                            insertCommand.CommandText = GetReplicaToReplicaInsertStatement(featureClass.Name, connection, transaction);
                                            insertCommand.ExecuteNonQuery();
                                            // The index rows are remapped from source archive OIDs
                                            // to the new master archive OIDs through the tracking
                                            // column (replicaToReplica = true).
                                            MaintainSpatialIndexTablesForReplicaSource(featureClass.Name, featureClass.GeometryColumnName,
                                                connection, transaction, true);
                                        }
                                        else
                                        {
                                            // Reads from the source's view over this table instead
                                            // of the base table, again skipping GlobalIDs already
                                            // in the master.
                                            insertCommand.CommandText = GetReplicaToNonReplicaInsertStatement(featureClass.Name, replicaViewDefs, connection, transaction);
                                            insertCommand.ExecuteNonQuery();
                                            MaintainSpatialIndexTablesForReplicaSource(featureClass.Name, featureClass.GeometryColumnName,
                                                connection, transaction, false);
                                        }
                                    }
                                }
                            }
                        }
                        // Plain tables follow the same copy paths as feature classes, but have no
                        // spatial index or extent to update.
                        foreach (KeyValuePair<string, string> table in FindGeodatabaseTables(connection, transaction))
                        {
                            using (var insertCommand = new SqliteCommand(string.Empty, connection))
                            {
                                insertCommand.Transaction = transaction;
                                if (GetMergeTableRowCount(connection, table.Key, transaction) == 0)
                                {
                                    continue;
                                }
                                // Same replace-by-primary-key approach as for feature classes,
                                // using the key column name found by FindGeodatabaseTables.
                                // DeleteRemovedData is not applied to plain tables.
                                if (!masterIsReplica && !toMergeIsReplica)
                                {
                                    insertCommand.CommandText = "DELETE FROM " + table.Key + " WHERE " + table.Value + " IN (SELECT " + table.Value + " FROM " +
                                        AttachedSqliteName + "." + table.Key + ")";
                                    insertCommand.ExecuteNonQuery();
                                    try
                                    {
                                        if (deleteMMPKData)
                                        {
                                            insertCommand.CommandText = "DELETE FROM " + table.Key;
                                            insertCommand.ExecuteNonQuery();
                                        }
                                        insertCommand.CommandText = "INSERT INTO " + table.Key + " SELECT * FROM " + AttachedSqliteName + "." + table.Key;
                                        insertCommand.ExecuteNonQuery();
                                    }
                                    catch (Exception insertTableException)
                                    {
                                        string message = "Failed to insert into " + table.Key + ".";
                                        Logger.Error(insertTableException, message);
                                        failedTables.Add(table.Key);
                                    }
                                }
                                else
                                {
                                    if (toMergeIsReplica)
                                    {
                                        if (masterIsReplica)
                                        {
                                            insertCommand.CommandText = GetReplicaToReplicaInsertStatement(table.Key, connection, transaction);
                                            insertCommand.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            insertCommand.CommandText = GetReplicaToNonReplicaInsertStatement(table.Key, replicaViewDefs, connection, transaction);
                                            insertCommand.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Reached only when every unguarded statement succeeded; table-level insert
                    // failures still allow the commit.
                    commit = true;
                }
                finally
                {
                    // With commit false, an exception is propagating, so everything this source
                    // changed is rolled back.
                    if (commit)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Rollback();
                    }
                }
            }
            return failedTables.ToArray();
        }

        private List<FeatureClassDetails> FindGeodatabaseFeatureClasses(SqliteConnection connection, SqliteTransaction transaction)
        {
            List<FeatureClassDetails> featureClassDetails = new List<FeatureClassDetails>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT * FROM SQLITE_MASTER WHERE TYPE='table' AND TBL_NAME NOT LIKE 'GDB%' " +
                    "AND  TBL_NAME IN (SELECT TABLE_NAME FROM GDB_COLUMNREGISTRY WHERE SDE_TYPE=8)";
                using (var dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        FeatureClassDetails details = new FeatureClassDetails();
                        details.Name = dataReader["tbl_name"].ToString();
                        // Spatial index tables (st_ prefix) are handled alongside their feature
                        // class, not copied as feature classes.
                        if (details.Name.ToLower().StartsWith("st_"))
                        {
                            continue;
                        }

                        using (var innerCommand = connection.CreateCommand())
                        {
                            innerCommand.Transaction = transaction;
                            innerCommand.CommandText = "PRAGMA table_info('" + details.Name + "')";
                            using (var innerReader = innerCommand.ExecuteReader())
                            {
                                while (innerReader.Read())
                                {
                                    // pk is the 1-based position in the primary key, so only the
                                    // first key column of a composite key is recorded.
                                    int pk = Convert.ToInt32(innerReader["pk"].ToString());
                                    string type = innerReader["type"].ToString();
                                    if (pk == 1)  // is primary key
                                    {
                                        details.PrimaryKey = innerReader["name"].ToString();
                                    }
                                    if (type.ToLower() == "geometryblob")  // is geometry column
                                    {
                                        details.GeometryColumnName = innerReader["name"].ToString();
                                    }
                                    // Stops scanning columns as soon as both the key and the
                                    // geometry column are known; the details are added exactly
                                    // once.
                                    if (details.PrimaryKey != null && details.GeometryColumnName != null)
                                    {
                                        featureClassDetails.Add(details);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return featureClassDetails;
        }

        /// <summary>
        /// Returns the row count of the source's copy of tableName. Any failure, such as the table
        /// not existing in the source, returns 0, and callers then skip the table.
        /// </summary>
        private int GetMergeTableRowCount(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            int recordCount = 0;
            try
            {
                using (var command = new SqliteCommand(string.Empty, connection))
                {
                    command.Transaction = transaction;
                    // The table name is concatenated into the SQL and cannot be bound as a
                    // parameter.
                    command.CommandText = "SELECT COUNT(*) as cnt from " + AttachedSqliteName + "." + tableName;
                    using (var dataReader = command.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            recordCount = Convert.ToInt32(dataReader["cnt"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //no-op, probably query was not a merge table query
            }
            return recordCount;
        }

        /// <summary>
        /// Deletes master rows whose uniqueIdField value is listed for this feature class. For
        /// example, values ["A1", "O'B"] build IN ('A1', 'O''B'), with quotes doubled for SQL. Null
        /// values become ''. Errors are logged and rethrown, so StitchGeodatabase rolls back the
        /// whole source.
        /// </summary>
        private void DeleteRemovedData(SqliteConnection connection, string featureClassName, Dictionary<string, List<string>> gdbDataDiff, string uniqueIdField, SqliteTransaction transaction)
        {
            List<string> valuesToRemove;
            if (gdbDataDiff.TryGetValue(featureClassName, out valuesToRemove) && valuesToRemove.Count > 0)
            {
                try
                {
                    string deleteStart = string.Empty;
                    foreach (string value in valuesToRemove)
                    {
                        // Each value is wrapped in quotes and followed by ", ".
                        deleteStart = deleteStart + "'" + (value ?? string.Empty).Replace("'", "''") + "', ";
                    }
                    // Removes the trailing ", "; the Count > 0 check above guarantees at least one
                    // value, so the string is long enough.
                    deleteStart = deleteStart.Substring(0, deleteStart.Length - 2);
                    using (var command = new SqliteCommand(string.Empty, connection))
                    {
                        command.Transaction = transaction;
                        command.CommandText = "DELETE FROM " + featureClassName + " WHERE " + uniqueIdField + " IN (" + deleteStart + ")";
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception deleteRemovedException)
                {
                    Logger.Error(deleteRemovedException, deleteRemovedException.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns (table name, first primary-key column) for every master table that is not a GDB
        /// or st_ table and not a feature class. Tables with no column where pk = 1 are left out
        /// and never copied.
        /// </summary>
        private List<KeyValuePair<string, string>> FindGeodatabaseTables(SqliteConnection connection, SqliteTransaction transaction)
        {
            List<KeyValuePair<string, string>> tableDetails = new List<KeyValuePair<string, string>>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The subquery excludes every table that FindGeodatabaseFeatureClasses could
                // return, so feature classes are not copied twice.
                command.CommandText = "SELECT * FROM SQLITE_MASTER WHERE TYPE='table' AND TBL_NAME NOT LIKE 'GDB%' " +
                    "AND TBL_NAME NOT IN (SELECT TABLE_NAME FROM GDB_COLUMNREGISTRY WHERE TABLE_NAME NOT LIKE 'GDB%' AND SDE_TYPE=8)";
                using (var dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string tableName = dataReader["tbl_name"].ToString();
                        if (tableName.ToLower().StartsWith("st_"))
                        {
                            continue;
                        }
                        using (var innerCommand = connection.CreateCommand())
                        {
                            innerCommand.Transaction = transaction;
                            innerCommand.CommandText = "PRAGMA table_info('" + tableName + "')";
                            using (var innerReader = innerCommand.ExecuteReader())
                            {
                                while (innerReader.Read())
                                {
                                    string name = innerReader["name"].ToString();
                                    int pk = Convert.ToInt32(innerReader["pk"].ToString());
                                    if (pk == 1)  // is primary key
                                    {
                                        // Only the first primary-key column is recorded; the break
                                        // stops scanning further columns.
                                        tableDetails.Add(new KeyValuePair<string, string>(tableName, name));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return tableDetails;
        }

        /// <summary>
        /// Builds a map of feature class name to the distinct values of uniqueIdField in that
        /// table. This snapshot is compared later by GetGdbDataToDelete. A table whose query fails
        /// maps to an empty list. A failure to open the file, or while listing tables, returns
        /// whatever was collected so far.
        /// </summary>
        public Dictionary<string, List<string>> GetGdbTableData(string gdbFile, string uniqueIdField)
        {
            Dictionary<string, List<string>> dataMap = new Dictionary<string, List<string>>();
            // The connection string is built directly from the path, not through SqliteConstants.
            using (var connection = new SqliteConnection("Data Source=" + gdbFile + ";"))
            {
                try
                {
                    connection.Open();
                    // create a map of the feature classes and the data in the uniqueidfield
                    foreach (FeatureClassDetails details in FindGeodatabaseFeatureClasses(connection, null))
                    {
                        string name = details.Name;
                        List<string> items = new List<string>();
                        using (var command = connection.CreateCommand())
                        {
                            try
                            {
                                // This fails for tables that lack uniqueIdField; the catch below
                                // logs it and keeps an empty list for that table.
                                command.CommandText = "SELECT DISTINCT " + uniqueIdField + " FROM " + name;
                                using (var reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        items.Add(Convert.ToString(reader[uniqueIdField]));
                                    }
                                }
                            }
                            catch (SqliteException sqlException)
                            {
                                Logger.Warn("Error getting data for table " + name + ".", sqlException);
                            }
                        }
                        // Added even when the query failed, so every feature class has an entry.
                        dataMap.Add(details.Name, items);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error in GeodatabaseStitcher::GetGdbTableData", ex);
                }
            }
            return dataMap;
        }

        /// <summary>
        /// Returns, per table, the start values that are missing from the end values. For example,
        /// start T:[a,b,c] and end T:[b] give T:[a,c]. Tables missing from endGdb keep all their
        /// start values, and tables only in endGdb are ignored. The start lists are copied first,
        /// so the caller's snapshot is not changed.
        /// </summary>
        private Dictionary<string, List<string>> GetGdbDataToDelete(Dictionary<string, List<string>> startGdb,
            Dictionary<string, List<string>> endGdb)
        {
            Dictionary<string, List<string>> removals = startGdb.ToDictionary(entry => entry.Key,
                entry => entry.Value == null ? null : new List<string>(entry.Value));
            try
            {
                // For each table present in both maps, removes every value still present at the
                // end; what remains are the deletions.
                foreach (var item in endGdb)
                {
                    string key = item.Key;
                    try
                    {
                        List<string> endList = endGdb[key];
                        List<string> startList;
                        if (endList != null && removals.TryGetValue(key, out startList))
                        {
                            foreach (var data in endList)
                            {
                                // Removes the first match only; the DISTINCT in GetGdbTableData
                                // means each value appears at most once.
                                startList.Remove(data);
                            }
                        }
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        Logger.Warn("Error comparing data for " + key + ".", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in DownloadToolViewModel::GetGdbDataToDelete.");
                // The fallback deletes everything in the start snapshot, because it returns a new
                // dictionary that still shares the original start lists.
                removals = new Dictionary<string, List<string>>(startGdb);
            }
            return removals; // return those entries to remove from existing gdb
        }

        /// <summary>
        /// Opens the file on its own connection and reports whether GDB_Items holds any item whose
        /// type is named 'Sync Replica'. Any query error, such as missing GDB tables, counts as not
        /// a replica. The result is logged.
        /// </summary>
        private bool IsReplicaGeodatabase(string sqliteFile)
        {
            bool isReplica = false;
            var sqliteConnectionString = SqliteConstants.GetSqliteConnectionString(sqliteFile);
            using (var sqliteConnection = new SqliteConnection(sqliteConnectionString))
            {
                sqliteConnection.Open();
                using (var command = new SqliteCommand())
                {
                    command.Connection = sqliteConnection;
                    command.CommandText = "select count(*) from GDB_Items where Type in (select UUID from GDB_ItemTypes where Name = 'Sync Replica')";
                    try
                    {
                        using (var dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                if (dataReader.GetInt32(0) > 0)
                                {
                                    isReplica = true;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
            Logger.Info($"Geodatabase {sqliteFile} is replica?: {isReplica}");
            return isReplica;
        }

        /// <summary>
        /// Returns the first registry column of tableName with sde_type 12 and object_flags 256, or
        /// null when none matches. Callers use the result as the GlobalID column name.
        /// </summary>
        private string GetGlobalIDFieldName(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            string globalIDFieldName = null;
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                // The table name is bound as a parameter here because it appears only as a value,
                // not as an identifier.
                cmd.CommandText = "SELECT column_name FROM GDB_ColumnRegistry WHERE table_name=@tableName AND sde_type=12 AND object_flags=256";
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        globalIDFieldName = reader.GetString(0);
                        break;
                    }
                }
            }
            return globalIDFieldName;
        }

        /// <summary>
        /// Returns the first registry column of tableName with sde_type 2 and object_flags 3, or
        /// null when none matches. Callers use the result as the object ID column name.
        /// </summary>
        private string GetObjectIDFieldName(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            string objectIDFieldName = null;
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                cmd.CommandText = "SELECT column_name FROM GDB_ColumnRegistry WHERE table_name=@tableName AND sde_type=2 AND object_flags=3";
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        objectIDFieldName = reader.GetString(0);
                        break;
                    }
                }
            }
            return objectIDFieldName;
        }

        /// <summary>
        /// Builds an INSERT ... SELECT that copies master-absent rows from the attached table. For
        /// master columns OBJECTID, GlobalID, Shape, gdb_archive_oid and the tracking field, it
        /// yields: insert into T (OBJECTID,GlobalID,Shape,gdb_archive_oid,original_gdb_archive_oid)
        /// SELECT OBJECTID,GlobalID,Shape,next_gdb_archive_oid('T'),gdb_archive_oid FROM toMerge.T
        /// WHERE toMerge.T.GlobalID not in (select distinct(GlobalID) from T).
        /// </summary>
        private string GetReplicaToReplicaInsertStatement(string tableName, SqliteConnection connection, SqliteTransaction transaction)
        {
            string globalIDFieldName = GetGlobalIDFieldName(connection, tableName, transaction);
            List<string> columnNames = GetColumnNames(tableName, connection, transaction);
            
            string insertStatement = String.Format("insert into {0} (", tableName);
            string comma = string.Empty;
            foreach (string columnName in columnNames)
            {
                // Both archive columns are skipped in the lists and appended last, so each appears
                // exactly once, in a known position.
                if (columnName.ToLower().Equals("gdb_archive_oid") || (columnName.ToLower().Equals(ArchiveOidTrackingField.ToLower())))
                {
                    continue;
                }
                insertStatement = string.Format("{0}{1}{2}", insertStatement, comma, columnName);
                comma = ",";
            }
            // The target list ends with the new archive OID and the tracking column, in that
            // order.
            insertStatement = string.Format("{0},gdb_archive_oid,{1}) SELECT ", insertStatement, ArchiveOidTrackingField);
            comma = string.Empty;
            foreach (string columnName in columnNames)
            {
                if (columnName.ToLower().Equals("gdb_archive_oid") || (columnName.ToLower().Equals(ArchiveOidTrackingField.ToLower())))
                {
                    continue;
                }
                insertStatement = string.Format("{0}{1}{2}", insertStatement, comma, columnName);
                comma = ",";
            }
            var toMergeTable = string.Format("{0}.{1}", AttachedSqliteName, tableName);
            
            // The source archive OID goes into the tracking column; the master gets a fresh one
            // from the per-table counter.
            insertStatement = string.Format("{0},next_gdb_archive_oid('{3}'),gdb_archive_oid FROM {2} WHERE {2}.{1} not in (select distinct({1}) from {3})",
                insertStatement, globalIDFieldName, toMergeTable, tableName);

            // Seeds the counter to the master's current maximum plus one before the statement
            // runs. next_gdb_archive_oid fails for a table whose counter was never seeded.
            SetupNextGdbArchiveOid(connection, tableName, transaction);
            return insertStatement;
        }

        /// <summary>
        /// Copies rows from the source's view over tableName, not from the base table, skipping
        /// GlobalIDs already in the master. The view name defaults to tableName_evw. It is replaced
        /// by any view whose SQL contains " FROM tableName " (case-insensitive), and the last
        /// matching view in dictionary order wins.
        /// </summary>
        private string GetReplicaToNonReplicaInsertStatement(string tableName, Dictionary<string, string> replicaViewDefs, SqliteConnection connection, SqliteTransaction transaction)
        {
            //INSERT INTO nhdflowline SELECT * FROM toMerge.nhdflowline_evw WHERE toMerge.nhdflowline_evw.GlobalID NOT IN (SELECT DISTINCT(GlobalID) FROM nhdflowline)
            
            string globalIDFieldName = GetGlobalIDFieldName(connection, tableName, transaction);

            string toMergeViewName = $"{tableName}_evw";
            string fromClause = string.Format(" FROM {0} ", tableName);
            // The spaces around the table name in fromClause keep a table whose name merely starts
            // with tableName from matching.
            foreach (string viewName in replicaViewDefs.Keys)
            {
                string viewDef = replicaViewDefs[viewName];
                if (viewDef.ToLower().Contains(fromClause.ToLower()))
                {
                    toMergeViewName = viewName;
                }
            }
            return $"INSERT INTO {tableName} SELECT * FROM {AttachedSqliteName}.{toMergeViewName} WHERE {AttachedSqliteName}.{toMergeViewName}.{globalIDFieldName} NOT IN (SELECT DISTINCT({globalIDFieldName}) FROM {tableName})";
        }

        /// <summary>
        /// Reads max(gdb_archive_oid) from the master table and stores that value plus one as the
        /// table's next OID. For example, a maximum of 41 seeds 42, and two inserted rows receive
        /// 42 and 43. An empty table (NULL max) seeds 1.
        /// </summary>
        private void SetupNextGdbArchiveOid(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            long highestGdbArchiveOid = 0;
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                // An unqualified name resolves to the main database first, so the counter follows
                // the master table even while a source with the same table is attached.
                cmd.CommandText = $"select max(gdb_archive_oid) from {tableName}";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            highestGdbArchiveOid = reader.GetInt64(0);
                        }
                    }
                }
            }
            NextGdbArchiveOIDs[tableName] = highestGdbArchiveOid + 1;
        }

        /// <summary>
        /// Seeds a counter for each distinct table before the incremental inserts call
        /// next_gdb_archive_oid.
        /// </summary>
        private void SetupNextGdbArchiveOids(HashSet<string> tableNames, SqliteConnection connection, SqliteTransaction transaction)
        {
            foreach (string tableName in tableNames)
            {
                SetupNextGdbArchiveOid(connection, tableName, transaction);
            }
        }

        private List<string> GetColumnNames(string tableName, SqliteConnection connection, SqliteTransaction transaction)
        {
            List<string> columnNames = new List<string>();
            // Unqualified, so the main database's table is used when both databases have one with
            // this name.
            string tableInfo = $"pragma table_info({tableName})";
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                cmd.CommandText = tableInfo;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columnNames.Add(reader.GetString(1));
                    }
                }
            }
            return columnNames;
        }

        /// <summary>
        /// Registers the two C# callbacks as SQL functions on this connection. isDeterministic is
        /// false, so SQLite calls them for every row instead of caching results.
        /// </summary>
        private void CreateSqliteFunctions(SqliteConnection connection)
        {
            // Each call advances the counter in NextGdbArchiveOIDs, so the value depends on how
            // many rows came before it.
            connection.CreateFunction<string, long>("next_gdb_archive_oid", (string tableName) =>
            {
                return NextGdbArchiveOid(tableName);
        }, false);
            connection.CreateFunction<int, int>("derive_pkid", (int pkid) =>
            {
                return DerivePKID(pkid);
        }, false);
        }

        /// <summary>
        /// Returns the stored next OID and advances it by one. A table without a seeded counter
        /// raises KeyNotFoundException inside the SQL statement that called it.
        /// </summary>
        private long NextGdbArchiveOid(string tableName)
        {
            long nextOid = NextGdbArchiveOIDs[tableName];
            NextGdbArchiveOIDs[tableName] = nextOid + 1;
            return nextOid;
        }

        /// <summary>
        /// Returns the mapped master identifier for a source archive OID and removes the entry, so
        /// a second lookup of the same OID returns -1. Unmapped OIDs return -1, and
        /// MaintainSpatialIndexTablesForReplicaSource filters those rows out.
        /// </summary>
        private int DerivePKID(int pkid)
        {
            int gdbArchiveOid = -1;
            if (PKIDMap.ContainsKey(pkid))
            {
                gdbArchiveOid = PKIDMap[pkid];
                PKIDMap.Remove(pkid);
            }
            return gdbArchiveOid;
        }

        /// <summary>
        /// Reads the name and SQL of every view in the file on its own connection, keyed by view
        /// name; a later view with the same name would overwrite the earlier one.
        /// </summary>
        private Dictionary<string, string> GetReplicaViewDefinitions(string sqliteFile)
        {
            var viewDefinitions = new Dictionary<string, string>();
            var sqliteConnectionString = SqliteConstants.GetSqliteConnectionString(sqliteFile);
            using (var sqliteConnection = new SqliteConnection(sqliteConnectionString))
            {
                sqliteConnection.Open();
                using (var command = new SqliteCommand())
                {
                    command.Connection = sqliteConnection;
                    command.CommandText = @"SELECT name,sql FROM sqlite_master WHERE type = 'view'";
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var viewName = dataReader.GetString(0);
                            var viewDefinition = dataReader.GetString(1);
                            viewDefinitions[viewName] = viewDefinition;
                        }
                    }
                }
            }
            return viewDefinitions;
        }

        private void MaintainSpatialIndexTablesForReplicaSource(string featureClassName, string geometryColumnName,
            SqliteConnection connection, SqliteTransaction transaction, bool replicaToReplica)
        {
            /* CreateAndPopulatePKIDTrackingTable() populates the PKIDMap dictionary.  This maps gdb_archive_oid (from toMerge) to pkid_target (from current geodatabase)
             * We need this lookup to successfully update the spatial index table.
             * Later database operations call derive_pkid(pkid) to get the master database (target) pkid.
             * From Esri documentation:
             * pkid = rowid, unique identifier for the associated feature, this is not unique.
             * SELECT synthetic_id_column, pkid FROM stadt_parcel_dd_spx (where stadt_parcel.gdb_archive_oid = stadt_parcel_dd_spx.pkid)
            */

            CreateAndPopulatePKIDTrackingTable(connection, transaction, featureClassName, geometryColumnName, replicaToReplica);

            string spIndexTableName = $"st_spindex__{featureClassName}_{geometryColumnName}";
            string stmt;

            // Insert new rows into sp index table
            stmt = $"insert into {spIndexTableName} (pkid, minx, miny, maxx, maxy) SELECT pkid_target, minx, miny, maxx, maxy from EPOCH_PKID_MAP where EPOCH_PKID_MAP.pkid_target != -1 and EPOCH_PKID_MAP.pkid_target NOT IN (SELECT DISTINCT(pkid) FROM {spIndexTableName})";
            // Rows whose derive_pkid returned -1, or whose target pkid is already indexed, are
            // skipped, so re-running on the same data adds no duplicates.
            ExecuteSql(stmt, connection, transaction);

            // Update min and max values in gdb_layers for the feature class
            stmt = $"UPDATE GDB_Layers SET minx=(SELECT IFNULL(min(minx), 0) FROM {spIndexTableName}), miny=(SELECT IFNULL(min(miny), 0) FROM {spIndexTableName}), maxx=(SELECT IFNULL(max(maxx), 0) FROM {spIndexTableName}), maxy=(SELECT IFNULL(max(maxy), 0) FROM {spIndexTableName}) WHERE table_name='{featureClassName}'";
            ExecuteSql(stmt, connection, transaction);

            // The helper table is dropped after each feature class; it is created again for the
            // next one.
            ExecuteSql("DROP TABLE IF EXISTS EPOCH_PKID_MAP", connection, transaction);
        }

        /// <summary>
        /// Fills PKIDMap as source gdb_archive_oid -&gt; master identifier. Replica to replica: it
        /// joins master and source rows on GlobalID and tracking value, mapping each tracking value
        /// to the master's new gdb_archive_oid. Replica to non-replica: it reads the source table's
        /// object ID and gdb_archive_oid, mapping the archive OID to the object ID. When an OID
        /// repeats, the later row overwrites the earlier one.
        /// </summary>
        private void PopulatePKIDMap(SqliteConnection connection, SqliteTransaction transaction, string featureClassName, bool replicaToReplica)
        {
            //This only supports stitching ints currently.
            PKIDMap.Clear();
            using (var cmd = new SqliteCommand())
            {
                cmd.Connection = connection;
                cmd.Transaction = transaction;
                // Relies on the tracking column written by the replica-to-replica insert, which
                // already ran for this table.
                if (replicaToReplica)
                {
                    string globalIDFieldName = GetGlobalIDFieldName(connection, featureClassName, transaction);
                    cmd.CommandText = $"select m.gdb_archive_oid, m.{ArchiveOidTrackingField} from {featureClassName} as m inner join {AttachedSqliteName}.{featureClassName} as src on m.{globalIDFieldName} = src.{globalIDFieldName} and m.{ArchiveOidTrackingField} = src.gdb_archive_oid where m.{ArchiveOidTrackingField} is not null";
                }
                else
                {
                    // The object ID column name is looked up in the master registry but read from
                    // the attached source table.
                    string targetObjectIDFieldName = GetObjectIDFieldName(connection, featureClassName, transaction);
                    cmd.CommandText = $"select {targetObjectIDFieldName}, gdb_archive_oid from {AttachedSqliteName}.{featureClassName} order by gdb_archive_oid asc";
                }

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column 0 is the target identifier and column 1 is the source archive
                        // OID; GetInt32 requires both values to fit in an int.
                        int pkidTarget = reader.GetInt32(0);
                        int gdbArchiveOid = reader.GetInt32(1);
                        PKIDMap[gdbArchiveOid] = pkidTarget;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one non-query statement on the given connection and transaction (which may be null)
        /// and returns SQLite's affected-row count.
        /// </summary>
        private int ExecuteSql(string sql, SqliteConnection connection, SqliteTransaction transaction)
        {
            int rowsAffected = 0;
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                cmd.CommandText = sql;
                rowsAffected = cmd.ExecuteNonQuery();
            }
            return rowsAffected;
        }

        /// <summary>
        /// Builds the EPOCH_PKID_MAP helper table in the master from the source's spatial index.
        /// Each source pkid is translated through derive_pkid, so PKIDMap must be filled first,
        /// which the first line does.
        /// </summary>
        private void CreateAndPopulatePKIDTrackingTable(SqliteConnection connection, SqliteTransaction transaction, string tableName, string geometryColumnName, bool replicaToReplica)
        {
            PopulatePKIDMap(connection, transaction, tableName, replicaToReplica);
            ExecuteSql("DROP TABLE IF EXISTS EPOCH_PKID_MAP", connection, transaction);
            ExecuteSql("CREATE TABLE EPOCH_PKID_MAP (pkid_source int32,pkid_target int32,minx FLOAT64, maxx FLOAT64, miny FLOAT64, maxy FLOAT64)", connection, transaction);
            string spIndexTableName = $"st_spindex__{tableName}_{geometryColumnName}";
            // derive_pkid is evaluated per source index row during this INSERT ... SELECT,
            // consuming PKIDMap entries as it goes.
            string stmt = $"INSERT INTO EPOCH_PKID_MAP (pkid_source, pkid_target, minx, maxx, miny, maxy) SELECT pkid, derive_pkid(pkid), minx, maxx, miny, maxy FROM {AttachedSqliteName}.{spIndexTableName}";
            ExecuteSql(stmt, connection, transaction);
        }

        /// <summary>
        /// Adds the tracking column to the master table unless one exists under any letter case.
        /// </summary>
        private void AddGdbArchiveOIDTrackingField(SqliteConnection connection, SqliteTransaction transaction, string tableName)
        {
            List<string> columnNames = GetColumnNames(tableName, connection, transaction);
            bool hasTrackingField = false;
            foreach (var columnName in columnNames)
            {
                if (columnName.ToLower().Equals(ArchiveOidTrackingField.ToLower()))
                {
                    hasTrackingField = true;
                    break;
                }
            }
            if (!hasTrackingField)
            {
                // The column name is written out here, and it matches ArchiveOidTrackingField.
                ExecuteSql(string.Format("ALTER TABLE {0} ADD COLUMN original_gdb_archive_oid int32", tableName), connection, transaction);
            }
        }

        /// <summary>
        /// Applies the change sets recorded in an incremental geodatabase to geodbForApply. The
        /// delta file is attached and its change list and key columns are read. Archive-OID
        /// counters are seeded, and then all changes run in one transaction with triggers on the
        /// affected tables dropped and recreated. The finally block detaches and closes even on
        /// failure. A missing key-column entry or an unexpected NULL in the change query throws
        /// before the transaction starts.
        /// </summary>
        public void ApplyIncrementalChangesToRegionGeodatabase(string localIncrementalPath, string geodbForApply)
        {
            List<ChangeInfo> changeInfos = new List<ChangeInfo>();
            HashSet<string> tableNames = new HashSet<string>();
            Dictionary<string, string> tablesPkMap = new Dictionary<string, string>();
            string attachName = "epochIncremental";
            // Joins each delta with its dataset name and registry item, producing the class ID,
            // change type, dataset ID, dataset name, item name and the item's geometry column
            // name.
            string changesSql = $"select {attachName}.GDB_DataChangesDeltas.RecordsetClassID, {attachName}.GDB_DataChangesDeltas.ChangeType, {attachName}.GDB_DataChangesDeltas.ChangedDatasetId, {attachName}.GDB_DataChangesDatasets.Name, {attachName}.GDB_Items.Name as TTableName, {attachName}.GDB_Items.DatasetInfo1 as GeomColumnName from {attachName}.GDB_DataChangesDeltas, {attachName}.GDB_DataChangesDatasets, {attachName}.GDB_Items where {attachName}.GDB_DataChangesDeltas.ChangedDatasetID = {attachName}.GDB_DataChangesDatasets.ID and {attachName}.GDB_Items.ObjectID = {attachName}.GDB_DataChangesDeltas.RecordsetClassID";

            using (var sqliteConnection = new SqliteConnection($"Data Source={geodbForApply}"))
            {
                // Counters from earlier runs are cleared; SetupNextGdbArchiveOids below seeds them
                // again from this file.
                NextGdbArchiveOIDs.Clear();
                sqliteConnection.Open();
                CreateSqliteFunctions(sqliteConnection);

                try
                {
                    using (var attachCommand = new SqliteCommand($"ATTACH DATABASE @attachPath AS '{attachName}'", sqliteConnection))
                    {
                        attachCommand.Parameters.AddWithValue("@attachPath", localIncrementalPath);
                        attachCommand.ExecuteNonQuery();
                    }
                    ExecuteSql("PRAGMA journal_mode = OFF", sqliteConnection, null);
                    ExecuteSql("PRAGMA synchronous = OFF", sqliteConnection, null);
                    ExecuteSql("PRAGMA default_cache_size = 2000", sqliteConnection, null);
                    ExecuteSql("PRAGMA cache_size = 2000", sqliteConnection, null);

                    using (var pkmapCmd = new SqliteCommand())
                    {
                        pkmapCmd.Connection = sqliteConnection;
                        // Maps each lowercased incremental table name to its rowid column; these
                        // become the key fields that match rows between delta and target.
                        pkmapCmd.CommandText = $"select table_name, rowid_column from {attachName}.GDB_TableRegistry";

                        using (var reader = pkmapCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    // Rows with NULL values throw on GetString and are skipped by
                                    // the empty catch.
                                    tablesPkMap[reader.GetString(0).ToLower()] = reader.GetString(1);
                                }
                                catch
                                {
                                    // pass because maybe table_name or rowid_column is null
                                }
                            }
                        }
                    }

                    using (var command = new SqliteCommand())
                    {
                        command.Connection = sqliteConnection;
                        command.CommandText = changesSql;

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string geomColName = null;
                                try
                                {
                                    geomColName = reader.GetString(5);
                                }
                                catch
                                {
                                    // pass because maybe geometry column name is null
                                }
                                // The geometry name may be null; UpdateSpIndex then skips the
                                // spatial index for that change.
                                ChangeInfo changeInfo = new ChangeInfo(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2),
                                    reader.GetString(3), reader.GetString(4), geomColName);
                                // The indexer throws when the registry has no entry for the table,
                                // which aborts the whole apply before any change is made.
                                changeInfo.KeyFieldName = tablesPkMap[changeInfo.IncrementalTableName.ToLower()];
                                changeInfos.Add(changeInfo);
                                tableNames.Add(changeInfo.TableName);
                            }
                        }
                    }

                    // Seeded outside the transaction, once per distinct target table, before any
                    // insert calls next_gdb_archive_oid.
                    SetupNextGdbArchiveOids(tableNames, sqliteConnection, null);

                    using (var transaction = sqliteConnection.BeginTransaction())
                    {
                        bool apply = false;
                        // The triggers are dropped inside the transaction, so a rollback restores
                        // them along with the data.
                        List<TriggerInfo> triggers = DisableTriggers(changeInfos, sqliteConnection, transaction);
                        try
                        {
                            foreach (ChangeInfo ci in changeInfos)
                            {
                                List<string> columnNames = GetColumnNames(ci.IncrementalTableName, sqliteConnection, transaction);
                                string objectIDFieldName = GetObjectIDFieldName(sqliteConnection, ci.TableName, transaction);
                                string globalIDFieldName = GetGlobalIDFieldName(sqliteConnection, ci.TableName, transaction);
                                // Object IDs in the target are matched against the key field of
                                // the incremental table.
                                string deleteSql = $"delete from {ci.TableName} where {objectIDFieldName} in (select distinct({ci.KeyFieldName}) from {ci.IncrementalTableName})";
                                // A second delete by GlobalID also catches rows whose object ID
                                // differs but whose GlobalID was deleted; the incremental column
                                // is always named GlobalID.
                                string removeGlobalIDsSql = $"delete from {ci.TableName} where {globalIDFieldName} in (select distinct({"GlobalID"}) from {ci.IncrementalTableName})";
                                string updateSql = GetUpdateSql(columnNames, ci);
                                string insertSql = GetInsertSql(columnNames, ci);

                                // Type 1 runs update then insert. Existing keys are refreshed, and
                                // keys absent from the target are inserted with a new archive OID
                                // and timestamp. The index is rebuilt after each step, because
                                // inserted rows exist only after the insert.
                                if (ci.ChangeType == 1)
                                {
                                    ExecuteSql(updateSql, sqliteConnection, transaction);
                                    UpdateSpIndex(ci, sqliteConnection, transaction);
                                    ExecuteSql(insertSql, sqliteConnection, transaction);
                                    UpdateSpIndex(ci, sqliteConnection, transaction);
                                }
                                else if (ci.ChangeType == 2)
                                {
                                    // Type 2 only rewrites rows whose keys already exist; keys
                                    // missing from the target are not added.
                                    ExecuteSql(updateSql, sqliteConnection, transaction);
                                    UpdateSpIndex(ci, sqliteConnection, transaction);
                                }
                                else if (ci.ChangeType == 3)
                                {
                                    // Type 3 removes rows by object ID and by GlobalID, then drops
                                    // index entries left without a row.
                                    ExecuteSql(deleteSql, sqliteConnection, transaction);
                                    ExecuteSql(removeGlobalIDsSql, sqliteConnection, transaction);
                                    DeleteSpIndex(ci, sqliteConnection, transaction);
                                }
                            }
                            // Extents are recomputed once per table after all changes, not per
                            // change.
                            UpdateGdbLayers(changeInfos, sqliteConnection, transaction);
                            // Triggers are recreated from their saved SQL before commit, so they
                            // are not active while the changes run.
                            EnableTriggers(triggers, sqliteConnection, transaction);

                            apply = true;
                        }
                        finally
                        {
                            // Any exception before apply = true rolls back both the data changes
                            // and the trigger drops.
                            if (apply)
                            {
                                transaction.Commit();
                            }
                            else
                            {
                                transaction.Rollback();
                            }
                        }
                    }
                }
                finally
                {
                    // Detach errors are ignored so that Close still runs and the original
                    // exception, if any, is not replaced.
                    try
                    {
                        ExecuteSql($"DETACH DATABASE {attachName}", sqliteConnection, null);
                    }
                    catch { }

                    sqliteConnection.Close();
                }
            }
        }

        /// <summary>
        /// Collects the stored CREATE TRIGGER SQL for every trigger on each distinct target table,
        /// then drops them all. The returned list is what EnableTriggers needs to recreate them.
        /// </summary>
        private List<TriggerInfo> DisableTriggers(List<ChangeInfo> changes, SqliteConnection connection, SqliteTransaction transaction = null)
        {
            HashSet<string> tableNames = new HashSet<string>();
            List<TriggerInfo> triggers = new List<TriggerInfo>();
            foreach (ChangeInfo change in changes)
            {
                tableNames.Add(change.TableName);
            }

            // query existing triggers (do not assume these will match what we think is the standard create statements)
            foreach (string tableName in tableNames)
            {
                // The real trigger SQL is read from sqlite_master, so recreation restores exactly
                // what existed.
                string selectTriggerSql = "select name, sql from sqlite_master where type='trigger' and tbl_name=@tableName";

                using (var cmd = new SqliteCommand())
                {
                    cmd.CommandText = selectTriggerSql;
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Connection = connection;
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction;
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TriggerInfo triggerInfo = new TriggerInfo(tableName, reader.GetString(1), reader.GetString(0));
                            triggers.Add(triggerInfo);
                        }
                    }
                }
            }
            // Drops happen only after all reads, so the sqlite_master queries above are not
            // affected by the drops.
            foreach (TriggerInfo trigger in triggers)
            {
                string dropTriggerSql = $"DROP TRIGGER {trigger.TriggerName}";
                ExecuteSql(dropTriggerSql, connection, transaction);
            }
            return triggers;
        }

        private string GetUpdateSql(List<string> columnNames, ChangeInfo changeInfo)
        {
            string updateSql = $"update {changeInfo.TableName} set ";
            string comma = string.Empty;
            foreach (string columnName in columnNames)
            {
                if (columnName.ToLower().Equals(changeInfo.KeyFieldName.ToLower()))
                {
                    continue;
                }
                else
                {
                    // A correlated subquery per column. The outer WHERE limits the update to keys
                    // present in the delta, so columns are never set to NULL for unmatched rows.
                    updateSql = $"{updateSql}{comma}{columnName}=(select {changeInfo.IncrementalTableName}.{columnName} from {changeInfo.IncrementalTableName} where {changeInfo.TableName}.{changeInfo.KeyFieldName}={changeInfo.IncrementalTableName}.{changeInfo.KeyFieldName})";
                    comma = ",";
                }
            }
            // If the key were the only column, the SET list would be empty and the statement would
            // fail.
            updateSql = $"{updateSql} where {changeInfo.KeyFieldName} in (select distinct({changeInfo.KeyFieldName}) from {changeInfo.IncrementalTableName})";

            return updateSql;
        }

        /// <summary>
        /// Builds an INSERT that copies delta rows whose key is absent from the target. Every
        /// incremental column is copied, then a new archive OID from the counter and the current
        /// UTC time as a Julian date in gdb_from_date are appended.
        /// </summary>
        private string GetInsertSql(List<string> columnNames, ChangeInfo changeInfo)
        {
            // figure out record creation and timestamp
            string insertSql = $"insert into {changeInfo.TableName} (";

            string comma = string.Empty;
            double julianDate;
            DateTime now = DateTime.UtcNow;
            // Adding 2415018.5 converts an OLE Automation date to a Julian day number. For
            // example, OA 0 gives 2415018.5 and OA 1.5 gives 2415020.0.
            julianDate = now.ToOADate() + 2415018.5;
            
            foreach (string columnName in columnNames)
            {
                insertSql = $"{insertSql}{comma}{columnName}";
                comma = ",";
            }

            // The archive OID and timestamp are appended after the copied columns, so they come
            // last in both lists.
            insertSql = $"{insertSql},gdb_archive_oid,gdb_from_date) SELECT ";

            comma = string.Empty;
            foreach (string columnName in columnNames)
            {
                insertSql = $"{insertSql}{comma}{columnName}";
                comma = ",";
            }
            // The Julian date is written into the SQL as a literal; next_gdb_archive_oid advances
            // once per inserted row.
            insertSql = $"{insertSql},next_gdb_archive_oid('{changeInfo.TableName}'),{julianDate} FROM {changeInfo.IncrementalTableName} WHERE {changeInfo.IncrementalTableName}.{changeInfo.KeyFieldName} not in (select distinct({changeInfo.KeyFieldName}) from {changeInfo.TableName})";
            return insertSql;
        }

        /// <summary>
        /// Replaces the target's spatial index entries for every delta key with the delta's bounds,
        /// written under the target row's gdb_archive_oid. Because the old entries are removed
        /// first, calling it again after the insert in change type 1 does not leave duplicates.
        /// </summary>
        private void UpdateSpIndex(ChangeInfo changes, SqliteConnection connection, SqliteTransaction transaction = null)
        {
            if (changes.GeometryColumnName == null)
            {
                return;
            }

            string sourceTableName = $"st_spindex__{changes.TableName}_{changes.GeometryColumnName}";
            // The target's object ID column is matched against the delta key and against the delta
            // index's pkid.
            string keyFieldName = GetObjectIDFieldName(connection, changes.TableName, transaction); // key field is source feature class OID field

            string incrTableName = $"st_spindex__{changes.IncrementalTableName}_{changes.GeometryColumnName}";

            // remove old entries
            string deleteSql = $"delete from {sourceTableName} where pkid in (select distinct(gdb_archive_oid) from {changes.TableName} where {keyFieldName} in (select distinct({changes.KeyFieldName}) from {changes.IncrementalTableName}))";
            ExecuteSql(deleteSql, connection, transaction);

            // add new entries

            string insertSql = $"insert into {sourceTableName} (pkid, minx, maxx, miny, maxy) select {changes.TableName}.gdb_archive_oid, {incrTableName}.minx, {incrTableName}.maxx, {incrTableName}.miny, {incrTableName}.maxy from {changes.TableName}, {incrTableName} where {changes.TableName}.{keyFieldName} = {incrTableName}.pkid";
            // The join rewrites each delta index row's pkid into the target row's archive OID,
            // which is what the target index uses as pkid.
            ExecuteSql(insertSql, connection, transaction);
        }

        /// <summary>
        /// Removes index rows whose pkid no longer matches any archive OID in the table. The
        /// geometry column is read from the registry, so this also works for changes that carry no
        /// geometry name.
        /// </summary>
        private void DeleteSpIndex(ChangeInfo changes, SqliteConnection connection, SqliteTransaction transaction = null)
        {
            string geomColName = GetGeometryColumnName(connection, changes.TableName, transaction);
            if (string.IsNullOrEmpty(geomColName))
            {
                return;
            }

            string spindexTable = $"st_spindex__{changes.TableName}_{geomColName}";
            // This cleans up orphans from every earlier delete too, not just from this change.
            string removeDeletedFeaturesFromSpindex = $"delete from {spindexTable} where pkid not in (select distinct(gdb_archive_oid) from {changes.TableName})";
            ExecuteSql(removeDeletedFeaturesFromSpindex, connection, transaction);
        }

        /// <summary>
        /// Returns the first registry column of the table with sde_type 8, or null when none
        /// matches.
        /// </summary>
        private string GetGeometryColumnName(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            string geometryColumnName = null;
            using (var cmd = new SqliteCommand())
            {
                cmd.Transaction = transaction;
                cmd.Connection = connection;
                cmd.CommandText = "SELECT column_name FROM GDB_ColumnRegistry WHERE table_name=@tableName AND sde_type=8";
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        geometryColumnName = reader.GetString(0);
                        break;
                    }
                }
            }
            return geometryColumnName;
        }

        /// <summary>
        /// Recomputes the GDB_Layers extent once per changed table that has a geometry column. When
        /// a table appears more than once, the last geometry name seen is used; an empty index
        /// gives 0 for every bound.
        /// </summary>
        private void UpdateGdbLayers(List<ChangeInfo> changes, SqliteConnection connection, SqliteTransaction transaction = null)
        {
            Dictionary<string, string> spIndexTableBounds = new Dictionary<string, string>();
            foreach (ChangeInfo ci in changes)
            {
                if (ci.GeometryColumnName != null)
                {
                    spIndexTableBounds[ci.TableName] = ci.GeometryColumnName;
                }
            }

            foreach (string ti in spIndexTableBounds.Keys)
            {
                string spIndexTableName = $"st_spindex__{ti}_{spIndexTableBounds[ti]}";
                // Update min and max values in gdb_layers for the feature class
                string stmt = $"UPDATE GDB_Layers SET minx=(SELECT IFNULL(min(minx), 0) FROM {spIndexTableName}), miny=(SELECT IFNULL(min(miny), 0) FROM {spIndexTableName}), maxx=(SELECT IFNULL(max(maxx), 0) FROM {spIndexTableName}), maxy=(SELECT IFNULL(max(maxy), 0) FROM {spIndexTableName}) WHERE table_name='{ti}'";
                ExecuteSql(stmt, connection, transaction);
            }
        }

        /// <summary>
        /// Runs each saved CREATE TRIGGER statement again in the same transaction, restoring the
        /// triggers dropped by DisableTriggers.
        /// </summary>
        private void EnableTriggers(List<TriggerInfo> triggers, SqliteConnection connection, SqliteTransaction transaction = null)
        {
            foreach (TriggerInfo triggerInfo in triggers)
            {
                ExecuteSql(triggerInfo.TriggerSql, connection, transaction);
            }
        }
    }
}
