using System;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Update;
using Xunit;

namespace Goldfish.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "GoldfishCoreTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FormStateStore_KeepsValuesBetweenRunsPerWindow()
        {
            FormStateStore main = new FormStateStore("NoiseTools_Main", folder);
            main.Load();
            // Load with no file yet gives an empty state instead of throwing.
            Assert.Empty(main.State);
            main.State["Left"] = "120";
            // Quotes, '<' and '&' check that the stored form escapes and restores them.
            main.State["Types"] = "[\"a\", \"<b>&\"]";
            main.Save();

            FormStateStore again = new FormStateStore("NoiseTools_Main", folder);
            // Load replaces the state: the stale key is gone, leaving exactly the two saved
            // values.
            again.State["Stale"] = "x";
            again.Load();
            Assert.Equal(2, again.State.Count);
            Assert.Equal("120", again.State["Left"]);
            Assert.Equal("[\"a\", \"<b>&\"]", again.State["Types"]);

            // Each window name has its own store, even in the same folder.
            FormStateStore other = new FormStateStore("AdvancedExport", folder);
            other.Load();
            Assert.Empty(other.State);
        }

        [Fact]
        public void CommonTasks_ListsSpecialThenMostUsedAndKeepsCounts()
        {
            CommonTasks tasks = new CommonTasks(folder);
            tasks.Load();
            // The Add methods are static and the instance sees what they register.
            CommonTasks.AddDefaultTask("Databases", "mainWindow", "Manage database", "", "database", 2);
            CommonTasks.AddDefaultTask("Download", "", "Download", "", "download", 6);
            CommonTasks.AddUpdateTask("Download", "", "Download", "", "download");
            CommonTasks.AddSpecialTask("TaskClockChange", null, "Check clock", null, "warning");
            // The special task comes first, then Download (6) before Databases (2). The
            // AddUpdateTask with the same name does not make a second entry.
            Assert.Equal(new[] { "TaskClockChange", "Download", "Databases" }, tasks.TopList.Select(t => t.Name).ToArray());

            // Removed before Save, so it is not stored and does not come back.
            CommonTasks.RemoveTask(tasks.TopList[0]);
            tasks.Save();

            CommonTasks next = new CommonTasks(folder);
            next.Load();
            Assert.Equal(new[] { "Download", "Databases" }, next.TopList.Select(t => t.Name).ToArray());
            // After reloading, the count of Download is expected to be 1, not the 6 given to
            // AddDefaultTask.
            Assert.Equal(1, next.TopList[0].Count);
            Assert.Equal("mainWindow", next.TopList[1].Extra);
        }
    
        [Fact]
        public void FirmwareUpdater_OffersTheFamilysNewerPacksOldestFirst()
        {
            Directory.CreateDirectory(folder);
            // Ibis is another family and "notes" is not a version, so neither may be offered.
            foreach (string name in new[] { "Cirrus_2.5.10.zip", "Cirrus_2.10.1.zip", "Cirrus_2.4.0.zip", "Ibis_9.0.0.zip", "Cirrus_notes.zip" })
            {
                File.WriteAllText(Path.Combine(folder, name), "");
            }
            // Only versions newer than 2.4.0, compared as versions: 2.5.10 comes before 2.10.1,
            // the reverse of a string sort.
            string[] packs = FirmwareUpdater.GetAvailableUpdates(folder, "Cirrus", new Version(2, 4, 0));
            Assert.Equal(new[] { "Cirrus_2.5.10.zip", "Cirrus_2.10.1.zip" }, packs.Select(Path.GetFileName).ToArray());
            Assert.Equal(new Version(2, 10, 1), FirmwareUpdater.GetVersion(packs[1]));
            // An empty Version is 0.0, so every pack of the family counts as newer.
            Assert.Equal(3, FirmwareUpdater.GetAvailableUpdates(folder, "Cirrus", new Version()).Length);
            // A folder that does not exist gives an empty result, not an exception.
            Assert.Empty(FirmwareUpdater.GetAvailableUpdates(Path.Combine(folder, "none"), "Cirrus", new Version()));
        }
    
        [Fact]
        public void Converter_CombinesLevelsByEnergy()
        {
            // 80 dB for 3 s and 90 dB for 1 s: 10 log10((3e8 + 1e9) / 4) = 85.12 dB.
            Assert.Equal(85.12f, Converter.CombineLeq(new[] { Tuple.Create(80f, 3f), Tuple.Create(90f, 1f) }), 2);
            // Two 80 dB values sum to 80 + 10 log10(2) = 83.01 dB.
            Assert.Equal(83.01f, Converter.LeqSum(new[] { 80f, 80f }, 2, 0, 2)[0], 2);
            float[] runs = Converter.RecalculateLeq(new[] { 70f, 70f, 60f, 80f, 50f }, 2, 0, 5, false);
            // 70 and 70 give 70; 60 and 80 give 10 log10((1e6 + 1e8) / 2) = 77.03; the lone 50
            // stays 50.
            Assert.Equal(new[] { 70f, 77.03f, 50f }, runs.Select(x => (float)Math.Round(x, 2)).ToArray());
            // With the flag true the result is the highest value, 80, not the energy mean.
            Assert.Equal(80f, Converter.RecalculateLeq(new[] { 70f, 60f, 80f }, 3, 0, 3, true)[0]);
        }

        [Fact]
        public void Converter_ReadsTheInstrumentsHexAndTimes()
        {
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x00 }, "0AFF00".HexToBytes());
            Assert.Equal("0AFF00", Converter.BytesToHex(new byte[] { 0x0A, 0xFF, 0x00 }));
            Assert.Equal(31, Converter.HexToNumber("1F"));
            // A comma is accepted as the decimal separator.
            Assert.Equal(2.5f, Converter.StringToFloat("2,5"));
            Assert.Throws<ConversionException>(() => Converter.StringToFloat("n/a"));
            Assert.Throws<ConversionException>(() => Converter.HexToNumber("G1"));
            DateTime start = new DateTime(2024, 1, 1);
            DateTime time = start;
            // 0.0625 is exactly 1/16 in binary, so 1000 steps must land exactly on 62.5 s without
            // drift.
            for (int i = 0; i < 1000; i++)
            {
                time = Converter.AddSecondsAccurately(time, 0.0625);
            }
            Assert.Equal(start.AddSeconds(62.5), time);
            // The two-digit year 44 is read as 2044.
            Assert.Equal(new DateTime(2044, 6, 7, 12, 34, 35), Converter.Timestamp2ToDateTime("440607123435"));
            Assert.Equal("12:00:01.125", Converter.TimeSpanToString(new TimeSpan(0, 12, 0, 1, 125), 8, true));
        }
    }
}
