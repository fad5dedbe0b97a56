-- Area 3's second change file (see Area3Poles.geodatabase.sql): the change table TrackedPolesDeletes
-- of the rows the download tool deletes from the region's table TrackedPoles by object id and global
-- id (change type 3): pole P-4001.
CREATE TABLE TrackedPolesDeletes (OBJECTID INTEGER PRIMARY KEY, GlobalID TEXT);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('TrackedPolesDeletes', 0, 'Tracked Poles deletes', 'TrackedPolesDeletes', NULL, NULL, 'OBJECTID', 'GlobalID', NULL, 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('TrackedPolesDeletes', 'OBJECTID', 'Object ID', 'OID', 0), ('TrackedPolesDeletes', 'GlobalID', 'Global ID', 'GlobalID', 0);
INSERT INTO TrackedPolesDeletes (OBJECTID, GlobalID) VALUES (1, '{D3000000-0000-0000-0000-000000000001}');
CREATE TABLE GDB_DataChangesDatasets (ID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE GDB_DataChangesDeltas (RecordsetClassID INTEGER, ChangeType INTEGER, ChangedDatasetID INTEGER);
INSERT INTO GDB_DataChangesDatasets (ID, Name) VALUES (1, 'TrackedPoles');
INSERT INTO GDB_DataChangesDeltas (RecordsetClassID, ChangeType, ChangedDatasetID) VALUES ((SELECT rowid FROM gdb_tables WHERE table_name = 'TrackedPolesDeletes'), 3, 1);
