/*
 * Runs the file importers and the time-history block reader on small text files that each test
 * writes into its own temporary folder. Each test writes its input with Write and runs one
 * importer: LeqImport (set up through a property table), DoseBadgeDataHelper.TimeHistory on a
 * single block string, ConverterHelper.parsedBlink, or DBLink with no core. It then checks the
 * measurements or rows that come back. xUnit builds a new instance for every test, so the
 * constructor gives each test a fresh folder and Dispose deletes it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Data.ImportExport;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The file imports of part 003 that run under Mono, on small files of their formats and on
    /// files with a bad line, and the time-history blocks that the dBLink and doseBadge imports
    /// read. (DBLink, DeafDefier and CSV2File show WPF message boxes or dialogs, or need a
    /// GoldfishCore, so they can't run here.)
    /// </summary>
    public class ImportExportTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance means repeated or parallel runs never write into the same
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "goldfish-import-" + Guid.NewGuid().ToString("N"));

        public ImportExportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive. Only an IOException, such as one from a file still held
            // open, is swallowed, so a test that passed is not failed by its cleanup.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Writes each string as one line into the test folder and returns the full path, which the
        /// importers take as their file name.
        /// </summary>
        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// SetupImport reads these three keys. The tests below show that a MeasurementId of 0 or
        /// the string "7" is refused with ArgumentNullException, while the int 7 is accepted.
        /// </summary>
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
            // The file holds a start time, a weighting letter, then one level per line. The blank
            // line is skipped, so three levels give a three-second span from 13:07:09 to 13:07:12.
            string file = Write("050314 130709.leq", "2014-03-05 13:07:09", "A", "85.3", "", "90", "72.25");

            LeqImport import = SetUpLeq(file, 7);
            import.DoImport();

            // Assert.Single fails unless exactly one measurement was produced, and the cast fails
            // if it is not a time history.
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
            // This file would import on its own, so only the measurement id decides the outcome of
            // the two calls.
            string good = Write("good.leq", "2014-03-05 13:07:09", "C", "80");
            Assert.Throws<ArgumentNullException>(() => SetUpLeq(good, 0));
            Assert.Throws<ArgumentNullException>(() => SetUpLeq(good, "7"));

            string bad = Write("bad.leq", "2014-03-05 13:07:09", "A", "80", "loud", "81");
            LeqImport import = SetUpLeq(bad, 7);
            FormatException error = Assert.Throws<FormatException>(() => import.DoImport());
            Assert.Contains("line 4", error.Message);
            // A failed import keeps nothing, not even the level read before the bad line.
            Assert.Empty(import.measurements);
        }
    

        [Fact]
        public void DoseBadgeTimeHistory_PadsPausesAndMarksOverloads()
        {
            // One-minute samples from 08:00; two overloaded samples (08:01-08:03), then a pause 08:04-08:10.
            string block = "TH Lavg interval60 x date:d05m03y2024 time:h08n00 85.0 86.0O 87.0O 88.0 time:h08n10 90.0";
            List<Measurement> records = new List<Measurement>();

            // The block is parsed into records: one marker for each run of overloaded samples or
            // each pause, and one time history covering the whole span.
            DoseBadgeDataHelper.TimeHistory(block, records, "LCPeak", Integrator.ISO_LAEQ, Integrator.ISO_LAEQ);

            DateTime start = new DateTime(2024, 3, 5, 8, 0, 0);
            BasicMeasurement[] markers = records.OfType<BasicMeasurement>().ToArray();
            Assert.Equal(2, markers.Length);
            Assert.All(markers, m => Assert.Equal("THAudioMarker", m.TypeName));
            // The overload run covers the 08:01 and 08:02 samples, so it ends at 08:03. The pause
            // runs from the end of the 08:03 sample to the next time stamp, 08:10.
            Assert.Equal(new[] { start.AddMinutes(1), start.AddMinutes(4) }, markers.Select(m => (DateTime)m.Get("StartTime").Value));
            Assert.Equal(new[] { start.AddMinutes(3), start.AddMinutes(10) }, markers.Select(m => (DateTime)m.Get("EndTime").Value));
            Assert.All(markers, m => Assert.Equal(true, m.Get("Exclude").Value));

            TimeHistoryMeasurement th = Assert.Single(records.OfType<TimeHistoryMeasurement>());
            Assert.Equal(Integrator.ISO_LAEQ.LeqTypeString, th.Name);
            Assert.Equal(start, th.Start);
            // There are eleven one-minute slots (four read, six padded, one after the 08:10
            // stamp), so the span ends at 08:11.
            Assert.Equal(start.AddMinutes(11), th.End);
            Assert.StartsWith("ushort[+50*100];NoOL;", th.ParameterData);
            // (level + 50) * 100 as little-endian ushorts: 85, 86, 87, 88, six padded zeros, 90.
            ushort[] samples = Enumerable.Range(0, th.Data.Length / 2).Select(i => BitConverter.ToUInt16(th.Data, i * 2)).ToArray();
            // For 85.0 the stored value is (85 + 50) * 100 = 13500. A padded slot holds 5000,
            // which is a level of 0 in the same encoding.
            Assert.Equal(new ushort[] { 13500, 13600, 13700, 13800, 5000, 5000, 5000, 5000, 5000, 5000, 14000 }, samples);
        }

        [Fact]
        public void DoseBadgeTimeHistory_IgnoresBatteryAndEmptyBlocks()
        {
            List<Measurement> records = new List<Measurement>();
            // Each of these three inputs adds nothing: a Battery channel, an empty string, and a
            // level block that has a time stamp but no samples.
            DoseBadgeDataHelper.TimeHistory("TH Battery interval60 x date:d05m03y2024 time:h08n00 3.1 3.0", records, "LCPeak", Integrator.ISO_LAEQ, Integrator.ISO_LAEQ);
            DoseBadgeDataHelper.TimeHistory("", records, "LCPeak", Integrator.ISO_LAEQ, Integrator.ISO_LAEQ);
            DoseBadgeDataHelper.TimeHistory("TH Lavg interval60 x date:d05m03y2024 time:h08n00", records, "LCPeak", Integrator.ISO_LAEQ, Integrator.ISO_LAEQ);
            Assert.Empty(records);
        }
    

        [Fact]
        public void DbLinkFile_RowsAreReadUnderTheirHeaderWithTheReader()
        {
            // The two lines above the header are not rows. The reader line supplies the type,
            // serial and recalibration date that are copied into the rows below it.
            string file = Write("export.txt",
                "dBLink export",
                "Downloaded from reader RC:110A 40512 (Recal.Due 01/06/2025)",
                "#Meas.Time\tRun Time\tdoseBadge",
                "08.00.00 03.03.2024\t07:30:00\tB1001",
                "09.00.00 03.03.2024\t01:00:00\tB1002\tTH Lavg 1\tTH Peak 2\tTH Battery 3",
                "10.00.00 03.03.2024\t01:00:00\tB1003\tTH Lavg 4");

            List<Dictionary<string, string>> rows = new ConverterHelper().parsedBlink(file);

            Assert.Equal(3, rows.Count);
            Assert.Equal("RC:110A", rows[0]["ReaderType"]);
            Assert.Equal("40512", rows[0]["ReaderSerial"]);
            Assert.Equal("01/06/2025", rows[0]["ReaderRecal"]);
            Assert.Equal("08.00.00 03.03.2024", rows[0]["#Meas.Time"]);
            Assert.Equal("B1001", rows[0]["doseBadge"]);
            // Cells beyond the three header columns are stored under keys chosen by their text:
            // Lavg goes to THCh1, Peak to THPeak and Battery to THBatt.
            Assert.Equal("TH Lavg 1", rows[1]["THCh1"]);
            Assert.Equal("TH Peak 2", rows[1]["THPeak"]);
            Assert.Equal("TH Battery 3", rows[1]["THBatt"]);
            Assert.Equal("TH Lavg 4", rows[2]["THCh1"]);
        }

        [Fact]
        public void DbLinkFile_DropsARowOfAnotherLength()
        {
            string file = Write("export.txt",
                "#Meas.Time\tRun Time\tdoseBadge",
                "08.00.00 03.03.2024\t07:30:00\tB1001",
                "09.00.00 03.03.2024\t01:00:00\tB1002\tx\ty",
                "10.00.00 03.03.2024\t01:00:00\tB1003");

            List<Dictionary<string, string>> rows = new ConverterHelper().parsedBlink(file);

            // The middle row is left out here. The previous test shows that extra cells holding
            // time-history text are kept.
            Assert.Equal(new[] { "B1001", "B1003" }, rows.Select(r => r["doseBadge"]));
            // Without a reader line the reader fields are present but empty, and getDictValue
            // gives an empty string for a key the row lacks.
            Assert.Equal("", rows[0]["ReaderSerial"]);
            Assert.Equal("", new ConverterHelper().getDictValue(rows[0], "Notes"));
        }

        [Fact]
        public void DbLinkImportWithoutACore_ListsEachCalibrationOnce()
        {
            string file = Write("export.txt",
                "#\tMeas.Time\tRun Time\tdoseBadge\tRecal Due\t1st Cal dB\t1st Cal Time\tLast Cal dB\tLast Cal Time",
                "1\t08.00.00 03.03.2024\t01:00:00\tB1001\t01/06/2025\t0.1\t07.55.00 03.03.2024\t0.2\t09.05.00 03.03.2024",
                "2\t10.00.00 03.03.2024\t01:00:00\tB1001\t01/06/2025\t0.2\t09.05.00 03.03.2024\t0.3\t11.05.00 03.03.2024");

            // A null core is passed, and the import still fills MeasurementsProperty, which is all
            // the assertions read.
            DBLink import = new DBLink();
            import.ImportdBLink(null, file);

            // Three calibrations: the one between the measurements is shared.
            Assert.Equal(3, import.MeasurementsProperty.Count(m => m.TypeName == "Calibration"));
            // Each data row yields exactly one measurement.
            Assert.Equal(2, import.MeasurementsProperty.Count(m => m.TypeName == "Measurement"));
        }
    }
}
