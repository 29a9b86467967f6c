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
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mtptests-" + Path.GetRandomFileName());

        public MtpPackageTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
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
                var filter = new MtpInfo.Filter { Ignore = { "ID" } };
                WriteValueRows("MeasurementValue", measurementId, filter, xml, "Measurement");
                WriteValueRows("TimeHistory", measurementId, new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Binary = { "Data" } }, xml, "Measurement");
                WriteValueRows("THAudioMarker", measurementId, new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Boolean = { "Exclude" } }, xml, "Measurement");
            }

            public void Read(XmlReader xml, Dictionary<int, int> idLookup)
            {
                while (xml.Read())
                {
                    if (xml.NodeType != XmlNodeType.Element || xml.Depth != 1)
                        continue;
                    var filter = new MtpInfo.Filter { Ignore = { "ID" }, Time = { "StartTime", "EndTime" }, Binary = { "Data" }, Boolean = { "Exclude" } };
                    ReadValueTable(xml.ReadSubtree(), idLookup, filter, "Measurement");
                }
            }
        }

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
            string integrator = SolvoZo.Betta.Data.Calculation.Integrator.OSHA_HC.ToDBParamData();

            var source = new DBConnection(NewStore());
            source.Open();
            source.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime) VALUES (@N, @S, @E)", "@N", "m", "@S", start, "@E", start.AddMinutes(1)));
            int sourceId = source.GetLastIdentifier();
            source.Execute(Command("INSERT INTO MeasurementValue (Measurement, Name, Value, Units, ParameterData) VALUES (@M, 'LAeq;LAFMax', '85.2;97.1', 'dB', @P)", "@M", sourceId, "@P", integrator));
            source.Execute(Command("INSERT INTO TimeHistory (Measurement, StartTime, EndTime, Name, Units, ParameterData, StorageRate, Data) VALUES (@M, @S, @E, 'LAeq', 'dB', 'ushort*100', 1, @D)", "@M", sourceId, "@S", start, "@E", start.AddSeconds(2), "@D", levels));
            source.Execute(Command("INSERT INTO THAudioMarker (Measurement, StartTime, EndTime, Type, Name, Exclude) VALUES (@M, @S, @S, 'Data:Pause', 'Pause', 1)", "@M", sourceId, "@S", start));

            var output = new MemoryStream();
            var package = new Package { Database = source };
            using (XmlWriter xml = XmlWriter.Create(output))
            {
                xml.WriteStartElement("NoiseToolsMTP");
                package.Write(xml, sourceId);
                xml.WriteEndElement();
            }
            source.Close();

            var destination = new DBConnection(NewStore());
            destination.Open();
            destination.Execute(Command("INSERT INTO Measurement (Name) VALUES ('other')"));
            destination.Execute(Command("INSERT INTO Measurement (Name) VALUES ('m')"));
            int destinationId = destination.GetLastIdentifier();
            output.Position = 0;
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
            Assert.Equal(MtpInfo.Format.MTP, MtpXFile.Detect(gz, zip));
            Assert.Equal(0, gz.Position);

            var archive = new MemoryStream();
            using (var a = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Create, true))
                a.CreateEntry("x");
            archive.Position = 0;
            Assert.Equal(MtpInfo.Format.MTPXLEGACY, MtpXFile.Detect(archive, zip));

            Assert.Equal(MtpInfo.Format.Xml, MtpXFile.Detect(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("\uFEFF  <NoiseToolsMTP/>")), zip));
            Assert.Equal(MtpInfo.Format.Unknown, MtpXFile.Detect(new MemoryStream(new byte[] { 0x50, 0x4B, 0x03, 0x04, 0, 0 }), zip));
        }
    }
}
