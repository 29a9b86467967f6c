-- Database schema script: the audit store (auditstore.goldfish beside the executable).
-- The build copies this file beside the executable as auditstore.goldfish; the program copies that
-- to its data folder, where it becomes a database the first time DBConnection opens it. It keeps
-- what instruments record about themselves (AuditStore.cs); Instrument columns below are IDs of
-- the Instrument table.

CREATE TABLE Info (Name TEXT NOT NULL, Value TEXT);

CREATE TABLE Instrument (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Serial TEXT,
    Type TEXT,
    CPU TEXT,
    OriginalSerial TEXT,
    OriginalType TEXT,
    CreationDate DATETIME,
    BoardRevision TEXT,
    Version TEXT,
    Capabilities BLOB,
    Start DATETIME,
    [End] DATETIME);

CREATE TABLE Measurement (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    StartTime DATETIME,
    Duration INTEGER,
    LAeq REAL,
    LCPeak REAL,
    LAFMax REAL,
    L10 REAL,
    L90 REAL,
    Flags INTEGER);

CREATE TABLE Calibration (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    Level REAL,
    Offset REAL,
    Temperature REAL);

CREATE TABLE [Shutdown] (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    UpTime INTEGER,
    Reason INTEGER,
    MinTemp REAL,
    MaxTemp REAL,
    MenuUsage INTEGER,
    ViewUsage INTEGER);

CREATE TABLE CapabilitiesChange (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    Serial TEXT,
    Type TEXT,
    Capabilities BLOB);

CREATE TABLE FirmwareUpdate (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    Version TEXT);

CREATE TABLE DebugAbnormalPacket (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    [Count] INTEGER);

CREATE TABLE Exception (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Instrument INTEGER NOT NULL,
    [Time] DATETIME,
    Address TEXT,
    Message TEXT);

INSERT INTO Info (Name, Value) VALUES ('Version', '1');
