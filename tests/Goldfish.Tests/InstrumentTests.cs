/*
 * Drives the instrument classes without hardware and checks what they produce: the live-data line
 * parser, live audio handed between threads, the RIFF settings block with its JSON and XML views,
 * downloads from several meter classes, failures when the link breaks, calibration, and the
 * calibration reminder rule. Devices are built from a table of reply lines keyed by command text,
 * and some tests read back the commands the instrument sent. Private handlers such as ProcessData,
 * LiveAudioReceived and the Download methods are reached by reflection, so renaming one or
 * changing its parameters breaks these tests at run time, not at compile time. Downloads finish
 * through the DownloadCompleted event, which the tests await with a ManualResetEvent and a
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// Tests share no state; each one builds its own parser, settings block or instrument.
    /// </summary>
    public class InstrumentTests
    {
        #region Live data

        [Fact]
        public void LiveData_HeaderNamesTheColumnsAndDataLineCarriesValuesTimeAndState()
        {
            // A header line with RUNNING and the column names must come before any data line. The
            // column names are matched to the SupportedDataTypes entries regardless of case, so
            // LAEQ becomes LAeq.
            LiveDataParser parser = new LiveDataParser();
            parser.SupportedDataTypes = new List<string> { "LAeq", "LCpk" };
            DateTime received = DateTime.MinValue;
            List<AcousticValue> values = null;
            parser.DataReceived = (time, data) => { received = time; values = data.ToList(); };
            List<string> history = new List<string>();
            // InvariantCulture keeps the recorded text as "55.3" whatever the host culture.
            parser.AddTimeHistory = (name, value) => history.Add(name + "=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture));

            bool enabled = false;
            // RUNNING in the header sets the ref flag; the STOPPED line further down clears it.
            parser.ProcessLiveData("LD RUNNING LAEQ LCPK TIME", ref enabled);
            Assert.True(enabled);
            // The values come in header order, a U suffix marks a value as underrange, and then
            // come the time, the run duration 12.5 and a five-letter flag string. With FFTFF the
            // parser reports recording and not paused.
            parser.ProcessLiveData("LD 55.3 90.1U 2024-03-01T10:00:00 12.5 FFTFF", ref enabled);

            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), received);
            Assert.Equal(new[] { "LAeq", "LCpk" }, values.Select(v => v.Name));
            Assert.Equal(55.3f, (float)values[0].Value);
            Assert.Null(values[0].ParameterData);
            Assert.Equal(90.1f, (float)values[1].Value);
            Assert.Equal("Underrange", values[1].ParameterData);
            Assert.Equal(new[] { "LAeq=55.3", "LCpk=90.1" }, history);
            Assert.True(parser.IsRecording);
            Assert.False(parser.IsPaused);
            Assert.Equal(12.5f, parser.RunDuration);

            parser.ProcessLiveData("LD STOPPED", ref enabled);
            Assert.False(enabled);
        }

        [Fact]
        public void LiveData_ChecksummedLineIsPassedOnOnlyWhenItsChecksumMatches()
        {
            // Passing true makes each data line end in four hex digits of a Fletcher-16 sum over
            // everything before them, including the trailing space.
            LiveDataParser parser = new LiveDataParser(true);
            parser.SupportedDataTypes = new List<string> { "LAeq" };
            int received = 0;
            parser.DataReceived = (time, data) => received++;
            bool enabled = false;
            parser.ProcessLiveData("LD RUNNING LAEQ", ref enabled);

            string line = "LD 61.0 3.0 TTTFF ";
            // The sum is taken over the text up to and including the last space, so appending it
            // gives exactly the line the parser checks.
            string good = line + Fletcher16(line).ToString("X4");
            parser.ProcessLiveData(good, ref enabled);
            Assert.Equal(1, received);
            Assert.True(parser.IsLastLiveDataValid);
            Assert.Equal(new[] { 61.0f }, parser.Data.Select(v => (float)v.Value));
            // The TTTFF flags show up as the value's ParameterData.
            Assert.Equal("Overload;Shortoload", parser.Data[0].ParameterData);

            // This attaches the checksum of the 61.0 line to a 62.0 line. The handler is not
            // called again, and the line is marked invalid.
            string bad = "LD 62.0 3.0 TTTFF " + Fletcher16(line).ToString("X4");
            parser.ProcessLiveData(bad, ref enabled);
            Assert.Equal(1, received);
            Assert.False(parser.IsLastLiveDataValid);

            // A checksum that is not hex is also rejected, with no exception and no call to the
            // handler.
            parser.ProcessLiveData("LD 62.0 3.0 TTTFF ZZZZ", ref enabled);
            Assert.Equal(1, received);
            Assert.False(parser.IsLastLiveDataValid);
        }

        [Fact]
        public void LiveData_ALineThatFailsItsChecksumLeavesTheValuesAndTimeHistoryAsTheyWere()
        {
            LiveDataParser parser = new LiveDataParser(true);
            parser.SupportedDataTypes = new List<string> { "LAeq" };
            List<float> history = new List<float>();
            parser.AddTimeHistory = (name, value) => history.Add(value);
            bool enabled = false;
            parser.ProcessLiveData("LD RUNNING LAEQ", ref enabled);

            string line = "LD 61.0 3.0 TTTFF ";
            parser.ProcessLiveData(line + Fletcher16(line).ToString("X4"), ref enabled);
            // The 61.0 line's checksum is attached to a 99.0 line, which must therefore fail.
            parser.ProcessLiveData("LD 99.0 3.0 TTTFF " + Fletcher16(line).ToString("X4"), ref enabled);

            // Neither the time-history callback nor Data ever sees the rejected 99.0.
            Assert.Equal(new[] { 61.0f }, history);
            Assert.Equal(new[] { 61.0f }, parser.Data.Select(v => (float)v.Value));
        }

        [Fact]
        public void LiveData_ALeqT1ColumnWithoutMovingAverageSettingsKeepsTheLaterValuesUnderTheirNames()
        {
            LiveDataParser parser = new LiveDataParser();
            parser.SupportedDataTypes = new List<string> { "LAeq", "LCpk" };
            List<AcousticValue> values = null;
            parser.DataReceived = (time, data) => values = data.ToList();
            bool enabled = false;
            // LEQT1 is not in SupportedDataTypes, yet the value is kept under that name, and the
            // LCPK value after it still lands under LCpk rather than shifting by one column.
            parser.ProcessLiveData("LD RUNNING LAEQ LEQT1 LCPK", ref enabled);
            parser.ProcessLiveData("LD 55.3 60.0 90.1 12.5 FFTFF", ref enabled);

            Assert.Equal(new[] { "LAeq", "LEQT1", "LCpk" }, values.Select(v => v.Name));
            Assert.Equal(new[] { 55.3f, 60.0f, 90.1f }, values.Select(v => (float)v.Value));
        }

        /// <summary>
        /// Fletcher-16 with both sums starting at 0xff, each character cut to its low byte, and a
        /// final zero sum replaced by 0xff. The result has b in the high byte and a in the low
        /// byte. Example for "A" (65): a = (255 + 65) % 255 = 65 and b = (255 + 65) % 255 = 65,
        /// giving 0x4141.
        /// </summary>
        private static ushort Fletcher16(string data)
        {
            int a = 0xff, b = 0xff;
            foreach (char c in data)
            {
                a = (a + (byte)c) % 255;
                b = (b + a) % 255;
            }
            if (a == 0) a = 0xff;
            if (b == 0) b = 0xff;
            return (ushort)((b << 8) | a);
        }

        /// <summary>
        /// Live audio from the command server arrives on its own thread while the caller polls
        /// GetLiveAudio: every block received comes back once.
        /// </summary>
        [Fact]
        public void CR247_LiveAudioReceivedWhileTheCallerPollsIsReturnedWhole()
        {
            // The instrument is never connected. ProcessData is handed the "LIVE AUDIO" line
            // directly before any block arrives.
            CR247 instrument = new CR247(new InstrumentStandIn(new Dictionary<string, string[]>()), null);
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            typeof(CR247).GetMethod("ProcessData", flags, null, new[] { typeof(string) }, null).Invoke(instrument, new object[] { "LIVE AUDIO" });
            // Binding the private receiver once as a delegate lets the server thread call it in a
            // tight loop with no reflection per call.
            Action<byte[]> received = (Action<byte[]>)Delegate.CreateDelegate(typeof(Action<byte[]>), instrument,
                typeof(CR247).GetMethod("LiveAudioReceived", flags));

            // A large count makes it very likely that receiving and GetLiveAudio overlap. A block
            // that is lost or returned twice changes the total.
            const int BLOCKS = 200000;
            Exception error = null;
            Thread server = new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < BLOCKS; i++)
                        received(new byte[] { 1 });
                }
                catch (Exception e)
                {
                    // An exception on the server thread would otherwise go unseen, so it is kept
                    // and checked after Join.
                    error = e;
                }
            });
            server.Start();
            long total = 0;
            // The loop polls while the server runs, and the final call after Join collects
            // whatever arrived after the last poll.
            while (server.IsAlive)
                total += instrument.GetLiveAudio().Length;
            server.Join();
            total += instrument.GetLiveAudio().Length;

            Assert.Null(error);
            Assert.Equal(BLOCKS, total);
        }

        #endregion

        #region Settings files

        /// <summary>
        /// Builds a minimal RIFF block: the tag, a size of 4 covering only the "SET " form type (in
        /// host byte order), and that form type, with no chunks after it.
        /// </summary>
        private static SettingsStream EmptySettings(out MemoryStream memory)
        {
            List<byte> block = new List<byte>(Encoding.ASCII.GetBytes("RIFF"));
            block.AddRange(BitConverter.GetBytes(4u));
            block.AddRange(Encoding.ASCII.GetBytes("SET "));
            memory = new MemoryStream();
            memory.Write(block.ToArray(), 0, block.Count);
            return new SettingsStream(memory);
        }

        /// <summary>
        /// Flush writes the chunks into the memory stream, and a new stream over a copy of its
        /// bytes parses them as a fresh read would.
        /// </summary>
        private static SettingsStream Reopen(SettingsStream settings, MemoryStream memory)
        {
            settings.Flush();
            return new SettingsStream(new MemoryStream(memory.ToArray(), true));
        }

        [Fact]
        public void JsonSettings_AreWrittenIntoTheSettingsBlockAndReadBack()
        {
            SettingsStream settings = EmptySettings(out MemoryStream memory);
            settings.Chunks["sys"] = new SysAChunk();
            settings.Chunks["rec"] = new RecAChunk();

            JObject json = JObject.Parse("{ \"InstrumentName\": \"Pump house\", \"Storage\": { \"TimeHistoryRate\": 4 } }");
            // TimeHistoryRate 4 is stored as a StorageInterval of 250, which is 1000 / 4. The XML
            // test stores a rate of 0.5 as 1000 / 0.5 = 2000.
            JsonSettings.ReadFromJsonObject(json, settings);
            SettingsStream reread = Reopen(settings, memory);

            Assert.Equal(250f, ((RecAChunk)reread.Chunks["rec"]).StorageInterval);
            JTokenWriter writer = new JTokenWriter();
            // ToJson turns the stored 250 back into a rate of 4.0, so the conversion holds in both
            // directions.
            JsonSettings.ToJson(writer, reread);
            JObject written = (JObject)writer.Token;
            Assert.Equal("Pump house", (string)written["InstrumentName"]);
            Assert.Equal(4.0, (double)written["Storage"]["TimeHistoryRate"]);
        }

        [Fact]
        public void XmlSettings_AreWrittenIntoTheSettingsBlockAndReadBack()
        {
            SettingsStream settings = EmptySettings(out MemoryStream memory);
            settings.Chunks["sys"] = new SysAChunk();
            settings.Chunks["rec"] = new RecAChunk();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Settings><InstrumentName>Gate 3</InstrumentName><Storage><TimeHistoryRate>0.5</TimeHistoryRate></Storage></Settings>");
            XmlSettings.ReadFromXmlDocument(doc, settings);
            SettingsStream reread = Reopen(settings, memory);

            Assert.Equal(2000f, ((RecAChunk)reread.Chunks["rec"]).StorageInterval);
            StringBuilder text = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(text))
            {
                // The using block disposes the writer before the text is parsed, which flushes all
                // its output into the StringBuilder.
                XmlSettings.ToXml(xml, reread);
            }
            XmlDocument written = new XmlDocument();
            written.LoadXml(text.ToString());
            Assert.Equal("Gate 3", written.SelectSingleNode("Settings/InstrumentName").InnerText);
            // The rate comes back as the text "0.5", derived from the stored 2000.
            Assert.Equal("0.5", written.SelectSingleNode("Settings/Storage/TimeHistoryRate").InnerText);
        }

        #endregion
    
        #region Download

        /// <summary>
        /// This is a single download record made of fixed-width fields. The CR800C tests below
        /// check the measurement it yields.
        /// </summary>
        private const string GOOD_RECORD = "[0000LA01" + "24030705103000" + "000E10" + "0B54" + "0D48" + "0FC8" + "0960" + "0000" + "0000" + "15" + "02";

        /// <summary>
        /// Each key is a command the instrument sends, and its value is the reply lines in order.
        /// The given records are always followed by the LA end marker.
        /// </summary>
        private static Dictionary<string, string[]> Assessor(params string[] records)
        {
            return new Dictionary<string, string[]>
            {
                { "ESC", new[] { "[0000^GPM:832 A12345" } },
                { "[000ID", new[] { "[0000ID0000000000001.2" } },
                { "[000DM", new[] { "[0000DM006FC6303130373236", "[0000DM Memory Block Download Ended 000000000000" } },
                { "[000LA", records.Concat(new[] { "[0000LADownload Ended" }).ToArray() },
                { "[000PR", new[] { "[0000PRDownload Ended" } },
            };
        }

        /// <summary>
        /// Connects, asks for every measurement of type "Measurement", and waits up to ten seconds
        /// for DownloadCompleted. The finally block disconnects even when the wait assertion fails.
        /// The instrument is handed out so callers can check the identity it read.
        /// </summary>
        private static DownloadCompletedEventArgs Download(InstrumentStandIn device, out CR800C instrument)
        {
            instrument = new CR800C(device, null);
            instrument.Connect();
            DownloadCompletedEventArgs result = null;
            try
            {
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    instrument.DownloadCompleted += (sender, e) => { result = e; done.Set(); };
                    instrument.GetMeasurements(DateTime.MinValue, DateTime.MaxValue, "Measurement");
                    Assert.True(done.WaitOne(10000), "no download completed");
                }
            }
            finally
            {
                instrument.Disconnect();
            }
            return result;
        }

        [Fact]
        public void CR800C_DownloadsTheMeasurementsTheInstrumentSends()
        {
            InstrumentStandIn device = new InstrumentStandIn(Assessor(GOOD_RECORD));
            DownloadCompletedEventArgs result = Download(device, out CR800C instrument);

            // The serial and the model come from the ESC reply, where "832" is reported as "Model
            // 832".
            Assert.Equal("A12345", instrument.SerialNumber);
            Assert.Equal("Model 832", instrument.ModelNumber);
            // The LA command was sent, so the records came from that reply.
            Assert.Contains("[000LA", device.Commands);
            Assert.True(result.Successful);
            Assert.Equal("Measurement", result.MeasurementType);
            BasicMeasurement m = Assert.IsType<BasicMeasurement>(Assert.Single(result.Measurements));
            Assert.Equal("Measurement", m.TypeName);
            Assert.Equal(new DateTime(2024, 3, 7, 10, 30, 0), m.Get<BasicValue>("StartTime").Value);
            Assert.Equal(new DateTime(2024, 3, 7, 11, 30, 0), m.Get<BasicValue>("EndTime").Value);
            Assert.Equal(72.5, Convert.ToDouble(m.Get<AcousticValue>("LAeq").Value), 3);
            Assert.Equal(85.0, Convert.ToDouble(m.Get<AcousticValue>("LAFMax").Value), 3);
            Assert.Equal(101.0, Convert.ToDouble(m.Get<AcousticValue>("LCPeak").Value), 3);
            Assert.Equal(60.0, Convert.ToDouble(m.Get<AcousticValue>("LAFMin").Value), 3);
            Assert.Equal("30-100", m.Get<AcousticValue>("Range").Value);
            Assert.Equal("NoOL;Overload;DLFinalised", m.ParameterData);
        }

        [Fact]
        public void CR800C_RecordsThatCannotBeReadAreLeftOutAndTheDownloadCompletes()
        {
            // Three records are sent: one with non-digits in its time stamp, one cut to 30
            // characters, then the good one. Only the good one is kept, and the download still
            // counts as successful.
            string badTime = GOOD_RECORD.Replace("24030705103000", "2403ZZ05103000");
            string cut = GOOD_RECORD.Substring(0, 30);
            InstrumentStandIn device = new InstrumentStandIn(Assessor(badTime, cut, GOOD_RECORD));
            DownloadCompletedEventArgs result = Download(device, out CR800C instrument);

            Assert.True(result.Successful);
            BasicMeasurement m = Assert.IsType<BasicMeasurement>(Assert.Single(result.Measurements));
            Assert.Equal(new DateTime(2024, 3, 7, 10, 30, 0), m.Get<BasicValue>("StartTime").Value);
        }

        /// <summary>
        /// The time histories asked for after a download, of an instrument that holds none: the
        /// download completes with none and the instrument is free again.
        /// </summary>
        [Fact]
        public void CR800C_TimeHistoryDownloadOfAnInstrumentWithoutTimeHistoriesCompletes()
        {
            CR800C instrument = new CR800C(new InstrumentStandIn(Assessor(GOOD_RECORD)), null);
            instrument.Connect();
            DownloadCompletedEventArgs result = null;
            try
            {
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    instrument.DownloadCompleted += (sender, e) => { result = e; done.Set(); };
                    instrument.GetMeasurements(DateTime.MinValue, DateTime.MaxValue, "Measurement");
                    Assert.True(done.WaitOne(10000), "no download completed");
                    // The second request is made only after IsBusy has cleared following the first
                    // download.
                    Assert.True(SpinWait.SpinUntil(() => !instrument.IsBusy, 5000));
                    done.Reset();
                    // Asks for the time history of measurement 1. The reply table holds nothing
                    // for it.
                    instrument.GetMeasurements(new[] { 1 }, "TimeHistory");
                    Assert.True(done.WaitOne(10000), "no time history download completed");
                }
            }
            finally
            {
                instrument.Disconnect();
            }
            Assert.True(result.Successful);
            Assert.Equal("TimeHistory", result.MeasurementType);
            Assert.Empty(result.Measurements);
            // Afterwards the instrument is not busy, so a later request is not held up.
            Assert.True(SpinWait.SpinUntil(() => !instrument.IsBusy, 5000));
        }

        /// <summary>
        /// Replies of a meter whose link fails: each of the first file opens is answered with a
        /// status the meter never sends.
        /// </summary>
        private static Dictionary<string, string[]> FileOpensThatFail()
        {
            // Builds six opens, n = 1 to 6, keyed as "FILE OPEN" plus n in eight hex digits (for
            // example FILE OPEN00000001). Each one is answered with the status "???".
            Dictionary<string, string[]> replies = new Dictionary<string, string[]>();
            for (int n = 1; n <= 6; n++)
                replies.Add("FILE OPEN" + n.ToString("X8"), new[] { "FILE OPEN " + n.ToString("X8") + "???" });
            return replies;
        }

        /// <summary>
        /// Connects the stand-in with its replies handed to the meter's own line handler, as the
        /// meter's connection hands them on, and gives the meter a cache folder for its files.
        /// </summary>
        private static void ConnectThroughTheMetersLineHandler(InstrumentStandIn device, TALNERIA instrument)
        {
            // Routes the device's received data to TALNERIA's private ProcessData(Connection), so
            // the replies are handled as they are on the meter's own connection.
            device.DataReceived += (SolvoZo.Betta.Communication.Connection.DataReceivedEventHandler)Delegate.CreateDelegate(
                typeof(SolvoZo.Betta.Communication.Connection.DataReceivedEventHandler), instrument,
                typeof(TALNERIA).GetMethod("ProcessData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(SolvoZo.Betta.Communication.Connection) }, null));
            device.Connect();
            // Cached files go to the shared temp folder.
            instrument.CachePath = Path.GetTempPath();
        }

        /// <summary>
        /// A TALNERIA-family meter whose link fails while the SPL files of a time history are
        /// fetched by command (every file open is answered with a status the meter never sends):
        /// the failure reaches the caller, which reports the download as failed.
        /// </summary>
        [Fact]
        public void CR247_ALinkFailureDuringTheSplFileDownloadsReachesTheCaller()
        {
            InstrumentStandIn device = new InstrumentStandIn(FileOpensThatFail());
            CR247 instrument = new CR247(device, null);
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            ConnectThroughTheMetersLineHandler(device, instrument);
            // Extra info "OS0" is registered for measurement 1 before the download is asked for.
            instrument.CurrentDownloadExtraInfo.Add(1, "OS0");
            try
            {
                // Invoke wraps the method's exception in a TargetInvocationException, so the
                // assertion looks at InnerException.
                System.Reflection.TargetInvocationException e = Assert.Throws<System.Reflection.TargetInvocationException>(() =>
                    typeof(TALNERIA).GetMethod("DownloadTimeHistory", flags).Invoke(instrument, new object[] { new[] { 1 }, true, false }));
                Assert.IsType<SolvoZo.Betta.Communication.CommunicationException>(e.InnerException);
                // After the failure the status message must not read "Done".
                Assert.NotEqual("Done", instrument.StatusMessage);
            }
            finally
            {
                device.Disconnect();
            }
        }

        /// <summary>
        /// A TALNERIA meter asked over the link for the audio of a measurement that has no extra
        /// info (the meter would give its first, empty, file): the measurement is skipped, the
        /// download completes, and the live data that was running is started again.
        /// </summary>
        [Fact]
        public void TALNERIA_AudioOfAMeasurementWithoutExtraInfoIsSkippedAndLiveDataStartsAgain()
        {
            // The open is answered with a ready record, and the download command with EOF padded
            // to 52 characters.
            InstrumentStandIn device = new InstrumentStandIn(new Dictionary<string, string[]>
            {
                { "FILE OPEN00000001", new[] { "FILE OPEN 00000001RDY RECORD      000000000000000100000000" } },
                { "FILE DOWNLOAD00000002", new[] { "FILE DOWNLOAD 00000002EOF".PadRight(52) } },
            });
            TALNERIA instrument = new TALNERIA(device, null);
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            ConnectThroughTheMetersLineHandler(device, instrument);
            DownloadCompletedEventArgs result = null;
            instrument.DownloadCompleted += (sender, e) => result = e;
            try
            {
                // Live data is started first, so the log can show it being stopped for the
                // download and started again.
                instrument.StartLiveData(new List<string> { "LAEQ" });
                typeof(TALNERIA).GetMethod("DownloadAudio", flags, null, new[] { typeof(int[]) }, null).Invoke(instrument, new object[] { new[] { 1 } });

                Assert.True(result.Successful);
                Assert.Empty(result.Measurements);
                // Only the live-data commands appear: start, stop for the download, then start
                // again with the same column.
                Assert.Equal(new[] { "LIVE START TIME LAEQ", "LIVE STOP", "LIVE START TIME LAEQ" }, device.Commands);
            }
            finally
            {
                device.Disconnect();
            }
        }

        /// <summary>
        /// A CR:247 whose link fails while the event, alarm or overview (measurement list) files are
        /// fetched (every file open is answered with a status the meter never sends): the failure
        /// reaches the caller, which reports the download as failed instead of handing on a partial
        /// list as done.
        /// </summary>
        [Fact]
        public void CR247_ALinkFailureDuringTheEventAlarmOrOverviewFileDownloadsReachesTheCaller()
        {
            // Each of the three downloads runs against its own fresh device and meter.
            foreach (string download in new[] { "DownloadEvent", "DownloadAlarm", "DownloadOverview" })
            {
                Dictionary<string, string[]> replies = FileOpensThatFail();
                // (the trigger names are answered at once, with a checksum that does not match)
                replies.Add("GET et", new[] { "GET et1  AAAAAA== FFFF" });
                InstrumentStandIn device = new InstrumentStandIn(replies);
                CR247 instrument = new CR247(device, null);
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                ConnectThroughTheMetersLineHandler(device, instrument);
                try
                {
                    // DownloadOverview is on TALNERIA and takes four arguments, while the event
                    // and alarm downloads are on CR247 and also take a time range.
                    System.Reflection.TargetInvocationException e = Assert.Throws<System.Reflection.TargetInvocationException>(() =>
                        (download == "DownloadOverview"
                            ? typeof(TALNERIA).GetMethod(download, flags, null, new[] { typeof(List<Measurement>), typeof(uint), typeof(uint), typeof(uint) }, null)
                                .Invoke(instrument, new object[] { new List<Measurement>(), 1u, 1u, 1u })
                            : typeof(CR247).GetMethod(download, flags).Invoke(instrument,
                                new object[] { new List<Measurement>(), 1u, 1u, 1u, DateTime.MinValue, DateTime.MaxValue })));
                    Assert.IsType<SolvoZo.Betta.Communication.CommunicationException>(e.InnerException);
                }
                finally
                {
                    device.Disconnect();
                }
            }
        }

        /// <summary>
        /// A CR:247 (and CR:465) calibration that never completes because the link is lost:
        /// Calibrate returns no success once the connection is gone, and its completion handler
        /// is removed.
        /// </summary>
        [Fact]
        public void CR247_CalibrateEndsWhenTheConnectionIsLost()
        {
            // Both CR247 and its CR465 subclass are checked.
            foreach (bool cr465 in new[] { false, true })
            {
                InstrumentStandIn device = new InstrumentStandIn(new Dictionary<string, string[]>());
                CR247 instrument = cr465 ? new CR465(device, null) : new CR247(device, null);
                device.Connect();
                bool? result = null;
                // Calibrate blocks, so it runs on its own thread. IsBackground stops a hung call
                // from keeping the test process alive.
                Thread caller = new Thread(() => result = instrument.Calibrate(CalibrationType.Acoustic, CalibrationCorrectionType.None));
                caller.IsBackground = true;
                caller.Start();
                // Gives Calibrate time to start waiting before the link is dropped.
                Thread.Sleep(1500);
                device.Disconnect();

                Assert.True(caller.Join(5000), "Calibrate still waits");
                Assert.False(result);
                // The private CalibrationComplete field on InstrumentBase must be null, meaning no
                // handler is left subscribed.
                Assert.Null(typeof(InstrumentBase).GetField("CalibrationComplete",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(instrument));
            }
        }

        /// <summary>
        /// The correction of a successful CR:247 calibration ("CALIBRATE SUCCESS -0.3") is read with a
        /// decimal point also where the host's culture writes a decimal comma.
        /// </summary>
        [Fact]
        public void CR247_TheCalibrationCorrectionIsReadTheSameOnEveryCulture()
        {
            CR247 instrument = new CR247(new InstrumentStandIn(new Dictionary<string, string[]>()), null);
            float? correction = null;
            instrument.CalibrationComplete += (sender, success, status, value) => correction = value;
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes a decimal comma, so a parse that depends on culture would misread -0.3.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                typeof(CR247).GetMethod("ProcessData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(string) }, null).Invoke(instrument, new object[] { "CALIBRATE SUCCESS -0.3" });
            }
            finally
            {
                // The thread's culture is restored even if the call throws, so later tests run
                // under the original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(-0.3f, correction);
        }

        /// <summary>
        /// The rule of the start page's calibration reminder on a meter whose recalibration date
        /// (EEPROM, "010126") is 1 January 2026: its last factory calibration was a year before,
        /// so the reminder is due from that day on; a meter that gives no date is not due.
        /// </summary>
        [Fact]
        public void CalibrationReminder_IsDueAYearAfterTheLastFactoryCalibration()
        {
            // (CalibrationReminder is a WPF window, which the tests do not compile against)
            System.Reflection.MethodInfo isDue = typeof(CR800C).Assembly.GetType("SolvoZo.Goldfish.Client.CalibrationReminder")
                .GetMethod("IsDue", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The first string gives the dated memory block described above; the second gives no
            // date.
            foreach (string date in new[] { "303130313236", "202020202020" })
            {
                Dictionary<string, string[]> replies = Assessor();
                replies["[000DM"] = new[] { "[0000DM006FC6" + date, "[0000DM Memory Block Download Ended 000000000000" };
                CR800C instrument = new CR800C(new InstrumentStandIn(replies), null);
                instrument.Connect();
                try
                {
                    // A day before the recalibration date is not due for either meter. On the date
                    // itself only the dated meter is due.
                    Assert.False((bool)isDue.Invoke(null, new object[] { instrument, new DateTime(2025, 12, 31) }));
                    Assert.Equal(date == "303130313236", (bool)isDue.Invoke(null, new object[] { instrument, new DateTime(2026, 1, 1) }));
                }
                finally
                {
                    instrument.Disconnect();
                }
            }
        }

        /// <summary>
        /// The measurements an RC:110 reader's download (ListMeasurements) gives for its "LG"
        /// listing (the lines before "stopping") of count records.
        /// </summary>
        internal static IList<Measurement> DownloadRC110(int count, params string[] listing)
        {
            // The NM command is answered with the count, and LG with the listing followed by
            // "stopping".
            InstrumentStandIn device = new InstrumentStandIn(new Dictionary<string, string[]>
            {
                { "[000NM", new[] { "[0000NM" + count } },
                { "[000LG", listing.Concat(new[] { "stopping" }).ToArray() },
            });
            RC110 instrument = new RC110(device, null);
            instrument.Connect();
            DownloadCompletedEventArgs result = null;
            try
            {
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    instrument.DownloadCompleted += (sender, e) => { result = e; done.Set(); };
                    instrument.ListMeasurements();
                    // The wait here is fifteen seconds rather than ten.
                    Assert.True(done.WaitOne(15000), "no download completed");
                }
            }
            finally
            {
                instrument.Disconnect();
            }
            Assert.True(result.Successful);
            return result.Measurements;
        }

        [Fact]
        public void RC110_DownloadsTheReadersListingAsDoseBadgeMeasurements()
        {
            // One record follows the reader line: the badge line with its recalibration date, the
            // start time, the settings, and 60-second time history.
            IList<Measurement> measurements = DownloadRC110(1,
                "RC:110A 12345 x x 2027-01-01",
                "#1: h A0042 x x 2026-06-01",
                "Measurement: 2024-03-07 10:00:00",
                "Settings: 85 8 80 dB Lavg (Q=3) (Slow)",
                "60 Second Time History Data: 90000C800C80");
            BasicMeasurement m = Assert.IsType<BasicMeasurement>(Assert.Single(measurements));
            // Name is the record number from "#1:". Instrument is the badge id from that same
            // line, and Instrument2 is the reader's serial.
            Assert.Equal("1", m.Get<BasicValue>("Name").Value);
            Assert.Equal("A0042", m.Get<BasicValue>("Instrument").Value);
            Assert.Equal("12345", m.Get<BasicValue>("Instrument2").Value);
            Assert.Equal(new DateTime(2024, 3, 7, 10, 0, 0), m.Get<BasicValue>("StartTime").Value);
            // Two one-minute levels follow the 10:00 time stamp.
            Assert.Equal(new DateTime(2024, 3, 7, 10, 2, 0), m.Get<BasicValue>("EndTime").Value);
            // LastFactoryCal is one year before the badge line's recalibration date of 2026-06-01.
            Assert.Equal(new DateTime(2025, 6, 1), m.Get<BasicValue>("LastFactoryCal").Value);
        }

        #endregion
    }
}
