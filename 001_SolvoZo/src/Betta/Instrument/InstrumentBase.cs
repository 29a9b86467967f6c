using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Communication;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// An instrument the program talks to through a Connection. One instance of each instrument
    /// class is kept as a plug-in (made with no connection); Create makes the instance for a
    /// connection found. The type name ("CR:100", "CR:120" ...) and the measurement and connection
    /// types the instrument supports are set by the instrument class.
    /// </summary>
    public abstract class InstrumentBase
    {
        public delegate void CalibrationCompleteEventHandler(InstrumentBase sender, bool success, string status, float correction);

        public delegate void StatusChangedEventHandler(InstrumentBase sender);

        public delegate void ErrorEventHandler(InstrumentBase sender, string error);

        protected Connection connection;
        protected Core core;

        /// <summary>Type name of the instrument family, e.g. "CR:100".</summary>
        protected string type;
        protected IList<string> supportedMeasurementTypes = new string[0];
        protected IList<string> supportedConnectionTypes = new string[0];

        private DateTime busyUntil;

        /// <summary>Set while a calibration runs on the instrument.</summary>
        protected bool calibrating;

        protected InstrumentBase(Connection conn, Core core)
        {
            this.connection = conn;
            this.core = core;
        }

        /// <summary>
        /// Makes an instrument of this class for the connection.
        /// </summary>
        public abstract InstrumentBase Create(Connection conn, Core core);

        #region Events

        /// <summary>
        /// A calibration ended; status names the outcome ("Successful", "Failed" ...) and
        /// correction is the level correction it applied, in dB.
        /// </summary>
        public event CalibrationCompleteEventHandler CalibrationComplete;

        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// The instrument reported an error, named by a string key ("ConnectionError", "CalibrationError" ...).
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// The instrument was disconnected.
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// The user asked for the instrument's firmware to be updated.
        /// </summary>
        public event EventHandler FirmwareUpdate;

        protected void InvokeCalibrationComplete(InstrumentBase sender, bool success, string status, float correction)
        {
            CalibrationComplete?.Invoke(sender, success, status, correction);
        }

        protected void InvokeStatusChanged(InstrumentBase sender)
        {
            StatusChanged?.Invoke(sender);
        }

        protected void InvokeError(InstrumentBase sender, string error)
        {
            Error?.Invoke(sender, error);
        }

        public void InvokeFirmwareUpdate()
        {
            FirmwareUpdate?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Identity

        public Connection Connection
        {
            get { return connection; }
        }

        public string InstrumentTypeName
        {
            get { return type; }
        }

        /// <summary>
        /// Type of the connection the instrument is reached by ("USB-MSD", "TCP/IP" ...), null
        /// for a plug-in instance.
        /// </summary>
        public string ConnectionTypeName
        {
            get { return connection == null ? null : connection.Type; }
        }

        public IList<string> SupportedMeasurementTypes
        {
            get { return supportedMeasurementTypes; }
        }

        public IList<string> SupportedConnectionTypes
        {
            get { return supportedConnectionTypes; }
        }

        /// <summary>
        /// The device path of the USB device the instrument is connected through, which places it
        /// in a container's slot.
        /// </summary>
        public string HardwareAddress
        {
            get { return connection == null || connection.ConnectionInfo == null ? null : connection.ConnectionInfo.MacAddress; }
        }

        public abstract string Name { get; }

        public abstract string SerialNumber { get; }

        public abstract string ModelNumber { get; }

        public string SerialNumberAndModelNumber
        {
            get { return ModelNumber + " " + SerialNumber; }
        }

        public abstract Version FirmwareVersion { get; }

        /// <summary>
        /// Folder where files fetched from the instrument are kept.
        /// </summary>
        public abstract string CachePath { get; set; }

        public abstract string StatusMessage { get; }

        #endregion

        #region Connection

        public virtual bool IsConnected
        {
            get { return connection != null && connection.IsConnected; }
        }

        /// <summary>
        /// Opens the connection; throws CommunicationException when it cannot be opened.
        /// </summary>
        public virtual void Connect()
        {
            if (connection == null)
                throw new CommunicationException("No connection.");
            if (!connection.Connect())
                throw new CommunicationException("Connection error.");
        }

        /// <summary>
        /// Closes the connection and tells the listeners of Disconnected.
        /// </summary>
        public virtual void Disconnect()
        {
            if (connection != null)
                connection.Disconnect();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Seconds the instrument stays busy: set to the most its current job takes (0 when it is
        /// done); it counts down by itself.
        /// </summary>
        protected int busy
        {
            get
            {
                double seconds = (busyUntil - DateTime.Now).TotalSeconds;
                return seconds > 0 ? (int)Math.Ceiling(seconds) : 0;
            }
            set { busyUntil = DateTime.Now.AddSeconds(value); }
        }

        public virtual bool IsBusy
        {
            get { return busy > 0; }
        }

        /// <summary>
        /// Waits until the instrument is no longer busy, at most timeout milliseconds.
        /// </summary>
        public void BusyWait(int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (IsBusy && DateTime.Now < end)
                Thread.Sleep(50);
        }

        #endregion

        #region Settings and commands

        public abstract string GetSettings(string name);

        public abstract void SetSettings(string name, string settings);

        public abstract object CustomCommand(string name, params object[] arg);

        public abstract bool ClearMemory();

        public abstract void Restart();

        public abstract void Reset();

        public abstract PeripheralStatus GetPeripheralStatus();

        public virtual bool IsIdentifySupported
        {
            get { return false; }
        }

        /// <summary>
        /// Makes the instrument show itself (a light or a sound), where it can.
        /// </summary>
        public virtual void Identify()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Measuring

        /// <summary>
        /// Whether the instrument is measuring; setting it starts or stops the measurement.
        /// </summary>
        public virtual bool IsRecordingData
        {
            get { return false; }
            set
            {
                if (value)
                    StartMeasurement();
                else
                    StopMeasurement();
            }
        }

        public abstract void StartMeasurement();

        public abstract void StopMeasurement();

        #endregion

        #region Static helpers

        /// <summary>
        /// Whether an instrument found is one of those already connected: the same connection
        /// type reaching the same port, device or host, with the same serial number (USB devices
        /// of one model share their description).
        /// </summary>
        public static bool AlreadyConnected(InstrumentBase instrument, IEnumerable<InstrumentBase> connected)
        {
            if (instrument.connection == null || instrument.connection.ConnectionInfo == null)
                return false;

            ConnectionInfo info = instrument.connection.ConnectionInfo;
            foreach (InstrumentBase other in connected)
            {
                if (other.connection == null || other.connection.ConnectionInfo == null)
                    continue;

                ConnectionInfo otherInfo = other.connection.ConnectionInfo;
                if (other.connection.Type == instrument.connection.Type
                    && string.Equals(otherInfo.ToString(), info.ToString(), StringComparison.OrdinalIgnoreCase)
                    && otherInfo.PortNumber == info.PortNumber
                    && otherInfo.SerialNumber == info.SerialNumber)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A small picture of the instrument: the image named after its model ("CR:247" ->
        /// "cr247"), else the picture of all instruments.
        /// </summary>
        public static ImageSource GetPictureThumbnail(InstrumentBase instrument)
        {
            string name = "instruments";
            try
            {
                string model = instrument.ModelNumber;
                if (model != null && ImageManager.Exists(model.Replace(":", "").ToLowerInvariant()))
                    name = model.Replace(":", "").ToLowerInvariant();
            }
            catch (CommunicationException)
            {
            }
            return new BitmapImage(new Uri(ImageManager.GetPath(name)));
        }

        #endregion
    }
}
