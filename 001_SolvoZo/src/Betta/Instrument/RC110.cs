/*
 * Drives a doseBadge reader over a USB-FTDI serial link. Commands of the form "[000" plus a
 * two-letter code and a newline are sent, and replies arrive asynchronously through the
 * connection's DataReceived event. ProcessData splits each reply into lines and sends each line by
 * its "[0000XX" prefix into shared fields, which request methods poll with Thread.Sleep until a
 * value appears or a wait runs out. Connect must run first: it subscribes ProcessData, runs
 * GetConfiguration and starts the connection monitor thread. A download sets downloadInProgress,
 * so every incoming line goes to a temporary file until a "stopping" line arrives; the file is
 * then parsed into measurements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data.ImportExport;
using SolvoZo.Goldfish.Languages;

/**
 * This class defines the RC110 reader and all the commands
 * that the instrument will accept. This class acts as a middleman between the
 * reader and the software that runs it.
 */
namespace SolvoZo.Betta.Instrument {
	partial class RC110 : SLM {
		private const string LOGGER_CATEGORY_ERROR = "Error.Reader";
		/// <summary>
		/// A one-character string holding the escape character, sent on its own before the ID
		/// request in GetConfiguration.
		/// </summary>
		private static readonly string ESC = new string(new char[] { (char)0x1B });
	
		private string statusMessage;
		private string subType;
		private string serialNumber;
		/// <summary>
		/// Null means no clock reply has been handled yet; ClockWait polls this until the receive
		/// handler sets it.
		/// </summary>
		private DateTime? currentTime = null;
		private string firmwareVersion;
		/// <summary>
		/// While true, ProcessData sends every incoming line to StoreDownload instead of parsing it
		/// as a reply.
		/// </summary>
		private bool downloadInProgress;
		/// <summary>
		/// -1 means the NM count reply has not arrived yet. It is also the divisor for download
		/// progress.
		/// </summary>
		private int measurementCount;
		/// <summary>
		/// Holds the TimeHistory and THAudioMarker records from the last download.
		/// </summary>
		private Measurement[] timeHistory = null;
		/// <summary>
		/// Set only by an EE reply that is not BUSY; WriteMemory reads it after a fixed wait.
		/// </summary>
		private bool writeMemoryOK;
		private System.Threading.Thread checkConnectionThread;
		/// <summary>
		/// Clearing this lets the CheckConnection loop end after its next one-second sleep.
		/// </summary>
		private bool checkConnection;
		/// <summary>
		/// Set when the ID reply contains BUSY; GetConfiguration then disconnects the instrument.
		/// </summary>
		private bool IDerror = false;
		private string memory;
		/// <summary>
		/// True while ReadMemory waits; any DM reply clears it.
		/// </summary>
		private bool gettingMemory;
		private StreamWriter downloadFile;

		public RC110() : this(null, null) { }
		/// <summary>
		/// The "USB-FTDI" connection type set here is also the one ListInstruments and
		/// CheckConnection check for.
		/// </summary>
		public RC110(Connection conn, SolvoZo.Betta.Core core): base(conn,core) {
			type = "RC:110";
			supportedMeasurementTypes = new string[] { "Measurement", "TimeHistory" };
			supportedConnectionTypes = new string[] { "USB-FTDI" };
		}

		public override InstrumentBase Create(Connection conn, SolvoZo.Betta.Core core) {
			return new RC110(conn, core);
		}

		/// <summary>
		/// The handler is subscribed before GetConfiguration because that method relies on the ID
		/// reply being handled during its sleeps. Without it, the model, serial and firmware fields
		/// would stay null.
		/// </summary>
		public override void Connect() {
			base.Connect();
			this.connection.DataReceived += this.ProcessData;
			this.GetConfiguration();
			checkConnectionThread = new Thread(CheckConnection);
			checkConnectionThread.Name = "RC110 check connection thread";
			checkConnection = true;
			checkConnectionThread.Start();
		}

		/// <summary>
		/// Clearing checkConnection stops the monitor thread within about a second, and
		/// unsubscribing stops further replies from changing state.
		/// </summary>
		public override void Disconnect() {
			base.Disconnect();
			this.checkConnection = false;
			this.connection.DataReceived -= this.ProcessData;
		}

		public override void ForceReset() {
		}

		/// <summary>
		/// currentTime is cleared before sending so a value from an earlier reply can't be
		/// returned. A send failure is swallowed, so the call falls through to the ClockWait
		/// timeout.
		/// </summary>
		public override DateTime GetClock() {
			this.currentTime = null;
			try {
				this.connection.Send("[000CR\n");
			} catch (Communication.CommunicationException) { }
			return this.ClockWait();
		}

		/// <summary>
		/// Polls every 100 ms for up to 10000 ms, which is 100 checks. A timeout returns new
		/// DateTime(), the same value as DateTime.MinValue, so a timeout and a clock reply that
		/// failed to parse look the same to the caller.
		/// </summary>
		private DateTime ClockWait() {
			int count = 0;
			while (!this.currentTime.HasValue) {
				Thread.Sleep(100);
				count += 100;
				if (count >= 10000) {
					break;
				}
			}
			if (this.currentTime.HasValue) {
				return this.currentTime.Value;
			} else {
				return new DateTime();
			}
		}

		/// <summary>
		/// The time is packed as seconds, minutes, hours, a literal "00", day, month and two-digit
		/// year, each two digits. The CS "OK" reply makes ProcessData send a CR request, so the
		/// value returned is the clock read back after setting.
		/// </summary>
		public override DateTime SetClock(DateTime time) {
			this.currentTime = null;
			try {
				this.connection.Send("[000CS" + time.ToString("ssmmHH00ddMMyy") + "\n");
			} catch (Communication.CommunicationException) { }
			return this.ClockWait();
		}

		public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType) { }

		public override void StartLiveData(IList<string> types) {
		}

		public override void StartFastLiveData(IList<string> types) { }

		public override void GetLiveDataNow(IList<string> types) { }

		public override void StopLiveData() {
		}

		public override void StopFastLiveData() { }

		public override IList<string> SupportedLiveDataTypes {
			get {
				return new string[0];
			}
		}

		public override void Reset() { }

		public override void Restart() { }

		public override string[] GetCurrentAlarms() {
			throw new NotImplementedException();
		}

		public override bool Compatible(string response) {
			return false;
		}

		public override string GetSettings(string name) {
			return "";
		}

		public override void SetSettings(string name, string settings) { }

		public override object CustomCommand(string name, params object[] arg) {
			return null;


		}

		/// <summary>
		/// ListInstruments passes each found device through this before creating its connection, so
		/// every listed reader uses 38400 baud.
		/// </summary>
		public override ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info) {
			info.BaudRate = 38400;
			return info;
		}

		public override void GetMeasurements(DateTime from, DateTime to, string type) { //not used in RC110
			throw new NotImplementedException();
		}

		public override void EnableLiveAudio(bool enabled) {
			throw new NotSupportedException();
		}

		public override byte[] GetLiveAudio() {
			throw new NotSupportedException();
		}

		public override string StatusMessage {
			get {
				return statusMessage;
			}
		}

		public override IList<AcousticValue> LiveData {
			get {
				throw new NotSupportedException();
			}
		}

		public override IList<AcousticValue> FastLiveData {
			get {
				return new AcousticValue[0];
			}
		}

		public override int UniqueIdentifier {
			get {
				return 0;
			}
			set {
			}
		}

		/// <summary>
		/// Joins serial and model, e.g. serial "1234" and model "Model 22-R" give "1234, Model
		/// 22-R"; before the identity reply the model part is empty.
		/// </summary>
		public override string Name {
			get {
				return this.SerialNumber + ", " + this.ModelNumber;
			}
		}

		public override Tuple<string, string> LastUserCalibration {
			get {
				return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
			}
		}

		public override Tuple<string, string> PreamplifierDetails {
			get {
				return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
			}
		}

		public override Tuple<string, string> MicrophoneDetails {
			get {
				return new Tuple<string, string>(Language.NotApplicable, Language.NotApplicable);
			}
		}

		public override string ModelNumber {
			get { return this.subType; }
		}

		/// <summary>
		/// Returns an empty string until a "[0000^G" reply has set the serial number.
		/// </summary>
		public override string SerialNumber {
			get {
				if (this.serialNumber == null) {
					return "";
				} else {
					return this.serialNumber.Trim();
				}
			}
		}

		/// <summary>
		/// Uses the third field of the ID reply. Before that reply it returns version 0.0.
		/// </summary>
		public override Version FirmwareVersion {
			get {
				if (this.firmwareVersion != null) {
					return new Version(this.firmwareVersion);
				} else {
					return new Version();
				}
			}
		}

		public override bool FirstRun {
			get {
				return false;
			}
		}

		public override bool SoftwareUpdateRequired {
			get {
				return false;
			}
		}

		public override string CachePath {
			get {
				return null;
			}
			set {

			}
		}

		public override bool IsCalibrationSupported {
			get {
				return false;
			}
		}

		public override float RunDuration {
			get {
				return 0f; // not supported
			}
		}

		public override void CancelCommand() { }

		protected override void CleanUp() { }


		public override PeripheralStatus GetPeripheralStatus() {
			return new PeripheralStatus();
		}

		/// <summary>
		/// The command carries the start and end addresses as four uppercase hex digits each; e.g.
		/// start 16 and length 32 send "[000DM00100030".
		/// </summary>
		public override string ReadMemory(int startAddress, int length) {
			gettingMemory = true;
			memory = "";
			this.connection.Send("[000DM" + startAddress.ToString("X4") + (startAddress + length).ToString("X4") + "\n");
			// This waits for up to 10 s. Only a DM reply clears gettingMemory, and that happens
			// whether the reply is BUSY or not. A BUSY reply or a timeout returns the empty string.
			int count = 0;
			while (gettingMemory) {
				Thread.Sleep(100);
				count += 100;
				if (count >= 10000) {
					break;
				}
			}
			return memory;
		}

		/// <summary>
		/// This uses a fixed one-second wait rather than polling, so it returns true only if an EE
		/// reply of "OK" arrived within that second.
		/// </summary>
		public override bool WriteMemory(int startAddress, string data) {
			writeMemoryOK = false;
			this.connection.Send("[000EE00" + startAddress.ToString("X4") + data + "\n");
			Thread.Sleep(1000);
			return writeMemoryOK;
		}

		/// <summary>
		/// Only USB-FTDI plugins are searched, and a device must match one of the three names
		/// exactly. A plugin whose ListDevices throws NotSupportedException is skipped. Each match
		/// becomes a new, unconnected RC110 wrapping its own connection.
		/// </summary>
		public override IList<SLM> ListInstruments(SolvoZo.Betta.Core core, IList<Connection> connectionPlugins) {
			string[] supportedTypes = {"Pulsar 22-R doseBadge Reader",
										"Pulsar 22-RTH doseBadge Reader",
										"doseBadge Reader"};
			List<SLM> instruments = new List<SLM>();
			foreach (Connection plugin in connectionPlugins) {
				if (plugin.Type == "USB-FTDI") {
					try {
						foreach (SolvoZo.Betta.Communication.ConnectionInfo info in plugin.ListDevices()) {
							if (info is null == false && supportedTypes.Contains(info.DeviceName)) {
								instruments.Add(this.Create(plugin.Create(this.CustomiseConnectionInfo(info)), core) as SLM);
							}
						}
					} catch (NotSupportedException) { }
				}
			}
			return instruments;
		}

		/// <summary>
		/// CM and KY replies are ignored by ProcessData, so the result is true whatever the reader
		/// answers.
		/// </summary>
		public override bool ClearMemory() {
			this.connection.Send("[000CM\n");
			Thread.Sleep(1000);
			this.connection.Send("[000KY04\n");
			Thread.Sleep(1000);
			return true;
		}

		/// <summary>
		/// Returns at once. The result is reported later, from a thread-pool thread, through
		/// InvokeDownloadCompleted.
		/// </summary>
		public override void ListMeasurements() {
			ThreadPool.QueueUserWorkItem(delegate (Object c) {
				this.DownloadMeasurements();
				return;
			});

		}

		public override void ListMoreMeasurements() {
			throw new NotSupportedException();
		}

		public override void GetCurrentMeasurement() {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Runs in several steps: it asks for the record count, streams the log into a temporary
		/// file through StoreDownload, then parses and sorts the records. Each exit path reports
		/// through InvokeDownloadCompleted.
		/// </summary>
		private void DownloadMeasurements() {
			this.timeHistory = null;
			this.measurementCount = -1;
			string tempDownloadFile = DBLink.CACHE_PATH + "downloaded.dat";
			Directory.CreateDirectory(DBLink.CACHE_PATH);
			try {
				File.Delete(tempDownloadFile);
			} catch (IOException ex) {
				SMS.Error.Logger.Warning(ex, "RC110.Exception", "cannot delete old files", null);
				this.InvokeDownloadCompleted("Measurement", false, null);
				return;
			}
			this.connection.Send("[000NM\n");

			// Waits until an NM reply sets the count; a BUSY reply sets it to 0, which ends the
			// download with an empty list.
			while (this.measurementCount == -1) {
				Thread.Sleep(100);
			}
			if (this.measurementCount == 0) {
				this.InvokeDownloadCompleted("Measurement", true, new Measurement[0]);
				return;
			}
			// The file must be open before downloadInProgress is set, because from then on
			// StoreDownload writes every incoming line to it.
			this.downloadFile = new StreamWriter(tempDownloadFile);
			this.downloadInProgress = true;
			try {
				this.connection.Send("[000LG\n");
			} catch {
				// Clears the flag so later replies are parsed normally again, then closes the file
				// before rethrowing.
				this.downloadInProgress = false;
				this.downloadFile.Close();
				throw;
			}
			// Ends when StoreDownload receives the "stopping" line and clears the flag.
			while (this.downloadInProgress) {
				Thread.Sleep(1000);
			}
			this.statusMessage = Language.FetchingMeasurementList_;
			this.InvokeDownloadProgress("Measurement", DownloadStatus.DOWNLOADING);
			IList<Measurement> ml = this.ReaderFileTodBMeasurements((GoldfishCore)core, tempDownloadFile);
			File.Delete(tempDownloadFile);
			List<Measurement> Measurements = new List<Measurement>();
			List<Measurement> Markers = new List<Measurement>();
			if (ml == null) {
				this.InvokeDownloadCompleted("Measurement", true, new Measurement[0]);
				return;
			}
			// Calibration and Measurement records are returned. TimeHistory and THAudioMarker
			// records go to timeHistory, and any other type is dropped.
			foreach (Measurement m in ml) {
				if (m.TypeName == "Calibration" || m.TypeName == "Measurement") {
					Measurements.Add(m);
				} else if (m.TypeName == "TimeHistory" || m.TypeName == "THAudioMarker") {
					Markers.Add(m);
				}
			}
			Measurement[] retval = new Measurement[Measurements.Count];
			Measurements.CopyTo(retval, 0);
			timeHistory = new Measurement[Markers.Count];
			Markers.CopyTo(timeHistory);
			this.statusMessage = "Done";
			this.InvokeDownloadCompleted("Measurement", true, retval);
		}

		/// <summary>
		/// Splits the settings on ':' and spaces, dropping empty pieces. Field 0 is the criterion
		/// level, 1 the criterion time, 2 the threshold, 5 the exchange rate and 6 the
		/// time-weighting enum name, with parentheses removed from the last two. An unrecognised
		/// exchange rate keeps the value from the ISO_LAEQ base. A FormatException or
		/// ArgumentException returns ISO_LAEQ itself.
		/// </summary>
		private static SolvoZo.Betta.Data.Calculation.Integrator GetIntegratorObject(string settings) {
			try {
				SolvoZo.Betta.Data.Calculation.Integrator integrator = new SolvoZo.Betta.Data.Calculation.Integrator(SolvoZo.Betta.Data.Calculation.Integrator.ISO_LAEQ);
				integrator.name = "Unknown";
				string[] parts = settings.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				integrator.criterionLevel = float.Parse(parts[0], SolvoZo.Betta.Extra.Converter.INTERNAL_CULTURE);
				integrator.criterionTime = int.Parse(parts[1], SolvoZo.Betta.Extra.Converter.INTERNAL_CULTURE);
				integrator.threshold = float.Parse(parts[2], SolvoZo.Betta.Extra.Converter.INTERNAL_CULTURE);
				string exchangeRate = parts[5].Replace("(", "").Replace(")", "");
				if (exchangeRate == "Q=3" || exchangeRate == "Q3") {
					integrator.exchangeRate = SolvoZo.Betta.Data.Calculation.ExchangeRate.Three_dB;
				} else if (exchangeRate == "Q=4" || exchangeRate == "Q4") {
					integrator.exchangeRate = SolvoZo.Betta.Data.Calculation.ExchangeRate.Four_dB;
				} else if (exchangeRate == "Q=5" || exchangeRate == "Q5") {
					integrator.exchangeRate = SolvoZo.Betta.Data.Calculation.ExchangeRate.Five_dB;
				}
				string timeWeight = parts[6].Replace("(", "").Replace(")", "");
				integrator.timeWeighting = (SolvoZo.Betta.Data.Calculation.TimeWeighting)Enum.Parse(typeof(SolvoZo.Betta.Data.Calculation.TimeWeighting), timeWeight);
				SolvoZo.Betta.Data.Calculation.Integrator.CheckPredefinedIntegrators(integrator);
				return integrator;
			} catch (FormatException) {
			} catch (ArgumentException) {
			}
			return SolvoZo.Betta.Data.Calculation.Integrator.ISO_LAEQ;//if parsing fails, default to ISO standard level range
		}

		/// <summary>
		/// Distinct keeps the first record of each group the marker comparer treats as equal, in
		/// the original order.
		/// </summary>
		private static List<Measurement> RemoveDuplicateMarkers(List<Measurement> THandMarkers) {
			SolvoZo.Goldfish.Data.ImportExport.DBLink.MarkerDuplicateComparer mc = new SolvoZo.Goldfish.Data.ImportExport.DBLink.MarkerDuplicateComparer();
			return THandMarkers.Distinct(mc).ToList();
		}

		/// <summary>
		/// The "stopping" line is not written to the file. A line such as "#25: ..." is taken as
		/// record offset 25; with 200 records it reports 12.5 percent. An unparsable offset counts
		/// as 0.
		/// </summary>
		private void StoreDownload(string data) {
			if (data == "stopping") {
				this.downloadFile.Close();
				this.downloadFile.Dispose();
				this.downloadInProgress = false;
				return;
			} else {
				this.downloadFile.WriteLine(data);
				if (data.StartsWith("#")) {
					int offset = 0;
					int.TryParse(data.Substring(1, data.IndexOf(": ") - 1), out offset);
					this.statusMessage = "FetchingMeasurementListPercent;" + Math.Round(offset / (float)this.measurementCount * 100, 1).ToString("0.0");
					this.InvokeDownloadProgress("Measurement", DownloadStatus.DOWNLOADING, offset / (float)this.measurementCount * 100);
				}
			}
		}

		public override void GetMeasurements(int measurementNumber, int[] subNumbers, string type) { //not used in RC110
		}

		public override bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type) { //not used in RC110
			throw new NotImplementedException();
		}


		public override bool IsRecordingData {
			get {
				return false;
			}
			set { }
		}

		public override bool IsMeasurementPaused {
			get {
				return false;
			}
			set {
				throw new NotImplementedException();
			}
		}

		public override bool IsRecordingAudio {
			get {
				return false;
			}
			set { }
		}

		public override void StartMeasurement() { }

		public override void StopMeasurement() { }

		public override bool CanControlMeasurement {
			get {
				return false;// not supported
			}
		}

		/// <summary>
		/// Both waits are fixed sleeps, so the ID reply must arrive within one second to count.
		/// Only a BUSY ID reply disconnects; otherwise the instrument is cached once model and
		/// serial are known.
		/// </summary>
		private void GetConfiguration() {
			this.statusMessage = Squid.Languages.Language.CheckingInstrumentConfiguration;
			this.InvokeStatusChanged(this);
			this.connection.Send(ESC);
			Thread.Sleep(500);
			IDerror = false;
			this.connection.Send("[000ID\n");
			Thread.Sleep(1000);
			if (IDerror) {
				core.Disconnect(this, true);
			} else {
				this.AddInstrumentToCache();
				this.statusMessage = SolvoZo.Squid.Languages.Language.Done;
				this.InvokeStatusChanged(this);
			}
		}

		private void AddInstrumentToCache() {
		// Model and serial come only from a "[0000^G" reply; until both are set, nothing is
		// cached.
		if (string.IsNullOrEmpty(this.SerialNumber) || string.IsNullOrEmpty(this.ModelNumber)) return;
		core.AddInstrument(this.SerialNumber, this.ModelNumber, null, false);
		}

		/// <summary>
		/// One received chunk may hold several lines. Splitting on both CR and LF leaves empty
		/// pieces for "\r\n", and these are skipped.
		/// </summary>
		private void ProcessData(SolvoZo.Betta.Communication.Connection sender) {
			while (sender.HasData) {
				foreach (string part in sender.GetData().Split(new char[] { '\r', '\n' })) {
					if (part.Length > 0) {
						this.ProcessData(part);
					}
				}
			}
		}

		/// <summary>
		/// The download check comes first, so during a download every line, even one that looks
		/// like a reply, goes to the file. Otherwise the payload begins at index 7, after the
		/// "[0000" prefix and the two-letter code.
		/// </summary>
		private void ProcessData(string data) {
			if (downloadInProgress) {
				StoreDownload(data);
				return;
			} if (data.StartsWith("[0000^G")) {
				// The first space-separated field is the model and the second is the serial.
				// "22-R" and "22-RTH" get a "Model " prefix.
				string[] info = data.Substring(7).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				this.subType = info[0];
				this.serialNumber = info[1];
				if (this.subType == "22-R") this.subType = "Model 22-R";
				else if (this.subType == "22-RTH") this.subType = "Model 22-RTH";

			} else if (data.StartsWith("[0000ID")) {
				if (data.IndexOf("BUSY") >= 0) {
					IDerror = true;
				} else {
					string[] info = data.Substring(7).Split(new char[] { ' ' });
					this.firmwareVersion = info[2];
				}
			} else if (data.StartsWith("[0000CR")) {
				try {
					if (data.IndexOf("BUSY") < 0) {
						// A BUSY reply leaves currentTime null, so ClockWait runs until its
						// timeout. A parse failure sets MinValue, so the wait ends at once.
						this.currentTime = DateTime.ParseExact(data.Substring(7), "ss mm HH 00 dd MM yy", SolvoZo.Betta.Extra.Converter.INTERNAL_CULTURE);
					}
				} catch (FormatException) {
					this.currentTime = DateTime.MinValue;
				}
			} else if (data.StartsWith("[0000CS")) {

				// Reads the clock back after a successful set, so the pending ClockWait in
				// SetClock gets a value.
				if (data.IndexOf("BUSY") < 0 && data.Substring(7) == "OK") {
					this.connection.Send("[000CR\n");
				}
			} else if (data.StartsWith("[0000DM")) {

				if (data.IndexOf("BUSY") < 0) {
					string result = data.Substring(7);
					// The first four hex digits echo the address; only the rest of the payload
					// becomes the returned memory.
					int address = int.Parse(result.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
					memory = result.Substring(4);
				}
				// Cleared for BUSY replies too, so ReadMemory stops waiting and returns the empty
				// string.
				this.gettingMemory = false;
			} else if (data.StartsWith("[0000EE")) {

				if (data.IndexOf("BUSY") < 0) {
					string result = data.Substring(7);
					this.writeMemoryOK = result == "OK";
				}
			} else if (data.StartsWith("[0000NM")) {
				if (data.IndexOf("BUSY") >= 0) {
					this.measurementCount = 0;
				} else {
					this.measurementCount = int.Parse(data.Substring(7));
				}

			} else if (data.StartsWith("[0000CM")) {

			} else if (data.StartsWith("[0000KY")) {

			}
		}

		/// <summary>
		/// Checks once per second. A USB-FTDI connection that reports itself disconnected makes the
		/// core disconnect this instrument, and the loop keeps running until Disconnect clears
		/// checkConnection.
		/// </summary>
		public void CheckConnection() {
			while (this.checkConnection) {
				if (
					this.connection.Type == "USB-FTDI" &&
					this.connection.IsConnected == false &&
					core != null) {
					core.Disconnect(this, true);
				}
				Thread.Sleep(1000);
			}
		}

		public override string ToString() {
			return Name;
		}

		public override void GetPreviousMeasurement(string[] MeasurementValues) {
			throw new NotImplementedException();
		}
	}
}
