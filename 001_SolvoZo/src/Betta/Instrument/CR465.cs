/*
 * Drives a CR:465 instrument over a line-based text protocol: commands ending in CR LF go out
 * through the connection, and each reply line comes back through ProcessData, which dispatches on
 * its leading keyword to a parser that fills shared fields or raises events. Six query methods
 * clear a nullable field, send a query and poll it every 100 ms for up to 15 s, while Calibrate
 * and GetDiagnostics wait with no limit. Calibration and live-buffer transfers start a thread-pool
 * loop that keeps sending status queries until a final reply clears its flag. Other live and
 * unrecognised lines go to the CR247 base.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.SMS.Error;
using System.Linq;


namespace SolvoZo.Betta.Instrument
{
    internal class CR465 : CR247
    {
        #region Constants

        /// <summary>
        /// Category given to Logger.Exception by every catch in this class that logs.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.CR465";

        #endregion

        #region Enums

        /// <summary>
        /// StartActuator maps each member to a command token, e.g. Tone_1k to "1K" and WhiteNoise
        /// to "WHITE".
        /// </summary>
        public enum ActuatorSignal
        {
            Tone_500,
            Tone_1k,
            Tone_2k,
            Tone_4k,
            Tone_8k,
            Tone_16k,
            WhiteNoise
        }

        #endregion

        #region Events

        /// <summary>
        /// LivebufferReceived fires when a LIVEBUFFER reply other than STARTED or BUSY arrives;
        /// success is true only when that reply begins with IDLE or DONE.
        /// </summary>
        public delegate void LivebufferReceivedEventHandler(InstrumentBase sender, bool success);
        public event LivebufferReceivedEventHandler LivebufferReceived;

        private void InvokeLivebufferReceived(InstrumentBase sender, bool success)
        {
            if (LivebufferReceived != null)
            {
                LivebufferReceived(sender, success);
            }
        }

        /// <summary>
        /// LiveInfoReceived fires for each LIVEINFO data line that passes the parser's integrity
        /// check; since LiveInfo is a struct, handlers get a copy of the shared liveInfo field.
        /// </summary>
        public delegate void LiveInfoReceivedEventHandler(InstrumentBase sender, DateTime time, LiveInfo data);
        public event LiveInfoReceivedEventHandler LiveInfoReceived;

        private void InvokeLiveInfoReceived(DateTime time, LiveInfo data)
        {
            if (LiveInfoReceived != null)
            {
                LiveInfoReceived(this, time, data);
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Reply slot for the three actuator commands: null means no reply yet, and ProcessActuator
        /// sets true or false. Each waiting method clears it before sending, so an older reply
        /// cannot answer a new request.
        /// </summary>
        private bool? actuatorResp;
        /// <summary>
        /// Reply slot for CheckLiveInfoEnabled, set only by a LIVEINFO STOPPED or RUNNING line.
        /// </summary>
        private bool? liveInfoResp;
        /// <summary>
        /// Null until ProcessLastCal parses a full LASTCAL reply; GetLastCal clears it, then polls
        /// it.
        /// </summary>
        private LastCal? lastCal;
        /// <summary>
        /// Null until ProcessCalInfo parses a CALINFO reply; GetCalInfo clears it, then polls it.
        /// </summary>
        private CalInfo? calInfo;
        /// <summary>
        /// One struct reused for every LIVEINFO data line; each parsed line overwrites its fields
        /// in place.
        /// </summary>
        private LiveInfo liveInfo;

        /// <summary>
        /// Writer over the caller's stream, non-null only between GetDiagnostics creating it and
        /// ProcessData disposing it at the terminating DIAGNOSTICS line.
        /// </summary>
        StreamWriter diagStream;

        /// <summary>
        /// Filled by CR465_CalibrationComplete; Calibrate treats a non-null calStatus as the signal
        /// that calibration has ended.
        /// </summary>
        bool calSuccess;
        string calStatus;
        float calCorrection;

        /// <summary>
        /// Null while a diagnostics run is pending; ProcessData sets it when a DIAGNOSTICS line
        /// ends the capture.
        /// </summary>
        bool? diagnosticsSuccess;

        #endregion

        #region Propties

        /// <summary>
        /// Set from incoming LIVE2 (true) or LIVE (false) lines that carry more than two tokens,
        /// not from the command that was sent.
        /// </summary>
        public bool IsFastLiveData { get; private set; }

        /// <summary>
        /// True while a live-buffer transfer is running; clearing it also stops the background
        /// LIVEBUFFER? poller after its current sleep.
        /// </summary>
        public bool IsSendingLiveBuffer { get; private set; }

        /// <summary>
        /// While true, ProcessData writes every incoming line to diagStream and does no other
        /// dispatch.
        /// </summary>
        public bool IsSendingDiagnostics { get; private set; }

        /// <summary>
        /// Set by StartLiveInfo and StopLiveInfo after a successful send, and overwritten by
        /// LIVEINFO STOPPED or RUNNING replies.
        /// </summary>
        public bool IsLiveInfoEnabled { get; private set; }

        public bool IsCalibrationOn { get { return isCalibrationOn; } }

        public bool IsLastLiveDataValid { get { return liveDataParser.IsLastLiveDataValid; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Instance with no connection or core, chaining to the main constructor.
        /// </summary>
        public CR465()
            : this(null, null)
        {
            // These run after the chained constructors, so they replace whatever was set there: no
            // measurement types, and RS232 as the only connection type.
            this.supportedMeasurementTypes = new string[0];
            this.supportedConnectionTypes = new string[] { "RS232" };
        }

        public CR465(Connection conn, Core core)
            : base(conn, core)
        {
            type = "CR:465";

            IsFastLiveData = false;
            IsLiveInfoEnabled = false;
            IsSendingLiveBuffer = false;
            IsSendingDiagnostics = false;

            // Parsed live data is routed through delegates bound with base., so the CR247
            // time-history and live-data-event implementations are used even if overridden.
            liveDataParser = new LiveDataParser(true) {

                ClearTimeHistory = base.ClearTimeHistory,
                AddTimeHistory = base.AddTimeHistory,
                DataReceived = base.InvokeLiveDataReceived
            };
        }

        #endregion

        /// <summary>
        /// Builds a new CR465 bound to the given connection and core.
        /// </summary>
        public override InstrumentBase Create(Connection conn, Core core)
        {
            return new CR465(conn, core);
        }

        #region Calibration

        /// <summary>
        /// Actuator with Simple correction sends CALIBRATE CHECK, Actuator with any other
        /// correction sends CALIBRATE ACTUATOR, and any other type sends CALIBRATE ACOUSTIC,
        /// ignoring the correction type. It only sends, with no connection check; replies are
        /// handled by ProcessCalibrate.
        /// </summary>
        public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            lastCommandTime = DateTime.Now;

            if (type == CalibrationType.Actuator)
            {
                if (correctionType == CalibrationCorrectionType.Simple)
                {
                    connection.Send("CALIBRATE CHECK\r\n");
                }
                else
                {
                    connection.Send("CALIBRATE ACTUATOR\r\n");
                }
            }
            else
            {
                connection.Send("CALIBRATE ACOUSTIC\r\n");
            }
        }

        public override bool IsCalibrationSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Blocking wrapper around StartCalibration. It returns only after CalibrationComplete
        /// fires with a non-null status or the connection is lost. The wait has no timeout, so a
        /// reply that never arrives on a live connection blocks the caller.
        /// </summary>
        public override bool Calibrate(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            // Reset before subscribing, so a status left from an earlier run cannot end the wait
            // at once; if the connection drops, calSuccess stays false and the method returns
            // false.
            calStatus = null;
            calSuccess = false;

            // Removal in the finally works with a new delegate instance because delegates compare
            // equal by target and method, so the handler is detached even if StartCalibration
            // throws.
            this.CalibrationComplete += new InstrumentBase.CalibrationCompleteEventHandler(CR465_CalibrationComplete);

            try
            {
                this.StartCalibration(type, correctionType);

                // Every ending path in ProcessCalibrate raises CalibrationComplete with a non-null
                // status, which ends this loop; ProcessData must run on another thread while this
                // one sleeps.
                while (calStatus == null && IsConnected)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            finally
            {
                this.CalibrationComplete -= new InstrumentBase.CalibrationCompleteEventHandler(CR465_CalibrationComplete);
            }

            if (calSuccess)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the outcome for Calibrate; setting calStatus non-null is what ends Calibrate's
        /// loop.
        /// </summary>
        private void CR465_CalibrationComplete(InstrumentBase sender, bool success, string status, float correction)
        {
            calSuccess = success;
            calStatus = status;
            calCorrection = correction;
        }

        #endregion

        /// <summary>
        /// Sends RESTART, ignores any send failure, waits one second and then disconnects
        /// regardless; a RESTART line coming back is ignored by ProcessData.
        /// </summary>
        public override void Restart()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                connection.Send("RESTART\r\n");
            }
            catch (Exception)
            {
            }

            System.Threading.Thread.Sleep(1000);
            Disconnect();
        }

        #region Live audio

        /// <summary>
        /// Live audio is not available on this model; both live-audio members throw
        /// NotSupportedException.
        /// </summary>
        public override void EnableLiveAudio(bool enabled)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetLiveAudio()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Memory commands

        /// <summary>
        /// Throws on this model regardless of state.
        /// </summary>
        public override bool ClearMemory()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Modbus

        #endregion

        #region SMS

        public override void GetMeasurements(DateTime from, DateTime to, string type)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Live

        /// <summary>
        /// Rebuilds livedata with a zero dB placeholder per requested type, then sends one LIVE2
        /// command listing the types. For types { "T1", X } where X ends in Hz and sits at octave
        /// index 3, the command is "LIVE2 START TIME T1 oct3". liveEnabled is set only after Send
        /// returns; timeout and communication failures are swallowed and leave it unchanged, though
        /// livedata has already been rebuilt.
        /// </summary>
        public override void StartFastLiveData(IList<string> types)
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                // Store types reference
                currentLiveDataTypes = types;

                // Prepare live items
                this.livedata.Clear();

                foreach (string item in types)
                {
                    this.livedata.Add(new Data.AcousticValue(item, 0, "dB"));
                }

                // Make request
                Data.Calculation.OctaveHelper.OctaveBand[] octaveBands = Data.Calculation.OctaveHelper.GetOctaveBands();
                Data.Calculation.OctaveHelper.ThirdOctaveBand[] thirdOctaveBands = Data.Calculation.OctaveHelper.GetThirdOctaveBands();

                var command = new System.Text.StringBuilder();
                // TIME is always requested first, ahead of the caller's types.
                command.Append("LIVE2 START TIME");

                foreach (string item in types)
                {
                    command.Append(" ");

                    // An item ending in Hz3 does not end in Hz, so the two suffix tests cannot
                    // both match; octave items use lowercase oct, third-octave items 3oct, and
                    // other items are sent as they are.
                    if (item.EndsWith("Hz"))
                    {
                        int index = Data.Calculation.OctaveHelper.GetBandIndex(x => x.StorageName == item, octaveBands);
                        command.Append("oct" + index);
                    }
                    else if (item.EndsWith("Hz3"))
                    {
                        int index = Data.Calculation.OctaveHelper.GetBandIndex(x => x.StorageName == item, thirdOctaveBands);
                        command.Append("3oct" + index);
                    }
                    else
                    {
                        command.Append(item);
                    }
                }

                command.Append("\r\n");

                connection.Send(command.ToString());

                liveEnabled = true;
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Routes each incoming line by prefix. Order matters: diagnostics capture comes first, and
        /// LIVEBUFFER, LIVEINFO and LIVE2 are tested before LIVE because each of them also starts
        /// with LIVE.
        /// </summary>
        protected override void ProcessData(string data)
        {
            try
            {
                // During diagnostics every line, including the terminating one, is written and
                // flushed at once so the caller's stream keeps up with the transfer. The
                // DIAGNOSTICS SENDING line itself is not written, as the flag is still false when
                // it arrives.
                if (IsSendingDiagnostics)
                {
                    if (diagStream != null)
                    {
                        diagStream.WriteLine(data);
                        diagStream.Flush();
                    }

                    // Any line starting with DIAGNOSTICS ends the capture; only one starting
                    // DIAGNOSTICS DONE counts as success, so any other ending line makes
                    // GetDiagnostics return false.
                    if (data.StartsWith("DIAGNOSTICS"))
                    {
                        if (diagStream != null)
                        {
                            diagStream.Dispose();
                            diagStream = null;
                        }

                        IsSendingDiagnostics = false;

                        if (data.StartsWith("DIAGNOSTICS DONE"))
                        {
                            diagnosticsSuccess = true;
                        }
                        else
                        {
                            diagnosticsSuccess = false;
                        }
                    }
                }
                else if (data.StartsWith("CALIBRATE"))
                {
                    ProcessCalibrate(data);
                }
                else if (data.StartsWith("DIAGNOSTICS SENDING"))
                {
                    IsSendingDiagnostics = true;
                }
                else if (data.StartsWith("LIVEBUFFER"))
                {
                    ProcessLivebuffer(data);
                }
                else if (data.StartsWith("LIVEINFO"))
                {
                    ProcessLiveinfo(data);
                }
                else if (data.StartsWith("LIVE2"))
                {
                    // Only verify the first 'particle live status' gidl that includes the list of measurement types
                    var particles = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Only a line with more than two tokens changes the flag; e.g. "LIVE2 START"
                    // splits into two tokens and leaves it, while a line listing types sets it.
                    // The line still goes on to the base either way.
                    if (particles.Length > 2)
                    {
                        IsFastLiveData = true;
                    }

                    base.ProcessData(data);
                }
                else if (data.StartsWith("LIVE"))
                {
                    // Only verify the first 'particle live status' gidl that includes the list of measurement types
                    var particles = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Same rule for LIVE lines, which mark live data as not fast.
                    if (particles.Length > 2)
                    {
                        IsFastLiveData = false;
                    }

                    base.ProcessData(data);
                }
                else if (data.StartsWith("RESTART") || data.StartsWith("SHUTDOWN"))
                {
                    // Do nothing
                }
                else if (data.StartsWith("LASTCAL"))
                {
                    ProcessLastCal(data);
                }
                else if (data.StartsWith("CALINFO"))
                {
                    ProcessCalInfo(data);
                }
                else if (data.StartsWith("ACTUATOR"))
                {
                    ProcessActuator(data);
                }
                else
                {
                    base.ProcessData(data);
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler, such as a FormatException from int.Parse in
                // ProcessLiveinfo, is logged here and the line dropped, so it never reaches the
                // code that delivered the line.
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// Lines naming a start command are replies to StartCalibration; every other CALIBRATE line
        /// is a status reply, such as those answering the CALIBRATE? poll.
        /// </summary>
        private void ProcessCalibrate(string data)
        {
            // Acoustic, Actuator, Check
            if (data.StartsWith("CALIBRATE ACTUATOR") || data.StartsWith("CALIBRATE ACOUSTIC") || data.StartsWith("CALIBRATE CHECK"))
            {
                // STARTED or BUSY starts one poller, guarded by calibrating so a repeated reply
                // does not start a second one. It waits 2 s, then sends CALIBRATE? every 500 ms,
                // so the first query goes out about 2.5 s after the reply. It stops once a final
                // status clears calibrating, or on a send failure, which it logs.
                if (data.Contains("STARTED") || data.Contains("BUSY"))
                {
                    if (!calibrating)
                    {
                        calibrating = true;

                        System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                        {
                            System.Threading.Thread.Sleep(2000); // Give CR 2 seconds to calibrate before we check status, no need to flood the CR with message so get the
                            // calibrate? status once every 500ms.
                            try
                            {
                                while (calibrating)
                                {
                                    System.Threading.Thread.Sleep(500);
                                    connection.Send("CALIBRATE?\r\n");
                                }
                            }
                            catch (Exception ex)
                            {
                                calibrating = false;
                                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                            }
                        });
                    }
                }
                else
                {
                    // A start reply that is neither STARTED nor BUSY counts as a failed
                    // calibration.
                    calibrating = false;
                    InvokeError(this, "CalibrationError");
                    InvokeCalibrationComplete(this, false, "Failed", 0);
                }
            }
            else
            {
                // Progress lines keep calibrating set and publish Calibrating as the status
                // message without ending the run.
                if (data.Contains("INITIALISING") || data.Contains("CALIBRATING"))
                {
                    calibrating = true;
                    statusMessage = "Calibrating";
                    InvokeStatusChanged(this);
                }
                else if (data.Contains("SUCCESS"))
                {
                    calibrating = false;
                    // The correction is the last space-separated token: for "CALIBRATE SUCCESS 1"
                    // the substring is " 1", whose leading space float.Parse accepts, so corr is 1
                    // and the status message becomes "CalibrationCorrection;1".
                    var corrIndex = data.LastIndexOf(' ');
                    var corr = float.Parse(data.Substring(corrIndex, data.Length - corrIndex), Extra.Converter.INTERNAL_CULTURE);
                    statusMessage = "CalibrationCorrection;" + corr.ToString();
                    InvokeStatusChanged(this);
                    InvokeCalibrationComplete(this, true, "Successful", corr);
                }
                else if (data.Contains("WINDSHIELD OFF"))
                {
                    // Each failure clears calibrating, which stops the poller, and raises
                    // CalibrationComplete with a non-null status, which ends Calibrate's wait;
                    // only the status text differs between failure kinds.
                    calibrating = false;
                    InvokeError(this, "CalibrationError");
                    InvokeCalibrationComplete(this, false, "FailedWindshieldOff", 0);
                }
                else if (data.Contains("NOISE TOO HIGH"))
                {
                    calibrating = false;
                    InvokeError(this, "CalibrationError");
                    InvokeCalibrationComplete(this, false, "FailedNoiseTooHigh", 0);
                }
                else if (data.Contains("OFFSET TOO LARGE"))
                {
                    calibrating = false;
                    InvokeError(this, "CalibrationError");
                    InvokeCalibrationComplete(this, false, "FailedOffsetTooLarge", 0);
                }
                else
                {
                    calibrating = false;
                    InvokeError(this, "CalibrationError");
                    InvokeCalibrationComplete(this, false, "Failed", 0);
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Same pattern as Restart with SHUTDOWN: a send failure is ignored and the connection is
        /// always dropped after one second.
        /// </summary>
        public void Shutdown()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                connection.Send("SHUTDOWN\r\n");
            }
            catch (Exception)
            {
            }
            System.Threading.Thread.Sleep(1000);
            Disconnect();
        }

        /// <summary>
        /// Only sends the request; the transfer's progress and end arrive as LIVEBUFFER lines
        /// handled by ProcessLivebuffer, which raises LivebufferReceived.
        /// </summary>
        public void GetLiveBuffer()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            connection.Send("LIVEBUFFER\r\n");
            lastCommandTime = DateTime.Now;
        }

        /// <summary>
        /// Same as GetLiveBuffer with the RECENT variant of the command.
        /// </summary>
        public void GetRecentLiveBuffer()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            connection.Send("LIVEBUFFER RECENT\r\n");
            lastCommandTime = DateTime.Now;
        }

        private void ProcessLivebuffer(string data)
        {
            // Strips the 11-character "LIVEBUFFER " prefix, keyword and space; a line of 11
            // characters or fewer has no status after it and is ignored.
            if (data.Length <= 11) // for "LIVEBUFFER"
            {
                return;
            }

            data = data.Remove(0, 11);

            // STARTED or BUSY starts a single poller, guarded by IsSendingLiveBuffer. It sleeps 1
            // s, then sends LIVEBUFFER? once a second, so the first query goes out about 2 s after
            // the reply. It ends when a final reply clears the flag, or on a send failure, which
            // it logs.
            if (data.StartsWith("STARTED") || data.StartsWith("BUSY"))
            {
                if (!IsSendingLiveBuffer)
                {
                    IsSendingLiveBuffer = true;

                    System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                    {
                        System.Threading.Thread.Sleep(1000); // Give CR 1 second to start responding before we check status

                        try
                        {
                            while (IsSendingLiveBuffer)
                            {
                                // Send status request only once per second to avoid flooding the memory of the back-end

                                System.Threading.Thread.Sleep(1000);
                                connection.Send("LIVEBUFFER?\r\n");
                            }
                        }
                        catch (Exception ex)
                        {
                            IsSendingLiveBuffer = false;
                            Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                        }
                    });

                }
            }
            else
            {
                // Any other status ends the transfer: clearing the flag stops the poller, and only
                // IDLE or DONE count as success, e.g. "LIVEBUFFER DONE" gives true.
                IsSendingLiveBuffer = false;

                var success = data.StartsWith("IDLE") || data.StartsWith("DONE");

                InvokeLivebufferReceived(this, success);
            }
        }

        /// <summary>
        /// Returns null on timeout; a send failure other than TimeoutException reaches the caller.
        /// </summary>
        public LastCal? GetLastCal()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            lastCal = null;

            try
            {
                lastCommandTime = DateTime.Now;
                connection.Send("LASTCAL?\r\n");

                // elapsed counts only the sleeps, so the limit is 150 sleeps of 100 ms and the
                // real wait is at least 15 s. The loop ends early only if ProcessData runs on
                // another thread and fills lastCal.
                long elapsed = 0;

                while (!lastCal.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            return lastCal;
        }

        private void ProcessLastCal(string data)
        {
            // Strips the 8-character "LASTCAL " prefix; a line of 8 characters or fewer is ignored
            // and leaves lastCal null.
            if (data.Length <= 8) // for 'LASTCAL'
            {
                return;
            }

            data = data.Remove(0, 8); // Remove beginning "LASTCAL "

            try
            {
                var elems = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var result = new LastCal();

                // NONE yields a result with only Status set, so MeasuredOffset stays null and Date
                // stays DateTime.MinValue.
                if (elems[0] == "NONE")
                {
                    result.Status = "NONE";
                }
                else
                {
                    // ACTUATOR maps to Actuator and every other word to Acoustic. Tokens follow as
                    // status, T/F offset-updated flag, measured offset, expected level and
                    // timestamp, e.g. "LASTCAL ACOUSTIC OK T 1 94 <time>" gives OffsetUpdated
                    // true, MeasuredOffset 1 and ExpectedLevel 94.
                    if (elems[0] == "ACTUATOR")
                    {
                        result.Type = CalibrationType.Actuator;
                    }
                    else
                    {
                        result.Type = CalibrationType.Acoustic;
                    }

                    result.Status = elems[1];
                    result.OffsetUpdated = elems[2] == "T";
                    result.MeasuredOffset = float.Parse(elems[3], Extra.Converter.INTERNAL_CULTURE);
                    result.ExpectedLevel = float.Parse(elems[4], Extra.Converter.INTERNAL_CULTURE);

                    DateTime date;
                    // "s" is the sortable yyyy-MM-ddTHH:mm:ss pattern; a token that does not match
                    // leaves date as DateTime.MinValue rather than failing the parse.
                    DateTime.TryParseExact(elems[5], "s", null, System.Globalization.DateTimeStyles.None, out date);
                    result.Date = date;
                }

                // Set only after every token parsed; a short or malformed reply is swallowed by
                // the catches below, leaving lastCal null so GetLastCal times out and returns
                // null.
                this.lastCal = result;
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
        /// Same wait as GetLastCal on the calInfo slot, returning null after about 15 s with no
        /// reply.
        /// </summary>
        public CalInfo? GetCalInfo()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            calInfo = null;

            try
            {
                lastCommandTime = DateTime.Now;
                connection.Send("CALINFO?\r\n");

                long elapsed = 0;

                while (!calInfo.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            return calInfo;
        }

        private void ProcessCalInfo(string data)
        {
            if (data.Length <= 8) // for 'CALINFO'
            {
                return;
            }

            // Strips the 8-character "CALINFO " prefix; shorter lines were already ignored.
            data = data.Remove(0, 8); // Remove beginning "CALINFO "


            try
            {
                var elems = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var result = new CalInfo();

                // CALINFO NONE still yields a non-null result with Offset 0 and Date MinValue, so
                // GetCalInfo returns a value rather than timing out. Otherwise the tokens are
                // offset and an "s"-format timestamp.
                if (elems[0] != "NONE")
                {
                    result.Offset = float.Parse(elems[0], Extra.Converter.INTERNAL_CULTURE);

                    DateTime date;
                    DateTime.TryParseExact(elems[1], "s", null, System.Globalization.DateTimeStyles.None, out date);
                    result.Date = date;
                }

                this.calInfo = result;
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
        /// Blocks until the instrument sends a DIAGNOSTICS terminating line, with no timeout. The
        /// caller keeps ownership of the stream. The writer is disposed when the run ends, and
        /// the stream beneath it is left open.
        /// </summary>
        public bool GetDiagnostics(Stream stream)
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }

            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // UTF-8 without a byte order mark that throws on invalid characters, with a
            // 1024-character buffer; leaveOpen is what keeps the caller's stream usable after
            // disposal.
            diagStream = new StreamWriter(stream, new System.Text.UTF8Encoding(false, true), 1024, true);

            // isBusy makes the busy-checked commands, such as the actuator and GPS sync methods,
            // throw BusyException while the run lasts.
            isBusy = true;
            diagnosticsSuccess = null;

            connection.Send("DIAGNOSTICS\r\n");
            lastCommandTime = DateTime.Now;

            // Polls once a second; the loop ends only when ProcessData, running on another thread,
            // sees the terminating line.
            while (!diagnosticsSuccess.HasValue)
            {
                System.Threading.Thread.Sleep(1000);
            }

            isBusy = false;

            if (diagnosticsSuccess.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends ACTUATOR ON with the signal's token, e.g. Tone_16k gives "ACTUATOR ON 16K", then
        /// waits up to about 15 s. Returns true only for a positive reply; no reply, a negative one
        /// or a timeout all give false.
        /// </summary>
        public bool StartActuator(ActuatorSignal signal)
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }

            try
            {
                lastCommandTime = DateTime.Now;
                actuatorResp = null;

                string cmdSignal = "";
                switch (signal)
                {
                    case ActuatorSignal.Tone_500:
                        cmdSignal = "500";
                        break;
                    case ActuatorSignal.Tone_1k:
                        cmdSignal = "1K";
                        break;
                    case ActuatorSignal.Tone_2k:
                        cmdSignal = "2K";
                        break;
                    case ActuatorSignal.Tone_4k:
                        cmdSignal = "4K";
                        break;
                    case ActuatorSignal.Tone_8k:
                        cmdSignal = "8K";
                        break;
                    case ActuatorSignal.Tone_16k:
                        cmdSignal = "16K";
                        break;
                    case ActuatorSignal.WhiteNoise:
                        cmdSignal = "WHITE";
                        break;
                }

                connection.Send("ACTUATOR ON " + cmdSignal + "\r\n");

                long elapsed = 0;

                while (!actuatorResp.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            if (actuatorResp.HasValue && actuatorResp.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same wait as StartActuator; true needs a reply containing OK or ON, as judged by
        /// ProcessActuator.
        /// </summary>
        public bool StopActuator()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }

            try
            {
                lastCommandTime = DateTime.Now;
                actuatorResp = null;

                connection.Send("ACTUATOR OFF\r\n");

                long elapsed = 0;

                while (!actuatorResp.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            if (actuatorResp.HasValue && actuatorResp.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Queries the actuator state: a reply containing ON gives true, OFF gives false, and no
        /// reply within about 15 s gives false too.
        /// </summary>
        public bool GetActuatorStatus()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }

            try
            {
                lastCommandTime = DateTime.Now;
                actuatorResp = null;

                connection.Send("ACTUATOR?\r\n");

                long elapsed = 0;

                while (!actuatorResp.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            if (actuatorResp.HasValue && actuatorResp.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ProcessActuator(string data)
        {
            // Strips the 9-character "ACTUATOR " prefix; lines of 9 characters or fewer are
            // ignored.
            if (data.Length <= 9) // for "ACTUATOR"
            {
                return;
            }

            data = data.Remove(0, 9);

            // Positive words are tested first. A reply containing none of the listed words leaves
            // actuatorResp null, so the waiting method keeps polling until its timeout.
            if (data.Contains("OK") || data.Contains("ON"))
            {
                actuatorResp = true;
            }
            else if (data.Contains("BUSY") || data.Contains("FAILED") || data.Contains("OFF"))
            {
                actuatorResp = false;
            }
        }

        /// <summary>
        /// Only sends; IsLiveInfoEnabled is set when Send returns, and a timeout or communication
        /// failure is swallowed and leaves it as it was. Data lines then arrive through
        /// ProcessLiveinfo.
        /// </summary>
        public void StartLiveInfo()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                lastCommandTime = DateTime.Now;
                connection.Send("LIVEINFO START\r\n");

                IsLiveInfoEnabled = true;
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Mirror of StartLiveInfo; the flag is cleared only after a successful send.
        /// </summary>
        public void StopLiveInfo()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                lastCommandTime = DateTime.Now;
                connection.Send("LIVEINFO STOP\r\n");

                IsLiveInfoEnabled = false;
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Never returns null: a RUNNING reply gives true, and STOPPED, a timeout or a
        /// communication failure all give false.
        /// </summary>
        public bool? CheckLiveInfoEnabled()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            liveInfoResp = null;

            try
            {
                lastCommandTime = DateTime.Now;
                connection.Send("LIVEINFO?\r\n");

                long elapsed = 0;

                while (!liveInfoResp.HasValue)
                {
                    System.Threading.Thread.Sleep(100);
                    elapsed += 100;

                    if (elapsed >= 15000)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }

            if (liveInfoResp.HasValue && liveInfoResp.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Handles a LIVEINFO line. It is either a state reply (STOPPED or RUNNING) or a data line
        /// made of time, battery, input and external voltage, and a T/F flag string for preamp
        /// connected, preamp vertical and windshield fitted. Only the data path raises
        /// LiveInfoReceived, and only if the parser's integrity check passes. Lines of fewer than
        /// two tokens are ignored.
        /// </summary>
        private void ProcessLiveinfo(string data)
        {
            var split = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length < 2)
            {
                return;
            }

            // A state reply sets liveInfoResp, which gives CheckLiveInfoEnabled its answer.
            if (split[1] == "STOPPED")
            {
                IsLiveInfoEnabled = false;
                liveInfoResp = false;
            }
            else if (split[1] == "RUNNING")
            {
                IsLiveInfoEnabled = true;
                liveInfoResp = true;
            }
            else
            {
                try
                {
                    // A data line carries at least six tokens, e.g. "LIVEINFO <time> 3700 5000 0
                    // TFT" gives VBatt 3700, VIn 5000, VExt 0, preamp connected, not vertical,
                    // windshield fitted. Missing tokens or a short flag string throw index
                    // exceptions, which are swallowed here.
                    var recordedtime = this.liveDataParser.GetLiveDataTime(split[1]);

                    this.liveInfo.VBatt = int.Parse(split[2]);
                    this.liveInfo.VIn = int.Parse(split[3]);
                    this.liveInfo.VExt = int.Parse(split[4]);

                    char[] flags = split[5].ToCharArray();

                    this.liveInfo.PreampConnected = flags[0] == 'T';
                    this.liveInfo.PreampVertical = flags[1] == 'T';
                    this.liveInfo.WindshieldFitted = flags[2] == 'T';

                    // Fields are written before the integrity check, so a line that fails it still
                    // overwrites liveInfo but raises no event.
                    if (this.liveDataParser.CheckLiveDataIntegrity(data, split))
                    {
                        InvokeLiveInfoReceived(recordedtime, this.liveInfo);
                    }
                }
                catch (IndexOutOfRangeException)
                {

                }
                catch (ArgumentOutOfRangeException)
                {

                }
            }
        }

        /// <summary>
        /// Only sends GPSSYNC ON; no reply is awaited, and a TimeoutException is swallowed.
        /// </summary>
        public void EnableGpsSync()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }
            try
            {
                lastCommandTime = DateTime.Now;

                connection.Send("GPSSYNC ON\r\n");
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// Mirror of EnableGpsSync with GPSSYNC OFF.
        /// </summary>
        public void DisableGpsSync()
        {
            if (!IsConnected)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (IsBusy)
            {
                throw new BusyException();
            }
            try
            {
                lastCommandTime = DateTime.Now;

                connection.Send("GPSSYNC OFF\r\n");
            }
            catch (TimeoutException)
            {
            }
        }

        #endregion

        #region Historical

        /// <summary>
        /// Handles two kinds of line: a header listing the types, which becomes prevItems, and a
        /// value line, which becomes one BasicMeasurement published through DownloadCompleted.
        /// Values in a value line are labelled by position from prevItems.
        /// </summary>
        protected override void ProcessPrev(string data)
        {
            Data.BasicMeasurement measurement = null;

            var parameters = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            DateTime dt;

            // A line is a header when it has more than five tokens and the fourth from last does
            // not parse as a date; in a value line that token is the end time, so it parses and
            // the line goes to the value branch.
            if (parameters.Length > 5 && !DateTime.TryParse(parameters[parameters.Length - 4], out dt))
            {
                // Return octave bands and octave band codes used
                Data.Calculation.OctaveHelper.OctaveBand[] octaveBands = Data.Calculation.OctaveHelper.GetOctaveBands();
                Data.Calculation.OctaveHelper.ThirdOctaveBand[] thirdoctaveBands = Data.Calculation.OctaveHelper.GetThirdOctaveBands();

                List<string> measurementTypes = new List<string>();

                for (int x = 0; x < parameters.Length; x++)
                {
                    // Trailing T characters are trimmed from every token, including the leading
                    // keyword, which keeps index 0 so header and value tokens line up by position.
                    var param = parameters[x].TrimEnd('T');
                    var actual = "";

                    // OCTn and 3OCTn name octave and third-octave bands by index and are replaced
                    // with the band's StorageName; a non-numeric suffix keeps the raw token. OCT
                    // is tested first, which is fine as 3OCT tokens do not start with OCT.
                    if (param.StartsWith("OCT"))
                    {
                        try
                        {
                            actual = octaveBands[int.Parse(param.Substring(3))].StorageName;
                        }
                        catch (FormatException)
                        {
                            actual = param;
                        }
                        measurementTypes.Add(actual);
                    }
                    else if (param.StartsWith("3OCT"))
                    {
                        try
                        {
                            actual = thirdoctaveBands[int.Parse(param.Substring(4))].StorageName;
                        }
                        catch (FormatException)
                        {
                            actual = param;
                        }
                        measurementTypes.Add(actual);
                    }
                    else
                    {
                        actual = param;
                        measurementTypes.Add(actual);
                    }
                }

                prevItems = measurementTypes.ToArray();
            }
            else if (liveDataParser.CheckLiveDataIntegrity(data, parameters))
            {
                IList<Data.AcousticValue> dataItems = new List<Data.AcousticValue>();

                // Value tokens start at index 1 and take the name at the same index in prevItems,
                // stopping when prevItems runs out.
                for (int x = 1; x < parameters.Length; x++)
                {
                    if (x >= prevItems.Length)
                    {
                        break;
                    }

                    var val = parameters[x];
                    var status = "  ";

                    // A U in a value, in any case, marks it Under Range and is removed, e.g. "12u"
                    // becomes "12" with status Under Range; other values get a two-space status.
                    if (val.ToUpper().Contains("U"))
                    {
                        status = "Under Range";
                    }

                    val = val.ToUpper().Replace("U", "");

                    dataItems.Add(new Data.AcousticValue(prevItems[x], val, "", status));
                }

                measurement = new Data.BasicMeasurement();

                foreach (Data.AcousticValue item in dataItems)
                {
                    measurement.AcousticValues.Add(item);
                }

                // Start and end times sit fifth and fourth from the end in invariant
                // yyyy-MM-ddTHH:mm:ss form; e.g. times ending T10:00:00 and T10:15:00 give a
                // Duration of 15 minutes.
                DateTime start = DateTime.ParseExact(parameters[parameters.Length - 5], "yyyy'-'MM'-'dd'T'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
                measurement.BasicValues.Add(new Data.BasicValue("StartTime", start));

                DateTime end = DateTime.ParseExact(parameters[parameters.Length - 4], "yyyy'-'MM'-'dd'T'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
                measurement.BasicValues.Add(new Data.BasicValue("EndTime", end));

                measurement.BasicValues.Add(new Data.BasicValue("Duration", end.Subtract(start)));
                // The second-to-last token is the overload flag: T, in any case, gives true and
                // anything else false.
                if (parameters[parameters.Length - 2].ToUpper() == "T")
                {
                    measurement.BasicValues.Add(new Data.BasicValue("Overload", true));
                }
                else
                {
                    measurement.BasicValues.Add(new Data.BasicValue("Overload", false));
                }

                // Each value line is published at once as a single-measurement Previous download,
                // reported as successful.
                this.InvokeDownloadCompleted("Previous", true, new List<Data.Measurement>() { measurement });
            }
        }


        #endregion


        #region Internal Structures

        /// <summary>
        /// Latest LIVEINFO values: the three voltage readings as sent, and the three flags decoded
        /// from the T/F string.
        /// </summary>
        public struct LiveInfo
        {
            public int VBatt;
            public int VIn;
            public int VExt;

            public bool PreampConnected;
            public bool PreampVertical;
            public bool WindshieldFitted;
        }

        /// <summary>
        /// Parsed LASTCAL reply; for NONE only Status is set.
        /// </summary>
        public struct LastCal
        {
            public CalibrationType Type;
            public string Status;
            public bool OffsetUpdated;
            /// <summary>
            /// Nullable so that a NONE reply can leave it unset; every other parsed reply sets it.
            /// </summary>
            public float? MeasuredOffset;
            public float ExpectedLevel;
            public DateTime Date;
        }

        /// <summary>
        /// Parsed CALINFO reply; for NONE both fields keep their defaults.
        /// </summary>
        public struct CalInfo
        {
            public float Offset;
            public DateTime Date;
        }

        #endregion
    }
}
