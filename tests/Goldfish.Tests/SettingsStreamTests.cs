using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.Betta.GFData;
using L = SolvoZo.Goldfish.Languages.Language;
using Xunit;

namespace Goldfish.Tests
{
    public class SettingsStreamTests
    {
        private static byte[] Chunk(string name, byte[] data)
        {
            List<byte> chunk = new List<byte>(Encoding.ASCII.GetBytes(name));
            chunk.AddRange(BitConverter.GetBytes((uint)data.Length));
            chunk.AddRange(data);
            if (data.Length % 2 == 1)
            {
                chunk.Add(0);
            }
            return chunk.ToArray();
        }

        private static byte[] Block(params byte[][] chunks)
        {
            List<byte> body = new List<byte>(Encoding.ASCII.GetBytes("SET "));
            foreach (byte[] chunk in chunks)
            {
                body.AddRange(chunk);
            }
            List<byte> block = new List<byte>(Encoding.ASCII.GetBytes("RIFF"));
            block.AddRange(BitConverter.GetBytes((uint)body.Count));
            block.AddRange(body);
            return block.ToArray();
        }

        [Fact]
        public void SettingsBlock_ReadsChangesAndWritesBackItsRecords()
        {
            // id c: serial (16), board revision (8), firmware 2.5.300, cpu id (16), SHARC build 7, backup build 8, minimum 0.
            List<byte> id = new List<byte>();
            id.AddRange(Encoding.ASCII.GetBytes("G123456".PadRight(16, '\0')));
            id.AddRange(Encoding.ASCII.GetBytes("RevB".PadRight(8, '\0')));
            foreach (ushort n in new ushort[] { 2, 5, 300 }) id.AddRange(BitConverter.GetBytes(n));
            id.AddRange(Enumerable.Range(1, 16).Select(x => (byte)x));
            foreach (ushort n in new ushort[] { 7, 8, 0 }) id.AddRange(BitConverter.GetBytes(n));
            List<byte> cal = new List<byte>();
            cal.AddRange(BitConverter.GetBytes(0u));
            cal.AddRange(BitConverter.GetBytes(0u));
            foreach (float f in new[] { 94f, 1f, -26f }) cal.AddRange(BitConverter.GetBytes(f));
            byte[] unknown = { 9, 8, 7 };
            byte[] data = Block(Chunk("id c", id.ToArray()), Chunk("cala", cal.ToArray()), Chunk("zzqa", unknown));

            using (SettingsStream settings = new SettingsStream(new MemoryStream(data, true)))
            {
                Assert.Equal("G123456", settings.Instrument.serial);
                IdCChunk idc = Assert.IsType<IdCChunk>(settings.Chunks["id"]);
                Assert.Equal(new Version(2, 5, 7), idc.SharcFirmwareVersion);
                Assert.Equal("0102030405060708090A0B0C0D0E0F10", idc.CpuId);
                Assert.True(settings.Chunks.ContainsKey("id "));
                ((CalAChunk)settings.Chunks["cal"]).expectedCalLevel = 114f;
                settings.Flush();
            }

            using (SettingsStream again = new SettingsStream(new MemoryStream(data, false)))
            {
                Assert.Equal(114f, ((CalAChunk)again.Chunks["cal"]).expectedCalLevel);
                Assert.Equal(-26f, ((CalAChunk)again.Chunks["cal"]).micSensitivity);
                Assert.Equal(unknown, (byte[])again.Chunks["zzq"]);
                Assert.Equal(new Version(2, 5, 300), again.Instrument.FirmwareVersion);
            }
        }

        [Fact]
        public void SettingsBlock_WithoutItsHeaderIsRefused()
        {
            Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(Encoding.ASCII.GetBytes("RIFF\u0004\0\0\0WAVE"))));
        }

        /// <summary>
        /// The CR:100 page's lists read as its Save writes their indexes to the settings chunks:
        /// the timer list as a "tmr" C chunk (Load takes out "10 minutes") and as an older chunk
        /// (Load takes out Custom), the audio qualities of firmware up to 5.0 (Load takes out
        /// HighQuality; Save reads the second as High), the trigger buffers and the Trojan's
        /// longest audio.
        /// </summary>
        [Fact]
        public void CR100Settings_ListsReadAsSaveWritesTheirIndexes()
        {
            // (CR100Settings is a WPF control, which the tests do not compile against)
            Func<string, object[], string[]> entries = (name, args) => (string[])typeof(SolvoZo.Betta.Instrument.CR800C).Assembly.GetType("SolvoZo.Betta.Instrument.CR100Settings")
                .GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, args);
            Func<string, object, string> f = (format, value) => string.Format(format, value);
            List<string> timer = entries("TimerEntries", null).ToList();
            Assert.Equal(timer.Count, timer.Distinct().Count());
            Assert.True(timer.Remove(f(L.XMinutes, 10)));
            Assert.Equal(new[] { f(L.XMinute, 1), f(L.XSecond, 1), f(L.XMinutes, 5), f(L.XMinutes, 15), f(L.XMinutes, 30), f(L.XHour, 1), L.DayEveningNight, L.Custom }, timer);
            timer = entries("TimerEntries", null).ToList();
            Assert.True(timer.Remove(L.Custom));
            Assert.Equal(new[] { f(L.XMinute, 1), f(L.XSecond, 1), f(L.XMinutes, 5), f(L.XMinutes, 10), f(L.XMinutes, 15), f(L.XMinutes, 30), f(L.XHour, 1), L.DayEveningNight }, timer);

            List<string> quality = entries("AudioQualityEntries", null).ToList();
            Assert.True(quality.Remove(L.HighQuality));
            Assert.Equal(new[] { L.StandardQuality, L.StudioQuality }, quality);

            Assert.Equal(new[] { L.Off, f(L.XSeconds, 5), f(L.XSeconds, 10), f(L.XSeconds, 20), f(L.XSeconds, 30) }, entries("TriggerEntries", new object[] { false }));
            Assert.Equal(f(L.XSeconds, 60), entries("TriggerEntries", new object[] { true })[5]);
            Assert.Equal(new[] { 120, 300, 600, 1800, 3600, 7200, 10800, 14400 }.Select(s => s < 3600 ? f(L.XMinutes, s / 60) : f(s == 3600 ? L.XHour : L.XHours, s / 3600)),
                entries("MaxAudioTrojanEntries", null));
        }

        /// <summary>
        /// The CR:100 page's Ln data type and noise-nuisance timer ("Tmr", a C chunk) through the
        /// settings block: each list entry put in the chunks as Save puts it (Enum.Parse of the
        /// data type's text; the interval of the timer's index, the four DEN times preset) is
        /// read back as Load selects it (by the type's name; by the case of the index).
        /// </summary>
        [Fact]
        public void CR100Settings_LnDataTypeAndNNTimer_AreLoadedAsSaved()
        {
            // By the index of the C chunk's timer list: the interval Save writes, the case Load selects the index by.
            TimerInterval[] saved = { TimerInterval.OneMinute, TimerInterval.OneSecond, TimerInterval.FiveMinute, TimerInterval.FifteenMinute, TimerInterval.ThirtyMinute, TimerInterval.OneHour, TimerInterval.User, TimerInterval.TenSeconds };
            TimerInterval[] loaded = { TimerInterval.Leq1Second, TimerInterval.Leq5Seconds, TimerInterval.Leq1minutes, TimerInterval.Leq5minutes, TimerInterval.Leq10minutes, TimerInterval.Leq15minutes, TimerInterval.Leq30minutes, TimerInterval.Custom };
            // cmbLnDataType's entries.
            string[] dataTypes = { "DATA", "EQUIVALENT" };
            for (int i = 0; i < saved.Length; i++)
            {
                MemoryStream block = new MemoryStream();
                byte[] data = Block(Chunk("ln a", ChunkReader.ToBytes(new LnAChunk())), Chunk("Tmrc", ChunkReader.ToBytes(new TmrCChunk())));
                block.Write(data, 0, data.Length);
                using (SettingsStream settings = new SettingsStream(block))
                {
                    ((LnAChunk)settings.Chunks["ln "]).eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), dataTypes[i % 2]);
                    TmrAChunk timer = (TmrAChunk)settings.Chunks["Tmr"];
                    timer.Interval = saved[i];
                    for (int d = 0; d < 4; d++)
                        timer.DayEveNightTimes[d] = 24 * 3600 + 1;
                    settings.Flush();
                }
                using (SettingsStream again = new SettingsStream(new MemoryStream(block.ToArray())))
                {
                    Assert.Equal(dataTypes[i % 2], ((LnAChunk)again.Chunks["ln "]).eDataType.ToString());
                    TmrCChunk timer = Assert.IsType<TmrCChunk>(again.Chunks["Tmr"]);
                    Assert.Equal(i, Array.IndexOf(loaded, timer.Interval));
                    Assert.Equal(24u * 3600 + 1, timer.DayEveNightTimes[3]);
                }
            }
        }
    }
}
