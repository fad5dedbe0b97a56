-- Area 2, the mobile map package Area2Lighting.mmpk of the operational layer Area 2 Lighting: one map
-- of the streetlights on Area 2's poles, which the download tool stitches into it from the region
-- geodatabases Area2NorthLights and Area2SouthLights (it holds none before). Its geodatabase sits in
-- a folder of the package, where the download tool looks for the geodatabases it stitches.
CREATE TABLE RegionLights (OBJECTID INTEGER PRIMARY KEY, GLOBALID TEXT, LIGHT_ID TEXT, WATTS INTEGER, SHAPE geometryblob);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('RegionLights', 0, 'Region Lights', 'RegionLights', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'LIGHT_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('RegionLights', 'OBJECTID', 'Object ID', 'OID', 0), ('RegionLights', 'GLOBALID', 'Global ID', 'GlobalID', 0), ('RegionLights', 'LIGHT_ID', 'Light ID', 'Text', 1),
    ('RegionLights', 'WATTS', 'Watts', 'Int32', 1), ('RegionLights', 'SHAPE', 'Shape', 'Geometry', 1);
