-- Area 1, the operational layer Test Assets: the poles the electric network's devices hang on
-- (Web Mercator, around -10480000 3520000), each with its asset number, and the table of other
-- utilities' joint-use attachments on them.
CREATE TABLE Poles (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, POLE_ID TEXT, HEIGHT INTEGER, SHAPE BLOB);
CREATE TABLE JointUse (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, POLE_ID TEXT, OWNER TEXT, ATTACHMENT TEXT);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('Poles', 0, 'Poles', 'Poles', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'POLE_ID', 0), ('JointUse', 1, 'JointUse', 'JointUse', NULL, NULL, 'OBJECTID', 'GLOBALID', 'OWNER', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('Poles', 'OBJECTID', 'Object ID', 'OID', 0),
    ('Poles', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('Poles', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('Poles', 'HEIGHT', 'Height', 'Int32', 1),
    ('Poles', 'SHAPE', 'Shape', 'Geometry', 1),
    ('JointUse', 'OBJECTID', 'Object ID', 'OID', 0),
    ('JointUse', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('JointUse', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('JointUse', 'OWNER', 'Owner', 'Text', 1),
    ('JointUse', 'ATTACHMENT', 'Attachment', 'Text', 1);
INSERT INTO Poles (GLOBALID, POLE_ID, HEIGHT, SHAPE) VALUES
    ('{D0000000-0000-0000-0000-000000000001}', 'P-1001', 40, wkt('POINT (-10480000 3520000)')),
    ('{D0000000-0000-0000-0000-000000000002}', 'P-1002', 35, wkt('POINT (-10479980 3520000)')),
    ('{D0000000-0000-0000-0000-000000000003}', 'P-1003', 35, wkt('POINT (-10479960 3520000)')),
    ('{D0000000-0000-0000-0000-000000000004}', 'P-1004', 30, wkt('POINT (-10479980 3519980)')),
    ('{D0000000-0000-0000-0000-000000000005}', 'P-2001', 45, wkt('POINT (-10480000 3520040)')),
    ('{D0000000-0000-0000-0000-000000000006}', 'P-2002', 45, wkt('POINT (-10479960 3520040)'));
INSERT INTO JointUse (GLOBALID, POLE_ID, OWNER, ATTACHMENT) VALUES
    ('{D1000000-0000-0000-0000-000000000001}', 'P-1003', 'Gulf Telephone', 'Telephone cable'),
    ('{D1000000-0000-0000-0000-000000000002}', 'P-1003', 'Beaumont Cable', 'CATV cable'),
    ('{D1000000-0000-0000-0000-000000000003}', 'P-1004', 'Gulf Telephone', 'Telephone cable');
