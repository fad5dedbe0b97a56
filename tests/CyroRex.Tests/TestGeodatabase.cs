using Microsoft.Data.Sqlite;

namespace CyroRex.Tests
{
    /// <summary>A new geodatabase file in the storage the runtime stand-in reads, for tests that build their own data.</summary>
    static class TestGeodatabase
    {
        /// <summary>Creates the file at the path with the catalog tables and no feature tables.</summary>
        public static void Create(string path)
        {
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                connection.Open();
                var command = connection.CreateCommand();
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
                    "CREATE TABLE gdb_edits (table_name TEXT, object_id INTEGER, edit_type TEXT, PRIMARY KEY (table_name, object_id));";
                command.ExecuteNonQuery();
            }
        }
    }
}
