-- Area 2, the south region of the operational layer Area 2 Poles (see Area2North.geodatabase.sql):
-- the border pole P-3003, and P-3004 and P-3005.
CREATE TABLE RegionPoles (OBJECTID INTEGER PRIMARY KEY, GLOBALID TEXT, POLE_ID TEXT, HEIGHT INTEGER, SHAPE geometryblob);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('RegionPoles', 0, 'Region Poles', 'RegionPoles', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'POLE_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('RegionPoles', 'OBJECTID', 'Object ID', 'OID', 0),
    ('RegionPoles', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('RegionPoles', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('RegionPoles', 'HEIGHT', 'Height', 'Int32', 1),
    ('RegionPoles', 'SHAPE', 'Shape', 'Geometry', 1);
INSERT INTO RegionPoles (OBJECTID, GLOBALID, POLE_ID, HEIGHT, SHAPE) VALUES
    (3, '{D2000000-0000-0000-0000-000000000003}', 'P-3003', 35, wkt('POINT (-10479760 3520280)')),
    (4, '{D2000000-0000-0000-0000-000000000004}', 'P-3004', 30, wkt('POINT (-10479760 3520240)')),
    (5, '{D2000000-0000-0000-0000-000000000005}', 'P-3005', 30, wkt('POINT (-10479780 3520240)'));
