/*
 * Controls a sound-level measuring instrument over a line-based text command link and turns its
 * replies and downloaded files into measurement records. Commands go out on the calling thread.
 * Replies arrive through the connection's DataReceived event, are split into lines and routed by
 * prefix to parsers that set fields, while the sending methods poll those fields in 100 ms or 50
 * ms sleeps until they are set or time out. File transfers switch the link to binary mode and
 * collect chunks until a length and END marker match. Connect must run first: it hooks the receive
 * handler, reads identity and configuration, syncs the clock and starts a monitor thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Ibis.Data;
using TimeHistoryFlag = SolvoZo.Ibis.Data.TimeHistoryFlag;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Instrument
{
    public class TELDAVIK : SLM, SolvoZo.API.IInstrument
    {
        /// <summary>
        /// Result of the last TESTON/TESTOFF reply. It is null while SetTestMode waits, then true
        /// for an OK reply and false for any other reply.
        /// </summary>
        protected bool? testModeChanged = null;
        /// <summary>
        /// State read by TESTMODE?. It stays null when the reply's second word is missing, even
        /// though testModeResponseReceived is still set, so callers must check HasValue.
        /// </summary>
        protected bool? testMode = null;
        /// <summary>
        /// Set by ProcessGetTestMode for any TESTMODE reply long enough to reach its try block;
        /// this is the flag that ends GetTestModeEnabled's wait.
        /// </summary>
        protected bool testModeResponseReceived = false;

        /// <summary>
        /// The three microphone fields follow the test-mode pattern: micInputChanged answers
        /// MICON/MICOFF, micInput holds the MIC? state, and micInputResponseReceived ends the MIC?
        /// wait.
        /// </summary>
        private bool? micInputChanged = null;
        private bool? micInput = null;
        private bool micInputResponseReceived = false;

        /// <summary>
        /// Null while DisableCharging waits. Any CHARGEOFF reply with a space after the command
        /// sets it and so ends the wait.
        /// </summary>
        private bool? chargeDisabled = null;

        /// <summary>
        /// Each of these is cleared before its query and filled from the reply text. A non-null
        /// value is the signal that the matching Get method polls for.
        /// </summary>
        private String cpuId = null;
        private String boardRevision = null;
        private String bleFirmwareVersion = null;

        #region Variables
        private const String LOGGER_CATEGORY_ERROR = "Error.TELDAVIK";
        private const String LOGGER_CATEGORY_INFO = "Information.TELDAVIK";
        private const String LOGGER_CATEGORY_WARNING = "Warning.TELDAVIK";

        /// <summary>
        /// Polling tick in milliseconds for file transfers and formatting. A 20 s limit becomes
        /// 20000 / 50 = 400 ticks, and a 30 s limit becomes 600.
        /// </summary>
        private const int COMMS_WAIT = 50;

        /// <summary>
        /// The highest compatibility number this code accepts. A device that reports a larger
        /// number makes SoftwareUpdateRequired true.
        /// </summary>
        private const int SOFTWARE_COMPATIBILITY_VERSION = 1;

        /// <summary>
        /// First IDN token, with underscores turned into spaces. The value BOOT makes
        /// GetConfiguration and Connect stop early.
        /// </summary>
        private String subType;
        /// <summary>
        /// Null until an IDN reply is parsed. Connect treats null after configuration as a failed
        /// connection.
        /// </summary>
        private String serialNumber;
        private Version firmwareVersion;
        /// <summary>
        /// Last parsed BADGESTATUS reply. It is cleared during a query and put back if the query
        /// times out.
        /// </summary>
        private BadgeStatus badgeStatus;
        /// <summary>
        /// Device name from NAME?, with underscores replaced by spaces. Name returns only its first
        /// line, and SetSettings("Description") changes it locally.
        /// </summary>
        private String description;
        /// <summary>
        /// Status key read through StatusMessage. The time-history progress form carries a rounded
        /// percentage after a semicolon.
        /// </summary>
        protected String statusMessage;
        /// <summary>
        /// Null while GetFirstRun waits. FirstRun reports true only for an explicit true, so null
        /// and false both read as false.
        /// </summary>
        private bool? firstRun;
        /// <summary>
        /// Non-null only while a fault log download is running. While it is set, ProcessData routes
        /// every line that no earlier prefix claims into the log.
        /// </summary>
        private List<String> faultLog;

        /// <summary>
        /// Null while a clock query waits. It is set from CLOCK/SETCLOCK replies, with
        /// DateTime.MinValue standing for BUSY or FAIL.
        /// </summary>
        private DateTime? currentTime;

        /// <summary>
        /// Changed only by measurement status replies in ProcessMeas, so these flags lag the MEAS
        /// commands until the device answers.
        /// </summary>
        private bool isRecording = false;
        private bool isPaused = false;
        /// <summary>
        /// Gate shared by every command path. While it is InProgress, queries return early or wait,
        /// and the monitor thread skips its silence check. It is volatile because the receive
        /// thread changes it while other threads poll it.
        /// </summary>
        private volatile FileTransferState fileTransfer;
        private String fileTransferType;
        /// <summary>
        /// Decides which accumulator ProcessData feeds binary chunks to: the block-splitting one
        /// when true, the single-file one when false.
        /// </summary>
        private bool fileTransferMulti;
        /// <summary>
        /// Size and checksum announced in a simple download's header. The received bytes are
        /// checked against both.
        /// </summary>
        private int fileTransferChecksum;
        private int fileTransferSize;
        /// <summary>
        /// Block count and block size announced in a multi-block header. Their product is the
        /// expected byte total.
        /// </summary>
        private int fileTransferBlockCount;
        private int fileTransferBlockSize;
        /// <summary>
        /// Payload of the last simple download, or the bytes to send for an upload. SetSettings
        /// fills it before UploadFileSimple reads its length and checksum.
        /// </summary>
        private byte[] fileTransferData;
        /// <summary>
        /// Binary text received so far, including the trailing END marker. FileTransferWait watches
        /// its length to extend the timeout.
        /// </summary>
        private StringBuilder fileDownloadBlock;
        /// <summary>
        /// Blocks of the last multi-block download, each fileTransferBlockSize bytes long. Download
        /// methods read it right after DownloadFileMulti succeeds.
        /// </summary>
        private byte[][] fileTransferMultiData;
        /// <summary>
        /// Progress callback for the current multi-block download. It receives downloaded /
        /// expected bytes as a fraction, and null means no reporting.
        /// </summary>
        private ProgressDelegate fileProgress;
        private CalInfo calInfo;
        /// <summary>
        /// Measurement count from MEASCOUNT?. The value -1 marks a query waiting for its reply,
        /// since 0 is a valid count.
        /// </summary>
        private int measNum = 0;

        /// <summary>
        /// Folder under the user's local application data. Each successful download is also written
        /// there as &lt;type&gt;.dat.
        /// </summary>
        private String cachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + "Northwind Acoustics" + @"\" + "TELDAVIK" + @"\";

        /// <summary>
        /// Monitor thread and its run flag. Disconnect clears the flag, and the loop ends at its
        /// next pass.
        /// </summary>
        private Thread checkConnectionThread;
        private bool checkConnection;
        /// <summary>
        /// Counts monitor passes so that a poll command goes out on every fifth pass, which is
        /// about every 5 s with the 1 s sleep.
        /// </summary>
        private int checkConnectionCount;
        /// <summary>
        /// Time of the last non-empty data received. When idle, the monitor disconnects after 15 s
        /// without any data.
        /// </summary>
        private DateTime lastConnectedTime;
        /// <summary>
        /// When the last poll was sent. ProcessMeas subtracts it from the reply time to get a
        /// round-trip sample.
        /// </summary>
        private DateTime measSent;
        /// <summary>
        /// Up to six recent round-trip samples, locked during updates. ping holds their mean, and
        /// Ping returns it.
        /// </summary>
        private List<double> pings;
        private double ping;
        /// <summary>
        /// Set when a poll goes out, so that only the first MEAS-prefixed reply after it counts as
        /// a round-trip sample.
        /// </summary>
        private bool waitingPingBack;

        /// <summary>
        /// Type-name sets that GetLiveDataNow uses to choose between LIVENOW? and LAST?. The
        /// constructor creates them empty.
        /// </summary>
        private List<String> supportedLiveData;
        private List<String> validTypesForLiveNow;
        private List<String> validTypesForLast;
        /// <summary>
        /// Values from the last LIVENOW or LAST reply, returned by LiveData. It is cleared before
        /// each request and on any parse failure.
        /// </summary>
        private List<AcousticValue> livedata;

        /// <summary>
        /// A value of 0 means the compatibility number is not known yet; GetCompatibility polls
        /// until both numbers are non-zero.
        /// </summary>
        protected int compatibilityVersion = 0;
        /// <summary>
        /// A command set of 2 or more enables the capabilities query and the octave values in live
        /// and last replies.
        /// </summary>
        protected int commandSetVersion = 0;

        /// <summary>
        /// Null until CAPABILITIES? answers. Below command set 2 it is fixed to a single BLE entry.
        /// </summary>
        private List<String> capabilities;

        /// <summary>
        /// Cached settings file bytes. The Person, Place, Project and quick-setting accessors
        /// download the file once when it is empty, then read or edit these bytes in place.
        /// </summary>
        private byte[] settingsData = null;
        /// <summary>
        /// Cached OTP file bytes. MicrophoneDetails downloads the file once and reuses it.
        /// </summary>
        private byte[] otpSettingsData = null;

        /// <summary>
        /// True from ClearMemory's FORMAT until a FINISHED or error reply arrives. It also suspends
        /// the monitor's silence check and poll.
        /// </summary>
        private bool formatWait;
        private bool formatError;

        /// <summary>
        /// Receives download progress for the current file as a fraction from 0 to 1.
        /// </summary>
        private delegate void ProgressDelegate(float progress);

        /// <summary>
        /// One unpaused stretch of a time history, with the levels that fall inside it. Flags stays
        /// null when no flag list was supplied.
        /// </summary>
        private class TimeHistorySection
        {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public List<Single> Levels { get; set; }
            public List<TimeHistoryFlag> Flags { get; set; }
        }

        /// <summary>
        /// Fields of one BADGESTATUS reply, in reply order. MemoryFree is turned into a used
        /// percentage by GetPeripheralStatus.
        /// </summary>
        public class BadgeStatus
        {
            public Double Current { get; set; }
            public Double Voltage { get; set; }
            public Boolean Charging { get; set; }
            public Double BatteryLevel { get; set; }
            public Double MemoryFree { get; set; }
        }

        /// <summary>
        /// Fields of one CALINFO reply. Time and LastFactoryCalibration are converted from seconds
        /// since the Unix epoch.
        /// </summary>
        public class CalInfo
        {
            public Double Offset { get; set; }
            public DateTime Time { get; set; }
            public DateTime LastFactoryCalibration { get; set; }
        }

        #endregion Variables

        #region Methods

        /// <summary>
        /// Reads identity and configuration in a fixed order. GetIdn runs first because the later
        /// steps depend on the serial, subtype and firmware it sets. A missing serial, a dropped
        /// link or the BOOT subtype end the method there. GetCompatibility must come before
        /// GetCapabilities, because commandSetVersion decides whether capabilities are asked for. A
        /// status change is raised at the start and another at the end, so listeners can follow
        /// progress.
        /// </summary>
        public void GetConfiguration()
        {
            this.statusMessage = "CheckingInstrumentConfiguration";
            this.InvokeStatusChanged(this);

            Thread.Sleep(1000);

            this.GetIdn();
            if (this.serialNumber == null || !this.connection.IsConnected)
            {
                return;
            }

            if (this.subType == "BOOT")
            {
                return;
            }

            this.GetName();
            this.GetCompatibility();
            this.GetCapabilities();

            this.GetFirstRun();

            // Only under the Auscultate noise system is the instrument registered in the core's
            // instrument cache.
            if (this.CurrentNoiseSystem == NoiseSystem.Auscultate)
            {
                this.AddInstrumentToCache();
            }

            this.statusMessage = "Done";
            this.InvokeStatusChanged(this);
        }

        /// <summary>
        /// Sends IDN? and waits for ProcessIdn to set firmwareVersion from the reply. The wait
        /// polls every 100 ms, resends once at 2 s, and gives up at 5 s, on disconnect or on
        /// entering binary mode. On giving up it puts back the previous version. During a file
        /// transfer or binary mode nothing is sent.
        /// </summary>
        public void GetIdn()
        {
            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                return;
            }

            // The field is nulled because null is the waiting signal. The saved value lets a
            // timeout restore it.
            Version previous = this.firmwareVersion;

            this.firmwareVersion = null;

            this.connection.Send("IDN?\r");

            int elapsed = 0;

            while (this.firmwareVersion == null)
            {
                // The resend fires only when elapsed equals 2000 exactly, which the 100 ms steps
                // reach once.
                if (elapsed == 2000)
                {
                    this.connection.Send("IDN?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Idn");

                    this.firmwareVersion = previous;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Same query pattern as GetIdn for the device name, and skipped entirely for type RC:120.
        /// Before the 2 s resend it checks the transfer gate again, and if a transfer has started
        /// it restores the previous name and returns.
        /// </summary>
        public void GetName()
        {
            if (this.type == "RC:120")
            {
                return;
            }

            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                return;
            }

            String previous = this.description;

            this.description = null;

            this.connection.Send("NAME?\r");

            int elapsed = 0;

            while (this.description == null)
            {
                if (elapsed == 2000)
                {
                    if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
                    {
                        this.description = previous;

                        return;
                    }

                    this.connection.Send("NAME?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Name");

                    this.description = previous;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Asks for the compatibility and command-set numbers that ProcessCompatibility fills in.
        /// The resend is at 2 s and the timeout at 5 s. On timeout the numbers keep whatever they
        /// held before.
        /// </summary>
        public virtual void GetCompatibility()
        {
            // For firmware exactly 1.0.1368 both numbers are set to 1 without asking the device.
            if (this.FirmwareVersion == new Version(1, 0, 1368))
            {
                this.compatibilityVersion = 1;
                this.commandSetVersion = 1;

                return;
            }

            this.connection.Send("COMPATIBILITY?\r");

            int num = 0;

            // Unlike the other queries, the fields are not reset first. If an earlier reply
            // already set both numbers, this loop exits at once.
            while (this.compatibilityVersion == 0 || this.commandSetVersion == 0)
            {
                if (num == 2000)
                {
                    this.connection.Send("COMPATIBILITY?\r");
                }

                if (num >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Compatibility numbers");

                    return;
                }

                Thread.Sleep(100);

                num += 100;
            }
        }

        /// <summary>
        /// Get's the instrument's capabilities.
        /// </summary>
        public virtual void GetCapabilities()
        {
            // RC:120 devices are not asked, and capabilities keeps its current value.
            if (this.type == "RC:120")
            {
                return;
            }

            // Below command set 2 the list is fixed to BLE alone and nothing is sent.
            if (this.commandSetVersion < 2)
            {
                this.capabilities = new List<string>();
                this.capabilities.Add("BLE");

                return;
            }

            this.connection.Send("CAPABILITIES?\r");

            int num = 0;

            // Waits for ProcessCapabilities to assign the list. A timeout leaves capabilities
            // null, which GetSettings("Capabilities") reports as an empty string.
            while (this.capabilities == null)
            {
                if (num == 2000)
                {
                    this.connection.Send("CAPABILITIES?\r");
                }

                if (num >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Capabilities list");

                    return;
                }

                Thread.Sleep(100);

                num += 100;
            }
        }

        /// <summary>
        /// Same query pattern as GetIdn for the first-run flag, with the previous value restored on
        /// timeout. It is skipped for RC:120 and during transfers.
        /// </summary>
        public virtual void GetFirstRun()
        {
            if (this.type == "RC:120")
            {
                return;
            }

            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                return;
            }

            bool? previous = this.firstRun;

            this.firstRun = null;

            this.connection.Send("FIRSTRUN?\r");

            int elapsed = 0;

            while (this.firstRun.HasValue == false)
            {
                if (elapsed == 2000)
                {
                    this.connection.Send("FIRSTRUN?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get First Run flag");

                    this.firstRun = previous;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Reads battery and memory status. During a transfer a cached status is kept as it is.
        /// Without a cached status, the method waits up to 5 s for the transfer to end and gives up
        /// if it is still running. After that it follows the GetIdn pattern: clear, send, resend at
        /// 2 s, restore on timeout at 5 s.
        /// </summary>
        private void GetBadgeStatus()
        {
            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                if (this.badgeStatus != null)
                {
                    return;
                }

                // Only the InProgress state blocks here. If binary mode is still on after the
                // wait, the loop below ends at its first check and restores the old status.
                this.FileTransferWaitOther();

                if (this.fileTransfer == FileTransferState.InProgress)
                {
                    return;
                }
            }

            BadgeStatus previous = this.badgeStatus;

            this.badgeStatus = null;

            this.connection.Send("BADGESTATUS?\r");

            int elapsed = 0;

            while (this.badgeStatus == null)
            {
                if (elapsed == 2000)
                {
                    this.connection.Send("BADGESTATUS?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Badge Status");

                    this.badgeStatus = previous;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Same pattern for calibration info. ProcessCalInfo assigns calInfo only after all three
        /// fields parse, so a malformed reply runs into the 5 s timeout.
        /// </summary>
        private void GetCalInfo()
        {
            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                return;
            }

            CalInfo previous = this.calInfo;

            this.calInfo = null;

            this.connection.Send("CALINFO?\r");

            int elapsed = 0;

            while (this.calInfo == null)
            {
                if (elapsed == 2000)
                {
                    this.connection.Send("CALINFO?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Cal Info");

                    this.calInfo = previous;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Same pattern for the measurement count, using -1 as the waiting marker. The previous
        /// count returns on timeout.
        /// </summary>
        private void GetMeasCount()
        {
            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                return;
            }

            int num = this.measNum;

            this.measNum = -1;

            this.connection.Send("MEASCOUNT?\r");

            int elapsed = 0;

            while (this.measNum == -1)
            {
                if (elapsed == 2000)
                {
                    this.connection.Send("MEASCOUNT?\r");
                }

                if (elapsed >= 5000 || !this.IsConnected || this.connection.BinaryMode)
                {
                    Logger.Warning(LOGGER_CATEGORY_WARNING, "Failed to get Meas Count");

                    this.measNum = num;

                    return;
                }

                Thread.Sleep(100);

                elapsed += 100;
            }
        }

        /// <summary>
        /// Requests live values while measuring. The list is cleared before the recording check, so
        /// a rejected call still empties LiveData. Marking the transfer InProgress holds off other
        /// queries until ProcessLiveNow sets the state back to OK. The values arrive later through
        /// the LiveDataReceived event, not as a return value.
        /// </summary>
        private void GetLiveNow()
        {
            this.livedata.Clear();

            if (this.IsRecordingData == false)
            {
                throw new InvalidOperationException("The badge must be measuring to retrieve live data.");
            }

            // Nothing here waits or times out. If no LIVENOW reply arrives, the gate stays
            // InProgress until a later transfer overwrites it.
            this.fileTransfer = FileTransferState.InProgress;

            this.connection.Send("LIVENOW?\r");
        }        

        /// <summary>
        /// Counterpart of GetLiveNow for the last finished measurement. It requires that no
        /// measurement is running, and it is answered by ProcessLast.
        /// </summary>
        private void GetLast()
        {
            this.livedata.Clear();

            if (this.IsRecordingData == true)
            {
                throw new InvalidOperationException("The badge must NOT be measuring to retrieve data from the previous measurement.");
            }

            this.fileTransfer = FileTransferState.InProgress;

            this.connection.Send("LAST?\r");
        }

        /// <summary>
        /// Sends TESTON or TESTOFF, then waits up to 15 s for ProcessSetTestMode without resending.
        /// Returns true only for an OK reply. A timeout or any other reply returns false.
        /// </summary>
        private bool SetTestMode(bool enable)
        {
            this.testModeChanged = null;

            if (enable == true)
            {
                this.connection.Send("TESTON\r");
            }
            else
            {
                this.connection.Send("TESTOFF\r");
            }

            int elapsed = 0;

            while (this.testModeChanged.HasValue == false)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }
            return this.testModeChanged.Value;
        }

        /// <summary>
        /// Returns true once any TESTMODE reply has been processed, or false after 15 s. The state
        /// itself is left in testMode, which can still be null if the reply's second word was
        /// missing.
        /// </summary>
        private bool GetTestModeEnabled()
        {
            this.testMode = null;

            this.testModeResponseReceived = false;

            this.connection.Send("TESTMODE?\r");

            int elapsed = 0;

            while (this.testModeResponseReceived == false)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Microphone-input counterpart of SetTestMode. It sends MICON or MICOFF, waits up to 15 s,
        /// and is true only for an OK reply.
        /// </summary>
        private bool SetMicInputEnabled(bool enable)
        {
            this.micInputChanged = null;

            if (enable == true)
            {
                this.connection.Send("MICON\r");
            }
            else
            {
                this.connection.Send("MICOFF\r");
            }

            int elapsed = 0;

            while (this.micInputChanged.HasValue == false)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return this.micInputChanged.Value;
        }

        /// <summary>
        /// Counterpart of GetTestModeEnabled for MIC?. True means a reply was handled, and the
        /// state itself is in micInput.
        /// </summary>
        private bool GetMicInputEnabled()
        {
            this.micInput = null;

            this.micInputResponseReceived = false;

            this.connection.Send("MIC?\r");

            int elapsed = 0;

            while (this.micInputResponseReceived == false)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits up to 15 s with no resend. True means boardRevision now holds the reply text after
        /// the prefix.
        /// </summary>
        private bool GetBoardRevision()
        {
            this.boardRevision = null;

            this.connection.Send("BOARDREV?\r");

            int elapsed = 0;

            while (this.boardRevision == null)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as GetBoardRevision for the CPU identifier.
        /// </summary>
        private bool GetCpuId()
        {
            this.cpuId = null;

            this.connection.Send("CPUID?\r");

            int elapsed = 0;

            while (this.cpuId == null)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resends BLEREV? at 5 s and again at 10 s before giving up at 15 s. A FAIL reply still
        /// ends the wait, with "---" stored as the version.
        /// </summary>
        private bool GetBleFirmware()
        {
            this.bleFirmwareVersion = null;

            this.connection.Send("BLEREV?\r");

            int elapsed = 0;

            while (this.bleFirmwareVersion == null)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed == 5000)
                {
                    this.connection.Send("BLEREV?\r");
                }
                else if (elapsed == 10000)
                {
                    this.connection.Send("BLEREV?\r");
                }

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as any CHARGEOFF reply with an argument has been processed, and
        /// false after 15 s. CustomCommand discards this result.
        /// </summary>
        private bool DisableCharging()
        {
            this.chargeDisabled = null;

            this.connection.Send("CHARGEOFF\r");

            int elapsed = 0;

            while (this.chargeDisabled.HasValue == false)
            {
                Thread.Sleep(100);

                elapsed = elapsed + 100;

                if (elapsed >= 15000)
                {
                    return false;
                }
            }

            return true;
        }

        #region Comms

        /// <summary>
        /// Handler for the connection's DataReceived event. It drains every queued item. Any
        /// non-empty data refreshes lastConnectedTime, which the monitor thread uses as its
        /// keep-alive. In binary mode, data goes straight to the active download's accumulator, or
        /// is dropped when no transfer is running. In text mode it is split into lines and each
        /// non-empty line is routed.
        /// </summary>
        private void ProcessData(Connection sender)
        {
            while (sender.HasData)
            {
                String data = sender.GetData();

                if (!String.IsNullOrEmpty(data))
                {
                    this.lastConnectedTime = DateTime.Now;
                }

                // The binary check is made per item, so a parser that switches modes changes how
                // the very next item in this loop is handled.
                if (sender.BinaryMode)
                {
                    if (this.fileTransfer == FileTransferState.InProgress)
                    {
                        if (this.fileTransferMulti)
                        {
                            this.ProcessDownloadFileMultiData(data);
                        }
                        else
                        {
                            this.ProcessDownloadFileSimpleData(data);
                        }
                    }

                    continue;
                }

                // Example: "IDN A B 1.2\r\nNAME X\r" splits into "IDN A B 1.2", "", "NAME X" and
                // "". The empty strings between CR and LF are skipped below.
                String[] items = data.Split(new char[] { '\r', '\n' });
                foreach (String item in items)
                {
                    if (item.Length > 0)
                    {
                        ProcessData(item);
                    }
                }
            }
        }

        /// <summary>
        /// Routes one reply line to its parser by prefix. Order matters: MEASCOUNT is tested before
        /// MEAS, which would also match it, and "MIC " with its space keeps MIC? replies apart from
        /// MICON/MICOFF. Any exception from a parser is logged and swallowed, so one bad line does
        /// not end the receive loop.
        /// </summary>
        protected virtual void ProcessData(String data)
        {
            try
            {
                if (data.StartsWith("IDN"))
                {
                    this.ProcessIdn(data);
                }
                else if (data.StartsWith("NAME"))
                {
                    this.ProcessName(data);
                }
                else if (data.StartsWith("BADGESTATUS"))
                {
                    this.ProcessBadgeStatus(data);
                }
                else if (data.StartsWith("MEASCOUNT"))
                {
                    this.ProcessMeasCount(data);
                }
                else if (data.StartsWith("MEAS"))
                {
                    this.ProcessMeas(data);
                }
                else if (data.StartsWith("CALINFO"))
                {
                    this.ProcessCalInfo(data);
                }
                else if (data.StartsWith("DLSETTINGS") || data.StartsWith("DLOTP"))
                {
                    this.ProcessDownloadFileSimple(data);
                }
                else if (data.StartsWith("ULSETTINGS") || data.StartsWith("ULOTP"))
                {
                    this.ProcessUploadFileSimple(data);
                }
                else if (data.StartsWith("DLOVR") || data.StartsWith("DLMID") || data.StartsWith("DLTH") || data.StartsWith("DLPEAK") || data.StartsWith("DLOCT") || data.StartsWith("DLCAL") || data.StartsWith("DLPAUSE"))
                {
                    this.ProcessDownloadFileMulti(data);
                }
                else if (data.StartsWith("CLOCK") || data.StartsWith("SETCLOCK"))
                {
                    this.ProcessClock(data);
                }
                else if (data.StartsWith("FORMAT"))
                {
                    this.ProcessFormat(data);
                }
                else if (data.StartsWith("LIVENOW"))
                {
                    this.ProcessLiveNow(data);
                }
                else if (data.StartsWith("LAST"))
                {
                    this.ProcessLast(data);
                }
                else if (data.StartsWith("TESTON") || data.StartsWith("TESTOFF"))
                {
                    this.ProcessSetTestMode(data);
                }
                else if (data.StartsWith("TESTMODE"))
                {
                    this.ProcessGetTestMode(data);
                }
                else if (data.StartsWith("MICON") || data.StartsWith("MICOFF"))
                {
                    this.ProcessSetMicrophoneInput(data);
                }
                else if (data.StartsWith("MIC "))
                {
                    this.ProcessGetMicrophoneInput(data);
                }
                else if (data.StartsWith("CPUID"))
                {
                    this.ProcessCpuId(data);
                }
                else if (data.StartsWith("BOARDREV"))
                {
                    this.ProcessBoardRevision(data);
                }
                else if (data.StartsWith("BLEREV"))
                {
                    this.ProcessBleRevision(data);
                }
                else if (data.StartsWith("IDENTIFY") || data.StartsWith("TRAVEL"))
                {
                    // Ignore these since they are just the commands being displayed on the badge.
                }
                else if (data.StartsWith("FIRSTRUN"))
                {
                    this.ProcessFirstRun(data);
                }
                else if (data.StartsWith("CHARGEOFF"))
                {
                    this.ProcessChargeOff(data);
                }
                else if (data.StartsWith("COMPATIBILITY"))
                {
                    this.ProcessCompatibility(data);
                }
                else if (data.StartsWith("CAPABILITIES"))
                {
                    this.ProcessCapabilities(data);
                }
                else if (data.StartsWith("FAULT"))
                {
                    this.ProcessFault(data);
                }
                else if (data.StartsWith("DLFAULT") || this.faultLog != null)
                {
                    this.ProcessFaultDownload(data);
                }
                else if (data.StartsWith("CLEARFAULT") || data.StartsWith("REBOOT"))
                {
                    // Ignore for now
                }
                else
                {
                    Logger.Information("TELDAVIK.Comms", "Unknown Data", data);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error.TELDAVIK");

                Console.WriteLine("Error processing comms.");
            }
        }

        /// <summary>
        /// Strips "BADGESTATUS " (12 characters) and expects five space-separated fields: current,
        /// voltage, charging flag (T for true), battery level and free memory. Numbers are parsed
        /// in the internal culture. Example: "BADGESTATUS 12.5 3.9 T 80 55.5" gives Charging true,
        /// BatteryLevel 80 and MemoryFree 55.5. On a short or malformed reply badgeStatus stays
        /// null, and the waiting query times out.
        /// </summary>
        private void ProcessBadgeStatus(String data)
        {
            if (data.Length <= 12)
            {
                return;
            }

            data = data.Remove(0, 12);

            try
            {
                String[] BadgeStatusString = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                BadgeStatus badgeStatus = new BadgeStatus();
                badgeStatus.Current = Double.Parse(BadgeStatusString[0], Converter.INTERNAL_CULTURE);
                badgeStatus.Voltage = Double.Parse(BadgeStatusString[1], Converter.INTERNAL_CULTURE);
                badgeStatus.Charging = BadgeStatusString[2] == "T";
                badgeStatus.BatteryLevel = Double.Parse(BadgeStatusString[3], Converter.INTERNAL_CULTURE);
                badgeStatus.MemoryFree = Double.Parse(BadgeStatusString[4], Converter.INTERNAL_CULTURE);

                this.badgeStatus = badgeStatus;
            }
            catch (IndexOutOfRangeException ex) { }
            catch (ArgumentException act) { }
            catch (FormatException ex) { }
        }

        /// <summary>
        /// Drops "NAME " and turns underscores into spaces, so "NAME Site_A_1" becomes "Site A 1".
        /// </summary>
        private void ProcessName(String data)
        {
            if (data.Length <= 5)
            {
                return;
            }

            data = data.Remove(0, 5);
            this.description = data.Replace('_', ' ').Trim();
        }

        /// <summary>
        /// After "IDN " come subtype, serial and firmware version. Example: "IDN X_Y 123 1.2.3"
        /// gives subtype "X Y", serial "123" and version 1.2.3. Fields are assigned in order, so
        /// those before a failing token keep their new values.
        /// </summary>
        private void ProcessIdn(String data)
        {
            if (data.Length <= 4)
            {
                return;
            }

            data = data.Remove(0, 4);

            try
            {
                String[] IdnString = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                this.subType = IdnString[0].Replace('_', ' ');
                this.serialNumber = IdnString[1];
                // firmwareVersion is assigned last. Because GetIdn waits on it, subtype and serial
                // are already in place when that wait ends.
                this.firmwareVersion = new Version(IdnString[2]);
            }
            catch (IndexOutOfRangeException ex) { }
            catch (ArgumentException act) { }
            catch (FormatException ex) { }
        }

        /// <summary>
        /// After the 8-character FIRSTRUN, the remainder must start with a space. An ending of ON
        /// gives true and anything else gives false, so "FIRSTRUN OFF" is false.
        /// </summary>
        private void ProcessFirstRun(String data)
        {
            if (data.Length <= 8)
            {
                return;
            }

            data = data.Remove(0, 8);

            if (data.StartsWith(" "))
            {
                this.firstRun = data.EndsWith("ON");
            }
        }

        /// <summary>
        /// After "COMPATIBILITY " (14 characters) come two integers: compatibility, then command
        /// set. "COMPATIBILITY 1 2" sets 1 and 2. If the second number is missing,
        /// commandSetVersion is left unchanged.
        /// </summary>
        private void ProcessCompatibility(String data)
        {
            if (data.Length <= 14)
            {
                return;
            }

            data = data.Remove(0, 14);

            try
            {
                String[] CompatibilityString = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                this.compatibilityVersion = int.Parse(CompatibilityString[0]);
                this.commandSetVersion = int.Parse(CompatibilityString[1]);
            }
            catch (IndexOutOfRangeException ex) { }
            catch (ArgumentException act) { }
            catch (FormatException ex) { }
        }

        /// <summary>
        /// Only replies with a space after CHARGEOFF are accepted, so a bare CHARGEOFF line does
        /// not end DisableCharging's wait.
        /// </summary>
        private void ProcessChargeOff(String data)
        {
            if (!data.StartsWith("CHARGEOFF "))
            {
                return;
            }

            try
            {
                String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (split[1] == "OK")
                {
                    this.chargeDisabled = true;
                }
                else
                {
                    this.chargeDisabled = false;
                }
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            finally
            {
                this.chargeDisabled = false;
            }
        }

        /// <summary>
        /// After "CAPABILITIES " (13 characters), each space-separated word is one capability.
        /// "CAPABILITIES BLE USB" gives [BLE, USB].
        /// </summary>
        private void ProcessCapabilities(String data)
        {
            if (data.Length <= 13)
            {
                return;
            }

            data = data.Remove(0, 13);
            String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            this.capabilities = new List<String>(split);
        }

        /// <summary>
        /// Turns CLOCK and SETCLOCK replies into currentTime, which ClockWait is polling. Two-token
        /// replies carry seconds in the second token. Three-token replies with OK in the second
        /// place carry them in the third. A reply of any other shape leaves currentTime null.
        /// </summary>
        private void ProcessClock(String data)
        {
            //CLOCK 1466075291, SETCLOCK 1466076634 OK 1466076634
            String[] items = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 2)
            {
                if (items[1] == "BUSY" || items[1] == "FAIL")
                {
                    // MinValue rather than null ends ClockWait's loop immediately, without waiting
                    // for the 5 s timeout.
                    this.currentTime = DateTime.MinValue;
                    return;
                }
            }

            if (items.Length == 2)
            {
                try
                {
                    UInt32 seconds = UInt32.Parse(items[1]);
                    // SetClock writes DateTime.Now in the same epoch-seconds form, so a value read
                    // back compares directly with DateTime.Now in Connect.
                    this.currentTime = new DateTime(1970, 1, 1).AddSeconds(seconds);
                }
                catch (ArgumentException ex) { }
                catch (FormatException ex) { }
            }
            else if (items.Length == 3 && items[1] == "OK")
            {
                try
                {
                    UInt32 seconds = UInt32.Parse(items[2]);
                    this.currentTime = new DateTime(1970, 1, 1).AddSeconds(seconds);
                }
                catch (ArgumentException ex) { }
                catch (FormatException ex) { }
            }
        }

        /// <summary>
        /// A "FAULT YES" reply (after the 6-character prefix) requests the fault log with DLFAULT.
        /// Any other answer is ignored.
        /// </summary>
        private void ProcessFault(String data)
        {
            if (data.Length <= 6)
            {
                return;
            }

            data = data.Remove(0, 6);

            if (data == "YES")
            {
                this.connection.Send("DLFAULT\r");
            }
        }

        /// <summary>
        /// The first line routed here is the DLFAULT line, and it only creates the list. Later
        /// lines are collected until a bare OK. The OK logs the whole list as one entry under the
        /// serial number, ends collection, and asks the device to clear its faults.
        /// </summary>
        private void ProcessFaultDownload(String data)
        {
            if (this.faultLog == null)
            {
                this.faultLog = new List<String>();
                return;
            }

            if (data == "OK")
            {
                Logger.Information("TELDAVIK.BadgeFaultLog", String.Format("Fault log downloaded from {0}", this.SerialNumber), String.Join(Environment.NewLine, this.faultLog));
                this.faultLog = null;

                this.connection.Send("CLEARFAULT\r");
                return;
            }

            this.faultLog.Add(data);
        }

        /// <summary>
        /// Handles every reply to a MEAS command or poll. It records a round-trip sample if a poll
        /// is pending, strips the command prefix, and applies the status word that remains.
        /// </summary>
        private void ProcessMeas(String data)
        {
            // A sample is taken from the first MEAS-prefixed line after a poll. Only the six
            // newest samples are kept, and their mean becomes ping. The lock guards the list
            // against concurrent updates.
            if (this.waitingPingBack)
            {
                lock (this.pings)
                {
                    this.waitingPingBack = false;
                    this.pings.Add((double)DateTime.Now.Subtract(this.measSent).Milliseconds);
                    while (this.pings.Count > 6)
                    {
                        this.pings.RemoveAt(0);
                    }

                    double average = 0;
                    foreach (double p in this.pings)
                    {
                        average += p;
                    }

                    this.ping = average / this.pings.Count;
                }
            }

            // Each prefix is removed together with its trailing space (MEASSTART plus a space is
            // 10 characters), leaving the status word: "MEASSTART RUNNING" becomes "RUNNING".
            if (data.StartsWith("MEASSTART"))
            {
                if (data.Length <= 10)
                {
                    return;
                }

                data = data.Remove(0, 10);
            }
            else if (data.StartsWith("MEASSTOP"))
            {
                if (data.Length <= 9)
                {
                    return;
                }

                data = data.Remove(0, 9);
            }
            else if (data.StartsWith("MEASRESUME"))
            {
                if (data.Length <= 11)
                {
                    return;
                }

                data = data.Remove(0, 11);
            }
            else if (data.StartsWith("MEASPAUSE"))
            {
                if (data.Length <= 10)
                {
                    return;
                }

                data = data.Remove(0, 10);
            }
            else if (data.StartsWith("MEAS"))
            {
                if (data.Length <= 5)
                {
                    return;
                }

                data = data.Remove(0, 5);
            }

            // STOPPED, RUNNING and PAUSED update the recording flags and raise a status change
            // with no message. BUSY, FAIL, MAX and FULL leave the flags untouched and pass a
            // message key instead.
            if (data.StartsWith("STOPPED"))
            {
                this.isPaused = false;
                this.isRecording = false;

                this.InvokeMeasurementStatusChanged(null);
            }
            else if (data.StartsWith("RUNNING"))
            {
                this.isRecording = true;
                this.isPaused = false;

                this.InvokeMeasurementStatusChanged(null);
            }
            else if (data.StartsWith("PAUSED"))
            {
                this.isRecording = true;
                this.isPaused = true;

                this.InvokeMeasurementStatusChanged(null);
            }
            else if (data.StartsWith("BUSY"))
            {
                this.InvokeMeasurementStatusChanged("Busy");
            }
            else if (data.StartsWith("FAIL"))
            {
                this.InvokeMeasurementStatusChanged("Error");
            }
            else if (data.StartsWith("MAX"))
            {
                this.InvokeMeasurementStatusChanged("MaxPause");
            }
            else if (data.StartsWith("FULL"))
            {
                this.InvokeMeasurementStatusChanged("MemoryFull");
            }
        }

        /// <summary>
        /// After "CALINFO " (8 characters) come the offset, then two epoch-second times for the
        /// last calibration and the last factory calibration. calInfo is assigned only once all
        /// three parse, so a bad reply leaves it null for GetCalInfo to time out on.
        /// </summary>
        private void ProcessCalInfo(String data)
        {
            if (data.Length <= 8)
            {
                return;
            }

            data = data.Remove(0, 8);

            try
            {
                String[] CalInfoString = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                CalInfo calInfo = new CalInfo();
                calInfo.Offset = Double.Parse(CalInfoString[0], Converter.INTERNAL_CULTURE);
                UInt32 seconds = UInt32.Parse(CalInfoString[1]);
                calInfo.Time = new DateTime(1970, 1, 1).AddSeconds(seconds);
                seconds = UInt32.Parse(CalInfoString[2]);
                calInfo.LastFactoryCalibration = new DateTime(1970, 1, 1).AddSeconds(seconds);

                this.calInfo = calInfo;
            }
            catch (IndexOutOfRangeException ex) { }
            catch (ArgumentException act) { }
            catch (FormatException ex) { }
        }

        private void ProcessFormat(String data)
        {
            //FORMAT OK, FORMAT BUSY, FORMAT FINISHED, FORMAT ERROR
            if (data.Length <= 7)
            {
                // Nothing after the prefix means no state change, so ClearMemory keeps waiting.
                return;
            }

            data = data.Remove(0, 7);

            // OK means formatting has begun, and ClearMemory keeps waiting. FINISHED ends the wait
            // without error. BUSY or any other word ends it as an error.
            if (data.StartsWith("OK"))
            {
                this.formatError = false;
                this.formatWait = true;
            }
            else if (data.StartsWith("BUSY"))
            {
                //error
                this.formatError = true;
                this.formatWait = false;
            }
            else if (data.StartsWith("FINISHED"))
            {
                this.formatError = false;
                this.formatWait = false;
            }
            else
            {
                this.formatError = true;
                this.formatWait = false;
            }
        }

        /// <summary>
        /// After "MEASCOUNT " (10 characters) the rest must be a plain integer. A parse failure is
        /// caught by ProcessData, leaving measNum at -1 for the waiting query.
        /// </summary>
        private void ProcessMeasCount(String data)
        {
            if (data.Length <= 10)
            {
                return;
            }

            data = data.Remove(0, 10);

            this.measNum = int.Parse(data);
        }

        /// <summary>
        /// Parses a LIVENOW reply into LiveData by token position and raises LiveDataReceived with
        /// the result.
        /// </summary>
        private void ProcessLiveNow(string data)
        {
            // Set before any early return, so the InProgress state from GetLiveNow ends whatever
            // the reply contains.
            this.fileTransfer = FileTransferState.OK;

            // A reply with nothing after the prefix returns before the try block, so no event is
            // raised for it.
            if (data.Length <= "LIVENOW ".Length)
            {
                return;
            }

            data = data.Remove(0, "LIVENOW ".Length);

            try
            {
                String[] liveValues = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                // Layout after the prefix: token 0 is OK; tokens 1-6 are four Lavg levels and two
                // peak levels; token 7 is the overload flag (T or F). For command set 2 or above,
                // tokens 8-15 are octave levels from 8 kHz down to 63 Hz. A reply that is not OK
                // adds nothing, and listeners get an empty list.
                if (liveValues[0] == "OK")
                {
                    // Returning here still runs the finally block, so listeners receive an event
                    // with the list still empty.
                    if (liveValues.Length < 8)
                    {
                        return;
                    }
                    // One flag covers the whole reply. When it is set, every parsed value carries
                    // it.
                    string flag = (liveValues[7] == "T") ? "Shortoload" : null;
                    // Placeholders named in token order. The loops below replace each one by
                    // position, so this order must match the reply layout.
                    this.livedata.Add(new AcousticValue("Lavg1", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("Lavg2", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("Lavg3", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("Lavg4", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("LPeak1", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("LPeak2", float.NaN, "dB"));

                    if (this.commandSetVersion >= 2)
                    {
                        this.livedata.Add(new AcousticValue("Octave8k", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave4k", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave2k", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave1k", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave500", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave250", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave125", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave63", float.NaN, "dB"));
                    }

                    // index carries over from the level loop (ending at 6) into the octave loop,
                    // which writes entries 6-13.
                    int index = 0;
                    float floatValue = 0;

                    // Parse A-weighted Leqs and Peaks
                    for (; index < 6; index++)
                    {
                        floatValue = 0;
                        try
                        {
                            // A single unparseable token becomes 0 and is logged, instead of
                            // failing the whole reply.
                            floatValue = float.Parse(liveValues[1 + index], Converter.INTERNAL_CULTURE);
                        }
                        catch (FormatException e)
                        {
                            Logger.Exception(e, "LIVENOW format exception");
                        }
                        if (flag != null)
                            this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units, flag);
                        else
                            this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units);
                    }


                    // Parse octave band levels
                    if (this.commandSetVersion >= 2)
                    {
                        // With too few tokens for octaves, the six level values stay and the
                        // octave entries remain NaN placeholders.
                        if (liveValues.Length < 16)
                        {
                            return;
                        }

                        for (int i = 0; i < 8; i++)
                        {
                            floatValue = 0;
                            try
                            {
                                floatValue = float.Parse(liveValues[8 + i], Converter.INTERNAL_CULTURE);
                            }
                            catch (FormatException ex)
                            {
                                Logger.Exception(ex, "LIVENOW format exception");
                            }
                            if (flag != null)
                                this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units, flag);
                            else
                                this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units);
                            index++;
                        }
                    }
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                // A missing token or bad argument discards everything parsed so far, so LiveData
                // is empty in the event.
                this.livedata.Clear();
                Logger.Exception(ex, "LIVENOW exception");
            }
            catch (ArgumentException ex)
            {
                this.livedata.Clear();
                Logger.Exception(ex, "LIVENOW exception");
            }
            catch (FormatException ex)
            {
                this.livedata.Clear();
                Logger.Exception(ex, "LIVENOW exception");
            }
            finally
            {
                // Raised on every path past the prefix check, including early returns and
                // failures, with whatever LiveData holds at that point.
                InvokeLiveDataReceived(DateTime.Now, this.LiveData);
            }
        }

        /// <summary>
        /// Same scheme as ProcessLiveNow, for the last finished measurement. After OK come 26
        /// floats: Lavg, SplMax, SplMin, Dose, Exposure and ULT for each of channels 1-4, then two
        /// peaks. Tokens 27 and 28 are integer durations and token 29 is the overload flag. For
        /// command set 2 or above, tokens 30-37 hold eight octave levels.
        /// </summary>
        private void ProcessLast(string data)
        {
            this.fileTransfer = FileTransferState.OK;

            if (data.Length <= "LAST ".Length)
            {
                return;
            }

            data = data.Remove(0, "LAST ".Length);

            try
            {
                String[] lastValues = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (lastValues[0] == "OK")
                {
                    // Fewer than 30 tokens cannot reach the flag at index 29. Returning here still
                    // raises the event with an empty list.
                    if (lastValues.Length < 30)
                    {
                        return;
                    }

                    string flag = (lastValues[29] == "T") ? "Overload" : null;

                    // Setup the available acoustic values.
                    for (int channel = 0; channel < 4; channel++)
                    {
                        // Six entries for each of 4 channels fill indices 0-23, and the two peaks
                        // follow at 24 and 25. The 26-value loop below therefore covers exactly
                        // these.
                        this.livedata.Add(new AcousticValue("Lavg" + (channel + 1).ToString() + "T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("SplMax" + (channel + 1).ToString() + "T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("SplMin" + (channel + 1).ToString() + "T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Dose" + (channel + 1).ToString(), float.NaN, "%"));
                        this.livedata.Add(new AcousticValue("Exposure" + (channel + 1).ToString(), float.NaN, "Pa²h"));
                        this.livedata.Add(new AcousticValue("ULT" + (channel + 1).ToString(), float.NaN, "s"));
                    }

                    this.livedata.Add(new AcousticValue("LPeak1T", float.NaN, "dB"));
                    this.livedata.Add(new AcousticValue("LPeak2T", float.NaN, "dB"));
                    // int.MaxValue marks the durations as not yet filled. They are replaced by
                    // position at indices 26 and 27.
                    this.livedata.Add(new AcousticValue("Duration", int.MaxValue, "s"));
                    this.livedata.Add(new AcousticValue("MeasurementDuration", int.MaxValue, "s"));

                    if (this.commandSetVersion >= 2)
                    {
                        this.livedata.Add(new AcousticValue("Octave8kT", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave4kT", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave2kT", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave1kT", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave500T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave250T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave125T", float.NaN, "dB"));
                        this.livedata.Add(new AcousticValue("Octave63T", float.NaN, "dB"));
                    }

                    // index ends the float loop at 26, then steps through both duration entries to
                    // 28, where the octave entries start.
                    int index = 0;
                    float floatValue = 0f;

                    // Parse A-weighted Leqs, SplMax, Dose, Exposure, ULT, Peaks
                    for (; index < 26; index++)
                    {
                        floatValue = 0f;
                        try
                        {
                            floatValue = float.Parse(lastValues[1 + index], Converter.INTERNAL_CULTURE);
                        }
                        catch (FormatException ex)
                        {
                            Logger.Exception(ex, "LAST format exception");
                        }
                        if (flag != null)
                            this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units, flag);
                        else
                            this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units);
                    }

                    // Measurement Duration
                    Int32 intDuration = -1;
                    // A duration that does not parse is stored as -1 instead of failing the reply.
                    try
                    {
                        intDuration = Int32.Parse(lastValues[27], Converter.INTERNAL_CULTURE);
                    }
                    catch (FormatException ex)
                    {
                        Logger.Exception(ex, "LAST format exception");
                    }
                    this.livedata[index++] = new AcousticValue("Duration", intDuration, "s");

                    // Storage Duration
                    intDuration = -1;
                    try
                    {
                        intDuration = Int32.Parse(lastValues[28], Converter.INTERNAL_CULTURE);
                    }
                    catch (FormatException ex)
                    {
                        Logger.Exception(ex, "LAST format exception");
                    }
                    this.livedata[index++] = new AcousticValue("MeasurementDuration", intDuration, "s");


                    // Parse octave band levels
                    if (this.commandSetVersion >= 2)
                    {
                        // Without all eight octave tokens, the octave placeholders stay NaN while
                        // everything else is kept.
                        if (lastValues.Length < 38)
                        {
                            return;
                        }

                        for (int i = 0; i < 8; i++)
                        {
                            floatValue = 0f;
                            try
                            {
                                floatValue = float.Parse(lastValues[30 + i], Converter.INTERNAL_CULTURE);
                            }
                            catch (FormatException ex)
                            {
                                Logger.Exception(ex, "LAST format exception");
                            }
                            if (flag != null)
                                this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units, flag);
                            else
                                this.livedata[index] = new AcousticValue(this.livedata[index].Name, floatValue, this.livedata[index].Units);
                            index++;
                        }
                    }
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                this.livedata.Clear();
                Logger.Exception(ex, "LAST exception");
            }
            catch(ArgumentException ex)
            {
                this.livedata.Clear();
                Logger.Exception(ex, "LAST exception");
            }
            catch(FormatException ex)
            {
                this.livedata.Clear();
                Logger.Exception(ex, "LAST exception");
            }
            finally
            {
                InvokeLiveDataReceived(DateTime.Now, this.LiveData);
            }
        }

        /// <summary>
        /// Reads the second word: OK means the device accepted the change, and anything else means
        /// it refused. The finally block makes sure some value is set once a long enough reply
        /// arrives, so SetTestMode stops waiting even when the second word is missing.
        /// </summary>
        private void ProcessSetTestMode(String data)
        {
            if (data.Length <= "TESTON ".Length)
            {
                return;
            }

            try
            {
                String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (split[1] == "OK")
                {
                    this.testModeChanged = true;
                }
                else
                {
                    this.testModeChanged = false;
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
            finally
            {
                if (this.testModeChanged.HasValue == false)
                {
                    this.testModeChanged = false;
                }
            }
        }

        /// <summary>
        /// A second word of ON means enabled, and anything else means disabled. The received flag
        /// is set in finally, so the waiting query ends even when parsing fails, leaving testMode
        /// null.
        /// </summary>
        private void ProcessGetTestMode(String data)
        {
            if (data.Length <= "TESTMODE ".Length)
            {
                return;
            }

            try
            {
                String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (split[1] == "ON")
                {
                    this.testMode = true;
                }
                else
                {
                    this.testMode = false;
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
            finally
            {
                this.testModeResponseReceived = true;
            }
        }

        /// <summary>
        /// Requires a space after MICON or MICOFF. Otherwise it follows ProcessSetTestMode: OK
        /// gives true, anything else false, and the finally block guarantees a value.
        /// </summary>
        private void ProcessSetMicrophoneInput(String data)
        {
            if (!data.StartsWith("MICON ") && !data.StartsWith("MICOFF "))
            {
                return;
            }

            try
            {
                String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (split[1] == "OK")
                {
                    this.micInputChanged = true;
                }
                else
                {
                    this.micInputChanged = false;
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
            finally
            {
                if (this.micInputChanged.HasValue == false)
                {
                    this.micInputChanged = false;
                }
            }
        }

        /// <summary>
        /// Mirrors ProcessGetTestMode for the MIC reply: ON means enabled, and the received flag is
        /// set in finally.
        /// </summary>
        private void ProcessGetMicrophoneInput(String data)
        {
            if (data.Length <= "MIC ".Length)
            {
                return;
            }

            try
            {
                String[] split = data.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (split[1] == "ON")
                {
                    this.micInput = true;
                }
                else
                {
                    this.micInput = false;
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
            finally
            {
                this.micInputResponseReceived = true;
            }
        }

        /// <summary>
        /// Keeps everything after "CPUID " verbatim, including any further spaces.
        /// </summary>
        private void ProcessCpuId(String data)
        {
            if (data.Length <= "CPUID ".Length)
            {
                return;
            }

            this.cpuId = data.Remove(0, "CPUID ".Length);
        }

        /// <summary>
        /// Keeps everything after "BOARDREV " verbatim.
        /// </summary>
        private void ProcessBoardRevision(String data)
        {
            if (data.Length <= "BOARDREV ".Length)
            {
                return;
            }

            this.boardRevision = data.Remove(0, "BOARDREV ".Length);
        }

        /// <summary>
        /// A reply containing FAIL anywhere is stored as "---", so GetBleFirmware still ends its
        /// wait and returns that marker.
        /// </summary>
        private void ProcessBleRevision(String data)
        {
            if (data.Length <= "BLEREV ".Length)
            {
                return;
            }
            String thedata = data.Remove(0, "BLEREV ".Length);

            if (!thedata.Contains("FAIL"))
            {
                this.bleFirmwareVersion = thedata;
            }
            else
            {
                this.bleFirmwareVersion = "---";
            }
        }

        #region File Transfer

        /// <summary>
        /// Downloads the SETTINGS or OTP file. It waits up to 5 s for another transfer to clear,
        /// claims the gate, sends DL&lt;type&gt;, and blocks in FileTransferWait while the receive
        /// thread handles the header and binary body. On success the bytes stay in fileTransferData
        /// and are copied to cachePath/&lt;type&gt;.dat. A failed cache write is ignored and does
        /// not change the result.
        /// </summary>
        private bool DownloadFileSimple(String type)
        {
            if (type != "SETTINGS" && type != "OTP")
            {
                return false;
            }

            if (this.fileTransfer == FileTransferState.InProgress)
            {
                this.FileTransferWaitOther();

                if (this.fileTransfer == FileTransferState.InProgress)
                {
                    return false;
                }
            }

            // Set before sending, so the reply handlers and the monitor thread already treat the
            // transfer as running.
            this.fileTransfer = FileTransferState.InProgress;

            this.connection.Send("DL" + type + "\r");
            this.fileTransferType = type;
            this.fileTransferMulti = false;

            this.FileTransferWait();

            if (this.fileTransfer != FileTransferState.OK)
            {
                return false;
            }

            //cache
            if (this.fileTransferData.Length != 0)
            {
                try
                {
                    // An empty payload is not cached, so an older cache file of the same type
                    // stays in place.
                    Directory.CreateDirectory(this.cachePath);

                    using (BinaryWriter writer = new BinaryWriter(File.Create(this.cachePath + type + ".dat")))
                    {
                        writer.Write(this.fileTransferData);
                    }
                }
                catch (Exception ex) { }
            }

            return true;
        }

        /// <summary>
        /// Waits for the transfer state to leave InProgress. The 400-tick (20 s) limit restarts
        /// whenever more binary data has arrived, so a slow but steady download is not cut off.
        /// Only 20 s without growth sets Timeout. Example: data arriving every 10 s keeps resetting
        /// the counter.
        /// </summary>
        private void FileTransferWait()
        {
            int to = (int)(TimeSpan.FromSeconds(20).TotalMilliseconds / COMMS_WAIT);
            int timeout = to;

            int lastLength = 0;

            while (this.fileTransfer == FileTransferState.InProgress && timeout > 0)
            {
                Thread.Sleep(COMMS_WAIT);

                // Length is compared rather than content, so a block that was cleared and starts
                // again only counts once it grows past the previous length.
                if (this.fileDownloadBlock != null && this.fileDownloadBlock.Length > lastLength)
                {
                    timeout = to;
                    lastLength = this.fileDownloadBlock.Length;
                }
                else
                {
                    timeout--;
                }
            }

            if (timeout <= 0)
            {
                this.fileTransfer = FileTransferState.Timeout;

                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File transfer error - timeout");
            }
        }

        /// <summary>
        /// Waits up to 5 s (100 ticks of 50 ms) for another transfer to finish. There is no timeout
        /// reset and no state change, so callers check the state again afterwards.
        /// </summary>
        private void FileTransferWaitOther()
        {
            int timeout = (int)(TimeSpan.FromSeconds(5).TotalMilliseconds / COMMS_WAIT);

            while (this.fileTransfer == FileTransferState.InProgress && timeout > 0)
            {
                Thread.Sleep(COMMS_WAIT);
                timeout--;
            }
        }

        /// <summary>
        /// Handles a simple-download header such as "DLSETTINGS OK 512 1234". It stores a size of
        /// 512 bytes and a checksum of 1234, turns binary mode on, and starts a fresh accumulator.
        /// Other replies end the transfer as Busy or Error.
        /// </summary>
        private void ProcessDownloadFileSimple(String data)
        {
            String[] items = data.Trim().Split(new char[] { ' ' });
            if (items.Length > 3 && items[1].StartsWith("OK"))
            {
                this.fileTransferSize = Int32.Parse(items[2]);
                this.fileTransferChecksum = Int32.Parse(items[3]);
                // From here on, ProcessData sends every chunk to ProcessDownloadFileSimpleData
                // instead of splitting it into lines.
                this.Connection.BinaryMode = true;
                this.fileDownloadBlock = new StringBuilder();
            }
            else if (data.StartsWith("BUSY"))
            {
                this.fileTransfer = FileTransferState.Busy;
            }
            else
            {
                this.fileTransfer = FileTransferState.Error;

                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File download error", data);
            }
        }

        /// <summary>
        /// The download is complete when the text is exactly four characters longer than the
        /// announced size and ends with "END\r"; for a size of 512 that is 516 characters. The
        /// marker is cut off, the checksum of the bytes is compared with the header value, and
        /// binary mode is turned off either way. Text beyond the size plus marker ends the transfer
        /// as Error.
        /// </summary>
        private void ProcessDownloadFileSimpleData(String data)
        {
            this.fileDownloadBlock.Append(data);

            // Until both conditions hold, the chunk is only stored and FileTransferWait keeps
            // waiting.
            if (this.fileDownloadBlock.Length - 4 == this.fileTransferSize && this.fileDownloadBlock.ToString().EndsWith("END\r"))
            {
                this.fileDownloadBlock.Length = this.fileTransferSize;

                if (this.GetChecksum(this.fileDownloadBlock.ToString()) == this.fileTransferChecksum)
                {
                    this.fileTransferData = Converter.StringToBytes(this.fileDownloadBlock.ToString());
                    this.fileDownloadBlock.Clear();
                    this.Connection.BinaryMode = false;

                    this.fileTransfer = FileTransferState.OK;
                }
                else
                {
                    SMS.Error.Logger.Warning("TELDAVIK.Comms", "File download error - checksum", "Received " + GetChecksum(data) + " | Expected: " + this.fileTransferChecksum);

                    this.fileDownloadBlock.Clear();
                    this.Connection.BinaryMode = false;

                    this.fileTransfer = FileTransferState.Error;
                }
            }
            else if(this.fileDownloadBlock.Length - 4 > this.fileTransferSize)
            {
                this.connection.BinaryMode = false;

                this.fileTransfer = FileTransferState.Error;
                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File download error - too much data");
            }
        }

        /// <summary>
        /// Uploads fileTransferData as SETTINGS or OTP, so callers must set that field first. It
        /// announces size and checksum with UL&lt;type&gt;. ProcessUploadFileSimple then sends the
        /// body on READY and marks the transfer OK on the device's OK, while this method blocks in
        /// FileTransferWait.
        /// </summary>
        private bool UploadFileSimple(String type)
        {
            if (type != "SETTINGS" && type != "OTP")
            {
                return false;
            }

            if (this.fileTransfer == FileTransferState.InProgress)
            {
                this.FileTransferWaitOther();

                if (this.fileTransfer == FileTransferState.InProgress)
                {
                    return false;
                }
            }

            this.fileTransfer = FileTransferState.InProgress;

            // Example: 300 bytes with checksum 1027 are announced as "ULSETTINGS 300 1027".
            Int32 size = this.fileTransferData.Length;

            UInt16 checksum = this.GetChecksum(this.fileTransferData);

            this.connection.Send("UL" + type + " " + size + " " + checksum + "\r");
            this.fileTransferType = type;
            this.fileTransferMulti = false;

            this.FileTransferWait();

            if (this.fileTransfer != FileTransferState.OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles upload replies after stripping the UL prefix. The transfer stays InProgress
        /// after READY and ends only on a later OK, BUSY or other reply.
        /// </summary>
        private void ProcessUploadFileSimple(String data)
        {
            if (data.StartsWith("ULSETTINGS"))
            {
                if (data.Length <= "ULSETTINGS ".Length)
                {
                    return;
                }

                data = data.Remove(0, "ULSETTINGS ".Length);
            }
            else if (data.StartsWith("ULOTP"))
            {
                if (data.Length <= "ULOTP ".Length)
                {
                    return;
                }

                data = data.Remove(0, "ULOTP ".Length);
            }

            if (data.StartsWith("READY"))
            {
                // Binary mode is on only while the raw bytes are sent. The closing CR goes out in
                // text mode.
                this.Connection.BinaryMode = true;

                this.connection.Send(this.fileTransferData);

                this.Connection.BinaryMode = false;

                this.connection.Send("\r");
            }
            else if (data.StartsWith("OK"))
            {
                this.fileTransfer = FileTransferState.OK;
            }
            else if (data.StartsWith("BUSY"))
            {
                this.fileTransfer = FileTransferState.Busy;
            }
            else
            {
                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File upload error", data);

                this.fileTransfer = FileTransferState.Error;
            }
        }

        /// <summary>
        /// Downloads one of the block files (OVR, MID, TH&lt;n&gt;, PEAK&lt;n&gt;, OCT, CAL or
        /// PAUSE) with the same gate and wait as the simple download. The body is split into equal
        /// blocks left in fileTransferMultiData, and progress is reported through the delegate. The
        /// blocks are also cached back to back in cachePath/&lt;type&gt;.dat.
        /// </summary>
        private bool DownloadFileMulti(String type, ProgressDelegate progress)
        {
            if (type != "OVR" && type != "MID" && !type.StartsWith("TH") && !type.StartsWith("PEAK") && type != "OCT" && type != "CAL" && type != "PAUSE")
            {
                return false;
            }

            if (this.fileTransfer == FileTransferState.InProgress)
            {
                this.FileTransferWaitOther();

                if (this.fileTransfer == FileTransferState.InProgress)
                {
                    return false;
                }
            }

            this.fileTransfer = FileTransferState.InProgress;

            this.connection.Send("DL" + type + "\r");
            this.fileTransferType = type;
            this.fileTransferMulti = true;
            this.fileProgress = progress;

            this.FileTransferWait();

            if (this.fileTransfer != FileTransferState.OK)
            {
                return false;
            }

            //cache
            if (this.fileTransferMultiData.Length != 0)
            {
                try
                {
                    Directory.CreateDirectory(this.cachePath);
                    using (BinaryWriter writer = new BinaryWriter(File.Create(this.cachePath + type + ".dat")))
                    {
                        foreach (byte[] data in this.fileTransferMultiData)
                        {
                            writer.Write(data);
                        }
                    }
                }
                catch (Exception ex) { }
            }

            return true;
        }

        /// <summary>
        /// A header such as "DLTH1 OK 4 256" announces 4 blocks of 256 bytes, turns binary mode on,
        /// and resets the accumulator. Other replies end the transfer as Busy or Error.
        /// </summary>
        private void ProcessDownloadFileMulti(String data)
        {
            String[] items = data.Trim().Split(new char[] { ' ' });
            if (items.Length > 3 && items[1].StartsWith("OK"))
            {
                this.fileTransferBlockCount = Int32.Parse(items[2]);
                this.fileTransferBlockSize = Int32.Parse(items[3]);
                this.Connection.BinaryMode = true;
                this.fileDownloadBlock = new StringBuilder();
            }
            else if (data.StartsWith("BUSY"))
            {
                this.fileTransfer = FileTransferState.Busy;
            }
            else
            {
                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File download error", data);

                this.fileTransfer = FileTransferState.Error;
            }
        }

        /// <summary>
        /// Reports progress as downloaded / expected bytes, with the 4 marker characters
        /// subtracted, so 512 of 1024 bytes gives 0.5. At exactly the expected size plus "END\r",
        /// the text is cut to size, turned into bytes and read into blockCount arrays of blockSize
        /// each. Reaching or passing the size without the marker ends the transfer as Error.
        /// </summary>
        private void ProcessDownloadFileMultiData(String data)
        {
            this.fileDownloadBlock.Append(data);

            Int32 totalSize = this.fileTransferBlockSize * this.fileTransferBlockCount;
            Int32 totalDownloaded = this.fileDownloadBlock.Length - 4;

            // Called on the receive thread for every chunk, so the callback must not block.
            if (this.fileProgress != null)
                this.fileProgress((float)totalDownloaded / (float)totalSize);

            if (totalDownloaded == totalSize && this.fileDownloadBlock.ToString().EndsWith("END\r"))
            {
                this.fileDownloadBlock.Length = totalSize;

                using (MemoryStream stream = new MemoryStream(Converter.StringToBytes(this.fileDownloadBlock.ToString()), false))
                {
                    this.fileTransferMultiData = new byte[this.fileTransferBlockCount][];

                    for (int i = 0; i < this.fileTransferBlockCount; i++)
                    {
                        byte[] array = new byte[this.fileTransferBlockSize];

                        stream.Read(array, 0, array.Length);

                        this.fileTransferMultiData[i] = array;
                    }
                }

                this.fileDownloadBlock.Clear();
                this.Connection.BinaryMode = false;

                this.fileTransfer = FileTransferState.OK;
            }
            else if(totalDownloaded >= totalSize)
            {
                this.fileDownloadBlock.Clear();
                this.Connection.BinaryMode = false;

                this.fileTransfer = FileTransferState.Error;

                SMS.Error.Logger.Warning("TELDAVIK.Comms", "File download error - too much data");
            }
        }
        #endregion

        #region Downloads

        /// <summary>
        /// Builds the list of calibration and measurement records. The CAL file gives one
        /// calibration record per block, and the OVR file gives one measurement per block, plus a
        /// calibration record from the first block if its time is new. Download or decode failures
        /// are logged and the later steps still run. Only a settings failure on old firmware
        /// returns null. At the end FAULT? is sent, and its reply may start a fault log download
        /// through the reply handlers.
        /// </summary>
        private List<Measurement> DownloadOverall()
        {
            statusMessage = "FetchingMeasurementList_";
            this.InvokeDownloadProgress("Measurement", DownloadStatus.Starting);

            List<Integrator> integrators = new List<Integrator>();
            List<String> splTypes = new List<String>();
            List<String> peakTypes = new List<String>();
            List<String> ultTypes = new List<String>();
            Boolean octaveEnabled = false;

            Boolean isLegacy = false;

            // Firmware below 1.1, including the unknown version 0.0, reads channel settings once
            // from the settings file. Newer firmware reads them per measurement below.
            if (this.FirmwareVersion < new Version(1, 1))
            {
                Single tsi = 1000;

                isLegacy = true;

                try
                {
                    GetChannelSettings(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref tsi);
                }
                catch(InstrumentException ex)
                {                    
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to get channel settings.");
                    return null;
                }
            }

            this.InvokeDownloadProgress("Measurement", DownloadStatus.Downloading);

            List<Measurement> stats = new List<Measurement>();

            // calInfo supplies LastFactoryCal for every record, so it is fetched once here and
            // then reused.
            if (this.calInfo == null)
            {
                this.GetCalInfo();
            }

            // A 100 ms pause separates consecutive transfers, here and before each later download.
            Thread.Sleep(100);
            if (this.DownloadFileMulti("CAL", null))
            {
                try
                {
                    List<CalibrationRecordData> records = new List<CalibrationRecordData>();

                    foreach (byte[] data in this.fileTransferMultiData)
                    {
                        using (BinaryReader reader = new BinaryReader(new MemoryStream(data, false)))
                        {
                            CalibrationRecordData record = CalibrationStream.ReadRecord(reader);
                            records.Add(record);
                        }
                    }

                    foreach (CalibrationRecordData record in records)
                    {
                        BasicMeasurement stat = new BasicMeasurement();
                        stat.TypeName = "Calibration";
                        stat.Add(new BasicValue("Instrument", this.SerialNumber));
                        if (this.calInfo != null)
                        {
                            //get calInfo.LastFactoryCalibration                            
                            stat.Add(new BasicValue("LastFactoryCal", this.calInfo.LastFactoryCalibration));
                        }

                        stat.Add(new BasicValue("Time", record.Time));
                        stat.Add(new AcousticValue("Level", Math.Round(record.Level, 2), "dB"));
                        stat.Add(new AcousticValue("Offset", Math.Round(record.Offset, 2), "dB"));
                        stats.Add(stat);
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Calibration.");
                }
            }
            else
            {
                Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Calibration.");
            }

            Thread.Sleep(100);
            if (this.DownloadFileMulti("OVR", null))
            {
                try
                {
                    byte[][] data = this.fileTransferMultiData;

                    for(int i = 0; i < data.Length; i++)
                    {
                        using (OverallStream reader = new OverallStream(new MemoryStream(data[i], false)))
                        {
                            if (i == 0)
                            {
                                // Only the first overall block can add a calibration record, and
                                // only if no calibration with the same time is listed yet.
                                this.GetCalibrationFromMeasurement(reader, stats);
                            }

                            // The lists are cleared and refilled for each block, so each
                            // measurement is read with the channel setup stored alongside it.
                            if (isLegacy == false)
                            {
                                Single tsi = 1000;
                                integrators.Clear();
                                splTypes.Clear();
                                peakTypes.Clear();
                                ultTypes.Clear();
                                GetChannelSettingsFromStream(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref tsi, reader);
                            }

                            // NoisePen instances report no octave data, even when the settings
                            // enable it.
                            if (this is NoisePen)
                            {
                                octaveEnabled = false;
                            }

                            Measurement stat = ProcessOverall(reader, integrators, splTypes, peakTypes, ultTypes, octaveEnabled);
                            if (stat != null)
                            {
                                stats.Add(stat);
                            }
                        }
                    }                    
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Overall.");
                }
            }
            else
            {
                Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Overall.");
            }

            // NoisePen devices without the Ibis command set are not asked for faults.
            NoisePen np = this as NoisePen;
            if (np == null || np.SupportsIbisCommandSet)
            {
                this.connection.Send("FAULT?\r");
            }

            return stats;
        }

        /// <summary>
        /// Adds a calibration record from a block's ovd chunk, but only when that chunk is an
        /// OvdBChunk; any other chunk type adds nothing. Duplicates are detected by an equal
        /// calibration Time.
        /// </summary>
        private void GetCalibrationFromMeasurement(OverallStream stream, List<Measurement> list)
        {
            OvdBChunk generalB = stream.Chunks["ovd"] as OvdBChunk;

            if (generalB != null)
            {
                BasicMeasurement stat = new BasicMeasurement();
                stat.TypeName = "Calibration";
                stat.Add(new BasicValue("Instrument", this.SerialNumber));
                if (this.calInfo != null)
                {
                    //get calInfo.LastFactoryCalibration                            
                    stat.Add(new BasicValue("LastFactoryCal", this.calInfo.LastFactoryCalibration));
                }

                stat.Add(new BasicValue("Time", generalB.CalibrationTime));
                stat.Add(new AcousticValue("Level", Math.Round(generalB.CalibrationLevel, 2), "dB"));
                stat.Add(new AcousticValue("Offset", Math.Round(generalB.CalibrationOffset, 2), "dB"));

                if (!list.Any(x => x.TypeName == "Calibration" && (DateTime)((BasicMeasurement)x).Get<BasicValue>("Time").Value == generalB.CalibrationTime))
                {
                    list.Add(stat);
                }
            }
        }
        /// <summary>
        /// Turns one overall stream into a Measurement record. The integrator, SPL and ULT lists
        /// are indexed by integrator position, with null marking a disabled or duplicate channel.
        /// They must therefore hold at least as many entries as the stream has integrator records.
        /// Values are rounded to two decimals and grouped by ID: 5 for max/min, 6 for max times, 7
        /// for ULT, 8 for peaks and 9 for octaves.
        /// </summary>
        private Measurement ProcessOverall(OverallStream stream, List<Integrator> integrators, List<String> splTypes, List<String> peakTypes, List<String> ultTypes, Boolean octaveEnabled)
        {
            OvdAChunk generalA = (OvdAChunk)stream.Chunks["ovd"];
            OinAChunk integrator = (OinAChunk)stream.Chunks["oin"];
            OpkAChunk peak = (OpkAChunk)stream.Chunks["opk"];
            OotAChunk? octave = null;

            if (stream.Chunks.ContainsKey("oot"))
            {
                octave = (OotAChunk?)stream.Chunks["oot"];
            }

            BasicMeasurement stat = new BasicMeasurement();

            //general values
            stat.TypeName = "Measurement";
            stat.Add(new BasicValue("StartTime", generalA.StartTime));
            stat.Add(new BasicValue("EndTime", generalA.EndTime));
            stat.Add(new BasicValue("IntegrationDuration", generalA.IntegrationDuration.TotalSeconds));

            if (this is NoisePen)
            {
                stat.Add(new BasicValue("Type", "NoisePen"));
            }
            else if (octave.HasValue && octaveEnabled)
            {
                stat.Add(new BasicValue("Type", "doseBadge2Octave"));
            }
            else
            {
                stat.Add(new BasicValue("Type", "doseBadge2"));
            }

            stat.Add(new BasicValue("Instrument", this.SerialNumber));
            if (this.calInfo != null)
            {
                //get calInfo.LastFactoryCalibration                            
                stat.Add(new BasicValue("LastFactoryCal", this.calInfo.LastFactoryCalibration));
            }
            stat.Add(new BasicValue("SequenceNum", generalA.MeasurementNumber));
            stat.Add(new BasicValue("Name", generalA.MeasurementNumber));
            stat.Add(new BasicValue("CalibrationBefore", generalA.CalibrationTime));
            // Example: an overloaded measurement from firmware 1.2.3 ends up with
            // "NoOL;DLFinalised;Overload;Version=1.2.3".
            stat.ParameterData = "NoOL;DLFinalised";

            if (generalA.Overload)
            {
                stat.ParameterData += ";Overload";
            }
            if (generalA.LowBattery)
            {
                stat.ParameterData += ";LowBattery";
            }

            // Unknown firmware reads as an empty Version (0.0), which equals new Version(), so no
            // version tag is added.
            if (this.FirmwareVersion != new Version())
            {
                stat.ParameterData += ";Version=" + this.FirmwareVersion.ToString();
            }

            //integrators
            for (int i = 0; i < integrator.integratorData.Length; i++)
            {
                // A null at this position means the channel was disabled or repeated, so it
                // produces no Lavg.
                if( integrators[i] != null)
                {
                    IntegratorOverallData data = integrator.integratorData[i];
                    Integrator intSet = integrators[i];
                    // When two channels map to the same value name, only the first is kept.
                    if (!stat.AcousticValues.Any(x => x.Name == intSet.LeqTypeString))
                    {
                        stat.Add(new AcousticValue(intSet.LeqTypeString, Math.Round(data.Lavg,2), "dB", intSet.ToDBParamData(), i + 1));
                    }
                }
            }

            //spl max
            for (int i = 0; i < integrator.integratorData.Length; i++)
            {
                if (splTypes[i] != null)
                {
                    IntegratorOverallData data = integrator.integratorData[i];
                    stat.Add(new AcousticValue(splTypes[i], Math.Round(data.SplMax,2), "dB", groupID:5));                    
                    // The min value is named by swapping Max for Min in the SPL type name. The max
                    // time is the start time plus the stored offset, written as text in the
                    // internal culture.
                    stat.Add(new AcousticValue(splTypes[i].Replace("Max", "Min"), Math.Round(data.SplMin,2), "dB", groupID: 5));
                    stat.Add(new AcousticValue(splTypes[i] + "Time", generalA.StartTime.Add(data.SplMaxTimeOffset).ToString(Converter.INTERNAL_CULTURE), "", groupID: 6));
                }
            }

            //uld
            for (int i = 0; i < integrator.integratorData.Length; i++)
            {
                if (ultTypes[i] != null)
                {
                    IntegratorOverallData data = integrator.integratorData[i];
                    if (!stat.AcousticValues.Any(x => x.Name == ultTypes[i]))
                    {
                        stat.Add(new AcousticValue(ultTypes[i], (int)data.UltDuration.TotalSeconds, "s", groupID: 7));
                    }
                }
            }

            //peaks
            if (peakTypes[0] != null)
            {
                // Peak positions 0 and 1 take the chunk's first and second peak level
                // respectively.
                stat.Add(new AcousticValue(peakTypes[0], Math.Round(peak.Lpeak1,2), "dB", groupID: 8));
            }
            if (peakTypes[1] != null)
            {
                stat.Add(new AcousticValue(peakTypes[1], Math.Round(peak.Lpeak2,2), "dB", groupID: 8));
            }

            //octave
            if (octave.HasValue && octaveEnabled)
            {
                // The octave array inside the chunk value is rounded in place before the values
                // are built from it.
                for (int i = 0; i < octave.Value.Leq.Length; i++)
                {
                    octave.Value.Leq[i] = (float)Math.Round(octave.Value.Leq[i],2);                    
                }


                // Band names run upward from 63 Hz, so Leq must be stored in that order.
                stat.AddRange(AcousticValue.CreateMultiple(new String[] { "63Hz", "125Hz", "250Hz", "500Hz", "1KHz", "2KHz", "4KHz", "8KHz" }, octave.Value.Leq, "dB", 9));
            }

            return stat;
        }

        /// <summary>
        /// Downloads and decodes time histories for the listed measurement numbers. It reads
        /// channel settings, then, except on NoisePen, the pause file, turning each requested
        /// measurement's pause/resume pairs into markers and marker records. Next come one TH file
        /// per enabled integrator, one PEAK file per enabled peak and the OCT file when enabled,
        /// with combined progress. Finally each file is cut at the pauses into TimeHistory records.
        /// An empty request returns an empty list, and a settings or pause failure returns null.
        /// </summary>
        private List<Measurement> DownloadTimeHistory(IList<int> measurementNumbers)
        {
            if (measurementNumbers.Count == 0)
            {
                return new List<Measurement>();
            }

            statusMessage = "StartingDownload";
            this.InvokeDownloadProgress("TimeHistory", DownloadStatus.Starting);

            List<Integrator> integrators = new List<Integrator>();
            List<String> splTypes = new List<String>();
            List<String> peakTypes = new List<String>();
            List<String> ultTypes = new List<String>();
            Boolean octaveEnabled = false;
            float storageInterval = 1000;

            try
            {
                GetChannelSettings(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref storageInterval);
            }
            catch (InstrumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to get channel settings.");
                return null;
            }

            this.InvokeDownloadProgress("TimeHistory", DownloadStatus.Downloading);

            List<Measurement> record = new List<Measurement>();

            Dictionary<int, List<Marker>> pauseDict = null;

            Thread.Sleep(100);
            // NoisePen skips the pause file, leaving pauseDict null, and the time histories are
            // then not split.
            if (!(this is NoisePen))
            {
                pauseDict = new Dictionary<int, List<Marker>>();

                if (this.DownloadFileMulti("PAUSE", null))
                {
                    try
                    {
                        byte[][] data = this.fileTransferMultiData;

                        List<PauseRecordData> records = new List<PauseRecordData>();

                        foreach (byte[] array in data)
                        {
                            using (BinaryReader reader = new BinaryReader(new MemoryStream(array, false)))
                            {
                                PauseRecordData rec = PauseStream.ReadRecord(reader);
                                records.Add(rec);
                            }
                        }

                        // A Pause record opens a marker at its time, and the next Resume closes
                        // it. A pause that is never resumed stays open and is not listed.
                        foreach (int id in measurementNumbers)
                        {
                            List<Marker> pauses = new List<Marker>();
                            Marker marker = null;

                            // A second Pause before a Resume replaces the open marker, so only the
                            // later pause start is kept.
                            foreach (PauseRecordData rec in records.Where(x => x.MeasurementNumber == id))
                            {
                                if (rec.PauseType == PauseFlag.Pause)
                                {
                                    marker = new Marker(rec.Time, rec.Time, "Pause", Marker.Type.Stored, Marker.SubType.Pause);
                                }
                                else if (rec.PauseType == PauseFlag.Resume)
                                {
                                    AddMarker(rec.Time, pauses, ref marker);
                                }
                            }

                            // Every requested number gets an entry, possibly empty, so the
                            // pauseDict lookups in ProcessTimeHistory find it. A number listed
                            // twice makes Add throw ArgumentException, which is caught below.
                            pauseDict.Add(id, pauses);

                            foreach (Marker pause in pauses)
                            {
                                BasicMeasurement stat = new BasicMeasurement();
                                stat.TypeName = "THAudioMarker";
                                stat.Add(new BasicValue("Measurement", id));
                                stat.Add(new BasicValue("StartTime", pause.Start));
                                stat.Add(new BasicValue("EndTime", pause.End));
                                stat.Add(new BasicValue("Type", pause.StoredTypeString));
                                stat.Add(new BasicValue("Name", pause.Name));
                                stat.Add(new BasicValue("Exclude", pause.Exclude));

                                record.Add(stat);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Pause data.");
                        return null;
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Time history download aborted - Duplicate sequence numbers");
                        return null;
                    }
                }
                else
                {
                    Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Pause.");
                    return null;
                }
            }

            List<byte[]> thdata = null;
            List<byte[]> thdata2 = null;
            List<byte[]> thdata3 = null;
            List<byte[]> thdata4 = null;
            List<byte[]> pkdata = null;
            List<byte[]> pkdata2 = null;
            List<byte[]> octData = null;

            int totalMeasCount = (measurementNumbers.Count * integrators.Count(x => x != null)) + (measurementNumbers.Count * peakTypes.Count(x => x != null));
            // fileCount is the number of files to download, so progress spans all of them. The
            // octave file adds one more when enabled.
            int fileCount = integrators.Count(x => x != null) + peakTypes.Count(x => x != null);

            if (octaveEnabled)
            {
                totalMeasCount += measurementNumbers.Count;
                fileCount += 1;
            }

            Int32 progress = 0;

            // Overall percentage = (files done + fraction of the current file) / fileCount * 100.
            // With four files and the second one half done, that is (1 + 0.5) / 4 * 100 = 37.5.
            ProgressDelegate downloadProgress = delegate(float p)
            {
                statusMessage = "DownloadingTimeHistoryPercent;" + Math.Round((((progress + p) / fileCount) * 100)).ToString();
                this.InvokeDownloadProgress("TimeHistory", DownloadStatus.Downloading, ((progress + p) / fileCount) * 100);
            };

            for (int i = 0; i < integrators.Count; i++)
            {
                if (integrators[i] != null)
                {
                    Thread.Sleep(100);
                    // Channel files are numbered from 1, so integrator position 0 downloads TH1.
                    if (this.DownloadFileMulti("TH" + (i + 1), downloadProgress))
                    {
                        switch (i)
                        {
                            case 0:
                                // Each element of the merged list is later read as one
                                // TimeHistoryStream that carries its own measurement number.
                                thdata = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                            case 1:
                                thdata2 = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                            case 2:
                                thdata3 = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                            case 3:
                                thdata4 = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                        }
                    }
                    else
                    {
                        Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Time History.", "TH" + (i + 1));
                    }

                    progress++;
                }
            }

            for (int i = 0; i < peakTypes.Count; i++)
            {
                if (peakTypes[i] != null)
                {
                    Thread.Sleep(100);
                    if (this.DownloadFileMulti("PEAK" + (i + 1), downloadProgress))
                    {
                        switch (i)
                        {
                            case 0:
                                pkdata = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                            case 1:
                                pkdata2 = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                                break;
                        }
                    }
                    else
                    {
                        Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Time History.", "PEAK" + (i + 1));
                    }

                    progress++;
                }
            }

            Thread.Sleep(100);
            if (octaveEnabled)
            {
                if (this.DownloadFileMulti("OCT", downloadProgress))
                {
                    octData = TimeHistoryStream.MergeBlocks(this.fileTransferMultiData);
                }
                else
                {
                    Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Time History.", "OCT");
                }
            }

            statusMessage = "ProcessingTimeHistory";
            this.InvokeDownloadProgress("TimeHistory", DownloadStatus.Processing);

            // Only the first integrator's pass also turns overload and tamper flags into markers.
            // Null data from a failed download is skipped inside ProcessTimeHistory. integrators
            // must hold four entries and peakTypes two.
            this.ProcessTimeHistory(thdata, measurementNumbers, integrators[0], storageInterval, record, pauseDict, true);
            this.ProcessTimeHistory(thdata2, measurementNumbers, integrators[1], storageInterval, record, pauseDict);
            this.ProcessTimeHistory(thdata3, measurementNumbers, integrators[2], storageInterval, record, pauseDict);
            this.ProcessTimeHistory(thdata4, measurementNumbers, integrators[3], storageInterval, record, pauseDict);

            this.ProcessTimeHistory(pkdata, measurementNumbers, peakTypes[0], storageInterval, record, pauseDict);
            this.ProcessTimeHistory(pkdata2, measurementNumbers, peakTypes[1], storageInterval, record, pauseDict);

            if (octaveEnabled)
            {
                this.ProcessTimeHistory(octData, measurementNumbers, storageInterval, record, pauseDict);
            }

            return record;
        }

        /// <summary>
        /// Decodes each stream in the list, skipping streams marked invalid and streams whose
        /// number was not requested. A corrupt stream is logged, and the loop moves on to the next
        /// one.
        /// </summary>
        private void ProcessTimeHistory(List<byte[]> thData, IList<int> measurementNumbers, Integrator integrator, float storageInterval, List<Measurement> list, Dictionary<int, List<Marker>> pauseDict, Boolean processFlags = false)
        {
            if (thData == null)
            {
                return;
            }

            for (int i = 0; i < thData.Count; i++)
            {
                try
                {
                    using (TimeHistoryStream reader = new TimeHistoryStream(new MemoryStream(thData[i], false)))
                    {
                        // Invalid streams are only logged as a warning, and no record is produced
                        // for them.
                        if (reader.IsMeasurementInvalid)
                        {
                            Logger.Warning(LOGGER_CATEGORY_WARNING, "Measurement invalid", integrator.FriendlyName + " Meas:" + reader.MeasurementNumber);
                            continue;
                        }

                        if (measurementNumbers.Contains(reader.MeasurementNumber))
                        {
                            // pauseDict is null on NoisePen, which passes null pauses, so the
                            // history is kept as one section.
                            this.ProcessTimeHistory(reader, integrator, storageInterval, pauseDict?[reader.MeasurementNumber], list, processFlags);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", integrator.FriendlyName);
                }
                catch(InvalidDataException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", integrator.FriendlyName);
                }
            }
        }

        /// <summary>
        /// Same as the integrator version, but the records carry the peak type name and no flags
        /// are read.
        /// </summary>
        private void ProcessTimeHistory(List<byte[]> pkData, IList<int> measurementNumbers, String peakType, float storageInterval, List<Measurement> list, Dictionary<int, List<Marker>> pauseDict)
        {
            if (pkData == null)
            {
                return;
            }

            for (int i = 0; i < pkData.Count; i++)
            {
                try
                {
                    using (TimeHistoryStream reader = new TimeHistoryStream(new MemoryStream(pkData[i], false)))
                    {
                        if (reader.IsMeasurementInvalid)
                        {
                            Logger.Warning(LOGGER_CATEGORY_WARNING, "Measurement invalid", peakType + " Meas:" + reader.MeasurementNumber);
                            continue;
                        }

                        if (measurementNumbers.Contains(reader.MeasurementNumber))
                        {
                            this.ProcessTimeHistory(reader, peakType, storageInterval, pauseDict?[reader.MeasurementNumber], list);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", peakType);
                }
                catch(InvalidDataException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", peakType);
                }
            }
        }

        /// <summary>
        /// Same as the integrator version, for the eight-band octave history.
        /// </summary>
        private void ProcessTimeHistory(List<byte[]> octData, IList<int> measurementNumbers, float storageInterval, List<Measurement> list, Dictionary<int, List<Marker>> pauseDict)
        {
            if (octData == null)
            {
                return;
            }

            for (int i = 0; i < octData.Count; i++)
            {
                try
                {
                    using (TimeHistoryStream reader = new TimeHistoryStream(new MemoryStream(octData[i], false)))
                    {
                        if (reader.IsMeasurementInvalid)
                        {
                            Logger.Warning(LOGGER_CATEGORY_WARNING, "Measurement invalid", " Meas:" + reader.MeasurementNumber);
                            continue;
                        }

                        if (measurementNumbers.Contains(reader.MeasurementNumber))
                        {
                            this.ProcessTimeHistory(reader, storageInterval, pauseDict?[reader.MeasurementNumber], list);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", "octave");
                }
                catch(InvalidDataException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Time History data.", "octave");
                }
            }
        }

        /// <summary>
        /// Emits one TimeHistory record per unpaused section of a measurement, with levels encoded
        /// as unsigned 16-bit hundredths of a dB. Number and times come from the thm chunk; if it
        /// is missing, InvalidDataException is thrown for the caller to log. A measurement already
        /// present under the same name is skipped. With processFlags set, overload and tamper runs
        /// also become marker records.
        /// </summary>
        private void ProcessTimeHistory(TimeHistoryStream stream, Integrator integrator, float storageInterval, List<Marker> pauses, List<Measurement> measurements, Boolean processFlags = false)
        {
            List<Single> integratorLevels = new List<float>();
            List<TimeHistoryFlag> flags = new List<TimeHistoryFlag>();

            stream.ReadLevels(ref integratorLevels, ref flags);

            if (integratorLevels.Count == 0)
            {
                return;
            }

            Int32 measurementNumber;
            DateTime start;
            DateTime end;

            if (stream.Chunks.ContainsKey("thm"))
            {
                ThmAChunk chunk = (ThmAChunk)stream.Chunks["thm"];

                measurementNumber = chunk.MeasurementNumber;
                start = chunk.StartTime;
                end = chunk.EndTime;
            }
            else
            {
                throw new InvalidDataException();
            }

            // The check looks at both measurement number and name, so different integrators of the
            // same measurement still each produce records.
            if (measurements.Any(x => (int)((BasicMeasurement)x).Get<BasicValue>("Measurement").Value == measurementNumber && ((BasicMeasurement)x).Get<BasicValue>("Name").Value.ToString() == integrator.LeqTypeString))
            {
                return;
            }

            foreach (TimeHistorySection section in SplitTimeHistory(pauses, start, end, storageInterval, integratorLevels, flags))
            {
                BasicMeasurement stat = new BasicMeasurement();
                stat.TypeName = "TimeHistory";
                stat.Add(new BasicValue("Measurement", measurementNumber));
                stat.Add(new BasicValue("StartTime", section.Start));
                stat.Add(new BasicValue("EndTime", section.End));
                stat.Add(new BasicValue("Data", TimeHistoryToBytes(section.Levels)));
                stat.ParameterData = "ushort*100;NoOL;" + integrator.ToDBParamData();
                stat.Add(new BasicValue("Name", integrator.LeqTypeString));
                stat.Add(new BasicValue("Units", "dB"));
                stat.Add(new BasicValue("StorageRate", storageInterval));

                measurements.Add(stat);

                if (processFlags)
                {
                    List<Marker> flagMarkers = new List<Marker>();
                    Marker overloadMarker = null;
                    Marker tamperMarker = null;

                    // A marker opens at the first flagged sample and closes at the first unflagged
                    // one. Example with 1 s storage: overload on samples 3-5 gives a marker from
                    // Start+3 s to Start+6 s.
                    for (int i = 0; i < section.Flags.Count; i++)
                    {
                        TimeHistoryFlag flag = section.Flags[i];
                        // Sample i lies i storage intervals after the section start. With 60000 ms
                        // storage, sample 2 is 120 s in.
                        DateTime time = section.Start.AddSeconds(i * (storageInterval / 1000f));

                        if (flag.HasFlag(TimeHistoryFlag.Overload) && overloadMarker == null)
                        {
                            overloadMarker = new Marker(time, time, "Overload", Marker.Type.Stored, Marker.SubType.Overload);
                        }
                        if (flag.HasFlag(TimeHistoryFlag.Tamper) && tamperMarker == null)
                        {
                            tamperMarker = new Marker(time, time, "Tamper", Marker.Type.Stored, Marker.SubType.Tamper);
                        }

                        if (!flag.HasFlag(TimeHistoryFlag.Overload))
                        {
                            AddMarker(time, flagMarkers, ref overloadMarker);
                        }
                        if (!flag.HasFlag(TimeHistoryFlag.Tamper))
                        {
                            AddMarker(time, flagMarkers, ref tamperMarker);
                        }
                    }

                    // Markers still open after the last sample close at the measurement's end
                    // time, not the section's.
                    AddMarker(end, flagMarkers, ref overloadMarker);
                    AddMarker(end, flagMarkers, ref tamperMarker);

                    foreach (Marker marker in flagMarkers)
                    {
                        stat = new BasicMeasurement();
                        stat.TypeName = "THAudioMarker";
                        stat.Add(new BasicValue("Measurement", measurementNumber));
                        stat.Add(new BasicValue("StartTime", marker.Start));
                        stat.Add(new BasicValue("EndTime", marker.End));
                        stat.Add(new BasicValue("Type", marker.StoredTypeString));
                        stat.Add(new BasicValue("Name", marker.Name));
                        stat.Add(new BasicValue("Exclude", marker.Exclude));

                        measurements.Add(stat);
                    }
                }
            }
        }

        /// <summary>
        /// Peak counterpart of the integrator version. Its records carry the peak type as name, and
        /// no flag markers are made.
        /// </summary>
        private void ProcessTimeHistory(TimeHistoryStream stream, String peakType, float storageInterval, List<Marker> pauses, List<Measurement> measurements)
        {
            List<Single> integratorLevels = new List<float>();
            List<TimeHistoryFlag> flags = new List<TimeHistoryFlag>();

            stream.ReadLevels(ref integratorLevels, ref flags);

            if (integratorLevels.Count == 0)
            {
                return;
            }

            Int32 measurementNumber;
            DateTime start;
            DateTime end;

            if (stream.Chunks.ContainsKey("thm"))
            {
                ThmAChunk chunk = (ThmAChunk)stream.Chunks["thm"];

                measurementNumber = chunk.MeasurementNumber;
                start = chunk.StartTime;
                end = chunk.EndTime;
            }
            else
            {
                throw new InvalidDataException();
            }

            if (measurements.Any(x => (int)((BasicMeasurement)x).Get<BasicValue>("Measurement").Value == measurementNumber && ((BasicMeasurement)x).Get<BasicValue>("Name").Value.ToString() == peakType))
            {
                return;
            }

            foreach (TimeHistorySection section in SplitTimeHistory(pauses, start, end, storageInterval, integratorLevels))
            {
                BasicMeasurement stat = new BasicMeasurement();
                stat.TypeName = "TimeHistory";
                stat.Add(new BasicValue("Measurement", measurementNumber));
                stat.Add(new BasicValue("StartTime", section.Start));
                stat.Add(new BasicValue("EndTime", section.End));
                stat.Add(new BasicValue("Data", TimeHistoryToBytes(section.Levels)));
                stat.ParameterData = "ushort*100;NoOL";
                stat.Add(new BasicValue("Name", peakType));
                stat.Add(new BasicValue("Units", "dB"));
                stat.Add(new BasicValue("StorageRate", storageInterval));

                measurements.Add(stat);
            }
        }

        /// <summary>
        /// Octave counterpart. Each sample is a block of eight band levels, so splitting uses block
        /// size 8, and the name is fixed to Leq for the duplicate check and the record.
        /// </summary>
        private void ProcessTimeHistory(TimeHistoryStream stream, float storageInterval, List<Marker> pauses, List<Measurement> measurements)
        {
            List<Single> integratorLevels = new List<float>();
            List<TimeHistoryFlag> flags = new List<TimeHistoryFlag>();

            stream.ReadLevels(ref integratorLevels, ref flags);

            if (integratorLevels.Count == 0)
            {
                return;
            }

            Int32 measurementNumber;
            DateTime start;
            DateTime end;

            if (stream.Chunks.ContainsKey("thm"))
            {
                ThmAChunk chunk = (ThmAChunk)stream.Chunks["thm"];

                measurementNumber = chunk.MeasurementNumber;
                start = chunk.StartTime;
                end = chunk.EndTime;
            }
            else
            {
                throw new InvalidDataException();
            }

            if (measurements.Any(x => (int)((BasicMeasurement)x).Get<BasicValue>("Measurement").Value == measurementNumber && ((BasicMeasurement)x).Get<BasicValue>("Name").Value.ToString() == "Leq"))
            {
                return;
            }

            // The null flag list means octave sections carry no flags.
            foreach (TimeHistorySection section in SplitTimeHistory(pauses, start, end, storageInterval, integratorLevels, null, 8))
            {
                BasicMeasurement stat = new BasicMeasurement();
                stat.TypeName = "TimeHistory";
                stat.Add(new BasicValue("Measurement", measurementNumber));
                stat.Add(new BasicValue("StartTime", section.Start));
                stat.Add(new BasicValue("EndTime", section.End));
                stat.Add(new BasicValue("Data", OctaveTimeHistoryToBytes(section.Levels, 8)));
                stat.ParameterData = "octave;Band:63+8;ushort*100;NoOL";
                stat.Add(new BasicValue("Name", "Leq"));
                stat.Add(new BasicValue("Units", "dB"));
                stat.Add(new BasicValue("StorageRate", storageInterval));

                measurements.Add(stat);
            }
        }

        /// <summary>
        /// Cuts a level list into sections between pauses. Sample counts are elapsed seconds times
        /// samples per second (1000 / storageInterval), times blockSize for multi-value samples.
        /// Example with 1 s storage: start T, one pause from T+30 s to T+60 s, end T+120 s and 90
        /// levels give levels [0,30) from T to T+30 s and [30,90) from T+60 s to T+120 s. Pauses
        /// are taken in list order.
        /// </summary>
        private static List<TimeHistorySection> SplitTimeHistory(List<Marker> pauses, DateTime start, DateTime end, float storageInterval, List<Single> levels, List<TimeHistoryFlag> flags = null, int blockSize = 1)
        {
            List<TimeHistorySection> sections = new List<TimeHistorySection>();

            int lastpausestart = 0;
            DateTime lasttime = start;

            if (pauses != null)
            {
                foreach (Marker pause in pauses)
                {
                    // A pause that starts before the measurement or ends after it is skipped and
                    // does not split the history.
                    if (pause.Start < start || pause.End > end)
                    {
                        Logger.Warning(LOGGER_CATEGORY_WARNING, "Pause outside of measurement! Why Sam, Why???");
                        continue;
                    }

                    int s = lastpausestart;
                    // The count is truncated to whole samples. At 60000 ms storage, a 90 s gap
                    // gives 90 * (1000 / 60000) = 1.5, which becomes 1 sample.
                    int count = (int)(pause.Start.Subtract(lasttime).TotalSeconds * (1000 / storageInterval));

                    TimeHistorySection section = new TimeHistorySection();
                    section.Start = lasttime;
                    section.End = pause.Start;
                    section.Levels = levels.GetRange(s * blockSize, count * blockSize);
                    if (flags != null)
                    {
                        section.Flags = flags.GetRange(s * blockSize, count * blockSize);
                    }
                    sections.Add(section);

                    lastpausestart = s + count;
                    lasttime = pause.End;
                }
            }

            // The last section takes every remaining level, whatever its count, rather than a
            // count derived from the end time.
            if (lasttime < end)
            {
                int s = lastpausestart;
                int count = levels.Count - (s * blockSize);

                TimeHistorySection section = new TimeHistorySection();
                section.Start = lasttime;
                section.End = end;
                section.Levels = levels.GetRange(s * blockSize, count);
                if (flags != null)
                {
                    section.Flags = flags.GetRange(s * blockSize, count);
                }
                sections.Add(section);
            }

            return sections;
        }

        /// <summary>
        /// Reads the MID file and returns the measurement in progress as a single record, built
        /// like an overall measurement from the first block only. Returns null when settings fail
        /// on old firmware, when the download or decoding fails, or when the file has no blocks.
        /// </summary>
        private Measurement DownloadMidShift()
        {
            List<Integrator> integrators = new List<Integrator>();
            List<String> splTypes = new List<String>();
            List<String> peakTypes = new List<String>();
            List<String> ultTypes = new List<String>();
            Boolean octaveEnabled = false;
            Boolean isLegacy = false;

            if (this.FirmwareVersion < new Version(1, 1))
            {
                Single tsi = 1000;
                isLegacy = true;

                try
                {
                    GetChannelSettings(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref tsi);
                }
                catch (InstrumentException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to get channel settings.");

                    return null;
                }
            }

            if (this.calInfo == null)
            {
                this.GetCalInfo();
            }

            Thread.Sleep(100);
            if (this.DownloadFileMulti("MID", null))
            {
                try
                {
                    byte[][] data = this.fileTransferMultiData;

                    // No blocks gives null without an error log entry.
                    if (data.Length == 0)
                    {
                        return null;
                    }

                    using (OverallStream reader = new OverallStream(new MemoryStream(data[0], false)))
                    {
                        if (isLegacy == false)
                        {
                            Single tsi = 1000;
                            GetChannelSettingsFromStream(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref tsi, reader);
                        }

                        if (this is NoisePen)
                        {
                            octaveEnabled = false;
                        }

                        Measurement stat = ProcessOverall(reader, integrators, splTypes, peakTypes, ultTypes, octaveEnabled);
                        if (stat != null)
                        {
                            return stat;
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Failed to process Mid-Shift.");
                }
            }
            else
            {
                Logger.Error(LOGGER_CATEGORY_ERROR, "Failed to download Mid-Shift.");
            }

            return null;
        }

        /// <summary>
        /// Fetches the settings file, with up to three attempts, and fills the channel lists from
        /// it. GetSettings returns hex, which is turned back into bytes here. Three failures or an
        /// unreadable stream throw InstrumentException, which callers turn into a null result.
        /// </summary>
        private void GetChannelSettings(List<Integrator> integrators, List<String> splTypes, List<String> peakTypes, List<String> ultTypes, ref Boolean octaveEnabled, ref Single storageInterval)
        {
            int tryCount = 0;

            this.settingsData = null;

            // A null or empty result counts as a failed attempt, and the third failure throws.
            while (this.settingsData == null || this.settingsData.Length == 0)
            {
                if (tryCount == 3)
                {
                    throw new InstrumentException("Settings data null or 0");
                }

                this.settingsData = Converter.HexToBytes(GetSettings("setting"));
                tryCount++;
            }

            try
            {
                using (SettingsStream reader = new SettingsStream(new MemoryStream(this.settingsData, false)))
                {
                    GetChannelSettingsFromStream(integrators, splTypes, peakTypes, ultTypes, ref octaveEnabled, ref storageInterval, reader);
                }

                if (this is NoisePen)
                {
                    octaveEnabled = false;
                }
            }
            catch (IOException ex)
            {
                throw new InstrumentException("Error getting settings.", ex);
            }
        }

        /// <summary>
        /// Fills parallel lists with one entry per integrator chunk in1-in4, using null where a
        /// channel is disabled or repeats an earlier one, so list position equals channel position.
        /// A missing in1-in4 chunk throws. pk1 and pk2 add up to two peak entries, and
        /// octaveEnabled follows the oct chunk. Example: in2 equal to in1, with in3 and in4
        /// disabled, gives integrators [A, null, null, null].
        /// </summary>
        private static void GetChannelSettingsFromStream(List<Integrator> integrators, List<String> splTypes, List<String> peakTypes, List<String> ultTypes, ref Boolean octaveEnabled, ref Single storageInterval, IBWaveStream settings)
        {
            if (settings.Chunks.ContainsKey("in1"))
            {
                IntAChunk chunk = (IntAChunk)settings.Chunks["in1"];
                if (chunk.ChannelName == "ISO (EU)")
                {
                    chunk.ChannelName = "ISO LAeq";
                }
                
                Integrator intSet = chunk.ToIntegratorObject();
                Integrator.CheckPredefinedIntegrators(intSet);
                integrators.Add(intSet);
                splTypes.Add(chunk.SPLTypeString);
                ultTypes.Add(chunk.UltTypeString);

                // The storage interval is 1000 ms for a one-second history and 60000 ms for a
                // one-minute history. Any other rate leaves the caller's value unchanged.
                if (chunk.timeHistoryRate == SolvoZo.Ibis.Data.TimeHistoryRate.OneSecond)
                {
                    storageInterval = 1000;
                }
                else if (chunk.timeHistoryRate == SolvoZo.Ibis.Data.TimeHistoryRate.OneMinute)
                {
                    storageInterval = 60000;
                }
            }
            else
            {
                throw new InstrumentException("Settings missing in1");
            }

            if (settings.Chunks.ContainsKey("in2"))
            {
                IntAChunk chunk = (IntAChunk)settings.Chunks["in2"];
                if (chunk.IsEnabled)
                {
                    Integrator intSet = chunk.ToIntegratorObject();
                    Integrator.CheckPredefinedIntegrators(intSet);

                    // Integrators count as equal only when all their settings match, through
                    // CompleteEqualityComparer. The ULT type follows the integrator's result.
                    if (!integrators.Contains(intSet, new Integrator.CompleteEqualityComparer()))
                    {
                        integrators.Add(intSet);
                        ultTypes.Add(chunk.UltTypeString);
                    }
                    else
                    {
                        integrators.Add(null);
                        ultTypes.Add(null);
                    }

                    // The SPL type is deduplicated separately by name. A channel can therefore add
                    // a new integrator but a null SPL entry.
                    if (!splTypes.Contains(chunk.SPLTypeString))
                    {
                        splTypes.Add(chunk.SPLTypeString);
                    }
                    else
                    {
                        splTypes.Add(null);
                    }
                }
                else
                {
                    integrators.Add(null);
                    splTypes.Add(null);
                    ultTypes.Add(null);
                }
            }
            else
            {
                throw new InstrumentException("Settings missing in2");
            }

            if (settings.Chunks.ContainsKey("in3"))
            {
                IntAChunk chunk = (IntAChunk)settings.Chunks["in3"];
                if (chunk.IsEnabled)
                {
                    Integrator intSet = chunk.ToIntegratorObject();
                    Integrator.CheckPredefinedIntegrators(intSet);

                    if (!integrators.Contains(intSet, new Integrator.CompleteEqualityComparer()))
                    {
                        integrators.Add(intSet);
                        ultTypes.Add(chunk.UltTypeString);
                    }
                    else
                    {
                        integrators.Add(null);
                        ultTypes.Add(null);
                    }

                    if (!splTypes.Contains(chunk.SPLTypeString))
                    {
                        splTypes.Add(chunk.SPLTypeString);
                    }
                    else
                    {
                        splTypes.Add(null);
                    }
                }
                else
                {
                    integrators.Add(null);
                    splTypes.Add(null);
                    ultTypes.Add(null);
                }
            }
            else
            {
                throw new InstrumentException("Settings missing in3");
            }

            if (settings.Chunks.ContainsKey("in4"))
            {
                IntAChunk chunk = (IntAChunk)settings.Chunks["in4"];
                if (chunk.IsEnabled)
                {
                    Integrator intSet = chunk.ToIntegratorObject();
                    Integrator.CheckPredefinedIntegrators(intSet);

                    if (!integrators.Contains(intSet, new Integrator.CompleteEqualityComparer()))
                    {
                        integrators.Add(intSet);
                        ultTypes.Add(chunk.UltTypeString);
                    }
                    else
                    {
                        integrators.Add(null);
                        ultTypes.Add(null);
                    }

                    if (!splTypes.Contains(chunk.SPLTypeString))
                    {
                        splTypes.Add(chunk.SPLTypeString);
                    }
                    else
                    {
                        splTypes.Add(null);
                    }
                }
                else
                {
                    integrators.Add(null);
                    splTypes.Add(null);
                    ultTypes.Add(null);
                }
            }
            else
            {
                throw new InstrumentException("Settings missing in4");
            }

            // pk1 is added whether or not it is enabled. Without pk chunks, peakTypes stays
            // shorter than two entries.
            if (settings.Chunks.ContainsKey("pk1"))
            {
                PeakAChunk chunk = (PeakAChunk)settings.Chunks["pk1"];
                peakTypes.Add(chunk.PeakTypeString);
            }

            // pk2 becomes null when disabled or when its type repeats pk1's, which keeps position
            // 1 tied to the second peak.
            if (settings.Chunks.ContainsKey("pk2"))
            {
                PeakAChunk chunk = (PeakAChunk)settings.Chunks["pk2"];
                if (chunk.IsEnabled)
                {
                    if (!peakTypes.Contains(chunk.PeakTypeString))
                    {
                        peakTypes.Add(chunk.PeakTypeString);
                    }
                    else
                    {
                        peakTypes.Add(null);
                    }
                }
                else
                {
                    peakTypes.Add(null);
                }
            }

            // Without an oct chunk, octaveEnabled keeps the caller's value.
            if (settings.Chunks.ContainsKey("oct"))
            {
                OctAChunk chunk = (OctAChunk)settings.Chunks["oct"];
                octaveEnabled = chunk.IsEnabled;
            }
        }

        /// <summary>
        /// Fletcher-16 checksum: both running sums are taken modulo 255, with the plain sum as the
        /// low byte and the sum of sums as the high byte. Example: bytes 1, 2 give val1 = 3 and
        /// val2 = 1 + 3 = 4, so 0x0403 = 1027. An empty array gives 0.
        /// </summary>
        protected virtual ushort GetChecksum(Byte[] data)
        {
            int val1 = 0;
            int val2 = 0;
            for (int i = 0; i < data.Length; i++)
            {
                val1 = (val1 + data[i]) % 255;
                val2 = (val2 + val1) % 255;
            }

            return (ushort)((val2 << 8) | val1);
        }

        /// <summary>
        /// Binary-mode text is converted back to bytes with the shared converter before summing, so
        /// it matches the device's byte checksum.
        /// </summary>
        private UInt16 GetChecksum(String data)
        {
            return GetChecksum(Converter.StringToBytes(data));
        }

        /// <summary>
        /// Encodes each level as an unsigned 16-bit count of hundredths, two bytes per value in
        /// BitConverter's machine order. NaN becomes 0. Example: 85.5 becomes 8550 = 0x2166, stored
        /// as 0x66 then 0x21 on a little-endian machine.
        /// </summary>
        private static Byte[] TimeHistoryToBytes(IList<Single> data)
        {
            Byte[] retval = new Byte[data.Count * 2];
            for (int i = 0; i < data.Count; i++)
            {
                Single value = data[i];
                if (Single.IsNaN(value))
                {
                    value = 0;
                }
                // The cast truncates any fraction of a hundredth.
                Byte[] bytevalues = BitConverter.GetBytes((ushort)(value * 100));
                retval[(i * 2) + 0] = bytevalues[0];
                retval[(i * 2) + 1] = bytevalues[1];
            }
            return retval;
        }

        /// <summary>
        /// Reverses each group of blockSize values before encoding. A trailing incomplete group is
        /// dropped, so 20 values with block size 8 keep 16.
        /// </summary>
        private static Byte[] OctaveTimeHistoryToBytes(IList<Single> data, int blockSize)
        {
            List<Single> newData = new List<float>(data.Count);
            List<Single> block = new List<float>(blockSize);

            foreach (Single d in data)
            {
                block.Add(d);
                if (block.Count == blockSize)
                {
                    //block character is reversed so we need to reverse it back.
                    block.Reverse();
                    newData.AddRange(block);
                    block.Clear();
                }
            }

            return TELDAVIK.TimeHistoryToBytes(newData);
        }

        /// <summary>
        /// Closes an open marker at the given time, adds it to the list, and clears the reference
        /// so the next flag or pause can open a new one. Does nothing when no marker is open.
        /// </summary>
        private static void AddMarker(DateTime end, List<Marker> markers, ref Marker marker)
        {
            if (marker != null)
            {
                marker.End = end;
                markers.Add(marker);
                marker = null;
            }
        }

        #endregion

        #region Clock

        /// <summary>
        /// Polls every 100 ms, for up to 5 s, for ProcessClock to set currentTime. Without a reply
        /// it returns new DateTime(), which is DateTime.MinValue, the same value a BUSY or FAIL
        /// reply produces.
        /// </summary>
        private DateTime ClockWait()
        {
            int t = 0;

            while (this.currentTime.HasValue == false)
            {
                Thread.Sleep(100);
                t += 100;

                if (t >= 5000)
                {
                    break;
                }
            }

            if (this.currentTime.HasValue)
            {
                return this.currentTime.Value;
            }

            return new DateTime();
        }

        #endregion
        #endregion
        #endregion

        #region Constructor
        public TELDAVIK()
            : this(null, null)
        {
        }

        /// <summary>
        /// Starts with the transfer gate open (OK) and with empty live-data and type lists. The
        /// CR:120 type is what ModelNumber returns before an IDN reply supplies the subtype.
        /// </summary>
        public TELDAVIK(Connection conn, Core core)
            : base(conn, core)
        {
            this.fileTransfer = FileTransferState.OK;
            this.pings = new List<double>();
            this.livedata = new List<AcousticValue>();

            this.type = "CR:120";
            this.supportedMeasurementTypes = new String[] { "Measurement", "TimeHistory" };
            this.supportedConnectionTypes = new String[] { "USB-CDC", "BluetoothLE" };

            this.supportedLiveData = new List<String>();
            this.validTypesForLiveNow = new List<String>();
            this.validTypesForLast = new List<String>();
        }

        public override InstrumentBase Create(Connection conn, Core core)
        {
            return new TELDAVIK(conn, core);
        }

        #endregion

        #region Properties
        /// <summary>
        /// Returns the first line of the device name when one is known, otherwise the
        /// serial-and-model text. Throws when disconnected.
        /// </summary>
        public override String Name
        {
            get
            {
                if (IsConnected == false)
                {
                    throw new CommunicationException("Instrument not connected.");
                }

                if (this.description != null && this.description.Length > 0)
                {
                    return this.description.Split(new Char[] { '\n', '\r' })[0];
                }

                return this.SerialNumberAndModelNumber;
            }
        }

        /// <summary>
        /// The IDN subtype when it is known. Before that, a connected caller gets the fixed type,
        /// and a disconnected one gets an exception.
        /// </summary>
        public override String ModelNumber
        {
            get
            {
                if (this.subType == null)
                {
                    if (this.IsConnected == false)
                    {
                        throw new CommunicationException("Instrument not connected.");
                    }


                    return this.type;
                }

                return this.subType;
            }
        }
        
        /// <summary>
        /// Returns an empty string rather than null when connected but no IDN reply has been
        /// parsed. Connect checks the field itself, not this property.
        /// </summary>
        public override String SerialNumber
        {
            get
            {
                if (this.serialNumber == null)
                {
                    if (this.IsConnected == false)
                    {
                        throw new CommunicationException("Instrument not connected.");
                    }


                    return "";
                }

                return serialNumber.Trim();
            }
        }

        /// <summary>
        /// An unknown version reads as 0.0, which compares lower than any real version. The
        /// below-1.1 checks therefore take the old-firmware path for it.
        /// </summary>
        public override Version FirmwareVersion
        {
            get
            {
                if (this.firmwareVersion == null)
                {
                    return new Version();
                }

                return this.firmwareVersion;
            }
        }
        
        /// <summary>
        /// The getter reports the state from the last status reply. The setter only sends a start
        /// or stop command, and the flag changes when the device answers.
        /// </summary>
        public override Boolean IsRecordingData
        {
            get
            {
                if (this.IsConnected == false)
                {
                    throw new CommunicationException("Instrument not connected.");
                }

                return this.isRecording;
            }
            set
            {
                if (value)
                {
                    this.StartMeasurement();
                }
                else
                {
                    this.StopMeasurement();
                }
            }
        }

        /// <summary>
        /// Same split as IsRecordingData: the setter sends MEASPAUSE or MEASRESUME, swallows send
        /// timeouts, and leaves the state to ProcessMeas.
        /// </summary>
        public override Boolean IsMeasurementPaused
        {
            get
            {
                if (this.IsConnected == false)
                {
                    throw new CommunicationException("Instrument not connected.");
                }

                return this.isPaused;
            }
            set
            {
                if (value)
                {
                    try
                    {
                        this.connection.Send("MEASPAUSE\r");
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                else
                {
                    try
                    {
                        this.connection.Send("MEASRESUME\r");
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public override Boolean IsRecordingAudio
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Sends MEASSTART. The reply, parsed by ProcessMeas, updates the recording flags and
        /// raises the status event.
        /// </summary>
        public override void StartMeasurement()
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                this.connection.Send("MEASSTART\r");
            }
            catch (TimeoutException)
            {
            }
        }

        public override void StopMeasurement()
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            try
            {
                this.connection.Send("MEASSTOP\r");
            }
            catch (TimeoutException)
            {
            }
        }

        public override Boolean IsCalibrationSupported
        {
            get
            {
                return false;
            }
        }

        public override String CachePath
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
            }
        }

        public override string StatusMessage
        {
            get
            {
                return this.statusMessage;
            }
        }

        public override bool FirstRun
        {
            get
            {
                return this.firstRun == true;
            }
        }

        /// <summary>
        /// True when the device reports a compatibility number above the supported one, for example
        /// 2 &gt; 1.
        /// </summary>
        public override bool SoftwareUpdateRequired
        {
            get
            {
                return this.compatibilityVersion > SOFTWARE_COMPATIBILITY_VERSION;
            }
        }

        public override float RunDuration
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Hooks the receive handler before GetConfiguration, because every query's answer arrives
        /// through it. A BOOT subtype returns connected but with no clock sync or monitoring. A
        /// missing serial or dropped link raises an error, disconnects (also through the core when
        /// there is one) and throws. Otherwise the device clock is set to local time if it is 2 s
        /// or more off, and the monitor thread starts.
        /// </summary>
        public override void Connect()
        {
            if (this.IsConnected == true)
            {
                return;
            }

            base.Connect();

            // Without this subscription no reply would reach the parsers, and every query below
            // would time out.
            this.connection.DataReceived += new Connection.DataReceivedEventHandler(this.ProcessData);

            this.GetConfiguration();

            // A BOOT device answers only the identity query, so the checks and the monitor below
            // are skipped.
            if (this.subType == "BOOT")
            {
                return;
            }

            if (this.serialNumber == null || !this.connection.IsConnected)
            {
                this.InvokeError(this, "ConnectionError");
                this.Disconnect();

                if (this.core != null)
                {
                    this.core.Disconnect(this, true);
                }

                throw new CommunicationException("Connection error.");
            }

            // A clock read that timed out returns DateTime.MinValue, which is far off, so that
            // case also triggers SetClock.
            if (Math.Abs(this.GetClock().Subtract(DateTime.Now).TotalSeconds) >= 2 && this.connection.IsConnected)
            {
                this.SetClock(DateTime.Now);
            }

            this.lastConnectedTime = DateTime.Now;

            // lastConnectedTime is set just before the monitor starts, so its 15 s silence check
            // begins from now.
            this.checkConnectionThread = new Thread(new ThreadStart(this.CheckConnection));
            this.checkConnectionThread.Name = "TELDAVIK check connection thread";
            this.checkConnection = true;
            this.checkConnectionThread.Start();
        }

        /// <summary>
        /// Clears the monitor flag and unhooks the handler. A new delegate for the same method and
        /// target compares equal, so the earlier subscription is removed.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            this.checkConnection = false;
            //Stop receving callbacks ready for disposal.
            this.connection.DataReceived -= new Connection.DataReceivedEventHandler(this.ProcessData);
        }

        /// <summary>
        /// Each call removes one subscription. It must be paired with StartCommunication, or
        /// replies are lost or handled twice.
        /// </summary>
        public override void StopCommunication()
        {
            //Prevent comms across reset
            this.connection.DataReceived -= new Connection.DataReceivedEventHandler(this.ProcessData);
        }

        /// <summary>
        /// Each call adds a subscription, so calling it without a preceding StopCommunication
        /// doubles reply handling.
        /// </summary>
        public override void StartCommunication()
        {
            //Restart comms across reset
            this.connection.DataReceived += new Connection.DataReceivedEventHandler(this.ProcessData);
        }

        /// <summary>
        /// Registration is skipped when serial or model is empty. It uses the core, so it needs a
        /// non-null core.
        /// </summary>
        private void AddInstrumentToCache()
        {
            if (String.IsNullOrEmpty(this.SerialNumber) || String.IsNullOrEmpty(this.ModelNumber))
            {
                return;
            }

            this.core.AddInstrument(this.SerialNumber, this.ModelNumber, null, true);
        }
        #endregion

        #region SLM
        /// <summary>
        /// Builds one unconnected instrument per device that each connection plugin lists.
        /// CustomiseConnectionInfo can adjust the device info first, and here it passes the info
        /// through unchanged.
        /// </summary>
        public override IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins)
        {
            List<SLM> list = new List<SLM>();
            foreach (Connection conn in connectionPlugins)
            {
                foreach (ConnectionInfo info in conn.ListDevices())
                {
                    list.Add((SLM)this.Create(conn.Create(this.CustomiseConnectionInfo(info)), core));
                }
            }
            return list;
        }

        /// <summary>
        /// Runs DownloadOverall on the thread pool. Completion reports success as a non-null list.
        /// </summary>
        public override void ListMeasurements()
        {
            ThreadPool.QueueUserWorkItem(delegate(Object a)
            {
                List<Measurement> list = DownloadOverall();
                this.statusMessage = "Done";
                this.InvokeDownloadCompleted("Measurement", list != null, list);
            });
        }

        /// <summary>
        /// Reports success with a one-element array holding DownloadMidShift's result, which is
        /// null when nothing was read. An exception ends the work item without a completion event.
        /// </summary>
        public override void GetCurrentMeasurement()
        {
            ThreadPool.QueueUserWorkItem(delegate (Object a)
            {
                try
                {
                    Measurement[] stat = new Measurement[] { DownloadMidShift() };
                    this.statusMessage = "Done";

                    this.InvokeDownloadCompleted("Measurement", true, stat);
                }
                catch (Exception ex) { }
            });
        }

        public override void ListMoreMeasurements()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only TimeHistory requests start work. Any other type returns without a completion event.
        /// </summary>
        public override void GetMeasurements(int[] measurementNumbers, String type)
        {
            if (type == "TimeHistory")
            {
                ThreadPool.QueueUserWorkItem(delegate(Object a)
                {
                    List<Measurement> list = DownloadTimeHistory(measurementNumbers);
                    this.statusMessage = "Done";
                    this.InvokeDownloadCompleted("TimeHistory", list != null, list);
                });
            }
        }

        /// <summary>
        /// Clears currentTime before sending, so ClockWait waits for a fresh reply. A send failure
        /// is ignored and shows up as the 5 s wait ending with DateTime.MinValue.
        /// </summary>
        public override DateTime GetClock()
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }


            this.currentTime = null;
            try
            {
                this.connection.Send("CLOCK?\r");
            }
            catch (CommunicationException ex)
            {
            }
            return this.ClockWait();
        }

        /// <summary>
        /// Refuses when busy, during a transfer, or for times outside the range that a UInt32 count
        /// of seconds since the Unix epoch can hold. Sends SETCLOCK &lt;seconds&gt;, or CLOCK for
        /// NoisePen without the Ibis command set. Returns the time from the device's reply through
        /// ClockWait.
        /// </summary>
        public override DateTime SetClock(DateTime time)
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (this.IsBusy)
            {
                throw new BusyException();
            }

            if (this.fileTransfer == FileTransferState.InProgress || this.connection.BinaryMode)
            {
                throw new BusyException("Instrument in Binary Mode");
            }

            // The lower bound keeps the seconds count non-negative, and the upper bound stays
            // inside the UInt32 range.
            if (time < new DateTime(1970, 1, 1) || time > new DateTime(2106, 1, 1))
            {
                throw new ArgumentOutOfRangeException("time");
            }


            this.currentTime = null;

            String cmd = "SETCLOCK";
            NoisePen np = this as NoisePen;
            // NoisePen devices without the Ibis command set take the older CLOCK command with the
            // same seconds argument.
            if (np != null && np.SupportsIbisCommandSet == false)
            {
                cmd = "CLOCK";
            }

            try
            {
                // Fractional seconds are dropped by the cast.
                this.connection.Send(cmd + " " + ((UInt32)time.Subtract(new DateTime(1970, 1, 1)).TotalSeconds) + "\r");
            }
            catch (CommunicationException ex)
            {
            }
            return this.ClockWait();
        }

        public override void Reset()
        {
        }

        public override void Restart()
        {
            this.connection.Send("REBOOT\r");
        }

        /// <summary>
        /// Looks up a named setting and downloads what it needs. "setting" and "system" return the
        /// whole settings or OTP file as hex. Person, Place, Project and IntegratorQuickSetting
        /// read the cached settings file, fetching it first when empty. The remaining names query
        /// the device or return cached fields. Unknown names, failed downloads, missing chunks and
        /// communication errors give an empty string.
        /// </summary>
        public override string GetSettings(string name)
        {
            try
            {
                if (name == "setting")
                {
                    // This also refreshes the cached settingsData that the name-based lookups
                    // read.
                    if (DownloadFileSimple("SETTINGS"))
                    {
                        this.settingsData = this.fileTransferData;
                        return Converter.BytesToHex(this.fileTransferData);
                    }

                    return "";
                }
                else if(name == "system")
                {

                    if (DownloadFileSimple("OTP"))
                    {
                        return Converter.BytesToHex(this.fileTransferData);
                    }

                    return "";

                }
                else if (name == "LastFactoryCalibration")
                {
                    if (this.calInfo == null)
                    {
                        this.GetCalInfo();
                    }

                    // MinValue means no factory calibration time is known. The date is formatted
                    // in the current culture's short form.
                    if(this.calInfo != null && this.calInfo.LastFactoryCalibration != DateTime.MinValue)
                    {
                        return this.calInfo.LastFactoryCalibration.ToShortDateString();
                    }

                    return "";
                }
                else if(name == "CalibrationOffset")
                {
                    if(this.calInfo == null)
                    {
                        this.GetCalInfo();
                    }

                    // The offset is shown only when a calibration time is known, with two
                    // decimals, for example "0.25".
                    if(this.calInfo != null && this.calInfo.Time != DateTime.MinValue)
                    {
                        return this.calInfo.Offset.ToString("0.00");
                    }

                    return "";
                }
                else if (name == "Person")
                {
                    // Re-enters GetSettings("setting"), which downloads the file and returns hex,
                    // converted back to bytes here.
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    try
                    {
                        using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, false)))
                        {
                            if (settings.Chunks.ContainsKey("usr"))
                            {
                                UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                                return chunk.Person;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                }
                else if (name == "Place")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    try
                    {
                        using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, false)))
                        {
                            if (settings.Chunks.ContainsKey("usr"))
                            {
                                UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                                return chunk.Place;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                }
                else if (name == "Project")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    try
                    {
                        using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, false)))
                        {
                            if (settings.Chunks.ContainsKey("usr"))
                            {
                                UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                                return chunk.Project;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                }
                else if (name == "Capabilities")
                {
                    if (this.capabilities == null)
                    {
                        return "";
                    }

                    // Capabilities are joined with semicolons, so [BLE, USB] becomes "BLE;USB".
                    return string.Join(";", this.capabilities);
                }
                else if (name == "Description")
                {
                    return this.description;
                }
                else if (name == "IntegratorQuickSetting")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    try
                    {
                        using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, false)))
                        {
                            return IbisQuickSettings.Reverse(settings);
                        }
                    }
                    catch (IOException ex)
                    {
                    }
                }
                else if (name == "MeasCount")
                {
                    this.GetMeasCount();

                    // -1 remains only when the query timed out and no count was ever read.
                    if (this.measNum == -1)
                    {
                        return "0";
                    }

                    return this.measNum.ToString();
                }
                else if (name == "TestModeEnabled")
                {
                    // Both the reply and a parsed state are needed, and the result is "True" or
                    // "False" as bool.ToString prints them.
                    if (this.GetTestModeEnabled() && this.testMode.HasValue)
                    {
                        return testMode.ToString();
                    }

                    return "";
                }
                else if (name == "MicInputEnabled")
                {
                    if (this.GetMicInputEnabled() && this.micInput.HasValue)
                    {
                        return micInput.ToString();
                    }

                    return "";
                }
                else if (name == "BoardRevision")
                {
                    if (this.GetBoardRevision())
                    {
                        return this.boardRevision;
                    }

                    return "";
                }
                else if (name == "CpuId")
                {
                    if (this.GetCpuId())
                    {
                        return this.cpuId;
                    }

                    return "";
                }
                else if (name == "BleFirmware")
                {
                    if (this.GetBleFirmware())
                    {
                        return this.bleFirmwareVersion;
                    }

                    return "";
                }
            }
            catch (CommunicationException ex)
            {
            }
            return "";
        }

        /// <summary>
        /// Writes a named setting. "setting" and "system" upload the given hex file. Person, Place,
        /// Project and IntegratorQuickSetting edit the cached settings bytes in place and upload
        /// them through the "setting" case. Description changes only the local name. FirstRun sends
        /// FIRSTRUNON or FIRSTRUNOFF. Communication errors are swallowed.
        /// </summary>
        public override void SetSettings(String name, String data)
        {
            try
            {
                if (name == "setting")
                {
                    this.fileTransferData = Converter.HexToBytes(data);
                    this.settingsData = this.fileTransferData;
                    this.UploadFileSimple("SETTINGS");

                    // The name is read back after the upload, since the uploaded settings can
                    // carry a new description (see the gen chunk below).
                    this.GetName();
                }
                else if (name == "system")
                {
                    this.fileTransferData = Converter.HexToBytes(data);
                    this.UploadFileSimple("OTP");
                }
                else if (name == "Person")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    // A MemoryStream over an existing array neither copies nor grows it. Whatever
                    // the stream writes lands in settingsData, which is uploaded next.
                    using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, true)))
                    {
                        if (settings.Chunks.ContainsKey("usr"))
                        {
                            UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                            chunk.Person = data;

                            settings.Chunks["usr"] = chunk;
                        }
                    }

                    this.SetSettings("setting", Converter.BytesToHex(this.settingsData));
                }
                else if (name == "Place")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, true)))
                    {
                        if (settings.Chunks.ContainsKey("usr"))
                        {
                            UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                            chunk.Place = data;

                            settings.Chunks["usr"] = chunk;
                        }
                    }

                    this.SetSettings("setting", Converter.BytesToHex(this.settingsData));
                }
                else if (name == "Project")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, true)))
                    {
                        if (settings.Chunks.ContainsKey("usr"))
                        {
                            UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                            chunk.Project = data;

                            settings.Chunks["usr"] = chunk;
                        }
                    }

                    this.SetSettings("setting", Converter.BytesToHex(this.settingsData));
                }
                else if (name == "Description")
                {
                    this.description = data;
                }
                else if (name == "IntegratorQuickSetting")
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, true)))
                    {
                        if (settings.Chunks.ContainsKey("gen"))
                        {
                            GenAChunk chunk = (GenAChunk)settings.Chunks["gen"];
                            // The local description is written into the gen chunk before upload,
                            // so the device keeps the current name.
                            chunk.BadgeDescription = this.description;

                            settings.Chunks["gen"] = chunk;
                        }

                        // Custom keeps the current channel setup. Any other value applies the
                        // matching quick setting, with the last argument true when the current
                        // culture is en-GB.
                        if (data != Goldfish.Languages.Language.Custom)
                        {
                            IbisQuickSettings.Apply(data, settings, System.Globalization.CultureInfo.CurrentCulture.Name == "en-GB");
                        }
                    }

                    this.SetSettings("setting", Converter.BytesToHex(this.settingsData));
                }
                else if (name == "FirstRun")
                {
                    // bool.Parse accepts only "True" or "False", ignoring case.
                    if (bool.Parse(data) == true)
                    {
                        this.connection.Send("FIRSTRUNON\r");
                    }
                    else
                    {
                        this.connection.Send("FIRSTRUNOFF\r");
                    }
                }
            }
            catch (CommunicationException ex)
            {
            }
        }

        protected override void CleanUp()
        {
        }

        public override ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info)
        {
            return info;
        }

        public override void CancelCommand()
        {
        }

        public override void ForceReset()
        {
        }

        /// <summary>
        /// Fetches a fresh status and maps it to power and memory figures. Without a status reply
        /// it returns an empty PeripheralStatus.
        /// </summary>
        public override PeripheralStatus GetPeripheralStatus()
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            this.GetBadgeStatus();
            if (this.badgeStatus != null)
            {
                PowerStatus powerStats = new PowerStatus(this.badgeStatus.Charging, false, false, (int)Math.Round(this.badgeStatus.BatteryLevel), 0);
                // Memory is reported as percent used: a MemoryFree of 72.5 gives 27.5. Battery
                // level is rounded to a whole number above.
                MemoryStatus memStats = new MemoryStatus(0, 100f - (float)this.badgeStatus.MemoryFree, TimeSpan.Zero);

                return new PeripheralStatus(powerStats, memStats);
            }

            return new PeripheralStatus();
        }

        /// <summary>
        /// Reads microphone serial and type from the OTP file, downloading the file once and
        /// caching it. Any failure, or a missing otp chunk, gives an empty pair.
        /// </summary>
        public override Tuple<String, String> MicrophoneDetails
        {
            get
            {
                try
                {
                    if (this.otpSettingsData == null || this.otpSettingsData.Length == 0)
                    {
                        this.otpSettingsData = Converter.HexToBytes(this.GetSettings("system"));
                    }

                    using (OtpSettingsStream settings = new OtpSettingsStream(new MemoryStream(this.otpSettingsData, false)))
                    {
                        if (settings.Chunks.ContainsKey("otp"))
                        {
                            OtpAChunk chunk = (OtpAChunk)settings.Chunks["otp"];
                            String serial = chunk.MicSerial;
                            String type = chunk.MicType;


                            return new Tuple<String, String>(serial, type);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                return new Tuple<String, String>("", "");
            }
        }

        public override Tuple<String, String> PreamplifierDetails
        {
            get
            {
                return new Tuple<String, String>("", "");
            }
        }

        /// <summary>
        /// Returns the last user calibration time and offset from the settings file's cal chunk.
        /// The offset has two decimals, and any failure gives an empty pair.
        /// </summary>
        public override Tuple<String, String> LastUserCalibration
        {
            get
            {
                try
                {
                    if (this.settingsData == null || this.settingsData.Length == 0)
                    {
                        this.settingsData = Converter.HexToBytes(this.GetSettings("setting"));
                    }

                    using (SettingsStream settings = new SettingsStream(new MemoryStream(this.settingsData, false)))
                    {
                        if (settings.Chunks.ContainsKey("cal"))
                        {
                            CalAChunk chunk = (CalAChunk)settings.Chunks["cal"];

                            String calTime = chunk.CalibrationTime.ToString();
                            // A calibration time in 1970 is reported as an empty string.
                            if (chunk.CalibrationTime.Year == 1970)
                            {
                                calTime = "";
                            }


                            String offset = chunk.Offset.ToString("0.00");

                            return new Tuple<String, String>(calTime, offset);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                return new Tuple<String, String>("", "");
            }
        }

        /// <summary>
        /// Sends IDENTIFY without waiting. Its echoed line is ignored by ProcessData.
        /// </summary>
        public override void Identify()
        {
            this.connection.Send("IDENTIFY\r");
        }

        public override Boolean IsIdentifySupported
        {
            get
            {
                return true;
            }
        }

        public override String[] GetCurrentAlarms()
        {
            return new String[] { };
        }

        public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType)
        {
        }

        #region Live Data
        public override void StartLiveData(IList<string> types)
        {
        }

        public override void StartFastLiveData(IList<string> types)
        {
        }

        /// <summary>
        /// Uses LIVENOW? when every requested type is in the LIVENOW set, and LAST? when every one
        /// is in the LAST set, checked in that order; an empty request takes the first. A mixed
        /// request throws. Results arrive later through LiveDataReceived.
        /// </summary>
        public override void GetLiveDataNow(IList<string> types)
        {
            if (types.Except(this.validTypesForLiveNow).Any() == false)
            {
                this.GetLiveNow();
            }
            else if (types.Except(this.validTypesForLast).Any() == false)
            {
                this.GetLast();
            }
            else
            {
                throw new InvalidOperationException("Cannot retrieve values from both LIVENOW? and LAST? commands at the same time. Types: " + String.Join(" ", types));
            }
        }

        public override void StopLiveData()
        {
        }

        public override void StopFastLiveData()
        {
        }

        public override IList<String> SupportedLiveDataTypes
        {
            get
            {
                return this.supportedLiveData;
            }
        }
        #endregion

        public override Boolean Compatible(String response)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// TestMode and UseMicInput return whether the device accepted the change. DisableCharging
        /// and TransportMode return null, and TransportMode does not wait for any reply. Unknown
        /// names do nothing.
        /// </summary>
        public override object CustomCommand(String name, params object[] args)
        {
            if (name == "TestMode")
            {
                return this.SetTestMode((Boolean)args[0]);
            }
            else if (name == "UseMicInput")
            {
                return this.SetMicInputEnabled((Boolean)args[0]);
            }
            else if (name == "DisableCharging")
            {
                this.DisableCharging();
            }
            else if (name == "TransportMode")
            {
                this.connection.Send("TRAVELON\r");
            }

            return null;
        }

        public override void EnableLiveAudio(bool enabled)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetLiveAudio()
        {
            throw new NotSupportedException();
        }

        public override IList<AcousticValue> LiveData
        {
            get
            {
                return this.livedata;
            }
        }

        public override IList<AcousticValue> FastLiveData
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override Int32 UniqueIdentifier
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        #endregion
        #region IInstrument

        /// <summary>
        /// The explicit IInstrument events forward subscribers to the base class events, so both
        /// views raise the same handlers.
        /// </summary>
        event EventHandler<LiveDataEventArgs> API.IInstrument.LiveDataReceived
        {
            add
            {
                base.LiveDataReceived += value;
            }
            remove
            {
                base.LiveDataReceived -= value;
            }
        }

        event EventHandler<DownloadProgressEventArgs> API.IInstrument.DownloadProgressChanged
        {
            add
            {
                base.DownloadProgressChanged += value;
            }
            remove
            {
                base.DownloadProgressChanged -= value;
            }
        }

        event EventHandler<DownloadCompletedEventArgs> API.IInstrument.DownloadCompleted
        {
            add
            {
                base.DownloadCompleted += value;
            }
            remove
            {
                base.DownloadCompleted -= value;
            }
        }

        event EventHandler API.IInstrument.Disconnected
        {
            add
            {
                base.Disconnected += value;
            }
            remove
            {
                base.Disconnected -= value;
            }
        }

        string API.IInstrument.InstrumentTypeName
        {
            get
            {
                return this.InstrumentTypeName;
            }
        }

        string API.IInstrument.ConnectionTypeName
        {
            get
            {
                return this.ConnectionTypeName;
            }
        }

        bool API.IInstrument.IsConnected
        {
            get
            {
                return this.IsConnected;
            }
        }

        IList<String> API.IInstrument.SupportedMeasurementTypes
        {
            get
            {
                return this.SupportedMeasurementTypes;
            }
        }

        public bool Calibrate(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            throw new NotSupportedException();
        }

        public void DownloadMeasurements(String measurementType, DateTime startTime, DateTime endTime)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a settings object for this instrument and loads it before returning. Refuses when
        /// disconnected or busy.
        /// </summary>
        public API.Settings GetSettings()
        {
            if (this.IsConnected == false)
            {
                throw new CommunicationException("Instrument not connected.");
            }

            if (this.IsBusy)
            {
                throw new BusyException();
            }

            SettingsTELDAVIK settings = new SettingsTELDAVIK(this);
            settings.Reload();

            return settings;
        }

        public override void GetMeasurements(Int32 measurementNumber, Int32[] subNumbers, String type)
        {
            throw new NotSupportedException();
        }

        public override Boolean GetMeasurement(Int32 measurementNumber, DateTime startTime, DateTime endTime, String type)
        {
            throw new NotSupportedException();
        }

        public override void GetMeasurements(DateTime from, DateTime to, string type)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Sends FORMAT, then waits up to 30 s (600 ticks of 50 ms) for ProcessFormat to clear
        /// formatWait. Returns false on timeout or on a BUSY or error reply.
        /// </summary>
        public override bool ClearMemory()
        {
            // formatWait is set before sending, so a fast reply cannot be missed and the monitor
            // thread stops its silence check meanwhile.
            this.formatWait = true;
            this.connection.Send("FORMAT\r");

            int wait = ((30 * 1000) / COMMS_WAIT);

            while (this.formatWait && wait > 0)
            {
                Thread.Sleep(COMMS_WAIT);
                wait--;
            }

            // A reply that clears formatWait on the last tick still leaves wait at 0, and so
            // counts as a timeout.
            if (wait <= 0)
            {
                return false;
            }

            return !this.formatError;
        }
        #endregion

        #region Connection Checking

        /// <summary>
        /// Monitor loop that runs one pass per second until checkConnection is cleared. It
        /// disconnects and raises a Disconnected error when the link reports down, when no data has
        /// arrived for 15 s while idle, or when the connection's forced check fails. While idle it
        /// sends a poll on every fifth pass, which produces traffic and times the round trip.
        /// </summary>
        public void CheckConnection()
        {
            while (this.checkConnection)
            {
                if (connection.IsConnected == false)
                {
                    if (this.core != null)
                        this.core.Disconnect(this, true);
                    else
                        this.Disconnect();
                    this.InvokeError(this, "Disconnected");
                    return;
                }

                // During formatting, calibration, a transfer or binary mode, the silence check and
                // the poll are both skipped.
                if (this.formatWait == false && this.calibrating == false && this.fileTransfer != FileTransferState.InProgress && !connection.BinaryMode)
                {
                    // Example: if the last data arrived 16 s ago and nothing is busy, the
                    // instrument is disconnected on this pass.
                    if (this.lastConnectedTime < DateTime.Now.AddSeconds(-15))
                    {
                        if (this.core != null)
                            this.core.Disconnect(this, true);
                        else
                            this.Disconnect();
                        this.InvokeError(this, "Disconnected");
                        return;
                    }

                    // checkConnectionCount is 0 on the first pass, so the first poll goes out at
                    // once. After the reset it counts 1-4 and polls again at 5.
                    if (this.checkConnectionCount % 5 == 0)
                    {
                        checkConnectionCount = 0;

                        try
                        {
                            this.measSent = DateTime.Now;

                            // RC:120 is polled with IDN? instead of MEAS?. Its reply goes to
                            // ProcessIdn, so no round-trip sample is taken for it.
                            if (this.type != "RC:120")
                            {
                                this.connection.Send("MEAS?\r");
                            }
                            else
                            {
                                this.connection.Send("IDN?\r");
                            }
                            this.waitingPingBack = true;
                        }
                        catch (CommunicationException ex)
                        {
                        }
                    }
                }

                // This check runs on every pass, busy or not, and it ends the loop if it fails.
                if (this.connection.ForceCheckConnection() == false)
                {
                    if (this.core != null)
                        this.core.Disconnect(this, true);
                    else
                        this.Disconnect();
                    this.InvokeError(this, "Disconnected");
                    return;
                }

                checkConnectionCount++;

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Mean of the last six round-trip samples, or 0 before the first sample.
        /// </summary>
        public override double Ping()
        {
            return this.ping;
        }
        #endregion
        #region Inspector Only
        public override void GetPreviousMeasurement(String[] MeasurementValues)
        {

            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// InProgress closes the transfer gate. The other states are results left after a transfer
        /// or LIVENOW/LAST request ends, and any of them lets a new transfer start.
        /// </summary>
        protected enum FileTransferState
        {
            InProgress,

            NotFound,
            Error,
            Busy,
            Timeout,
            OK
        }
    }
}
