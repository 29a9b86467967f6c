using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolvoZo.Betta.Communication;
using System.Globalization;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Ics.Data;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// A sound level meter: it measures, streams live values, keeps measurements that the
    /// program downloads, and is calibrated. The instrument classes (TALNERIA and its family,
    /// TELDAVIK, CR800C, RC110) fill in the talking to the instrument; this class keeps what is
    /// common: the download and live-data events, the live time history and the state the
    /// program sets on the instrument (noise system, location).
    /// </summary>
    public abstract class SLM : InstrumentBase
    {
        /// <summary>
        /// Live values received, by data type, oldest first, since the live time history was
        /// last cleared.
        /// </summary>
        protected readonly Dictionary<string, List<float>> liveTimeHistory = new Dictionary<string, List<float>>();

        /// <summary>
        /// How often a dropped link is tried again before the instrument gives up.
        /// </summary>
        protected int ReconnectionAttempts;

        private DBConnection database;

        protected SLM(Connection conn, Core core)
            : base(conn, core)
        {
        }

        /// <summary>
        /// A connection to the measurement database of the core, where the instrument registers
        /// itself; made when it is first wanted (null without a core).
        /// </summary>
        protected DBConnection dbConnection
        {
            get
            {
                if (database == null && core != null)
                    database = core.MainDatabase;
                return database;
            }
        }

        /// <summary>
        /// One value of a fixed-layout record the instrument sends as hexadecimal text: the
        /// element's characters from its start, as text, or as a number (the hexadecimal value
        /// times Scale plus Offset, a float).
        /// </summary>
        protected static object ExtractValue(InformationElement[] structure, int index, string data)
        {
            InformationElement element = structure[index];
            string text = data.Substring(element.Start, element.Length);
            if (element.ValueType == InformationElement.Type.String)
                return text;
            return long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture) * element.Scale + element.Offset;
        }

        /// <summary>
        /// Finds the instruments of this class on the given connection plug-ins, each made for its
        /// connection and not yet connected.
        /// </summary>
        public abstract IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins);

        /// <summary>
        /// Whether a device's answer to the identification query comes from this kind of instrument.
        /// </summary>
        public abstract bool Compatible(string response);

        /// <summary>
        /// Sets what this instrument needs on a connection found for it (baud rate ...).
        /// </summary>
        public abstract ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info);

        protected abstract void CleanUp();

        #region Events

        public event EventHandler<LiveDataEventArgs> LiveDataReceived;

        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// The state of the running measurement changed; the string names the state ("Busy",
        /// "MemoryFull", "MaxPause", "Error"), null when it is normal again.
        /// </summary>
        public event Action<SLM, string> MeasurementStatusChanged;

        protected void InvokeLiveDataReceived(DateTime time, IList<AcousticValue> data)
        {
            LiveDataReceived?.Invoke(this, new LiveDataEventArgs(time, data));
        }

        protected void InvokeDownloadProgress(string measurementType, DownloadStatus status)
        {
            DownloadProgressChanged?.Invoke(this, new DownloadProgressEventArgs(measurementType, status));
        }

        protected void InvokeDownloadProgress(string measurementType, DownloadStatus status, float progress)
        {
            DownloadProgressChanged?.Invoke(this, new DownloadProgressEventArgs(measurementType, status, progress));
        }

        protected virtual void InvokeDownloadCompleted(string measurementType, bool successful, IList<Measurement> measurements)
        {
            DownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs(measurementType, successful, measurements));
        }

        protected void InvokeMeasurementStatusChanged(string status)
        {
            MeasurementStatusChanged?.Invoke(this, status);
        }

        #endregion

        #region State set by the program

        /// <summary>
        /// The noise system the downloaded values are stored for.
        /// </summary>
        public NoiseSystem CurrentNoiseSystem { get; set; }

        /// <summary>
        /// Store the instrument's GPS position as its location.
        /// </summary>
        public bool AutoLocation { get; set; }

        /// <summary>
        /// Whether the instrument is reached through the cloud relay server rather than directly.
        /// </summary>
        public bool IsUsingIcs
        {
            get
            {
                return connection != null && connection.ConnectionInfo != null
                    && IcsHelper.IsUsingIcs(connection.ConnectionInfo.IPAddress);
            }
        }

        #endregion

        #region Instrument state

        /// <summary>
        /// Key the program keeps the instrument under (its database id).
        /// </summary>
        public abstract int UniqueIdentifier { get; set; }

        public abstract bool FirstRun { get; }

        public abstract bool SoftwareUpdateRequired { get; }

        /// <summary>
        /// Seconds the running measurement has gone for.
        /// </summary>
        public abstract float RunDuration { get; }

        public abstract bool IsMeasurementPaused { get; set; }

        public abstract bool IsRecordingAudio { get; set; }

        public virtual bool CanControlMeasurement
        {
            get { return true; }
        }

        /// <summary>Type and serial number of the preamplifier.</summary>
        public abstract Tuple<string, string> PreamplifierDetails { get; }

        /// <summary>Type and serial number of the microphone.</summary>
        public abstract Tuple<string, string> MicrophoneDetails { get; }

        /// <summary>Date and level of the last calibration by the user.</summary>
        public abstract Tuple<string, string> LastUserCalibration { get; }

        /// <summary>
        /// Where the instrument is, null where it does not know.
        /// </summary>
        public virtual GpsPosition Location
        {
            get { return null; }
        }

        public abstract DateTime GetClock();

        /// <summary>
        /// Sets the instrument's clock; returns the time it now has.
        /// </summary>
        public abstract DateTime SetClock(DateTime time);

        public virtual string[] GetCurrentAlarms()
        {
            return new string[0];
        }

        public abstract void ForceReset();

        /// <summary>
        /// Stops what the instrument is doing for the program (a download, a query).
        /// </summary>
        public abstract void CancelCommand();

        /// <summary>
        /// Takes up talking to the instrument again after StopCommunication.
        /// </summary>
        public virtual void StartCommunication()
        {
        }

        /// <summary>
        /// Stops talking to the instrument while something else (a firmware update) has it.
        /// </summary>
        public virtual void StopCommunication()
        {
        }

        public virtual string ReadMemory(int startAddress, int length)
        {
            throw new NotSupportedException();
        }

        public virtual bool WriteMemory(int startAddress, string data)
        {
            throw new NotSupportedException();
        }

        public virtual double Ping()
        {
            throw new NotSupportedException();
        }

        public virtual IList<string> GetApproval()
        {
            throw new NotSupportedException();
        }

        public virtual void UpdateApprovalTable(object approvalTable)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Records a firmware update in the instrument's own log, where it keeps one.
        /// </summary>
        public virtual void LogFirmwareUpdate(DateTime time, Version fromVersion, Version fromSharc, int fromBackup, int fromBootloader,
            Version toVersion, Version toSharc, int toBackup, int toBootloader,
            int countApplication, int countSharc, int countBackup, int countBootloader,
            FirmwareUploader uploader, FirmwareUpdateStatus status)
        {
        }

        #endregion

        #region Calibration

        public abstract bool IsCalibrationSupported { get; }

        /// <summary>
        /// Starts a calibration; CalibrationComplete tells how it ended.
        /// </summary>
        public abstract void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType);

        #endregion

        #region Live data

        public abstract IList<string> SupportedLiveDataTypes { get; }

        /// <summary>
        /// The live data type shown when nothing else is chosen: the first one supported.
        /// </summary>
        public virtual string DefaultLiveDataType
        {
            get { return SupportedLiveDataTypes == null ? null : SupportedLiveDataTypes.FirstOrDefault(); }
        }

        public abstract IList<AcousticValue> LiveData { get; }

        public abstract IList<AcousticValue> FastLiveData { get; }

        public abstract void StartLiveData(IList<string> types);

        public abstract void StopLiveData();

        public abstract void StartFastLiveData(IList<string> types);

        public abstract void StopFastLiveData();

        /// <summary>
        /// Asks for the current values of these types once.
        /// </summary>
        public abstract void GetLiveDataNow(IList<string> types);

        public abstract void EnableLiveAudio(bool enabled);

        /// <summary>
        /// The live audio received since the last call.
        /// </summary>
        public abstract byte[] GetLiveAudio();

        protected void ClearTimeHistory()
        {
            lock (liveTimeHistory)
                liveTimeHistory.Clear();
        }

        protected void AddTimeHistory(string name, float value)
        {
            lock (liveTimeHistory)
            {
                List<float> values;
                if (!liveTimeHistory.TryGetValue(name, out values))
                {
                    values = new List<float>();
                    liveTimeHistory.Add(name, values);
                }
                values.Add(value);
            }
        }

        #endregion

        #region Measurements

        /// <summary>
        /// Fetches the list of measurements on the instrument; DownloadCompleted delivers it.
        /// </summary>
        public abstract void ListMeasurements();

        /// <summary>
        /// Lists the measurements that these earlier downloads of the relay server hold.
        /// </summary>
        public virtual void ListMeasurements(IList<DownloadJob> jobs)
        {
            throw new NotSupportedException();
        }

        public abstract void ListMoreMeasurements();

        public abstract void GetCurrentMeasurement();

        public abstract void GetPreviousMeasurement(string[] measurementValues);

        public abstract bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type);

        public abstract void GetMeasurements(DateTime from, DateTime to, string type);

        public abstract void GetMeasurements(int measurementNumber, int[] subNumbers, string type);

        public virtual void GetMeasurements(int[] measurementNumbers, string type)
        {
            throw new NotSupportedException();
        }

        public virtual bool GetMeasurements(string type, string extra)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The downloads the relay server ran for this instrument lately.
        /// </summary>
        public virtual Task<IList<DownloadJobResult>> GetRecentDownloads()
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Two instruments are the same meter when their type and serial number match.
        /// </summary>
        public override bool Equals(object obj)
        {
            SLM other = obj as SLM;
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            try
            {
                return type == other.type && SerialNumber != null && SerialNumber == other.SerialNumber;
            }
            catch (CommunicationException)
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return type == null ? 0 : type.GetHashCode();
        }
    }

    /// <summary>
    /// Who or what put a firmware update on the instrument.
    /// </summary>
    public enum FirmwareUploader
    {
    }

    /// <summary>
    /// How a firmware update ended.
    /// </summary>
    public enum FirmwareUpdateStatus
    {
    }
}
