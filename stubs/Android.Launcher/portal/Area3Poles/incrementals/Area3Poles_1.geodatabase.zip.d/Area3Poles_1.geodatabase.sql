-- Area 3's first change file (see Area3Poles.geodatabase.sql): the change table TrackedPolesChanges,
-- whose rows the download tool writes into the region's table TrackedPoles by object id (changed, or
-- added where the region lacks them; change type 1), with the spatial index of their envelopes:
-- pole P-4002 raised to 45 and the new pole P-4004.
CREATE TABLE TrackedPolesChanges (OBJECTID INTEGER PRIMARY KEY, GLOBALID TEXT, POLE_ID TEXT, HEIGHT INTEGER, SHAPE geometryblob);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('TrackedPolesChanges', 0, 'Tracked Poles changes', 'TrackedPolesChanges', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'POLE_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('TrackedPolesChanges', 'OBJECTID', 'Object ID', 'OID', 0), ('TrackedPolesChanges', 'GLOBALID', 'Global ID', 'GlobalID', 0), ('TrackedPolesChanges', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('TrackedPolesChanges', 'HEIGHT', 'Height', 'Int32', 1), ('TrackedPolesChanges', 'SHAPE', 'Shape', 'Geometry', 1);
INSERT INTO TrackedPolesChanges (OBJECTID, GLOBALID, POLE_ID, HEIGHT, SHAPE) VALUES
    (2, '{D3000000-0000-0000-0000-000000000002}', 'P-4002', 45, wkt('POINT (-10479580 3520000)')),
    (4, '{D3000000-0000-0000-0000-000000000004}', 'P-4004', 40, wkt('POINT (-10479540 3520000)'));
CREATE TABLE GDB_DataChangesDatasets (ID INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE GDB_DataChangesDeltas (RecordsetClassID INTEGER, ChangeType INTEGER, ChangedDatasetID INTEGER);
INSERT INTO GDB_DataChangesDatasets (ID, Name) VALUES (1, 'TrackedPoles');
INSERT INTO GDB_DataChangesDeltas (RecordsetClassID, ChangeType, ChangedDatasetID) VALUES ((SELECT rowid FROM gdb_tables WHERE table_name = 'TrackedPolesChanges'), 1, 1);
