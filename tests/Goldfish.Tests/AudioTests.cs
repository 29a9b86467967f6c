using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.GFData;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// Audio kept with a measurement: the instrument's wave files read back (with their chunks),
    /// mended after an interrupted recording, joined, and amplified for playback.
    /// </summary>
    public class AudioTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, so files from one test never meet another's.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "gf-audio-" + Guid.NewGuid().ToString("N"));

        public AudioTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Pooled connections are cleared first so that the database file can be deleted. A
            // folder that still cannot be deleted is left behind.
            DBConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>A new database, made as the program makes one from the shipped schema.</summary>
        private string NewDatabase()
        {
            string path = Path.Combine(dir, "data.piapd");
            // The tests work on a copy, so the shipped database beside the tests is never changed.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.piapd"), path);
            return path;
        }

        /// <summary>
        /// A 16-bit mono 8 kHz file as the instrument leaves it, with cal and seq chunks; when
        /// interrupted is set the RIFF and data sizes are still zero.
        /// </summary>
        private string WriteInstrumentFile(string name, short[] samples, uint startTime, bool interrupted)
        {
            string path = Path.Combine(dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size is written as 0 here and patched below, unless the recording is
                // meant to look interrupted.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0u); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16u);
                // PCM, one channel, 8000 Hz, byte rate 8000 × 2 = 16000, block align 2, 16 bits.
                w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("cala")); w.Write(20u);
                // The cal chunk: two zero words, then expected cal level 94, cal gain 0.5 and mic
                // sensitivity -26, as the asserts read them back.
                w.Write(0u); w.Write(0u); w.Write(94.0f); w.Write(0.5f); w.Write(-26.0f);
                w.Write(Encoding.ASCII.GetBytes("seqa")); w.Write(20u);
                // The start time is in seconds since 1970 and read as UTC: 1600000000 gives
                // 2020-09-13 12:26:40.
                w.Write(startTime); w.Write(60u); w.Write(7u); w.Write(1u); w.Write(1u);
                // An unknown chunk of odd size 3 takes one pad byte. It is read back under its
                // first three characters, "xyz", without the pad.
                w.Write(Encoding.ASCII.GetBytes("xyzq")); w.Write(3u); w.Write(new byte[] { 1, 2, 3, 0 });
                // The data size is 0 for now. The data chunk is last, so its size field is 4 bytes
                // before the samples.
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(0u);
                foreach (short s in samples) w.Write(s);
                if (!interrupted)
                {
                    w.Flush();
                    // Flush so that Length counts the bytes still in the writer's buffer.
                    long len = w.BaseStream.Length;
                    // The RIFF size counts everything after its first 8 bytes.
                    w.Seek(4, SeekOrigin.Begin); w.Write((uint)(len - 8));
                    w.Seek((int)(len - samples.Length * 2 - 4), SeekOrigin.Begin); w.Write((uint)(samples.Length * 2));
                }
            }
            return path;
        }

        private static short[] ReadSamples(Stream wave)
        {
            var bytes = new byte[wave.Length];
            int read = wave.Read(bytes, 0, bytes.Length);
            // Length counts only the audio bytes, so this reads just the samples, two bytes each.
            var samples = new short[read / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, read);
            return samples;
        }

        [Fact]
        public void InterruptedRecording_IsReadAfterRestoreHeader_WithItsChunks()
        {
            string path = WriteInstrumentFile("a.wav", new short[] { 1, -2, 300, 4000 }, 1600000000u, true);

            // Without this the zero sizes would still stand in the header.
            GFWaveStream.RestoreHeader(path);

            using (var wave = new GFWaveStream(path, FileAccess.Read))
            {
                // 4 samples × 2 bytes.
                Assert.Equal(8, wave.Length);
                Assert.Equal(16, wave.BitsPerSample);
                Assert.Equal(8000, wave.SampleRate);
                Assert.Equal(16000, wave.ByteRate);
                Assert.Equal(0.5f, wave.Calibration.calGain);
                Assert.Equal(-26.0f, wave.Calibration.micSensitivity);
                Assert.Equal(94.0f, wave.Calibration.expectedCalLevel);
                Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), wave.Sequence.StartTime);
                Assert.Equal(60u, wave.Sequence.duration);
                Assert.Equal(7u, wave.Sequence.sequenceNumber);
                Assert.True(wave.Sequence.FileOK);
                Assert.False(wave.Sequence.FileAborted);
                Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])wave.Chunks["xyz"]);
                Assert.Equal(new short[] { 1, -2, 300, 4000 }, ReadSamples(wave));
            }
        }

        [Fact]
        public void NotARiffFile_IsRefusedWithTheMessageTheDownloadLooksFor()
        {
            string path = Path.Combine(dir, "bad.wav");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("JUNKJUNKJUNK"));
            var ex = Assert.Throws<IOException>(() => new GFWaveStream(path, FileAccess.Read));
            // The message is compared exactly, because the download tells this failure apart by
            // its text.
            Assert.Equal("Invalid file format, no riff chunk", ex.Message);
        }

        [Fact]
        public void Combine_JoinsTheAudioUnderTheFirstFilesHeader()
        {
            string a = WriteInstrumentFile("1.wav", new short[] { 10, 20, 30 }, 1600000000u, false);
            string b = WriteInstrumentFile("2.wav", new short[] { 40, 50 }, 1600000060u, false);
            var progress = new List<int>();
            string joined = Path.Combine(dir, "joined.wav");

            GFWaveStream.Combine(joined, new[] { a, b }, p => progress.Add(p));

            // One progress call per file joined.
            Assert.Equal(new[] { 1, 2 }, progress);
            using (var wave = new GFWaveStream(joined, FileAccess.Read))
            {
                // 5 samples × 2 bytes. The start time and calibration come from the first file,
                // not the second.
                Assert.Equal(10, wave.Length);
                Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), wave.Sequence.StartTime);
                Assert.Equal(0.5f, wave.Calibration.calGain);
                Assert.Equal(new short[] { 10, 20, 30, 40, 50 }, ReadSamples(wave));
            }
            // The length a download expects, from the first bytes of the file.
            byte[] start = new byte[12];
            Array.Copy(File.ReadAllBytes(joined), start, 12);
            // The RIFF size + 8 in the first 12 bytes gives the whole file length.
            Assert.Equal(new FileInfo(joined).Length, GFWaveStream.GetLength<GFWaveStream>(new MemoryStream(start)));
        }

        [Fact]
        public void AmplifyPlaybackStream_ScalesSamplesAndClipsAtFullScale()
        {
            string path = WriteInstrumentFile("amp.wav", new short[] { 100, -200, 20000, -20000 }, 0u, false);
            using (var wave = new GFWaveStream(path, FileAccess.Read))
            {
                var amp = new AmplifyPlaybackStream(wave) { ScaleFactor = 2 };
                // 20000 × 2 = 40000 exceeds 32767, so it clips to short.MaxValue; -40000 clips to
                // short.MinValue.
                Assert.Equal(new short[] { 200, -400, short.MaxValue, short.MinValue }, ReadSamples(amp));

                // The amplified stream replays from its start after Position is reset, and scale 1
                // leaves the samples unchanged.
                amp.Position = 0;
                amp.ScaleFactor = 1;
                Assert.Equal(new short[] { 100, -200, 20000, -20000 }, ReadSamples(amp));
            }
        }

        [Fact]
        public void ReadInts_GivesSamplesAsIntegers_AndTheQuickReadKeepsTheSameOnes()
        {
            string path = WriteInstrumentFile("ints.wav", new short[] { -32768, 1, 2, 3, 4, 32767, 6 }, 0u, false);
            using (var wave = new GFWaveStream(path, FileAccess.Read))
            {
                // Asking for 100 ints gives only the 7 samples there are.
                Assert.Equal(new[] { -32768, 1, 2, 3, 4, 32767, 6 }, wave.ReadInts(100));
                wave.Position = 0;
                // Every second sample of 7: indexes 0, 2, 4 and 6.
                Assert.Equal(new[] { -32768, 2, 4, 6 }, wave.ReadInts(7, 2));
                wave.Position = 0;
                // Every third sample: indexes 0, 3 and 6.
                Assert.Equal(new[] { -32768, 3, 6 }, wave.ReadIntsQuick(7, 3));
                // After the quick read the stream no longer reads.
                Assert.False(wave.CanRead);
            }
        }

        [Fact]
        public void AudioStoredWithADatabase_IsReadBack_AndFollowsAChangeOfStore()
        {
            string dbFile = NewDatabase();
            string audioFolder = Path.Combine(dir, "audio");
            string wav = WriteInstrumentFile("rec1.wav", new short[] { 5, -6, 7 }, 1600000000u, false);
            var snippet = new AudioSnippet { FileName = "rec1.wav" };

            using (var db = new DBConnection(dbFile))
            {
                // A new database with no setting keeps its audio in the program's audio folder.
                Assert.Equal(AudioManager.AudioStorageMode.Internal, AudioManager.AMSettings.Parse(db.GetInfo("AudioStorage"), audioFolder, dbFile).Mode);

                // As Splash makes the first database: a compressed archive beside it.
                AudioManager.Create(new AudioManager.AMSettings { Mode = AudioManager.AudioStorageMode.NtaFile, IsCompressed = true, Path = Path.Combine(dir, "data.crnta") }, db);
                // The database is closed after the settings are written, and AudioManager is given
                // the same connection.
                db.Close();

                var am = new AudioManager(audioFolder, db);
                am.Open();
                am.Add(wav);
                am.Close();
                // The archive file is there once the manager is closed.
                Assert.True(File.Exists(Path.Combine(dir, "data.crnta")));

                am.Open();
                Assert.True(am.Exists(snippet));
                Assert.False(am.Exists(new AudioSnippet { FileName = "other.wav" }));
                using (var wave = am.GetStream<GFWaveStream>(snippet, true))
                {
                    Assert.Equal(new short[] { 5, -6, 7 }, ReadSamples(wave));
                    Assert.Equal(0.5f, wave.Calibration.calGain);
                }
                am.Close();

                // The measurement's audio row names the file; the store moves to a shared folder.
                var insert = new DBCommand("INSERT INTO Audio (Measurement, FileName) VALUES (@Measurement, @FileName)");
                insert.AddParameter("@Measurement", 1);
                insert.AddParameter("@FileName", "rec1.wav");
                db.Execute(insert);
                db.Close();
                var shared = new AudioManager.AMSettings { Mode = AudioManager.AudioStorageMode.Shared, Path = Path.Combine(dir, "shared") };
                var steps = new List<double>();
                // Steps collects progress, and its last value is 100.
                AudioManager.ChangeMode(AudioManager.AMSettings.Parse(db.GetInfo("AudioStorage"), audioFolder, dbFile), shared, db, steps.Add);

                Assert.Equal(100.0, steps[steps.Count - 1]);
                // Moving the store removes the old archive.
                Assert.False(File.Exists(Path.Combine(dir, "data.crnta")));
                var moved = AudioManager.AMSettings.Parse(db.GetInfo("AudioStorage"), audioFolder, dbFile);
                // The store is asked for as Shared and read back as SharedFolder.
                Assert.Equal(AudioManager.AudioStorageMode.SharedFolder, moved.Mode);
                Assert.Equal(shared.Path, moved.Path);

                am = new AudioManager(audioFolder, db);
                am.Open();
                string exported = Path.Combine(dir, "exported.wav");
                am.Export(snippet, exported);
                am.Close();
                // The exported audio matches the recorded file byte for byte.
                Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(exported));
            }
        }
    }
}
