-- The map markup service (MapMarkup/FeatureServer) of Area 1: the markups (layer 4, the area each
-- covers), their texts, points, lines and areas (layers 0 to 3, each drawn by its SYMBOL value with
-- the symbols the markup tool offers) and who each markup is shared with (layer 5). gisadmin's
-- markup at pole P-1002 is shared with crew1; crew2's at P-2001 is shared with nobody.
ALTER TABLE gdb_tables ADD COLUMN drawing_info TEXT;
CREATE TABLE EFMapMarkup_Text (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, SYMBOL TEXT, MAPMARKUP_GLOBALID TEXT, CREATED_BY TEXT, CREATION_DATE TEXT,
    COMMENTS TEXT, LABEL_TEXT TEXT, ROTATION REAL, SHAPE BLOB);
CREATE TABLE EFMapMarkup_Point (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, SYMBOL TEXT, MAPMARKUP_GLOBALID TEXT, CREATED_BY TEXT, CREATION_DATE TEXT,
    COMMENTS TEXT, LABEL_TEXT TEXT, ROTATION REAL, BARCODE TEXT, SHAPE BLOB);
CREATE TABLE EFMapMarkup_Line (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, SYMBOL TEXT, MAPMARKUP_GLOBALID TEXT, CREATED_BY TEXT, CREATION_DATE TEXT,
    COMMENTS TEXT, LABEL_TEXT TEXT, BARCODE TEXT, SHAPE BLOB);
CREATE TABLE EFMapMarkup_Area (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, SYMBOL TEXT, MAPMARKUP_GLOBALID TEXT, CREATED_BY TEXT, CREATION_DATE TEXT,
    COMMENTS TEXT, LABEL_TEXT TEXT, SHAPE BLOB);
CREATE TABLE EFMapMarkup (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, TITLE TEXT, CREATION_DATE TEXT, CREATED_BY TEXT, SHARED_WITH TEXT,
    WORK_ORDER_GLOBALID TEXT, WORK_ORDER_DISPLAY_VALUE TEXT, SHAPE BLOB);
CREATE TABLE EFMapMarkup_Sharing (OBJECTID INTEGER PRIMARY KEY AUTOINCREMENT, GLOBALID TEXT, MAPMARKUP_GLOBALID TEXT, PORTAL_USERNAME TEXT);
INSERT INTO gdb_tables (table_name, layer_id, display_name, layer_name, geometry_type, wkid, object_id_field, global_id_field, display_field, has_attachments, drawing_info) VALUES
    ('EFMapMarkup_Text', 0, 'EFMapMarkup_Text', 'EFMapMarkup_Text', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'LABEL_TEXT', 0,
        '{"renderer":{"type":"uniqueValue","field1":"SYMBOL","uniqueValueInfos":[
            {"value":"Black Text","label":"Black Text","description":"","symbol":{"type":"esriTS","color":[0,0,0,255],"font":{"family":"Arial","size":12}}},
            {"value":"Red Text","label":"Red Text","description":"","symbol":{"type":"esriTS","color":[255,0,0,255],"font":{"family":"Arial","size":12}}}]}}'),
    ('EFMapMarkup_Point', 1, 'EFMapMarkup_Point', 'EFMapMarkup_Point', 'Point', 3857, 'OBJECTID', 'GLOBALID', 'SYMBOL', 0,
        '{"renderer":{"type":"uniqueValue","field1":"SYMBOL","uniqueValueInfos":[
            {"value":"Red Dot","label":"Red Dot","description":"","symbol":{"type":"esriSMS","style":"esriSMSCircle","color":[255,0,0,255],"size":8}},
            {"value":"Blue Dot","label":"Blue Dot","description":"","symbol":{"type":"esriSMS","style":"esriSMSCircle","color":[0,0,255,255],"size":8}},
            {"value":"Leak Point","label":"Leak|Leak Point","description":"","symbol":{"type":"esriSMS","style":"esriSMSDiamond","color":[255,128,0,255],"size":10}}]}}'),
    ('EFMapMarkup_Line', 2, 'EFMapMarkup_Line', 'EFMapMarkup_Line', 'Polyline', 3857, 'OBJECTID', 'GLOBALID', 'SYMBOL', 0,
        '{"renderer":{"type":"uniqueValue","field1":"SYMBOL","uniqueValueInfos":[
            {"value":"Red Line","label":"Red Line","description":"","symbol":{"type":"esriSLS","style":"esriSLSSolid","color":[255,0,0,255],"width":2}},
            {"value":"Freehand","label":"Freehand","description":"","symbol":{"type":"esriSLS","style":"esriSLSSolid","color":[0,0,255,255],"width":2}},
            {"value":"Dimension Line","label":"Dimension Line","description":"","symbol":{"type":"esriSLS","style":"esriSLSDash","color":[0,0,0,255],"width":1}}]}}'),
    ('EFMapMarkup_Area', 3, 'EFMapMarkup_Area', 'EFMapMarkup_Area', 'Polygon', 3857, 'OBJECTID', 'GLOBALID', 'SYMBOL', 0,
        '{"renderer":{"type":"uniqueValue","field1":"SYMBOL","uniqueValueInfos":[
            {"value":"Red Area","label":"Red Area","description":"","symbol":{"type":"esriSFS","color":[255,0,0,64],"outline":{"type":"esriSLS","style":"esriSLSSolid","color":[255,0,0,255],"width":1}}},
            {"value":"Zero Leak Pattern","label":"Zero Leak Pattern","description":"","symbol":{"type":"esriSFS","color":[0,160,0,64],"outline":{"type":"esriSLS","style":"esriSLSDash","color":[0,160,0,255],"width":1}}},
            {"value":"Hidden Area","label":"Hidden Area","description":"","symbol":{"type":"esriSFS","color":[128,128,128,32]}}]}}'),
    ('EFMapMarkup', 4, 'EFMapMarkup', 'EFMapMarkup', 'Polygon', 3857, 'OBJECTID', 'GLOBALID', 'TITLE', 1, NULL),
    ('EFMapMarkup_Sharing', 5, 'EFMapMarkup_Sharing', 'EFMapMarkup_Sharing', NULL, NULL, 'OBJECTID', 'GLOBALID', 'PORTAL_USERNAME', 0, NULL);
INSERT INTO gdb_fields (table_name, field_name, field_type, editable) VALUES
    ('EFMapMarkup_Text', 'OBJECTID', 'OID', 0), ('EFMapMarkup_Text', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup_Text', 'SYMBOL', 'Text', 1), ('EFMapMarkup_Text', 'MAPMARKUP_GLOBALID', 'Guid', 1),
    ('EFMapMarkup_Text', 'CREATED_BY', 'Text', 1), ('EFMapMarkup_Text', 'CREATION_DATE', 'Date', 1), ('EFMapMarkup_Text', 'COMMENTS', 'Text', 1), ('EFMapMarkup_Text', 'LABEL_TEXT', 'Text', 1),
    ('EFMapMarkup_Text', 'ROTATION', 'Float64', 1), ('EFMapMarkup_Text', 'SHAPE', 'Geometry', 1),
    ('EFMapMarkup_Point', 'OBJECTID', 'OID', 0), ('EFMapMarkup_Point', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup_Point', 'SYMBOL', 'Text', 1), ('EFMapMarkup_Point', 'MAPMARKUP_GLOBALID', 'Guid', 1),
    ('EFMapMarkup_Point', 'CREATED_BY', 'Text', 1), ('EFMapMarkup_Point', 'CREATION_DATE', 'Date', 1), ('EFMapMarkup_Point', 'COMMENTS', 'Text', 1), ('EFMapMarkup_Point', 'LABEL_TEXT', 'Text', 1),
    ('EFMapMarkup_Point', 'ROTATION', 'Float64', 1), ('EFMapMarkup_Point', 'BARCODE', 'Text', 1), ('EFMapMarkup_Point', 'SHAPE', 'Geometry', 1),
    ('EFMapMarkup_Line', 'OBJECTID', 'OID', 0), ('EFMapMarkup_Line', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup_Line', 'SYMBOL', 'Text', 1), ('EFMapMarkup_Line', 'MAPMARKUP_GLOBALID', 'Guid', 1),
    ('EFMapMarkup_Line', 'CREATED_BY', 'Text', 1), ('EFMapMarkup_Line', 'CREATION_DATE', 'Date', 1), ('EFMapMarkup_Line', 'COMMENTS', 'Text', 1), ('EFMapMarkup_Line', 'LABEL_TEXT', 'Text', 1),
    ('EFMapMarkup_Line', 'BARCODE', 'Text', 1), ('EFMapMarkup_Line', 'SHAPE', 'Geometry', 1),
    ('EFMapMarkup_Area', 'OBJECTID', 'OID', 0), ('EFMapMarkup_Area', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup_Area', 'SYMBOL', 'Text', 1), ('EFMapMarkup_Area', 'MAPMARKUP_GLOBALID', 'Guid', 1),
    ('EFMapMarkup_Area', 'CREATED_BY', 'Text', 1), ('EFMapMarkup_Area', 'CREATION_DATE', 'Date', 1), ('EFMapMarkup_Area', 'COMMENTS', 'Text', 1), ('EFMapMarkup_Area', 'LABEL_TEXT', 'Text', 1),
    ('EFMapMarkup_Area', 'SHAPE', 'Geometry', 1),
    ('EFMapMarkup', 'OBJECTID', 'OID', 0), ('EFMapMarkup', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup', 'TITLE', 'Text', 1), ('EFMapMarkup', 'CREATION_DATE', 'Date', 1),
    ('EFMapMarkup', 'CREATED_BY', 'Text', 1), ('EFMapMarkup', 'SHARED_WITH', 'Text', 1), ('EFMapMarkup', 'WORK_ORDER_GLOBALID', 'Guid', 1), ('EFMapMarkup', 'WORK_ORDER_DISPLAY_VALUE', 'Text', 1),
    ('EFMapMarkup', 'SHAPE', 'Geometry', 1),
    ('EFMapMarkup_Sharing', 'OBJECTID', 'OID', 0), ('EFMapMarkup_Sharing', 'GLOBALID', 'GlobalID', 0), ('EFMapMarkup_Sharing', 'MAPMARKUP_GLOBALID', 'Guid', 1), ('EFMapMarkup_Sharing', 'PORTAL_USERNAME', 'Text', 1);
INSERT INTO gdb_relationships (relationship_id, name, cardinality, origin_table, origin_key, destination_table, destination_key) VALUES
    (1, 'EFMapMarkup_Text', 'OneToMany', 'EFMapMarkup', 'GLOBALID', 'EFMapMarkup_Text', 'MAPMARKUP_GLOBALID'),
    (2, 'EFMapMarkup_Point', 'OneToMany', 'EFMapMarkup', 'GLOBALID', 'EFMapMarkup_Point', 'MAPMARKUP_GLOBALID'),
    (3, 'EFMapMarkup_Line', 'OneToMany', 'EFMapMarkup', 'GLOBALID', 'EFMapMarkup_Line', 'MAPMARKUP_GLOBALID'),
    (4, 'EFMapMarkup_Area', 'OneToMany', 'EFMapMarkup', 'GLOBALID', 'EFMapMarkup_Area', 'MAPMARKUP_GLOBALID'),
    (5, 'EFMapMarkup_Sharing', 'OneToMany', 'EFMapMarkup', 'GLOBALID', 'EFMapMarkup_Sharing', 'MAPMARKUP_GLOBALID');
INSERT INTO EFMapMarkup (GLOBALID, TITLE, CREATION_DATE, CREATED_BY, SHARED_WITH, SHAPE) VALUES
    ('{E0000000-0000-0000-0000-000000000001}', 'Leaning pole P-1002', '2026-11-03 15:20:00.000', 'gisadmin', 'crew1|',
        wkt('POLYGON ((-10480010 3519990, -10479970 3519990, -10479970 3520015, -10480010 3520015, -10480010 3519990))')),
    ('{E0000000-0000-0000-0000-000000000002}', 'Tree trimming B200', '2026-11-04 09:45:00.000', 'crew2', '',
        wkt('POLYGON ((-10480010 3520030, -10479990 3520030, -10479990 3520050, -10480010 3520050, -10480010 3520030))'));
INSERT INTO EFMapMarkup_Text (GLOBALID, SYMBOL, MAPMARKUP_GLOBALID, CREATED_BY, CREATION_DATE, LABEL_TEXT, ROTATION, SHAPE) VALUES
    ('{E1000000-0000-0000-0000-000000000001}', 'Black Text', '{E0000000-0000-0000-0000-000000000001}', 'gisadmin', '2026-11-03 15:20:00.000', 'Leaning', 0, wkt('POINT (-10479980 3520010)'));
INSERT INTO EFMapMarkup_Point (GLOBALID, SYMBOL, MAPMARKUP_GLOBALID, CREATED_BY, CREATION_DATE, COMMENTS, ROTATION, SHAPE) VALUES
    ('{E2000000-0000-0000-0000-000000000001}', 'Red Dot', '{E0000000-0000-0000-0000-000000000001}', 'gisadmin', '2026-11-03 15:20:00.000', 'Pole leans about 10 degrees', 0, wkt('POINT (-10479980 3520000)'));
INSERT INTO EFMapMarkup_Line (GLOBALID, SYMBOL, MAPMARKUP_GLOBALID, CREATED_BY, CREATION_DATE, COMMENTS, SHAPE) VALUES
    ('{E3000000-0000-0000-0000-000000000001}', 'Red Line', '{E0000000-0000-0000-0000-000000000001}', 'gisadmin', '2026-11-03 15:20:00.000', 'Sagging span', wkt('LINESTRING (-10480000 3520000, -10479980 3520000)'));
INSERT INTO EFMapMarkup_Area (GLOBALID, SYMBOL, MAPMARKUP_GLOBALID, CREATED_BY, CREATION_DATE, COMMENTS, SHAPE) VALUES
    ('{E4000000-0000-0000-0000-000000000001}', 'Red Area', '{E0000000-0000-0000-0000-000000000001}', 'gisadmin', '2026-11-03 15:20:00.000', 'Keep clear',
        wkt('POLYGON ((-10479990 3519990, -10479970 3519990, -10479970 3520005, -10479990 3520005, -10479990 3519990))')),
    ('{E4000000-0000-0000-0000-000000000002}', 'Red Area', '{E0000000-0000-0000-0000-000000000002}', 'crew2', '2026-11-04 09:45:00.000', 'Oak over the line',
        wkt('POLYGON ((-10480010 3520030, -10479990 3520030, -10479990 3520050, -10480010 3520050, -10480010 3520030))'));
INSERT INTO EFMapMarkup_Sharing (GLOBALID, MAPMARKUP_GLOBALID, PORTAL_USERNAME) VALUES
    ('{E5000000-0000-0000-0000-000000000001}', '{E0000000-0000-0000-0000-000000000001}', 'crew1');
