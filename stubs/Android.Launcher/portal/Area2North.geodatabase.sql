-- Area 2, the north region of the operational layer Area 2 Poles, which the download tool stitches
-- into its master Area2Poles.geodatabase with the south region: poles P-3001 to P-3003 (Web
-- Mercator, north of Area 1's poles). P-3003 stands on the border and is in the south region too,
-- with the same object id and global id.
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
    (1, '{D2000000-0000-0000-0000-000000000001}', 'P-3001', 40, wkt('POINT (-10479800 3520300)')),
    (2, '{D2000000-0000-0000-0000-000000000002}', 'P-3002', 35, wkt('POINT (-10479780 3520300)')),
    (3, '{D2000000-0000-0000-0000-000000000003}', 'P-3003', 35, wkt('POINT (-10479760 3520280)'));
