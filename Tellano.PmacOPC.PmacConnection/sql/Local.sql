-- The Local database (ConnStr in the INI file): sites, alarms and the change requests that
-- EnterprisePmac.Pmac reads and writes.
CREATE TABLE SiteList (
    Id INTEGER PRIMARY KEY,
    Name VARCHAR(50),
    Tel VARCHAR(30)
);

CREATE TABLE ALARMLOG (
    Id INTEGER,
    Channel INTEGER,
    AlarmTime DATETIME,
    EntryTime DATETIME,
    Description VARCHAR(255),
    HighPriority BIT
);

CREATE TABLE Request (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    RequestAppId INTEGER,
    RequestDate DATETIME,
    SiteId INTEGER,
    Channel INTEGER,
    CurrentStep INTEGER,
    Description VARCHAR(255),
    StatusId INTEGER,
    StatusDate DATETIME,
    UserId INTEGER
);

CREATE TABLE Request_Item (
    RequestId INTEGER,
    TypeId INTEGER,
    Location INTEGER,
    Bank INTEGER,
    Line INTEGER,
    NewValue VARCHAR(50),
    Step INTEGER
);
