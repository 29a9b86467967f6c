using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The storage of downloaded measurements as the core's storage thread uses it: a batch of
    /// measurement records, their IDs by position, nothing stored twice, the stored numbers found
    /// again, and the time histories that follow joined to them.
    /// </summary>
    public class MeasurementManagerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh copy of the template store, so stored rows never carry
        /// over between tests.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "goldfish-store-" + Guid.NewGuid().ToString("N") + ".piapd");

        public MeasurementManagerTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.piapd"), file);
        }

        public void Dispose()
        {
            // Pooled connections keep the file open, so they are cleared first or the delete
            // fails. A file still held is left behind rather than failing the test.
            DBConnection.ClearAllPools();
            try { File.Delete(file); } catch (IOException) { }
        }

        /// <summary>
        /// SequenceNum is the number FindMeasurementNumbers is later asked to match.
        /// </summary>
        private static BasicMeasurement Download(int number, DateTime start, float laeq)
        {
            BasicMeasurement record = new BasicMeasurement();
            record.TypeName = "Measurement";
            record.Add(new BasicValue("Name", "Run " + number));
            record.Add(new BasicValue("StartTime", start));
            record.Add(new BasicValue("EndTime", start.AddMinutes(10)));
            record.Add(new BasicValue("Instrument", "G300001"));
            record.Add(new BasicValue("SequenceNum", number));
            record.Add(new AcousticValue("LAeq", laeq, "dB", "ISO"));
            return record;
        }

        [Fact]
        public void DownloadBatch_IsStoredOnce_AndItsNumbersFoundAgain()
        {
            DateTime start = new DateTime(2024, 6, 1, 9, 0, 0);
            DBConnection db = new DBConnection(file);
            Dictionary<int, int> ids = new Dictionary<int, int>();
            // ids maps a record's position in the batch to its new measurement ID.
            MeasurementManager.Store(db, new List<Measurement> { Download(1, start, 85.25f), Download(2, start.AddHours(1), 79.5f) }, null, true, ref ids);

            Assert.Equal(2, ids.Count);
            Assert.True(ids[0] > 0 && ids[1] > ids[0]);
            using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT Name, Value, Units, ParameterData FROM MeasurementValue WHERE Measurement = " + ids[0])))
            {
                Assert.True(reader.Read());
                Assert.Equal("LAeq", reader.GetString(0));
                // 85.25 is exact in a float, so its stored text has no rounding digits.
                Assert.Equal("85.25", reader.GetString(1));
                Assert.Equal("dB", reader.GetString(2));
                Assert.Equal("ISO", reader.GetString(3));
                Assert.False(reader.Read());
            }
            db.Close();

            // The same download again: nothing new is stored, and the numbers lead to the rows.
            List<Measurement> again = new List<Measurement> { Download(1, start, 85.25f), Download(2, start.AddHours(1), 79.5f) };
            Dictionary<int, int> second = new Dictionary<int, int>();
            MeasurementManager.Store(db, again, null, true, ref second);
            // A record that is already stored gets 0 in place of an ID.
            Assert.Equal(new[] { 0, 0 }, second.Values);
            // found maps each given number to the ID of the row holding it.
            Dictionary<int, int> found = MeasurementManager.FindMeasurementNumbers(db, again, new List<int> { 1, 2 }, "SequenceNum");
            Assert.Equal(ids[0], found[1]);
            Assert.Equal(ids[1], found[2]);

            TimeHistoryMeasurement th = new TimeHistoryMeasurement("LAeq", "dB", start, start.AddSeconds(2), new[] { 80f, 81.5f }, 1);
            // The time history is stored against the measurement this ID names.
            th.MeasurementID = ids[0];
            MeasurementManager.Store(db, new List<Measurement> { th }, null);
            using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT Name, ParameterData, StorageRate, Data FROM TimeHistory WHERE Measurement = " + ids[0])))
            {
                Assert.True(reader.Read());
                Assert.Equal("LAeq", reader.GetString(0));
                Assert.Equal("ushort*100", reader.GetString(1));
                Assert.Equal(1.0, reader.GetDouble(2), 3);
                // ushort*100: 80 dB is 8000 (0x1F40) and 81.5 is 8150 (0x1FD6), each stored low
                // byte first.
                Assert.Equal(new byte[] { 0x40, 0x1F, 0xD6, 0x1F }, (byte[])reader[3]);
            }
            db.Close();
        }
    }
}
