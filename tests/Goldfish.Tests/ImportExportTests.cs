using System;
using System.Collections;
using System.IO;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The file imports of part 003 that run under Mono, on small files of their formats and on
    /// files with a bad line. (DBLink, DeafDefier and CSV2File show WPF message boxes or dialogs,
    /// or need a GoldfishCore, so they can't run here.)
    /// </summary>
    public class ImportExportTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "goldfish-import-" + Guid.NewGuid().ToString("N"));

        public ImportExportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static LeqImport SetUpLeq(string file, object measurementId)
        {
            Hashtable properties = new Hashtable();
            properties.Add("Instrument", -1);
            properties.Add("FileName", file);
            properties.Add("MeasurementId", measurementId);
            LeqImport import = new LeqImport();
            import.SetupImport(properties);
            return import;
        }

        [Fact]
        public void LeqImport_CollectsTheLevelsAsOneTimeHistory()
        {
            string file = Write("050314 130709.leq", "2014-03-05 13:07:09", "A", "85.3", "", "90", "72.25");

            LeqImport import = SetUpLeq(file, 7);
            import.DoImport();

            TimeHistoryMeasurement th = (TimeHistoryMeasurement)Assert.Single(import.measurements);
            Assert.Equal("LAeq", th.Name);
            Assert.Equal("TimeHistory", th.TypeName);
            Assert.Equal("ushort*10", th.ParameterData);
            Assert.Equal(new DateTime(2014, 3, 5, 13, 7, 9), th.Start);
            Assert.Equal(new DateTime(2014, 3, 5, 13, 7, 12), th.End);
            // Tenths of a dB, two little-endian bytes each: 853, 900, 723 (72.25 rounds to even).
            Assert.Equal(new byte[] { 0x55, 0x03, 0x84, 0x03, 0xD2, 0x02 }, th.Data);
        }

        [Fact]
        public void LeqImport_RefusesAMissingMeasurementAndABadLine()
        {
            string good = Write("good.leq", "2014-03-05 13:07:09", "C", "80");
            Assert.Throws<ArgumentNullException>(() => SetUpLeq(good, 0));
            Assert.Throws<ArgumentNullException>(() => SetUpLeq(good, "7"));

            string bad = Write("bad.leq", "2014-03-05 13:07:09", "A", "80", "loud", "81");
            LeqImport import = SetUpLeq(bad, 7);
            FormatException error = Assert.Throws<FormatException>(() => import.DoImport());
            Assert.Contains("line 4", error.Message);
            Assert.Empty(import.measurements);
        }
    }
}
