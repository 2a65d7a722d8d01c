-- The output database (OutputConnectionString): one row per reading, one reading per site,
-- channel and time.
CREATE TABLE CelloData (
    SiteID INTEGER NOT NULL,
    Channel SMALLINT NOT NULL,
    SiteRef VARCHAR(50),
    Timestamp DATETIME NOT NULL,
    Data FLOAT,
    CONSTRAINT UQ_CelloData UNIQUE (SiteID, Channel, Timestamp)
);
