using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Betta.Database;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// A measurement's rows written to a package's XML and read back into another database
    /// through the database layer, as the MTP export and import do.
    /// </summary>
    public class MtpPackageTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance. The stores and wave files it holds are deleted with it in
        /// Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mtptests-" + Path.GetRandomFileName());

        public MtpPackageTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Pooled connections hold the store files open, so they are cleared before the folder
            // is deleted.
            DBConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private string NewStore()
        {
            string path = Path.Combine(dir, Path.GetRandomFileName() + ".piapd");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.piapd"), path);
            return path;
        }

        /// <summary>The package's row writing and reading, as an MTP file subclass uses them.</summary>
        private class Package : MtpFile
        {
            public override void DoImport() { }
            public override void DoExport() { }

            public void Write(XmlWriter xml, int measurementId)
            {
                // ID is left out so the reading side gives each row a new one. The Measurement
                // column is the link that gets rewritten.
                var filter = new MtpInfo.Filter { Ignore = { "ID" } };
                WriteValueRows("MeasurementValue", measurementId, filter, xml, "Measurement");
                // Time, Binary and Boolean name the columns written in those forms.
                WriteValueRows("TimeHistory", measurementId, new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Binary = { "Data" } }, xml, "Measurement");
                WriteValueRows("THAudioMarker", measurementId, new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Boolean = { "Exclude" } }, xml, "Measurement");
            }

            public void Read(XmlReader xml, Dictionary<int, int> idLookup)
            {
                while (xml.Read())
                {
                    // Each table is an element directly under the root, at depth 1. Deeper
                    // elements are its rows and are read through the subtree.
                    if (xml.NodeType != XmlNodeType.Element || xml.Depth != 1)
                        continue;
                    // One filter serves every table, so it holds all the typed columns the writer
                    // used.
                    var filter = new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Binary = { "Data" }, Boolean = { "Exclude" } };
                    // Rows whose Measurement is not a key of idLookup are dropped. The rest are
                    // stored under the mapped ID.
                    ReadValueTable(xml.ReadSubtree(), idLookup, filter, "Measurement");
                }
            }
        }

        /// <summary>
        /// nameValues alternates parameter name and value, so it needs an even count.
        /// </summary>
        private static DBCommand Command(string text, params object[] nameValues)
        {
            var command = new DBCommand(text);
            for (int i = 0; i < nameValues.Length; i += 2)
                command.AddParameter((string)nameValues[i], nameValues[i + 1]);
            return command;
        }

        [Fact]
        public void MeasurementRows_GoThroughThePackage_IntoAnotherDatabase()
        {
            DateTime start = new DateTime(2021, 3, 4, 10, 0, 0);
            byte[] levels = { 0x10, 0x27, 0x20, 0x4E };
            // The parameter data is compared after parsing it back, not as text.
            string integrator = SolvoZo.Betta.Data.Calculation.Integrator.OSHA_HC.ToDBParamData();

            var source = new DBConnection(NewStore());
            source.Open();
            source.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime) VALUES (@N, @S, @E)", "@N", "m", "@S", start, "@E", start.AddMinutes(1)));
            int sourceId = source.GetLastIdentifier();
            // Several names and values in one row, joined by semicolons, come through as one row
            // unchanged.
            source.Execute(Command("INSERT INTO MeasurementValue (Measurement, Name, Value, Units, ParameterData) VALUES (@M, 'LAeq;LAFMax', '85.2;97.1', 'dB', @P)", "@M", sourceId, "@P", integrator));
            source.Execute(Command("INSERT INTO TimeHistory (Measurement, StartTime, EndTime, Name, Units, ParameterData, StorageRate, Data) VALUES (@M, @S, @E, 'LAeq', 'dB', 'ushort*100', 1, @D)", "@M", sourceId, "@S", start, "@E", start.AddSeconds(2), "@D", levels));
            // Exclude is written as 1 and must come back as a boolean.
            source.Execute(Command("INSERT INTO THAudioMarker (Measurement, StartTime, EndTime, Type, Name, Exclude) VALUES (@M, @S, @S, 'Data:Pause', 'Pause', 1)", "@M", sourceId, "@S", start));

            var output = new MemoryStream();
            // Database is the connection the rows are read from.
            var package = new Package { Database = source };
            using (XmlWriter xml = XmlWriter.Create(output))
            {
                // Read takes tables only at depth 1, so they must sit directly under one root
                // element.
                xml.WriteStartElement("NoiseToolsMTP");
                package.Write(xml, sourceId);
                xml.WriteEndElement();
            }
            source.Close();

            var destination = new DBConnection(NewStore());
            destination.Open();
            // Another measurement goes in first, so 'm' does not take the first ID, which its
            // source row holds in a copy of the same template. The copied rows' link then shows
            // whether it was mapped or copied.
            destination.Execute(Command("INSERT INTO Measurement (Name) VALUES ('other')"));
            destination.Execute(Command("INSERT INTO Measurement (Name) VALUES ('m')"));
            int destinationId = destination.GetLastIdentifier();
            output.Position = 0;
            // The lookup maps the source measurement ID to the destination one.
            new Package { Database = destination }.Read(XmlReader.Create(output), new Dictionary<int, int> { { sourceId, destinationId } });

            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT Measurement, Name, Value, Units, ParameterData FROM MeasurementValue")))
            {
                Assert.True(r.Read());
                Assert.Equal(destinationId, r.GetInt(0));
                Assert.Equal("LAeq;LAFMax", r.GetString(1));
                Assert.Equal("85.2;97.1", r.GetString(2));
                Assert.Equal("dB", r.GetString(3));
                Assert.Equal(SolvoZo.Betta.Data.Calculation.Integrator.OSHA_HC, SolvoZo.Betta.Data.Calculation.Integrator.FromDBParamData(r.GetString(4)));
                Assert.False(r.Read());
            }
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT Measurement, StartTime, Data FROM TimeHistory")))
            {
                Assert.True(r.Read());
                Assert.Equal(destinationId, r.GetInt(0));
                // StartTime is written as a time and comes back as the same DateTime.
                Assert.Equal(start, r.GetDateTime(1));
                Assert.Equal(levels, (byte[])r[2]);
            }
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT Type, Exclude FROM THAudioMarker")))
            {
                Assert.True(r.Read());
                Assert.Equal("Data:Pause", r.GetString(0));
                Assert.True(r.GetBool(1));
            }
            destination.Close();
        }

        [Fact]
        public void RowsOfAMeasurementNotImported_AreLeftOut()
        {
            var db = new DBConnection(NewStore());
            db.Open();
            string xmlText = "<NoiseToolsMTP><MeasurementValue><ID>4</ID><Measurement>99</Measurement><Name>LAeq</Name><Value>80</Value></MeasurementValue></NoiseToolsMTP>";
            // The row belongs to measurement 99, which the lookup lacks, so nothing is stored.
            new Package { Database = db }.Read(XmlReader.Create(new StringReader(xmlText)), new Dictionary<int, int> { { 1, 1 } });
            using (DBReader r = db.ExecuteReader(new DBCommand("SELECT COUNT(*) FROM MeasurementValue")))
            {
                r.Read();
                Assert.Equal(0, r.GetInt(0));
            }
            db.Close();
        }

        [Fact]
        public void Detect_TellsThePackageKindFromItsStart()
        {
            var zip = new WindowsZipFactory();
            var gz = new MemoryStream();
            using (var g = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Compress, true))
                g.Write(new byte[8], 0, 8);
            gz.Position = 0;
            // The gzip holds eight zero bytes, not XML, so the kind comes from the compressed
            // start alone.
            Assert.Equal(MtpInfo.Format.MTP, MtpXFile.Detect(gz, zip));
            // Detect puts the stream back where it began, so reading can start from there.
            Assert.Equal(0, gz.Position);

            var archive = new MemoryStream();
            using (var a = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Create, true))
                a.CreateEntry("x");
            archive.Position = 0;
            // A zip archive, here with one empty entry, is MTPXLEGACY.
            Assert.Equal(MtpInfo.Format.MTPXLEGACY, MtpXFile.Detect(archive, zip));

            // Plain XML, even after a byte order mark and spaces, is not recognised.
            Assert.Equal(MtpInfo.Format.Unknown, MtpXFile.Detect(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("\uFEFF  <NoiseToolsMTP/>")), zip));
            // Six bytes are too few for a zip archive, so this stream is Unknown.
            Assert.Equal(MtpInfo.Format.Unknown, MtpXFile.Detect(new MemoryStream(new byte[] { 0x50, 0x4B, 0x03, 0x04, 0, 0 }), zip));
        }
            [Fact]
        public void EncryptedPackage_BringsBackTheRecordsAndTheirValueTypes()
        {
            // The time is Local, so the round trip is checked to keep the same clock value.
            DateTime start = new DateTime(2022, 5, 6, 7, 8, 9, DateTimeKind.Local);
            var meas = new SolvoZo.Betta.Data.BasicMeasurement { TypeName = "Measurement", MeasurementID = 7, InstrumentID = 3, ParameterData = "NoOL" };
            meas.Add(new SolvoZo.Betta.Data.BasicValue("Name", "Site A"));
            meas.Add(new SolvoZo.Betta.Data.BasicValue("StartTime", start));
            meas.Add(new SolvoZo.Betta.Data.BasicValue("EndTime", start.AddHours(1)));
            meas.Add(new SolvoZo.Betta.Data.BasicValue("Instrument", "G012345"));
            // StorageRate, Duration and Overload are a float, a TimeSpan and a bool. The import
            // must give back those types, not their text.
            meas.Add(new SolvoZo.Betta.Data.BasicValue("StorageRate", 0.1f));
            meas.Add(new SolvoZo.Betta.Data.BasicValue("Duration", TimeSpan.FromMinutes(60)));
            meas.Add(new SolvoZo.Betta.Data.BasicValue("Overload", true));
            meas.Add(new SolvoZo.Betta.Data.AcousticValue("LAeq", 85.25, "dB", "N=ISO", 2));
            var th = new SolvoZo.Betta.Data.TimeHistoryMeasurement("LAeq", "dB", start, start.AddSeconds(2), new float[] { 60.5f, 61.25f }, 1f) { MeasurementID = 7 };
            string wave = Path.Combine(dir, "a.wav");
            File.WriteAllBytes(wave, new byte[] { 1, 2, 3, 4, 5 });
            // The wave file is packed with the measurement, and its bytes are compared after
            // import.
            var audio = new SolvoZo.Betta.Data.AudioMeasurement(start, start.AddSeconds(5), wave) { MeasurementID = 7 };

            // With AES256 and a password the content is encrypted, so the site name must not
            // appear in the package's bytes.
            var export = new MtpXFile("NoiseTools", new WindowsZipFactory())
            {
                Measurements = new List<SolvoZo.Betta.Data.Measurement> { meas, th, audio },
                Instruments = new List<MtpInfo.Instrument> { new MtpInfo.Instrument { Serial = "G012345", Type = "CR:171C" } },
                EncryptionType = EncryptionType.AES256,
                Password = "correct horse",
            };
            var package = new MemoryStream();
            export.Export(package);
            package.Position = 0;
            // Encryption does not change how the package is detected.
            Assert.Equal(MtpInfo.Format.MTPXLEGACY, MtpXFile.Detect(package, new WindowsZipFactory()));
            Assert.DoesNotContain("Site A", System.Text.Encoding.UTF8.GetString(package.ToArray()));

            // No password is set up front. RequestPassword is raised instead, and its handler sets
            // the password on the sender.
            var import = new MtpXFile("NoiseTools", new WindowsZipFactory());
            int asked = 0;
            import.RequestPassword += (sender, e) => { asked++; ((MtpXFile)sender).Password = "correct horse"; };
            package.Position = 0;
            var preview = import.ReadPreview(package);
            // The password is asked for once while reading the preview.
            Assert.Equal(1, asked);
            Assert.Equal("Site A", preview[0].Name);
            Assert.Equal(start, preview[0].Start);
            Assert.Equal("G012345", preview[0].Instrument);

            package.Position = 0;
            import.Import(package, MtpInfo.ImportMode.Complete);
            Assert.Equal("CR:171C", import.Instruments[0].Type);
            var back = (SolvoZo.Betta.Data.BasicMeasurement)import.Measurements[0];
            Assert.Equal(7, back.MeasurementID);
            Assert.Equal(3, back.InstrumentID);
            Assert.Equal(start, back.Get<SolvoZo.Betta.Data.BasicValue>("StartTime").Value);
            Assert.Equal(0.1f, back.Get<SolvoZo.Betta.Data.BasicValue>("StorageRate").Value);
            Assert.Equal(TimeSpan.FromHours(1), back.Get<SolvoZo.Betta.Data.BasicValue>("Duration").Value);
            Assert.Equal(true, back.Get<SolvoZo.Betta.Data.BasicValue>("Overload").Value);
            var laeq = back.Get<SolvoZo.Betta.Data.AcousticValue>("LAeq");
            Assert.Equal(85.25, laeq.Value);
            Assert.Equal("N=ISO", laeq.ParameterData);
            Assert.Equal(2, laeq.GroupId);
            var thBack = (SolvoZo.Betta.Data.TimeHistoryMeasurement)import.Measurements[1];
            Assert.Equal(th.Data, thBack.Data);
            // An interval given as 1 second comes back as an Interval of 1000.0.
            Assert.Equal(1000.0, thBack.Interval);
            var audioBack = (SolvoZo.Betta.Data.AudioMeasurement)import.Measurements[2];
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(audioBack.WaveFileName));
            // Progress ends at 100 once the import is done.
            Assert.Equal(100, import.Progress);

            var wrong = new MtpXFile("NoiseTools", new WindowsZipFactory()) { Password = "wrong password" };
            package.Position = 0;
            // A wrong password given up front fails with UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => wrong.Import(package, MtpInfo.ImportMode.Complete));
        }
            [Fact]
        public void GetFromDatabase_GivesAMeasurementsRowsAsPackageRecords()
        {
            DateTime start = new DateTime(2021, 3, 4, 10, 0, 0);
            var db = new DBConnection(NewStore());
            db.Open();
            db.Execute(Command("INSERT INTO Person (FirstNames, LastName, Notes) VALUES ('Ann', 'Lee', 'n')"));
            int person = db.GetLastIdentifier();
            db.Execute(Command("INSERT INTO Instrument (Serial, Type) VALUES ('G1', 'CR:171C')"));
            db.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime, Instrument, Person, Favourite) VALUES ('m', @S, @E, 'G1', @P, 1)", "@S", start, "@E", start.AddMinutes(1), "@P", person));
            int id = db.GetLastIdentifier();
            db.Execute(Command("INSERT INTO MeasurementValue (Measurement, Name, Value, Units) VALUES (@M, 'LAeq', '85.2', 'dB')", "@M", id));
            db.Execute(Command("INSERT INTO THAudioMarker (Measurement, StartTime, EndTime, Type, Name, Exclude) VALUES (@M, @S, @S, 'Trigger', 't', 0)", "@M", id, "@S", start));
            db.Execute(Command("INSERT INTO GroupTab (Name, Notes, Favourite) VALUES ('g', '', 0)"));
            int group = db.GetLastIdentifier();
            db.Execute(Command("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@G, @M)", "@G", group, "@M", id));
            db.Close();

            List<MtpInfo.Instrument> instruments;
            List<MtpInfo.Group> groups;
            List<MtpInfo.OrganisationObject> orgs;
            // The repeated ID and 12345, which no row has, add nothing, so one measurement record
            // comes back.
            var records = MtpDatabaseHelper.GetFromDatabase(new[] { id, id, 12345 }, out instruments, out groups, out orgs, db, false, true, true, dir);

            var meas = (SolvoZo.Betta.Data.BasicMeasurement)Assert.Single(records, r => r.TypeName == "Measurement");
            Assert.Equal(id, meas.MeasurementID);
            Assert.Equal(start, meas.Get<SolvoZo.Betta.Data.BasicValue>("StartTime").Value);
            // Favourite, stored as 1, comes back as the bool true.
            Assert.Equal(true, meas.Get<SolvoZo.Betta.Data.BasicValue>("Favourite").Value);
            Assert.Equal(person, meas.Get<SolvoZo.Betta.Data.BasicValue>("Person").Value);
            var value = (SolvoZo.Betta.Data.BasicMeasurement)Assert.Single(records, r => r.TypeName == "MeasurementValue");
            Assert.Equal(id, value.MeasurementID);
            Assert.Equal("85.2", value.Get<SolvoZo.Betta.Data.BasicValue>("Value").Value);
            // The value row's link is carried as MeasurementID, not as a field of its own.
            Assert.False(value.Has("Measurement"));
            Assert.Single(records, r => r.TypeName == "THAudioMarker");
            // The instrument, the group and the Person row that the measurement refers to come out
            // in their own lists.
            Assert.Equal("CR:171C", Assert.Single(instruments).Type);
            Assert.Equal(new List<int> { id }, Assert.Single(groups).Measurements);
            var org = Assert.Single(orgs);
            Assert.Equal("Person", org.Type);
            Assert.Contains(Tuple.Create("LastName", "Lee"), org.Fields);
        }
            [Fact]
        public void Measurement_ExportedAsPackage_IsStoredInAnotherDatabaseWithItsReferences()
        {
            DateTime start = new DateTime(2021, 3, 4, 10, 0, 0);
            var source = new DBConnection(NewStore());
            source.Open();
            source.Execute(Command("INSERT INTO Place (Name, Site) VALUES ('Hall', 'North')"));
            int place = source.GetLastIdentifier();
            source.Execute(Command("INSERT INTO Instrument (Serial, Type) VALUES ('G1', 'CR:171C')"));
            // The calibration and its values are exported with the measurement that refers to it.
            source.Execute(Command("INSERT INTO Calibration (Instrument, [Time]) VALUES ('G1', @T)", "@T", start.AddMinutes(-5)));
            int cal = source.GetLastIdentifier();
            source.Execute(Command("INSERT INTO CalibrationValue (Measurement, Name, Value) VALUES (@C, 'Offset', 0.2)", "@C", cal));
            source.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime, Instrument, Place, CalibrationBefore) VALUES ('m', @S, @E, 'G1', @P, @C)", "@S", start, "@E", start.AddMinutes(1), "@P", place, "@C", cal));
            int id = source.GetLastIdentifier();
            source.Execute(Command("INSERT INTO MeasurementValue (Measurement, Name, Value, Units) VALUES (@M, 'LAeq;LCPeak', '85.2;120.1', 'dB')", "@M", id));
            source.Execute(Command("INSERT INTO GroupTab (Name, Notes, Favourite) VALUES ('g', '', 1)"));
            source.Execute(Command("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@G, @M)", "@G", source.GetLastIdentifier(), "@M", id));
            source.Close();

            List<MtpInfo.Instrument> instruments;
            List<MtpInfo.Group> groups;
            List<MtpInfo.OrganisationObject> orgs;
            var export = new MtpXFile("NoiseTools", new WindowsZipFactory());
            export.Measurements = MtpDatabaseHelper.GetFromDatabase(new[] { id }, out instruments, out groups, out orgs, source, false, true, true, dir);
            export.Instruments = instruments;
            export.Groups = groups;
            export.OrganisationObjects = orgs;
            var package = new MemoryStream();
            export.Export(package);

            // The transfer reads a package with ModifyMeasurementManagement.
            var import = new MtpXFile("NoiseTools", new WindowsZipFactory());
            package.Position = 0;
            import.Import(package, MtpInfo.ImportMode.ModifyMeasurementManagement);

            var destination = new DBConnection(NewStore());
            destination.Open();
            // 'Other' takes the first Place ID, so the matching 'Hall', 'North' row is not at the
            // source's ID. It must be found by its fields.
            destination.Execute(Command("INSERT INTO Place (Name, Site) VALUES ('Other', '')"));
            destination.Execute(Command("INSERT INTO Place (Name, Site) VALUES ('Hall', 'North')"));
            int samePlace = destination.GetLastIdentifier();
            // A calibration already in the destination means the imported one gets a new ID, which
            // is read back below.
            destination.Execute(Command("INSERT INTO Calibration (Instrument) VALUES ('X')"));
            destination.Close();
            MtpDatabaseHelper.SendToDatabase(import.Instruments, import.Groups, import.OrganisationObjects, import.Measurements, destination, null, null);

            destination.Open();
            int newId, newCal;
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT ID, Name, StartTime, Place, CalibrationBefore FROM Measurement")))
            {
                Assert.True(r.Read());
                newId = r.GetInt(0);
                Assert.Equal("m", r.GetString(1));
                Assert.Equal(start, r.GetDateTime(2));
                Assert.Equal(samePlace, r.GetInt(3));      // the same place is used again
                newCal = r.GetInt(4);
                Assert.False(r.Read());
            }
            using (DBReader r = destination.ExecuteReader(Command("SELECT Instrument, [Time] FROM Calibration WHERE ID = @C", "@C", newCal)))
            {
                Assert.True(r.Read());
                Assert.Equal("G1", r.GetString(0));
                Assert.Equal(start.AddMinutes(-5), r.GetDateTime(1));
            }
            using (DBReader r = destination.ExecuteReader(Command("SELECT Value FROM CalibrationValue WHERE Measurement = @C", "@C", newCal)))
            {
                Assert.True(r.Read());
                // The value went in as a number, so it is compared with a tolerance.
                Assert.Equal(0.2, r.GetDouble(0), 6);
            }
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT Measurement, Name, Value FROM MeasurementValue")))
            {
                Assert.True(r.Read());
                Assert.Equal(newId, r.GetInt(0));
                Assert.Equal("LAeq;LCPeak", r.GetString(1));
                Assert.Equal("85.2;120.1", r.GetString(2));
            }
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT Type FROM Instrument WHERE Serial = 'G1'")))
            {
                Assert.True(r.Read());
                Assert.Equal("CR:171C", r.GetString(0));
            }
            using (DBReader r = destination.ExecuteReader(new DBCommand("SELECT GroupTab.Name, GroupTab.Favourite, GroupLink.Measurement FROM GroupTab JOIN GroupLink ON GroupLink.GroupID = GroupTab.ID")))
            {
                Assert.True(r.Read());
                Assert.Equal("g", r.GetString(0));
                Assert.True(r.GetBool(1));
                // The group link points to the measurement's new ID.
                Assert.Equal(newId, r.GetInt(2));
            }
            destination.Close();
        }
            [Fact]
        public void DatabaseInfo_ReadsTheFilesIdOnceItHasOne()
        {
            string path = NewStore();
            var info = new SolvoZo.Betta.Data.DatabaseInfo(path);
            // A new store has no ID row yet.
            Assert.Null(info.ID);
            Assert.Equal("1", info.Version);
            var db = new DBConnection(path);
            db.Execute(Command("INSERT INTO Info (Name, Value) VALUES ('ID', 'A1B2C3')"));
            db.Close();
            // The ID is read from the file on each request, so the same info object sees the row
            // added after it was made.
            Assert.Equal("A1B2C3", info.ID);
            Assert.True(info.SizeNumber > 0);
            // A file that does not exist gives a size of 0.
            Assert.Equal(0, new SolvoZo.Betta.Data.DatabaseInfo(Path.Combine(dir, "none.piapd")).SizeNumber);
        }
    }
}
