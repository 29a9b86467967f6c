-- Database schema script: the data store (data.piapd beside the executable; every measurement database).
-- The build copies this file beside the executable as data.piapd; a copy becomes a database the
-- first time DBConnection opens it. Columns are those the program's statements read and write.
-- The tables are created in the order of their object IDs in the engine's catalogue, which the
-- transfer code relies on (ForeignReferenceObtainer).

CREATE TABLE Audio (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Measurement INTEGER NOT NULL,
    StartTime DATETIME,
    EndTime DATETIME,
    FileName TEXT,
    Thumbnail BLOB,
    BitDepth INTEGER,
    SampleRate INTEGER);

CREATE TABLE Calibration (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument TEXT,
    [Time] DATETIME,
    LastFactoryCal DATETIME,
    Place INTEGER,
    Notes TEXT);

CREATE TABLE CalibrationValue (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Measurement INTEGER NOT NULL,
    Name TEXT,
    Value REAL);

CREATE TABLE GroupLink (GroupID INTEGER NOT NULL, Measurement INTEGER NOT NULL);

CREATE TABLE GroupLink_Old (GroupID INTEGER NOT NULL, Measurement INTEGER NOT NULL);

CREATE TABLE GroupTab (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Notes TEXT,
    Favourite BOOLEAN NOT NULL DEFAULT 0,
    Previous INTEGER,
    UniqueId BLOB);

-- Deleted groups, kept with their former ID.
CREATE TABLE GroupTab_Old (
    ID INTEGER,
    Name TEXT,
    Notes TEXT,
    Favourite BOOLEAN NOT NULL DEFAULT 0,
    Previous INTEGER);

CREATE TABLE Info (Name TEXT NOT NULL, Value TEXT);

CREATE TABLE Instrument (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Serial TEXT,
    Type TEXT,
    Remote BOOLEAN NOT NULL DEFAULT 0,
    CpuId TEXT,
    IDChar TEXT,
    Name TEXT);

CREATE TABLE MeasurementValue (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Measurement INTEGER NOT NULL,
    Name TEXT,
    Value TEXT,
    Units TEXT,
    ParameterData TEXT);

CREATE TABLE Place (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Building TEXT,
    Site TEXT,
    Latitude REAL,
    Longitude REAL,
    Picture BLOB,
    Notes TEXT);

CREATE TABLE Project (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Notes TEXT,
    ParentProject INTEGER,
    Picture BLOB);

CREATE TABLE TimeHistory (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Measurement INTEGER NOT NULL,
    StartTime DATETIME,
    EndTime DATETIME,
    Name TEXT,
    Units TEXT,
    ParameterData TEXT,
    StorageRate REAL,
    Data BLOB);

CREATE TABLE THAudioMarker (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Measurement INTEGER NOT NULL,
    StartTime DATETIME,
    EndTime DATETIME,
    Type TEXT,
    Label TEXT,
    Name TEXT,
    Exclude BOOLEAN NOT NULL DEFAULT 0);

CREATE TABLE Person (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Identifier TEXT,
    FirstNames TEXT,
    LastName TEXT,
    JobTitle TEXT,
    Department TEXT,
    Notes TEXT,
    Picture BLOB);

CREATE TABLE Measurement (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Type TEXT,
    StartTime DATETIME,
    EndTime DATETIME,
    Instrument TEXT,
    Instrument2 TEXT,
    Person INTEGER,
    Place INTEGER,
    Project INTEGER,
    Favourite BOOLEAN NOT NULL DEFAULT 0,
    Deleted BOOLEAN NOT NULL DEFAULT 0,
    Notes TEXT,
    ParameterData TEXT,
    SequenceNum INTEGER,
    IntegrationDuration REAL,
    LastFactoryCal DATETIME,
    CalibrationBefore INTEGER,
    CalibrationAfter INTEGER,
    Latitude REAL,
    Longitude REAL,
    Defender TEXT,
    Picture BLOB,
    Preview BLOB,
    VoiceTag BLOB,
    AttachedFileName TEXT,
    AttachedFileData BLOB,
    LastUsed DATETIME,
    LastModified DATETIME);

CREATE INDEX Audio_Measurement ON Audio (Measurement);
CREATE INDEX GroupLink_GroupID ON GroupLink (GroupID);
CREATE INDEX GroupLink_Measurement ON GroupLink (Measurement);
CREATE INDEX MeasurementValue_Measurement ON MeasurementValue (Measurement);
CREATE INDEX TimeHistory_Measurement ON TimeHistory (Measurement);
CREATE INDEX THAudioMarker_Measurement ON THAudioMarker (Measurement);
CREATE INDEX Measurement_StartTime ON Measurement (StartTime);

-- The engine's catalogue as the transfer code reads it: one row per column (typeid 3) whose
-- foreignReference is its table's object ID. Table IDs follow the order the tables are created in
-- above, and a column's objectId follows its position in the table.
CREATE VIEW [database schema] AS
    SELECT t.rowid * 1000 + c.cid AS objectId, 3 AS typeid, t.rowid AS foreignReference, c.name AS name
    FROM sqlite_master t JOIN pragma_table_info(t.name) c
    WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite%';

INSERT INTO Info (Name, Value) VALUES ('Version', '1');
