/*
 * Drives one instrument model through the shared TALNERIA driver. It either sends text commands
 * over the connection or, in Dynamic connection mode, calls the icsCommand tasks and waits on
 * their results. Replies arrive through ProcessData, which sets fields that blocking methods poll
 * in sleep loops: getChunk for GetSettingsChunk, waitClearMemory for ClearMemory, calibrating for
 * the calibration poller, and the live-audio flags and queue for GetLiveAudio. Alarms and events
 * download on thread-pool workers, either from a mounted USB mass-storage folder or file by file
 * by sequence and order number. Results are reported only through InvokeDownloadCompleted.
 * Settings with three-character names go over GET/SET chunk commands that carry a 16-bit checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Represents the CR:247 instrument.
    /// </summary>
    /// <remarks>
    /// See <see cref="TALNERIA"/>.
    /// </remarks>
    class CR247 : TALNERIA
    {
        /// <summary>
        /// Category under which ProcessData and the directory and download routines log the
        /// exceptions they catch.
        /// </summary>
        private const String LOGGER_CATEGORY_ERROR = "Error.CR247";

        /// <summary>
        /// Flag indicating if the incoming data packet is a live audio packet.
        /// </summary>
        private Boolean incomingLiveAudioPacket;

        /// <summary>
        /// Queue for the live audio blocks received
        /// </summary>
        private Queue<Byte[]> liveAudioBlocks;

        /// <summary>
        /// Flag indicating if the IXF is waiting for a settings chunk
        /// to be received after sending an GET command.
        /// </summary>
        private Boolean waitingForChunk;

        /// <summary>
        /// Flag indicating if the system is waiting for the clear memory
        /// operation to finish.
        /// </summary>
        private Boolean waitClearMemory;

        /// <summary>
        /// Flag indicating the clear memory operation is successful if value
        /// is true.
        /// </summary>
        private Boolean clearMemorySuccess;

        // Live audio variables
        private Boolean prevLiveEnabled;
        /// <summary>
        /// Together with prevLiveEnabled, this records which live streams were on when text-mode
        /// live audio was started, so that disabling audio can restart only those streams with the
        /// current data types.
        /// </summary>
        private Boolean prevFastLiveEnabled;
        /// <summary>
        /// True from sending "LIVE AUDIO" until ProcessData sees the instrument's "LIVE AUDIO"
        /// reply, or until audio is disabled. While it is set, GetLiveAudio returns an empty array
        /// instead of throwing.
        /// </summary>
        private Boolean startingLiveAudio;

        // Calibration variables
        private Boolean calSuccess;
        /// <summary>
        /// Written by CR247_CalibrationComplete. Calibrate resets it to null before starting and
        /// polls it, so any non-null value ends that wait.
        /// </summary>
        private String calStatus;
        /// <summary>
        /// Filled from the CalibrationComplete event along with the status. Calibrate itself
        /// returns only the success flag.
        /// </summary>
        private float calCorrection;

        /// <summary>
        /// Variable filled with a settings chunk from GetSettingsChunk;
        /// </summary>
        private String getChunk;

        /// <summary>
		/// Initializes a new instance of the <see cref="CR247"/> class.
		/// </summary>
        public CR247()
            : this(null, null)
        {
        }

        /// <summary>
		/// Initializes a new instance of the <see cref="CR247"/> class
		/// with the specified <see cref="Connection"/> and <see cref="Core"/>.
		/// </summary>
		/// <param name="conn">
		/// A <see cref="Connection"/> that represents the connection to the
		/// instrument.
		/// </param>
        /// <param name="core">
        /// A <see cref="Core"/> object.
        /// </param>
        public CR247(Connection conn, Core core)
            : base(conn, core)
        {
            // These strings are the identity and capability lists that the base driver reads.
            // GetMeasurements handles "Alarm" and "Event" itself and hands every other measurement
            // type to the base class.
            type = "CR:247";
            supportedMeasurementTypes = new String[] { "Alarm", "Event", "Measurement",
                "TimeHistory", "ThirdOctave", "Audio" };
            supportedConnectionTypes = new String[] { "USB-MSD", "TCP/IP", "OptimusDynamic" };

            // Created once and never replaced, because the queue object also serves as the lock
            // that GetLiveAudio, LiveAudioReceived, ProcessData and the audio shutdown share.
            liveAudioBlocks = new Queue<byte[]>();
		}

        /// <summary>
		/// Create an instrument of same type
		/// </summary>
		public override InstrumentBase Create(Connection conn, Core core)
		{
            // Factory used through the base type to create another driver of this model bound to a
            // given connection and core.
            return new CR247(conn, core);
		}

        /// <summary>
        /// Turns live audio on or off along one of two paths. In Dynamic mode it blocks on
        /// icsCommand. Otherwise it sends text commands and leaves the switch to binary reception
        /// to ProcessData once the instrument confirms. Any failure of a Dynamic task is reported
        /// as a disconnect followed by a CommunicationException.
        /// </summary>
        public override void EnableLiveAudio(bool enabled)
        {
            if (enabled)
            {
                // The Dynamic branch returns early, so none of the live-data stop/restore
                // bookkeeping below applies to it.
                if (Connection.ConnectionMode == Connection.ConnectionModeEnum.Dynamic)
                {
                    // Startup live audio
                    try
                    {
                        // .Result blocks until the task completes. Its boolean becomes
                        // incomingLiveAudioPacket directly, so a false result leaves GetLiveAudio
                        // throwing InvalidDataException.
                        incomingLiveAudioPacket = icsCommand.StartLiveAudio().Result;
                    }
                    catch (AggregateException)
                    {
                        // Hardware disconnected
                        ErrorDisconnect();

                        // A task failure comes out as AggregateException. It is turned into the
                        // driver's own exception type after ErrorDisconnect has run.
                        throw new CommunicationException("Instrument not connected.");
                    }

                    return;
                }

                // Live and fast-live data are stopped before audio starts. Their on/off state is
                // saved here so the disable branch can restore them.
                prevLiveEnabled = liveEnabled;
                prevFastLiveEnabled = fastLiveEnabled;
                StopLiveData();
                StopFastLiveData();

                // Each command path stamps lastCommandTime before sending, as the settings,
                // calibration and custom-command methods also do.
                lastCommandTime = DateTime.Now;
                // Set before sending so that a GetLiveAudio call arriving before the reply returns
                // an empty array rather than throwing.
                startingLiveAudio = true;
                // The instrument's "LIVE AUDIO" reply is handled in ProcessData. That handler sets
                // incomingLiveAudioPacket, clears the queue and switches the connection to binary
                // mode.
                connection.Send("LIVE AUDIO\r\n");
            }
            else
            {
                if (Connection.ConnectionMode == Connection.ConnectionModeEnum.Dynamic)
                {
                    // Shutdown live audio
                    try
                    {
                        // Wait() blocks until the stop task finishes. A fault surfaces as
                        // AggregateException and is handled like the start case.
                        icsCommand.StopLiveAudio().Wait();
                    }
                    catch (AggregateException)
                    {
                        // Hardware disconnected
                        ErrorDisconnect();

                        throw new CommunicationException("Instrument not connected.");
                    }

                    // The flag is cleared only after the stop completed without error, so the
                    // throw path above leaves it unchanged.
                    incomingLiveAudioPacket = false;

                    return;
                }

                // The plain "S" command ends text-mode audio streaming. The long sleep that
                // follows blocks the calling thread for ten seconds, which also happens when
                // ProcessData triggers this branch.
                connection.Send("S\r\n");

                // Give the instrument time to finish transmitting the audio data
                System.Threading.Thread.Sleep(10000);

                incomingLiveAudioPacket = false;
                startingLiveAudio = false;

                // Cleared under the queue lock that GetLiveAudio and ProcessData use.
                lock (liveAudioBlocks)
                    liveAudioBlocks.Clear();

                // This reverses the switch ProcessData made on receiving "LIVE AUDIO". Later
                // replies are then handled as text again.
                connection.BinaryMode = false;

                // Restore live status
                if (prevLiveEnabled)
                    StartLiveData(currentLiveDataTypes);

                // Restarts only the streams that were running when audio was enabled, using
                // currentLiveDataTypes and currentFastLiveDataTypes as they stand now.
                if (prevFastLiveEnabled)
                    StartFastLiveData(currentFastLiveDataTypes);
            }
        }

        /// <summary>
        /// Drains and concatenates every audio block received since the previous call. Blocks reach
        /// the queue from LiveAudioReceived as binary data and from ProcessData as encoded text.
        /// </summary>
        public override byte[] GetLiveAudio()
        {
            // While start-up is pending, an empty array means no data yet, not an error.
            if (startingLiveAudio)
                return new Byte[0];

            // Asking for audio when no audio session is active is rejected with
            // InvalidDataException.
            if (!incomingLiveAudioPacket)
                throw new InvalidDataException();

            // Copy from the queue to a byte array and return it
            lock (liveAudioBlocks)
            {
                // An empty queue yields a new zero-length array. Callers can therefore test Length
                // and never receive null.
                if (liveAudioBlocks.Count == 0)
                {
                    return new Byte[0];
                }

                List<byte> audio = new List<byte>();
                // Blocks are dequeued in arrival order and flattened. For example, queued blocks
                // {1,2} and {3} return {1,2,3} and leave the queue empty.
                while (liveAudioBlocks.Count > 0)
                {
                    Byte[] block = liveAudioBlocks.Dequeue();
                    audio.AddRange(block);
                }

                return audio.ToArray();
            }
        }


        /// <summary>
        /// Enqueues under the lock that GetLiveAudio takes.
        /// </summary>
        protected override void LiveAudioReceived(byte[] data)
        {
            // Queue the block for returning
            if (incomingLiveAudioPacket)
                lock (liveAudioBlocks)
                    liveAudioBlocks.Enqueue(data);
        }

        /// <summary>
        /// Names of exactly three characters use this driver's GET chunk protocol, and longer or
        /// shorter names go to the base class. A CommunicationException from either path is
        /// swallowed, and an empty string is returned instead.
        /// </summary>
        public override string GetSettings(string name)
        {
            if (IsBusy)
                throw new BusyException();

            lastCommandTime = DateTime.Now;
            try
            {
                // The length test counts padding spaces. GetPeripheralStatus asks for "io " with a
                // trailing space so that it takes this branch, while "setting" has seven
                // characters and goes to the base implementation.
                if (name.Length == 3)
                {
                    return GetSettingsChunk(name);
                }
                else
                {
                    return base.GetSettings(name);
                }
            }
            catch (CommunicationException)
            { }

            // Reached only after a swallowed CommunicationException. GetSettingsChunk can also
            // return "" by itself on a timeout or a checksum mismatch.
            return "";
        }

        /// <summary>
        /// Mirrors GetSettings: a busy instrument throws BusyException, three-character names send
        /// a SET chunk command, and other names use the base class. Communication failures are
        /// swallowed, so the caller gets no sign that the write failed.
        /// </summary>
        public override void SetSettings(string name, string settings)
        {
            if (IsBusy)
                throw new BusyException();

            lastCommandTime = DateTime.Now;
            try
            {
                // The settings string must be Base64 here, because SetSettingsChunk computes its
                // checksum from the decoded bytes.
                if (name.Length == 3)
                {
                    SetSettingsChunk(name, settings);
                }
                else
                {
                    base.SetSettings(name, settings);
                }
            }
            catch (CommunicationException)
            { }
        }

        /// <summary>
        /// Starts calibration without waiting for the result. The outcome arrives later, as
        /// CALIBRATE replies handled in ProcessData or, in Dynamic mode, through whatever the ics
        /// command layer raises.
        /// </summary>
        public override void StartCalibration(CalibrationType type,
            CalibrationCorrectionType correctionType)
        {
            if (Connection.ConnectionMode == Connection.ConnectionModeEnum.Dynamic)
            {
                // Start calibration
                try
                {
                    // The returned value is neither awaited nor read, so only exceptions raised
                    // during this call reach the catch below.
                    icsCommand.StartCalibration(type, correctionType);
                }
                catch (AggregateException)
                {
                    // Hardware disconnected
                    ErrorDisconnect();

                    throw new CommunicationException("Instrument not connected.");
                }

                return;
            }

            // The text protocol offers two commands. Any type other than Actuator, including
            // future enum values, sends the acoustic command.
            lastCommandTime = DateTime.Now;
            if (type == CalibrationType.Actuator)
            {
                connection.Send("CALIBRATE ACTUATOR\r\n");
            }
            else
            {
                connection.Send("CALIBRATE ACOUSTIC\r\n");
            }
        }

        /// <summary>
        /// This model always reports calibration support, whatever the connection mode.
        /// </summary>
        public override bool IsCalibrationSupported
        {
            get { return true; }
        }


        /// <summary>
        /// Synchronous wrapper around StartCalibration. It waits for the CalibrationComplete event
        /// and returns true only if that event reported success.
        /// </summary>
        public override bool Calibrate(CalibrationType type,
            CalibrationCorrectionType correctionType)
        {
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            // null marks "no result yet". The handler below always sets a non-null status string,
            // which ends the wait loop. A lost link ends it too, with no success.
            calStatus = null;
            calSuccess = false;

            // Subscribed before starting so a fast completion cannot be missed. It is unsubscribed
            // once the loop exits or the start throws.
            CalibrationComplete += CR247_CalibrationComplete;
            try
            {
                StartCalibration(type, correctionType);

                // Polls once a second with no timeout, so this blocks until a CalibrationComplete
                // event arrives or the connection is lost.
                while (calStatus == null && IsConnected)
                {
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                CalibrationComplete -= CR247_CalibrationComplete;
            }

            // If the loop ended because the link dropped, calSuccess is still the false set above,
            // so the result is false.
            if (calSuccess)
                return true;

            return false;
        }

        /// <summary>
        /// Runs on whichever thread raises CalibrationComplete. The status is assigned after the
        /// success flag, so when Calibrate sees a non-null status the flag has already been written
        /// on that thread.
        /// </summary>
        private void CR247_CalibrationComplete(InstrumentBase sender, Boolean success,
            String status, float correction)
        {
            calSuccess = success;
            calStatus = status;
            calCorrection = correction;
        }

        /// <summary>
        /// Under the BS5969 noise system, successful non-empty results are filtered before being
        /// passed on. Measurement downloads lose their CalibrationExtra entries, and events lose
        /// time-history label values. All other cases pass through unchanged.
        /// </summary>
        protected override void InvokeDownloadCompleted(String measurementType, Boolean successful,
            IList<Measurement> measurements)
        {
            if (CurrentNoiseSystem == NoiseSystem.BS5969)
            {
                // The single & binds tighter than &&, so this reads as (type is Measurement &
                // successful) && Count > 0. The list is counted only when the first part is true.
                if (measurementType == "Measurement"
                    & successful && measurements.Count > 0)
                {
                    /* The BS5969 system sends calibration results as extra measurements.
                     * These extra calibration results are removed here.
                     */
                    List<Measurement> correctedMeasurements = new List<Measurement>();

                    // Every element is cast to BasicMeasurement by the foreach. The filtered list
                    // is a new List, so the caller's list is not modified.
                    foreach (BasicMeasurement measurement in measurements)
                    {
                        if (measurement.TypeName != "CalibrationExtra")
                            correctedMeasurements.Add(measurement);
                    }

                    base.InvokeDownloadCompleted(measurementType, successful,
                        correctedMeasurements);
                }
                else if (measurementType == "Event"
                    & successful && measurements.Count > 0)
                {
                    // Some events may contain time history labels instead
                    // of actual time history data.
                    // Here we remove those affected time history labels if they exist.
                    foreach (BasicMeasurement measurement in measurements)
                    {
                        foreach (AcousticValue value in measurement.AcousticValues)
                        {
                            // Leaving the inner loop right after Remove means at most one
                            // TimeHistorySegment value goes per measurement. It also means
                            // AcousticValues is not enumerated further after it has changed.
                            if (value.Name.StartsWith("TimeHistorySegment"))
                            {
                                measurement.Remove(value.Name);

                                break;
                            }
                        }
                    }

                    base.InvokeDownloadCompleted(measurementType, successful, measurements);
                }
                else
                {
                    base.InvokeDownloadCompleted(measurementType, successful, measurements);
                }
            }
            else
            {
                base.InvokeDownloadCompleted(measurementType, successful, measurements);
            }
        }

        /// <summary>
        /// Builds a combined peripheral report. In Dynamic mode it comes from icsCommand alone.
        /// Otherwise the base report supplies memory, GPS, modem and external voltage, and
        /// microphone, power and communication-module fields come from the "mst", "pow", "io " and
        /// "cmi" settings chunks. Any part that fails with ArgumentException keeps its
        /// default-constructed status.
        /// </summary>
        public override PeripheralStatus GetPeripheralStatus()
        {
            if (Connection.ConnectionMode == Connection.ConnectionModeEnum.Dynamic)
            {
                PeripheralStatus p;
                try
                {
                    p = icsCommand.GetPeripheralStatus().Result;
                }
                catch (AggregateException)
                {
                    // Fails most likely on unknown enums, so return blank
                    p = new PeripheralStatus();
                }

                return p;
            }

            // The base status is read first because several fields below are copied from it rather
            // than read from chunks.
            PeripheralStatus pr = base.GetPeripheralStatus();
            MicrophoneStatus mic = new MicrophoneStatus();
            PowerStatus pow = new PowerStatus();

            // Microphone status
            try
            {
                // A failed chunk read yields "", which reaches the SettingsChunk constructor. Only
                // an ArgumentException from that path is caught, and it skips both the microphone
                // and the power assignments.
                SettingsChunk<MstAChunk> mst = new SettingsChunk<MstAChunk>(GetSettings("mst"));
                // Anything other than the disconnected state counts as present. Three specific
                // preamp codes map to fixed flag combinations, and every other connected code
                // falls to the final (true, false, true) case.
                if ((int)mst.Value.Preamp != RESOURCE_STATE_DISCONNECTED)
                {
                    if ((int)mst.Value.Preamp == 102002)
                    {
                        mic = new MicrophoneStatus(true, true, false);
                    }
                    else if ((int)mst.Value.Preamp == 102000)
                    {
                        mic = new MicrophoneStatus(true, false, false);
                    }
                    else if ((int)mst.Value.Preamp == 102001)
                    {
                        mic = new MicrophoneStatus(true, true, true);
                    }
                    else
                    {
                        mic = new MicrophoneStatus(true, false, true);
                    }
                }
                else
                {
                    mic = new MicrophoneStatus(false, false, false);
                }

                // Power status
                SettingsChunk<PowAChunk> pow_c;

                // External power is checked before the battery. When it is idle-connected the
                // battery chunk is not read and the charge field is 0. If neither source is
                // idle-connected, pow keeps its default.
                if ((int)mst.Value.ExternalPower == RESOURCE_STATE_CONNECTED_AND_IDLE)
                {
                    // The external voltage is taken from the base report, not from the "mst"
                    // chunk.
                    pow = new PowerStatus(true, true, false, 0, pr.Power.ExternalVoltage);
                }
                else if ((int)mst.Value.BatPower == RESOURCE_STATE_CONNECTED_AND_IDLE)
                {
                    // This second chunk is read only on battery power, so its read failures matter
                    // only in that case.
                    pow_c = new SettingsChunk<PowAChunk>(GetSettings("pow"));
                    uint v1 = pow_c.Value.Voltage1;
                    uint v2 = pow_c.Value.Voltage2;
                    uint v3 = pow_c.Value.Voltage3;
                    uint v4 = pow_c.Value.Voltage4;

                    // Unsigned integer average of four readings. For example, 10700, 10600, 10650
                    // and 10650 sum to 42600, and dividing by 4 gives 10650.
                    uint vc = (v1 + v2 + v3 + v4) / 4;

                    // Maps the average to a charge percentage in steps of ten. Each test is
                    // strictly greater-than, so 10650 gives 100, 10640 exactly gives 90, and
                    // anything at or below 9000 gives 0.
                    if (vc > 10640)
                    {
                        pow = new PowerStatus(false, false, false, 100, 0);
                    }
                    else if (vc > 10375)
                    {
                        pow = new PowerStatus(false, false, false, 90, 0);
                    }
                    else if (vc > 10325)
                    {
                        pow = new PowerStatus(false, false, false, 80, 0);
                    }
                    else if (vc > 10225)
                    {
                        pow = new PowerStatus(false, false, false, 70, 0);
                    }
                    else if (vc > 10175)
                    {
                        pow = new PowerStatus(false, false, false, 60, 0);
                    }
                    else if (vc > 10125)
                    {
                        pow = new PowerStatus(false, false, false, 50, 0);
                    }
                    else if (vc > 10000)
                    {
                        pow = new PowerStatus(false, false, false, 40, 0);
                    }
                    else if (vc > 9850)
                    {
                        pow = new PowerStatus(false, false, false, 30, 0);
                    }
                    else if (vc > 9275)
                    {
                        pow = new PowerStatus(false, false, false, 20, 0);
                    }
                    else if (vc > 9000)
                    {
                        pow = new PowerStatus(false, false, false, 10, 0);
                    }
                    else
                    {
                        pow = new PowerStatus(false, false, false, 0, 0);
                    }
                }
            }
            catch (ArgumentException)
            { }

            // These defaults stand when the "io " read fails or when the module is none of the
            // three handled kinds.
            WirelessCommunicationStatus modem = new WirelessCommunicationStatus();
            WirelessCommunicationStatus wiFi = new WirelessCommunicationStatus();
            CommunicationStatus ethernet = new CommunicationStatus();

            // Module status
            try
            {
                // The chunk is read as IOEChunk and then cast to IOAChunk for the serial module
                // field, so the value must be usable as both.
                SettingsChunk<IOEChunk> io = new SettingsChunk<IOEChunk>(GetSettings("io "));
                if (((IOAChunk)io.Value).sComs1 == SerialModule.Modem)
                {
                    modem = pr.Modem;
                }
                else if (((IOAChunk)io.Value).sComs1 == SerialModule.WiFiAccessPoint)
                {
                    int strength = 0;
                    SettingsChunk<CmiAChunk> cmi = new SettingsChunk<CmiAChunk>(GetSettings("cmi"));

                    // Converts the reading to a strength between 0 and 100. Values up to 50 give
                    // 100, values of 100 or more give 0, and in between each unit costs 2. For
                    // example, 70 gives 100 - (20 * 2) = 60.
                    if (cmi.Value.wConnectionType <= 50)
                    {
                        strength = 100;
                    }
                    else if (cmi.Value.wConnectionType >= 100)
                    {
                        strength = 0;
                    }
                    else
                    {
                        strength = 100 - ((cmi.Value.wConnectionType - 50) * 2);
                    }
                    wiFi = new WirelessCommunicationStatus(true, "WiFi", strength);
                }
                else if (((IOAChunk)io.Value).sComs1 == SerialModule.Ethernet)
                {
                    ethernet = new CommunicationStatus(true);
                }
            }
            catch (ArgumentException)
            { }

            // No case sensor is read in this driver, so the report always says closed.
            bool isCaseOpen = false;

            // The memory and GPS entries are passed through from the base report unchanged.
            PeripheralStatus ps = new PeripheralStatus(pow, pr.Memory, pr.Gps,
                modem, wiFi, ethernet, mic, isCaseOpen);
            return ps;
        }

        /// <summary>
        /// Alarms and events are handled here, and every other type goes to the base class. Both
        /// handled types run on a thread-pool worker, so this method returns at once and the
        /// results come only through InvokeDownloadCompleted. Over USB-MSD the worker reads the
        /// mounted folder. On other links it locates files by time and downloads them.
        /// </summary>
        public override void GetMeasurements(DateTime from, DateTime to, String type)
        {
            // The upper limit keeps the seconds-since-1970 values cast to uint below within the
            // uint range. For example, 2106-01-01 is about 4.29e9 seconds, still under
            // 4,294,967,295.
            if (from < new DateTime(1970, 1, 1) || from > new DateTime(2106, 1, 1))
                throw new ArgumentOutOfRangeException("from");

            if (to < new DateTime(1970, 1, 1) || to > new DateTime(2106, 1, 1))
                throw new ArgumentOutOfRangeException("to");

            if (IsBusy)
                throw new BusyException();


            // TALNERIA doesn't like from and to to be the same, so change them if so
            if (from > to)
            {
                // A reversed range is swapped rather than rejected, so (10:00, 09:00) is treated
                // as (09:00, 10:00).
                DateTime t = from;
                from = to;
                to = t;
            }
            else if (from == to)
            {
                // With equal bounds the window becomes one second wide. For example, 12:00:00 to
                // 12:00:00 becomes 12:00:00 to 12:00:01.
                to = to.AddSeconds(1);
            }

            lastCommandTime = DateTime.Now;
            // The busy check above runs on the caller's thread, but isBusy is only set inside each
            // worker. The worker also captures from, to and type as adjusted above.
            if (type == "Alarm")
            {
                if (connection.Type == "USB-MSD")
                {
                    // The USB-MSD path filters locally after reading every alarm file in the
                    // folder.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        statusMessage = "GettingAlarms;0";
                        InvokeDownloadProgress("Alarm", DownloadStatus.Busy);

                        // Set after the progress callback and cleared before completion, so the
                        // busy window covers only the directory scan.
                        isBusy = true;

                        // Locate, process and place alarms into a list to be given outside the driver
                        List<Measurement> alarms = new List<Measurement>();

                        // The alarm time must fall in the closed range [from, to]. Both ends are
                        // inclusive.
                        foreach (BasicMeasurement alarm in ProcessAlarmDirectory(
                            connection.ConnectionInfo.DeviceName))
                        {
                            DateTime alarmTime = (DateTime)alarm.Get<BasicValue>("Time").Value;
                            if (alarmTime >= from && alarmTime <= to)
                                alarms.Add(alarm);
                        }

                        isBusy = false;

                        statusMessage = "Done";
                        InvokeDownloadCompleted(type, true, alarms);
                    });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        statusMessage = "GettingAlarms;0";
                        InvokeDownloadProgress("Alarm", DownloadStatus.Busy);

                        isBusy = true;

                        // Zero means no file found. A sequence of 0 below is treated as failure
                        // whether the lookup failed or threw.
                        uint sequence = 0;
                        uint from_order = 0;
                        uint to_order = 0;

                        // Find the sequence number
                        try
                        {
                            fileTransfer = FileTransferState.InProgress;
                            // The lookup by the end time supplies both the sequence and the last
                            // order number. Every file downloaded later therefore comes from this
                            // one sequence.
                            FileFind("LOG",
                                (uint)to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            FileWait();

                            if (fileTransfer == FileTransferState.OK ||
                                fileTransfer == FileTransferState.OKBusy)
                            {
                                // fileFindSeqNo and fileFindOrdNo are shared fields that the
                                // FileFind/FileWait exchange fills in. They must be read right
                                // after FileWait, before another FileFind resets fileTransfer.
                                sequence = fileFindSeqNo;
                                to_order = fileFindOrdNo;
                            }
                            else
                            {
                                isBusy = false;
                                statusMessage = "ErrorDownloadingMeasurements";
                                InvokeDownloadCompleted(type, false, null);

                                return;
                            }

                            fileTransfer = FileTransferState.InProgress;
                            // The second lookup, by the start time, only provides the first order
                            // number.
                            FileFind("LOG",
                                (uint)from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            FileWait();

                            if (fileTransfer == FileTransferState.OK ||
                                fileTransfer == FileTransferState.OKBusy)
                            {
                                // If this lookup fails, from_order stays 0, so the download starts
                                // at order 0 of the sequence.
                                from_order = fileFindOrdNo;
                            }
                        }
                        catch (CommunicationException)
                        { }

                        // Reached when the second lookup or a CommunicationException left sequence
                        // unset. The failure is reported with a null list.
                        if (sequence == 0)
                        {
                            isBusy = false;
                            statusMessage = "ErrorDownloadingMeasurements";
                            InvokeDownloadCompleted(type, false, null);
                            return;
                        }

                        try
                        {
                            List<Measurement> alarms = new List<Measurement>();
                            // DownloadAlarm restores live data before it rethrows a link error, so
                            // the catch below only reports the failure.
                            DownloadAlarm(alarms, sequence, from_order, to_order,
                                from, to);

                            isBusy = false;

                            statusMessage = "Done";
                            InvokeDownloadCompleted(type, true, alarms);
                        }
                        catch (CommunicationException)
                        {
                            isBusy = false;

                            statusMessage = "ErrorDownloadingMeasurements";
                            InvokeDownloadCompleted(type, false, null);
                        }
                    });
                }
            }
            else if (type == "Event")
            {
                if (connection.Type == "USB-MSD")
                {
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        statusMessage = "GettingEvents;0";
                        InvokeDownloadProgress("Event", DownloadStatus.Busy);

                        // "setting" is not three characters long, so it takes the base GetSettings
                        // path, and its hex text becomes the stream's bytes. The stream is
                        // disposed straight away, and only its Chunks dictionary is read
                        // afterwards.
                        SettingsStream ss = new SettingsStream(new MemoryStream(
                            Converter.HexToBytes(GetSettings("setting")), true));
                        ss.Dispose();

                        // Trigger keys use lower-case hex of 1 to 12. For example, i = 9 gives
                        // (10).ToString("x") = "a", so the key is "eta". Missing keys or chunks of
                        // another type leave "Unknown".
                        String[] triggerNames = new String[12];
                        for (int i = 0; i < 12; ++i)
                        {
                            triggerNames[i] = "Unknown";

                            if (ss.Chunks.ContainsKey("et" + (i + 1).ToString("x")))
                            {
                                try
                                {
                                    ETBChunk et = (ETBChunk)ss.Chunks[("et" + (i + 1).ToString("x"))];

                                    triggerNames[i] = et.Name;
                                }
                                catch (InvalidCastException)
                                { }
                            }
                        }

                        // Here isBusy is set only after the settings read, just before the folder
                        // is scanned.
                        isBusy = true;

                        List<Measurement> events = new List<Measurement>();
                        foreach (BasicMeasurement ev in ProcessEventDirectory(
                            connection.ConnectionInfo.DeviceName, triggerNames))
                        {
                            DateTime eventTime = (DateTime)ev.Get<BasicValue>("StartTime").Value;
                            DateTime eventEnd = eventTime.AddSeconds(
                                    (double)ev.Get<BasicValue>("Duration").Value);

                            // An event is kept if it overlaps the window at all. For example, an
                            // event starting at 09:59:50 and lasting 20 s ends at 10:00:10, so it
                            // is kept for a window starting at 10:00.
                            if (eventTime <= to && eventEnd >= from)
                                events.Add(ev);
                        }

                        isBusy = false;

                        statusMessage = "Done";
                        InvokeDownloadCompleted("Event", true, events);
                    });
                }
                else
                {
                    // The non-USB event path mirrors the alarm path, but uses the "EVENT" file
                    // class and DownloadEvent.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        statusMessage = "GettingEvents;0";
                        InvokeDownloadProgress("Event", DownloadStatus.Busy);

                        isBusy = true;

                        uint sequence = 0;
                        uint from_order = 0;
                        uint to_order = 0;

                        // Find the sequence number
                        try
                        {
                            fileTransfer = FileTransferState.InProgress;
                            // Looks up by the end time first for the sequence and last order
                            // number, as in the alarm path.
                            FileFind("EVENT",
                                (uint)to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            FileWait();

                            if (fileTransfer == FileTransferState.OK ||
                                fileTransfer == FileTransferState.OKBusy)
                            {
                                sequence = fileFindSeqNo;
                                to_order = fileFindOrdNo;
                            }
                            else
                            {
                                isBusy = false;
                                statusMessage = "ErrorDownloadingMeasurements";
                                InvokeDownloadCompleted("Event", false, null);

                                return;
                            }

                            fileTransfer = FileTransferState.InProgress;
                            FileFind("EVENT",
                                (uint)from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            FileWait();

                            if (fileTransfer == FileTransferState.OK ||
                                fileTransfer == FileTransferState.OKBusy)
                            {
                                from_order = fileFindOrdNo;
                            }
                        }
                        catch (CommunicationException)
                        { }

                        if (sequence == 0)
                        {
                            isBusy = false;
                            statusMessage = "ErrorDownloadingMeasurements";
                            InvokeDownloadCompleted("Event", false, null);
                            return;
                        }

                        try
                        {
                            List<Measurement> events = new List<Measurement>();
                            // DownloadEvent reads the trigger names itself through
                            // GetSettingsChunk before downloading any file.
                            DownloadEvent(events, sequence, from_order, to_order,
                                from, to);

                            isBusy = false;

                            statusMessage = "Done";
                            InvokeDownloadCompleted("Event", true, events);
                        }
                        catch (CommunicationException)
                        {
                            isBusy = false;

                            statusMessage = "ErrorDownloadingMeasurements";
                            // type is "Event" in this branch, so this reports the same type as the
                            // other failure calls here.
                            InvokeDownloadCompleted(type, false, null);
                        }
                    });
                }
            }
            else
            {
                // Measurement, TimeHistory, ThirdOctave, Audio and any unknown type are left to
                // the base driver.
                base.GetMeasurements(from, to, type);
            }
        }

        /// <summary>
        /// Only "FactoryReset" is handled here. It sends the reset command with the serial number
        /// appended and returns null without waiting for a reply. Any other name is passed to the
        /// base class together with its arguments.
        /// </summary>
        public override object CustomCommand(string name, params object[] arg)
        {
            if (IsBusy)
                throw new BusyException();

            lastCommandTime = DateTime.Now;

            if (name == "FactoryReset")
                connection.Send("RESET FACTORY SETTINGS " + SerialNumber + "\r\n");
            else
                return base.CustomCommand(name, arg);
            return null;
        }

        /// <summary>
        /// Used to send a command to the instrument for a settings chunk.
        /// This command will also wait for the response from the instrument.
        /// </summary>
        /// <param name="name">Name of the settings chunk to get</param>
        /// <returns>The Base64 encoded string of the chunk, "" if error</returns>
        private string GetSettingsChunk(string name)
        {
            // Wait until any other GetSettingsChunk commands have completed
            // Time out after 4 seconds
            int i = 0;
            // waitingForChunk is shared by all callers, so only one GET request is outstanding at
            // a time. A caller that cannot claim it within the wait gives up and returns "".
            while (waitingForChunk && i < 40)
            {
                System.Threading.Thread.Sleep(100);
                ++i;
            }

            // Time out exit
            if (waitingForChunk)
                return "";

            // Claimed before sending. Both exits below release it, whether or not a reply arrived.
            waitingForChunk = true;

            StringBuilder sb = new StringBuilder();
            sb.Append("GET ");
            sb.Append(name);
            sb.Append("\r\n");

            connection.Send(sb.ToString());

            // Wait for the chunk to be received
            getChunk = null;
            i = 0;
            // getChunk is reset before waiting and then filled by ProcessData when the "GET "
            // reply arrives. The wait allows 20 × 100 ms, about two seconds.
            while (getChunk == null && i < 20)
            {
                System.Threading.Thread.Sleep(100);
                ++i;
            }

            // A checksum mismatch also ends the wait, because ProcessData stores "" rather than
            // null. The caller gets "" in that case too.
            if (getChunk != null)
            {
                waitingForChunk = false;
                return getChunk;
            }

            waitingForChunk = false;
            return "";
        }

        /// <summary>
        /// Sends the line "SET &lt;name&gt; &lt;data&gt; &lt;checksum&gt;". For example, SET mst
        /// AQACAA== 0003. The instrument's "SET " reply is ignored in ProcessData, so this method
        /// does not confirm the write.
        /// </summary>
        private void SetSettingsChunk(string name, string data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SET ");
            sb.Append(name);
            sb.Append(" ");
            sb.Append(data);
            sb.Append(" ");
            sb.Append(CalcChunkChecksum(data));
            sb.Append("\r\n");

            connection.Send(sb.ToString());
        }

        /// <summary>
        /// Decodes the Base64 text and adds up its bytes as consecutive 16-bit words read with
        /// BitConverter's byte order. The total is returned as four upper-case hex digits. The data
        /// must decode to an even number of bytes; with an odd count the last two-byte read runs
        /// past the end and throws ArgumentException.
        /// </summary>
        private string CalcChunkChecksum(string data)
        {
            byte[] ind = Convert.FromBase64String(data);

            UInt16 chksum = 0;
            for (int i = 0; i < ind.Length; i += 2)
            {
                // UInt16 addition wraps modulo 65536. On a little-endian machine, "AQACAA=="
                // decodes to 01 00 02 00, which gives 0x0001 + 0x0002 = 3.
                chksum += BitConverter.ToUInt16(ind, i);
            }

            // "X4" pads to four digits, so 3 becomes "0003". That is the same width ProcessData
            // slices off GET replies.
            return chksum.ToString("X4");
        }

        /// <summary>
        /// Dispatches each text reply from the instrument by its leading text. The order of the
        /// tests matters: a live-audio session takes every line except the known error replies, so
        /// GET, CALIBRATE and CLEAR MEMORY replies are not recognised while it is active. Any
        /// exception is logged rather than passed to the connection.
        /// </summary>
        protected override void ProcessData(string data)
        {
            try
            {
                // This confirms the start requested by EnableLiveAudio. The queue is emptied so
                // that no stale blocks precede the new stream.
                if (data == "LIVE AUDIO")
                {
                    incomingLiveAudioPacket = true;
                    startingLiveAudio = false;

                    lock (liveAudioBlocks)
                        liveAudioBlocks.Clear();

                    connection.BinaryMode = true;
                }
                else if (incomingLiveAudioPacket)
                {
                    // Both error replies run the full text-mode shutdown, including its ten-second
                    // sleep, on the thread that delivers this data, and then raise a driver error.
                    if (data == "INCORRECT FORMAT")
                    {
                        // Stop audio
                        EnableLiveAudio(false);

                        // Inform the user
                        InvokeError(this, "IncorrectAudioFormat");
                    }
                    else if (data == "MEASURE NOT RUNNING")
                    {
                        // Stop audio
                        EnableLiveAudio(false);

                        // Inform the user
                        InvokeError(this, "NotMeasuring");
                    }
                    else
                    {
                        // Lines that are not status replies are treated as audio. They are turned
                        // back into bytes with Converter.ENCODING and queued next to the binary
                        // blocks from LiveAudioReceived.
                        byte[] buffer = Converter.ENCODING.GetBytes(data);

                        // Queue the block for returning
                        lock (liveAudioBlocks)
                        {
                            liveAudioBlocks.Enqueue(buffer);
                        }
                    }
                }
                else if (data.StartsWith("GET "))
                {
                    // Skips the first nine characters. The text up to the next space is taken as
                    // the Base64 chunk, and the four characters after that space as its checksum.
                    // A reply without a space makes IndexOf return -1, and the resulting exception
                    // is logged below.
                    String rest_of_data = data.Remove(0, 9);

                    int pos = rest_of_data.IndexOf(' ');
                    String chunk = rest_of_data.Substring(0, pos);
                    String chksum = rest_of_data.Substring(pos + 1, 4);

                    String calchksum = CalcChunkChecksum(chunk);

                    // The checksum is recomputed from the received Base64 text with the same
                    // routine that SetSettingsChunk uses for outgoing data.
                    if (chksum == calchksum)
                    {
                        getChunk = chunk;
                    }
                    else
                    {
                        // An empty string, not null, is stored on mismatch, so GetSettingsChunk
                        // stops waiting at once and returns "".
                        getChunk = "";
                    }
                }
                else if (data.StartsWith("SET "))
                {
                    // Acknowledgements of SET commands need no action.
                    ;
                }
                else if (data.StartsWith("CALIBRATE"))
                {
                    // Calibrating actuator and acoustic responses are started
                    // manually from ixf.
                    if (data.StartsWith("CALIBRATE ACTUATOR") ||
                        data.StartsWith("CALIBRATE ACOUSTIC"))
                    {
                        // STARTED or BUSY begins one background poller. It sends "CALIBRATE?"
                        // every 500 ms until a final reply clears calibrating or a send fails.
                        if (data.Contains("STARTED") || data.Contains("BUSY"))
                        {
                            // Poll instrument for calibration status if current status
                            // is calibrating and we are not already polling.
                            if (!calibrating)
                            {
                                // calibrating is set before the worker is queued. A second STARTED
                                // or BUSY reply arriving meanwhile therefore sees it set and
                                // starts no second poller.
                                calibrating = true;
                                ThreadPool.QueueUserWorkItem((state) =>
                                {
                                    // Wait because we can get status of previous calibration
                                    Thread.Sleep(2000);

                                    try
                                    {
                                        // The loop ends when a final reply below sets calibrating
                                        // to false. Each query sent here produces another
                                        // CALIBRATE reply that comes back through this method.
                                        while (calibrating)
                                        {
                                            Thread.Sleep(500);
                                            connection.Send("CALIBRATE?\r\n");
                                        }
                                    }
                                    catch (CommunicationException)
                                    {
                                        // Clearing the flag on a send failure lets a later STARTED
                                        // or BUSY reply start a fresh poller.
                                        calibrating = false;
                                    }
                                });
                            }
                        }
                        else
                        {
                            // Calibration failed
                            calibrating = false;

                            // A start reply that is neither STARTED nor BUSY counts as a failed
                            // start. Any Calibrate call that is waiting on the completion event is
                            // released with success false.
                            InvokeError(this, "CalibrationError");
                            InvokeCalibrationComplete(this, false, "Failed", 0);
                        }
                    }
                    else if (data.Contains("INITIALISING") || data.Contains("CALIBRATING"))
                    {
                        // Continuing calibration
                        calibrating = true;

                        // Intermediate replies set calibrating again and only update the status
                        // text. They do not complete the calibration.
                        statusMessage = "Calibrating";
                        InvokeStatusChanged(this);
                    }
                    else if (data.Contains("SUCCESS"))
                    {
                        // Calibration successful
                        calibrating = false;

                        int last = data.LastIndexOf(' ');
                        // The correction is the text after the last space, parsed with the internal
                        // culture. Substring keeps the leading space, which Single.Parse accepts.
                        float correction = Single.Parse(data.Substring(last,
                            data.Length - last), Converter.INTERNAL_CULTURE);

                        // The status string carries the correction formatted with the current
                        // culture, while it was parsed with the internal one.
                        statusMessage = "CalibrationCorrection;" + correction.ToString();
                        InvokeStatusChanged(this);

                        // This completion event is what ends the wait loop in Calibrate, with
                        // calSuccess true.
                        InvokeCalibrationComplete(this, true, "Successful", correction);
                    }
                    else if (data.Contains("WINDSHIELD OFF"))
                    {
                        // Calibration failed
                        calibrating = false;

                        // Each named failure sends its own status string. All of them end polling
                        // and report success false with correction 0.
                        InvokeError(this, "CalibrationError");
                        InvokeCalibrationComplete(this, false, "FailedWindshieldOff", 0);
                    }
                    else if (data.Contains("NOISE TOO HIGH"))
                    {
                        // Calibration failed
                        calibrating = false;

                        InvokeError(this, "CalibrationError");
                        InvokeCalibrationComplete(this, false, "FailedNoiseTooHigh", 0);
                    }
                    else if (data.Contains("OFFSET TOO LARGE"))
                    {
                        // Calibration failed
                        calibrating = false;

                        InvokeError(this, "CalibrationError");
                        InvokeCalibrationComplete(this, false, "FailedOffsetTooLarge", 0);
                    }
                    else
                    {
                        // Calibration failed if these conditions aren't met
                        calibrating = false;

                        InvokeError(this, "CalibrationError");
                        InvokeCalibrationComplete(this, false, "Failed", 0);
                    }
                }
                else if (data.StartsWith("CLEAR MEMORY"))
                {
                    // Both end states clear waitClearMemory, which ends the polling loop in
                    // ClearMemory. Only DONE sets the success result.
                    if (data.Contains("ABORTED") || data.Contains("FAILED"))
                    {
                        waitClearMemory = false;
                        clearMemorySuccess = false;
                    }
                    else if (data.Contains("DONE"))
                    {
                        waitClearMemory = false;
                        clearMemorySuccess = true;
                    }
                    else if (data.Contains("PROGRESS"))
                    {
                        // The percentage is taken as the fourth space-separated token. For
                        // example, "CLEAR MEMORY PROGRESS 40" gives args[3] = "40" and the status
                        // "ClearingMemory;40".
                        String[] args = data.Split(' ');
                        statusMessage = "ClearingMemory;" + args[3];
                        InvokeStatusChanged(this);
                    }
                }
                else
                {
                    base.ProcessData(data);
                }
            }
            catch (Exception ex)
            {
                // Every failure in the handlers above, including parse errors and index errors,
                // ends here and is logged, so one bad line does not stop later replies from being
                // processed.
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// Reads every event file in the EVENT folder of a mounted USB mass-storage device, plus a
        /// single busy .fil file if there is one. It parses them in sequence order and reports
        /// percentage progress after each file. A missing folder returns an empty list, and IO or
        /// argument errors are logged, returning whatever was parsed before them.
        /// </summary>
        private List<Measurement> ProcessEventDirectory(string path, string[] triggerNames)
        {
            List<Measurement> events = new List<Measurement>();
            // The folder is named EVENT directly under the device path.
            String directory = path + Path.DirectorySeparatorChar + "EVENT";

            if (!Directory.Exists(directory))
                return events;

            statusMessage = "GettingEvents;0";
            InvokeDownloadProgress("Event", DownloadStatus.Busy);

            try
            {
                List<int> sequenceNumbers;
                // FindSequences groups the .dat files into sequences and returns their numbers
                // through the out list. The parse loops below walk the groups in the order they
                // are returned.
                List<List<string>> sequences = FindSequences(
                    Directory.GetFiles(directory, "*.dat"), out sequenceNumbers, false);

                // Handle .fil file if it exists
                String[] busy_files = Directory.GetFiles(directory, "[Busy]*.fil");

                // The busy file is used only when exactly one exists. Zero or several are ignored.
                if (busy_files.Length == 1)
                {
                    // Copy file to user cache directory
                    String user_cache_path = CachePath + SerialNumber +
                        Path.DirectorySeparatorChar;

                    Directory.CreateDirectory(user_cache_path);
                    String local_filename = user_cache_path + "event_busy.dat";

                    // The file is copied to the per-serial cache folder, and its header is
                    // restored on the copy, so the device file itself is not changed.
                    TALNERIA.RetryCopy(busy_files[0], local_filename);
                    GFWaveStream.RestoreHeader(local_filename);

                    // The copied file is added as its own one-file sequence after all the .dat
                    // sequences, so it is parsed last.
                    sequences.Add(new List<string>(new String[] { local_filename }));

                    // Extract sequence number from log
                    String filename = Path.GetFileNameWithoutExtension(busy_files[0]);

                    // The sequence number is the text between the first '(' and the next space.
                    // For example, a name containing "(17 " gives 17. A name without '(' or
                    // without a following space throws, and the exception is logged below.
                    int idx = filename.IndexOf('(');
                    int idx2 = filename.IndexOf(' ', idx);

                    int seqno = Int32.Parse(filename.Substring(idx + 1, idx2 - (idx + 1)));
                    sequenceNumbers.Add(seqno);
                }

                // Count number of total files to process
                int total = 0;
                // The total counts files, not sequences, so progress moves evenly per file.
                for (int i = 0; i < sequences.Count; i++)
                {
                    total += sequences[i].Count;
                }

                // Go through each sequence of event
                int count = 0;
                for (int i = 0; i < sequences.Count; i++)
                {
                    for (int j = 0; j < sequences[i].Count; j++)
                    {
                        ProcessEventFile(events, sequences[i][j], triggerNames);

                        ++count;
                        // Progress is count over total. For example, after 3 of 8 files it is
                        // 37.5, shown in the status text as "38".
                        statusMessage = "GettingEvents;" + Math.Round(
                            ((float)count / (float)total * 100.0f)).ToString();
                        InvokeDownloadProgress("Event", DownloadStatus.IsDownloading,
                            (float)count / (float)total * 100.0f);
                    }
                }
            }
            catch (IOException ex)
            {
                // Errors are logged and the partial list is still returned. The USB worker then
                // reports the download as successful.
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Event");
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Event");
            }

            return events;
        }

        /// <summary>
        /// Downloads the event files with order numbers startOrder to endOrder of one sequence into
        /// the cache folder. It parses each file and adds events that overlap [from, to] to
        /// measurements. Live data is paused for the whole run and restored before any link error
        /// is rethrown.
        /// </summary>
        private void DownloadEvent(List<Measurement> measurements, uint sequence,
            uint startOrder, uint endOrder, DateTime from, DateTime to)
        {
            String local_path = CachePath + SerialNumber + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(local_path);

            // Live data state is saved in locals, unlike the audio case that uses fields, so this
            // does not disturb a saved audio state.
            bool prevLiveEnabled = liveEnabled;
            bool prevFastLiveEnabled = fastLiveEnabled;
            StopLiveData();
            StopFastLiveData();

            // A link failure during the downloads is passed on once live data is restarted.
            CommunicationException linkError = null;

            String[] triggerNames = new String[12];
            // Trigger names come straight from GetSettingsChunk, bypassing GetSettings and its
            // busy check. Hex names run et1 to et9 and then eta, etb and etc.
            for (int i = 1; i <= 12; ++i)
            {
                triggerNames[i - 1] = "Unknown";

                try
                {
                    // On a timeout or a checksum mismatch the chunk text is "". Failures that
                    // surface as ArgumentException or InvalidCastException leave the name
                    // "Unknown".
                    SettingsChunk<ETBChunk> et = new SettingsChunk<ETBChunk>(
                        GetSettingsChunk("et" + i.ToString("x")));

                    triggerNames[i - 1] = et.Value.Name;
                }
                catch (ArgumentException)
                { }
                catch (InvalidCastException)
                { }
            }

            try
            {
                // Inclusive count. For example, orders 3 to 5 give 5 - 3 + 1 = 3 files.
                int total = (int)(endOrder - startOrder) + 1;
                int count = 0;

                for (uint i = startOrder; i <= endOrder; ++i)
                {
                    // The delegate captures count itself, so each callback reports the overall
                    // position. For example, with total 4, count 1 and prog 0.5, it reports (1 +
                    // 0.5) / 4 × 100 = 37.5.
                    ProgressDelegate p = delegate(float prog)
                        {
                            statusMessage = "GettingEvents;" + Math.Round(
                                ((count + prog) / total * 100.0f)).ToString();
                            InvokeDownloadProgress("Event", DownloadStatus.IsDownloading,
                                (count + prog) / total * 100.0f);
                        };

                    List<byte> data;
                    // Only a transfer that ends in the OK state is saved and parsed. Any other
                    // state skips the file but still moves progress on.
                    if (DownloadFile("EVENT", sequence, i, out data, p, true, true) ==
                        FileTransferState.OK)
                    {
                        // For example, sequence 12 and order 4 give "Event 12 4.dat" in the
                        // per-serial cache folder. A repeated download overwrites that file.
                        String filename = local_path + "Event " + sequence.ToString() +
                            " " + i.ToString() + ".dat";

                        byte[] b = new byte[data.Count];
                        data.CopyTo(b, 0);

                        File.WriteAllBytes(filename, b);
                        // Only the file at endOrder has its header restored, the same treatment
                        // the busy .fil copy gets in ProcessEventDirectory.
                        if (i == endOrder)
                            GFWaveStream.RestoreHeader(filename);

                        List<Measurement> events = new List<Measurement>();
                        ProcessEventFile(events, filename, triggerNames);

                        foreach (BasicMeasurement ev in events)
                        {
                            DateTime eventTime = (DateTime)ev.Get<BasicValue>("StartTime").Value;
                            DateTime eventEnd = eventTime.AddSeconds((double)ev.Get<BasicValue>("Duration").Value);

                            // This is the same overlap test as the USB path: the event starts no
                            // later than to and ends no earlier than from.
                            if (eventTime <= to && eventEnd >= from)
                                measurements.Add(ev);
                        }
                    }

                    // count increases whether or not the transfer succeeded, so progress reaches
                    // 100 even when files are skipped.
                    count++;
                    statusMessage = "GettingEvents;" +
                        Math.Round(((float)count / (float)total * 100.0f)).ToString();
                    InvokeDownloadProgress("Event", DownloadStatus.IsDownloading,
                        (float)count / (float)total * 100.0f);
                }
            }
            catch (CommunicationException e)
            {
                // The link error is held here so that the live-data restore below still runs
                // before it is thrown.
                linkError = e;
            }
            catch (IOException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Event");
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Event");
            }

            // Restore live status
            if (prevLiveEnabled)
                StartLiveData(currentLiveDataTypes);

            // Live data is restarted after IO or argument errors too. Those errors are only
            // logged, so the caller sees a normal return.
            if (prevFastLiveEnabled)
                StartFastLiveData(currentFastLiveDataTypes);

            // Rethrowing with throw linkError replaces the original stack trace with this line.
            if (linkError != null)
                throw linkError;
        }

        /// <summary>
        /// Turns each event record chunk in an event file into a BasicMeasurement. Levels are
        /// scaled from hundredths of a dB, weather is added only when present, and any time history
        /// is packed into a string. Results are appended to the caller's list, and chunks of other
        /// kinds are ignored.
        /// </summary>
        private void ProcessEventFile(List<Measurement> measurements, String file,
            String[] triggerNames)
        {
            EventStream eventStream;
            // Cached files are opened directly for reading, and others through TALNERIA.RetryOpen.
            if (IsFileCached(file))
            {
                eventStream = new EventStream(file, FileAccess.Read);
            }
            else
            {
                eventStream = TALNERIA.RetryOpen<EventStream>(file);
            }

            // The stream is disposed straight after opening, and only its Content is enumerated
            // afterwards.
            eventStream.Dispose();

            foreach (object o in eventStream.Content)
            {
                if (o is EvrAChunk)
                {
                    EvrAChunk evr = ((EvrAChunk)o);

                    // Every record must carry an "evo" chunk, and a missing key throws out of this
                    // method. "eth" is optional.
                    EvoAChunk evo = (EvoAChunk)evr.Chunks["evo"];

                    // Timehistory
                    EthAChunk eth = null;
                    if (evr.Chunks.ContainsKey("eth"))
                        eth = (EthAChunk)evr.Chunks["eth"];

                    BasicMeasurement ev = new BasicMeasurement();
                    ev.TypeName = "Event";
                    ev.Add(new BasicValue("StartTime", evo.StartTime));
                    ev.Add(new BasicValue("Duration", evo.Duration.TotalSeconds));
                    ev.InstrumentID = UniqueIdentifier;

                    // Name
                    String tagname = null;
                    // templateID indexes the 12-entry trigger name array directly. In the
                    // ParameterData built below, audio recordings start with
                    // "WSS…;WSE…;WOS…;WOE…". Without audio, ParameterData is extended from its
                    // starting value, so it begins with ";PRD".
                    tagname = triggerNames[evo.templateID];

                    ev.Add(new BasicValue("Tag", tagname));

                    // Audio
                    if (evo.IsAudioRecording)
                        ev.ParameterData = "WSS" + evo.audioSeqStart + ";" +
                            "WSE" + evo.audioSeqEnd + ";" +
                            "WOS" + evo.audioOrdStart + ";" +
                            "WOE" + evo.audioOrdEnd;

                    // Pre-trigger length
                    ev.ParameterData += ";PRD" + evo.preBufferSize;

                    // Point of trigger
                    ev.ParameterData += ";POD0";

                    // Overload
                    if (evo.Overload)
                        ev.ParameterData += ";Overload";

                    // LOverall
                    ev.AddRange(AcousticValue.CreateMultiple(
                        new String[] { "LAFMax", "LCFMax", "LZFMax",
                            "LASMax", "LCSMax", "LZSMax",
                            "LAIMax", "LCIMax", "LZIMax" },
                        new double[]
                        {
                            Math.Round((double)(evo.lAFMax / 100f), 2),
                            Math.Round((double)(evo.lCFMax / 100f), 2),
                            Math.Round((double)(evo.lZFMax / 100f), 2),
                            Math.Round((double)(evo.lASMax / 100f), 2),
                            Math.Round((double)(evo.lCSMax / 100f), 2),
                            Math.Round((double)(evo.lZSMax / 100f), 2),
                            Math.Round((double)(evo.lAIMax / 100f), 2),
                            Math.Round((double)(evo.lCIMax / 100f), 2),
                            Math.Round((double)(evo.lZIMax / 100f), 2)
                        }, "dB", 1));

                    // wAverage
                    ev.Add(new AcousticValue("LAeq", Math.Round((double)(evo.lAeq / 100f), 2),
                                "dB", 2));
                    // Each level is stored in hundredths of a dB and rounded to two decimals. For
                    // example, 6543 becomes 65.43 dB.
                    ev.Add(new AcousticValue("LCeq", Math.Round((double)(evo.lCeq / 100f), 2), 
                                "dB", 2));
                    ev.Add(new AcousticValue("LZeq", Math.Round((double)(evo.lZeq / 100f), 2), 
                                "dB", 2));

                    ev.Add(new AcousticValue("LCPeak", Math.Round((double)(evo.lCPeak / 100f), 2), 
                                "dB", 2));
                    ev.Add(new AcousticValue("LZPeak", Math.Round((double)(evo.lZPeak / 100f), 2), 
                                "dB", 2));

                    // Third Octave
                    float[] tod = evo.ThirdOctave;

                    // The 36 band names are paired in order with the ThirdOctave array. These
                    // values are used as stored, without the division by 100 applied to the levels
                    // above.
                    ev.AddRange(AcousticValue.CreateMultiple(
                        new String[] {"6.3Hz3", "8Hz3", "10Hz3", "12.5Hz3", 
                            "16Hz3", "20Hz3", "25Hz3", "31.5Hz3", 
                            "40Hz3", "50Hz3", "63Hz3", "80Hz3", 
                            "100Hz3", "125Hz3", "160Hz3", "200Hz3", 
                            "250Hz3", "315Hz3", "400Hz3", "500Hz3", 
                            "630Hz3", "800Hz3", "1KHz3", 
                            "1.25KHz3", "1.6KHz3", "2KHz3", 
                            "2.5KHz3", "3.15KHz3", "4KHz3", "5KHz3", 
                            "6.3KHz3", "8KHz3", "10KHz3", "12.5KHz3", 
                            "16KHz3", "20KHz3"}, tod, "dB", 3));

                    // Weather
                    if (evo.weather.wHumidity != 0 ||
                        evo.weather.wPressure != 0 ||
                        evo.weather.wRainfall != 0 ||
                        evo.weather.wTemperature != 0 ||
                        evo.weather.wWindDirection != 0 ||
                        evo.weather.wWindSpeed != 0)
                    {
                        // Weather values are added only when at least one reading is non-zero.
                        // Each is scaled by its own factor: temperature 215 becomes 21.5 °C, and
                        // wind speed 350 becomes 3.5 m/s. Wind direction is stored unscaled.
                        ev.Add(new AcousticValue("AirTemp", Math.Round((double)(evo.weather.wTemperature / 10f), 1),
                            "°C"));
                        ev.Add(new AcousticValue("WindSpeed", evo.weather.wWindSpeed / 100f,
                            "m/s"));
                        ev.Add(new AcousticValue("WindDirection", evo.weather.wWindDirection,
                            "°"));
                        ev.Add(new AcousticValue("Humidity", evo.weather.wHumidity / 10f,
                            "%"));
                        ev.Add(new AcousticValue("Pressure", evo.weather.wPressure / 10f,
                            "mbar"));
                        ev.Add(new AcousticValue("Rainfall", evo.weather.wRainfall / 10f,
                            "mm"));
                    }

                    // Parse time history
                    if (eth != null)
                    {
                        // Pack each short value as two characters
                        StringBuilder th = new StringBuilder(eth.Values.Length * 2);

                        // Each short is split with BitConverter and the bytes are appended as two
                        // chars in that order. On a little-endian machine, 0x1234 gives '\x34'
                        // then '\x12'. The "short*100" unit tells readers how to unpack the
                        // values.
                        foreach (short v in eth.Values)
                        {
                            byte[] b = BitConverter.GetBytes(v);

                            th.Append((char)b[0]);
                            th.Append((char)b[1]);
                        }

                        String timeHistoryType = evo.timeHistoryType.ToString();
                        // The value name carries the time-history type after a semicolon. This is
                        // the "TimeHistorySegment" prefix that the BS5969 filter in
                        // InvokeDownloadCompleted removes.
                        ev.Add(new AcousticValue($"TimeHistorySegment;{timeHistoryType}", th.ToString(), "dB", "short*100"));
                    }

                    // Each record chunk produces exactly one event.
                    measurements.Add(ev);
                }
            }
        }

        /// <summary>
        /// Alarm counterpart of ProcessEventDirectory. It reads the LOG folder of a mounted device
        /// plus at most one busy .fil file, parses every file with ProcessAlarmFile and reports
        /// progress per file. A missing folder gives an empty list.
        /// </summary>
        private List<Measurement> ProcessAlarmDirectory(string path)
        {
            List<Measurement> alarms = new List<Measurement>();
            String directory = path + Path.DirectorySeparatorChar + "LOG";

            if (!Directory.Exists(directory))
                return alarms;

            statusMessage = "GettingAlarms;0";
            InvokeDownloadProgress("Alarm", DownloadStatus.Busy);

            try
            {
                List<int> sequenceNumbers;
                List<List<string>> sequences = FindSequences(
                    Directory.GetFiles(directory, "*.dat"), out sequenceNumbers, false);

                // Handle .fil files
                String[] busy_files = Directory.GetFiles(directory, "[Busy]*.fil");

                // As with events, exactly one busy file must exist for it to be used. It is copied
                // to "log_busy.dat" in the cache folder, so the event and alarm copies do not
                // overwrite each other.
                if (busy_files.Length == 1)
                {
                    // Copy file to user cache directory
                    String user_cache_path = CachePath + SerialNumber +
                        Path.DirectorySeparatorChar;

                    Directory.CreateDirectory(user_cache_path);
                    String local_filename = user_cache_path + "log_busy.dat";

                    TALNERIA.RetryCopy(busy_files[0], local_filename);
                    GFWaveStream.RestoreHeader(local_filename);

                    sequences.Add(new List<string>(new String[] { local_filename }));

                    // Extract sequence number from log
                    String filename = Path.GetFileNameWithoutExtension(
                        busy_files[0]);

                    // The sequence number is the text between '(' and the next space, parsed as
                    // for events. A name that does not match throws, and the exception is logged
                    // below.
                    int idx = filename.IndexOf('(');
                    int idx2 = filename.IndexOf(' ', idx);

                    int seqno = Int32.Parse(filename.Substring(idx + 1, idx2 - (idx + 1)));
                    sequenceNumbers.Add(seqno);
                }

                // Count number of total files to process
                int total = 0;
                for (int i = 0; i < sequences.Count; i++)
                {
                    total += sequences[i].Count;
                }

                // Go through each sequence of log
                int count = 0;
                for (int i = 0; i < sequences.Count; i++)
                {
                    for (int j = 0; j < sequences[i].Count; j++)
                    {
                        ProcessAlarmFile(alarms, sequences[i][j]);

                        ++count;
                        // Progress is rounded for the status text but passed unrounded to
                        // InvokeDownloadProgress.
                        statusMessage = "GettingAlarms;" + Math.Round(((float)count / (float)total * 100.0f)).ToString();
                        InvokeDownloadProgress("Alarm", DownloadStatus.IsDownloading,
                            (float)count / (float)total * 100.0f);
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Alarm");
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Alarm");
            }

            return alarms;
        }

        /// <summary>
        /// Alarm counterpart of DownloadEvent. It downloads LOG files startOrder to endOrder of one
        /// sequence into the cache, keeps alarms whose time lies in [from, to], pauses live data
        /// during the run and rethrows a link error only after restoring it.
        /// </summary>
        private void DownloadAlarm(List<Measurement> measurements, uint sequence,
            uint startOrder, uint endOrder, DateTime from, DateTime to)
        {
            String local_path = CachePath + SerialNumber + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(local_path);

            bool prevLiveEnabled = liveEnabled;
            bool prevFastLiveEnabled = fastLiveEnabled;
            StopLiveData();
            StopFastLiveData();

            // A link failure during the downloads is passed on once live data is restarted.
            CommunicationException linkError = null;

            try
            {
                // Inclusive file count. For example, orders 0 to 2 give 3 files.
                int total = (int)(endOrder - startOrder) + 1;
                int count = 0;

                for (uint i = startOrder; i <= endOrder; ++i)
                {
                    ProgressDelegate p = delegate(float prog)
                        {
                            statusMessage = "GettingAlarms;" +
                                Math.Round(((count + prog) / total * 100.0f)).ToString();
                            InvokeDownloadProgress("Alarm", DownloadStatus.IsDownloading,
                                (count + prog) / total * 100.0f);
                        };

                    List<byte> data;
                    // Files that end in any state other than OK are skipped without being saved.
                    if (DownloadFile("LOG", sequence, i, out data, p, true, true) ==
                        FileTransferState.OK)
                    {
                        String filename = local_path + "Log " + sequence.ToString() + " " +
                            i.ToString() + ".dat";

                        byte[] b = new byte[data.Count];
                        data.CopyTo(b, 0);

                        File.WriteAllBytes(filename, b);
                        // As for events, only the final order's file has its header restored.
                        if (i == endOrder)
                            GFWaveStream.RestoreHeader(filename);

                        List<Measurement> alarms = new List<Measurement>();
                        ProcessAlarmFile(alarms, filename);

                        foreach (BasicMeasurement alarm in alarms)
                        {
                            DateTime alarmTime = (DateTime)alarm.Get<BasicValue>("Time").Value;

                            // Alarm times are single instants, so the window test is inclusive at
                            // both ends, as in the USB path.
                            if (alarmTime >= from && alarmTime <= to)
                                measurements.Add(alarm);
                        }
                    }

                    // Counted for skipped files too, so the final report is 100 percent.
                    count++;
                    statusMessage = "GettingAlarms;" +
                        Math.Round(((float)count / (float)total * 100.0f)).ToString();
                    InvokeDownloadProgress("Alarm", DownloadStatus.IsDownloading,
                        (float)count / (float)total * 100.0f);
                }
            }
            catch (CommunicationException e)
            {
                linkError = e;
            }
            catch (IOException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Alarm");
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Alarm");
            }

            // Restore live status
            if (prevLiveEnabled)
                StartLiveData(currentLiveDataTypes);

            if (prevFastLiveEnabled)
                StartFastLiveData(currentFastLiveDataTypes);

            // The caller catches this and reports a failed alarm download.
            if (linkError != null)
                throw linkError;
        }

        /// <summary>
        /// Expands each alarm chunk into one measurement per alarm flag that changed, and logs
        /// firmware exception chunks as critical entries. Other chunk types are skipped.
        /// </summary>
        private void ProcessAlarmFile(List<Measurement> measurements, String file)
        {
            LogStream logStream;
            if (IsFileCached(file))
            {
                logStream = new LogStream(file, FileAccess.Read);
            }
            else
            {
                logStream = TALNERIA.RetryOpen<LogStream>(file);
            }

            logStream.Dispose();

            foreach (object o in logStream.Content)
            {
                if (o is AlmAChunk)
                {
                    AlmAChunk alm = ((AlmAChunk)o);

                    // Every AlarmType value except None is tested against changedAlarms. Flags
                    // that did not change produce no measurement.
                    foreach (AlarmType at in Enum.GetValues(typeof(AlarmType)))
                    {
                        if (alm.changedAlarms.HasFlag(at) && at != AlarmType.None)
                        {
                            BasicMeasurement measurement = new BasicMeasurement();
                            measurement.TypeName = "Alarm";
                            measurement.Add(new BasicValue("Time", alm.Time));
                            measurement.InstrumentID = UniqueIdentifier;

                            // The status is the flag name when the alarm is now active and "Not"
                            // plus the name when it cleared. For example, a cleared flag named
                            // Overload gives "NotOverload".
                            if (alm.alarms.HasFlag(at))
                            {
                                measurement.Add(new BasicValue("Status", at.ToString()));
                            }
                            else
                            {
                                measurement.Add(new BasicValue("Status", "Not" + at.ToString()));
                            }

                            measurements.Add(measurement);
                        }
                    }
                }
                else if (o is ExcAChunk)
                {
                    // Exception chunks produce no measurement. The address is written as
                    // upper-case hex after "0x".
                    ExcAChunk exc = ((ExcAChunk)o);

                    // Log firmware exception to the Windows Event log
                    Logger.Critical("FirmwareException.Invictus", "Firmware Exception",
                        String.Format("Time: {0}" + Environment.NewLine + "Message: {1}" +
                        Environment.NewLine + "Address: 0x{2}",
                        exc.Time, exc.Message, exc.address.ToString("X")));
                }
            }
        }

        /// <summary>
        /// Sends the clear command with the serial number and then polls once a second until
        /// ProcessData reports DONE, ABORTED or FAILED, or the link drops. There is no timeout. The
        /// status is reset to "Done" either way, and the result is the flag that ProcessData set.
        /// </summary>
        public override bool ClearMemory()
        {
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            statusMessage = "ClearingMemory";
            InvokeStatusChanged(this);

            // Both flags are reset before sending, so a reply to this command cannot be
            // overwritten by the reset.
            waitClearMemory = true;
            clearMemorySuccess = false;

            // The command includes the serial number, as the factory reset does.
            connection.Send("CLEAR MEMORY " + SerialNumber + "\r\n");

            // Poll
            while (IsConnected && waitClearMemory)
            {
                // Each query prompts a CLEAR MEMORY reply that ProcessData handles. Progress
                // replies update the status, and final replies clear waitClearMemory.
                connection.Send("CLEAR MEMORY?\r\n");
                Thread.Sleep(1000);
            }

            statusMessage = "Done";
            InvokeStatusChanged(this);

            // False if the link dropped before a final reply arrived, because clearMemorySuccess
            // was reset at the start.
            return clearMemorySuccess;
        }
    }
}
