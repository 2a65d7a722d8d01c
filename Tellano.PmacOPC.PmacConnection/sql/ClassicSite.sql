-- The classic site database (the Access file that PmacDatabase names): the sites and the alarm
-- log that ClassicPmac.Pmac reads. Times are yyyyMMddHHmmss text.
CREATE TABLE SiteList (
    Id INTEGER PRIMARY KEY,
    Name VARCHAR(50),
    Tel VARCHAR(30)
);

CREATE TABLE ALARMLOG (
    Id INTEGER,
    AlarmTme VARCHAR(14),
    EntryTme VARCHAR(14),
    Descript VARCHAR(255),
    Priority INTEGER
);
