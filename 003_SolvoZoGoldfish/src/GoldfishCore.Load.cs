/*
 * Manages the core's database connections and periodic instrument search, and keeps in-memory
 * lists of instruments, groups, people, places and projects in step with the main database. Pause
 * stops the search timer under a lock and releases the settings, data and audit store connections.
 * Restart reopens the settings and audit store connections, calls Reload, and only then resumes
 * the timer. Each Load method clears its list, fills it through a read-only connection and sorts
 * it. The add, update and remove methods write through a writable connection and then adjust the
 * matching list; most of them swallow DBException and report failure through a false result or an
 * empty list.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace SolvoZo.Goldfish
{
	public partial class GoldfishCore : Core
	{
		#region Methods
		#region Pause/Restart
		/// <summary>
		/// Guards both instrumentSearchPaused and the timer's Start/Stop calls, so a pause
		/// requested while a search is running cannot be undone when the timer handler finishes.
		/// </summary>
		private readonly object instrumentSearchLock = new object();
		/// <summary>
		/// Checked by the timer handler before and after each search. Once it is set, a search
		/// already in progress ends without restarting the timer.
		/// </summary>
		private bool instrumentSearchPaused;

		public override void Pause(bool sleep = false)
		{
			base.Pause(sleep);

			lock (this.instrumentSearchLock)
			{
				this.instrumentSearchPaused = true;
				// The flag is set in the same locked block as Stop, so a tick that is already
				// inside its search sees the pause and leaves the timer stopped.
				this.instrumentSearchTimer.Stop();
			}

			if (settingsDBConn != null)
				settingsDBConn.Dispose();
			if (dataDBConn != null)
				dataDBConn.Dispose();
			if (auditStoreDBConn != null)
				auditStoreDBConn.Dispose();

			// The fields are set to null as well as disposed. FindDatabase tests dataDBConn for
			// null after its loop, so a disposed connection left in place would look like a
			// database that had been found.
			settingsDBConn = null;
			dataDBConn = null;
			auditStoreDBConn = null;

			DBConnection.ClearAllPools();
		}

		/// <summary>
		/// The data connection is not reopened here. The search timer resumes only after Reload has
		/// returned, so after a Pause no search tick runs while the reload is in progress.
		/// </summary>
		public override void Restart()
		{
			base.Restart();

			string settingsPath = MAIN_PATH + GoldfishCore.SETTINGS_FILE_NAME;
			this.settingsDBConn = new DBConnection(settingsPath);
			string auditStorePath = MAIN_PATH + GoldfishCore.AUDITSTORE_FILE_NAME;
			this.auditStoreDBConn = new DBConnection(auditStorePath, "<audit-store-password>", false);

			this.Reload();

			lock (this.instrumentSearchLock)
			{
				this.instrumentSearchPaused = false;
				this.instrumentSearchTimer.Start();
			}
		}

		/// <summary>
		/// The timer is stopped before the search starts so that ticks cannot overlap. The search
		/// itself runs outside the lock, so Pause and PauseInstrumentSearch are not kept waiting
		/// for it to finish.
		/// </summary>
		private void instrumentSearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			lock (this.instrumentSearchLock)
			{
				if (this.instrumentSearchPaused)
					return;
				this.instrumentSearchTimer.Stop();
			}
			this.GetAvailableInstruments();

			// The remote check runs on every fourth tick. With instrumentSearchCount at 0 it runs,
			// at 1, 2 and 3 it is skipped, and at 4 it runs again.
			if (this.instrumentSearchCount % 4 == 0)
				this.CheckRemoteInstruments();

			this.instrumentSearchCount++;
			lock (this.instrumentSearchLock)
			{
				// The timer restarts only if no pause was requested during the search. This keeps
				// a Pause from being overridden by a tick that was already running.
				if (!this.instrumentSearchPaused)
					this.instrumentSearchTimer.Start();
			}
		}

		public override void PauseInstrumentSearch()
		{
			lock (this.instrumentSearchLock)
			{
				this.instrumentSearchPaused = true;
				this.instrumentSearchTimer.Stop();
			}
		}

		/// <summary>
		/// Stops the search in the same way as PauseInstrumentSearch. The connected list is then
		/// emptied after the lock has been released.
		/// </summary>
		public override void PauseInstrumentSearchAndClear()
		{
			lock (this.instrumentSearchLock)
			{
				this.instrumentSearchPaused = true;
				this.instrumentSearchTimer.Stop();
			}
			this.connectedInstruments.Clear();
		}

		/// <summary>
		/// Starting the timer does not run a search immediately. The next search happens when the
		/// timer interval next elapses.
		/// </summary>
		public override void RestartInstrumentSearch()
		{
			lock (this.instrumentSearchLock)
			{
				this.instrumentSearchPaused = false;
				this.instrumentSearchTimer.Start();
			}
		}
		#endregion

		#region Events
		public event EventHandler StoreMeasurementCalled;
		public event EventHandler StoreTimeHistoryCalled;
		public event EventHandler StoreAudioCalled;
		public event EventHandler StoreVoiceTagCalled;
		#endregion
		#endregion

		#region Private Methods
		/// <summary>
		/// Walks Databases in list order and takes the first enabled entry whose status is Valid or
		/// Usable. For example, entries [disabled, enabled-but-invalid, enabled-Valid] give
		/// currentDatabase 2. dataDBConn is expected to be null on entry, because the final null
		/// check is the only signal that nothing was found.
		/// </summary>
		private void FindDatabase()
		{
			for (int i = 0; i < this.Databases.Length; i++)
			{
				if (this.Databases[i].Enabled)
				{
					DatabaseStatus status = CheckDatabase(this.Databases[i].Path);

					if (status == DatabaseStatus.Valid || status == DatabaseStatus.Usable)
					{
						this.currentDatabase = i;
						this.dataDBConn = new DBConnection(this.Databases[i].Path, false);
						break;
					}
				}
			}

			if (this.dataDBConn == null)
			{
				// Thrown when no entry qualifies, including when the list is empty or every entry
				// is disabled.
				throw new CoreException("Unable to find a valid database");
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// The folder where audio files should be stored.
		/// </summary>
		public override string AudioPath
		{
			get
			{
				return this.settings.AudioPath;
			}
		}

		public bool AudioPathFallback { get; private set; }

		/// <summary>
		/// The folder where program files and settings will be stored.
		/// </summary>
		public override string MainPath
		{
			get
			{
				return MAIN_PATH;
			}
		}

		public override string TriggerPath
		{
			get
			{
				return this.settings.TriggerPath;
			}
		}

		public DatabaseInfo[] Databases
		{
			get
			{
				return this.settings.Databases;
			}
			set
			{
				// When currentDatabase is already -1, it stays -1 even if the open file appears in
				// the new list. The path comparison ignores case, so "C:\A.db" and "c:\a.db"
				// match.
				this.settings.Databases = value;
				// The index of the open database follows it in the new list (-1 if it is left out).
				if (this.currentDatabase != -1 && this.dataDBConn != null)
					this.currentDatabase = Array.FindIndex(value, x => string.Equals(x.Path, this.dataDBConn.DatabaseFile, StringComparison.OrdinalIgnoreCase));
			}
		}

		public int CurrentDatabase
		{
			get
			{
				return this.currentDatabase;
			}
		}

		public Settings Settings
		{
			get
			{
				return this.settings;
			}
			set
			{
				this.settings = value;
			}
		}

		/// <summary>
		/// ToArray returns a new array on every call. Adding or removing elements in the result
		/// does not change the core's list.
		/// </summary>
		public Person[] People
		{
			get
			{
				return this.people.ToArray();
			}
		}

		public Place[] Places
		{
			get
			{
				return this.places.ToArray();
			}
		}

		public GoldfishGroup[] Groups
		{
			get
			{
				return this.groups.ToArray();
			}
		}

		public Project[] Projects
		{
			get
			{
				return this.projects.ToArray();
			}
		}

		/// <summary>
		/// Parent is null only when LoadProjects or AddProject left it unset or cleared it, which
		/// covers no parent, a self-reference, a broken cycle or an unresolved ID. The result keeps
		/// the sorted order of the project list.
		/// </summary>
		public Project[] TopLevelProjects
		{
			get
			{
				List<Project> topLevel = new List<Project>();

				foreach (Project p in this.projects)
				{
					if (p.Parent == null)
						topLevel.Add(p);
				}

				return topLevel.ToArray();
			}
		}

		/// <summary>
		/// The serial number of all instruments connected to this computer.
		/// </summary>
		public string[] AllInstruments
		{
			get
			{
				string[] instruments = new string[this.allInstruments.Count];
				this.allInstruments.Keys.CopyTo(instruments, 0);

				return instruments;
			}
		}

		/// <summary>
		/// Returns the live dictionary rather than a copy. Changes made by a caller alter the
		/// core's instrument set directly.
		/// </summary>
		public Dictionary<string, GoldfishInstrument> AllInstrumentsDict
		{
			get
			{
				return this.allInstruments;
			}
		}

		/// <summary>
		/// This and the next two properties return the live collections, not copies.
		/// </summary>
		public List<Measurement> CurrentDownload
		{
			get
			{
				return this.currentDownload;
			}
		}

		public Dictionary<int, int> CurrentDownloadIdList
		{
			get
			{
				return this.currentDownloadIdList;
			}
		}

		public override Dictionary<int, string> CurrentDownloadExtraInfo
		{
			get
			{
				return this.currentDownloadExtraInfo;
			}
		}

		public CloudSync CloudSync
		{
			get
			{
				return this.cloudSync;
			}
		}
		#endregion

		#region Methods
		#region Load
		#region LoadInstruments
		/// <summary>
		/// Load all instruments
		/// </summary>
		public void LoadInstruments()
		{
			// The dictionary is cleared first, so a failed query leaves it empty or holding only
			// the rows read before the failure.
			this.allInstruments.Clear();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT i.Serial, i.Type, i.Remote, i.CpuId FROM Instrument i ORDER BY i.Serial");

					DBReader reader = mainConn.ExecuteReader(comm);
					while (reader.Read())
					{
						try
						{
							// An ArgumentException, which includes a duplicate serial rejected by
							// Dictionary.Add, skips only that row. The first instrument read for a
							// serial is kept and later rows with the same serial are dropped.
							GoldfishInstrument inst = new GoldfishInstrument(reader.GetString(0), reader.GetString(1), reader.GetBool(2), reader.GetString(3));
							this.allInstruments.Add(inst.serial, inst);
						}
						catch (ArgumentException)
						{

						}
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The INSTRUMENT table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}
		}
		#endregion

		#region GetUsedInstruments
		/// <summary>
		/// Get the instruments used by measurements in the database.
		/// </summary>
		public IEnumerable<string> GetUsedInstruments()
		{
			List<string> usedInstruments = new List<string>();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT DISTINCT Instrument FROM Measurement");

					using (DBReader reader = mainConn.ExecuteReader(comm))
					{
						while (reader.Read())
						{
							string serial = reader.GetString(0);

							if (!string.IsNullOrWhiteSpace(serial))
								usedInstruments.Add(serial);
						}
					}

					// If this second query fails, the serials from the first query are still
					// returned.
					comm = new DBCommand("SELECT DISTINCT Instrument2 FROM Measurement");

					using (DBReader reader = mainConn.ExecuteReader(comm))
					{
						while (reader.Read())
						{
							string serial = reader.GetString(0);

							if (!string.IsNullOrWhiteSpace(serial))
								usedInstruments.Add(serial);
						}
					}
				}
				catch (DBException)
				{

				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Distinct and OrderBy are deferred, so they run over the finished list when the
			// caller enumerates the result.
			return usedInstruments.Distinct().OrderBy((x) => x);
		}
		#endregion

		#region LoadGroups
		/// <summary>
		/// Load all the groups
		/// </summary>
		private void LoadGroups()
		{
			// Clearing before the query means a missing GroupTab leaves no groups in memory.
			this.groups.Clear();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT ID, Name, Notes, Favourite, Previous, UniqueId FROM GroupTab");
					DBReader reader = mainConn.ExecuteReader(comm);

					while (reader.Read())
					{
						GoldfishGroup p = new GoldfishGroup();

						p.Id = reader.GetInt(0);
						p.Name = reader.GetString(1);
						// OldName records the name as loaded, so later code has a loaded value to
						// compare a rename against.
						p.OldName = p.Name;
						p.Notes = reader.GetString(2);
						p.Favourite = reader.GetBool(3);
						p.Previous = reader.GetInt(4);
						p.UniqueId = reader.GetGuid(5);

						this.groups.Add(p);
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The GROUP table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Sorting uses GoldfishGroup's own comparison. AddGroup and CreateGroup sort again so
			// the list keeps this order.
			this.groups.Sort();
		}

		/// <summary>
		/// Find the Group with the specified ID from the local memory.
		/// </summary>
		public GoldfishGroup FindGroup(int groupId)
		{
			// An ID of zero or less returns null without searching.
			if (groupId <= 0)
				return null;

			return this.groups.Find((GoldfishGroup group) => { return group.Id == groupId; });
		}

		/// <summary>
		/// Find an old group from the Database.
		/// Useful for finding old deleted groups.
		/// </summary>
		public GoldfishGroup FindOldGroup(int id)
		{
			// Reads the archive table filled by RemoveGroup and takes only the first matching row.
			// Previous and UniqueId are not selected, so they keep their defaults on the returned
			// group. The result is null when no row matches or the query fails.
			GoldfishGroup group = null;

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT ID, Name, Notes, Favourite FROM GroupTab_Old WHERE ID = @ID");
					comm.AddParameter("@ID", id);
					DBReader reader = mainConn.ExecuteReader(comm);

					if (reader.Read())
					{
						group = new GoldfishGroup();

						group.Id = reader.GetInt(0);
						group.Name = reader.GetString(1);
						group.OldName = group.Name;
						group.Notes = reader.GetString(2);
						group.Favourite = reader.GetBool(3);
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The Group table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return group;
		}

		/// <summary>
		/// Add a group to the database.
		/// </summary>
		public void CreateGroup(GoldfishGroup group)
		{
			// The GUID is assigned before the insert so that it is stored with the row. Favourite
			// and Previous are not inserted.
			group.UniqueId = Guid.NewGuid();

			DBCommand comm = new DBCommand();
			comm.CommandText = "INSERT INTO GroupTab (Name, Notes, UniqueId) VALUES (@Name, @Notes, @UID)";
			comm.AddParameter("@Name", group.Name);
			comm.AddParameter("@Notes", group.Notes);
			comm.AddParameter("@UID", group.UniqueId);

			// Unlike most write methods, this one catches no DBException. A failed insert
			// propagates to the caller and the group is never added to memory.
			using (DBConnection mainConn = this.MainDatabase)
			{
				mainConn.Open();
				mainConn.Execute(comm);
				// The new ID is read on the same open connection straight after the insert.
				group.Id = mainConn.GetLastIdentifier();
				group.OldName = group.Name;
				this.AddGroup(group);
				mainConn.Close();
			}
		}

		/// <summary>
		/// Add a group to the local memory.
		/// This method should not be used unless it is already present in the database.
		/// </summary>
		public void AddGroup(GoldfishGroup group)
		{
			this.groups.Add(group);
			this.groups.Sort();
		}

		/// <summary>
		/// Remove a group from the database and the local memory.
		/// </summary>
		public void RemoveGroup(GoldfishGroup group)
		{
			// The group row and its measurement links are copied into the _Old tables before they
			// are deleted. The copy must come first, because once the rows are deleted the SELECTs
			// would find nothing to archive.
			using (DBConnection mainConn = base.MainDatabase)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand();
					// The column list is positional, so GroupTab_Old must accept ID, Name, Notes,
					// Favourite and Previous in this order. UniqueId is not archived, which is why
					// FindOldGroup cannot return it.
					comm.CommandText = "INSERT INTO GroupTab_Old SELECT ID, Name, Notes, Favourite, Previous FROM GroupTab WHERE ID = @ID";
					comm.AddParameter("@ID", group.Id);
					mainConn.Execute(comm);

					comm = new DBCommand();
					comm.CommandText = "INSERT INTO GroupLink_Old SELECT GroupID, Measurement FROM GroupLink WHERE GroupID = @ID";
					comm.AddParameter("@ID", group.Id);
					mainConn.Execute(comm);

					comm = new DBCommand();
					comm.CommandText = "DELETE FROM GroupTab WHERE ID = @ID";
					comm.AddParameter("@ID", group.Id);
					mainConn.Execute(comm);

					comm = new DBCommand();
					comm.CommandText = "DELETE FROM GroupLink WHERE GroupID = @ID";
					comm.AddParameter("@ID", group.Id);
					mainConn.Execute(comm);

					// Memory is updated only after all four commands succeed. On a DBException the
					// group stays in the list and on its measurements.
					this.groups.Remove(group);

					// Detaches the removed group from every loaded measurement that still
					// references it.
					foreach (GoldfishMeasurement measurement in this.measurements)
					{
						if (measurement.Groups.Contains(group))
							measurement.Groups.Remove(group);
					}
				}
				catch (DBException)
				{
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}
		}
		#endregion

		#region LoadPeople
		/// <summary>
		/// Load all the people
		/// </summary>
		private void LoadPeople()
		{
			this.people.Clear();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT ID, Identifier, FirstNames, LastName, Department, Notes, Picture, JobTitle FROM Person");
					DBReader reader = mainConn.ExecuteReader(comm);

					while (reader.Read())
					{
						Person p = new Person();

						p.Id = reader.GetInt(0);
						p.Identifier = reader.GetString(1);
						p.FirstNames = reader.GetString(2);
						p.LastName = reader.GetString(3);
						p.Department = reader.GetString(4);
						p.Notes = reader.GetString(5);
						// JobTitle is at column 7 and Picture at column 6, so the reads follow the
						// SELECT positions rather than their order in the query text.
						p.JobTitle = reader.GetString(7);

						// The picture is read through the indexer as a byte array. A value that is
						// null, not a byte array, or zero length leaves Picture unset.
						byte[] image = reader[6] as byte[];
						if (image != null && image.Length > 0)
						{
							p.Picture = image;
						}

						this.people.Add(p);
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The Person table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			this.people.Sort();
		}

		/// <summary>
		/// Add a Person to the database and the local memory.
		/// </summary>
		public bool AddPerson(Person person)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "INSERT INTO Person (Identifier, FirstNames, LastName, JobTitle, Department, Notes, Picture) VALUES (@Identifier, @FirstNames, @LastName, @JobTitle, @Department, @Notes, @Picture)";
					comm.AddParameter("@Identifier", person.Identifier);
					comm.AddParameter("@FirstNames", person.FirstNames);
					comm.AddParameter("@LastName", person.LastName);
					comm.AddParameter("@JobTitle", person.JobTitle);
					comm.AddParameter("@Department", person.Department);
					comm.AddParameter("@Notes", person.Notes);
					comm.AddParameter("@Picture", person.Picture);

					mainConn.Open();
					mainConn.Execute(comm);
					person.Id = mainConn.GetLastIdentifier();
					this.people.Add(person);

					this.people.Sort();

					return true;
				}
				catch (DBException)
				{
					// The Person table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Update an existing person.
		/// </summary>
		public bool UpdatePerson(Person person)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "UPDATE Person SET Identifier = @Identifier, FirstNames = @FirstNames, LastName = @LastName, JobTitle = @JobTitle, Department = @Department, Notes = @Notes, Picture = @Picture WHERE ID = @ID";
					comm.AddParameter("@ID", person.Id);
					comm.AddParameter("@Identifier", person.Identifier);
					comm.AddParameter("@FirstNames", person.FirstNames);
					comm.AddParameter("@LastName", person.LastName);
					comm.AddParameter("@JobTitle", person.JobTitle);
					comm.AddParameter("@Department", person.Department);
					comm.AddParameter("@Notes", person.Notes);
					comm.AddParameter("@Picture", person.Picture);

					mainConn.Open();
					mainConn.Execute(comm);

					return true;
				}
				catch (DBException)
				{
					// The Person table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Remove a person from the database and the local memory.
		/// </summary>
		public void RemovePerson(Person person)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "DELETE FROM Person WHERE ID = @ID";
					comm.AddParameter("@ID", person.Id);

					mainConn.Open();
					mainConn.Execute(comm);
				}
				catch (DBException)
				{
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Runs outside the try block, so the person leaves memory even when the DELETE raised
			// a DBException.
			this.people.Remove(person);
		}

		/// <summary>
		/// Find the person with the specified ID.
		/// </summary>
		private Person FindPerson(int personId)
		{
			// An ID of zero or less returns null without searching.
			if (personId <= 0)
				return null;

			return this.people.Find((Person person) => { return person.Id == personId; });
		}

		/// <summary>
		/// Matches on an exact, case-sensitive comparison of both FirstNames and LastName, and
		/// returns the first match in sorted order. If there is no match, the person is inserted.
		/// If that insert fails, the ID the object already had is returned.
		/// </summary>
		public int FindCreatePerson(Person person)
		{
			foreach (Person p in this.People)
			{
				if (p.FirstNames == person.FirstNames && p.LastName == person.LastName)
				{
					return p.Id;
				}
			}

			this.AddPerson(person);
			return person.Id;
		}

		public int FindCreatePerson(string firstName, string lastName)
		{
			Person person = new Person()
			{
				FirstNames = firstName,
				LastName = lastName
			};

			return this.FindCreatePerson(person);
		}
		#endregion

		#region LoadPlaces
		/// <summary>
		/// Load all the places
		/// </summary>
		private void LoadPlaces()
		{
			this.places.Clear();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT ID, Name, Building, Site, Latitude, Longitude, Picture, Notes FROM Place");
					DBReader reader = mainConn.ExecuteReader(comm);

					while (reader.Read())
					{
						Place p = new Place();

						p.Id = reader.GetInt(0);
						p.Name = reader.GetString(1);
						p.Building = reader.GetString(2);
						p.Site = reader.GetString(3);

						// A place gets a location only when the indexer returns non-null for both
						// latitude and longitude. The stored doubles are converted to decimal for
						// GpsPosition.
						if (reader[4] != null && reader[5] != null)
						{
							p.Location = new GpsPosition((decimal)reader.GetDouble(4), (decimal)reader.GetDouble(5));
						}

						byte[] image = reader[6] as byte[];
						if (image != null && image.Length > 0)
						{
							p.Picture = image;
						}

						p.Notes = reader.GetString(7);

						this.places.Add(p);
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The Place table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			this.places.Sort();
		}

		/// <summary>
		/// Add a Place to the database and the local memory.
		/// </summary>
		public bool AddPlace(Place place)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand("INSERT INTO Place (Name, Building, Site, Latitude, Longitude, Picture, Notes) VALUES (@Name, @Building, @Site, @Latitude, @Longitude, @Picture, @Notes)");
					comm.AddParameter("@Name", place.Name);
					comm.AddParameter("@Building", place.Building);
					comm.AddParameter("@Site", place.Site);
					// A null Location sends null for both latitude and longitude.
					comm.AddParameter("@Latitude", place.Location?.Latitude);
					comm.AddParameter("@Longitude", place.Location?.Longitude);
					comm.AddParameter("@Picture", place.Picture);
					comm.AddParameter("@Notes", place.Notes);

					mainConn.Open();
					mainConn.Execute(comm);
					place.Id = mainConn.GetLastIdentifier();
					this.places.Add(place);

					this.places.Sort();

					return true;
				}
				catch (DBException)
				{
					// The Place table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Update an existing place.
		/// </summary>
		public bool UpdatePlace(Place place)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand("UPDATE Place SET Name = @Name, Building = @Building, Site = @Site, Latitude = @Latitude, Longitude = @Longitude, Picture = @Picture, Notes = @Notes WHERE ID = @ID");
					comm.AddParameter("@ID", place.Id);
					comm.AddParameter("@Name", place.Name);
					comm.AddParameter("@Building", place.Building);
					comm.AddParameter("@Site", place.Site);
					comm.AddParameter("@Latitude", place.Location?.Latitude);
					comm.AddParameter("@Longitude", place.Location?.Longitude);
					comm.AddParameter("@Picture", place.Picture);
					comm.AddParameter("@Notes", place.Notes);

					mainConn.Open();
					mainConn.Execute(comm);

					return true;
				}
				catch (DBException)
				{
					// The Place table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Remove a place from the database and the local memory.
		/// </summary>
		public void RemovePlace(Place place)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand("DELETE FROM Place WHERE ID = @ID");
					comm.AddParameter("@ID", place.Id);

					mainConn.Open();
					mainConn.Execute(comm);
				}
				catch (DBException)
				{
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Runs outside the try block, so the place leaves memory even when the DELETE raised a
			// DBException.
			this.places.Remove(place);
		}

		/// <summary>
		/// Find the locaton with the specified ID.
		/// </summary>
		private Place FindPlace(int placeId)
		{
			if (placeId <= 0)
				return null;

			return this.places.Find((Place place) => { return place.Id == placeId; });
		}

		/// <summary>
		/// Matches on Name only, with exact case. Building and site are ignored, so two places that
		/// share a name resolve to the first one in sorted order.
		/// </summary>
		public int FindCreatePlace(Place place)
		{
			foreach (Place p in this.Places)
			{
				if (p.Name == place.Name)
				{
					return p.Id;
				}
			}

			this.AddPlace(place);
			return place.Id;
		}

		public int FindCreatePlace(string placeName)
		{
			Place place = new Place()
			{
				Name = placeName
			};

			return this.FindCreatePlace(place);
		}

		public Place FindPlaceByLocation(GpsPosition position)
		{
			// Considers only places that have a location and returns the one with the smallest
			// DistanceBetween value below 100. For example, distances of 40 and 80 give the 40
			// place, and a single distance of 120 gives null. OrderBy is stable, so ties go to the
			// earlier place in sorted order.
			return this.Places.Where((x) => x.Location != null).Select((x) => Tuple.Create(x, x.Location.DistanceBetween(position))).Where((x) => x.Item2 < 100).OrderBy((x) => x.Item2).FirstOrDefault()?.Item1;
		}
		#endregion

		#region LoadProjects
		/// <summary>
		/// Load all the projects
		/// </summary>
		private void LoadProjects()
		{
			this.projects.Clear();

			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				try
				{
					mainConn.Open();

					DBCommand comm = new DBCommand("SELECT ID, Name, Notes, ParentProject, Picture FROM Project");
					DBReader reader = mainConn.ExecuteReader(comm);

					while (reader.Read())
					{
						Project p = new Project();

						p.Id = reader.GetInt(0);
						p.Name = reader.GetString(1);
						p.Notes = reader.GetString(2);
						// Only the parent ID is read here. Parent objects are linked after every
						// row has been loaded, so a child that comes before its parent in the
						// result set still resolves.
						p.ParentId = reader.GetInt(3);

						byte[] image = reader[4] as byte[];
						if (image != null && image.Length > 0)
						{
							p.Picture = image;
						}

						this.projects.Add(p);
					}

					reader.Close();
					reader.Dispose();
				}
				catch (DBException)
				{
					// The Project table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Ensure parents are valid (when they are referencing our own ID, they must be null; otherwise find the linked project)
			foreach (Project project in this.projects)
			{
				// A self-parent is cleared to 0. A non-zero ID with no matching project leaves
				// Parent null while ParentId stays non-zero.
				if (project.ParentId == project.Id)
					project.ParentId = 0;
				else if (project.ParentId != 0)
					project.Parent = this.FindProject(project.ParentId);
			}

			// Deal with self-referencing parents (circular)
			foreach (Project project in this.projects)
			{
				// Runs after every Parent link is set, so each cycle can be detected from any of
				// its members.
				FilterRecursiveProjects(project);
			}

			this.projects.Sort();
		}

		/// <summary>
		/// Walks up the parent chain, collecting the IDs already visited. The link that would
		/// return to a visited ID is cut. For the cycle A(1) to B(2) to A, starting at A gives
		/// visited [1, 2], and then B's ParentId 1 is found, so B becomes top level while A keeps B
		/// as its parent. Recursion depth equals the chain length.
		/// </summary>
		public static void FilterRecursiveProjects(Project proj, List<int> projects = null)
		{
			if (proj.Parent == null)
				return;

			if (projects == null)
			{
				projects = new List<int>();
				projects.Add(proj.Id);
			}

			if (projects.Contains(proj.ParentId))
			{
				proj.ParentId = 0;
				proj.Parent = null;
				return;
			}

			projects.Add(proj.ParentId);
			FilterRecursiveProjects(proj.Parent, projects);
		}

		/// <summary>
		/// Add a Project to the database and the local memory.
		/// </summary>
		public bool AddProject(Project project)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "INSERT INTO Project (Name, ParentProject, Notes, Picture) VALUES (@Name, @ParentProject, @Notes, @Picture)";
					comm.AddParameter("@Name", project.Name);
					comm.AddParameter("@Notes", project.Notes);
					// A missing parent, a self-parent, or a parent with ID 0 is stored as a NULL
					// ParentProject, and Parent is cleared to match. ParentId on the object is not
					// changed here.
					if (project.Parent == null || project.Parent == project || project.Parent.Id == 0)
					{
						project.Parent = null;
						comm.AddParameter("@ParentProject", null);
					}
					else
					{
						comm.AddParameter("@ParentProject", project.Parent.Id);
					}
					comm.AddParameter("@Picture", project.Picture);

					mainConn.Open();
					mainConn.Execute(comm);
					project.Id = mainConn.GetLastIdentifier();
					this.projects.Add(project);

					this.projects.Sort();

					return true;
				}
				catch (DBException)
				{
					// The Project table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Update an existing project.
		/// </summary>
		public bool UpdateProject(Project project)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "UPDATE Project SET Name = @Name, ParentProject = @ParentProject, Notes = @Notes, Picture = @Picture WHERE ID = @ID";
					comm.AddParameter("@ID", project.Id);
					comm.AddParameter("@Name", project.Name);
					comm.AddParameter("@Notes", project.Notes);
					// Uses the same parent rule as AddProject. The in-memory list is not re-sorted
					// after the update.
					if (project.Parent == null || project.Parent == project || project.Parent.Id == 0)
					{
						project.Parent = null;
						comm.AddParameter("@ParentProject", null);
					}
					else
					{
						comm.AddParameter("@ParentProject", project.Parent.Id);
					}
					comm.AddParameter("@Picture", project.Picture);

					mainConn.Open();
					mainConn.Execute(comm);

					return true;
				}
				catch (DBException)
				{
					// The Project table doesn't exist
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Remove a project from the database and the local memory.
		/// </summary>
		public void RemoveProject(Project project)
		{
			using (DBConnection mainConn = this.MainDatabase)
			{
				try
				{
					DBCommand comm = new DBCommand();
					comm.CommandText = "DELETE FROM Project WHERE ID = @ID";
					comm.AddParameter("@ID", project.Id);

					mainConn.Open();
					mainConn.Execute(comm);
				}
				catch (DBException)
				{
				}
				finally
				{
					mainConn.Close();
					mainConn.Dispose();
				}
			}

			// Runs outside the try block, so the project leaves memory even when the DELETE raised
			// a DBException.
			this.projects.Remove(project);
		}

		/// <summary>
		/// Find the project with the specifeid ID in the local memory.
		/// </summary>
		public Project FindProject(int projectId)
		{
			// An ID of zero or less returns null without searching.
			if (projectId <= 0)
				return null;

			return this.projects.Find((Project project) => { return project.Id == projectId; });
		}
		#endregion

		#region LoadMeasurements
		/// <summary>
		/// Appends a filter to the base query according to the loading type; any other type runs
		/// the base query as given. For a date window, a span of 7 days gives Start at midnight
		/// seven days ago and End at midnight tomorrow, so all of today is included. No DBException
		/// is caught, so database errors reach the caller. The rows read are then passed through
		/// ToGroupedMeasurements before being returned.
		/// </summary>
		public IList<GoldfishMeasurement> LoadMeasurements(GoldfishMeasurementLoadingType gmlt, TimeSpan span)
		{
			using (DBConnection mainConn = this.MainDatabaseReadOnly)
			{
				mainConn.Open();

				DBCommand comm = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);

				if (gmlt == GoldfishMeasurementLoadingType.RecentRecorded)
				{
					comm.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
					comm.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
					comm.AddParameter("@End", DateTime.Now.Date.AddDays(1));
				}
				else if (gmlt == GoldfishMeasurementLoadingType.RecentUsed)
				{
					// Filters on LastUsed but still orders by StartTime.
					comm.CommandText += " WHERE LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
					comm.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
					comm.AddParameter("@End", DateTime.Now.Date.AddDays(1));
				}
				else if (gmlt == GoldfishMeasurementLoadingType.Favourite)
				{
					comm.CommandText += " WHERE Favourite = TRUE AND Deleted = FALSE ORDER BY StartTime";
				}

				DBReader reader = mainConn.ExecuteReader(comm);
				IList<GoldfishMeasurement> measurementList = this.ReadMeasurements(reader);

				mainConn.Close();

				return ToGroupedMeasurements(measurementList);
			}
		}
		#endregion
		#endregion
		#endregion
	}
}
