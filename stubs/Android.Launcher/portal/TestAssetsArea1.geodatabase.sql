-- Area 1, the operational layer Test Assets: the poles the electric network's devices hang on
-- (Web Mercator, around -10480000 3520000), each with its asset number, and the table of other
-- utilities' joint-use attachments on them.
CREATE TABLE Poles (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, POLE_ID TEXT, ASSET_ID INTEGER, HEIGHT INTEGER, SHAPE BLOB);
CREATE TABLE JointUse (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, POLE_ID TEXT, OWNER TEXT, ATTACHMENT TEXT);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('Poles', 0, 'Poles', 'Poles', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'POLE_ID', 0), ('JointUse', 2, 'JointUse', 'JointUse', NULL, NULL, 'OBJECTID', 'GLOBALID', 'OWNER', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('Poles', 'OBJECTID', 'Object ID', 'OID', 0),
    ('Poles', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('Poles', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('Poles', 'ASSET_ID', 'Asset ID', 'Int32', 1),
    ('Poles', 'HEIGHT', 'Height', 'Int32', 1),
    ('Poles', 'SHAPE', 'Shape', 'Geometry', 1),
    ('JointUse', 'OBJECTID', 'Object ID', 'OID', 0),
    ('JointUse', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('JointUse', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('JointUse', 'OWNER', 'Owner', 'Text', 1),
    ('JointUse', 'ATTACHMENT', 'Attachment', 'Text', 1);
INSERT INTO Poles (GLOBALID, POLE_ID, ASSET_ID, HEIGHT, SHAPE) VALUES
    ('{D0000000-0000-0000-0000-000000000001}', 'P-1001', 1001, 40, wkt('POINT (-10480000 3520000)')),
    ('{D0000000-0000-0000-0000-000000000002}', 'P-1002', 1002, 35, wkt('POINT (-10479980 3520000)')),
    ('{D0000000-0000-0000-0000-000000000003}', 'P-1003', 1003, 35, wkt('POINT (-10479960 3520000)')),
    ('{D0000000-0000-0000-0000-000000000004}', 'P-1004', 1004, 30, wkt('POINT (-10479980 3519980)')),
    ('{D0000000-0000-0000-0000-000000000005}', 'P-2001', 2001, 45, wkt('POINT (-10480000 3520040)')),
    ('{D0000000-0000-0000-0000-000000000006}', 'P-2002', 2002, 45, wkt('POINT (-10479960 3520040)'));
INSERT INTO JointUse (GLOBALID, POLE_ID, OWNER, ATTACHMENT) VALUES
    ('{D2000000-0000-0000-0000-000000000001}', 'P-1003', 'Gulf Telephone', 'Telephone cable'),
    ('{D2000000-0000-0000-0000-000000000002}', 'P-1003', 'Beaumont Cable', 'CATV cable'),
    ('{D2000000-0000-0000-0000-000000000003}', 'P-1004', 'Gulf Telephone', 'Telephone cable');

-- The poles' inspections, related to their poles by POLE_ID: two of P-1002 and one of P-1001.
CREATE TABLE PoleInspections (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, INSPECTION_ID TEXT, POLE_ID TEXT, INSPECTED TEXT, CONDITION TEXT);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('PoleInspections', 1, 'Pole Inspections', 'PoleInspections', NULL, NULL, 'OBJECTID', 'GLOBALID', 'INSPECTION_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('PoleInspections', 'OBJECTID', 'OBJECTID', 'OID', 0),
    ('PoleInspections', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('PoleInspections', 'INSPECTION_ID', 'Inspection', 'Text', 1),
    ('PoleInspections', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('PoleInspections', 'INSPECTED', 'Inspected', 'Date', 1),
    ('PoleInspections', 'CONDITION', 'Condition', 'Text', 1);
INSERT INTO gdb_relationships (relationship_id, name, cardinality, origin_table, origin_key, destination_table, destination_key) VALUES
    (1, 'PoleInspections', 'OneToMany', 'Poles', 'POLE_ID', 'PoleInspections', 'POLE_ID');
INSERT INTO PoleInspections (GLOBALID, INSPECTION_ID, POLE_ID, INSPECTED, CONDITION) VALUES
    ('{D1000000-0000-0000-0000-000000000001}', 'I-101', 'P-1002', '2023-04-18 00:00:00.000', 'Good'),
    ('{D1000000-0000-0000-0000-000000000002}', 'I-102', 'P-1002', '2025-03-11 00:00:00.000', 'Cracked crossarm'),
    ('{D1000000-0000-0000-0000-000000000003}', 'I-103', 'P-1001', '2025-03-11 00:00:00.000', 'Good');
