using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.Betta.GFData;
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
    }
}
