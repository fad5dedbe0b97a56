-- Area 3, the region geodatabase of the operational layer Area 3 Poles, as the server offers it now:
-- it holds what the change files that Area3Poles/Area3Poles.json lists did (P-4002 raised to 45,
-- P-4004 added, P-4001 deleted), so a device that downloads it records them as applied; a device
-- whose region predates them fetches and applies them. Poles P-4002 to P-4004 (Web Mercator, east of
-- Area 1's poles). Its table keeps each row's archive id (gdb_archive_oid, the row id the spatial
-- index names) and the day it was written (gdb_from_date, a Julian day), as the change files' rows
-- get them when they are applied.
CREATE TABLE TrackedPoles (OBJECTID INTEGER, GLOBALID TEXT, POLE_ID TEXT, HEIGHT INTEGER, SHAPE geometryblob, gdb_archive_oid INTEGER PRIMARY KEY, gdb_from_date REAL);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments)
VALUES ('TrackedPoles', 0, 'Tracked Poles', 'TrackedPoles', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'POLE_ID', 0);
INSERT INTO gdb_fields (table_name, field_name, alias, field_type, editable) VALUES
    ('TrackedPoles', 'OBJECTID', 'Object ID', 'OID', 0),
    ('TrackedPoles', 'GLOBALID', 'Global ID', 'GlobalID', 0),
    ('TrackedPoles', 'POLE_ID', 'Pole ID', 'Text', 1),
    ('TrackedPoles', 'HEIGHT', 'Height', 'Int32', 1),
    ('TrackedPoles', 'SHAPE', 'Shape', 'Geometry', 1);
INSERT INTO TrackedPoles (OBJECTID, GLOBALID, POLE_ID, HEIGHT, SHAPE, gdb_archive_oid, gdb_from_date) VALUES
    (2, '{D3000000-0000-0000-0000-000000000002}', 'P-4002', 45, wkt('POINT (-10479580 3520000)'), 2, 2461388.5),
    (3, '{D3000000-0000-0000-0000-000000000003}', 'P-4003', 30, wkt('POINT (-10479560 3520000)'), 3, 2461388.5),
    (4, '{D3000000-0000-0000-0000-000000000004}', 'P-4004', 40, wkt('POINT (-10479540 3520000)'), 4, 2461388.5);
