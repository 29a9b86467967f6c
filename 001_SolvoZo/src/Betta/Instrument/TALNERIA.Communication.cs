/*
 * Works out what a connected sound level meter can measure, handles its text protocol, and manages
 * uploads of GPS assistance data to it. GetCapabilities reads the device's settings chunks, builds
 * the lists of supported measurement types and live-data names, and passes them to liveDataParser.
 * Incoming lines arrive through the DataReceived handler, are split and routed by prefix to
 * parsers that fill shared fields such as instrumentInfo, instrumentInfo2, firmwareVersion and
 * lastUbloxResponse. The blocking Get* and UbloxWait methods clear one of those fields, send a
 * query, then poll every 100 ms until the handler refills it, so StartCommunication must be called
 * before any of them.
 */
using SolvoZo.API;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Languages = SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.Instrument
{
    internal partial class TALNERIA : SLM, IInstrument
    {
        /// <summary>
        /// Builds supportedMeasurementTypes and supportedLiveData from the device's capability
        /// flags, then hands the result and any moving-average settings to liveDataParser. CR465
        /// reads "sys" and "cap" as separate settings; other models read one settings stream
        /// holding named chunks. If reading fails with IOException or ArgumentException, the lists
        /// keep whatever was added before the failure, and the parser is still updated at the end.
        /// </summary>
        private void GetCapabilities()
        {
            try
            {
                // Stays null when no settings could be read; the capability block below is then
                // skipped entirely, so only the defaults remain supported.
                SettingsStream wav = null;

                if (!(this is Betta.Instrument.CR465))
                {
                    // A USB mass-storage connection reads the settings file straight from the
                    // device path; other connections ask for it over the protocol.
                    if (connection.Type == "USB-MSD")
                    {
                        wav = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read);
                    }
                    else
                    {
                        try
                        {
                            // The reply is hex text; a null or empty reply leaves wav null.
                            // InvalidOperationException from the request is swallowed for the same
                            // result.
                            string data = GetSettings("setting");
                            if (data != null)
                            {
                                if (data.Length > 0)
                                {
                                    wav = CreateSettingsStream(new MemoryStream(Converter.HexToBytes(data)));
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }

                    if (wav != null)
                    {
                        // The "sys" chunk is read before anything else, so every settings stream
                        // is expected to contain it.
                        description = ((SysAChunk)wav.Chunks["sys"]).description;

                        // Without a "cap" chunk only the description is taken and no live-data
                        // names are added.
                        if (wav.Chunks.ContainsKey("cap"))
                        {
                            CapAChunk cap = (CapAChunk)wav.Chunks["cap"];

                            // Removing "Audio" runs first, so the TimeHistory check below can
                            // still clear the whole list afterwards.
                            if (!cap.basic.HasFlag(CapBasicModes.Audio))
                            {
                                var newList = new List<string>(supportedMeasurementTypes);
                                newList.Remove("Audio");

                                supportedMeasurementTypes = newList.ToArray();
                            }

                            if (!cap.basic.HasFlag(CapBasicModes.TimeHistory))
                            {
                                // A device without time history supports no measurement types at
                                // all, whatever other flags are set.
                                supportedMeasurementTypes = new string[0];
                            }

                            if (cap.basic.HasFlag(CapBasicModes.SoundLevel))
                            {
                                supportedLiveData.Add("LAF");
                                supportedLiveData.Add("LCF");
                                supportedLiveData.Add("LZF");
                                supportedLiveData.Add("LAS");
                                supportedLiveData.Add("LCS");
                                supportedLiveData.Add("LZS");
                                supportedLiveData.Add("LAI");
                                supportedLiveData.Add("LCI");
                                supportedLiveData.Add("LZI");
                            }

                            if (cap.basic.HasFlag(CapBasicModes.LeqBroadband))
                            {
                                supportedLiveData.Add("LAeq");
                                supportedLiveData.Add("LCeq");
                                supportedLiveData.Add("LZeq");

                                // Under the WHO noise system LAeqT is not offered.
                                if (CurrentNoiseSystem != NoiseSystem.WHO) // Hide LAeqT
                                {
                                    supportedLiveData.Add("LAeqT");
                                }

                                // LAPeak and LAeqI are offered only from firmware 2.3 onward;
                                // LCPeak and LZPeak have no such limit.
                                if (FirmwareVersion >= new Version(2, 3))
                                {
                                    supportedLiveData.Add("LAPeak");
                                }

                                supportedLiveData.Add("LCPeak");
                                supportedLiveData.Add("LZPeak");

                                if (FirmwareVersion >= new Version(2, 3))
                                {
                                    supportedLiveData.Add("LAeqI");
                                }
                            }

                            // Both the capability flag and the "mov" chunk are needed; the chunk
                            // also supplies the display names of the two added entries.
                            if (cap.advanced.HasFlag(CapAdvancedModes.MovingAverage) && wav.Chunks.ContainsKey("mov"))
                            {
                                movingAverage = (MovAChunk)wav.Chunks["mov"];

                                supportedLiveData.Add(movingAverage.LeqT1DisplayName);
                                supportedLiveData.Add(movingAverage.LeqT2DisplayName);
                            }

                            // Percentile levels are also hidden under the WHO noise system.
                            if (cap.advanced.HasFlag(CapAdvancedModes.LeqBroadbandStatistics) && CurrentNoiseSystem != NoiseSystem.WHO)
                            {
                                supportedLiveData.Add("Ln1");
                                supportedLiveData.Add("Ln5");
                                supportedLiveData.Add("Ln10");
                                supportedLiveData.Add("Ln50");
                                supportedLiveData.Add("Ln90");
                                supportedLiveData.Add("Ln95");
                                supportedLiveData.Add("Ln99");
                            }

                            if (cap.octave.HasFlag(CapOctaveModes.Octave))
                            {
                                // Each octave band contributes its StorageName, the same names
                                // ProcessPrev maps OCT indices to.
                                foreach (OctaveHelper.OctaveBand band in OctaveHelper.GetOctaveBands())
                                {
                                    supportedLiveData.Add(band.StorageName);
                                }
                            }

                            if (cap.octave.HasFlag(CapOctaveModes.ThirdOctave))
                            {
                                foreach (OctaveHelper.ThirdOctaveBand band in OctaveHelper.GetThirdOctaveBands())
                                {
                                    supportedLiveData.Add(band.StorageName);
                                }
                            }

                            // hasUbloxGps is set only here, from the first serial module in the
                            // "io" chunk; UpdateGPSData does nothing until this has run and found
                            // a GPS module.
                            if (cap.advanced.HasFlag(CapAdvancedModes.Logging) && wav.Chunks.ContainsKey("io"))
                            {
                                IOAChunk io = (IOAChunk)wav.Chunks["io"];

                                this.hasUbloxGps = io.sComs1 == SerialModule.GPS;
                            }
                        }

                        // Disposed only after all chunk values have been read out of the stream.
                        wav.Dispose();
                    }
                }
                else
                {
                    // CR465 asks for each chunk separately; Value is null-checked below because
                    // either chunk may be absent.
                    SettingsChunk<SysDChunk> sysSetting = new SettingsChunk<SysDChunk>(GetSettings("sys"));
                    SettingsChunk<CapAChunk> capSetting = new SettingsChunk<CapAChunk>(GetSettings("cap"));
                    SysDChunk sys = sysSetting.Value;
                    CapAChunk cap = capSetting.Value;

                    if (sys != null)
                    {
                        // Only the description is taken, read through the SysAChunk type.
                        description = ((SysAChunk)sysSetting.Value).description;
                    }

                    if (cap != null)
                    {
                        // From here the flags are handled as in the stream branch, with extra
                        // names: MAX variants for sound levels, 16Max variants for Leq, and
                        // numbered LAF/LAS entries for statistics.
                        if (!cap.basic.HasFlag(CapBasicModes.Audio))
                        {
                            var newList = new List<string>(supportedMeasurementTypes);
                            newList.Remove("Audio");

                            supportedMeasurementTypes = newList.ToArray();
                        }

                        if (!cap.basic.HasFlag(CapBasicModes.TimeHistory))
                        {
                            supportedMeasurementTypes = new string[0];
                        }

                        if (cap.basic.HasFlag(CapBasicModes.SoundLevel))
                        {
                            supportedLiveData.Add("LAF");
                            supportedLiveData.Add("LCF");
                            supportedLiveData.Add("LZF");
                            supportedLiveData.Add("LAS");
                            supportedLiveData.Add("LCS");
                            supportedLiveData.Add("LZS");
                            supportedLiveData.Add("LAI");
                            supportedLiveData.Add("LCI");
                            supportedLiveData.Add("LZI");
                            supportedLiveData.Add("LAFMAX");
                            supportedLiveData.Add("LCFMAX");
                            supportedLiveData.Add("LZFMAX");
                            supportedLiveData.Add("LASMAX");
                            supportedLiveData.Add("LCSMAX");
                            supportedLiveData.Add("LZSMAX");
                            supportedLiveData.Add("LAIMAX");
                            supportedLiveData.Add("LCIMAX");
                            supportedLiveData.Add("LZIMAX");
                        }

                        if (cap.basic.HasFlag(CapBasicModes.LeqBroadband))
                        {
                            supportedLiveData.Add("LAeq");
                            supportedLiveData.Add("LCeq");
                            supportedLiveData.Add("LZeq");

                            if (CurrentNoiseSystem != NoiseSystem.WHO) // Hide LAeqT
                            {
                                supportedLiveData.Add("LAeqT");
                            }

                            if (FirmwareVersion >= new Version(2, 3))
                            {
                                supportedLiveData.Add("LAPeak");
                            }

                            supportedLiveData.Add("LCPeak");
                            supportedLiveData.Add("LZPeak");

                            if (FirmwareVersion >= new Version(2, 3))
                            {
                                supportedLiveData.Add("LAeqI");
                            }

                            supportedLiveData.Add("LAeq16Max");
                            supportedLiveData.Add("LCeq16Max");
                            supportedLiveData.Add("LZeq16Max");
                        }

                        // CR465 sends no settings stream, so wav is null here and no "mov" chunk
                        // is read.
                        if (cap.advanced.HasFlag(CapAdvancedModes.MovingAverage) && wav != null && wav.Chunks.ContainsKey("mov"))
                        {
                            movingAverage = (MovAChunk)wav.Chunks["mov"];

                            supportedLiveData.Add(movingAverage.LeqT1DisplayName);
                            supportedLiveData.Add(movingAverage.LeqT2DisplayName);
                        }

                        if (cap.advanced.HasFlag(CapAdvancedModes.LeqBroadbandStatistics) && CurrentNoiseSystem != NoiseSystem.WHO)
                        {
                            supportedLiveData.Add("Ln1");
                            supportedLiveData.Add("Ln5");
                            supportedLiveData.Add("Ln10");
                            supportedLiveData.Add("Ln50");
                            supportedLiveData.Add("Ln90");
                            supportedLiveData.Add("Ln95");
                            supportedLiveData.Add("Ln99");

                            // Adds LAF1 to LAF16 and then LAS1 to LAS16, 32 names in all.
                            for (int i = 1; i <= 16; i++)
                            {
                                supportedLiveData.Add("LAF" + i);
                            }
                            for (int i = 1; i <= 16; i++)
                            {
                                supportedLiveData.Add("LAS" + i);
                            }
                        }

                        if (cap.octave.HasFlag(CapOctaveModes.Octave))
                        {
                            foreach (OctaveHelper.OctaveBand band in OctaveHelper.GetOctaveBands())
                            {
                                supportedLiveData.Add(band.StorageName);
                            }
                        }

                        if (cap.octave.HasFlag(CapOctaveModes.ThirdOctave))
                        {
                            foreach (OctaveHelper.ThirdOctaveBand band in OctaveHelper.GetThirdOctaveBands())
                            {
                                supportedLiveData.Add(band.StorageName);
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }

            // Runs after both branches and after the swallowed exceptions, so the parser always
            // receives the current lists, even if they are partial.
            liveDataParser.SupportedDataTypes = SupportedLiveDataTypes;
            liveDataParser.MovingAverageSettings = movingAverage;
        }

        /// <summary>
        /// Registers the instrument in the core cache; nothing is cached until both serial and
        /// model numbers are known, which ProcessIdn and related parsing provide.
        /// </summary>
        private void AddInstrumentToCache(string cpuId, bool register)
        {
            if (String.IsNullOrEmpty(this.SerialNumber) || String.IsNullOrEmpty(this.ModelNumber))
                return;

            core.AddInstrument(this.SerialNumber, this.ModelNumber, cpuId, register);
        }

        /// <summary>
        /// Saves the instrument to the database and keeps the returned ID, passing the previous ID
        /// back in so the same record can be reused.
        /// </summary>
        private void StoreInstrument(string cpuId)
        {
            instrumentDatabaseID = core.AddInstrument(dbConnection, this.SerialNumber, this.InstrumentTypeName, this.ModelNumber, this.Name, cpuId, instrumentDatabaseID);

            if (this.AutoLocation)
            {
                // Blocks for up to 15 s waiting for an INFO2 reply; on timeout instrumentInfo2
                // stays null and the location is not updated.
                this.GetInfo2();
                if (this.instrumentInfo2 != null)
                {
                    GpsStatus state = this.instrumentInfo2.GetGPSState();
                    // The location is written only when the device reports GPS support and a fix
                    // of some quality other than No_Fix.
                    if (state.IsSupported && state.Location.Accuracy != GpsPosition.SignalQualityEnum.No_Fix)
                    {
                        GpsPosition pos = state.Location;
                        core.UpdateLocation(dbConnection, instrumentDatabaseID, (double)pos.Latitude, (double)pos.Longitude);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the u-blox GPS assistance data on the device when newer data is available.
        /// Uploading is a chain: this method sends packet 0, and each "ANO OK" handled by
        /// ProcessUblox sends the next one until SendNextAssistNowPacket sends the final FLUSH.
        /// </summary>
        private async Task UpdateGPSData()
        {
            if (!hasUbloxGps)
            {
                return;
            }

            // The clock and UTC offset are sent before any assistance data, each with a local
            // timestamp.
            SetClock(DateTime.Now);
            SetUbloxUtcOffset(DateTime.Now);

            try
            {
                byte[] assistNowBytes = await AssistNowData.GetLatest();

                if (assistNowBytes != null)
                {
                    assistNowData = AssistNowData.Parse(assistNowBytes);

                    // Cleared before sending so UbloxWait waits for the reply to this command
                    // rather than returning an older one.
                    this.lastUbloxResponse = null;
                    this.connection.Send("UBLOX IDENT ANO\r\n");

                    // The stored reply has "UBLOX " removed, so for "IDENT ANO 86400"
                    // Substring(10) leaves "86400". If UbloxWait times out it returns null, and
                    // the exception that follows lands in the catch below.
                    string idnt = this.UbloxWait().Substring(10);
                    DateTime lastLoad = DateTime.MinValue;

                    if (!idnt.Contains("ERROR"))
                    {
                        // The reply is seconds since 1970-01-01; 86400 gives one day after that.
                        // An ERROR reply keeps MinValue, so any downloaded data counts as newer.
                        lastLoad = new DateTime(1970, 1, 1).AddSeconds(int.Parse(idnt));
                    }

                    // Uploads only when the downloaded data is newer than what the device last
                    // loaded; otherwise the data is discarded.
                    if (assistNowData.Time > lastLoad)
                    {
                        // The alert is built on the UI dispatcher because this method can run off
                        // the UI thread; it stays up to 30 s and is closed by ProcessUblox when
                        // the FLUSH succeeds.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            alertManager = new RadDesktopAlertManager();
                            RadDesktopAlert alert = new RadDesktopAlert
                            {
                                Header = Languages.Language.NoiseTools,
                                Icon = new Image { Width = 48, Source = new BitmapImage(new Uri(ImageManager.GetPath("window"))) },
                                IconColumnWidth = 48,
                                IconMargin = new Thickness(10, 0, 20, 0),
                                Content = Languages.Language.GpsAssistDataUpdating,
                                ShowDuration = 30000
                            };
                            alertManager.ShowAlert(alert, true);
                        }));


                        // The device's stored assistance data is cleared and acknowledged before
                        // the first packet goes out.
                        this.lastUbloxResponse = null;
                        this.connection.Send("UBLOX CLEAR ANO\r\n");
                        this.UbloxWait();

                        // Restarts the packet index; SendNextAssistNowPacket sends packet 0 and
                        // advances it.
                        this.assistNowPacket = 0;
                        this.SendNextAssistNowPacket();
                    }
                    else
                    {
                        this.assistNowData = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a download or parse error, is only logged and the pending
                // data is dropped, so no packet chain starts.
                Logger.Warning(e, LOGGER_CATEGORY_WARNING, "Problem processing GPS AssistNow data", null);

                this.assistNowData = null;
            }
        }

        /// <summary>
        /// Sends the local UTC offset in whole minutes for the given time, so daylight saving at
        /// that moment is included. For UTC+1 it sends "UBLOX UTC OFFSET 60", for UTC-5 "-300".
        /// </summary>
        private void SetUbloxUtcOffset(DateTime time)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes;

            this.lastUbloxResponse = null;
            try
            {
                // A CommunicationException while sending is ignored, and the wait below then runs
                // until its timeout because no reply arrives.
                connection.Send("UBLOX UTC OFFSET " + offset + "\r\n");
            }
            catch (CommunicationException)
            {
            }
            this.lastCommandTime = DateTime.Now;
            this.UbloxWait();
        }

        /// <summary>
        /// Polls every 100 ms until ProcessUblox stores a reply, giving up after FILEWAIT_TIMEOUT
        /// milliseconds. Returns null on timeout. The caller must clear lastUbloxResponse before
        /// sending, or an old reply returns at once.
        /// </summary>
        private string UbloxWait()
        {
            int timeCounter = 0;
            while (this.lastUbloxResponse == null)
            {
                Thread.Sleep(100);
                timeCounter += 100;

                if (timeCounter >= FILEWAIT_TIMEOUT)
                {
                    break;
                }
            }

            return this.lastUbloxResponse;
        }

        /// <summary>
        /// Sends the packet at assistNowPacket and advances the index. With 3 packets, calls send
        /// packets 0, 1 and 2, and the fourth call instead resets the state and sends FLUSH, whose
        /// "FLUSH ANO OK" reply ends the upload.
        /// </summary>
        private void SendNextAssistNowPacket()
        {
            if (assistNowPacket >= this.assistNowData.All.Count)
            {
                this.assistNowData = null;
                this.assistNowPacket = 0;

                this.lastUbloxResponse = null;
                this.connection.Send("UBLOX FLUSH ANO\r\n");
                return;
            }

            // Each packet is sent as hex text; the post-increment means the next "ANO OK" sends
            // the following packet.
            connection.Send("UBLOX ANO " + Converter.BytesToHex(this.assistNowData.All[assistNowPacket++]) + "\r\n");
        }

        /// <summary>
        /// DataReceived handler: drains every pending chunk from the connection and sends each
        /// message to the string overload.
        /// </summary>
        private void ProcessData(Connection sender)
        {
            while (sender.HasData)
            {
                string dataFull = sender.GetData();

                // In binary mode a chunk is passed on whole, because splitting on CR/LF could cut
                // binary content.
                if (sender.BinaryMode)
                {
                    ProcessData(dataFull);
                }
                else
                {
                    // Text is split on both CR and LF, so "A\r\nB" gives "A", an empty string and
                    // "B"; the empty pieces are skipped.
                    foreach (string data in dataFull.Split(new char[] { '\r', '\n' }))
                    {
                        if (data.Length <= 0)
                        {
                            continue;
                        }

                        ProcessData(data);
                    }
                }
            }

            // Receiving any data over RS232 resets the timeout counter, once per handler call
            // rather than per message.
            if (sender.Type == "RS232")
            {
                this.RS232TimeoutCounter = 0;
            }
        }

        /// <summary>
        /// Routes one message by its prefix; the first matching prefix wins. Any exception is
        /// logged here, so one bad message does not stop the others in the same chunk.
        /// </summary>
        protected virtual void ProcessData(string data)
        {
            try
            {
                if (data.StartsWith("IDN"))
                {
                    ProcessIdn(data);
                }
                else if (data.StartsWith("LIVE2") || data.StartsWith("LIVE"))
                {
                    liveDataParser.ProcessLiveData(data, ref liveEnabled);
                    // The parser's state is copied after each live line, so recording, pause,
                    // audio and calibration flags follow the latest live data.
                    isRecording = liveDataParser.IsRecording;
                    isPaused = liveDataParser.IsPaused;
                    audioRecording = liveDataParser.IsAudioRecording;
                    isCalibrationOn = liveDataParser.IsCalibrationOn;
                }
                else if (data.StartsWith("INFO2"))
                {
                    ProcessInfo2(data);
                }
                else if (data.StartsWith("INFO"))
                {
                    ProcessInfo(data);
                }
                else if (data.StartsWith("MEASURE"))
                {
                    ProcessMeasure(data);
                }
                else if (data.StartsWith("FILE OPEN"))
                {
                    ProcessFileOpen(data);
                }
                else if (data.StartsWith("FILE FIND"))
                {
                    ProcessFileFind(data);
                }
                else if (data.StartsWith("FILE RANGE"))
                {
                    ProcessFileRange(data);
                }
                else if (data.StartsWith("FILE LAST"))
                {
                    ProcessFileLast(data);
                }
                else if (data.StartsWith("FILE DOWNLOAD") || downloadBlock.Length > 0)
                {
                    ProcessFileDownload1(data);
                }
                else if (data.StartsWith("FILE UPLOAD"))
                {
                    ProcessFileUpload(data);
                }
                else if (data.StartsWith("CLOCK"))
                {
                    ProcessClock(data);
                }
                else if (data.StartsWith("UBLOX"))
                {
                    ProcessUblox(data);
                }
                else if (data.StartsWith("APPROVAL"))
                {
                    ProcessApproval(data);
                }
                else
                {
                    Logger.Information("TALNERIA.Comms", "Unknown Data", data);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                Console.WriteLine("Error processing comms.");
            }
        }

        /// <summary>
        /// Parses "INFO " replies into a new Info and stores it, which also ends the GetInfo wait.
        /// Tokens 1 and 3 are not used. A reply with too few tokens or a non-integer leaves
        /// instrumentInfo unchanged.
        /// </summary>
        private void ProcessInfo(string data)
        {
            // A reply no longer than the 5-character prefix "INFO " carries no values.
            if (data.Length <= 5)
            {
                return;
            }

            data = data.Remove(0, 5);

            try
            {
                string[] splt = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Info info = new Info();
                info.vBatt = Int32.Parse(splt[0]);
                info.preampTemp = Int32.Parse(splt[2]);
                info.preampId = Int32.Parse(splt[4]);
                info.boardId = Int32.Parse(splt[5]);
                info.ldr = Int32.Parse(splt[6]);
                info.vIn = Int32.Parse(splt[7]);
                info.vExt = Int32.Parse(splt[8]);
                info.clock = Int32.Parse(splt[9]);

                this.instrumentInfo = info;
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Parses "INFO2 " replies. Tokens 0 to 4 are required; if any is missing or malformed
        /// nothing is stored and GetInfo2 times out.
        /// </summary>
        private void ProcessInfo2(string data)
        {
            if (data.Length <= 6)
            {
                return;
            }

            data = data.Remove(0, 6);

            try
            {
                string[] temp = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Info2 info = new Info2();
                info.measCount = Int32.Parse(temp[0]);
                info.memoryFree = Single.Parse(temp[1], Converter.INTERNAL_CULTURE);
                info.audioFree = Single.Parse(temp[2], Converter.INTERNAL_CULTURE);
                info.modemSignalStrength = Int32.Parse(temp[3]);
                info.modemConnType = Int32.Parse(temp[4]);

                // Tokens 5 to 7 (hdop, latitude, longitude) are optional: if they are missing or
                // malformed, the info is stored without them and the status token is not read.
                try
                {
                    info.hdop = Single.Parse(temp[5], Converter.INTERNAL_CULTURE);
                    info.latitude = Double.Parse(temp[6], Converter.INTERNAL_CULTURE);
                    info.longitude = Double.Parse(temp[7], Converter.INTERNAL_CULTURE);
                }
                catch (FormatException)
                {
                    this.instrumentInfo2 = info;
                    return;
                }
                catch (IndexOutOfRangeException)
                {
                    this.instrumentInfo2 = info;
                    return;
                }

                // The ninth token is a status string read one character per flag, 'T' meaning
                // true; "TFT" gives preamp connected, not vertical, windshield fitted.
                if (temp.Length >= 9)
                {
                    char[] status = temp[8].ToCharArray();
                    info.preampConnected = status[0] == 'T';
                    info.preampVertical = status[1] == 'T';
                    info.windshieldFitted = status[2] == 'T';
                }

                this.instrumentInfo2 = info;
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Parses "IDN " replies as subtype, serial number and firmware version. firmwareVersion is
        /// assigned last and is what GetIdn polls for, so it should stay the last field set.
        /// </summary>
        private void ProcessIdn(string data)
        {
            if (data.Length <= 4)
            {
                return;
            }

            data = data.Remove(0, 4);

            try
            {
                string[] temp = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                this.subType = temp[0];
                this.serialNumber = temp[1];
                // An unparsable version string throws here and is swallowed, leaving
                // firmwareVersion null so GetIdn waits until its timeout.
                this.firmwareVersion = new Version(temp[2]);

                // Subtypes starting with "Model_4" are shown with spaces instead of underscores.
                if (this.subType.StartsWith("Model_4"))
                {
                    this.subType = this.subType.Replace('_', ' ');
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Updates the recording flag from "MEASURE STOPPED" or "MEASURE RUNNING"; any other status
        /// leaves it unchanged.
        /// </summary>
        private void ProcessMeasure(string data)
        {
            if (data.Length <= 8)
            {
                return;
            }

            data = data.Remove(0, 8);

            if (data.StartsWith("STOPPED"))
            {
                this.isRecording = false;
            }
            else if (data.StartsWith("RUNNING"))
            {
                this.isRecording = true;
            }
        }

        /// <summary>
        /// Parses the "CLOCK " reply with the "s" pattern (yyyy-MM-ddTHH:mm:ss); an unparsable time
        /// leaves currentTime unchanged.
        /// </summary>
        private void ProcessClock(string data)
        {
            if (data.Length <= 6)
            {
                return;
            }

            data = data.Remove(0, 6);

            try
            {
                this.currentTime = DateTime.ParseExact(data, "s", null);
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Handles two line kinds: a header listing value names, stored in prevItems, and a data
        /// line whose values are paired with those names by position and reported as one "Previous"
        /// measurement. A header must therefore arrive before the data it names.
        /// </summary>
        protected virtual void ProcessPrev(string data)
        {
            BasicMeasurement m = null;

            string[] items = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            DateTime dt;
            bool startEnd = true;

            // A line is taken as a header when it has more than four tokens and neither the
            // third-last nor the second-last token parses as a date.
            if (items.Length > 4 && !DateTime.TryParse(items[items.Length - 3], out dt) && !DateTime.TryParse(items[items.Length - 2], out dt))
            {
                OctaveHelper.OctaveBand[] octaveBands = OctaveHelper.GetOctaveBands();
                OctaveHelper.ThirdOctaveBand[] thirdOctaveBands = OctaveHelper.GetThirdOctaveBands();

                List<string> temp = new List<string>();
                for (var i = 0; i < items.Length; i++)
                {
                    // A trailing 'T' is trimmed from each name before mapping.
                    string k = items[i].TrimEnd(new char[] { 'T' });
                    string nk = "";
                    if (k.StartsWith("OCT"))
                    {
                        try
                        {
                            // "OCT3" maps to the octave band at index 3; a non-numeric index keeps
                            // the raw name. "3OCT" names do not start with "OCT", so they reach
                            // the next branch.
                            nk = octaveBands[Int32.Parse(k.Substring(3))].StorageName;
                        }
                        catch (FormatException)
                        {
                            nk = k;
                        }

                        temp.Add(nk);
                    }
                    else if (k.StartsWith("3OCT"))
                    {
                        try
                        {
                            nk = thirdOctaveBands[Int32.Parse(k.Substring(4))].StorageName;
                        }
                        catch (FormatException)
                        {
                            nk = k;
                        }

                        temp.Add(nk);
                    }
                    else
                    {
                        nk = k;
                        temp.Add(nk);
                    }
                }

                this.prevItems = temp.ToArray();
                return;
            }

            // If the third-last token is a date, the line ends with start, duration and overload;
            // otherwise it ends with start and overload.
            startEnd = !DateTime.TryParse(items[items.Length - 3], out dt);

            if (liveDataParser.CheckLiveDataIntegrity(data, items))
            {
                IList<AcousticValue> av = new List<AcousticValue>();

                // Token 0 is skipped, and values past the end of the header are dropped, so a
                // value is paired with the header name at the same position.
                for (int i = 1; i < items.Length; i++)
                {
                    if (i >= this.prevItems.Length)
                    {
                        break;
                    }

                    string item = items[i];
                    string status = "  ";
                    // A 'U' anywhere in the value marks it as under range and is removed from the
                    // stored value, so "45.2U" gives "45.2".
                    if (item.ToUpper().Contains("U"))
                    {
                        status = "Under Range";
                    }

                    item = item.ToUpper().Replace("U", "");

                    av.Add(new AcousticValue(prevItems[i], item, "", status));
                }

                m = new BasicMeasurement();

                foreach (AcousticValue a in av)
                {
                    m.AcousticValues.Add(a);
                }

                if (!startEnd)
                {
                    DateTime start = DateTime.ParseExact(items[items.Length - 3], "yyyy'-'MM'-'dd'T'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
                    m.BasicValues.Add(new BasicValue("StartTime", start));
                    // Duration is "seconds.milliseconds": "12.500" gives 12 s and 500 ms, and
                    // EndTime is start plus that span.
                    string[] dur = items[items.Length - 2].Split(new char[] { '.' });
                    TimeSpan d = new TimeSpan(0, 0, 0, Int32.Parse(dur[0]), Int32.Parse(dur[1]));
                    m.BasicValues.Add(new BasicValue("Duration", d));
                    m.BasicValues.Add(new BasicValue("EndTime", start.Add(d)));
                    // A last token of "T" (any case) marks overload; anything else is stored as no
                    // overload.
                    if (items[items.Length - 1].ToUpper() == "T")
                        m.BasicValues.Add(new BasicValue("Overload", true));
                    else
                        m.BasicValues.Add(new BasicValue("Overload", false));
                }
                else
                {
                    DateTime start = DateTime.ParseExact(items[items.Length - 2], "yyyy'-'MM'-'dd'T'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
                    m.BasicValues.Add(new BasicValue("StartTime", start));
                    if (items[items.Length - 1].ToUpper() == "T")
                        m.BasicValues.Add(new BasicValue("Overload", true));
                    else
                        m.BasicValues.Add(new BasicValue("Overload", false));
                }

                InvokeDownloadCompleted("Previous", true, new List<Measurement>() { m });
            }
        }

        /// <summary>
        /// Stores every "UBLOX " reply for UbloxWait and drives the AssistNow upload chain from the
        /// device's acknowledgements.
        /// </summary>
        private void ProcessUblox(string data)
        {
            if (data.Length <= 6)
            {
                return;
            }

            data = data.Remove(0, 6);
            // Stored before any checks, so UbloxWait returns on every reply, including errors.
            this.lastUbloxResponse = data;

            if (data == "ANO OK")
            {
                // Each acknowledged packet triggers the next, keeping exactly one packet in
                // flight.
                this.SendNextAssistNowPacket();
            }
            else if (data.StartsWith("ANO ERROR"))
            {
                Logger.Warning(LOGGER_CATEGORY_WARNING, "Error during ublox upload. restarting", data);

                // On an upload error the device data is cleared and the upload restarts from
                // packet 0. This runs as a separate task so UbloxWait does not block the
                // data-received path that sets lastUbloxResponse.
                Task.Run(() =>
                {
                    this.lastUbloxResponse = null;
                    this.connection.Send("UBLOX CLEAR ANO\r\n");
                    this.UbloxWait();

                    this.assistNowPacket = 0;
                    this.SendNextAssistNowPacket();
                });
            }
            else if (data == "UTC OFFSET OK"
                    || data.StartsWith("IDENT ANO")
                    || data == "CLEAR ANO OK")
            {
            }
            else if (data == "FLUSH ANO OK")
            {
                // The whole upload has been acknowledged: the progress alert is closed and a
                // completion alert shown for 3 s. alertManager is the one created in
                // UpdateGPSData.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    alertManager.CloseAllAlerts(false);
                    RadDesktopAlert alert = new RadDesktopAlert
                    {
                        Header = Languages.Language.NoiseTools,
                        Icon = new Image { Width = 48, Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick"))) },
                        IconColumnWidth = 48,
                        IconMargin = new Thickness(10, 0, 20, 0),
                        Content = Languages.Language.GpsAssistDataUpdated,
                        ShowDuration = 3000
                    };
                    alertManager.ShowAlert(alert, false);
                }));
            }
            else
            {
                Logger.Warning(LOGGER_CATEGORY_WARNING, "Error during ublox command", data);
            }
        }

        /// <summary>
        /// Asks for INFO and blocks until ProcessInfo stores a result or 15 s pass (150 polls of
        /// 100 ms). On timeout instrumentInfo stays null. Skipped during a file transfer, leaving
        /// the previous value.
        /// </summary>
        private void GetInfo()
        {
            if (fileTransfer == FileTransferState.InProgress)
            {
                return;
            }

            this.instrumentInfo = null;
            try
            {
                connection.Send("INFO?\r\n");
                int timeoutCounter = 0;
                while (this.instrumentInfo == null)
                {
                    Thread.Sleep(100);
                    timeoutCounter += 100;

                    if (timeoutCounter >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// Same pattern as GetInfo for INFO2; callers must check instrumentInfo2 for null after a
        /// timeout.
        /// </summary>
        private void GetInfo2()
        {
            if (fileTransfer == FileTransferState.InProgress)
            {
                return;
            }

            this.instrumentInfo2 = null;
            try
            {
                connection.Send("INFO2?\r\n");

                int counter = 0;
                while (this.instrumentInfo2 == null)
                {
                    Thread.Sleep(100);
                    counter += 100;

                    if (counter >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// Asks for IDN and waits for ProcessIdn to set firmwareVersion. It also gives up at once
        /// if the connection drops; in either case firmwareVersion stays null.
        /// </summary>
        private void GetIdn()
        {
            this.firmwareVersion = null;

            try
            {
                connection.Send("IDN?\r\n");

                int counter = 0;
                int timeout = 15000;
                while (this.firmwareVersion == null)
                {
                    Thread.Sleep(100);
                    counter += 100;

                    if (counter >= timeout || !connection.IsConnected)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegates to the same method on the same
        /// object compare equal.
        /// </summary>
        public override void StopCommunication()
        {
            connection.DataReceived -= new Connection.DataReceivedEventHandler(ProcessData);
        }

        /// <summary>
        /// Must be called before any blocking query, because replies only reach the parsers through
        /// this handler.
        /// </summary>
        public override void StartCommunication()
        {
            connection.DataReceived += new Connection.DataReceivedEventHandler(ProcessData);
        }

        /// <summary>
        /// Returns Name, or the type string if reading Name throws CommunicationException.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return this.Name;
            }
            catch (CommunicationException)
            {
                return type;
            }
        }

        #region Properties

        /// <summary>
        /// True only for CR247, CR365 and CR465 instances.
        /// </summary>
        public bool IsInvictus
        {
            get
            {
                return (this is CR247 || this is CR365 || this is CR465);
            }
        }

        #endregion Properties
        
        #region Virtual Methods

        /// <summary>
        /// Virtual so a subclass can supply a different settings stream from a device file path.
        /// </summary>
        protected virtual SettingsStream CreateSettingsStream(string filename, FileAccess access)
        {
            return new SettingsStream(filename, access);
        }

        /// <summary>
        /// Virtual counterpart for settings received as bytes over the protocol.
        /// </summary>
        protected virtual SettingsStream CreateSettingsStream(MemoryStream stream)
        {
            return new SettingsStream(stream);
        }

        /// <summary>
        /// Does nothing here; a subclass can override it to handle live audio bytes.
        /// </summary>
        protected virtual void LiveAudioReceived(byte[] data)
        {
        }

        #endregion Virtual Methods
    }
}
