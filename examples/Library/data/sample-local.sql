INSERT INTO SiteList (Id, Name, Tel) VALUES (12, 'North Reservoir', '0100 000 012');
INSERT INTO SiteList (Id, Name, Tel) VALUES (34, 'South Pumping Station', '0100 000 034');
INSERT INTO ALARMLOG (Id, Channel, AlarmTime, EntryTime, Description, HighPriority) VALUES (12, 1, '2026-12-01 00:15:00', '2026-12-01 00:16:00', 'High flow', 1);
INSERT INTO ALARMLOG (Id, Channel, AlarmTime, EntryTime, Description, HighPriority) VALUES (34, 0, NULL, '2026-12-01 02:00:00', 'Low level', 0);
