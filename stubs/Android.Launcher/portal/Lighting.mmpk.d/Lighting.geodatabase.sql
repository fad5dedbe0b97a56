-- Area 1, the mobile map package Lighting.mmpk of the operational layer Lighting: its one map, the
-- streetlights on the poles and the service points of the addresses beside them (Web Mercator,
-- around -10480000 3520000).
CREATE TABLE Streetlights (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, LIGHT_ID TEXT, WATTS INTEGER, SHAPE BLOB);
CREATE TABLE ServicePoints (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, SERVICE_ID TEXT, ADDRESS TEXT, SHAPE BLOB);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments) VALUES
    ('Streetlights', 0, 'Streetlights', 'Streetlights', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'LIGHT_ID', 0),
    ('ServicePoints', 1, 'ServicePoints', 'ServicePoints', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'SERVICE_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('Streetlights', 'OBJECTID', 'Object ID', 'OID', 0), ('Streetlights', 'GLOBALID', 'Global ID', 'GlobalID', 0), ('Streetlights', 'LIGHT_ID', 'Light ID', 'Text', 1), ('Streetlights', 'WATTS', 'Watts', 'Int32', 1), ('Streetlights', 'SHAPE', 'Shape', 'Geometry', 1),
    ('ServicePoints', 'OBJECTID', 'Object ID', 'OID', 0), ('ServicePoints', 'GLOBALID', 'Global ID', 'GlobalID', 0), ('ServicePoints', 'SERVICE_ID', 'Service ID', 'Text', 1), ('ServicePoints', 'ADDRESS', 'Address', 'Text', 1), ('ServicePoints', 'SHAPE', 'Shape', 'Geometry', 1);
INSERT INTO Streetlights (GLOBALID, LIGHT_ID, WATTS, SHAPE) VALUES
    ('{E0000000-0000-0000-0000-000000000001}', 'SL-1', 100, wkt('POINT (-10479980 3520000)')),
    ('{E0000000-0000-0000-0000-000000000002}', 'SL-2', 150, wkt('POINT (-10480000 3520040)')),
    ('{E0000000-0000-0000-0000-000000000003}', 'SL-3', 150, wkt('POINT (-10479960 3520040)'));
INSERT INTO ServicePoints (GLOBALID, SERVICE_ID, ADDRESS, SHAPE) VALUES
    ('{E1000000-0000-0000-0000-000000000001}', 'SP-1', '4100 Calder Ave', wkt('POINT (-10480000 3519990)')),
    ('{E1000000-0000-0000-0000-000000000002}', 'SP-2', '4110 Calder Ave', wkt('POINT (-10479980 3519970)')),
    ('{E1000000-0000-0000-0000-000000000003}', 'SP-3', '4120 Calder Ave', wkt('POINT (-10479960 3519990)'));
