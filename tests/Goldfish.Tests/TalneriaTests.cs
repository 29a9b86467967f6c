using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The TALNERIA family's download from the instrument's drive (USB mass storage): the device
    /// stand-in is the drive, a folder of the instrument's files that the test writes.
    /// </summary>
    public class TalneriaTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own drive folder, and
        /// Dispose removes it.
        /// </summary>
        private readonly string drive = Path.Combine(Path.GetTempPath(), "talneria-" + Guid.NewGuid().ToString("N"));

        public TalneriaTests()
        {
            // The instrument's log files are read from LOG on the drive.
            Directory.CreateDirectory(Path.Combine(drive, "LOG"));
        }

        public void Dispose()
        {
            // The delete is recursive, so it also takes the cache folder that DownloadAlarms
            // places inside the drive.
            Directory.Delete(drive, true);
        }

        private class DriveStandIn : InstrumentStandIn
        {
            /// <summary>
            /// An empty response table: this instrument is reached as a folder, not through
            /// commands.
            /// </summary>
            public DriveStandIn(string folder) : base(new Dictionary<string, string[]>())
            {
                // USB-MSD, with the folder as the device name, makes the instrument read the
                // folder as its drive.
                type = "USB-MSD";
                ConnectionInfo.DeviceName = folder;
            }
        }

        /// <summary>
        /// The layout is "RIFF", size, form, chunk id, chunk size, data, all little-endian from
        /// BinaryWriter.
        /// </summary>
        private static byte[] Riff(string form, string id, byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts the form (4), the chunk header (8) and the data. For the
                // 12-byte alarm record that is 24.
                w.Write((uint)(4 + 8 + data.Length));
                w.Write(Encoding.ASCII.GetBytes(form));
                w.Write(Encoding.ASCII.GetBytes(id));
                w.Write((uint)data.Length);
                w.Write(data);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The record is 12 bytes: uint seconds since 1970, the mask of changed bits, then the mask
        /// of bits now on.
        /// </summary>
        private static byte[] AlarmChange(DateTime time, AlarmTypeBits changed, AlarmTypeBits on)
        {
            byte[] data = new byte[12];
            // The cast drops fractional seconds, so times must be whole seconds after 1970 that
            // fit in a uint.
            BitConverter.GetBytes((uint)(time - new DateTime(1970, 1, 1)).TotalSeconds).CopyTo(data, 0);
            BitConverter.GetBytes((uint)changed).CopyTo(data, 4);
            BitConverter.GetBytes((uint)on).CopyTo(data, 8);
            return data;
        }

        [Flags]
        private enum AlarmTypeBits : uint { BatteryLow = 0x01, CaseOpen = 0x08 }

        private DownloadCompletedEventArgs DownloadAlarms()
        {
            CR247 instrument = new CR247(new DriveStandIn(drive), null);
            // The cache lives inside the drive folder, so Dispose clears it too.
            instrument.CachePath = Path.Combine(drive, "cache") + Path.DirectorySeparatorChar;
            DownloadCompletedEventArgs result = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // The event may be raised on another thread. The wait hands the result back, and
                // after 10 s it gives up with a failed assertion instead of hanging.
                instrument.DownloadCompleted += (sender, e) => { result = e; done.Set(); };
                // This range brackets the 2024 alarm times the tests write.
                instrument.GetMeasurements(new DateTime(2024, 1, 1), new DateTime(2025, 1, 1), "Alarm");
                Assert.True(done.WaitOne(10000), "no download completed");
            }
            return result;
        }

        [Fact]
        public void CR247_DownloadsTheAlarmChangesOnTheInstrumentsDrive()
        {
            DateTime time = new DateTime(2024, 3, 7, 10, 30, 0);
            // The sequence number sits in the file name. The other test shows that a name without
            // a number is skipped.
            File.WriteAllBytes(Path.Combine(drive, "LOG", "log(3 0).dat"),
                Riff("LOG ", "alma", AlarmChange(time, AlarmTypeBits.BatteryLow | AlarmTypeBits.CaseOpen, AlarmTypeBits.BatteryLow)));

            DownloadCompletedEventArgs result = DownloadAlarms();

            Assert.True(result.Successful);
            Assert.Equal("Alarm", result.MeasurementType);
            // One measurement per changed bit, in bit order (0x01 before 0x08). CaseOpen changed
            // but is off, so its status is "NotCaseOpen".
            Assert.Equal(2, result.Measurements.Count);
            BasicMeasurement battery = Assert.IsType<BasicMeasurement>(result.Measurements[0]);
            BasicMeasurement caseOpen = Assert.IsType<BasicMeasurement>(result.Measurements[1]);
            Assert.Equal("Alarm", battery.TypeName);
            Assert.Equal(time, battery.Get<BasicValue>("Time").Value);
            Assert.Equal("BatteryLow", battery.Get<BasicValue>("Status").Value);
            Assert.Equal("NotCaseOpen", caseOpen.Get<BasicValue>("Status").Value);
        }

        [Fact]
        public void CR247_ALogFileWhoseNameCarriesNoSequenceNumberIsPassedOver()
        {
            DateTime time = new DateTime(2024, 3, 7, 10, 30, 0);
            File.WriteAllBytes(Path.Combine(drive, "LOG", "log(3 0).dat"),
                Riff("LOG ", "alma", AlarmChange(time, AlarmTypeBits.BatteryLow, AlarmTypeBits.BatteryLow)));
            // The content is not RIFF. The download must still succeed with the valid file alone.
            File.WriteAllBytes(Path.Combine(drive, "LOG", "log(3 x).dat"), Encoding.ASCII.GetBytes("not a log"));

            DownloadCompletedEventArgs result = DownloadAlarms();

            Assert.True(result.Successful);
            BasicMeasurement alarm = Assert.IsType<BasicMeasurement>(Assert.Single(result.Measurements));
            Assert.Equal("BatteryLow", alarm.Get<BasicValue>("Status").Value);
        }
    }
}
