using System;
using System.IO;
using System.Text;
using SolvoZo.Betta.GFData;
using Xunit;

namespace Goldfish.Tests
{
    public class InstrumentModelTests
    {
        // One chunk as the instrument writes it: 4-character name, UInt32 size, data.
        private static byte[] Chunk(string name, Action<BinaryWriter> write)
        {
            MemoryStream data = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(data, Encoding.ASCII, true))
                write(w);
            return Chunk(name, data.ToArray());
        }

        private static byte[] Chunk(string name, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes(name));
                w.Write((uint)data.Length);
                w.Write(data);
            }
            return ms.ToArray();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts)
                ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        private static void Floats(BinaryWriter w, int count, float first)
        {
            for (int i = 0; i < count; i++)
                w.Write(first + i);
        }

        [Fact]
        public void DownloadedOverviewRecord_ParsesIntoItsTypedChunks()
        {
            DateTime start = new DateTime(2024, 5, 6, 7, 8, 9);
            byte[] seq = Chunk("seqc", w =>
            {
                w.Write((uint)(start - new DateTime(1970, 1, 1)).TotalSeconds);
                w.Write(3600u);        // duration
                w.Write(42u);          // sequence number
                w.Write(0u);           // sub number
                w.Write(SeqAChunk.FILE_STATUS_OK);
                w.Write(3000u);        // integration duration (B)
                w.Write((ushort)17);   // measurement number (C)
            });
            byte[] spo = Chunk("spob", w => { Floats(w, 18, 60f); w.Write((byte)1); });
            byte[] lno = Chunk("lnob", w => Floats(w, 28, 30f));
            byte[] lqo = Chunk("lqoc", w =>
            {
                w.Write(71.5f); w.Write(72.5f); w.Write(73.5f); w.Write(80f); w.Write(81f);
                w.Write(12u); w.Write(0u);
                w.Write(74f);
                w.Write(75f); w.Write(76f); w.Write(77f); w.Write(78f);
            });
            byte[] tag = Chunk("taga", w => w.Write(TagAChunk.FLAG_FINISHED | TagAChunk.FLAG_AUDIO));
            byte[] wet = Chunk("weta", w =>
            {
                w.Write((ushort)250); w.Write((ushort)180); w.Write((short)-35); w.Write((ushort)655); w.Write((ushort)10132); w.Write((ushort)0);
                w.Write((ushort)100); w.Write((ushort)400); w.Write((short)-50); w.Write((short)12); w.Write((ushort)10100); w.Write((ushort)10150); w.Write((ushort)500); w.Write((ushort)700);
            });
            byte[] unknown = Chunk("zzza", new byte[] { 1, 2, 3 });

            byte[] ovr = Chunk("ovra", Concat(seq, spo, lno, lqo, tag, wet, unknown));
            OvrAChunk record = (OvrAChunk)ChunkReader.Read("ovra", ReadData(ovr));

            SeqCChunk sequence = Assert.IsType<SeqCChunk>(record.Sequence);
            Assert.Equal(start, sequence.StartTime);
            Assert.Equal(3600u, sequence.duration);
            Assert.Equal(42u, sequence.sequenceNumber);
            Assert.True(sequence.FileOK);
            Assert.False(sequence.FileAborted);
            Assert.Equal(3000u, sequence.IntegrationDuration);
            Assert.Equal(17, sequence.MeasurementNumber);

            SpOBChunk spl = Assert.IsType<SpOBChunk>(record.Chunks["spo"]);
            Assert.Equal(60f, spl.lAFMax);
            Assert.Equal(68f, spl.lZIMax);
            Assert.Equal(69f, spl.lAFMin);
            Assert.True(spl.Overload);

            LnOBChunk ln = Assert.IsType<LnOBChunk>(record.Chunks["lno"]);
            Assert.Equal(new[] { 30f, 31f, 32f, 33f, 34f, 35f, 36f }, ln.Set1Fixed);
            Assert.Equal(50f, ln.Set2Fixed[6]);
            Assert.Equal(51f, ln.Set2Custom[0]);

            LqOCChunk leq = Assert.IsType<LqOCChunk>(record.Chunks["lqo"]);
            Assert.Equal(71.5f, leq.lAeq1);
            Assert.Equal(81f, leq.leq3);
            Assert.Equal(12, leq.MaxCount2);
            Assert.Equal(74f, leq.lAeqI);
            Assert.Equal(78f, leq.lATM5Feq);

            TagAChunk flags = Assert.IsType<TagAChunk>(record.Chunks["tag"]);
            Assert.True(flags.IsMeasurementFinished);
            Assert.True(flags.IsMeasurementAudio);
            Assert.False(flags.IsVoiceTag);

            WetAChunk weather = Assert.IsType<WetAChunk>(record.Chunks["wet"]);
            Assert.Equal(-35, weather.basic.wTemperature);
            Assert.Equal(10132, weather.basic.wPressure);
            Assert.Equal(12, weather.minmax.wTemperatureHigh);
            Assert.Equal(700, weather.minmax.wHumidityHigh);

            // A chunk the program does not know is kept as it came.
            Assert.Equal(new byte[] { 1, 2, 3 }, record.Chunks["zzz"]);
        }

        private static byte[] ReadData(byte[] chunk)
        {
            byte[] data = new byte[chunk.Length - 8];
            Array.Copy(chunk, 8, data, 0, data.Length);
            return data;
        }

        [Fact]
        public void BrokenRecords_AreRejected()
        {
            // A record of the wrong size for its version.
            byte[] shortCal = Chunk("cala", w => { w.Write(0u); w.Write(0u); w.Write(94f); });
            Assert.Throws<IOException>(() => ChunkReader.ReadChunks(shortCal));

            // A size running past the end of the data.
            byte[] truncated = Chunk("pkoa", w => { w.Write(90f); w.Write(91f); });
            Array.Resize(ref truncated, truncated.Length - 1);
            Assert.Throws<IOException>(() => ChunkReader.ReadChunks(truncated));

            // A measurement record must carry its sequence.
            byte[] noSequence = Chunk("pkoa", w => { w.Write(90f); w.Write(91f); });
            Assert.Throws<IOException>(() => ChunkReader.Read("ovra", noSequence));
        }
    }
}
