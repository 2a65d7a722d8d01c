INSERT INTO SiteList (Id, Name, Tel) VALUES (12, 'North Reservoir', '0100 000 012');
INSERT INTO SiteList (Id, Name, Tel) VALUES (34, 'South Pumping Station', '0100 000 034');
INSERT INTO ALARMLOG (Id, AlarmTme, EntryTme, Descript, Priority) VALUES (12, '20261201001500', '20261201001600', 'High flow', 1);
INSERT INTO ALARMLOG (Id, AlarmTme, EntryTme, Descript, Priority) VALUES (34, '', '20261201020000', 'Low level', 0);
INSERT INTO ALARMLOG (Id, AlarmTme, EntryTme, Descript, Priority) VALUES (12, '20261130230000', '20261130230500', 'Before the window', 0);
