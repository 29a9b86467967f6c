using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using SolvoZo.API;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.GFData;
using SolvoZo.SMS.Error;
using SolvoZo.Ics.Data;
using SolvoZo.Ics.Hubs;
using SolvoZo.Betta.Audio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using System.Net.Http;
using System.Net;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
    partial class TALNERIA : SLM, IInstrument
    {
        #region Constants

        const string LOGGER_CATEGORY_ERROR = "Error.TALNERIA";
        const string LOGGER_CATEGORY_INFO = "Information.TALNERIA";
        const string LOGGER_CATEGORY_WARNING = "Warning.TALNERIA";

        /// <summary>
        /// How many 200ms ticks in idle state to prevent shutdown.
        /// </summary>
        const int IDLE_TIMEOUT = 5;

        // Windows Resource States 
        /// <summary>
        /// Command to get the CF card status.
        /// </summary>
        public const int CMD_STATUS_CFCARD = 355;

        /// <summary>
        /// Command to get the file system status.
        /// </summary>
        public const int CMD_STATUS_FILE_SYSTEM = 369;

        /// <summary>
        /// Command to erase the entire contents of the file system, and leave the instrument ready for another MSD connection.
        /// </summary>
        public const int CMD_FILE_SYSTEM_FORMAT = 33;

        /// <summary>
        /// Command to quickly erase the contents of the file system.
        /// </summary>
        public const int CMD_FILE_SYSTEM_QUICK_FORMAT = 580;

        /// <summary>
        /// Command sends a message in message text that the factory settings are being accessed
        /// </summary>
        public const int CMD_STATUS_FACTORY_SETTINGS = 400;

        /// <summary>
        /// Command sends a message in message text that the application settings is being accessed
        /// </summary>
        public const int CMD_STATUS_APPLICATION_SETTINGS = 401;

        /// <summary>
        /// Command sends a message in message text that the factory settings are being written
        /// </summary>
        public const int CMD_WRITE_FACTORY = 35;

        // Resource States
        /// <summary>
        /// Connected and idle.
        /// </summary>
        public const int RESOURCE_STATE_CONNECTED_AND_IDLE = 200000;

        /// <summary>
        /// Failed.
        /// </summary>
        public const int RESOURCE_STATE_FAILED = 100000;

        /// <summary>
        /// Disconnected.
        /// </summary>
        public const int RESOURCE_STATE_DISCONNECTED = 100004;

        /// <summary>
        /// Busy
        /// </summary>
        public const int CMD_RESOURCE_BUSY = 6;

        /// <summary>
        /// Command sent to USB device to reconnect to PC
        /// </summary>
        public const int CMD_DEVICE_USB_RECONNECT = 1524;

        /// <summary>
        /// Command to perform a hard restart.
        /// </summary>
        public const int CMD_RESOURCE_RESTART = 5;

        #endregion

        #region Fields

        private bool overviewError = false;

        private string subType;
        private bool isRecording = false;
        private bool isPaused = false;
        private bool audioRecording = false;

        private IList<DownloadJobResult> recentDownloads;

        private System.DateTime lastStatusUpdate;
        private string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Example Instruments" + Path.DirectorySeparatorChar + "TALNERIA" + Path.DirectorySeparatorChar;
        
        protected string statusMessage;

        Thread downloadProcessingThread;
        bool downloadProcessing = false;
        Queue<DownloadTask> downloadTasks = new Queue<DownloadTask>();

        private string currentDownloadType;
        private SolvoZo.Ics.Data.DownloadStatusEnum currentDownloadStatus;

        Thread checkConnectionThread;
        bool checkConnection = false;
        string serialNumber;

        protected bool isCalibrationOn = false;
        protected bool liveEnabled = false;
        protected bool fastLiveEnabled = false;
        protected IList<AcousticValue> livedata;
        protected IList<String> currentLiveDataTypes = new String[] { "LAF" };
        protected IList<AcousticValue> fastLivedata;
        protected IList<String> currentFastLiveDataTypes = new String[] { };
        IList<string> supportedLiveData = new List<string>();

        
        private MovAChunk movingAverage = null;

        Info instrumentInfo;
        Info2 instrumentInfo2;
        GpsPosition lastLocation;
        int RS232TimeoutCounter = 0;
        private Version firmwareVersion = null;

        bool cancelDownload = false;

        private DateTime? currentTime = null; 

        const int FILEWAIT_TIMEOUT = 10000;
        const int FILE_RETRY_COUNT = 3;

        protected FileTransferState fileTransfer = FileTransferState.OK;
        protected int fileTransactionCounter = 0;
        int fileTransferCommsError = 0;
        Stopwatch fileTransferCommsBusy = new Stopwatch();
        TimeSpan fileTransferBusyPrevious = TimeSpan.Zero;
        int downloadWaitCounter = 0;

        string fileOpenType;
        uint fileOpenSeqNo;
        uint fileOpenOrdNo;
        uint fileTransferBlockNo;
        uint fileTransferBlockSize;
        bool fileSupportsQuickQuit;
        uint fileLength;
        List<Byte[]> fileTransferBlockList = new List<byte[]>();
        string downloadBlock = "";
        ProgressDelegate fileProgress;

        string fileFindType;
        uint fileFindTime;
        uint fileFindFoundTime;
        protected uint fileFindSeqNo = 0;
        protected uint fileFindOrdNo = 0;

        string fileLastType;
        uint fileLastSeqNo;
        uint fileLastOrdNo;

        string fileRangeType;
        uint fileRangeTime;
        uint fileRangeStopTime;
        uint fileRangeFoundTime;
        protected uint fileRangeSeqNo = 0;
        protected uint fileRangeOrdNo = 0;

        bool blockRetry = false;

        object fileTransferLock = new object();
        private IList<Measurement> moreMeasurements;
        private int moreMeasNumber;

        protected bool isBusy = false;

        /// <summary>
        /// The number of reconnection attempts.
        /// </summary>
        private int reconnectionCounter = 0;
        
        /// <summary>
        /// The time the last command was sent. Used to prevent locking up the instrument.
        /// </summary>
        protected DateTime lastCommandTime;

        protected Dictionary<int, string> currentDownloadExtraInfo;

        int instrumentDatabaseID = 0;
        string description = null;
        
        /// <summary>
        /// Number of times the USB connections was reset count
        /// </summary>
        int usbResetCount = 0;

        /// <summary>
        /// The data from a settings stream GFData.
        /// </summary>
        byte[] settingsData;

        protected LiveDataParser liveDataParser;

        // Ics
        protected SolvoZo.Ics.Hubs.ICommandServer icsCommand;
        protected HubConnection icsConnection;
        protected SignalRHelper icsHelper;

        System.Timers.Timer liveCheckTimer;
        DateTime liveDataTime;
        double liveDataTimeDiff;

        private AssistNowData assistNowData;
        private int assistNowPacket;
        private bool hasUbloxGps;
        private string lastUbloxResponse;
        private RadDesktopAlertManager alertManager;
        private int UNUSED_HEADER_SIZE = 2048;
        protected string[] prevItems;
        private string lastApprovalResponse;

        #endregion

        #region Construction

        /// <summary>
        /// Creates an TALNERIA instrument.
        /// </summary>
        public TALNERIA() : this(null,null)
        {
        }

        /// <summary>
        /// Creates an TALNERIA instrument with the specified connection.
        /// </summary>
        public TALNERIA(SolvoZo.Betta.Communication.Connection conn, Core core)
			: base(conn, core)
		{
            type = "CR:100";

            supportedMeasurementTypes = new string[] { "Measurement", "TimeHistory", "Audio" };
            supportedConnectionTypes = new string[] { "USB-MSD" };

            currentDownloadExtraInfo = new Dictionary<int, string>();

            // Check if we have been supplied a connection
            // If we haven't we are just performing a simple indentify of the instrument.
            if (conn != null)
            {
                ReconnectionAttempts = Math.Max(ReconnectionAttempts, conn.ReconnectionAttempts);
            }

            // Setup out live data parser
            liveDataParser = new LiveDataParser(false);
            liveDataParser.ClearTimeHistory = ClearTimeHistory;
            liveDataParser.AddTimeHistory = AddTimeHistory;
            liveDataParser.DataReceived = InvokeLiveDataReceived;
		}

        public override InstrumentBase Create(SolvoZo.Betta.Communication.Connection conn, Core core)
        {
            return new TALNERIA(conn, core);
        }

        #endregion

        #region Public methods

        public override void Connect()
        {
            if (IsConnected)
                return;

            // Attempt to connect via ICS
            if (SolvoZo.Betta.Communication.IcsHelper.IsUsingIcs(Connection.ConnectionInfo.IPAddress))
            {
                Connection.ConnectionMode = Connection.ConnectionModeEnum.Ics;
                base.Connect();

                var url = SolvoZo.Betta.Communication.IcsHelper.GetServer(Connection.ConnectionInfo.IPAddress);
                icsConnection = SolvoZo.Betta.Communication.SignalRHelper.CreateConnection(url, "command", true);
                icsHelper = SolvoZo.Betta.Communication.SignalRHelper.CreateHelperAndProxy<SolvoZo.Ics.Hubs.ICommandServer>(icsConnection, out icsCommand);

                icsHelper.OnClientEvent<String>("StatusChanged", (message) =>
                {
                    statusMessage = message;
                    InvokeStatusChanged(this);
                });
                icsHelper.OnClientEvent<string>("Error", (message) =>
                {
                    InvokeError(this, message);
                });
                icsHelper.OnClientEvent<DateTime, IList<AcousticValue>>("LiveDataChanged", (time, values) =>
                {
                    ICSLiveDataChanged(time, values);
                });
                icsHelper.OnClientEvent<byte[]>("LiveAudioReceived", (data) =>
                {
                    LiveAudioReceived(data);
                });
                icsHelper.OnClientEvent<bool, string, float>("CalibrationComplete", (success, message, correction) =>
                {
                    InvokeCalibrationComplete(this, success, message, correction);
                });
                icsHelper.OnClientEvent<SolvoZo.Ics.Data.DownloadStatusEnum, double>("DownloadStatusChanged", (dlstatus, progress) =>
                {
                    ICSDownloadStatusChanged(dlstatus, progress);
                });

                // Start the connection
                try
                {
                    // StartAsync is blocked on with Wait, so a refused connection surfaces as an
                    // AggregateException; an HttpRequestException inside it is logged as the
                    // command server being unavailable, and every failure is then reported and
                    // rethrown as a CommunicationException.
                    icsConnection.StartAsync().Wait();
                }
                catch (AggregateException e)
                {                    
                    if (e.InnerException is HttpRequestException)
                    {
                        // Info only - no action taken
                        Logger.Information(e, LOGGER_CATEGORY_INFO, "ICS Unavailable");
                    }
                    InvokeError(this, "ConnectionError");
                    throw new SolvoZo.Betta.Communication.CommunicationException("Connection error.");
                }

                serialNumber = Connection.ConnectionInfo.SerialNumber;

                // Check if the current computer is authorised                
                var computerUri = Connection.ConnectionInfo.DeviceName;
                bool allowed = false;
                try
                {                                  
                    // The instrument is only used if the command server authorises this serial
                    // number for this computer's device name; a communication failure and a
                    // refusal both raise a ConnectionError, but a refusal throws with the message
                    // "NotAuthorised" so callers can tell them apart.
                    allowed = icsCommand.AllowInstrument(SerialNumber, computerUri).Result; 
                    
                }
                catch (AggregateException)
                {
                    InvokeError(this, "ConnectionError");
                    throw new SolvoZo.Betta.Communication.CommunicationException("Connection error.");
                }

                if (!allowed)
                {
                    InvokeError(this, "ConnectionError");
                    throw new SolvoZo.Betta.Communication.CommunicationException("NotAuthorised");
                }

                // Model, description, firmware version and recording state all come from the
                // server in one call, so they reflect the instrument at connection time rather
                // than being read from the device directly.
                var baseInfo = icsCommand.GetModelDescriptionVersionAndStatus().Result;

                subType = baseInfo.ModelNumber;
                description = baseInfo.Description;
                // Version.Parse throws if the server returns a firmware string that is not a
                // dotted version, which would abort the connection after the server link is
                // already open.
                firmwareVersion = Version.Parse(baseInfo.FirmwareVersion);

                var status = baseInfo.Status;

                isRecording = status.IsMeasuringData;
                audioRecording = status.IsRecordingAudio;
                lastStatusUpdate = DateTime.Now;                

                var supported = icsCommand.GetSupportedMeasurementsAndLiveData().Result;
                supportedMeasurementTypes = supported.SupportedMeasurementTypes;
                supportedLiveData = supported.SupportedLiveDataTypes;

                // Live data starts as empty arrays rather than null, so readers of the live values
                // see zero entries until the first LiveDataChanged event arrives.
                livedata = new AcousticValue[] { };
                fastLivedata = new AcousticValue[] { };

                // Create a timer to query the instrument regularly to ensure it has live data enabled
                liveCheckTimer = new System.Timers.Timer(5000);
                liveCheckTimer.Elapsed += LiveCheckTimer_Elapsed;
                liveCheckTimer.Start();

                // The download thread is not started for the XEND noise system, in both the server
                // path and the direct path.
                if (CurrentNoiseSystem != NoiseSystem.XEND)
                {
                    downloadProcessingThread = new Thread(new ThreadStart(DownloadThread));
                    downloadProcessingThread.Name = "TALNERIA download processing thread";
                    downloadProcessing = true;
                    downloadProcessingThread.Start();
                }

                // Only the Local noise system registers the instrument in the database, and it
                // only stores a GPS location when automatic location is on and the fix is accurate
                // enough.
                if (CurrentNoiseSystem ==  NoiseSystem.Local)
                {
                    instrumentDatabaseID = core.AddInstrument(dbConnection, SerialNumber, InstrumentTypeName, ModelNumber, Name, null, instrumentDatabaseID);
                    if (AutoLocation)
                    {
                        GpsPosition loc = icsCommand.GetLocation().Result;
                        if (loc != null && loc.IsAccuracyOK)
                        {
                            core.UpdateLocation(dbConnection, instrumentDatabaseID, (double)loc.Latitude, (double)loc.Longitude);
                        }
                    }
                }
                else if ( CurrentNoiseSystem == NoiseSystem.Blast)
                {
                    AddInstrumentToCache(null, false);
                }

                // Setting the status to "Done" and raising StatusChanged signals that the
                // connection is ready; the method returns here so the direct USB setup below is
                // never run for a server connection.
                statusMessage = "Done";
                InvokeStatusChanged(this);
                
                // no other methods will work until the status is done
                return;
            }

            try
            {
                // We are in charge of opening the connection
                base.Connect();

                // ProcessData is attached before any command is sent, so replies to the
                // configuration request below are not missed.
                connection.DataReceived += new Connection.DataReceivedEventHandler(ProcessData);
                
                if (CurrentNoiseSystem != NoiseSystem.XEND)
                {
                    downloadProcessingThread = new Thread(new ThreadStart(DownloadThread));
                    downloadProcessingThread.Name = "TALNERIA download processing thread";
                    downloadProcessing = true;
                    downloadProcessingThread.Start();
                }


                // lastCommandTime is reset before the first command so the time since the last
                // command is measured from now.
                lastCommandTime = DateTime.Now;

                // GetConfiguration is expected to fill in the serial number; if it is still null
                // afterwards, or the link has dropped, the connection is treated as failed and
                // torn down.
                GetConfiguration();

                if (serialNumber == null || !connection.IsConnected)
                {
                    // We had some problem connecting
                    InvokeError(this, "ConnectionError");
                    Disconnect();
                    
                    if (core != null)
                    {
                        core.Disconnect(this, true);
                    }

                    throw new SolvoZo.Betta.Communication.CommunicationException("Connection error.");
                }

                // Add thread to make sure instrument is still connected                                
                checkConnectionThread = new System.Threading.Thread(new System.Threading.ThreadStart(CheckConnection));
                checkConnectionThread.Name = "TALNERIA check connection thread";

                checkConnection = true;
                checkConnectionThread.Start();
            }
            catch (IOException e)
            {
                // Set as a COMMS error as the wrapped exception may be an IO exception
                throw new SolvoZo.Betta.Communication.CommunicationException("Connection error.", e);
            }
            catch (System.NotSupportedException)
            {
                // A NotSupportedException means this device cannot be driven; the connection is
                // closed and the core is told before the error is rethrown as a
                // CommunicationException.
                InvokeError(this, "NotSupported");
                Disconnect();

                if (core != null)
                {
                    core.Disconnect(this, true);
                }

                throw new SolvoZo.Betta.Communication.CommunicationException("NotSupported");
            }
        }

        private void LiveCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!liveEnabled || !IsConnected)
                return;

            // The timer is stopped while the check runs so a slow restart cannot overlap with the
            // next tick, and it is started again at the end.
            liveCheckTimer.Stop();
            
            // Check that we have received some data in the past 10 seconds (just in case the scheduled query server has crashed)
            if (System.DateTime.Now.Subtract(liveDataTime).TotalSeconds - liveDataTimeDiff > 10)
            {
                // There is a problem
                try
                {
                    // Restart errors are swallowed so one failed attempt does not stop the timer;
                    // the next tick will try again.
                    StartLiveData(currentLiveDataTypes);
                }
                catch(System.Exception)
                {
                }
            }

            liveCheckTimer.Start();
        }

        private void ICSLiveDataChanged(DateTime time, IList<AcousticValue> values)
        {
            livedata = values;
            InvokeLiveDataReceived(time, values);

            liveDataTime = time;
            // The offset is recorded as each sample arrives so the staleness check can ignore a
            // constant difference between the two clocks.
            liveDataTimeDiff = System.DateTime.Now.Subtract(time).TotalSeconds;
        }       

        /// <summary>
        /// Close all connections.
        /// </summary>
        public override void Disconnect()
        {
            // If using ics, just disconnect from the ICS
            if (IsUsingIcs)
            {
                // Over the command server, disconnecting only stops the timer, the download loop
                // and the server connection; live data is not stopped on the instrument and no USB
                // handlers are detached.
                if (liveCheckTimer != null)
                {
                    liveCheckTimer.Stop();
                    liveCheckTimer.Dispose();
                }

                downloadProcessing = false;

                try
                {
                    // Errors while stopping or disposing the server connection are ignored so the
                    // base disconnect and the mode reset always run.
                    icsConnection.StopAsync().Wait();
                    icsConnection.DisposeAsync().Wait();
                }
                catch (AggregateException)
                {
                }
                
                base.Disconnect();

                // The connection mode is set back to Normal so a later Connect decides again
                // whether to use the server.
                Connection.ConnectionMode = Connection.ConnectionModeEnum.Normal;

                return;
            }

            // Stop checking connection
            checkConnection = false;

            if (IsConnected)
            {
                // Live data is stopped while the link is still open, because the stop commands
                // need a live connection.
                StopLiveData();
                StopFastLiveData();
            }

            base.Disconnect();

            downloadProcessing = false;

            // A new delegate is built here to remove ProcessData; this works because delegate
            // equality compares the target and the method, not the delegate instance.
            connection.DataReceived -= new Connection.DataReceivedEventHandler(ProcessData);

            Logger.Information(LOGGER_CATEGORY_INFO, "Connection stats", "Timeout: " + fileTransferTimeoutCount + ", Error: "+ fileTransferErrorCount);
        }

        /// <summary>
        /// Force the instrument to shutdown then restart. Not supported by this instrument.
        /// </summary>
        public override void ForceReset()
        {
        }

        /// <summary>
        /// Get the clock setting.
        /// </summary>
        /// <returns>The clock setting.</returns>
        public override DateTime GetClock()
		{
			if (!IsConnected)
				throw new CommunicationException("Instrument not connected.");

            // Send via ICS (if available)
            if (IsUsingIcs)
            {
                try
                {
                    return icsCommand.GetClock().Result;
                }
                catch (AggregateException)
                {
                    ErrorDisconnect();
                    throw new CommunicationException("Instrument not connected.");
                }                              
            }

            // Firmware newer than 2.4 answers a CLOCK text command. Older firmware is read through
            // the "clk" chunk of the settings stream on the device.
            if (FirmwareVersion > new Version(2, 4))
            {
                // currentTime is cleared before the query so ClockWait only returns a reply to
                // this request; it is expected to be set by the incoming-data handler.
                currentTime = null;

                try
                {
                    // A send failure is ignored here; ClockWait then times out and returns
                    // MinValue.
                    connection.Send("CLOCK?\r\n");
                }
                catch (CommunicationException)
                {
                }
                lastCommandTime = System.DateTime.Now;

                return ClockWait();
            }

			// Attempt to open the settings stream
            try
            {
                using (SettingsStream stream = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read))
				{
					// Get the clk chunk
					var chunks = (IDictionary<string, object>)stream.Chunks;
					return ((ClkAChunk)chunks["clk"]).CurrentTime;
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (ArgumentException)
			{
			}

			// We failed - return MinValue
			return DateTime.MinValue;
		}

        private DateTime ClockWait()
        {
            // Wait until we get a reply, or timeout
            int count = 0;
            // The loop polls every 100 ms up to FILEWAIT_TIMEOUT, which is 10000, so it gives up
            // after about 100 polls, or roughly 10 s.
            while (currentTime == null)
            {
                System.Threading.Thread.Sleep(100);
                count += 100;
                if (count >= FILEWAIT_TIMEOUT)
                    break;
            }

            if (currentTime != null)
            {
                return (DateTime)currentTime;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Set the clock on the intrument 
        /// </summary>
        /// <param name="time">The time to set the clock on the instrument.</param>
        /// <returns>The new time.</returns>
		public override DateTime SetClock(DateTime time)
		{
			// Validate we are interacting with the SLM
			if (!IsConnected)
				throw new CommunicationException("Instrument not connected.");

			// Check we are not still initialising
			if (IsBusy)
				throw new BusyException();

			// Set the clock
			if (time < new DateTime(1970, 1, 1) || time > new DateTime(2106, 1, 1))
				throw new ArgumentOutOfRangeException("time");

            // Send via ICS (if available)
            if (IsUsingIcs)
            {
                try
                {
                    icsCommand.SetClock(time).Wait();
                }
                catch (AggregateException)
                {
                    ErrorDisconnect();
                    throw new CommunicationException("Instrument not connected.");
                }
                // The server path returns the requested time without reading the clock back.
                return time;
            }
            else if (FirmwareVersion > new Version(2, 4))
            {
                currentTime = null;

                try
                {
                    // The "s" format gives a sortable ISO 8601 timestamp with no time zone, such
                    // as 2020-05-01T13:45:00.
                    connection.Send("CLOCK " + time.ToString("s") + "\r\n");
                }
                catch (CommunicationException)
                {
                }
                lastCommandTime = System.DateTime.Now;

                return ClockWait();
            }
            else
            {
                // Attempt to open the settings stream
                try
                {
                    // The stream is opened ReadWrite so that setting the clk chunk's time can
                    // write it back, at the latest when the stream is disposed.
                    using (SettingsStream stream = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.ReadWrite))
                    {
                        // Get the clk chunk
                        var chunks = (IDictionary<string, object>)stream.Chunks;
                        ((ClkAChunk)chunks["clk"]).CurrentTime = time;
                    }
                    return time;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (ArgumentException)
                {
                }
            }

            // We failed - return MinValue
            return DateTime.MinValue;
		}

        #region Not Supported

        /// <summary>
        /// Perform a calibration on the TALNERIA.
        /// </summary>
        /// <param name="type">The type of calibration to perform.</param>
        /// <param name="correctionType">The type of correction to perform during calibration.</param>
        public virtual bool Calibrate(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Download measurements from the TALNERIA between the specified period.
        /// </summary>
        /// <param name="startTime">The inclusive date/time to download measurements from.</param>
        /// <param name="endTime">The exclusive date/time to download measurements up to.</param>
        public void DownloadMeasurements(string measurementType, DateTime startTime, DateTime endTime)
        {
            // Validate we are interacting with the instrument
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");
                        
            GetMeasurements(startTime, endTime, measurementType);
        }

        protected override void InvokeDownloadCompleted(string measurementType, bool successful, IList<Measurement> measurements)
        {
            if (CurrentNoiseSystem == NoiseSystem.XEND)
            {
                // On XEND, downloaded BasicMeasurements are converted into typed Audio or
                // TimeHistory measurements before being passed on; any other case passes the list
                // through unchanged.
                if (measurementType == "Audio" & successful && measurements.Count > 0)
                {
                    var audioList = new List<Measurement>();
                    // The foreach casts every item to BasicMeasurement, so any other Measurement
                    // type in the list throws InvalidCastException.
                    foreach (BasicMeasurement measurement in measurements)
                    {
                        if (measurement.TypeName != "Audio") continue;
                        var startTime = (DateTime)measurement.Get<BasicValue>("StartTime").Value;
                        var endTime = (DateTime)measurement.Get<BasicValue>("EndTime").Value;
                        var fileName = (string)measurement.Get<BasicValue>("FileName").Value;
                        var newMeasurement = new AudioMeasurement(startTime, endTime, fileName);
                        audioList.Add(newMeasurement);
                    }
                    base.InvokeDownloadCompleted(measurementType, successful, audioList);
                    return;
                }
                if (measurementType == "TimeHistory" & successful && measurements.Count > 0)
                {                    
                    var thList = new List<Measurement>();
                    foreach (BasicMeasurement measurement in measurements)
                    {
                        if (measurement.TypeName != "TimeHistory") continue;
                        var name = (string)measurement.Get<BasicValue>("Name").Value;                        
                        var units = (string)measurement.Get<BasicValue>("Units").Value;
                        var startTime = (DateTime)measurement.Get<BasicValue>("StartTime").Value;
                        var endTime = (DateTime)measurement.Get<BasicValue>("EndTime").Value;
                        var storageRate = (float)measurement.Get<BasicValue>("StorageRate").Value;
                        var data = (byte[])measurement.Get<BasicValue>("Data").Value;

                        // Third-octave data is split into one measurement per band, named
                        // "name,band", with the band index matching its position in the band list.
                        if (measurement.ParameterData.Contains("thirdoctave"))
                        {
                            var bands = OctaveHelper.GetThirdOctaveBands();                            
                            int index = 0;
                            foreach (var band in bands)
                            {
                                var bytes = OctaveTHHelper.ReadLevels(index, data, measurement.ParameterData);
                                var newMeasurement = new TimeHistoryMeasurement(name + ',' + band, units, startTime, endTime, bytes, storageRate);
                                thList.Add(newMeasurement);
                                index++;
                            }
                        }
                        else
                        {
                            // The second argument is the sample interval in milliseconds. For
                            // example, a StorageRate of 10 per second gives 1000 / 10 = 100 ms.
                            var levels = Core.ConvertTimeHistoryData(data, measurement.ParameterData, startTime, 1000 / storageRate);
                            var newMeasurement = new TimeHistoryMeasurement(name, units, startTime, endTime, levels, storageRate);
                            thList.Add(newMeasurement);
                        }
                    }
                    base.InvokeDownloadCompleted(measurementType, successful, thList);
                    return;
                }
            }

            base.InvokeDownloadCompleted(measurementType, successful, measurements);
        }

        #region Special

        /// <summary>
        /// Gets the current settings of the TALNERIA.
        /// </summary>
        /// <returns>The settings.</returns>
        public Settings GetSettings()
        {
            // Validate we are interacting with the SLM
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            // Check we are not still initialising
            if (IsBusy)
                throw new BusyException();

            // Settings are read through the device file system, so an RS232 link cannot provide
            // them.
            if (connection.Type == "RS232")
            {
                throw new InvalidOperationException("Retrieving settings is not supported on RS232 connections.");
            }

            var settings = new SettingsTALNERIA(this);
            settings.Reload();
            return settings;
        }

        #endregion

        #endregion

        #region Public calibration methods

        public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            // No calibration available for the TALNERIA
        }

        #endregion

        #region Calibration methods for the instrument

        /// <summary>
        /// Check if calibration is supported.
        /// </summary>
        public override bool IsCalibrationSupported
        {
            get
            {
                // Calibration is not supported for the TALNERIA family
                return false;
            }
        }
        
        #endregion


        #region Live Data methods.  

        /// <summary>
		/// Start live data.
		/// </summary>
		/// <param name="types">The types of live data to start.</param>
        public override void StartLiveData(IList<String> types)
        {
            // Validate we are interacting with the instrument
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            if (IsUsingIcs)
            {
                // If using ics, we're done here...
                try
                {
                    // Over the server, the live-data types are only recorded as current once the
                    // call has been made without throwing, so the timer's restart resends the last
                    // accepted set.
                    icsCommand.StartLiveData(types);
                    currentLiveDataTypes = types;
                    liveEnabled = true;
                }
                catch (AggregateException)
                {
                }
                return;
            }

            // We will be receiving the data through a separate thread. 
            try
            {
                // The types are stored before sending, so the check timer will resend them even if
                // this send fails.
                currentLiveDataTypes = types;

                StringBuilder sb = new StringBuilder();

                sb.Append("LIVE START TIME");

                GetLiveDataString(types, sb);

                sb.Append("\r\n");

                connection.Send(sb.ToString());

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
        /// Fast live data is not supported by this instrument.
        /// </summary>
		/// <param name="types">The types of live data to start.</param>
        public override void StartFastLiveData(IList<String> types)
        {
        }

        public override void GetLiveDataNow(IList<string> types)
        {
            // Validate we are interacting with the instrument
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            // We will be receiving the data through a separate thread. 
            try
            {
                currentLiveDataTypes = types;

                StringBuilder sb = new StringBuilder();

                sb.Append("LIVE NOW TIME");

                GetLiveDataString(types, sb);

                sb.Append("\r\n");

                connection.Send(sb.ToString());
           
                liveEnabled = true;
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }
        }
        
        private void GetLiveDataString(IList<String> types, StringBuilder sb)
        {
            var octaveBands = OctaveHelper.GetOctaveBands();
            var thirdOctaveBands = OctaveHelper.GetThirdOctaveBands();

            foreach (string item in types)
            {
                sb.Append(" ");

                // Third-octave names ending in "Hz3" never match EndsWith("Hz"), so this branch
                // handles only octave bands and each band type has its own prefix.
                if (item.EndsWith("Hz"))
                {
                    // Band names are sent as "oct" or "3oct" plus their index in the band list;
                    // the moving-average display names map to leqt1 and leqt2, and any other name
                    // is sent unchanged.
                    var bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == item, octaveBands);
                    sb.Append("oct" + bandIndex);
                }
                else if (item.EndsWith("Hz3"))
                {
                    var bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == item, thirdOctaveBands);
                    sb.Append("3oct" + bandIndex);
                }
                else if (movingAverage != null && item == movingAverage.LeqT1DisplayName)
                {
                    sb.Append("leqt1");
                }
                else if (movingAverage != null && item == movingAverage.LeqT2DisplayName)
                {
                    sb.Append("leqt2");
                }
                else
                {
                    sb.Append(item);
                }
            }
        }

        /// <summary>
		/// Stop live data.
		/// </summary>
        public override void StopLiveData()
        {
            // Validate we are interacting with the instrument
            if (!IsConnected)
                throw new CommunicationException("Instrument not connected.");

            if (IsUsingIcs)
            {
                // If using ics, we're done here...
                try
                {
                    // Server errors are swallowed, and in that case liveEnabled stays true.
                    icsCommand.StopLiveData();
                    liveEnabled = false;
                }
                catch (AggregateException)
                {
                }
                catch (System.Reflection.TargetInvocationException)
                {
                }
                catch(System.InvalidOperationException)
                {
                }
                return;
            }

            // Send the command to stop live data
            try
            {
                connection.Send("LIVE STOP\r\n");

                liveEnabled = false;
            }
            catch (TimeoutException)
            {
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Stops fast live data.
        /// </summary>
        public override void StopFastLiveData()
        {
        }

        /// <summary>
        /// Gets the supported live data types for the connected instrument.
        /// </summary>
        public override IList<string> SupportedLiveDataTypes
        {
            get 
            {
                if(!IsConnected)
                    throw new CommunicationException("Instrument not connected.");

                return supportedLiveData;
            }
        }

        #endregion

        #region Audio methods

        public override void EnableLiveAudio(bool enabled)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetLiveAudio()
        {
            throw new NotSupportedException();
        }
        
        public override bool IsBusy
        {
            // IsBusy is only true while connected, so a stale busy flag does not block a new
            // connection.
            get { return IsConnected && isBusy; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Tell the instrument to reconnect its USB connection to the PC.
        /// </summary>
        public override void Reset()
        {
            try
            {
                // Reset instrument to force a reconnect...
                if (connection.Type == "USB-MSD")
                {
                    // Count how often the USB connection is reset
                    usbResetCount += 1;
                    // Nova instruments use their own settings stream
                    if (this is Nova)
                    {                        
                        // The reconnect command makes the device drop and re-attach its USB
                        // mass-storage connection; any failure is ignored, so callers get no
                        // indication whether it worked.
                        NovaSettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", CMD_DEVICE_USB_RECONNECT);
                    }
                    else
                    {                        
                        SettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", CMD_DEVICE_USB_RECONNECT);
                    }
                                        
                }

            }
            // ignore if we can't do it...
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
