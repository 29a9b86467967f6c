/*
 * Answers the measurement browser's queries against the main database and keeps the core's
 * instrument and cloud-account state current. Each Load method opens a read-only connection and
 * appends a WHERE clause to a shared column list. It then hands the reader to ReadMeasurements,
 * which reuses objects already in the core's measurements cache or builds and caches new ones, so
 * repeated loads return the same instances. Date helpers return the distinct years, months and
 * days that have measurements, for drill-down lists. GetAvailableInstruments reconciles instrument
 * containers and connected sound level meters with what the plugins currently report, and triggers
 * a remote search when that set changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using Ionic.Zip;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
        public override OptimusCloudAccount CloudAccount
        {
            get
            {
                return base.CloudAccount;
            }
            set
            {
                // Setting the account drops the cached linked-instrument list at once, so readers
                // see null until the asynchronous fetch below finishes, and the list stays null
                // for a null account.
                base.CloudAccount = value;

                // Cache linked instruments.
                linkedInstruments = null;
                if (CloudAccount != null)
                {
                    // The continuation runs whenever the fetch completes, so linkedInstruments is
                    // filled in later on another thread; a null result leaves it null.
                    OptimusCloud.GetLinkedInstruments(CloudAccount).ContinueWith((x) =>
                    {
                        if (x.Result != null)
                        {
                            // Only identifiers beginning with "G" are kept, so the cache holds a
                            // filtered subset of what the cloud returns.
                            var gps = x.Result.Where(y => y.StartsWith("G"));
                            linkedInstruments = gps.ToList();
                        }
                    });
                    // The sync runs once the core has an account (a second Start does nothing).
                    cloudSync?.Start();
                }
            }
        }

        /// <summary>
        /// Restores the account that the cloud settings saved (the Settings row "CloudAccount") as
        /// their older window read it: only an account that the server confirms is taken.
        /// </summary>
        private void RestoreCloudAccount()
        {
            // Stays empty if the settings table cannot be read or has no CloudAccount row; every
            // row is scanned, so if the name appears more than once the last value read wins.
            string accountString = "";
            using (DBConnection connection = SettingsDatabase)
            {
                try
                {
                    connection.Open();
                    DBCommand command = new DBCommand("SELECT Name, Value FROM Settings");
                    using (DBReader reader = connection.ExecuteReader(command))
                    {
                        while (reader.Read())
                        {
                            if (reader.GetString(0) == "CloudAccount")
                                accountString = reader.GetString(1);
                        }
                    }
                }
                catch (DBException) { }
            }

            // Checked off this thread: the start's thread holds the window's context.
            OptimusCloudAccount oca = OptimusCloudAccount.Decode(accountString);
            // Assigning through the CloudAccount property rather than the base field also runs the
            // setter above, refreshing linked instruments and starting the sync.
            if (oca != null && System.Threading.Tasks.Task.Run(() => oca.Check()).GetAwaiter().GetResult())
                CloudAccount = oca;
        }


        /// <summary>
        /// Returns every non-deleted measurement of one project, oldest start first, with rows
        /// matched only on the project's Id.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsAll(Project project)
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                var command = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
                // The WHERE clause is appended to the shared query, so that query must end where a
                // WHERE can follow.
                command.CommandText += " WHERE Project = @Project AND Deleted = FALSE ORDER BY StartTime";
                command.AddParameter("@Project", project.Id);
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Matches the serial in either instrument column, so a measurement recorded with two
        /// instruments is found under both.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsAll(string instrument)
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                var command = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE (Instrument = @Instrument OR Instrument2 = @Instrument) AND Deleted = FALSE ORDER BY StartTime";
                command.AddParameter("@Instrument", instrument);
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Any time of day is reduced to midnight, so the window runs from that day's midnight to
        /// the next; BETWEEN is inclusive at both ends, so a measurement starting exactly at the
        /// next midnight is also returned.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsAll(DateTime date)
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                var command = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
                command.AddParameter("@Start", date.Date);
                command.AddParameter("@End", date.Date.AddDays(1));
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Selects by the LastUsed column over the same one-day window, but still orders the
        /// results by StartTime.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUsedAll(DateTime date)
        {
            var connection = this.MainDatabaseReadOnly;
            connection.Open();
            var command = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
            command.CommandText += " WHERE LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
            command.AddParameter("@Start", date.Date);
            command.AddParameter("@End", date.Date.AddDays(1));
            var reader = connection.ExecuteReader(command);
            var result = ReadMeasurements(reader);
            connection.Close();
            return result;
        }

        /// <summary>
        /// Column Favourite is qualified with the table name here, which keeps it apart from any
        /// same-named column the shared query joins in.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsFavouriteAll()
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                DBCommand command = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE Measurement.Favourite = TRUE AND Deleted = FALSE ORDER BY StartTime";
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Uppercasing both the search text and the columns makes the match case-insensitive; the
        /// surrounding % signs make it a substring match, and any % or _ typed by the user also act
        /// as LIKE wildcards.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsSearch(string search)
        {
            search = search.ToUpperInvariant();
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                // Uses the basic load query rather than the one used by the LoadMeasurementsAll
                // overloads.
                DBCommand command = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE (UPPER(Name) LIKE @Search OR UPPER(Notes) LIKE @Search)";
                command.CommandText += " AND Deleted = FALSE ORDER BY StartTime";
                command.AddParameter("@Search", "%" + search + "%");
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        public IList<GoldfishMeasurement> LoadMeasurementsSearchAdvanced(List<string> query, string searchText, DateTime startTime, DateTime endTime, double duration)
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                DBCommand command = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE ";
                // Conditions are joined with AND, so a measurement must satisfy all of them; for
                // two entries the text reads "WHERE a AND b" followed by the deleted-row block.
                if (query.Count > 0)
                {
                    for (int i = 0; i < query.Count; i++)
                    {
                        if (i > 0)
                        {
                            command.CommandText += " AND ";
                        }
                        command.CommandText += query[i];
                    }
                    command.CommandText += DELETED_WHERE_BLOCK;
                }
                else
                {
                    // With no conditions the WHERE is followed directly by the deleted-row block,
                    // so a block variant is chosen that can stand first after WHERE.
                    command.CommandText += DELETED_WHERE_BLOCK_NO_AND;
                }
                command.CommandText += STARTTIME_ORDERBY_BLOCK;
                command.AddParameter("@SearchText", searchText);
                command.AddParameter("@SearchStart", startTime);
                command.AddParameter("@SearchEnd", endTime);
                command.AddParameter("@SearchDuration", duration);
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Returns true only when every search value is satisfied by this measurement's stored
        /// values, and false as soon as one named value fails its constraint.
        /// </summary>
        public bool CheckMeasurementSearchValues(GoldfishMeasurement measurement, List<AdvancedSearchValue> searchValues)
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                var valuesWithNameConditions = new List<Tuple<string, string>>();
                foreach (var value in searchValues)
                {
                    // Each search type gets its own numbered parameter, @Name0, @Name1 and so on,
                    // holding a %type% pattern; the count of the list so far supplies the next
                    // number.
                    valuesWithNameConditions.Add(Tuple.Create("@Name" + valuesWithNameConditions.Count, "%" + value.Type + "%"));
                }
                var command = new DBCommand();
                command.CommandText = "SELECT Name, Value FROM MeasurementValue WHERE Measurement=@Measurement AND (";
                command.AddParameter("@Measurement", measurement.Id);
                int i = 0;
                foreach (var val in valuesWithNameConditions)
                {
                    if (i > 0)
                    {
                        command.CommandText += " OR ";
                    }
                    // The patterns are ORed, so the query fetches every value row whose name
                    // contains any of the wanted types; exact matching is done below in code.
                    command.CommandText += "Name LIKE " + val.Item1;
                    command.AddParameter(val.Item1, val.Item2);
                    ++i;
                }
                command.CommandText += ")";
                int matches = 0;
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        // A row stores several names and values as semicolon-separated lists that
                        // pair up by position, for example names "A;B" with values "75;110" give
                        // A=75 and B=110.
                        string[] names = reader.GetString(0).Split(new char[] { ';' });
                        string[] values = reader.GetString(1).Split(new char[] { ';' });
                        for (int j = 0; j < names.Length; ++j)
                        {
                            // Wrap in a try catch, because for some reason
                            // the ; come through as a different character.
                            // It is quicker and easier to handle these exceptions
                            // then work out what is going on
                            try
                            {
                                // Only a name exactly equal to a search type counts; a row fetched
                                // by the looser LIKE but with no exact match is skipped.
                                var searchVal = searchValues.Find(x => x.Type == names[j]);
                                if (searchVal != null)
                                {
                                    var value = new AcousticValue(names[j], values[j], "");
                                    bool match = false;
                                    // Both comparisons include equality, so LessThan 80 accepts
                                    // 80; any other constraint leaves match false and makes the
                                    // whole check fail.
                                    switch (searchVal.Constraint)
                                    {
                                        case SearchValueConstraint.LessThan:
                                            match = (ValueHelper.ToSingle(value) <= searchVal.Value);
                                            break;
                                        case SearchValueConstraint.GreaterThan:
                                            match = (ValueHelper.ToSingle(value) >= searchVal.Value);
                                            break;
                                    }
                                    if (match)
                                    {
                                        // Each satisfied name adds one, so with one search value
                                        // "A" LessThan 80 and the row above, A=75 gives matches =
                                        // 1, which equals the count and the method returns true.
                                        matches += 1;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                            catch (ArgumentException)
                            {
                            }
                            catch (IndexOutOfRangeException)
                            {
                            }
                        }
                    }
                    reader.Close();
                }
                // A search type that never appeared in the stored values leaves matches below the
                // count, so a missing value also fails the check.
                if (matches != searchValues.Count)
                {
                    return false;
                }
                connection.Close();
                return true;
            }
        }

        /// <summary>
        /// Turns a reader of group IDs in column 0 into groups already known to the core, dropping
        /// IDs that FindGroup cannot resolve; the using block disposes the reader for the caller.
        /// </summary>
        List<GoldfishGroup> ReadGroups(DBReader reader)
        {
            using (reader)
            {
                var groups = new List<GoldfishGroup>();

                while (reader.Read())
                {
                    int groupId = reader.GetInt(0);
                    var group = FindGroup(groupId);
                    if (group != null)
                    {
                        groups.Add(group);
                    }
                }

                reader.Close();
                return groups;
            }
        }

        /// <summary>
        /// Expects the shared column layout: 0 ID, 1 name, 2 start, 3 end, 4 place, 5 person, 6
        /// favourite, 7 group ID, 8 type name, 9 project, 10 instrument, 11 notes, 12 second
        /// instrument, 13 voice-tag flag, 14 sequence number, 15 integration seconds, 16 last
        /// modified.
        /// </summary>
        IList<GoldfishMeasurement> ReadMeasurements(DBReader reader)
        {
            var measurements = new List<GoldfishMeasurement>();

            while (reader.Read())
            {
                int measId = reader.GetInt(0);
                // A measurement already in the cache is not rebuilt; its row only contributes the
                // group in column 7, so one measurement spread over several group rows ends up
                // with all of those groups.
                var temp = FindMeasurement(measId);
                if (temp != null)
                {
                    int groupId = reader.GetInt(7);
                    var existingGroup = FindGroup(groupId);
                    if (existingGroup != null && !temp.Groups.Contains(existingGroup))
                    {
                        temp.Groups.Add(existingGroup);
                    }

                    // Every row adds an entry, so a measurement returned on several rows appears
                    // that many times in the result, always as the same object.
                    measurements.Add(temp);
                    continue;
                }

                var meas = new GoldfishMeasurement();

                meas.Id = reader.GetInt(0);
                meas.Name = reader.GetString(1);
                // OldName starts equal to Name, giving later code the name as it was loaded.
                meas.OldName = meas.Name;
                meas.StartTime = reader.GetDateTime(2);
                meas.EndTime = reader.GetDateTime(3);
                meas.Place = FindPlace(reader.GetInt(4));
                meas.Person = FindPerson(reader.GetInt(5));
                meas.Favourite = reader.GetBool(6);
                meas.Project = FindProject(reader.GetInt(9));
                meas.Instrument = reader.GetString(10);
                meas.Notes = reader.GetString(11);
                meas.Instrument2 = reader.GetString(12);
                meas.HasVoiceTag = reader.GetBool(13);

                // Columns 14 to 16 are optional and only read when the reader holds a value,
                // otherwise the properties keep their defaults.
                if (reader[14] != null)
                {
                    meas.SequenceNum = reader.GetInt(14);
                }
                if (reader[15] != null)
                {
                    // The stored duration is a count of seconds, for example 1.5 becomes a
                    // TimeSpan of 1.5 seconds.
                    meas.IntegrationDuration = TimeSpan.FromSeconds(reader.GetFloat(15));
                }
                if (reader[16] != null)
                {
                    DateTime lm = reader.GetDateTime(16);
                    // The database value carries no kind, so it is marked as UTC without being
                    // converted.
                    meas.LastModified = DateTime.SpecifyKind(lm, DateTimeKind.Utc);
                }

                int gId = reader.GetInt(7);
                var group = FindGroup(gId);
                if (group != null)
                {
                    meas.Groups.Add(group);
                }

                string measTypeName = reader.GetString(8);
                // A type name not defined in the enum falls back to BasicFlag instead of throwing
                // from Enum.Parse.
                if (Enum.IsDefined(typeof(GoldfishMeasurementType), measTypeName))
                {
                    meas.Type = (GoldfishMeasurementType)Enum.Parse(typeof(GoldfishMeasurementType), measTypeName);
                }
                else
                {
                    meas.Type = GoldfishMeasurementType.BasicFlag;
                }
                // The instrument type is filled in only when the serial is a key of
                // AllInstrumentsDict; otherwise it keeps its default.
                if (AllInstrumentsDict.ContainsKey(meas.Instrument))
                {
                    meas.InstrumentType = AllInstrumentsDict[meas.Instrument].type;
                }

                measurements.Add(meas);
                // The new object also goes into the core-wide cache, which is what lets
                // FindMeasurement and later loads return this same instance.
                this.measurements.Add(meas);
            }

            // The reader is closed and disposed here, so callers pass ownership of it and must not
            // reuse it.
            reader.Close();
            reader.Dispose();

            return measurements;
        }

        public GoldfishMeasurement FindMeasurement(int measId)
        {
            // IDs of zero or below are treated as unsaved and never looked up in the cache.
            if (measId <= 0)
            {
                return null;
            }

            return measurements.Find(meas => meas.Id == measId);
        }

        /// <summary>
        /// Works only from the in-memory project list and returns direct children, matched by
        /// parent Id; grandchildren are not included.
        /// </summary>
        public IList<Project> LoadProjects(Project project)
        {
            var subprojects = new List<Project>();
            foreach (Project p in this.projects)
            {
                if (p.Parent != null && p.Parent.Id == project.Id)
                {
                    subprojects.Add(p);
                }
            }
            return subprojects;
        }

        public IList<System.DateTime> LoadRecentDownloadDates(TimeSpan span)
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                var command = new DBCommand("SELECT DISTINCT YEAR(StartTime), MONTH(StartTime), DAY(StartTime) FROM Measurement");
                command.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime DESC";
                // The window runs from span before today's midnight to tomorrow's midnight, so a
                // span of seven days covers the last seven days plus today.
                command.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                command.AddParameter("@End", DateTime.Now.Date.AddDays(1));
                var dateList = new List<System.DateTime>();
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        // The query returns year, month and day separately, which are rebuilt into
                        // a midnight DateTime; the Contains check keeps each date once.
                        var dt = new System.DateTime(reader.GetInt(0), reader.GetInt(1), reader.GetInt(2));
                        if (!dateList.Contains(dt))
                            dateList.Add(dt);
                    }
                }
                connection.Close();
                return dateList;
            }
        }

        /// <summary>
        /// Same window as LoadRecentDownloadDates, but on the LastUsed column, so it lists days on
        /// which measurements were last used rather than started.
        /// </summary>
        public IList<System.DateTime> LoadRecentUsedDates(TimeSpan span)
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();

                var command = new DBCommand("SELECT DISTINCT YEAR(LastUsed), MONTH(LastUsed), DAY(LastUsed) FROM Measurement");
                command.CommandText += " WHERE LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY LastUsed DESC";
                command.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                command.AddParameter("@End", DateTime.Now.Date.AddDays(1));
                var dateList = new List<System.DateTime>();
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        var dt = new System.DateTime(reader.GetInt(0), reader.GetInt(1), reader.GetInt(2));
                        if (!dateList.Contains(dt))
                            dateList.Add(dt);
                    }
                }

                connection.Close();
                return dateList;
            }
        }

        public IList<string> LoadRecentImportedCategories()
        {
            // Categories are the "program (file)" keys built by AddRecentlyImported.
            return recentlyImportedMeasurements.Keys.ToArray();
        }
        public IList<GoldfishMeasurement> LoadRecentImportedMeasurements(string category)
        {
            // An unknown category or one with no IDs returns an empty array without touching the
            // database.
            if (!recentlyImportedMeasurements.ContainsKey(category))
            {
                return new GoldfishMeasurement[0];
            }
            if (recentlyImportedMeasurements[category].Count == 0)
            {
                return new GoldfishMeasurement[0];
            }
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                // The IDs are integers, so joining them gives a plain numeric IN list such as
                // "3,7,12".
                string ids = string.Join(",", recentlyImportedMeasurements[category]);
                // Column 7 is the literal 0 instead of a group ID, so group lookup in
                // ReadMeasurements runs with ID 0; the remaining columns follow the layout
                // ReadMeasurements expects.
                var command = new DBCommand("SELECT Measurement.ID, Measurement.Name, StartTime, EndTime, Place, Person, Measurement.Favourite, 0, Type, Project, Instrument, Measurement.Notes, Instrument2, Not(VoiceTag IS NULL), SequenceNum, IntegrationDuration, LastModified FROM Measurement WHERE ID IN (" + ids + ") AND Deleted = FALSE ORDER BY StartTime");
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Records imported measurement IDs under a key made of program and file name; nothing is
        /// recorded when either name is null.
        /// </summary>
        public override void AddRecentlyImported(string programName, string fileName, IList<int> measurementIds)
        {
            if (programName == null || fileName == null)
            {
                return;
            }
            // For program "P" and file "f.csv" the key becomes "P (f.csv)", so separate files from
            // one program stay separate categories.
            string programFile = programName + " (" + fileName + ")";
            if (!recentlyImportedMeasurements.ContainsKey(programFile))
            {
                recentlyImportedMeasurements.Add(programFile, new List<int>());
            }
            var set = recentlyImportedMeasurements[programFile];
            foreach (int id in measurementIds)
            {
                // IDs of zero or below are skipped; IDs are appended to a list, so importing the
                // same ID twice stores it twice.
                if (id > 0)
                {
                    set.Add(id);
                }
            }
        }

        public IList<int> LoadYears()
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                var command = new DBCommand("SELECT DISTINCT YEAR(StartTime) FROM Measurement");
                // Deleted is compared with 0 here rather than FALSE, with the same intent as the
                // other queries.
                command.CommandText += " WHERE Deleted = 0 ORDER BY StartTime DESC";
                var yearSet = new List<int>();
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        // Repeated years are skipped, so the list holds each year once in the
                        // order the database returned them.
                        if (!yearSet.Contains(reader.GetInt(0)))
                            yearSet.Add(reader.GetInt(0));
                    }
                }
                connection.Close();
                return yearSet;
            }
        }

        public IList<int> LoadMonths(int year)
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                var command = new DBCommand("SELECT DISTINCT MONTH(StartTime) FROM Measurement");
                command.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime DESC";
                // The window runs from January 1 of the year to January 1 of the next; BETWEEN
                // includes that next New Year's midnight.
                command.AddParameter("@Start", new DateTime(year, 1, 1));
                command.AddParameter("@End", new DateTime(year, 1, 1).AddYears(1));
                var monthSet = new List<int>();
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        if (!monthSet.Contains(reader.GetInt(0)))
                            monthSet.Add(reader.GetInt(0));
                    }
                }
                connection.Close();
                return monthSet;
            }
        }

        public IList<int> LoadDays(int year, int month)
        {
            using (var connection = this.MainDatabaseReadOnly)
            {
                connection.Open();
                var command = new DBCommand("SELECT DISTINCT DAY(StartTime) FROM Measurement");
                command.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime DESC";
                // The window runs from the first of the month to the first of the next month, so
                // AddMonths(1) handles month lengths and the December to January rollover.
                command.AddParameter("@Start", new DateTime(year, month, 1));
                command.AddParameter("@End", new DateTime(year, month, 1).AddMonths(1));
                var daySet = new List<int>();
                using (var reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        if (!daySet.Contains(reader.GetInt(0)))
                            daySet.Add(reader.GetInt(0));
                    }
                }
                connection.Close();
                return daySet;
            }
        }

        public GoldfishMeasurement LoadMeasurement(int measId)
        {
            return LoadMeasurement(measId, this.MainDatabaseReadOnly);
        }

        /// <summary>
        /// The caller supplies the connection; it is opened and closed here, and the first matching
        /// non-deleted measurement is returned, or null if none matches.
        /// </summary>
        public GoldfishMeasurement LoadMeasurement(int measId, DBConnection connection)
        {
            connection.Open();
            DBCommand command = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
            command.CommandText += " WHERE ID = @ID AND Deleted = FALSE";
            command.AddParameter("@ID", measId);
            DBReader reader = connection.ExecuteReader(command);
            var measurements = ReadMeasurements(reader);
            connection.Close();

            if (measurements.Count >= 1)
            {
                return measurements[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Needs an exact start-time match on either instrument column; when several rows match,
        /// the first one read is returned.
        /// </summary>
        public GoldfishMeasurement LoadMeasurement(string instrument, DateTime startTime)
        {
            var connection = this.MainDatabaseReadOnly;
            {
                connection.Open();
                DBCommand command = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                command.CommandText += " WHERE (Instrument = @Instrument OR Instrument2 = @Instrument) AND StartTime = @StartTime AND Deleted = FALSE";
                command.AddParameter("@Instrument", instrument);
                command.AddParameter("@StartTime", startTime);
                var reader = connection.ExecuteReader(command);
                var result = ReadMeasurements(reader);
                connection.Close();

                if (result.Count >= 1)
                {
                    return result[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Runs in four steps: find instrument containers, drop instruments that have disconnected,
        /// connect newly found instruments, then add those to every container.
        /// </summary>
        void GetAvailableInstruments()
        {
            // Get any new instrument containers.
            List<InstrumentContainer> containers = new List<InstrumentContainer>();
            foreach (InstrumentContainer icp in this.Plugins.InstrumentContainerPlugins)
            {
                foreach (string[] infos in icp.Find())
                {
                    // A new container object is created for every entry each plugin finds, whether
                    // or not an equal container is already tracked.
                    InstrumentContainer container = icp.Create(this, infos);
                    containers.Add(container);
                }
            }
            foreach (InstrumentContainer icon in containers)
            {
                // Containers are compared with Contains, so a newly built container equal to a
                // tracked one is removed while the tracked instance stays.
                if (!InstrumentContainers.Contains(icon))
                {
                    InstrumentContainers.Add(icon);
                    // Start watching for connections.
                    icon.Initialise();
                }
                else
                {
                    icon.Remove();
                }
            }

            // If there are any disconnects then just remove them from connectedInstruments.
            List<SLM> rm = new List<SLM>();
            foreach (SLM inst in this.connectedInstruments)
            {
                if (!inst.IsConnected)
                {
                    rm.Add(inst);
                }
            }

            foreach (SLM loop in rm)
            {
                connectedInstruments.Remove(loop);
                // A copy is iterated because empty containers are removed from
                // InstrumentContainers inside the loop.
                List<InstrumentContainer> conts = this.InstrumentContainers.ToList();
                foreach (InstrumentContainer ic in conts)
                {
                    ic.RemoveInstrument(loop);
                    // A container left with no used slots after the removal is shut down and
                    // dropped.
                    if (ic.UsedSlotCount == 0)
                    {
                        // No longer needed.
                        ic.Remove();
                        InstrumentContainers.Remove(ic);
                    }
                }
            }

            // Next get possible / connected SLM instruments.
            List<SLM> instrumentsPossible = new List<SLM>();
            foreach (var ip in Plugins.InstrumentPlugins)
            {
                // Only plugins that are SLM take part; each gets the connection plugins whose Type
                // is among its supported connection types.
                if (ip is SLM)
                {
                    var connections = new List<Connection>();
                    foreach (var cp in this.Plugins.ConnectionPlugins)
                    {
                        // See if any of the connection plugins match the instrument
                        // plugins supported connection types.
                        if (ip.SupportedConnectionTypes.Contains(cp.Type))
                        {
                            connections.Add(cp);
                        }
                    }

                    foreach (var instPoss in ((SLM)ip).ListInstruments(this, connections))
                    {
                        // Instruments already in connectedInstruments are left out before any
                        // connection attempt.
                        if (!InstrumentBase.AlreadyConnected(instPoss, connectedInstruments))
                        {
                            instrumentsPossible.Add(instPoss);
                        }
                    }
                }
            }

            foreach (var fakeInst in fakeInstruments)
            {
                // Every pass builds a fresh instance of each stored fake instrument, with a new
                // connection made from its saved connection info.
                instrumentsPossible.Add((SLM)fakeInst.Create(fakeInst.Connection.Create(fakeInst.Connection.ConnectionInfo), this));
            }

            List<SLM> instrumentsConnected = new List<SLM>();
            foreach (var inst in instrumentsPossible)
            {
                // The noise system is set to Class2 before connecting each candidate.
                inst.CurrentNoiseSystem = NoiseSystem.Class2;
                try
                {
                    // A candidate that fails with a CommunicationException is skipped and stays
                    // disconnected.
                    inst.Connect();
                }
                catch (CommunicationException)
                {
                    continue;
                }

                bool found = false;
                for (int i = 0; i < connectedInstruments.Count; ++i)
                {
                    // If an equal instrument is already connected, the new instance is
                    // disconnected and not added, so the existing one keeps its place.
                    if (connectedInstruments[i].Equals(inst))
                    {
                        inst.Disconnect();
                        found = true;
                    }
                }
                if (!found)
                {
                    instrumentsConnected.Add(inst);
                }
            }

            foreach (var inst in instrumentsConnected)
            {
                // Add to master connected instruments list first.
                connectedInstruments.Add(inst);

                // Add to relevant instrument container(s).
                foreach (InstrumentContainer ic in InstrumentContainers)
                {
                    // Every container is offered the instrument, so any container that accepts it
                    // will hold it.
                    ic.AddInstrument(inst);
                }
            }

            // If there has been any changes do a remote search.
            if (instrumentsConnected.Count > 0 || rm.Count > 0)
            {
                ForceRemoteSearch();
            }
        }

        /// <summary>
        /// Stores a fake instrument built from the first SLM plugin named instType and the first
        /// connection plugin of type connType; if neither matches, nothing is stored.
        /// </summary>
        public void AddFakeInstrument(string instType, string connType, ConnectionInfo connInfo)
        {
            foreach (var ip in plugins.InstrumentPlugins)
            {
                if (ip.InstrumentTypeName == instType && ip is SLM)
                {
                    foreach (var cp in plugins.ConnectionPlugins)
                    {
                        if (cp.Type == connType)
                        {
                            var fake = (SLM)ip.Create(cp.Create(connInfo), this);
                            // The stored instance serves as a template; GetAvailableInstruments
                            // creates and connects fresh copies of it.
                            fakeInstruments.Add(fake);
                            return;
                        }
                    }
                }
            }
        }
    }
}
