CREATE TABLE IF NOT EXISTS Alarm (siteId INTEGER, siteName TEXT, entryDate INTEGER, alarmDate INTEGER, highPriority INTEGER, description TEXT, channel INTEGER);
-- 2026-12-01 00:16:00 and 00:15:00, 02:00:00 as milliseconds since 1970
INSERT INTO Alarm VALUES (12, 'North Reservoir', 1796084160000, 1796084100000, 1, 'High flow', 1);
INSERT INTO Alarm VALUES (34, 'South Pumping Station', 1796090400000, 1796090400000, 0, 'Low level', 0);
