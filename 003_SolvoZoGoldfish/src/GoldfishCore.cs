/*
 * Sets up and reloads the application's core state: the audio and template folders, the settings
 * and audit-store databases, the data database, and in-memory lists of groups, people, places,
 * projects and instruments. The constructor prepares folders, connections and empty collections,
 * and Initialise must follow it to fill the caches, start a loopback listening thread, start a
 * five-second instrument search timer and restore cloud sync. The Reload overloads switch the data
 * connection, update databases, then reload the caches and reset instrument connections.
 * CheckDatabase classifies a file path as usable or not without changing the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.Timers;
using System.Net;
using System.IO;

using SolvoZo.Localisation;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;

using SolvoZo.SMS.Error;
using SolvoZo.Betta.Instrument;
using System.Net.Sockets;
using SolvoZo.Goldfish.Data;
using System.Threading;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Reflection;
using SolvoZo.Betta.Database;
using System.Windows.Documents;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
		private const string LOGGER_CATEGORY_ERROR = "Error.GoldfishCore";

		/// <summary>
		/// Selects the same seventeen columns in the same order as the other measurement queries,
		/// so rows from any of them can be read the same way; the LEFT JOIN keeps measurements that
		/// have no GroupLink row, with a null GroupID.
		/// </summary>
		private const string BASIC_MEASUREMENT_LOAD_QUERY = "SELECT ID, Name, StartTime, EndTime, Place, Person, Favourite, GroupID, Type, Project, Instrument, Notes, Instrument2, Not(VoiceTag IS NULL), SequenceNum, IntegrationDuration, LastModified FROM Measurement LEFT JOIN GroupLink ON Measurement.ID = GroupLink.Measurement";
        /// <summary>
        /// Column names are qualified with Measurement where the join could make them ambiguous.
        /// </summary>
        private const string UNGROUPED_MEASUREMENT_LOAD_QUERY = "SELECT Measurement.ID, Measurement.Name, StartTime, EndTime, Place, Person, Measurement.Favourite, GroupID, Type, Project, Instrument, Measurement.Notes, Instrument2, Not(VoiceTag IS NULL), SequenceNum, IntegrationDuration, LastModified FROM Measurement LEFT JOIN GroupLink ON Measurement.ID = GroupLink.Measurement";
        /// <summary>
        /// Puts a literal 0 in the GroupID position, so column positions still match the joined
        /// queries without a GroupLink join.
        /// </summary>
        private const string ALL_MEASUREMENT_LOAD_QUERY = "SELECT Measurement.ID, Measurement.Name, StartTime, EndTime, Place, Person, Measurement.Favourite, 0, Type, Project, Instrument, Measurement.Notes, Instrument2, Not(VoiceTag IS NULL), SequenceNum, IntegrationDuration, LastModified FROM Measurement";
        private const string BASIC_GROUP_LOAD_QUERY = "SELECT DISTINCT GroupID FROM GroupLink LEFT JOIN Measurement ON GroupLink.Measurement = Measurement.ID";
        /// <summary>
        /// Starts with AND so it can be appended after an existing WHERE; the NO_AND form below is
        /// for when it is the first condition.
        /// </summary>
        private const string DELETED_WHERE_BLOCK = " AND Deleted = FALSE";
        private const string DELETED_WHERE_BLOCK_NO_AND = " Deleted = FALSE";
        private const string STARTTIME_ORDERBY_BLOCK = " ORDER BY StartTime";
        private const string GROUPED_WHERE_BLOCK = " WHERE GroupID = @GroupID";
        /// <summary>
        /// COALESCE turns the null GroupID from an unmatched LEFT JOIN into 0, so measurements with
        /// no group link and those linked to group 0 both match.
        /// </summary>
        private const string UNGROUPED_WHERE_BLOCK = " WHERE COALESCE(GroupID, 0) = 0";

        /// <summary>
        /// Ends with a separator so that a plain substring test on a path tells whether the path
        /// lies inside the install folder.
        /// </summary>
        public static readonly string INSTALL_PATH = Path.GetDirectoryName(LocalisationHelper.GetLocalisedFile(System.Reflection.Assembly.GetEntryAssembly().Location)) + Path.DirectorySeparatorChar;

        public const string DATA_FILE_EXTENSION = "piapd";
        public const string TRANSFER_FILE_EXTENSION = "ampf";
        // Constants for data and other files
        public static readonly string MAIN_PATH = LocalisationHelper.GetLocalisedFile(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "PIAndA" + Path.DirectorySeparatorChar);
        public static readonly string DEFAULT_AUDIO_PATH = MAIN_PATH + "Audio" + Path.DirectorySeparatorChar;
        public const string DATA_FILE_NAME = "data." + DATA_FILE_EXTENSION;
        public const string SETTINGS_FILE_NAME = "settings.goldfish";
        public const string AUDITSTORE_FILE_NAME = "auditstore.goldfish";
        public static readonly string TRIGGER_TEMPLATE_PATH = MAIN_PATH + "Templates" + Path.DirectorySeparatorChar;
        public static readonly string USER_REPORTS_PATH = MAIN_PATH + "UserReports" + Path.DirectorySeparatorChar;

        public const float SPEAKER_CALIBRATION_LEVEL = 70;

        /// <summary>
        /// Creates nothing, so none of the folders, connections or collections set up by the other
        /// constructor exist.
        /// </summary>
        public GoldfishCore()
        {

        }

        // Constructor
        public GoldfishCore(Settings settings)
        {
            this.settings = settings;

            if (settings.AudioPath == null)
                settings.AudioPath = DEFAULT_AUDIO_PATH;
            // If the configured audio folder cannot be created, the default folder is used instead
            // and AudioPathFallback is set. If the default folder itself fails, the IOException is
            // swallowed and no fallback happens.
            try
            {
                System.IO.Directory.CreateDirectory(settings.AudioPath);
            }
            catch (IOException)
            {
                if (settings.AudioPath != DEFAULT_AUDIO_PATH)
                {
                    settings.AudioPath = DEFAULT_AUDIO_PATH;
                    AudioPathFallback = true;
                    System.IO.Directory.CreateDirectory(settings.AudioPath);
                }
            }

            if (settings.TriggerPath == null)
                settings.TriggerPath = TRIGGER_TEMPLATE_PATH;

            System.IO.Directory.CreateDirectory(settings.TriggerPath);

            // This built-in address is used unless the settings hold a non-empty one.
            this.optimusDynamicLookup = "http://lookup.instrument-directory.example/lookup1.php";
            if (settings.OptimusDynamicURL != null && settings.OptimusDynamicURL.Length > 0)
                this.optimusDynamicLookup = settings.OptimusDynamicURL;

            plugins = new GoldfishPluginLoader();
            plugins.Load();

            // Runs after the plugins load and before the settings and audit-store files are
            // opened.
            FindDatabase();

            string settingsDBPath = MAIN_PATH + SETTINGS_FILE_NAME;
            // On first run the settings database is copied from the localised file beside the
            // entry assembly; an existing copy is never overwritten.
            if (!System.IO.File.Exists(settingsDBPath))
                System.IO.File.Copy(LocalisationHelper.GetLocalisedFile(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + SETTINGS_FILE_NAME), settingsDBPath);
            this.settingsDBConn = new SolvoZo.Betta.Database.DBConnection(settingsDBPath);

            string auditStoreDBPath = MAIN_PATH + AUDITSTORE_FILE_NAME;
            // Unlike the settings file, the audit-store template path is not passed through the
            // localisation helper.
            if (!System.IO.File.Exists(auditStoreDBPath))
                System.IO.File.Copy(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + AUDITSTORE_FILE_NAME, auditStoreDBPath);

            this.auditStoreDBConn = new SolvoZo.Betta.Database.DBConnection(auditStoreDBPath, "<audit-store-password>", false);

            connectedInstruments = new List<SLM>();
            remoteInstruments = new List<RemoteInstrument>();
            linkedInstruments = new List<string>();

            groups = new List<GoldfishGroup>();
            measurements = new List<GoldfishMeasurement>();
            people = new List<Person>();
            places = new List<Place>();
            projects = new List<Project>();
            allInstruments = new Dictionary<string, GoldfishInstrument>();

            currentDownload = new List<Measurement>();
            currentDownloadIdList = new Dictionary<int, int>();
            currentDownloadExtraInfo = new Dictionary<int, string>();

            recentlyImportedMeasurements = new Dictionary<string, List<int>>();
        }

        public override void Initialise()
        {
            // The base initialisation runs first; the caches below then fill from the database
            // connection found in the constructor.
            base.Initialise();

            LoadGroups();
            LoadPeople();
            LoadPlaces();
            LoadProjects();
            LoadInstruments();

            // Live-Listen Thread
            Thread listen = new Thread(base.LiveListenThread);
            listen.Name = "Live Listening Thread";
            // Listens only on the loopback address, port 7010, on its own named thread.
            listen.Start(new IPEndPoint(IPAddress.Loopback, 7010));

            // Check every 5 seconds for instruments
            instrumentSearchTimer = new System.Timers.Timer(5000);

            instrumentSearchTimer.Elapsed += new System.Timers.ElapsedEventHandler(instrumentSearchTimer_Elapsed);
            instrumentSearchTimer.Start();

            // Cloud sync is created last, once the caches and the timer are in place; the account
            // the cloud settings saved is then restored, which starts it.
            cloudSync = new CloudSync(this);
            RestoreCloudAccount();
        }

		public void Reload()
		{
			// Measurements are cleared rather than reloaded here; ReloadInternal refills only
			// groups, people, places, projects and instruments.
			measurements.Clear();

			FindDatabase();
			// A null callback means the database update reports no progress.
			UpdateDatabases(null);

			ReloadInternal();
		}

		private void ReloadInternal()
		{
			LoadGroups();
			
			LoadPeople();
			LoadPlaces();
			LoadProjects();
			LoadInstruments();

			// Instruments are disconnected and searched for again after the caches reload, so
			// their state matches the newly loaded database.
			Disconnect();
			UpdateRemoteInstruments();
			ForceRemoteSearch();
		}

		public void Reload(int db, Action<bool, double, string> ReportProgress)
		{
			measurements.Clear();

			// The caller must pass a valid index into Databases; no range check is made here,
			// unlike CheckDatabase(int).
			currentDatabase = db;

			dataDBConn = new SolvoZo.Betta.Database.DBConnection(Databases[db].Path, false);
			UpdateDatabases(ReportProgress);


			ReloadInternal();

		}

		public void Reload(string db, Action<bool, double, string> ReportProgress)
		{
			// A missing file, or any path inside the install folder, is ignored: the method
			// returns before anything is cleared or changed.
			if ((!File.Exists(db)) || (db.Contains(INSTALL_PATH)))
				return;			

			measurements.Clear();

			// Set to -1, which is not an index into Databases, because this database was chosen by
			// path.
			currentDatabase = -1;

			dataDBConn = new SolvoZo.Betta.Database.DBConnection(db, false);
			UpdateDatabases(ReportProgress);

			ReloadInternal();

		}

		public DatabaseStatus CheckDatabase(int dbNum)
		{
			// For example, dbNum 3 with only three databases is out of range and gives Unknown,
			// not an exception.
			if ((dbNum < 0) || (dbNum >= Databases.Length))
				return DatabaseStatus.Unknown;

			return CheckDatabase(Databases[dbNum].Path);
		}

		public static DatabaseStatus CheckDatabase(string dbPath)
		{
			try
			{
				// Check whether the database file exists
				//
				try
				{
					// The checks run from cheapest to costliest, and the first failure decides the
					// result. For example, an empty "x.piapd" gives NotDatabase before any access
					// or open test.
					FileInfo checkFileInfo = new FileInfo(dbPath);

					if (!checkFileInfo.Exists)
						return DatabaseStatus.DoesNotExist;

					// I'm going to say that all trigger libraries aren't valid databases :)
					//
					if ((checkFileInfo.Length == 0) || (dbPath.Contains(INSTALL_PATH)) || 
	                    (Path.GetExtension(dbPath) != "." + DATA_FILE_EXTENSION))
						return DatabaseStatus.NotDatabase;

					// Check whether the database file is read/write
					//
					if (checkFileInfo.IsReadOnly)
						return DatabaseStatus.NoAccess;

					// The read-write open with shared access checks real permissions beyond the
					// read-only flag; the stream is closed at once.
					using (FileStream checkDataFile = checkFileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
					{
						if (!checkDataFile.CanRead || !checkDataFile.CanWrite)
							return DatabaseStatus.NoAccess;
					}
				}
				catch (System.Security.SecurityException)
				{
					return DatabaseStatus.NoAccess;
				}
				catch (UnauthorizedAccessException)
				{
					return DatabaseStatus.NoAccess;
				}

				// Check whether the database file can be opened
				//
				try
				{
					using (DBConnection db = new DBConnection(dbPath, false))
					{
						db.Open();
					}
				}
				catch (DBException checkException)
				{
					// The database layer's exception message picks the status: "PACK" means the
					// file needs updating, "NEWER" means it needs a downgrade, and any other
					// message means it is not a database.
					if (checkException.Message == "PACK")
						return DatabaseStatus.NeedsUpdate;
	                if (checkException.Message == "NEWER")
	                    return DatabaseStatus.NeedsPackDowngrade;
					return DatabaseStatus.NotDatabase;
				}

				return DatabaseStatus.OK;
			}
			catch (Exception unknownException)
			{
				// Any other failure, including one from the database-open step that is not a
				// DBException, is logged and reported as Unknown.
				Logger.Warning(unknownException, "GoldfishCore.Database.Warning", "Unknown error when trying to open database", dbPath);
			}

			return DatabaseStatus.Unknown;
		}

		/// <summary>
		/// Refreshes the caches without clearing measurements, changing the connection or touching
		/// instruments; with groupsOnly set, only the groups are reloaded.
		/// </summary>
		public void QuickReload(bool groupsOnly = false)
		{
			LoadGroups();
			if (!groupsOnly)
			{
				LoadPeople();
				LoadPlaces();
				LoadProjects();
				LoadInstruments();
			}
		}


		Settings settings;
        /// <summary>
        /// Holds the index into Databases of the open data database, or -1 when it was opened by
        /// path.
        /// </summary>
        int currentDatabase;
        List<SLM> fakeInstruments = new List<SLM>();

        // Cached measurements/groups/people/places/projects etc
        List<GoldfishGroup> groups;
        List<GoldfishMeasurement> measurements;
        List<Person> people;
        List<Place> places;
        List<Project> projects;
        Dictionary<string, GoldfishInstrument> allInstruments;

        /// <summary>
        /// Both stay null until they are set somewhere else, so readers must handle a missing
        /// value.
        /// </summary>
        float? speakerCalibration = null;
        int? audioDevice = null;
        CloudSync cloudSync;
		
        Dictionary<string, List<int>> recentlyImportedMeasurements;

        public static readonly DefenderResult A_WEIGHTING;
	}
}
