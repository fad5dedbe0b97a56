// Stand-in for ArcGIS Runtime's mobile geodatabases: a geodatabase is an SQLite file holding one
// table per feature table, a column per field and the geometry as WKB, with metadata tables
// describing the tables (gdb_tables), their fields (gdb_fields), coded value domains (gdb_domains,
// gdb_coded_values), feature types (gdb_feature_types), subtypes (gdb_subtypes,
// gdb_subtype_domains) and relationships (gdb_relationships), and tables holding attachments
// (gdb_attachments), the edits made since the file was taken (gdb_edits) and, for a geodatabase
// taken from a feature service, the service and its replica (gdb_replica); gdb_tables may also hold
// each layer's drawing info as the service gave it (JSON, column drawing_info). Beside them it holds
// what the app's own SQL reads of a geodatabase (the stitching of downloaded geodatabases, the work
// sync), worked out from those callers: the catalog (GDB_ItemTypes, GDB_Items, GDB_TableRegistry,
// GDB_ColumnRegistry, GDB_Layers), a view {table}_evw of each table's rows and the spatial index
// st_spindex__{table}_{shape} of each feature table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Microsoft.Data.Sqlite;
using NtsIO = NetTopologySuite.IO;
using GdbTable = Esri.ArcGISRuntime.Data.GeodatabaseFeatureTable;

namespace Esri.ArcGISRuntime.Data
{
    public sealed class Geodatabase
    {
        readonly object gate = new object();
        readonly SqliteConnection connection;
        SqliteTransaction transaction;

        Geodatabase(string path, SqliteConnection connection)
        {
            Path = path;
            this.connection = connection;
        }

        public string Path { get; }

        public IReadOnlyList<GdbTable> GeodatabaseFeatureTables { get; private set; }

        public bool IsInTransaction => transaction != null;

        /// <summary>Creates a geodatabase file at the path: the metadata tables, and no feature tables yet.</summary>
        internal static void CreateFile(string path)
        {
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "CREATE TABLE gdb_tables (table_name TEXT PRIMARY KEY, layer_id INTEGER, display_name TEXT, layer_name TEXT, geometry_type TEXT, wkid INTEGER, object_id_field TEXT, global_id_field TEXT, type_id_field TEXT, subtype_field TEXT, display_field TEXT, has_attachments INTEGER);" +
                        "CREATE TABLE gdb_fields (table_name TEXT, field_name TEXT, alias TEXT, field_type TEXT, length INTEGER, editable INTEGER, domain_name TEXT);" +
                        "CREATE TABLE gdb_domains (domain_name TEXT PRIMARY KEY, field_type TEXT);" +
                        "CREATE TABLE gdb_coded_values (domain_name TEXT, code, name TEXT);" +
                        "CREATE TABLE gdb_feature_types (table_name TEXT, type_id, name TEXT);" +
                        "CREATE TABLE gdb_subtypes (table_name TEXT, subtype_code INTEGER, name TEXT);" +
                        "CREATE TABLE gdb_subtype_domains (table_name TEXT, subtype_code INTEGER, field_name TEXT, domain_name TEXT);" +
                        "CREATE TABLE gdb_relationships (relationship_id INTEGER, name TEXT, cardinality TEXT, origin_table TEXT, origin_key TEXT, destination_table TEXT, destination_key TEXT);" +
                        "CREATE TABLE gdb_attachments (attachment_id INTEGER PRIMARY KEY AUTOINCREMENT, table_name TEXT, feature_id INTEGER, name TEXT, content_type TEXT, data BLOB);" +
                        "CREATE TABLE gdb_edits (table_name TEXT, object_id INTEGER, edit_type TEXT, PRIMARY KEY (table_name, object_id));" +
                        "CREATE TABLE gdb_replica (service_url TEXT, replica_id TEXT);";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Opens an existing geodatabase file, giving it the catalog it lacks; one without the metadata tables fails to open.</summary>
        public static Task<Geodatabase> OpenAsync(string path)
        {
            return Task.Run(() =>
            {
                var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
                var connection = new SqliteConnection(builder.ToString());
                try
                {
                    connection.Open();
                    // Another opening of the file (the map's layers, a second reader) holds its locks briefly: wait for them.
                    using (var busyTimeout = connection.CreateCommand())
                    {
                        busyTimeout.CommandText = "PRAGMA busy_timeout = 30000";
                        busyTimeout.ExecuteNonQuery();
                    }
                    var geodatabase = new Geodatabase(path, connection);
                    geodatabase.WriteCatalog();
                    geodatabase.GeodatabaseFeatureTables = geodatabase.Read("SELECT table_name, layer_id FROM gdb_tables ORDER BY rowid",
                        r => new GdbTable(geodatabase, r.GetString(0), r.GetInt64(1)));
                    return geodatabase;
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
            });
        }

        /// <summary>
        /// Gives the file, where it lacks them, the catalog the app's own SQL reads: the views
        /// GDB_ItemTypes and GDB_Items (each table with its geometry column as DatasetInfo1, and the
        /// replica of a geodatabase taken from a service as an item of the type 'Sync Replica'),
        /// GDB_TableRegistry (each table's row id column) and GDB_ColumnRegistry (the object id,
        /// global id and geometry columns as sde_type 2, 12 and 8, with object_flags 3, 256 and 0);
        /// and for each table a view {table}_evw of its rows and, for a feature table, the spatial
        /// index st_spindex__{table}_{shape} (each feature's envelope by its row id) and the extent
        /// of the index in GDB_Layers.
        /// </summary>
        void WriteCatalog()
        {
            Execute("CREATE VIEW IF NOT EXISTS GDB_ItemTypes (UUID, Name) AS VALUES ('{200239EE-A08C-4E02-A27A-89D801028C70}', 'Sync Replica');" +
                "CREATE VIEW IF NOT EXISTS GDB_Items (ObjectID, Type, Name, DatasetInfo1) AS SELECT t.rowid, NULL, t.table_name, (SELECT field_name FROM gdb_fields f WHERE f.table_name = t.table_name AND f.field_type = 'Geometry') FROM gdb_tables t " +
                "UNION ALL SELECT (SELECT COUNT(*) FROM gdb_tables) + r.rowid, (SELECT UUID FROM GDB_ItemTypes WHERE Name = 'Sync Replica'), r.replica_id, NULL FROM gdb_replica r;" +
                "CREATE VIEW IF NOT EXISTS GDB_TableRegistry (table_name, rowid_column) AS SELECT table_name, object_id_field FROM gdb_tables;" +
                "CREATE VIEW IF NOT EXISTS GDB_ColumnRegistry (table_name, column_name, sde_type, object_flags) AS SELECT table_name, field_name, CASE field_type WHEN 'OID' THEN 2 WHEN 'GlobalID' THEN 12 ELSE 8 END, " +
                "CASE field_type WHEN 'OID' THEN 3 WHEN 'GlobalID' THEN 256 ELSE 0 END FROM gdb_fields WHERE field_type IN ('OID', 'GlobalID', 'Geometry');" +
                "CREATE TABLE IF NOT EXISTS GDB_Layers (table_name TEXT PRIMARY KEY, minx REAL, miny REAL, maxx REAL, maxy REAL)");
            var tables = Read("SELECT table_name, (SELECT field_name FROM gdb_fields f WHERE f.table_name = t.table_name AND f.field_type = 'Geometry') FROM gdb_tables t WHERE table_name || '_evw' NOT IN (SELECT name FROM sqlite_master)",
                r => (Name: r.GetString(0), Shape: r.IsDBNull(1) ? null : r.GetString(1)));
            foreach (var (name, shape) in tables)
            {
                Execute("CREATE VIEW " + Quote(name + "_evw") + " AS SELECT * FROM " + Quote(name));
                if (shape == null)
                    continue;
                string index = Quote("st_spindex__" + name + "_" + shape);
                Execute("CREATE TABLE " + index + " (pkid INTEGER, minx REAL, maxx REAL, miny REAL, maxy REAL)");
                foreach (var (id, wkb) in Read("SELECT rowid, " + Quote(shape) + " FROM " + Quote(name) + " WHERE " + Quote(shape) + " IS NOT NULL", r => (r.GetInt64(0), (byte[])r.GetValue(1))))
                {
                    var envelope = new NtsIO.WKBReader().Read(wkb).EnvelopeInternal;
                    Execute("INSERT INTO " + index + " VALUES ($p0, $p1, $p2, $p3, $p4)", id, envelope.MinX, envelope.MaxX, envelope.MinY, envelope.MaxY);
                }
                Execute("INSERT INTO GDB_Layers SELECT $p0, IFNULL(MIN(minx), 0), IFNULL(MIN(miny), 0), IFNULL(MAX(maxx), 0), IFNULL(MAX(maxy), 0) FROM " + index, name);
            }
        }

        /// <summary>The table of the service layer with this id, or null.</summary>
        public GdbTable GeodatabaseFeatureTable(long serviceLayerId)
        {
            return GeodatabaseFeatureTables.FirstOrDefault(t => t.ServiceLayerId == serviceLayerId);
        }

        /// <summary>The table of this name, in any case, or null.</summary>
        public GdbTable GeodatabaseFeatureTable(string tableName)
        {
            return GeodatabaseFeatureTables.FirstOrDefault(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasLocalEdits()
        {
            return Convert.ToInt64(Scalar("SELECT EXISTS (SELECT 1 FROM gdb_edits)")) != 0;
        }

        public void BeginTransaction()
        {
            lock (gate)
            {
                if (transaction != null)
                    throw new InvalidOperationException("The geodatabase is already in a transaction.");
                transaction = connection.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            lock (gate)
            {
                CurrentTransaction().Commit();
                transaction = null;
            }
        }

        public void RollbackTransaction()
        {
            lock (gate)
            {
                CurrentTransaction().Rollback();
                transaction = null;
            }
        }

        SqliteTransaction CurrentTransaction()
        {
            return transaction ?? throw new InvalidOperationException("The geodatabase is not in a transaction.");
        }

        /// <summary>Closes the file; an open transaction is rolled back.</summary>
        public void Close()
        {
            lock (gate)
            {
                transaction?.Dispose();
                transaction = null;
                connection.Dispose();
            }
        }

        /// <summary>The file as it stands now, open transaction aside.</summary>
        internal byte[] ToBytes()
        {
            string copy = System.IO.Path.GetTempFileName();
            try
            {
                lock (gate)
                {
                    using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString()))
                        connection.BackupDatabase(target);
                }
                return System.IO.File.ReadAllBytes(copy);
            }
            finally
            {
                System.IO.File.Delete(copy);
            }
        }

        /// <summary>Takes in the changes a service sent at a sync, as its own, and forgets the edits it sent.</summary>
        internal void ApplySync(System.Text.Json.JsonElement changes)
        {
            lock (gate)
            {
                using (var sync = connection.BeginTransaction())
                {
                    ApplyChanges(connection, sync, changes);
                    using (var forget = connection.CreateCommand())
                    {
                        forget.Transaction = sync;
                        forget.CommandText = "DELETE FROM gdb_edits";
                        forget.ExecuteNonQuery();
                    }
                    sync.Commit();
                }
            }
        }

        /// <summary>
        /// Applies changes to rows, each {"table", "op": add|update|delete, "keyColumn", "key",
        /// "values": {column: value}}, a value being null, a number, a text or {"base64": bytes}; a
        /// row deleted takes its attachments with it.
        /// </summary>
        internal static void ApplyChanges(SqliteConnection connection, SqliteTransaction transaction, System.Text.Json.JsonElement changes)
        {
            foreach (var change in changes.EnumerateArray())
            {
                string table = Quote(change.GetProperty("table").GetString()), op = change.GetProperty("op").GetString();
                var values = change.TryGetProperty("values", out var v) ? v.EnumerateObject().Select(p => (Column: Quote(p.Name), Value: FromJson(p.Value))).ToList() : null;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    string where = op == "add" ? null : " WHERE " + Quote(change.GetProperty("keyColumn").GetString()) + " = $key";
                    if (where != null)
                        command.Parameters.AddWithValue("$key", change.GetProperty("key").GetString());
                    for (int i = 0; values != null && i < values.Count; i++)
                        command.Parameters.AddWithValue("$p" + i, values[i].Value);
                    if (op == "add")
                        command.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", values.Select(c => c.Column)) + ") VALUES (" + string.Join(", ", values.Select((c, i) => "$p" + i)) + ")";
                    else if (op == "update")
                        command.CommandText = "UPDATE " + table + " SET " + string.Join(", ", values.Select((c, i) => c.Column + " = $p" + i)) + where;
                    else
                        command.CommandText = "DELETE FROM gdb_attachments WHERE table_name = $table AND feature_id IN (SELECT rowid FROM " + table + where + "); DELETE FROM " + table + where;
                    command.Parameters.AddWithValue("$table", change.GetProperty("table").GetString());
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>A stored value as a sync carries it in JSON: bytes as {"base64": ...}.</summary>
        internal static object ToJson(object value)
        {
            return value is byte[] bytes ? new Dictionary<string, string> { ["base64"] = Convert.ToBase64String(bytes) } : value is DBNull ? null : value;
        }

        static object FromJson(System.Text.Json.JsonElement value)
        {
            switch (value.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Number:
                    return value.TryGetInt64(out long whole) ? whole : value.GetDouble();
                case System.Text.Json.JsonValueKind.String:
                    return value.GetString();
                case System.Text.Json.JsonValueKind.Object:
                    return Convert.FromBase64String(value.GetProperty("base64").GetString());
                default:
                    return DBNull.Value;
            }
        }

        internal List<T> Read<T>(string sql, Func<SqliteDataReader, T> map, params object[] values)
        {
            lock (gate)
            {
                using (var command = Command(sql, values))
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<T>();
                    while (reader.Read())
                        rows.Add(map(reader));
                    return rows;
                }
            }
        }

        internal object Scalar(string sql, params object[] values)
        {
            lock (gate)
            {
                using (var command = Command(sql, values))
                    return command.ExecuteScalar();
            }
        }

        /// <summary>Runs a statement and returns the number of rows it changed.</summary>
        internal int Execute(string sql, params object[] values)
        {
            lock (gate)
            {
                using (var command = Command(sql, values))
                    return command.ExecuteNonQuery();
            }
        }

        /// <summary>A command in the open transaction, if any, with the values bound to $p0, $p1, ...</summary>
        SqliteCommand Command(string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// A feature table of a geodatabase. Loading reads its description from the metadata tables;
    /// where clauses go to SQLite as they are and the spatial tests hand on to NetTopologySuite.
    /// </summary>
    public sealed class GeodatabaseFeatureTable : ArcGISFeatureTable
    {
        internal GeodatabaseFeatureTable(Geodatabase geodatabase, string tableName, long serviceLayerId)
        {
            Geodatabase = geodatabase;
            TableName = tableName;
            ServiceLayerId = serviceLayerId;
        }

        public Geodatabase Geodatabase { get; }

        internal long ServiceLayerId { get; }

        /// <summary>The field whose column holds the geometry, or null for a table without geometry.</summary>
        Field GeometryField => Fields.FirstOrDefault(f => f.FieldType == FieldType.Geometry);

        string Table => Geodatabase.Quote(TableName);

        public override long NumberOfFeatures => Convert.ToInt64(Geodatabase.Scalar("SELECT COUNT(*) FROM " + Table));

        protected override Task OnLoadAsync()
        {
            return Task.Run(() => ReadDescription());
        }

        void ReadDescription()
        {
            var description = Geodatabase.Read("SELECT display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, type_id_field, subtype_field, display_field, has_attachments FROM gdb_tables WHERE table_name = $p0",
                r => new
                {
                    DisplayName = r.IsDBNull(0) ? TableName : r.GetString(0),
                    LayerName = r.IsDBNull(1) ? TableName : r.GetString(1),
                    GeometryType = r.IsDBNull(2) ? GeometryType.Unknown : (GeometryType)Enum.Parse(typeof(GeometryType), r.GetString(2)),
                    SpatialReference = r.IsDBNull(3) ? null : SpatialReference.Create(r.GetInt32(3)),
                    ObjectIdField = TextOrNull(r, 4),
                    GlobalIdField = TextOrNull(r, 5),
                    TypeIdField = TextOrNull(r, 6),
                    SubtypeField = TextOrNull(r, 7),
                    DisplayField = TextOrNull(r, 8),
                    HasAttachments = !r.IsDBNull(9) && r.GetInt64(9) != 0
                }, TableName).Single();
            var domains = new Dictionary<string, Domain>(StringComparer.OrdinalIgnoreCase);
            Domain DomainNamed(string name)
            {
                if (name == null)
                    return null;
                if (!domains.TryGetValue(name, out var domain))
                    domains[name] = domain = ReadDomain(name);
                return domain;
            }
            var fields = Geodatabase.Read("SELECT field_name, alias, field_type, length, editable, domain_name FROM gdb_fields WHERE table_name = $p0 ORDER BY rowid",
                r => (Name: r.GetString(0), Alias: r.IsDBNull(1) ? r.GetString(0) : r.GetString(1), Type: (FieldType)Enum.Parse(typeof(FieldType), r.GetString(2)),
                    Length: r.IsDBNull(3) ? 0 : r.GetInt32(3), Editable: r.IsDBNull(4) || r.GetInt64(4) != 0, Domain: TextOrNull(r, 5)), TableName)
                .Select(f => new Field(f.Name, f.Alias, f.Type, f.Length, f.Editable, DomainNamed(f.Domain)))
                .ToList();
            FieldType TypeOf(string fieldName) => fields.First(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase)).FieldType;
            var featureTypes = Geodatabase.Read("SELECT type_id, name FROM gdb_feature_types WHERE table_name = $p0 ORDER BY rowid",
                r => new FeatureType(FieldValues.FromStorage(TypeOf(description.TypeIdField), r.GetValue(0)), r.GetString(1)), TableName);
            var subtypes = Geodatabase.Read("SELECT subtype_code, name FROM gdb_subtypes WHERE table_name = $p0 ORDER BY rowid",
                r => (Code: r.GetInt64(0), Name: r.GetString(1)), TableName)
                .Select(s => new FeatureSubtype(FieldValues.FromStorage(TypeOf(description.SubtypeField), s.Code), s.Name,
                    Geodatabase.Read("SELECT field_name, domain_name FROM gdb_subtype_domains WHERE table_name = $p0 AND subtype_code = $p1",
                        r => (Field: r.GetString(0), Domain: r.GetString(1)), TableName, s.Code)
                        .ToDictionary(d => d.Field, d => DomainNamed(d.Domain), StringComparer.OrdinalIgnoreCase)))
                .ToList();
            var relationships = Geodatabase.Read(
                "SELECT r.relationship_id, r.name, r.cardinality, r.origin_table, r.origin_key, r.destination_key, o.layer_id, d.layer_id " +
                "FROM gdb_relationships r JOIN gdb_tables o ON o.table_name = r.origin_table JOIN gdb_tables d ON d.table_name = r.destination_table " +
                "WHERE r.origin_table = $p0 OR r.destination_table = $p0 ORDER BY r.rowid",
                r =>
                {
                    bool origin = string.Equals(r.GetString(3), TableName, StringComparison.OrdinalIgnoreCase);
                    return new RelationshipInfo(r.GetInt64(0), r.GetString(1), origin ? r.GetInt64(7) : r.GetInt64(6),
                        origin ? RelationshipRole.Origin : RelationshipRole.Destination,
                        (RelationshipCardinality)Enum.Parse(typeof(RelationshipCardinality), r.GetString(2)),
                        origin ? r.GetString(4) : r.GetString(5));
                }, TableName);

            // The drawing info the service gave the layer (JSON), where the file records it.
            var drawingInfo = Convert.ToInt64(Geodatabase.Scalar("SELECT COUNT(*) FROM pragma_table_info('gdb_tables') WHERE name = 'drawing_info'")) == 0 ? null
                : Geodatabase.Scalar("SELECT drawing_info FROM gdb_tables WHERE table_name = $p0", TableName) as string;
            Symbology.Renderer renderer = null;
            if (drawingInfo != null)
            {
                using (var json = System.Text.Json.JsonDocument.Parse(drawingInfo))
                    renderer = json.RootElement.TryGetProperty("renderer", out var r) ? Symbology.Renderer.FromJson(r.GetRawText()) : null;
            }

            DisplayName = description.DisplayName;
            GeometryType = description.GeometryType;
            SpatialReference = description.SpatialReference;
            GlobalIdField = description.GlobalIdField;
            SubtypeField = description.SubtypeField;
            FeatureSubtypes = subtypes;
            HasAttachments = description.HasAttachments;
            LayerInfo = new ArcGISFeatureLayerInfo(ServiceLayerId, description.LayerName, description.DisplayField, description.ObjectIdField, description.TypeIdField,
                fields, featureTypes, relationships, new DrawingInfo(renderer));
        }

        /// <summary>
        /// Every domain is read as a coded value domain in this stub, built from its rows in
        /// gdb_coded_values, unlike ArcGIS Runtime, which also has range domains.
        /// </summary>
        CodedValueDomain ReadDomain(string name)
        {
            var fieldType = (FieldType)Enum.Parse(typeof(FieldType), (string)Geodatabase.Scalar("SELECT field_type FROM gdb_domains WHERE domain_name = $p0", name));
            var codedValues = Geodatabase.Read("SELECT code, name FROM gdb_coded_values WHERE domain_name = $p0 ORDER BY rowid",
                r => new CodedValue(FieldValues.FromStorage(fieldType, r.GetValue(0)), r.GetString(1)), name);
            return new CodedValueDomain(codedValues);
        }

        static string TextOrNull(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        public Task<long> GetAddedFeaturesCountAsync() => CountEditsAsync("Add");

        public Task<long> GetUpdatedFeaturesCountAsync() => CountEditsAsync("Update");

        public Task<long> GetDeletedFeaturesCountAsync() => CountEditsAsync("Delete");

        Task<long> CountEditsAsync(string editType)
        {
            return Task.Run(() => Convert.ToInt64(Geodatabase.Scalar("SELECT COUNT(*) FROM gdb_edits WHERE table_name = $p0 AND edit_type = $p1", TableName, editType)));
        }

        internal override IReadOnlyList<Feature> Query(QueryParameters parameters, CancellationToken cancellationToken)
        {
            var attributeFields = Fields.Where(f => f.FieldType != FieldType.Geometry).ToList();
            var geometryField = GeometryField;
            bool spatial = parameters.Geometry != null;
            bool readGeometry = geometryField != null && (parameters.ReturnGeometry || spatial);
            var columns = attributeFields.Select(f => Geodatabase.Quote(f.Name)).ToList();
            if (readGeometry)
                columns.Add(Geodatabase.Quote(geometryField.Name));

            var conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(parameters.WhereClause))
                conditions.Add("(" + parameters.WhereClause + ")");
            if (parameters.ObjectIds.Count > 0)
                conditions.Add(Geodatabase.Quote(ObjectIdField) + " IN (" + string.Join(", ", parameters.ObjectIds) + ")");
            var sql = "SELECT " + string.Join(", ", columns) + " FROM " + Table;
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);
            if (parameters.OrderByFields.Count > 0)
                sql += " ORDER BY " + string.Join(", ", parameters.OrderByFields.Select(o => Geodatabase.Quote(o.FieldName) + (o.SortOrder == SortOrder.Descending ? " DESC" : " ASC")));
            if (!spatial && parameters.MaxFeatures > 0)
                sql += " LIMIT " + parameters.MaxFeatures;

            var rows = Geodatabase.Read(sql, r =>
            {
                var attributes = attributeFields.Select((f, i) => new KeyValuePair<string, object>(f.Name, FieldValues.FromStorage(f.FieldType, r.GetValue(i)))).ToList();
                var geometry = readGeometry && !r.IsDBNull(attributeFields.Count) ? ReadGeometry((byte[])r.GetValue(attributeFields.Count)) : null;
                return (attributes, geometry);
            });

            var query = spatial ? GeometryEngine.Project(parameters.Geometry, SpatialReference).ToNts() : null;
            var features = new List<Feature>();
            foreach (var (attributes, geometry) in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (spatial && (geometry == null || !QueryParameters.Relates(geometry.ToNts(), query, parameters.SpatialRelationship)))
                    continue;
                features.Add(NewFeature(attributes, parameters.ReturnGeometry ? GeometryEngine.Project(geometry, parameters.OutSpatialReference) : null));
                if (parameters.MaxFeatures > 0 && features.Count == parameters.MaxFeatures)
                    break;
            }
            return features;
        }

        internal override Envelope QueryExtent()
        {
            var geometryField = GeometryField;
            if (geometryField == null)
                return null;
            var column = Geodatabase.Quote(geometryField.Name);
            var extent = new NetTopologySuite.Geometries.Envelope();
            foreach (var wkb in Geodatabase.Read("SELECT " + column + " FROM " + Table + " WHERE " + column + " IS NOT NULL", r => (byte[])r.GetValue(0)))
                extent.ExpandToInclude(new NtsIO.WKBReader().Read(wkb).EnvelopeInternal);
            return extent.IsNull ? null : Envelope.FromNts(extent, SpatialReference);
        }

        Geometry.Geometry ReadGeometry(byte[] wkb)
        {
            return Geometry.Geometry.FromNts(new NtsIO.WKBReader().Read(wkb), SpatialReference);
        }

        byte[] WriteGeometry(Geometry.Geometry geometry)
        {
            if (geometry == null || geometry.IsEmpty)
                return null;
            var stored = GeometryEngine.Project(geometry, SpatialReference);
            return new NtsIO.WKBWriter(NtsIO.ByteOrder.LittleEndian, false, stored.HasZ).Write(stored.ToNts());
        }

        /// <summary>The fields a feature's row is written from: all but the object id and the geometry.</summary>
        List<Field> WrittenFields => Fields.Where(f => f.FieldType != FieldType.OID && f.FieldType != FieldType.Geometry).ToList();

        /// <summary>Inserts each feature, giving it a global id if it has none and then its object id.</summary>
        internal override void Add(IReadOnlyList<Feature> features)
        {
            foreach (var feature in features)
            {
                if (GlobalIdField != null && feature.GetAttributeValue(GlobalIdField) == null)
                    feature.Attributes[GlobalIdField] = Guid.NewGuid();
                var fields = WrittenFields;
                var values = fields.Select(f => FieldValues.ToStorage(f.FieldType, feature.GetAttributeValue(f.Name))).ToList();
                var columns = fields.Select(f => Geodatabase.Quote(f.Name)).ToList();
                if (GeometryField != null)
                {
                    columns.Add(Geodatabase.Quote(GeometryField.Name));
                    values.Add(WriteGeometry(feature.Geometry));
                }
                var placeholders = values.Select((v, i) => "$p" + i);
                long objectId = Convert.ToInt64(Geodatabase.Scalar("INSERT INTO " + Table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", placeholders) + ") RETURNING " + Geodatabase.Quote(ObjectIdField), values.ToArray()));
                Stored(feature, objectId);
                Geodatabase.Execute("INSERT OR REPLACE INTO gdb_edits (table_name, object_id, edit_type) VALUES ($p0, $p1, 'Add')", TableName, objectId);
            }
        }

        internal override void Update(IReadOnlyList<Feature> features)
        {
            foreach (var feature in features)
            {
                long objectId = ObjectIdOf(feature);
                var fields = WrittenFields;
                var values = fields.Select(f => FieldValues.ToStorage(f.FieldType, feature.GetAttributeValue(f.Name))).ToList();
                var assignments = fields.Select((f, i) => Geodatabase.Quote(f.Name) + " = $p" + i).ToList();
                if (GeometryField != null)
                {
                    assignments.Add(Geodatabase.Quote(GeometryField.Name) + " = $p" + values.Count);
                    values.Add(WriteGeometry(feature.Geometry));
                }
                var sql = "UPDATE " + Table + " SET " + string.Join(", ", assignments) + " WHERE " + Geodatabase.Quote(ObjectIdField) + " = $p" + values.Count;
                if (Geodatabase.Execute(sql, values.Append(objectId).ToArray()) == 0)
                    throw NotInTable(objectId);
                Stored(feature, objectId);
                Geodatabase.Execute("INSERT OR IGNORE INTO gdb_edits (table_name, object_id, edit_type) VALUES ($p0, $p1, 'Update')", TableName, objectId);
            }
        }

        internal override void Delete(IReadOnlyList<Feature> features)
        {
            foreach (var feature in features)
            {
                long objectId = ObjectIdOf(feature);
                if (Geodatabase.Execute("DELETE FROM " + Table + " WHERE " + Geodatabase.Quote(ObjectIdField) + " = $p0", objectId) == 0)
                    throw NotInTable(objectId);
                Geodatabase.Execute("DELETE FROM gdb_attachments WHERE table_name = $p0 AND feature_id = $p1", TableName, objectId);
                if (Geodatabase.Execute("DELETE FROM gdb_edits WHERE table_name = $p0 AND object_id = $p1 AND edit_type = 'Add'", TableName, objectId) == 0)
                    Geodatabase.Execute("INSERT OR REPLACE INTO gdb_edits (table_name, object_id, edit_type) VALUES ($p0, $p1, 'Delete')", TableName, objectId);
            }
        }

        /// <summary>The feature now belongs to this table with its object id, keeps its values as they were set, and its attachment changes are stored.</summary>
        void Stored(Feature feature, long objectId)
        {
            feature.FeatureTable = this;
            feature.Attributes[ObjectIdField] = objectId;
            if (!(feature is ArcGISFeature arcGISFeature))
                return;
            foreach (var attachment in arcGISFeature.DeletedAttachments)
                Geodatabase.Execute("DELETE FROM gdb_attachments WHERE attachment_id = $p0", attachment.Id);
            foreach (var attachment in arcGISFeature.AddedAttachments)
            {
                attachment.Id = Convert.ToInt64(Geodatabase.Scalar("INSERT INTO gdb_attachments (table_name, feature_id, name, content_type, data) VALUES ($p0, $p1, $p2, $p3, $p4) RETURNING attachment_id",
                    TableName, objectId, attachment.Name, attachment.ContentType, attachment.Data));
            }
            arcGISFeature.DeletedAttachments.Clear();
            arcGISFeature.AddedAttachments.Clear();
        }

        long ObjectIdOf(Feature feature)
        {
            var objectId = feature.GetAttributeValue(ObjectIdField);
            if (objectId == null)
                throw new ArgumentException("The feature has not been added to " + TableName + ".");
            return Convert.ToInt64(objectId, CultureInfo.InvariantCulture);
        }

        Exception NotInTable(long objectId)
        {
            return new ArgumentException("No feature with object id " + objectId + " is in " + TableName + ".");
        }

        internal Task<IReadOnlyList<Attachment>> ReadAttachmentsAsync(ArcGISFeature feature)
        {
            var objectId = feature.GetAttributeValue(ObjectIdField);
            if (objectId == null)
                return Task.FromResult<IReadOnlyList<Attachment>>(new List<Attachment>());
            return Task.Run(() => (IReadOnlyList<Attachment>)Geodatabase.Read(
                "SELECT attachment_id, name, content_type, length(data) FROM gdb_attachments WHERE table_name = $p0 AND feature_id = $p1 ORDER BY attachment_id",
                r => new Attachment(this, r.GetInt64(0), r.GetString(1), TextOrNull(r, 2), r.IsDBNull(3) ? 0 : r.GetInt64(3)),
                TableName, Convert.ToInt64(objectId, CultureInfo.InvariantCulture)));
        }

        internal Task<byte[]> ReadAttachmentDataAsync(long attachmentId)
        {
            return Task.Run(() => Geodatabase.Scalar("SELECT data FROM gdb_attachments WHERE attachment_id = $p0", attachmentId) as byte[]
                ?? throw new InvalidOperationException("The attachment " + attachmentId + " is no longer stored."));
        }
    }

    /// <summary>
    /// Attribute values as the geodatabase stores them: integers and reals as such, dates as UTC
    /// text "yyyy-MM-dd HH:mm:ss.fff", GUIDs as upper-case text in braces, blobs as blobs.
    /// </summary>
    internal static class FieldValues
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static object ToStorage(FieldType fieldType, object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            switch (fieldType)
            {
                case FieldType.Int16:
                case FieldType.Int32:
                case FieldType.OID:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case FieldType.Float32:
                case FieldType.Float64:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case FieldType.Date:
                    var date = value is DateTimeOffset offset ? offset
                        : value is DateTime dateTime ? new DateTimeOffset(dateTime)
                        : DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    return date.UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);
                case FieldType.Guid:
                case FieldType.GlobalID:
                    var guid = value is Guid g ? g : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
                    return guid.ToString("B").ToUpperInvariant();
                case FieldType.Blob:
                case FieldType.Raster:
                    return (byte[])value;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object FromStorage(FieldType fieldType, object value)
        {
            if (value == null || value is DBNull)
                return null;
            switch (fieldType)
            {
                case FieldType.Int16:
                    return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case FieldType.Int32:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case FieldType.OID:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case FieldType.Float32:
                    return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case FieldType.Float64:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case FieldType.Date:
                    return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case FieldType.Guid:
                case FieldType.GlobalID:
                    return Guid.Parse((string)value);
                case FieldType.Blob:
                case FieldType.Raster:
                    return (byte[])value;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
