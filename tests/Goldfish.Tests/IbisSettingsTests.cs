using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Instrument;
using SolvoZo.Ibis.Data;
using Xunit;

namespace Goldfish.Tests
{
    public class IbisSettingsTests
    {
        /// <summary>
        /// A chunk is a four-letter name, a uint size (machine byte order) and a zero body. An odd
        /// size is padded to even: size 3 writes 4 body bytes but keeps 3 in the size field.
        /// </summary>
        private static byte[] Chunk(string name, int size)
        {
            List<byte> chunk = new List<byte>(Encoding.ASCII.GetBytes(name));
            chunk.AddRange(BitConverter.GetBytes((uint)size));
            chunk.AddRange(new byte[size + size % 2]);
            return chunk.ToArray();
        }

        private static byte[] Block(params byte[][] chunks)
        {
            // The body starts with the form type "SET ", and the RIFF size counts it: "SET " plus
            // one 8-byte chunk gives a size of 4 + 8 + 8 = 20.
            List<byte> body = new List<byte>(Encoding.ASCII.GetBytes("SET "));
            foreach (byte[] chunk in chunks)
                body.AddRange(chunk);
            List<byte> block = new List<byte>(Encoding.ASCII.GetBytes("RIFF"));
            block.AddRange(BitConverter.GetBytes((uint)body.Count));
            block.AddRange(body);
            return block.ToArray();
        }

        [Fact]
        public void QuickSettings_AppliedPresetIsWrittenAndReadBackAsThatPreset()
        {
            int intSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntAChunk));
            int peakSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PeakAChunk));
            // Sizes are taken from the marshalled structs so each body fits its struct exactly.
            // zzza is a kind the reader leaves as raw bytes, and its odd size checks the padding.
            // The chunks are keyed without their last letter (in1a is read as in1).
            byte[] data = Block(Chunk("in1a", intSize), Chunk("in2a", intSize), Chunk("in3a", intSize), Chunk("in4a", intSize),
                Chunk("pk1a", peakSize), Chunk("gena", System.Runtime.InteropServices.Marshal.SizeOf(typeof(GenAChunk))),
                Chunk("wnda", 30), Chunk("zzza", 3));

            // The stream writes into data itself. The read-only stream below reads the same array,
            // so Apply's changes must be in it once this one is disposed.
            using (SettingsStream settings = new SettingsStream(new MemoryStream(data, true)))
            {
                IbisQuickSettings.Apply("OSHA", settings);
            }

            using (SettingsStream again = new SettingsStream(new MemoryStream(data, false)))
            {
                Assert.Equal("OSHA", IbisQuickSettings.Reverse(again));
                IntAChunk in1 = (IntAChunk)again.Chunks["in1"];
                Assert.Equal("OSHA HC", in1.ChannelName);
                Assert.Equal(TimeHistoryRate.OneSecond, in1.timeHistoryRate);
                Assert.Equal("LASMax", in1.SPLTypeString);
                Assert.False(((IntAChunk)again.Chunks["in4"]).IsEnabled);
                Assert.Equal(FrequencyWeighting.Z, ((PeakAChunk)again.Chunks["pk1"]).FreqWeighting);
                Assert.Equal(100, ((GenAChunk)again.Chunks["gen"]).DoseWarningLevel);
                WndAChunk wnd = (WndAChunk)again.Chunks["wnd"];
                Assert.Equal(new[] { PageValueType.LEdB, PageValueType.Dose }, wnd.pageSettings[3].Values);
                Assert.False(wnd.pageSettings[4].IsEnabled);
                Assert.Equal(new byte[3], (byte[])again.Chunks["zzz"]);
            }
        }

        [Fact]
        public void WeeklyTimer_TasksAndDaysAreWrittenAndReadBack()
        {
            // 2 bytes, then 24 slots of 5 bytes. GetTasks(false) returns all 24 slots,
            // GetTasks(true) only the two set.
            byte[] data = Block(Chunk("tima", 2 + 24 * 5));
            using (SettingsStream settings = new SettingsStream(new MemoryStream(data, true)))
            {
                TimAChunk tim = (TimAChunk)settings.Chunks["tim"];
                tim.TimersEnabled = true;
                tim.Tuesday = true;
                tim.Sunday = true;
                tim.SetTasks(new List<ScheduledTask>
                {
                    new ScheduledTask() { Command = ScheduledTaskType.Start, TimeStamp = TimeSpan.FromHours(22) },
                    new ScheduledTask() { Command = ScheduledTaskType.Stop, TimeStamp = TimeSpan.FromHours(26) },
                });
                // Put back into Chunks before Flush writes the block.
                settings.Chunks["tim"] = tim;
                settings.Flush();
            }

            using (SettingsStream again = new SettingsStream(new MemoryStream(data, false)))
            {
                TimAChunk tim = (TimAChunk)again.Chunks["tim"];
                Assert.True(tim.TimersEnabled && tim.Tuesday && tim.Sunday);
                Assert.False(tim.Monday);
                IList<ScheduledTask> tasks = tim.GetTasks(true);
                Assert.Equal(2, tasks.Count);
                Assert.Equal(ScheduledTaskType.Stop, tasks[1].Command);
                Assert.Equal(TimeSpan.FromHours(26), tasks[1].TimeStamp);
                Assert.Equal(24, tim.GetTasks(false).Count);
            }
        }

        [Fact]
        public void SettingsBlock_WithAChunkPastItsEndIsRefused()
        {
            byte[] data = Block(Chunk("in1a", 8));
            // Offset 16 is in1a's size field, after "RIFF" (4), the block size (4), "SET " (4) and
            // the name (4). A size of 200 reaches past the 8 body bytes.
            BitConverter.GetBytes(200u).CopyTo(data, 16);
            IOException error = Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(data)));
            Assert.Contains("in1a", error.Message);
        }
    }
}
