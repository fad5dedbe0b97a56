-- Area 2, the north region of the streetlights the download tool stitches into the mobile map package
-- Area2Lighting.mmpk: SL-31 at pole P-3001, and SL-32 at the border pole P-3003, which is in the south region too.
CREATE TABLE RegionLights (OBJECTID INTEGER PRIMARY KEY, GLOBALID TEXT, LIGHT_ID TEXT, WATTS INTEGER, SHAPE geometryblob);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('RegionLights', 0, 'Region Lights', 'RegionLights', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'LIGHT_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('RegionLights', 'OBJECTID', 'Object ID', 'OID', 0), ('RegionLights', 'GLOBALID', 'Global ID', 'GlobalID', 0), ('RegionLights', 'LIGHT_ID', 'Light ID', 'Text', 1),
    ('RegionLights', 'WATTS', 'Watts', 'Int32', 1), ('RegionLights', 'SHAPE', 'Shape', 'Geometry', 1);
INSERT INTO RegionLights (OBJECTID, GLOBALID, LIGHT_ID, WATTS, SHAPE) VALUES
    (1, '{E2000000-0000-0000-0000-000000000001}', 'SL-31', 100, wkt('POINT (-10479800 3520300)')),
    (2, '{E2000000-0000-0000-0000-000000000002}', 'SL-32', 150, wkt('POINT (-10479760 3520280)'));
