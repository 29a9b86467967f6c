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

-- The report categories (ReportCategoryType) and the reports installed with the program, whose
-- definitions the build copies to the Reports folder beside the executable (ReportGenerator.REPORTS_DIR).
INSERT INTO ReportCategory (ID, Name) VALUES (1, 'Measurement');
INSERT INTO ReportCategory (ID, Name) VALUES (2, 'Group');
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Measurement Summary', 'The measurement''s details and values', 'Name, times, instrument and the values of the measurement.', 'MeasurementSummaryReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Time History', 'The measurement with its markers', 'The measurement''s values and each marker with its values.', 'TimeHistoryReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Octave Bands', 'The measurement''s octave bands', 'The measurement''s values and its level in each octave band.', 'OctaveReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Third-Octave Bands', 'The measurement''s third-octave bands', 'The measurement''s values and its level in each third-octave band.', 'ThirdOctaveReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Octave Bands (NC)', 'The measurement''s octave bands for NC', 'The measurement''s values and its level in each octave band.', 'OctaveNCReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Octave Bands (NR)', 'The measurement''s octave bands for NR', 'The measurement''s values and its level in each octave band.', 'OctaveNRReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Hearing Defender', 'The selected hearing protector', 'The measurement''s values, the selected hearing protector and the protection limits.', 'HearingDefenderReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Hearing Defender List', 'The suitable hearing protectors', 'The measurement''s values and the hearing protectors found suitable.', 'HearingDefenderListReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Hearing Defender Marker List', 'The hearing protector over the markers', 'The measurement''s values, the markers the protector is judged on and the selected protector.', 'HearingDefenderMarkerListReport.trdx', 1);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Group Summary', 'The group''s measurements', 'The group''s name and time span, and each of its measurements with its values.', 'GroupSummaryReport.trdx', 2);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Daily Exposure', 'The group''s noise exposure', 'The daily and weekly exposure of the group''s measurements, and each one''s part in it.', 'DailyExposureReport.trdx', 2);
INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES ('Comparison', 'Two measurements compared', 'The values of two of the group''s measurements side by side.', 'ComparisonReport.trdx', 2);
