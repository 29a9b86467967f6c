/*
 * Reads a doseBadge Access database through the ACE OLEDB provider and turns its contents into the
 * program's people, places, instruments, calibrations and measurements. People and places are read
 * first. Their source IDs are mapped to new IDs in two lookup dictionaries, which the measurement
 * pass then uses to link each measurement to its wearer and location. Each measurement row becomes
 * a BasicMeasurement with its acoustic values, shared calibration records, an optional cursor
 * marker and a parsed time history. All of these are collected in the public list properties. When
 * a GoldfishCore is set, people, places and instruments are also registered with it and the
 * measurements are stored through it. Without a core the import is "file only", and IDs come from
 * an optional counter delegate or stay at zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using static SolvoZo.Betta.Data.ImportExport.MtpInfo;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using Microsoft.Win32;
using Calculation = SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// Can be driven two ways. The first is SetupImport followed by DoImport, which runs on a
    /// thread-pool thread and calls back when finished. The second is ImportDBD, which runs
    /// synchronously and takes an ID generator. Both read in the same order.
    /// </summary>
    public class DoseBadgeDatabase : Betta.Data.ImportExport.IDataImport
    {
        /// <summary>
        /// Null for a "file only" import. GetPeople, GetPlaces and GetMeasurements all branch on it
        /// to decide between filling the simple result classes and registering records with the
        /// core.
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// Set only by SetupImport. DoImport opens this path, and GetMeasurements passes its file
        /// name part on when storing into the core.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Written from the import thread while DoImport runs, so readers of Status see the current
        /// phase text.
        /// </summary>
        private string status;

        private const string LOGGER_CATEGORY_ERROR = "Error.DoseBadgeDatabase";
        private const string LOGGER_CATEGORY_INFO = "Info.DoseBadgeDatabase";

        /// <summary>
        /// doseBadge stores dates as fractional days counted from this day. A stored 0.0 therefore
        /// decodes to REF_DATE itself, which the calibration code treats as "no date".
        /// </summary>
        private static readonly DateTime REF_DATE = new DateTime(1900, 1, 1);
        /// <summary>
        /// {0} is replaced with the database path. The quotes around it let paths containing spaces
        /// or semicolons reach the provider as one value.
        /// </summary>
        private const string DATASOURCE = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=\"{0}\"";

        // Lookup dictionaries to track ID mappings during import
        Dictionary<int, int> placeIDLookup = new Dictionary<int, int>();
        /// <summary>
        /// Each dictionary maps a source table ID to the ID given here. IDs come from the core,
        /// from nextUniqueID, or are 0. The dictionaries are filled by GetPeople and GetPlaces and
        /// read by GetMeasurements. Dictionary.Add throws on a repeated source ID, and that
        /// exception ends the import in the caller's catch.
        /// </summary>
        Dictionary<int, int> personIDLookup = new Dictionary<int, int>();

        /// <summary>
        /// Starts every result list empty, so callers can read them even after a failed import.
        /// </summary>
        public DoseBadgeDatabase()
        {
            MeasurementsProperty = new List<Measurement>();
            InstrumentsProperty = new List<MtpInfo.Instrument>();
            PeopleProperty = new List<Person>();
            PlacesProperty = new List<Place>();
            OrganisationsProperty = new List<OrganisationObject>();
        }

        public List<Measurement> MeasurementsProperty { get; set; }
        public List<MtpInfo.Instrument> InstrumentsProperty { get; set; }
        public List<Person> PeopleProperty { get; set; }
        public List<Place> PlacesProperty { get; set; }
        public List<OrganisationObject> OrganisationsProperty { get; set; }

        /// <summary>
        /// Checks whether the ACE provider for accessing an Access database is installed.
        /// </summary>
        public static bool IsACEProviderInstalled
        {
            get
            {
                // The provider must be registered as a COM class under HKEY_CLASSES_ROOT. Only
                // then is the DLL looked for on disk.
                if (Registry.ClassesRoot.OpenSubKey("Microsoft.ACE.OLEDB.12.0") != null)
                {
                    // Looks in the native Common Files folder first. On a 64-bit process this is
                    // the 64-bit location.
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\OFFICE14\ACEOLEDB.DLL";
                    if (System.IO.File.Exists(path))
                    {
                        return true;
                    }
                    else
                    {
                        // Check the 32 Bit directory specifically
                        path = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) + @"\Microsoft Shared\OFFICE14\ACEOLEDB.DLL";
                        // The 32-bit Common Files folder is checked as a fallback. The property is
                        // true only when both the registry key and the DLL are present.
                        return System.IO.File.Exists(path);
                    }
                }

                return false;
            }
        }

        public int Progress
        {
            // -1 is returned at all times, so no numeric progress is reported. Status text is the
            // only progress signal.
            get { return -1; }
        }

        public string Status
        {
            get { return status; }
        }

        public string Name
        {
            get { return "doseBadge Database"; }
        }

        public string FileExtension
        {
            get { return "dbd"; }
        }

        /// <summary>
        /// Names of the keys that SetupImport reads from its dictionary. "Core" may map to null for
        /// a file-only import.
        /// </summary>
        public string[] ImportProperties
        {
            get { return new[] { "Core", "FileName" }; }
        }

        /// <summary>
        /// Must be called before DoImport. A missing key yields null and leaves the import in
        /// file-only mode or with no file name, and the casts throw if the values have other types.
        /// </summary>
        public void SetupImport(System.Collections.IDictionary properties)
        {
            core = (GoldfishCore)properties["Core"];
            fileName = (string)properties["FileName"];
        }

        public void DoImport(Action callback)
        {
            // The work runs on a thread-pool thread, and the caller is told of completion only
            // through the callback.
            System.Threading.ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    // Create Access Database Connection
                    DbConnection connection = new OleDbConnection(string.Format(DATASOURCE, fileName));
                    // Any failure from here on, including a missing provider, a bad path or an
                    // exception thrown inside the Get methods, jumps to the catch. The import is
                    // then logged as failed, and whatever lists were already filled are kept.
                    connection.Open();

                    // People records must be read before attempting time series data
                    status = string.Format(Language.Importing_, Language.PeopleAndPlaces);
                    // GetMeasurements resolves personnelID and locationID through the lookups that
                    // these two calls fill. Running it first would leave every measurement without
                    // a Person or Place.
                    GetPeople(connection);
                    GetPlaces(connection);

                    status = string.Format(Language.Importing_, Squid.Languages.Language.Measurements);
                    GetMeasurements(connection);

                    // Close Access Database
                    connection.Close();
                    connection.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Error(e, LOGGER_CATEGORY_ERROR, "Import Failed");
                }

                // Runs after both success and failure, because the catch swallows the exception.
                // The callback must therefore inspect the result lists rather than assume success.
                callback();
            });
        }

        /// <summary>
        /// Synchronous variant that does not use the fileName and core fields set by SetupImport.
        /// Every new person, place, calibration and measurement sequence number is drawn from
        /// nextUniqueID.
        /// </summary>
        public void ImportDBD(string filename, Func<int> nextUniqueID)
        {
            try
            {
                // Create Access Database Connection
                DbConnection connection = new OleDbConnection(string.Format(DATASOURCE, filename));
                connection.Open();

                // People records must be read before attempting time series data
                status = string.Format(Language.Importing_, Language.PeopleAndPlaces);
                // Same ordering rule as DoImport: the ID lookups must exist before measurements
                // are read.
                GetPeople(connection, nextUniqueID);
                GetPlaces(connection, nextUniqueID);

                status = string.Format(Language.Importing_, Squid.Languages.Language.Measurements);
                GetMeasurements(connection, nextUniqueID);

                // Close Access Database
                connection.Close();
                connection.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e, LOGGER_CATEGORY_ERROR, "Import Failed");
            }
        }

        /// <summary>
        /// Reads every location joined to its site. It skips the built-in placeholder row, then
        /// creates a Place and a matching OrganisationObject for each remaining row and records the
        /// source-to-new ID mapping.
        /// </summary>
        private void GetPlaces(DbConnection connection, Func<int> nextUniqueID = null)
        {
            // The INNER JOIN keeps only locations whose site value matches a row in sites, so a
            // location with an unmatched site is not imported.
            DbCommand places = new OleDbCommand("SELECT " +
                "locationID, " +
                "location_name, " +
                "site_name, " +
                "location_notes " +
                "FROM locations " +
                "INNER JOIN sites ON locations.site = sites.site");

            places.Connection = connection;
            DbDataReader reader = places.ExecuteReader();

            while (reader.Read())
            {
                // Rows without an ID or a location name are dropped entirely. Measurements
                // pointing at such a row then get no Place.
                if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                {
                    int doseBadgeLocationID = reader.GetInt32(0);
                    string locationName = reader.GetString(1).Trim();

                    // The placeholder is recognised only by both ID 1 and its exact trimmed name.
                    // A real location with ID 1 and another name is imported normally. The
                    // placeholder never enters placeIDLookup, so measurements linked to it get no
                    // Place.
                    if (doseBadgeLocationID == 1 && locationName == "(no place)")
                    {
                        // This is the default no place and no site entries
                        // Heaven help us if anyone does make a site called no place / no site.
                        continue;
                    }

                    string siteName = "";
                    if (!reader.IsDBNull(2))
                    {
                        siteName = reader.GetString(2).Trim();
                    }

                    // The placeholder site name is stored as an empty string so it never shows as
                    // a real site.
                    if (siteName == "(no site)")
                    {
                        siteName = "";
                    }

                    string notes = "";
                    if (!reader.IsDBNull(3))
                    {
                        notes = reader.GetString(3).Trim();
                    }

                    Place place = new Place();
                    place.Name = locationName;
                    place.Site = siteName;
                    place.Notes = notes;

                    OrganisationObject organisationObj = new OrganisationObject();

                    // Only file-only imports fill Fields, Notes and Type. With a core the
                    // OrganisationObject carries just the Id.
                    if (core == null)
                    {
                        // Doing a "file only" import, add properties to simple class
                        organisationObj.Fields = new List<Tuple<string, string>>();
                        organisationObj.Fields.Add(new Tuple<string, string>("Name", locationName));
                        organisationObj.Fields.Add(new Tuple<string, string>("Site", siteName));
                        organisationObj.Fields.Add(new Tuple<string, string>("Notes", notes));
                        organisationObj.Notes = notes;

                        organisationObj.Type = "Place";
                    }

                    // The ID stays 0 when there is neither a core nor a generator. Every place
                    // then maps to 0 in placeIDLookup.
                    int goldfishID = 0;

                    if (core != null)
                    {
                        goldfishID = core.FindCreatePlace(place);
                    }

                    // When a generator is given, its value replaces any ID returned by the core
                    // and is also written to the Place.
                    if (nextUniqueID != null)
                    {
                        goldfishID = nextUniqueID();
                        place.Id = goldfishID;
                    }

                    organisationObj.Id = goldfishID;

                    OrganisationsProperty.Add(organisationObj);

                    // Keyed by the doseBadge locationID that measurements reference.
                    placeIDLookup.Add(doseBadgeLocationID, goldfishID);

                    PlacesProperty.Add(place);
                }
            }

            reader.Close();
            reader.Dispose();
        }

        /// <summary>
        /// Mirrors GetPlaces for the personnel table. It reads name, job, employee number,
        /// department and notes, skips the placeholder row, and records a Person and an
        /// OrganisationObject with the source-to-new ID mapping.
        /// </summary>
        private void GetPeople(DbConnection connection, Func<int> nextUniqueID = null)
        {
            // The bracketed column name is needed because it contains a space. The INNER JOIN
            // drops people whose department has no matching row.
            DbCommand people = new OleDbCommand("SELECT " +
                "personnelID, " +
                "lastname, " +
                "firstname, " +
                "[Job Title], " +
                "EmployeeNumber, " +
                "dept_name, " +
                "Notes " +
                "FROM personnel " +
                "INNER JOIN departments ON personnel.department = departments.department");

            people.Connection = connection;
            DbDataReader reader = people.ExecuteReader();

            while (reader.Read())
            {
                // A person needs both an ID and a last name. First names and other fields may be
                // null and then become empty strings.
                if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                {
                    int doseBadgePersonnelID = reader.GetInt32(0);
                    string lastName = reader.GetString(1).Trim();

                    // As with places, the placeholder row is identified by ID 1 plus its exact
                    // trimmed name, and it is never added to personIDLookup.
                    if (doseBadgePersonnelID == 1 && lastName == "(no person)")
                    {
                        // This is the default no person and no department entries
                        // Heaven help us if anyone does make a person called no person / no department.
                        continue;
                    }

                    string firstNames = "";
                    if (!reader.IsDBNull(2))
                    {
                        firstNames = reader.GetString(2).Trim();
                    }

                    string jobTitle = "";
                    if (!reader.IsDBNull(3))
                    {
                        jobTitle = reader.GetString(3).Trim();
                    }

                    string identifier = "";
                    if (!reader.IsDBNull(4))
                    {
                        identifier = reader.GetString(4).Trim();
                    }

                    string dept = "";
                    if (!reader.IsDBNull(5))
                    {
                        dept = reader.GetString(5).Trim();
                    }

                    // Both placeholder department spellings are mapped to an empty department.
                    if (dept == "(no department)" || dept == "(no workgroup)")
                    {
                        dept = "";
                    }

                    string notes = "";
                    if (!reader.IsDBNull(6))
                    {
                        notes = reader.GetString(6).Trim();
                    }

                    Person person = new Person();
                    person.FirstNames = firstNames;
                    person.LastName = lastName;
                    person.JobTitle = jobTitle;
                    person.Identifier = identifier;
                    person.Department = dept;
                    person.Notes = notes;

                    OrganisationObject organisationObj = new OrganisationObject();

                    // In file-only mode the person's fields are copied as name/value pairs. Their
                    // order is FirstNames, LastName, JobTitle, Identifier, Department, Notes.
                    if (core == null)
                    {
                        // Doing a "file only" import, add properties to simple class
                        organisationObj.Fields = new List<Tuple<string, string>>();
                        organisationObj.Fields.Add(new Tuple<string, string>("FirstNames", firstNames));
                        organisationObj.Fields.Add(new Tuple<string, string>("LastName", lastName));
                        organisationObj.Fields.Add(new Tuple<string, string>("JobTitle", jobTitle));
                        organisationObj.Fields.Add(new Tuple<string, string>("Identifier", identifier));
                        organisationObj.Fields.Add(new Tuple<string, string>("Department", dept));
                        organisationObj.Fields.Add(new Tuple<string, string>("Notes", notes));
                        organisationObj.Notes = notes;

                        organisationObj.Type = "Person";
                    }

                    // Same ID rules as places: 0 by default, replaced by the core's ID, and then
                    // by the generator's value when one is supplied.
                    int goldfishID = 0;

                    if (core != null)
                    {
                        goldfishID = core.FindCreatePerson(person);
                    }

                    if (nextUniqueID != null)
                    {
                        goldfishID = nextUniqueID();
                        person.Id = goldfishID;
                    }

                    organisationObj.Id = goldfishID;

                    OrganisationsProperty.Add(organisationObj);

                    // GetMeasurements reads this to attach the new person ID to each measurement.
                    personIDLookup.Add(doseBadgePersonnelID, goldfishID);

                    PeopleProperty.Add(person);
                }
            }

            reader.Close();
            reader.Dispose();
        }

        /// <summary>
        /// Reads every measurement row, decodes its fields and dates, and builds the acoustic
        /// values, calibrations, cursor marker and time history. Each record is held in a
        /// DoseBadgeMeasurement until all rows are read. Sequence numbers and calibration links are
        /// then assigned, and everything is appended to MeasurementsProperty. With a core the
        /// records are also stored.
        /// </summary>
        private void GetMeasurements(DbConnection connection, Func<int> nextUniqueID = null)
        {
            // The ordinal positions of these columns are what the reader calls below use, so
            // inserting or reordering a column here shifts every index that follows.
            DbCommand first = new OleDbCommand("SELECT " +
                "measID, " +
                "read_order, " +
                "meas_time, " +
                "run_time, " +
                "badge, " +
                "reader, " +
                "threshold, " +
                "doubling, " +
                "criterion_level, " +
                "criterion_time, " +
                "time_constant, " +
                "cal1_offset, " +
                "cal1_time, " +
                "cal2_offset, " +
                "cal2_time, " +
                "badge_recal, " +
                "dose, " +
                "dose5, " +
                "exp, " +
                "exp5, " +
                "est_dose, " +
                "est_dose5, " +
                "est_exp, " +
                "est_exp5, " +
                "leq, " +
                "sel, " +
                "lepd, " +
                "lavg, " +
                "twa, " +
                "peak, " +
                "peak_level, " +
                "ol, " +
                "overload_level, " +
                "batt, " +
                "reset_time, " +
                "reader_recal, " +
                "personnelID, " +
                "locationID, " +
                "notes, " +
                "cursor1Position, " +
                "cursor2Position " +
                "FROM measurements");
            first.Connection = connection;

            // Stores measurement and time history array for our own measurement objects, now we've been sent
            // every bit of info, put them together.
            List<DoseBadgeDataHelper.DoseBadgeMeasurement> hybridMeasurements = new List<DoseBadgeDataHelper.DoseBadgeMeasurement>();

            // Counts only rows that pass the null check below. It supplies the default name when
            // read_order is null, so the third valid row without a read_order is named "3".
            int measurementCount = 0;

            // Calibrations shared across measurements. A later measurement whose calibration time
            // matches an earlier one reuses the same object instead of creating a duplicate.
            List<BasicMeasurement> calibrations = new List<BasicMeasurement>();

            DbDataReader reader = first.ExecuteReader();
            while (reader.Read())
            {
                // measID, meas_time, run_time and badge must all be present. Any other null column
                // falls back to the defaults passed to the helper calls below.
                if (!reader.IsDBNull(0) && !reader.IsDBNull(2) && !reader.IsDBNull(3) && !reader.IsDBNull(4))
                {
                    // Incremented before the try, so a row that fails inside still uses up a name
                    // number.
                    measurementCount++;

                    try
                    {
                        // measID = a unique number for the measurement referenced in the time history field
                        int uniqueSequenceNumber = reader.GetInt32(0);

                        // read_order = the order in which the measurements are to be read, as some users have conducted measurements then
                        // changed their mind and altered the observation order
                        string name = DoseBadgeDataHelper.GetInt32Default(reader, 1, measurementCount).ToString();

                        // Both values are fractional days. run_time is a duration and is not
                        // measured from REF_DATE.
                        double measTime = reader.GetDouble(2);
                        double runTime = reader.GetDouble(3);

                        // The badge serial. Column 5 is the reader serial and becomes "Unknown"
                        // when null.
                        string instrument = reader.GetString(4);
                        string instrument2 = DoseBadgeDataHelper.GetStringDefault(reader, 5, "Unknown");

                        // threshold = the integrator predefined index that is being used
                        int threshold = DoseBadgeDataHelper.GetInt32Default(reader, 6, 80);

                        // doubling = the exchange_rate predefined index that is being used
                        int doubling = DoseBadgeDataHelper.GetInt32Default(reader, 7, 3);

                        // criterion_level = the dBA level to reach over the measurement duration to give 100% daily noise dose
                        int criterion_level = DoseBadgeDataHelper.GetInt32Default(reader, 8, 85);

                        // criterion_time = the time period that is deemed to be a full shift
                        int criterion_time = DoseBadgeDataHelper.GetInt32Default(reader, 9, 28800);

                        // time_constant = the name of the time weighting
                        string time_constant = DoseBadgeDataHelper.GetStringDefault(reader, 10, "None");

                        // A cal time of 0.0 decodes to REF_DATE, which is later read as "no
                        // calibration".
                        double cal1_offset = DoseBadgeDataHelper.GetDoubleDefault(reader, 11, 0.0);
                        double cal1_time = DoseBadgeDataHelper.GetDoubleDefault(reader, 12, 0.0);
                        double cal2_offset = DoseBadgeDataHelper.GetDoubleDefault(reader, 13, 0.0);
                        double cal2_time = DoseBadgeDataHelper.GetDoubleDefault(reader, 14, 0.0);
                        double badge_recal = DoseBadgeDataHelper.GetDoubleDefault(reader, 15, 0.0);

                        // NaN marks a missing value. Every value below is added only when it is
                        // neither NaN nor zero or less.
                        double dose = DoseBadgeDataHelper.GetDoubleDefault(reader, 16, double.NaN);
                        double dose5 = DoseBadgeDataHelper.GetDoubleDefault(reader, 17, double.NaN);
                        double exp = DoseBadgeDataHelper.GetDoubleDefault(reader, 18, double.NaN);
                        double est_dose = DoseBadgeDataHelper.GetDoubleDefault(reader, 20, double.NaN);
                        double est_dose5 = DoseBadgeDataHelper.GetDoubleDefault(reader, 21, double.NaN);
                        double est_exp = DoseBadgeDataHelper.GetDoubleDefault(reader, 22, double.NaN);

                        double leq = DoseBadgeDataHelper.GetDoubleDefault(reader, 24, double.NaN);
                        double sel = DoseBadgeDataHelper.GetDoubleDefault(reader, 25, double.NaN);
                        double lepd = DoseBadgeDataHelper.GetDoubleDefault(reader, 26, double.NaN);
                        double lavg = DoseBadgeDataHelper.GetDoubleDefault(reader, 27, double.NaN);
                        double twa = DoseBadgeDataHelper.GetDoubleDefault(reader, 28, double.NaN);

                        bool peak = DoseBadgeDataHelper.GetBooleanDefault(reader, 29, false);
                        // Read as an integer and widened to double. A zero level suppresses the
                        // LCPeak value even when the peak flag is set.
                        double peak_level = DoseBadgeDataHelper.GetInt32Default(reader, 30, 0);

                        // ol = Boolean field set true if the wearer has overloaded
                        bool overload = DoseBadgeDataHelper.GetBooleanDefault(reader, 31, false);

                        // batt = Indicates that the battery was low during the measurement period
                        bool batt = DoseBadgeDataHelper.GetBooleanDefault(reader, 33, false);

                        // reset_time = time the instrument was reset after the measurement had completed
                        double reset_time = DoseBadgeDataHelper.GetDoubleDefault(reader, 34, 0.0);

                        // reader_recal = the recent recalibration date for the instrument
                        double reader_recal = DoseBadgeDataHelper.GetDoubleDefault(reader, 35, 0.0);

                        // The personnel and location information are stored by ID's from another table which we need to add
                        int person_ID = DoseBadgeDataHelper.GetInt32Default(reader, 36, -1);
                        // -1 means no link, and IDs absent from the lookups are also ignored.
                        int location_ID = DoseBadgeDataHelper.GetInt32Default(reader, 37, -1);

                        // notes = a string describing the circumstances of each measurement
                        string notes = DoseBadgeDataHelper.GetStringDefault(reader, 38, "").Trim();

                        double cursor1Position = DoseBadgeDataHelper.GetDoubleDefault(reader, 39, 0.0);
                        double cursor2Position = DoseBadgeDataHelper.GetDoubleDefault(reader, 40, 0.0);


                        // Decode the stored values into useful information

                        // meas_time and run_time are two double values in days, the start time being stored relative to 01/01/1900
                        // We need to take this base value and add the double value to get the actual start time, then add the duration
                        // to get the finish time
                        DateTime measure_start_time = REF_DATE.AddDays(measTime);
                        // Using 'AddSeconds' means we loose the higher accuracy decimal days rounding (i.e. accurate to 14.4 milliseconds)
                        TimeSpan measure_duration = TimeSpan.FromDays(runTime);
                        // Example: measTime 2.5 and runTime 0.25 give a start at noon two and a
                        // half days after REF_DATE and a finish six hours later.
                        DateTime meas_finish_time = measure_start_time.Add(measure_duration);

                        // Each of these timestamps uses the same day-offset encoding as the
                        // measurement start.
                        DateTime cal1_date = REF_DATE.AddDays(cal1_time);
                        DateTime cal2_date = REF_DATE.AddDays(cal2_time);
                        DateTime recal_date = REF_DATE.AddDays(badge_recal);

                        DateTime reset_stamp = REF_DATE.AddDays(reset_time);
                        DateTime reader_stamp = REF_DATE.AddDays(reader_recal);

                        List<Measurement> timeHistory = new List<Measurement>();

                        // Create a new Betta measurement, fill in the names of channels to import while referring to each field
                        BasicMeasurement measurement = new BasicMeasurement();
                        measurement.TypeName = "Measurement";
                        measurement.Add(new BasicValue("Name", name));
                        measurement.Add(new BasicValue("StartTime", measure_start_time));
                        measurement.Add(new BasicValue("EndTime", meas_finish_time));
                        measurement.Add(new BasicValue("Type", "doseBadge"));
                        // The factory calibration is taken as one year before the badge
                        // recalibration date, keeping only the date part.
                        measurement.Add(new BasicValue("LastFactoryCal", recal_date.AddYears(-1).Date));
                        measurement.Add(new BasicValue("Instrument", instrument));
                        measurement.Add(new BasicValue("Instrument2", instrument2));
                        measurement.Add(new BasicValue("Notes", notes));
                        measurement.Add(new BasicValue("LastUsed", DateTime.Now));

                        // Flags are joined with semicolons. An overloaded, low-battery record ends
                        // up as "NoOL;DLFinalised;Overload;LowBattery".
                        measurement.ParameterData = "NoOL;DLFinalised";
                        if (overload)
                        {
                            measurement.ParameterData += ";Overload";
                        }

                        if (batt)
                        {
                            measurement.ParameterData += ";LowBattery";
                        }

                        // doubling is cast directly to the ExchangeRate enum. time_constant must
                        // be an exact TimeWeighting member name, and a name that does not parse
                        // throws an exception that is not a DbException, so the whole import stops
                        // in the caller's catch.
                        Calculation.Integrator integrator = new Calculation.Integrator("Custom", (Calculation.ExchangeRate)doubling, (Calculation.TimeWeighting)Enum.Parse(typeof(Calculation.TimeWeighting), time_constant), threshold, criterion_level, criterion_time, Calculation.FrequencyWeighting.NoWeighting);

                        Calculation.Integrator.CheckPredefinedIntegrators(integrator);

                        // The fixed LAeq name and the integrator-specific Leq name below are
                        // stored as separate values, one from leq and one from lavg.
                        if (!double.IsNaN(leq) && leq > 0.0)
                        {
                            AcousticValue LAeq = new AcousticValue("LAeq", leq, "dB", integrator.ToDBParamData(), 1);
                            measurement.Add(LAeq);
                        }

                        // LeqTypeString and AppendTypeString come from the integrator, so value
                        // names change with the threshold, exchange rate and criterion settings.
                        if (!double.IsNaN(lavg) && lavg > 0.0)
                        {
                            AcousticValue ImportedLeq = new AcousticValue(integrator.LeqTypeString, lavg, "dB", integrator.ToDBParamData(), 1);
                            measurement.Add(ImportedLeq);
                        }

                        if (!double.IsNaN(lepd) && lepd > 0.0)
                        {
                            measurement.Add(new AcousticValue("LEPd" + integrator.AppendTypeString, lepd, "dB", integrator.ToDBParamData(), 1));
                        }

                        if (!double.IsNaN(twa) && twa > 0.0)
                        {
                            measurement.Add(new AcousticValue("TWA" + integrator.AppendTypeString, twa, "dB", integrator.ToDBParamData(), 1));
                        }

                        if (!double.IsNaN(sel) && sel > 0.0)
                        {
                            measurement.Add(new AcousticValue("LAE" + integrator.AppendTypeString, sel, "dB", integrator.ToDBParamData(), 1));
                        }

                        // Exposure is stored in Pa²h with three decimals, while dose percentages
                        // use two.
                        if (!double.IsNaN(exp) && exp > 0.0)
                        {
                            measurement.Add(new AcousticValue("Exposure" + integrator.AppendTypeString, exp, "Pa2h", 3));
                        }

                        if (!double.IsNaN(dose) && dose > 0.0)
                        {
                            measurement.Add(new AcousticValue("Dose" + integrator.AppendTypeString, dose, "%", 2));
                        }

                        // An estimated dose is taken from the file when it is present. Otherwise
                        // it is derived from the measured dose in the else branch.
                        if (!double.IsNaN(est_dose) && est_dose > 0.0)
                        {
                            try
                            {
                                // Time weighted dose is overflowing, use either exposure or get the estimated dose from leq
                                if (est_dose > 100000.0)
                                {
                                    // Stored values above 100000 are replaced by scaling the
                                    // measured dose to the criterion time. Example: dose 50, a
                                    // 28800 s criterion time and a 14400 s run give 50 × 28800 /
                                    // 14400 = 100, rounded up to 100.
                                    est_dose = dose * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                                    est_dose = (float)Math.Ceiling(est_dose);
                                }
                                measurement.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, est_dose, "%", 2));
                            }
                            catch (FormatException)
                            {
                                // Invalid number format
                            }
                        }
                        else if (!double.IsNaN(dose) && dose > 0.0)
                        {
                            // Same scaling when no estimate is stored. A 7200 s run with dose 10
                            // and a 28800 s criterion time gives 40.
                            double estimated = dose * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                            estimated = (float)Math.Ceiling(estimated);
                            measurement.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, estimated, "%", 2));
                        }

                        // The dose5 and est_dose5 pair goes through the same rules as dose and
                        // est_dose and is added under the same value names.
                        if (!double.IsNaN(dose5) && dose5 > 0.0)
                        {
                            measurement.Add(new AcousticValue("Dose" + integrator.AppendTypeString, dose5, "%", 2));
                        }

                        if (!double.IsNaN(est_dose5) && est_dose5 > 0.0)
                        {
                            try
                            {
                                // Time weighted dose is overflowing, use either exposure or get the estimated dose from leq
                                if (est_dose5 > 100000.0)
                                {
                                    est_dose5 = dose5 * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                                    est_dose5 = (float)Math.Ceiling(est_dose5);
                                }
                                measurement.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, est_dose5, "%", 2));
                            }
                            catch (FormatException)
                            {
                                // Invalid number format
                            }
                        }
                        else if (!double.IsNaN(dose5) && dose5 > 0.0)
                        {
                            double estimated = dose5 * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                            estimated = (float)Math.Ceiling(estimated);
                            measurement.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, estimated, "%", 2));
                        }

                        // Estimated exposure follows the same fallback and overflow rules as the
                        // estimated dose, using the measured exposure.
                        if (!double.IsNaN(est_exp) && est_exp > 0.0)
                        {
                            if (est_exp > 100000.0)
                            {
                                est_exp = exp * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                                est_exp = (float)Math.Ceiling(est_exp);
                            }
                            measurement.Add(new AcousticValue("EstExposure" + integrator.AppendTypeString, est_exp, "Pa2h", 3));

                        }
                        else if (!double.IsNaN(exp) && exp > 0.0)
                        {
                            double estimated = exp * integrator.criterionTime / (float)measure_duration.TotalSeconds;
                            estimated = (float)Math.Ceiling(estimated);
                            measurement.Add(new AcousticValue("EstExposure" + integrator.AppendTypeString, estimated, "Pa2h", 3));
                        }

                        // The peak flag and a positive level are both required. The level is
                        // stored under the fixed LCPeak name with four decimals.
                        if (peak && peak_level > 0.0)
                        {
                            measurement.Add(new AcousticValue("LCPeak", peak_level, "dB", 4));
                        }

                        // These two are stored as culture-fixed strings rather than DateTime
                        // values, so readers must parse them with the same culture.
                        measurement.Add(new AcousticValue("ResetTime", reset_stamp.ToString(Converter.INTERNAL_CULTURE), ""));
                        measurement.Add(new AcousticValue("ReaderLastFactoryCal", reader_stamp.AddYears(-1).Date.ToString(Converter.INTERNAL_CULTURE), ""));

                        DoseBadgeDataHelper.DoseBadgeMeasurement hybridMeasurement = new DoseBadgeDataHelper.DoseBadgeMeasurement();
                        hybridMeasurement.measurement = measurement;

                        // A cal1_time of 0.0 or null decodes to REF_DATE and is treated as having
                        // no calibration before.
                        if (cal1_date != REF_DATE)
                        {
                            try
                            {
                                // Store just the cal time in a measurement object for simple comparison reasons later when we determine where to put cal sets
                                DateTime cal1 = cal1_date;

                                bool found = false;
                                // Linear search by time. Two measurements whose calibrations have
                                // the same timestamp share one Calibration object even if their
                                // offsets or instruments differ, and the first one seen supplies
                                // those values.
                                foreach (BasicMeasurement calibration in calibrations)
                                {
                                    if (MeasurementManager.GetTime(calibration) == cal1)
                                    {
                                        // Calibration already exists, points to one we've already stored
                                        hybridMeasurement.cal1 = calibration;
                                        found = true;
                                        break;
                                    }
                                }

                                // Don't have this calibration stored
                                if (!found)
                                {
                                    // The calibration gets a generator ID only in the nextUniqueID
                                    // path. Without a generator, the measurement later refers to
                                    // it by time instead.
                                    BasicMeasurement calibration = new BasicMeasurement();
                                    calibration.TypeName = "Calibration";
                                    if (nextUniqueID != null)
                                    {
                                        calibration.MeasurementID = nextUniqueID();
                                    }
                                    calibration.Add(new BasicValue("Time", cal1_date));
                                    calibration.Add(new BasicValue("Instrument", instrument));
                                    calibration.Add(new BasicValue("LastFactoryCal", recal_date.AddYears(-1).Date));

                                    calibration.Add(new AcousticValue("Offset", cal1_offset, "dB"));
                                    // The reference level is fixed at 114 dB, and only the offset
                                    // comes from the file.
                                    calibration.Add(new AcousticValue("Level", 114, "dB"));
                                    calibrations.Add(calibration);

                                    hybridMeasurement.cal1 = calibration;
                                }
                            }
                            catch (FormatException)
                            {
                                // Invalid date string
                            }
                        }

                        // Same lookup-or-create logic for the calibration taken after the
                        // measurement, stored in cal2.
                        if (cal2_date != REF_DATE)
                        {
                            try
                            {
                                // Store just the cal time in a measurement object for simple comparison reasons later when we determine where to put cal sets
                                DateTime cal2 = cal2_date;

                                bool found = false;
                                foreach (BasicMeasurement calibration in calibrations)
                                {
                                    if (MeasurementManager.GetTime(calibration) == cal2)
                                    {
                                        // Calibration already exists, points to one we've already stored
                                        hybridMeasurement.cal2 = calibration;
                                        found = true;
                                        break;
                                    }
                                }

                                // Don't have this calibration stored
                                if (!found)
                                {
                                    BasicMeasurement calibration = new BasicMeasurement();
                                    calibration.TypeName = "Calibration";
                                    if (nextUniqueID != null)
                                    {
                                        calibration.MeasurementID = nextUniqueID();
                                    }
                                    calibration.Add(new BasicValue("Time", cal2_date));
                                    calibration.Add(new BasicValue("Instrument", instrument));
                                    calibration.Add(new BasicValue("LastFactoryCal", recal_date.AddYears(-1).Date));

                                    calibration.Add(new AcousticValue("Offset", cal2_offset, "dB"));
                                    calibration.Add(new AcousticValue("Level", 114, "dB"));
                                    calibrations.Add(calibration);

                                    hybridMeasurement.cal2 = calibration;
                                }
                            }
                            catch (FormatException)
                            {
                                // Invalid date string
                            }
                        }

                        // Both cursors must be positive. They are day fractions added to midnight
                        // of the start date, and they are clamped to the measurement span.
                        if (cursor1Position > 0 && cursor2Position > 0)
                        {
                            try
                            {
                                // Cursors are stored as days from the start of the measurement date
                                DateTime startCursor = measure_start_time.Date.Add(TimeSpan.FromDays(cursor1Position));
                                DateTime endCursor = measure_start_time.Date.Add(TimeSpan.FromDays(cursor2Position));

                                // Example: for a 09:00–17:00 run, cursors 0.5 and 0.625 give 12:00
                                // and 15:00. A cursor of 0.25 (06:00) would be pulled forward to
                                // 09:00.
                                if (startCursor < measure_start_time)
                                {
                                    startCursor = measure_start_time;
                                }

                                if (endCursor > meas_finish_time)
                                {
                                    endCursor = meas_finish_time;
                                }

                                TimeSpan startDiff = startCursor.Subtract(measure_start_time);
                                TimeSpan endDiff = endCursor.Subtract(meas_finish_time);

                                // A marker is created only when the cursors trim at least a minute
                                // from either end. In the 12:00–15:00 example the start moves
                                // three hours, so a VisibleArea marker is added.
                                if (startDiff.TotalSeconds >= 60 || endDiff.TotalSeconds <= -60)
                                {
                                    // Different length measurement, create a cursor spanning the measurement
                                    BasicMeasurement visibleArea = new BasicMeasurement();
                                    visibleArea.TypeName = "THAudioMarker";

                                    visibleArea.Add(new BasicValue("StartTime", startCursor));
                                    visibleArea.Add(new BasicValue("EndTime", endCursor));
                                    // The semi-transparent blue colour and VisibleArea type are
                                    // serialised through the Marker's stored type string, so only
                                    // that string is kept on the record.
                                    visibleArea.Add(new BasicValue("Type", new Marker(startCursor, endCursor, null, (Colour)System.Drawing.Color.FromArgb(0x50, System.Drawing.Color.Blue), Marker.Type.VisibleArea).StoredTypeString));

                                    visibleArea.Add(new BasicValue("Name", "Cursor"));
                                    visibleArea.Add(new BasicValue("Exclude", false));

                                    timeHistory.Add(visibleArea);
                                }
                            }
                            catch (FormatException)
                            {
                                // Invalid date string
                            }
                        }

                        // Read the time series data from its own table
                        try
                        {
                            // OleDb binds parameters by position, so the single parameter fills
                            // this query's one placeholder regardless of its name.
                            DbCommand history = new OleDbCommand("SELECT timeHistory FROM time_histories WHERE measID = @measID");
                            history.Parameters.Add(new OleDbParameter("@measID", uniqueSequenceNumber));
                            history.Connection = connection;
                            DbDataReader timeReader = history.ExecuteReader();
                            while (timeReader.Read())
                            {
                                if (!timeReader.IsDBNull(0))
                                {
                                    // The helper appends samples parsed from the stored text to
                                    // timeHistory, after any cursor marker added above.
                                    DoseBadgeDataHelper.TimeHistory(timeReader.GetString(0), timeHistory, null, integrator, Calculation.Integrator.ISO_LAEQ, false);
                                }
                            }
                            timeReader.Close();
                            timeReader.Dispose();
                        }
                        catch (DbException e)
                        {
                            // A failure here is logged as information only. The measurement is
                            // still kept with whatever time history was read before the error.
                            Logger.Information(e, LOGGER_CATEGORY_INFO, "Problem reading time history records during import");
                        }

                        hybridMeasurement.timeHistory = timeHistory;

                        // The stored value is the new ID from the lookup, not the doseBadge ID.
                        // With neither core nor generator that value is 0.
                        if (person_ID >= 0 && personIDLookup.ContainsKey(person_ID))
                        {
                            measurement.Add(new BasicValue("Person", personIDLookup[person_ID]));
                        }
                        if (location_ID >= 0 && placeIDLookup.ContainsKey(location_ID))
                        {
                            measurement.Add(new BasicValue("Place", placeIDLookup[location_ID]));
                        }

                        hybridMeasurements.Add(hybridMeasurement);

                        // The reader (instrument2) is typed "RC:110A" and the badge "CR:110A". One
                        // pair is added for every measurement, so repeated serials appear
                        // repeatedly in InstrumentsProperty.
                        if (core == null)
                        {
                            // Doing a "file only" import, add properties to simple class
                            MtpInfo.Instrument doseBadgeInstrument1 = new MtpInfo.Instrument();
                            doseBadgeInstrument1.Serial = instrument2;
                            doseBadgeInstrument1.Type = "RC:110A";

                            MtpInfo.Instrument doseBadgeInstrument2 = new MtpInfo.Instrument();
                            doseBadgeInstrument2.Serial = instrument;
                            doseBadgeInstrument2.Type = "CR:110A";

                            InstrumentsProperty.Add(doseBadgeInstrument1);
                            InstrumentsProperty.Add(doseBadgeInstrument2);
                        }
                        else
                        {
                            // Registered in the core with the same type mapping as the file-only
                            // branch.
                            core.AddInstrument(instrument, "CR:110A", null, false);
                            core.AddInstrument(instrument2, "RC:110A", null, false);
                        }
                    }
                    catch (DbException e)
                    {
                        Logger.Error(e, LOGGER_CATEGORY_ERROR, "Error reading measurement record during import");
                    }
                }
            }

            reader.Close();
            reader.Dispose();

            // Measurement order here follows the database reader's row order. Each measurement is
            // immediately followed by its own time-history records.
            List<Measurement> importedMeasurements = new List<Measurement>();

            // Readdress the order, rearrange cals into the correct order per measurement
            if (nextUniqueID == null)
            {
                // Without a generator, sequence numbers count up from 1 in reading order, so the
                // third stored measurement gets 3.
                int uniqueSequenceNumber = 1;

                foreach (DoseBadgeDataHelper.DoseBadgeMeasurement hybridMeasurement in hybridMeasurements)
                {
                    if (hybridMeasurement.cal1 != null)
                    {
                        // Here the calibration is referenced by its timestamp, because
                        // calibrations have no generated ID in this path.
                        hybridMeasurement.measurement.Add(new BasicValue("CalibrationBefore", hybridMeasurement.cal1.Get<BasicValue>("Time").Value));
                    }
                    if (hybridMeasurement.cal2 != null)
                    {
                        hybridMeasurement.measurement.Add(new BasicValue("CalibrationAfter", hybridMeasurement.cal2.Get<BasicValue>("Time").Value));
                    }

                    // Time-history records are tied to their measurement by this same number,
                    // which is written as their MeasurementID below.
                    hybridMeasurement.measurement.Add(new BasicValue("SequenceNum", uniqueSequenceNumber));
                    importedMeasurements.Add(hybridMeasurement.measurement);

                    foreach (Measurement timeHistory in hybridMeasurement.timeHistory)
                    {
                        timeHistory.MeasurementID = uniqueSequenceNumber;
                    }
                    importedMeasurements.AddRange(hybridMeasurement.timeHistory);

                    uniqueSequenceNumber++;
                }
            }
            else
            {
                // With a generator, each measurement's sequence number is drawn from it, and the
                // next value is fetched after each measurement.
                int uniqueSequenceNumber = nextUniqueID();
                foreach (DoseBadgeDataHelper.DoseBadgeMeasurement hybridMeasurement in hybridMeasurements)
                {
                    if (hybridMeasurement.cal1 != null)
                    {
                        // Calibrations are referenced by the MeasurementID assigned when they were
                        // created.
                        hybridMeasurement.measurement.Add(new BasicValue("CalibrationBefore", hybridMeasurement.cal1.MeasurementID));
                    }
                    if (hybridMeasurement.cal2 != null)
                    {
                        hybridMeasurement.measurement.Add(new BasicValue("CalibrationAfter", hybridMeasurement.cal2.MeasurementID));
                    }

                    hybridMeasurement.measurement.Add(new BasicValue("SequenceNum", uniqueSequenceNumber));
                    importedMeasurements.Add(hybridMeasurement.measurement);

                    foreach (Measurement timeHistory in hybridMeasurement.timeHistory)
                    {
                        timeHistory.MeasurementID = uniqueSequenceNumber;
                    }
                    importedMeasurements.AddRange(hybridMeasurement.timeHistory);

                    // The value fetched here becomes the next measurement's sequence number.
                    uniqueSequenceNumber = nextUniqueID();
                }
            }

            // All distinct calibrations go after every measurement and its time history.
            importedMeasurements.AddRange(calibrations);

            // Appended to what is already in the list, so results from earlier imports on this
            // instance remain.
            MeasurementsProperty.AddRange(importedMeasurements);

            // Store measurements into database if this is an import into Goldfish (core is null for a "file only" import)
            if (core != null)
            {
                // Only the file name part of the path is passed on, not the full path.
                DoseBadgeDataHelper.StoreDoseBadgeMeasurements(core, hybridMeasurements, System.IO.Path.GetFileName(fileName));
            }
        }

        public int CmdLineImportMaxArguments
        {
            // This property and Complete throw NotSupportedException whenever they are read.
            get { throw new NotSupportedException(); }
        }

        public bool Complete
        {
            get { throw new NotSupportedException(); }
        }
    }
}
