// Stand-in for the organisation's feature services, servers that cannot be had here: each service
// is a geodatabase in the Esri stand-in's form, services/NAME.geodatabase of the launcher's folder
// (made from its SQL), answered at arcgis/rest/services/NAME/FeatureServer. It describes itself,
// makes offline geodatabases of the layers and area asked, with the rows related to those of a
// layer that includes related rows (createReplica), takes a device's
// geodatabase at a sync, applies the device's edits and sends back what changed on the service
// since the last sync (synchronizeReplica), and forgets a replica (unRegisterReplica). A replica's
// state at its last sync is kept in services/NAME.replicas/ID.geodatabase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Esri.ArcGISRuntime.Data;
using Microsoft.Data.Sqlite;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Android.Launcher
{
    public class FeatureServices
    {
        const string Rest = "/arcgis/rest/services/";

        readonly string folder;
        readonly Portal portal;

        public FeatureServices(string folder, Portal portal)
        {
            this.folder = folder;
            this.portal = portal;
        }

        /// <summary>Answers a request to a feature service; false for any other request and for a replica's file, which is served as a file.</summary>
        public bool Answer(HttpListenerContext context, IDictionary<string, string> parameters)
        {
            string path = context.Request.Url.AbsolutePath;
            int rest = path.IndexOf(Rest, StringComparison.Ordinal);
            if (rest < 0 || path.Contains("/replicafiles/"))
                return false;
            string[] parts = path.Substring(rest + Rest.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            string name = parts[0], operation = parts.Length > 2 ? parts[2] : null;
            string service = Path.Combine(folder, "services", name + ".geodatabase");
            parameters.TryGetValue("token", out string token);
            object answer;
            if (parts.Length < 2 || parts[1] != "FeatureServer" || !File.Exists(service))
                answer = Portal.Error(404, "Service " + string.Join("/", parts.Take(2)) + " not found.");
            else if (!string.IsNullOrEmpty(token) && portal.SignedInUser(token) == null)
                answer = Portal.Error(498, "Invalid token.");
            else
            {
                using (var connection = Open(service))
                {
                    // Only the service's description and the createReplica, synchronizeReplica and
                    // unRegisterReplica operations are answered here. A real ArcGIS feature
                    // service also answers query and applyEdits and describes each layer at
                    // FeatureServer/ID; all of those get the 400 error in this stub.
                    switch (operation)
                    {
                        case null:
                            answer = Describe(connection);
                            break;
                        case "createReplica":
                            answer = CreateReplica(connection, name, parameters, context.Request.Url);
                            break;
                        case "synchronizeReplica":
                            answer = Synchronize(connection, name, parameters);
                            break;
                        case "unRegisterReplica":
                            Execute(connection, "DELETE FROM service_replicas WHERE replica_id = $p0", parameters["replicaID"]);
                            File.Delete(Snapshot(name, parameters["replicaID"]));
                            answer = new { success = true };
                            break;
                        default:
                            answer = Portal.Error(400, "Invalid URL");
                            break;
                    }
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>The service's layers (tables with geometry) and tables, and the extent of its features.</summary>
        object Describe(SqliteConnection connection)
        {
            var tables = Tables(connection, "main");
            var extent = new Envelope();
            foreach (var table in tables.Where(t => t.Shape != null))
                foreach (var wkb in Read(connection, "SELECT " + Geodatabase.Quote(table.Shape) + " FROM " + Geodatabase.Quote(table.Name) + " WHERE " + Geodatabase.Quote(table.Shape) + " IS NOT NULL", r => (byte[])r.GetValue(0)))
                    extent.ExpandToInclude(new WKBReader().Read(wkb).EnvelopeInternal);
            int wkid = tables.Select(t => t.Wkid).FirstOrDefault(w => w != 0);
            // A real feature service description carries many more properties, such as
            // currentVersion and capabilities. This stub gives only these, with syncEnabled always
            // true.
            return new
            {
                syncEnabled = true,
                layers = tables.Where(t => t.Shape != null).Select(t => new { id = t.LayerId, name = t.Name }),
                tables = tables.Where(t => t.Shape == null).Select(t => new { id = t.LayerId, name = t.Name }),
                fullExtent = extent.IsNull ? null : new { xmin = extent.MinX, ymin = extent.MinY, xmax = extent.MaxX, ymax = extent.MaxY, spatialReference = new { wkid } }
            };
        }

        /// <summary>
        /// A geodatabase of the layers asked, each with the rows its where clause and, where it says
        /// so, the area select, and the rows related to those of a layer that includes related
        /// rows, and the catalog the runtime gives a geodatabase it opens, offered for download at
        /// the replica's address; registered for syncs unless only the data is asked for.
        /// </summary>
        object CreateReplica(SqliteConnection connection, string name, IDictionary<string, string> parameters, Uri request)
        {
            // The replica is always built at once and returned ready. The real operation's async
            // option, which answers with a status address to poll, is ignored.
            string replicaId = Guid.NewGuid().ToString("N");
            string file = Path.Combine(folder, replicaId + ".geodatabase");
            var layers = JsonDocument.Parse(parameters["layers"]).RootElement;
            var tables = Tables(connection, "main").Where(t => layers.EnumerateArray().Any(l => l.GetProperty("id").GetInt64() == t.LayerId)).ToList();
            var selection = Selection(connection, tables, layers, parameters);
            Geodatabase.CreateFile(file);
            using (var replica = Open(file))
            {
                Execute(replica, "ATTACH DATABASE $p0 AS service", connection.DataSource);
                if (Read(replica, "SELECT COUNT(*) FROM pragma_table_info('gdb_tables', 'service') WHERE name = 'drawing_info'", r => r.GetInt64(0)).Single() > 0)
                    Execute(replica, "ALTER TABLE gdb_tables ADD COLUMN drawing_info TEXT");
                Execute(replica, "INSERT INTO gdb_domains SELECT * FROM service.gdb_domains; INSERT INTO gdb_coded_values SELECT * FROM service.gdb_coded_values");
                foreach (var table in tables)
                {
                    foreach (string catalog in new[] { "gdb_tables", "gdb_fields", "gdb_feature_types", "gdb_subtypes", "gdb_subtype_domains" })
                        Execute(replica, "INSERT INTO " + catalog + " SELECT * FROM service." + catalog + " WHERE table_name = $p0", table.Name);
                    Execute(replica, Read(replica, "SELECT sql FROM service.sqlite_master WHERE type = 'table' AND name = $p0", r => r.GetString(0), table.Name).Single());
                    string ids = string.Join(", ", selection[table.Name].Keys);
                    Execute(replica, "INSERT INTO " + Geodatabase.Quote(table.Name) + " SELECT * FROM service." + Geodatabase.Quote(table.Name) + " WHERE " + Geodatabase.Quote(table.ObjectId) + " IN (" + ids + ")");
                    if (parameters.TryGetValue("returnAttachments", out string attachments) && attachments == "true")
                        Execute(replica, "INSERT INTO gdb_attachments (table_name, feature_id, name, content_type, data) SELECT table_name, feature_id, name, content_type, data FROM service.gdb_attachments WHERE table_name = $p0 AND feature_id IN (" + ids + ")", table.Name);
                }
                var names = tables.Select(t => t.Name).ToList();
                Execute(replica, "INSERT INTO gdb_relationships SELECT * FROM service.gdb_relationships");
                Execute(replica, "DELETE FROM gdb_relationships WHERE origin_table NOT IN (SELECT table_name FROM gdb_tables) OR destination_table NOT IN (SELECT table_name FROM gdb_tables)");
                Execute(replica, "INSERT INTO gdb_replica (service_url, replica_id) VALUES ($p0, $p1)", request.GetLeftPart(UriPartial.Path).Replace("/createReplica", string.Empty), replicaId);
                Execute(replica, "DETACH DATABASE service");
            }
            Geodatabase.OpenAsync(file).GetAwaiter().GetResult().Close();
            if (!(parameters.TryGetValue("dataOnly", out string dataOnly) && dataOnly == "true"))
            {
                Execute(connection, "CREATE TABLE IF NOT EXISTS service_replicas (replica_id TEXT PRIMARY KEY, layers TEXT, geometry TEXT)");
                Execute(connection, "INSERT INTO service_replicas (replica_id, layers, geometry) VALUES ($p0, $p1, $p2)", replicaId, layers.GetRawText(), parameters.TryGetValue("geometry", out string area) ? area : null);
                Directory.CreateDirectory(Path.GetDirectoryName(Snapshot(name, replicaId)));
                File.Copy(file, Snapshot(name, replicaId));
            }
            return new { replicaID = replicaId, responseUrl = request.GetLeftPart(UriPartial.Path).Replace("/createReplica", "/replicafiles/" + replicaId + ".geodatabase") };
        }

        /// <summary>
        /// Takes the device's geodatabase: the rows of each uploading layer added, changed or deleted
        /// since the replica's last sync go to the service; then the rows of each downloading layer
        /// that the replica's selection holds on the service and the device lacks or holds otherwise,
        /// and those the service no longer holds, go back to the device as changes. The device's
        /// geodatabase with those changes is the replica's state for the next sync.
        /// </summary>
        object Synchronize(SqliteConnection connection, string name, IDictionary<string, string> parameters)
        {
            string replicaId = parameters["replicaID"], snapshot = Snapshot(name, replicaId);
            var registered = Read(connection, "SELECT layers, geometry FROM service_replicas WHERE replica_id = $p0", r => (Layers: r.GetString(0), Area: r.IsDBNull(1) ? null : r.GetString(1)), replicaId);
            if (registered.Count == 0 || !File.Exists(snapshot))
                return Portal.Error(400, "Replica " + replicaId + " is not registered with the service.");
            var queries = JsonDocument.Parse(registered[0].Layers).RootElement;
            var area = registered[0].Area == null ? null : new Dictionary<string, string> { ["geometry"] = registered[0].Area };
            string device = Path.GetTempFileName();
            // This stub takes the device's whole geodatabase as base64 in a geodatabase parameter
            // and finds the edits by comparing it with the last snapshot. The real
            // synchronizeReplica takes the device's edits, as JSON or an uploaded delta, instead.
            File.WriteAllBytes(device, Convert.FromBase64String(parameters["geodatabase"]));
            var results = new List<object>();
            var changes = new List<object>();
            Execute(connection, "ATTACH DATABASE $p0 AS device; ATTACH DATABASE $p1 AS last", device, snapshot);
            foreach (var option in JsonDocument.Parse(parameters["syncLayers"]).RootElement.EnumerateArray())
            {
                long layerId = option.GetProperty("id").GetInt64();
                string direction = option.GetProperty("syncDirection").GetString();
                var table = Tables(connection, "device").FirstOrDefault(t => t.LayerId == layerId);
                if (table?.GlobalId == null || direction == "None")
                    continue;
                string t = Geodatabase.Quote(table.Name), gid = Geodatabase.Quote(table.GlobalId), oid = Geodatabase.Quote(table.ObjectId);
                var columns = Read(connection, "SELECT name FROM pragma_table_info($p0, 'device') WHERE name <> $p1", r => r.GetString(0), table.Name, table.ObjectId);
                string list = string.Join(", ", columns.Select(Geodatabase.Quote)), differs = string.Join(" OR ", columns.Select(c => "d." + Geodatabase.Quote(c) + " IS NOT s." + Geodatabase.Quote(c)));
                var edits = new List<object>();
                if (direction == "Upload" || direction == "Bidirectional")
                {
                    foreach (var (key, id) in Read(connection, $"SELECT {gid}, {oid} FROM device.{t} WHERE {gid} NOT IN (SELECT {gid} FROM last.{t})", r => (r.GetString(0), r.GetInt64(1))))
                    {
                        Execute(connection, $"INSERT INTO main.{t} ({list}) SELECT {list} FROM device.{t} WHERE {gid} = $p0", key);
                        Execute(connection, "INSERT INTO main.gdb_attachments (table_name, feature_id, name, content_type, data) SELECT table_name, (SELECT " + oid + " FROM main." + t + " WHERE " + gid + " = $p0), name, content_type, data FROM device.gdb_attachments WHERE table_name = $p1 AND feature_id = $p2", key, table.Name, id);
                        edits.Add(new { objectId = id, globalId = key, editOperation = "Add" });
                    }
                    foreach (var (key, id) in Read(connection, $"SELECT d.{gid}, d.{oid} FROM device.{t} d JOIN last.{t} s ON d.{gid} = s.{gid} WHERE {differs}", r => (r.GetString(0), r.GetInt64(1))))
                    {
                        Execute(connection, $"UPDATE main.{t} SET ({list}) = (SELECT {list} FROM device.{t} WHERE {gid} = $p0) WHERE {gid} = $p0", key);
                        edits.Add(new { objectId = id, globalId = key, editOperation = "Update" });
                    }
                    foreach (var (key, id) in Read(connection, $"SELECT {gid}, {oid} FROM last.{t} WHERE {gid} NOT IN (SELECT {gid} FROM device.{t})", r => (r.GetString(0), r.GetInt64(1))))
                    {
                        Execute(connection, $"DELETE FROM main.gdb_attachments WHERE table_name = $p1 AND feature_id IN (SELECT {oid} FROM main.{t} WHERE {gid} = $p0); DELETE FROM main.{t} WHERE {gid} = $p0", key, table.Name);
                        edits.Add(new { objectId = id, globalId = key, editOperation = "Delete" });
                    }
                    // Attachments the device added to, or removed from, features it kept.
                    Execute(connection, "INSERT INTO main.gdb_attachments (table_name, feature_id, name, content_type, data) " +
                        $"SELECT a.table_name, m.{oid}, a.name, a.content_type, a.data FROM device.gdb_attachments a JOIN device.{t} d ON d.{oid} = a.feature_id JOIN main.{t} m ON m.{gid} = d.{gid} " +
                        $"WHERE a.table_name = $p0 AND d.{gid} IN (SELECT {gid} FROM last.{t}) AND a.attachment_id NOT IN (SELECT attachment_id FROM last.gdb_attachments WHERE table_name = $p0)", table.Name);
                    Execute(connection, $"DELETE FROM main.gdb_attachments WHERE table_name = $p0 AND rowid IN (SELECT m.rowid FROM main.gdb_attachments m JOIN main.{t} f ON f.{oid} = m.feature_id JOIN last.{t} s ON s.{gid} = f.{gid} " +
                        $"JOIN last.gdb_attachments l ON l.table_name = $p0 AND l.feature_id = s.{oid} AND l.name = m.name WHERE l.attachment_id NOT IN (SELECT attachment_id FROM device.gdb_attachments WHERE table_name = $p0))", table.Name);
                }
                results.Add(new { id = layerId, name = table.Name, editResults = edits });
                if (direction == "Download" || direction == "Bidirectional")
                {
                    var registeredTables = Tables(connection, "main").Where(s => queries.EnumerateArray().Any(q => q.GetProperty("id").GetInt64() == s.LayerId)).ToList();
                    var selected = Selection(connection, registeredTables, queries, area ?? new Dictionary<string, string>()).GetValueOrDefault(table.Name, new Dictionary<long, string>());
                    long next = Read(connection, $"SELECT IFNULL(MAX({oid}), 0) FROM device.{t}", r => r.GetInt64(0)).Single();
                    var onDevice = new HashSet<string>(Read(connection, $"SELECT {gid} FROM device.{t}", r => r.GetString(0)));
                    foreach (var (id, key) in selected.Select(s => (s.Key, s.Value)))
                    {
                        bool held = onDevice.Contains(key);
                        if (held && Read(connection, $"SELECT COUNT(*) FROM main.{t} d JOIN device.{t} s ON d.{gid} = s.{gid} WHERE d.{gid} = $p0 AND ({differs})", r => r.GetInt64(0), key).Single() == 0)
                            continue;
                        var values = Read(connection, $"SELECT {list} FROM main.{t} WHERE {gid} = $p0", r => columns.Select((c, i) => (c, Geodatabase.ToJson(r.GetValue(i)))).ToDictionary(v => v.c, v => v.Item2), key).Single();
                        if (!held)
                            values[table.ObjectId] = ++next;
                        changes.Add(new { table = table.Name, op = held ? "update" : "add", keyColumn = table.GlobalId, key, values });
                        if (!held)
                            changes.AddRange(Read(connection, "SELECT name, content_type, data FROM main.gdb_attachments WHERE table_name = $p0 AND feature_id = $p1",
                                r => (object)new { table = "gdb_attachments", op = "add", values = new Dictionary<string, object> { ["table_name"] = table.Name, ["feature_id"] = next, ["name"] = r.GetString(0), ["content_type"] = r.GetValue(1) is DBNull ? null : r.GetString(1), ["data"] = Geodatabase.ToJson(r.GetValue(2)) } },
                                table.Name, id));
                    }
                    foreach (string key in Read(connection, $"SELECT {gid} FROM device.{t} WHERE {gid} NOT IN (SELECT {gid} FROM main.{t})", r => r.GetString(0)))
                        changes.Add(new { table = table.Name, op = "delete", keyColumn = table.GlobalId, key });
                }
            }
            Execute(connection, "DETACH DATABASE device; DETACH DATABASE last");
            string sent = JsonSerializer.Serialize(changes);
            using (var state = Open(device))
            using (var transaction = state.BeginTransaction())
            {
                Geodatabase.ApplyChanges(state, transaction, JsonDocument.Parse(sent).RootElement);
                transaction.Commit();
            }
            File.Copy(device, snapshot, true);
            File.Delete(device);
            return new { layers = results, changes };
        }

        /// <summary>
        /// The rows each table's layer query selects (Select), with, for a query that includes
        /// related rows, the rows of the other tables related to its rows through the service's
        /// relationships, on either side.
        /// </summary>
        static Dictionary<string, Dictionary<long, string>> Selection(SqliteConnection connection, List<Table> tables, JsonElement layers, IDictionary<string, string> parameters)
        {
            var queries = tables.ToDictionary(t => t.Name, t => layers.EnumerateArray().First(l => l.GetProperty("id").GetInt64() == t.LayerId));
            var selected = tables.ToDictionary(t => t.Name, t => Select(connection, t, queries[t.Name], parameters));
            var own = selected.ToDictionary(s => s.Key, s => string.Join(", ", s.Value.Keys));
            foreach (var table in tables.Where(t => queries[t.Name].TryGetProperty("includeRelated", out var related) && related.ValueKind == JsonValueKind.True))
            {
                foreach (var (other, otherKey, key) in Read(connection, "SELECT destination_table, destination_key, origin_key FROM main.gdb_relationships WHERE origin_table = $p0 " +
                    "UNION ALL SELECT origin_table, origin_key, destination_key FROM main.gdb_relationships WHERE destination_table = $p0", r => (r.GetString(0), r.GetString(1), r.GetString(2)), table.Name))
                {
                    var relatedTable = tables.FirstOrDefault(t => t.Name == other);
                    if (relatedTable == null)
                        continue;
                    foreach (var (id, globalId) in Read(connection, $"SELECT {Geodatabase.Quote(relatedTable.ObjectId)}, {(relatedTable.GlobalId == null ? "NULL" : Geodatabase.Quote(relatedTable.GlobalId))} FROM main.{Geodatabase.Quote(other)} " +
                        $"WHERE {Geodatabase.Quote(otherKey)} IN (SELECT {Geodatabase.Quote(key)} FROM main.{Geodatabase.Quote(table.Name)} WHERE {Geodatabase.Quote(table.ObjectId)} IN ({own[table.Name]}))", r => (r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1))))
                        selected[other][id] = globalId;
                }
            }
            return selected;
        }

        /// <summary>
        /// The rows of the table that a layer query selects, by object id with their global ids:
        /// its where clause (a TIMESTAMP literal read as the date it names) and, when it asks to use
        /// the geometry, the rows whose shape meets the area (an envelope in the service's
        /// spatial reference).
        /// </summary>
        static Dictionary<long, string> Select(SqliteConnection connection, Table table, JsonElement layer, IDictionary<string, string> parameters)
        {
            string where = layer.TryGetProperty("where", out var clause) && clause.ValueKind == JsonValueKind.String && clause.GetString().Length > 0 ? Regex.Replace(clause.GetString(), @"\bTIMESTAMP\s*'", "'", RegexOptions.IgnoreCase) : "1=1";
            Geometry area = null;
            // Only an envelope with xmin, ymin, xmax and ymax in the service's spatial reference
            // is read. The real createReplica also takes other geometry types and an inSR, which
            // this stub ignores.
            if (table.Shape != null && layer.TryGetProperty("useGeometry", out var use) && use.GetBoolean() && parameters.TryGetValue("geometry", out string envelope))
            {
                var e = JsonDocument.Parse(envelope).RootElement;
                area = new GeometryFactory().ToGeometry(new Envelope(e.GetProperty("xmin").GetDouble(), e.GetProperty("xmax").GetDouble(), e.GetProperty("ymin").GetDouble(), e.GetProperty("ymax").GetDouble()));
            }
            string shape = table.Shape == null ? "NULL" : Geodatabase.Quote(table.Shape);
            return Read(connection, $"SELECT {Geodatabase.Quote(table.ObjectId)}, {(table.GlobalId == null ? "NULL" : Geodatabase.Quote(table.GlobalId))}, {shape} FROM main.{Geodatabase.Quote(table.Name)} WHERE ({where})",
                    r => (Id: r.GetInt64(0), Key: r.IsDBNull(1) ? null : r.GetString(1), Shape: r.IsDBNull(2) ? null : (byte[])r.GetValue(2)))
                .Where(row => area == null || row.Shape != null && new WKBReader().Read(row.Shape).Intersects(area))
                .ToDictionary(row => row.Id, row => row.Key);
        }

        sealed class Table
        {
            public string Name, ObjectId, GlobalId, Shape;
            public long LayerId;
            public int Wkid;
        }

        static List<Table> Tables(SqliteConnection connection, string schema)
        {
            return Read(connection, $"SELECT table_name, layer_id, object_id_field, global_id_field, wkid, (SELECT field_name FROM {schema}.gdb_fields f WHERE f.table_name = t.table_name AND f.field_type = 'Geometry') FROM {schema}.gdb_tables t ORDER BY layer_id",
                r => new Table { Name = r.GetString(0), LayerId = r.GetInt64(1), ObjectId = r.GetString(2), GlobalId = r.IsDBNull(3) ? null : r.GetString(3), Wkid = r.IsDBNull(4) ? 0 : r.GetInt32(4), Shape = r.IsDBNull(5) ? null : r.GetString(5) });
        }

        string Snapshot(string service, string replicaId)
        {
            return Path.Combine(folder, "services", service + ".replicas", replicaId + ".geodatabase");
        }

        internal static SqliteConnection Open(string path)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        static List<T> Read<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> map, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<T>();
                    while (reader.Read())
                        rows.Add(map(reader));
                    return rows;
                }
            }
        }
    }
}
