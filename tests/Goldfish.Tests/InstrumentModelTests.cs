using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.GFData;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// Builds records byte by byte in the layout the instrument writes, so each test fixes the
    /// field order and widths the readers expect.
    /// </summary>
    public class InstrumentModelTests
    {
        // One chunk as the instrument writes it: 4-character name, UInt32 size, data.
        private static byte[] Chunk(string name, Action<BinaryWriter> write)
        {
            // Disposing the writer flushes it before the bytes are taken; the stream is left open
            // so ToArray still reads it.
            MemoryStream data = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(data, Encoding.ASCII, true))
                write(w);
            return Chunk(name, data.ToArray());
        }

        /// <summary>
        /// The header is 8 bytes: the name's ASCII bytes, then the data length as a little-endian
        /// UInt32 that excludes the header. The name is written as given, so it must be exactly 4
        /// ASCII characters or every later offset shifts.
        /// </summary>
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

        /// <summary>
        /// Writes count consecutive floats first, first + 1, and so on. Floats(w, 3, 60f) gives 60,
        /// 61, 62, so a field's position reads straight off its value.
        /// </summary>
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
                // Whole seconds since 1970 in a UInt32. The assert compares this with StartTime,
                // so the reader counts from the same epoch with no time-zone shift.
                w.Write((uint)(start - new DateTime(1970, 1, 1)).TotalSeconds);
                w.Write(3600u);        // duration
                w.Write(42u);          // sequence number
                w.Write(0u);           // sub number
                w.Write(SeqAChunk.FILE_STATUS_OK);
                w.Write(3000u);        // integration duration (B)
                w.Write((ushort)17);   // measurement number (C)
            });
            // 18 floats 60..77, then the overload byte. lAFMax is the first (60), lZIMax the ninth
            // (68) and lAFMin the tenth (69).
            byte[] spo = Chunk("spob", w => { Floats(w, 18, 60f); w.Write((byte)1); });
            // 28 floats 30..57 as four blocks of 7: set 1 fixed 30–36, set 1 custom 37–43, set 2
            // fixed 44–50, set 2 custom 51–57. The asserts on 50 and 51 pin the block boundaries.
            byte[] lno = Chunk("lnob", w => Floats(w, 28, 30f));
            byte[] lqo = Chunk("lqoc", w =>
            {
                // Five floats, then two UInt32 (MaxCount2 is the first, 12), then lAeqI and four
                // more floats ending with lATM5Feq.
                w.Write(71.5f); w.Write(72.5f); w.Write(73.5f); w.Write(80f); w.Write(81f);
                w.Write(12u); w.Write(0u);
                w.Write(74f);
                w.Write(75f); w.Write(76f); w.Write(77f); w.Write(78f);
            });
            byte[] tag = Chunk("taga", w => w.Write(TagAChunk.FLAG_FINISHED | TagAChunk.FLAG_AUDIO));
            byte[] wet = Chunk("weta", w =>
            {
                // The first 12 bytes are the basic block and the next 16 the min/max block.
                // Temperatures are signed 16-bit, so -35 and -50 read back as written.
                w.Write((ushort)250); w.Write((ushort)180); w.Write((short)-35); w.Write((ushort)655); w.Write((ushort)10132); w.Write((ushort)0);
                w.Write((ushort)100); w.Write((ushort)400); w.Write((short)-50); w.Write((short)12); w.Write((ushort)10100); w.Write((ushort)10150); w.Write((ushort)500); w.Write((ushort)700);
            });
            // Latitude and longitude are in units of 1e-7 degrees (515072000 → 51.5072, -1275000 →
            // -0.1275), altitude in hundredths (3550 → 35.5) and HDOP in tenths (12 → 1.2).
            byte[] pos = Chunk("posa", w => { w.Write(515072000); w.Write(-1275000); w.Write(3550); w.Write((ushort)12); });
            // A name no reader knows; its data must survive as raw bytes.
            byte[] unknown = Chunk("zzza", new byte[] { 1, 2, 3 });

            // A record's data is its sub-chunks back to back. ChunkReader.Read takes the name
            // separately, so ReadData strips the outer 8-byte header.
            byte[] ovr = Chunk("ovra", Concat(seq, spo, lno, lqo, tag, wet, pos, unknown));
            OvrAChunk record = (OvrAChunk)ChunkReader.Read("ovra", ReadData(ovr));

            // Sub-chunks are keyed by their first three characters. The fourth, the version
            // letter, picks the type: seqc gives SeqCChunk and spob gives SpOBChunk.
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

            SolvoZo.Betta.Data.GpsPosition position = Assert.IsType<PosAChunk>(record.Chunks["pos"]).Position;
            Assert.Equal(51.5072m, position.Latitude);
            Assert.Equal(-0.1275m, position.Longitude);
            Assert.Equal(35.5m, position.Altitude);
            Assert.Equal(1.2f, position.HorizontalDop);

            // A chunk the program does not know is kept as it came.
            Assert.Equal(new byte[] { 1, 2, 3 }, record.Chunks["zzz"]);
        }

        /// <summary>
        /// Drops the 8-byte header (4 name bytes, 4 size bytes). A chunk shorter than 8 bytes makes
        /// the length negative and throws.
        /// </summary>
        private static byte[] ReadData(byte[] chunk)
        {
            byte[] data = new byte[chunk.Length - 8];
            Array.Copy(chunk, 8, data, 0, data.Length);
            return data;
        }

        // An Ln setting: data type, frequency and time weighting, storage interval (ms), custom percentiles.
        private static byte[] LnSetting(string name, LNDataType type, FrequencyWeighting frequency, TimeWeighting time, float interval, params float[] custom)
        {
            return Chunk(name, w =>
            {
                // Type as one byte, the two weightings as Int32, the interval as a float, then
                // always 7 custom percentile floats. Unset slots are written as 0, and values past
                // the seventh are dropped.
                w.Write((byte)type); w.Write((int)frequency); w.Write((int)time); w.Write(interval);
                for (int i = 0; i < 7; i++)
                    w.Write(i < custom.Length ? custom[i] : 0f);
            });
        }

        [Fact]
        public void OverviewSettingsRecord_GivesTheSettingsTheMeasurementsAreStoredWith()
        {
            // The name's third character is a space, so this setting is keyed "ln ".
            byte[] ln = LnSetting("ln a", LNDataType.DATA, FrequencyWeighting.A, TimeWeighting.Fast, 100f, 33.3f, 12f);
            byte[] ln2 = LnSetting("ln2a", LNDataType.EQUIVALENT, FrequencyWeighting.C, TimeWeighting.Slow, 1000f, 33.3f, 12f);
            byte[] it2 = Chunk("it2a", w =>
            {
                // The name field is a fixed 16 bytes, zero-padded after the text.
                byte[] name = new byte[16];
                Encoding.ASCII.GetBytes("ISO").CopyTo(name, 0);
                w.Write(name); w.Write((int)ExchangeRate.Three_dB); w.Write((byte)IntegratorTimeWeighting.FLAG_LAF); w.Write((int)FrequencyWeighting.A);
                // These fields are those of ISO_LAEQ. Assert.Same below needs the shared
                // predefined instance, not an equal copy.
                w.Write(0f); w.Write(85f); w.Write(28800u); w.Write(87f); w.Write((byte)IntegratorTimeWeighting.FLAG_LAS);
            });
            // 900 s and 3600 s give the "15min" and "1h" display names. The last byte, 1, sets
            // IgnorePause and leaves StopWhenPaused false.
            byte[] mov = Chunk("movb", w => { w.Write(900u); w.Write(3600u); w.Write((int)FrequencyWeighting.A); w.Write((byte)1); });
            // The method byte, then the five UInt16 values T1..T5 in the order ToString lists
            // them.
            byte[] ton = Chunk("tona", w => { w.Write((byte)ToneDetectionMethod.Improved); foreach (ushort t in new ushort[] { 18, 15, 8, 5, 5 }) w.Write(t); });

            // Read takes the data without the outer header; the settings record's children follow
            // one another directly.
            OvsAChunk record = Assert.IsType<OvsAChunk>(ChunkReader.Read("ovsa", Concat(ln, ln2, it2, mov, ton)));

            // Keys match with or without their trailing space.
            Assert.Same(record.Chunks["ln "], record.Chunks["ln"]);
            LnAChunk set1 = Assert.IsType<LnAChunk>(record.Chunks["ln "]);
            LnAChunk set2 = Assert.IsType<LnAChunk>(record.Chunks["ln2"]);
            Assert.Equal("LAF", set1.GetLnTypeString());
            Assert.Equal("LCeq", set2.GetLnTypeString());
            Assert.Equal("LZF", set1.GetThirdOctLnTypeString());
            // ToArray gives all 7 slots, the zero padding included.
            Assert.Equal(new[] { 33.3f, 12f, 0f, 0f, 0f, 0f, 0f }, set1.ToArray());
            Assert.Equal(100f, set1.StorageInterval);
            // CustomLnCount is one past the last usable custom slot, so writing there throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => set1[set1.CustomLnCount] = 1f);

            // Taken another way: neither the same setting nor the same fixed percentiles.
            Assert.False(set2.Equals(set1));
            Assert.False(set2.AreSettingsIdentical(set1));
            // Taken the same way but more often: the fixed percentiles are the same values.
            LnAChunk faster = ChunkReader.FromBytes<LnAChunk>(ReadData(LnSetting("ln a", LNDataType.DATA, FrequencyWeighting.A, TimeWeighting.Fast, 50f, 33.3f, 12f)));
            Assert.True(faster.AreSettingsIdentical(set1));
            Assert.False(faster.Equals(set1));

            // A user integrator with the settings of a predefined one is that one.
            IntUserA integrator = Assert.IsType<IntUserA>(record.Chunks["it2"]);
            Assert.Same(Integrator.ISO_LAEQ, integrator.ToIntegratorObject());
            Assert.Equal(IntegratorTimeWeighting.FLAG_LAS, integrator.maxFlagTimeWeighting);
            Assert.Equal(87f, integrator.maxFlag);

            MovBChunk movingAverage = Assert.IsType<MovBChunk>(record.Chunks["mov"]);
            Assert.Equal("LAeq,15min", movingAverage.LeqT1DisplayName);
            Assert.Equal("LAeq,1h", movingAverage.LeqT2DisplayName);
            Assert.True(movingAverage.IgnorePause);
            Assert.False(movingAverage.StopWhenPaused);

            Assert.Equal("Method=Improved;T1=18;T2=15;T3=8;T4=5;T5=5", record.Chunks["ton"].ToString());
        }

        [Fact]
        public void TriggerSettings_WrittenBackAndReadAgain_KeepTheirRules()
        {
            // A trigger as the instrument keeps it: name, flags (enabled, record audio), sustain,
            // events per timer, tolerance, number of rules.
            byte[] et1 = Chunk("et1a", w =>
            {
                byte[] name = new byte[16];
                Encoding.ASCII.GetBytes("Loud").CopyTo(name, 0);
                // A 16-byte name, flags 0x03 (enabled and record audio, no SMS), then four UInt16:
                // sustain 5, events per timer 3, tolerance 0, rules 2.
                w.Write(name); w.Write((byte)0x03); w.Write((ushort)5); w.Write((ushort)3); w.Write((ushort)0); w.Write((ushort)2);
            });
            ETAChunk trigger = Assert.IsType<ETAChunk>(ChunkReader.Read("et1a", ReadData(et1)));
            Assert.Equal("Loud", trigger.Name);
            Assert.True(trigger.Enabled);
            Assert.True(trigger.RecordAudio);
            Assert.False(trigger.SendSMS);
            Assert.True(trigger.IsInUse);
            // IsInUse follows RuleCount: with 2 rules it is in use, with 0 it is not.
            trigger.RuleCount = 0;
            Assert.False(trigger.IsInUse);
            // A default ETBChunk written out and read back under the name "etcb" comes back as an
            // ETBChunk.
            Assert.IsType<ETBChunk>(ChunkReader.Read("etcb", ReadData(Chunk("etcb", ChunkReader.ToBytes(new ETBChunk())))));

            TriggerRule level = new TriggerRule { Type = RuleType.Level, Data = RuleData.NONE, Invert = true, Param2 = 125 };
            level.SetThreshold1(85.26f, ThresholdCondition.ABOVE);
            TriggerRule dose = new TriggerRule { Type = RuleType.Dose };
            dose.SetDoseAndSteps(100, 25);

            // The block always holds 32 rules. Only slots 0 and 20 are set here, and index 32 is
            // out of range.
            TgRBChunk rules = new TgRBChunk();
            rules[0] = level;
            rules[20] = dose;
            TgRBChunk read = Assert.IsType<TgRBChunk>(ChunkReader.Read("tgrb", ChunkReader.ToBytes(rules)));
            Assert.Equal(32, read.Count);
            Assert.Throws<IndexOutOfRangeException>(() => read[read.Count]);

            float threshold;
            ThresholdCondition condition;
            read[0].GetThreshold1(out threshold, out condition);
            Assert.Equal(85.3f, threshold);               // kept in tenths of a dB
            Assert.Equal(ThresholdCondition.ABOVE, condition);
            Assert.True(read[0].Invert);
            Assert.Equal(125, read[0].Param2);

            // An unset threshold leaves what the caller had.
            float threshold2 = 1f;
            ThresholdCondition condition2 = ThresholdCondition.RisingAbove;
            // The rule has no second threshold, so both ref arguments must come back untouched.
            read[0].GetThreshold2(ref threshold2, ref condition2);
            Assert.Equal(1f, threshold2);
            Assert.Equal(ThresholdCondition.RisingAbove, condition2);

            int doseTarget = 0, stepPercent = 0;
            read[20].GetDoseAndSteps(ref doseTarget, ref stepPercent);
            Assert.Equal(RuleType.Dose, read[20].Type);
            Assert.Equal(100, doseTarget);
            Assert.Equal(25, stepPercent);
        }

        [Fact]
        public void OverviewFile_GivesItsRecordsInFileOrder()
        {
            // The calibration record is five fields (20 bytes); expectedCalLevel is the third, 94.
            byte[] settings = Chunk("ovsa", Concat(Chunk("cala", w => { w.Write(0u); w.Write(0u); w.Write(94f); w.Write(1f); w.Write(-26f); })));
            // The "a" sequence version: five fields, without the integration duration and
            // measurement number of seqc.
            byte[] seq = Chunk("seqa", w => { w.Write(1600000000u); w.Write(60u); w.Write(7u); w.Write(0u); w.Write(SeqAChunk.FILE_STATUS_OK); });
            byte[] measurement = Chunk("ovra", Concat(seq, Chunk("pkoa", w => { w.Write(120f); w.Write(121f); })));
            // The RIFF size counts the form type and chunks but not the 8-byte "RIFF" + size
            // header.
            byte[] riff = Concat(Encoding.ASCII.GetBytes("OVER"), settings, measurement, measurement);
            // The temporary file is deleted in finally, so a failed assert does not leave it
            // behind.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)riff.Length), riff));
                using (OverviewStream overview = new OverviewStream(file, FileAccess.Read))
                {
                    // The version letter of the records, here "a" from ovsa and ovra.
                    Assert.Equal("a", overview.DataChunkVersion);
                    List<object> records = overview.Content;
                    Assert.Equal(3, records.Count);
                    Assert.Equal(94f, ((CalAChunk)Assert.IsType<OvsAChunk>(records[0]).Chunks["cal"]).expectedCalLevel);
                    OvrAChunk first = Assert.IsType<OvrAChunk>(records[1]);
                    Assert.Equal(7u, first.Sequence.sequenceNumber);
                    Assert.Equal(60u, first.Sequence.duration);
                    Assert.Equal(121f, ((PkOAChunk)first.Chunks["pko"]).lZPeak);
                    Assert.IsType<OvrAChunk>(records[2]);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void InstrumentRecords_AreReadAsTheVersionTheirNameGives()
        {
            // Four bytes: sComs0, sComs1, the AC output flags, then sComs4. 0x05 sets ACOutOn and
            // ACOutLowLevels but not ACOutPlus20.
            byte[] io = Chunk("io e", w => { w.Write((byte)SerialModule.Modem); w.Write((byte)SerialModule.None); w.Write((byte)0x05); w.Write((byte)SerialModule.Modem); });
            byte[] sys = Chunk("sysb", w =>
            {
                foreach (string text in new[] { "CR:171", "Site A" })
                {
                    // The type name is 16 bytes and the description 64, both zero-padded.
                    byte[] field = new byte[text == "Site A" ? 64 : 16];
                    Encoding.ASCII.GetBytes(text).CopyTo(field, 0);
                    w.Write(field);
                }
                // 64 bytes of zeros, then 16 UInt16 values 1..16. The partition sizes are the
                // first 8 (first is 1) and the file sizes the next 8 (first is 9).
                w.Write(new byte[4 * 16]);
                for (int i = 0; i < 16; i++)
                    w.Write((ushort)(i + 1));
            });
            OvsAChunk record = Assert.IsType<OvsAChunk>(ChunkReader.Read("ovsa", Concat(io, sys)));

            IOEChunk ports = Assert.IsType<IOEChunk>(record.Chunks["io"]);
            Assert.Equal(SerialModule.Modem, ports.sComs0);
            Assert.True(ports.ACOutOn);
            Assert.False(ports.ACOutPlus20);
            Assert.True(ports.ACOutLowLevels);
            Assert.Equal(SerialModule.Modem, ports.sComs4);

            // The "b" record is read as SysBChunk and still fits a SysAChunk variable.
            SysAChunk instrument = Assert.IsType<SysBChunk>(record.Chunks["sys"]);
            Assert.Equal("CR:171", instrument.typeName);
            Assert.Equal("Site A", instrument.description);
            Assert.Equal(1, instrument.fsPartitionSize[0]);
            Assert.Equal(9, instrument.fsFileSize[0]);

            // The automatic calibration times go back into the record the instrument reads.
            ApcAChunk calibrations = new ApcAChunk();
            // Only one time is given.
            calibrations.CalibrationTime = new[] { new TimeSpan(6, 30, 0) };
            TimeSpan[] times = ChunkReader.FromBytes<ApcAChunk>(ChunkReader.ToBytes(calibrations)).CalibrationTime;
            Assert.Equal(new TimeSpan(6, 30, 0), times[0]);
            // Slots not given read back as one day, so the record has at least four slots.
            Assert.Equal(TimeSpan.FromDays(1), times[3]);

            // The third-octave Ln record: 36 bands of 16 levels.
            MemoryStream bands = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(bands))
                for (int i = 0; i < 36 * 16; i++)
                    w.Write(i / 16 + (i % 16) / 100f);
            List<LnData16> levels = ChunkReader.FromBytes<O3LAChunk>(bands.ToArray()).ToList();
            Assert.Equal(36, levels.Count);
            Assert.Equal(35.15f, levels[35].Ln[15]);
        }

        private class TestContainer : SolvoZo.Betta.Instrument.InstrumentContainer
        {
            /// <summary>
            /// Without a core. All instances share one TypeName, and numbering groups by type.
            /// </summary>
            public TestContainer() : base(null, null) { TypeName = "TestDock"; MaxSlotCount = 2; }
            public override SolvoZo.Betta.Instrument.InstrumentContainer Create(SolvoZo.Betta.Core core, string[] args) { return new TestContainer(); }
            public override IList<string[]> Find() { return new List<string[]>(); }
            public override bool AddInstrument(SolvoZo.Betta.Instrument.InstrumentBase instrument) { return false; }
            public override void RemoveInstrument(SolvoZo.Betta.Instrument.InstrumentBase instrument) { }
            public override void TransferSettings(string sourceFileName) { }
            public override void TransferSettings(SolvoZo.Betta.Instrument.InstrumentBase sourceInstrument) { }
            public override void DoCommand(string command) { }
        }

        [Fact]
        public void Containers_AreNumberedWithTheLowestFreeNumberOfTheirType()
        {
            // Numbers outlive the instances, so the test removes every container at the end and
            // the next run starts from 1 again.
            TestContainer first = new TestContainer(), second = new TestContainer(), third = new TestContainer();
            first.Initialise();
            second.Initialise();
            Assert.Equal(1, first.ID);
            Assert.Equal(2, second.ID);

            // Removing the first frees number 1, so the third container gets 1, not 3.
            first.Remove();
            third.Initialise();
            Assert.Equal(1, third.ID);
            // AddInstrument never adds, so slot 1 is empty.
            Assert.Null(third.GetInstrument(1));
            second.Remove();
            third.Remove();
        }

        [Fact]
        public void SettingsChunkReceived_IsReadAsItsRecordOrRejected()
        {
            // The instrument answers a GET with the record's data in Base64.
            byte[] io = { (byte)SerialModule.None, (byte)SerialModule.Modem, 0, (byte)SerialModule.None };
            // Bytes None, Modem, 0, None; the second byte is sComs1.
            SettingsChunk<IOEChunk> ports = new SettingsChunk<IOEChunk>(Convert.ToBase64String(io));
            Assert.Equal(SerialModule.Modem, ports.Value.sComs1);

            // Nothing received (a timeout or a bad checksum), not Base64, or another version's size.
            Assert.Throws<ArgumentException>(() => new SettingsChunk<IOEChunk>(""));
            Assert.Throws<ArgumentException>(() => new SettingsChunk<IOEChunk>("not base64!"));
            // An ETAChunk's bytes do not have the size of an ETBChunk.
            Assert.Throws<ArgumentException>(() => new SettingsChunk<ETBChunk>(Convert.ToBase64String(ChunkReader.ToBytes(new ETAChunk()))));
        }

        /// <summary>
        /// The size field counts the form type and chunks, not the leading 8 bytes.
        /// </summary>
        private static byte[] RiffFile(string form, params byte[][] chunks)
        {
            byte[] riff = Concat(Encoding.ASCII.GetBytes(form), Concat(chunks));
            return Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)riff.Length), riff);
        }

        [Fact]
        public void EventFileAndAlarmLog_GiveTheirRecords()
        {
            byte[] evo = Chunk("evoa", w =>
            {
                // Start time, duration 12 s, template 3, flags 0x03 (audio recording and
                // overload), then five UInt32.
                w.Write(1600000000u); w.Write(12u); w.Write((byte)3); w.Write((byte)0x03);
                w.Write(10u); w.Write(11u); w.Write(1u); w.Write(2u); w.Write(5u);
                // 14 shorts 8000..8013, kept unscaled: lAFMax is the first and lZPeak the last.
                for (int i = 0; i < 14; i++) w.Write((short)(8000 + i));
                // 36 third-octave bands in hundredths of a dB: 4010 reads as 40.1.
                for (int i = 0; i < 36; i++) w.Write((short)(4000 + i * 10));
                w.Write(new byte[12]);
                // An 8-byte zero-padded name; the padding is dropped on reading.
                w.Write(Encoding.ASCII.GetBytes("LAF\0\0\0\0\0"));
            });
            byte[] eth = Chunk("etha", w => { w.Write((short)7000); w.Write((short)7150); w.Write((short)7025); });
            // Time, changed alarms, current alarms. CaseOpen changed and is now clear; BatteryLow
            // changed and is now set.
            byte[] alm = Chunk("alma", w => { w.Write(1600000100u); w.Write((uint)(AlarmType.BatteryLow | AlarmType.CaseOpen)); w.Write((uint)AlarmType.BatteryLow); });
            string events = Path.GetTempFileName(), log = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(events, RiffFile("EVNT", Chunk("evra", Concat(evo, eth))));
                File.WriteAllBytes(log, RiffFile("ALRM", alm));

                EventStream eventStream = new EventStream(events, FileAccess.Read);
                // Content stays readable after Dispose.
                eventStream.Dispose();
                EvrAChunk ev = Assert.IsType<EvrAChunk>(Assert.Single(eventStream.Content));
                EvoAChunk overall = Assert.IsType<EvoAChunk>(ev.Chunks["evo"]);
                Assert.Equal(TimeSpan.FromSeconds(12), overall.Duration);
                Assert.Equal(3, overall.templateID);
                Assert.True(overall.IsAudioRecording);
                Assert.True(overall.Overload);
                Assert.Equal(8000, overall.lAFMax);
                Assert.Equal(8013, overall.lZPeak);
                Assert.Equal(36, overall.ThirdOctave.Length);
                Assert.Equal(40.1f, overall.ThirdOctave[1]);
                Assert.Equal("LAF", overall.timeHistoryType);
                Assert.Equal(new short[] { 7000, 7150, 7025 }, Assert.IsType<EthAChunk>(ev.Chunks["eth"]).Values);

                using (LogStream logStream = new LogStream(log, FileAccess.Read))
                {
                    AlmAChunk change = Assert.IsType<AlmAChunk>(Assert.Single(logStream.Content));
                    Assert.True(change.changedAlarms.HasFlag(AlarmType.CaseOpen));
                    Assert.False(change.alarms.HasFlag(AlarmType.CaseOpen));
                    Assert.True(change.alarms.HasFlag(AlarmType.BatteryLow));
                }
            }
            finally
            {
                File.Delete(events);
                File.Delete(log);
            }
        }

        [Fact]
        public void BrokenRecords_AreRejected()
        {
            // A record of the wrong size for its version.
            byte[] shortCal = Chunk("cala", w => { w.Write(0u); w.Write(0u); w.Write(94f); });
            // 12 bytes where the "a" calibration record has 20.
            Assert.Throws<IOException>(() => ChunkReader.ReadChunks(shortCal));

            // A size running past the end of the data.
            byte[] truncated = Chunk("pkoa", w => { w.Write(90f); w.Write(91f); });
            // The header still declares 8 data bytes while only 7 remain.
            Array.Resize(ref truncated, truncated.Length - 1);
            Assert.Throws<IOException>(() => ChunkReader.ReadChunks(truncated));

            // A measurement record must carry its sequence.
            byte[] noSequence = Chunk("pkoa", w => { w.Write(90f); w.Write(91f); });
            // A measurement record with no sequence chunk among its children.
            Assert.Throws<IOException>(() => ChunkReader.Read("ovra", noSequence));
        }
    }
}
