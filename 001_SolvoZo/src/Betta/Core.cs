using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Betta
{
    /// <summary>
    /// The heart of the program, which the instruments, connections and windows are handed: the
    /// databases, the connected instruments, the plug-ins, the cloud account, the storage of
    /// downloaded measurements on their own thread, and the live listener through which windows
    /// follow that storage. The program's own core (GoldfishCore) fills in the rest.
    /// </summary>
    public class Core : IDisposable
    {
        /// <summary>The core that was made last; the parts that are handed no core use it.</summary>
        public static Core CurrentCore { get; private set; }

        protected DBConnection dataDBConn;
        protected DBConnection settingsDBConn;
        protected DBConnection auditStoreDBConn;

        protected PluginLoader plugins;
        protected List<SLM> connectedInstruments = new List<SLM>();
        protected List<RemoteInstrument> remoteInstruments = new List<RemoteInstrument>();
        protected List<string> linkedInstruments = new List<string>();
        /// <summary>The address where instruments of dynamic address are looked up.</summary>
        protected string optimusDynamicLookup;

        protected System.Timers.Timer instrumentSearchTimer;
        protected int instrumentSearchCount;

        /// <summary>The measurements of the download under way, and what each is stored as.</summary>
        protected List<Measurement> currentDownload = new List<Measurement>();
        protected Dictionary<int, int> currentDownloadIdList = new Dictionary<int, int>();
        protected Dictionary<int, string> currentDownloadExtraInfo = new Dictionary<int, string>();

        /// <summary>Batches of downloaded measurements waiting for the storage thread.</summary>
        protected Queue<IList<Measurement>> measurementStorageQueue = new Queue<IList<Measurement>>();

        private readonly List<LiveListener> liveListeners = new List<LiveListener>();
        private TcpListener liveListener;
        private Thread storageThread;
        private OptimusCloudAccount cloudAccount;

        public Core()
        {
            CurrentCore = this;
        }

        #region Properties

        /// <summary>The folder of the program's files and settings.</summary>
        public virtual string MainPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>The folder where audio files are stored.</summary>
        public virtual string AudioPath
        {
            get { return Path.Combine(MainPath, "Audio") + Path.DirectorySeparatorChar; }
        }

        /// <summary>The folder of the trigger templates.</summary>
        public virtual string TriggerPath
        {
            get { return Path.Combine(MainPath, "Templates") + Path.DirectorySeparatorChar; }
        }

        public virtual OptimusCloudAccount CloudAccount
        {
            get { return cloudAccount; }
            set { cloudAccount = value; }
        }

        /// <summary>What the user's licences open, e.g. "CAL" for the calendar of the timers.</summary>
        public virtual IList<string> Features
        {
            get { return CloudAccount != null && CloudAccount.IsValid && CloudAccount.LicensedModules != null ? CloudAccount.LicensedModules : new List<string>(); }
        }

        public PluginLoader Plugins
        {
            get { return plugins; }
        }

        public virtual SLM[] ConnectedInstrumentsList
        {
            get { return connectedInstruments.ToArray(); }
        }

        /// <summary>For each measurement of the current download, what it was stored as.</summary>
        public virtual Dictionary<int, string> CurrentDownloadExtraInfo
        {
            get { return currentDownloadExtraInfo; }
        }

        /// <summary>A new connection to the measurement database; the caller opens and disposes it.</summary>
        public DBConnection MainDatabase
        {
            get { return dataDBConn.Copy(); }
        }

        /// <summary>A new read-only connection to the measurement database.</summary>
        public DBConnection MainDatabaseReadOnly
        {
            get { return dataDBConn.Copy(true); }
        }

        /// <summary>A new connection to the settings database.</summary>
        public DBConnection SettingsDatabase
        {
            get { return settingsDBConn.Copy(); }
        }

        /// <summary>A new connection to the audit store database.</summary>
        public DBConnection AuditStoreDatabase
        {
            get { return auditStoreDBConn.Copy(); }
        }

        /// <summary>Whether levels are shown with two decimals instead of one.</summary>
        public bool Show2DecimalPlaces { get; set; }

        #endregion

        #region Start, pause, stop

        /// <summary>Starts the storage thread; the program's core loads its data after this.</summary>
        public virtual void Initialise()
        {
            storageThread = new Thread(RunStoreMeasurements);
            storageThread.Name = "Measurement Storage Thread";
            storageThread.IsBackground = true;
            storageThread.Start();
        }

        /// <summary>Drops the live clients while the databases are let go (sleep, database change); they register again.</summary>
        public virtual void Pause(bool sleep = false)
        {
            DisconnectLiveListeners();
        }

        public virtual void Restart()
        {
        }

        public virtual void PauseInstrumentSearch()
        {
            if (instrumentSearchTimer != null)
            {
                instrumentSearchTimer.Stop();
            }
        }

        public virtual void PauseInstrumentSearchAndClear()
        {
            PauseInstrumentSearch();
            connectedInstruments.Clear();
        }

        public virtual void RestartInstrumentSearch()
        {
            if (instrumentSearchTimer != null)
            {
                instrumentSearchTimer.Start();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (liveListener != null)
                {
                    liveListener.Stop();
                }
                DisconnectLiveListeners();
            }
        }

        #endregion

        #region Instruments and connections

        /// <summary>Disconnects every connected instrument.</summary>
        public virtual void Disconnect()
        {
            foreach (SLM instrument in connectedInstruments.ToList())
            {
                Disconnect(instrument);
            }
        }

        public virtual void Disconnect(SLM instrument, bool refreshRemote = true)
        {
            instrument.Disconnect();
            connectedInstruments.Remove(instrument);
        }

        /// <summary>Records an instrument the program has met; the program's core keeps the list.</summary>
        public virtual void AddInstrument(string serial, string type, string cpuId = null, bool register = false)
        {
        }

        /// <summary>
        /// The database ID of an instrument in the given database, adding the instrument when it
        /// is not there yet. knownId, when above 0, is returned as it is.
        /// </summary>
        public int AddInstrument(DBConnection connection, string serial, string typeName, string modelNumber, string name, string cpuId, int knownId)
        {
            if (knownId > 0)
            {
                return knownId;
            }
            connection.Open();
            try
            {
                DBCommand select = new DBCommand("SELECT ID FROM Instrument WHERE Serial = @Serial");
                select.AddParameter("@Serial", serial);
                using (DBReader reader = connection.ExecuteReader(select))
                {
                    if (reader.Read())
                    {
                        return reader.GetInt(0);
                    }
                }
                DBCommand insert = new DBCommand("INSERT INTO Instrument (IDChar, Name, Type, Serial) VALUES (@IDChar, @Name, @Type, @Serial)");
                insert.AddParameter("@IDChar", cpuId ?? "");
                insert.AddParameter("@Name", name ?? modelNumber ?? "");
                insert.AddParameter("@Type", typeName ?? "");
                insert.AddParameter("@Serial", serial);
                connection.Execute(insert);
                return connection.GetLastIdentifier();
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>Stores where an instrument (by database ID) was last found.</summary>
        public void UpdateLocation(DBConnection connection, int instrumentId, double latitude, double longitude)
        {
            connection.Open();
            try
            {
                DBCommand update = new DBCommand("UPDATE Instrument SET Latitude = @Latitude, Longitude = @Longitude WHERE ID = @ID");
                update.AddParameter("@Latitude", latitude);
                update.AddParameter("@Longitude", longitude);
                update.AddParameter("@ID", instrumentId);
                connection.Execute(update);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>The devices that a kind of connection (its Type, e.g. "RS232") can reach.</summary>
        public IList<ConnectionInfo> ConnectionListDevices(string connectionType)
        {
            Connection connection = plugins == null ? null : plugins.ConnectionPlugins.FirstOrDefault(x => x.Type == connectionType);
            return connection == null ? new List<ConnectionInfo>() : connection.ListDevices();
        }

        /// <summary>
        /// Asks the instrument directory (optimusDynamicLookup) where the given instruments are
        /// now: it is sent their serial numbers ("serials", comma separated) and answers with a
        /// JSON list of those it knows: serial, ipAddress, ipAddress2, port, authKey and
        /// lastUpdated (UTC). Nothing when the directory cannot be reached or is not set.
        /// </summary>
        protected IList<RemoteInstrument> ODLookup(IList<RemoteInstrument> instruments)
        {
            List<RemoteInstrument> found = new List<RemoteInstrument>();
            if (string.IsNullOrEmpty(optimusDynamicLookup) || instruments.Count == 0)
            {
                return found;
            }
            try
            {
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>() { { "serials", string.Join(",", instruments.Select(x => x.serial)) } });
                    System.Net.Http.HttpResponseMessage response = client.PostAsync(optimusDynamicLookup, form).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        return found;
                    }
                    foreach (Newtonsoft.Json.Linq.JToken item in Newtonsoft.Json.Linq.JArray.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()))
                    {
                        string serial = (string)item["serial"];
                        RemoteInstrument asked = instruments.FirstOrDefault(x => x.serial == serial);
                        if (asked == null)
                        {
                            continue;
                        }
                        RemoteInstrument instrument = new RemoteInstrument(serial, asked.cpuId);
                        instrument.type = asked.type;
                        instrument.ipAddress = (string)item["ipAddress"];
                        instrument.ipAddress2 = (string)item["ipAddress2"];
                        instrument.port = (int?)item["port"] ?? 0;
                        instrument.authKey = (string)item["authKey"];
                        instrument.LastUpdated = ((DateTime?)item["lastUpdated"] ?? DateTime.MinValue).ToLocalTime();
                        found.Add(instrument);
                    }
                }
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is Newtonsoft.Json.JsonException || ex is UriFormatException || ex is InvalidOperationException)
            {
            }
            return found;
        }

        /// <summary>
        /// The proof, for linking an instrument to a cloud account, that the user has the
        /// instrument at hand: its serial and processor id, hashed.
        /// </summary>
        public static string CreateIAuth(string serial, string cpuId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Converter.BytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes((serial ?? "") + ":" + (cpuId ?? ""))));
            }
        }

        #endregion

        #region Measurements

        /// <summary>Queues downloaded measurements for the storage thread.</summary>
        public virtual void StoreMeasurements(IList<Measurement> measurements)
        {
            lock (measurementStorageQueue)
            {
                measurementStorageQueue.Enqueue(measurements);
            }
        }

        public virtual void StoreFakeTimeHistory()
        {
        }

        public virtual void AddRecentlyImported(string programName, string fileName, IList<int> measurementIds)
        {
        }

        public virtual void UpdateMeasurementIndex(int instrument, string type, DateTime day)
        {
        }

        /// <summary>
        /// The storage thread: takes the queued batches one by one. This core keeps no
        /// measurement database of its own, so it lets them go; the program's core stores them.
        /// </summary>
        protected virtual void RunStoreMeasurements()
        {
            while (true)
            {
                lock (measurementStorageQueue)
                {
                    measurementStorageQueue.Clear();
                }
                Thread.Sleep(1000);
            }
        }

        public virtual IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase measurement, string type, out double sampleRate, IList<Marker> markers)
        {
            string parameterData;
            return GetTimeHistory(measurement, type, out sampleRate, markers, out parameterData);
        }

        public virtual IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase measurement, string type, out double sampleRate, IList<Marker> markers, out string parameterData)
        {
            sampleRate = 1;
            parameterData = "";
            return new List<Tuple<DateTime, IList<float>>>();
        }

        public virtual IList<string> GetAvailableTimeHistory(MeasurementBase measurement, out double sampleRate)
        {
            string leqt1, leqt2;
            return GetAvailableTimeHistory(measurement, out sampleRate, out leqt1, out leqt2);
        }

        public virtual IList<string> GetAvailableTimeHistory(MeasurementBase measurement, out double sampleRate, out string leqt1ParamData, out string leqt2ParamData)
        {
            sampleRate = 1;
            leqt1ParamData = null;
            leqt2ParamData = null;
            return new List<string>();
        }

        public virtual IList<string> GetAvailableOctaveTimeHistory(MeasurementBase measurement, out double sampleRate)
        {
            sampleRate = 1;
            return new List<string>();
        }

        public virtual IList<Tuple<DateTime, byte[]>> GetOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
        {
            sampleRate = 1;
            parameterData = "";
            return new List<Tuple<DateTime, byte[]>>();
        }

        public virtual IList<Tuple<DateTime, byte[]>> GetThirdOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
        {
            sampleRate = 1;
            parameterData = "";
            return new List<Tuple<DateTime, byte[]>>();
        }

        /// <summary>
        /// The levels of a stored time history. Its parameter data tells how they are kept: 16-bit
        /// values "ushort*N" (level * N) or "ushort[+O*N]" ((level + O) * N); without "NoOL" a
        /// level of 256 or more is an overloaded sample of (level - 256), for which an overload
        /// marker is added (when markers is given). Data marked "GZIP" is unpacked first.
        /// </summary>
        protected static void ConvertTimeHistoryData(byte[] data, string parameterData, IList<float> levels, IList<Marker> markers, DateTime startTime, double sampleRate)
        {
            parameterData = parameterData ?? "";
            if (parameterData.Contains("GZIP"))
            {
                using (MemoryStream unpacked = new MemoryStream())
                {
                    using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress))
                    {
                        gzip.CopyTo(unpacked);
                    }
                    data = unpacked.ToArray();
                }
            }

            double scale = 10;
            double offset = 0;
            foreach (string part in parameterData.Split(';'))
            {
                string format = part.Trim();
                if (format.StartsWith("ushort[+") && format.EndsWith("]"))
                {
                    string[] numbers = format.Substring(8, format.Length - 9).Split('*');
                    offset = double.Parse(numbers[0], Converter.INTERNAL_CULTURE);
                    scale = double.Parse(numbers[1], Converter.INTERNAL_CULTURE);
                }
                else if (format.StartsWith("ushort*"))
                {
                    scale = double.Parse(format.Substring(7), Converter.INTERNAL_CULTURE);
                }
            }
            bool overloadFlags = !parameterData.Contains("NoOL");

            Marker overload = null;
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                float level = (float)(BitConverter.ToUInt16(data, i) / scale - offset);
                DateTime time = Converter.AddSecondsAccurately(startTime, (i / 2) / sampleRate);
                if (overloadFlags && level >= 256)
                {
                    level -= 256;
                    if (overload == null)
                    {
                        overload = new Marker();
                        overload.Start = time;
                        overload.Name = "Overload";
                        overload.MarkerType = Marker.Type.Time;
                        overload.MarkerSubType = Marker.SubType.Overload;
                    }
                }
                else if (overload != null)
                {
                    overload.End = time;
                    markers?.Add(overload);
                    overload = null;
                }
                levels.Add(level);
            }
            if (overload != null)
            {
                overload.End = Converter.AddSecondsAccurately(startTime, (data.Length / 2) / sampleRate);
                markers?.Add(overload);
            }
        }

        /// <summary>
        /// The levels of a stored time history (see the other form), its overload flags taken
        /// off; intervalMs is the time between samples in milliseconds.
        /// </summary>
        public static float[] ConvertTimeHistoryData(byte[] data, string parameterData, DateTime startTime, double intervalMs)
        {
            List<float> levels = new List<float>();
            ConvertTimeHistoryData(data, parameterData, levels, null, startTime, 1000.0 / intervalMs);
            return levels.ToArray();
        }

        /// <summary>A level with the decimals the user chose (Show2DecimalPlaces).</summary>
        public string ShowDecimalPlaces(float value)
        {
            return value.ToString(Show2DecimalPlaces ? "0.00" : "0.0");
        }

        #endregion

        #region Cloud backups of instrument settings

        /// <summary>
        /// Keeps a copy of an instrument's settings block for the cloud sync to upload: a zip
        /// holding "setting", left as "&lt;account&gt;_&lt;serial&gt;_&lt;time&gt;.instset" in the upload folder.
        /// Nothing is kept without a cloud account.
        /// </summary>
        public void CloudBackupSettings(string serialNumber, byte[] settingsData)
        {
            if (CloudAccount == null || !CloudAccount.IsValid)
            {
                return;
            }
            Directory.CreateDirectory(SMS.Const.TEMP_PATH);
            string file = SMS.Const.TEMP_PATH + CloudAccount.Id + "_" + serialNumber + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".instset";
            using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(File.Create(file), System.IO.Compression.ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("setting").Open())
            {
                entry.Write(settingsData, 0, settingsData.Length);
            }
        }

        /// <summary>The times of the backups of an instrument's settings in a month.</summary>
        public IList<DateTime> ListCloudBackupSettings(string serialNumber, int year, int month)
        {
            if (CloudAccount == null || !CloudAccount.IsValid)
            {
                return new List<DateTime>();
            }
            string prefix = serialNumber + "/" + year.ToString("0000") + month.ToString("00");
            return OptimusCloud.ListFiles<CloudStorageItem>(CloudAccount, OptimusCloud.FileType.Settings, prefix)
                .Select(x => BackupTime(x.Name))
                .Where(x => x != null)
                .Select(x => x.Value)
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>Downloads one backup of an instrument's settings and gives the path of its zip.</summary>
        public string GetCloudBackupSettings(string serialNumber, DateTime time)
        {
            CloudStorageItem item = new CloudStorageItem(Path.GetTempFileName(), serialNumber + "/" + time.ToString("yyyyMMddHHmmss") + ".zip", OptimusCloud.FileType.Settings);
            bool downloaded = OptimusCloud.DownloadFile(CloudAccount, item).GetAwaiter().GetResult();
            if (!downloaded)
            {
                throw new IOException("Unable to download the settings backup " + item.Name);
            }
            return item.LocalFile;
        }

        private static DateTime? BackupTime(string name)
        {
            DateTime time;
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(name), "yyyyMMddHHmmss", Converter.INTERNAL_CULTURE, System.Globalization.DateTimeStyles.None, out time))
            {
                return time;
            }
            return null;
        }

        #endregion

        #region Live listener

        /// <summary>
        /// Accepts the live clients of the program's windows on the given end point (an
        /// IPEndPoint) until the core is disposed. Each client first registers what it wants
        /// (a LiveRegisterPacket line); those registered for Storage are sent the storage status.
        /// </summary>
        protected void LiveListenThread(object endPoint)
        {
            try
            {
                liveListener = new TcpListener((IPEndPoint)endPoint);
                liveListener.Start();
                while (true)
                {
                    TcpClient client = liveListener.AcceptTcpClient();
                    Thread registration = new Thread(() => Register(client));
                    registration.IsBackground = true;
                    registration.Name = "Live client registration";
                    registration.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped by Dispose, or the port is taken: no live clients then.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Register(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                LiveRegisterPacket packet = LiveRegisterPacket.Parse(reader.ReadLine() ?? "");
                if (packet == null)
                {
                    client.Close();
                    return;
                }
                lock (liveListeners)
                {
                    liveListeners.Add(new LiveListener() { Client = client, Registration = packet });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                client.Close();
            }
        }

        /// <summary>Tells the live clients registered for Storage (the Download window) or AudioOnly (PartialDownload) how the storage goes (progress in %, -1 when unknown).</summary>
        protected void InvokeStorageStatusChanged(string status, float progress)
        {
            byte[] line = Encoding.UTF8.GetBytes(new LiveStorageStatusPacket(status, progress).ToLine() + "\n");
            lock (liveListeners)
            {
                foreach (LiveListener listener in liveListeners.ToList())
                {
                    if (!listener.Registration.Types.Contains(LiveRegisterPacket.RegistrationType.Storage) && !listener.Registration.Types.Contains(LiveRegisterPacket.RegistrationType.AudioOnly))
                    {
                        continue;
                    }
                    try
                    {
                        listener.Client.GetStream().Write(line, 0, line.Length);
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        listener.Client.Close();
                        liveListeners.Remove(listener);
                    }
                }
            }
        }

        private void DisconnectLiveListeners()
        {
            lock (liveListeners)
            {
                foreach (LiveListener listener in liveListeners)
                {
                    listener.Client.Close();
                }
                liveListeners.Clear();
            }
        }

        private class LiveListener
        {
            public TcpClient Client;
            public LiveRegisterPacket Registration;
        }

        #endregion
    }
}
