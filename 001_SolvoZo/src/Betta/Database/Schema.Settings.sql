-- Database schema script: the settings store (settings.goldfish beside the executable).
-- The build copies this file beside the executable as settings.goldfish; the program copies that
-- to its data folder, where it becomes a database the first time DBConnection opens it. The
-- hearing-protector catalogue is seeded by the program itself (GoldfishCore.UpdateDatabases).

CREATE TABLE Info (Name TEXT NOT NULL, Value TEXT);

CREATE TABLE Settings (Name TEXT NOT NULL, Value TEXT);

-- The seeded rows give every column in this order, leaving Spare1 to Spare13 NULL.
CREATE TABLE Defender (
    Manufacturer TEXT NOT NULL,
    Name TEXT NOT NULL,
    Type TEXT,
    Notes TEXT,
    Approval TEXT,
    APV31 REAL,
    APV63 REAL,
    APV125 REAL,
    APV250 REAL,
    APV500 REAL,
    APV1000 REAL,
    APV2000 REAL,
    APV4000 REAL,
    APV8000 REAL,
    APV16000 REAL,
    Spare1 REAL, Spare2 REAL, Spare3 REAL, Spare4 REAL, Spare5 REAL, Spare6 REAL, Spare7 REAL,
    Spare8 REAL, Spare9 REAL, Spare10 REAL, Spare11 REAL, Spare12 REAL, Spare13 REAL,
    Favourite BOOLEAN NOT NULL DEFAULT 0);

CREATE TABLE RSSFeed (Name TEXT, Url TEXT);

CREATE TABLE ReportCategory (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT);

CREATE TABLE Report (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Description TEXT,
    Details TEXT,
    Filename TEXT,
    Category INTEGER);

INSERT INTO Info (Name, Value) VALUES ('Version', '1');
