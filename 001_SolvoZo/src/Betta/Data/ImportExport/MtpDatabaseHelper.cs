using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// Moves measurements between a database and a measurement package. In the package each
    /// database row is a record named after its table (TypeName): a "Measurement" record holds
    /// the measurement row's columns as values and its ID as MeasurementID; "MeasurementValue",
    /// "TimeHistory", "THAudioMarker" and "CalibrationValue" records hold a row that belongs to a
    /// measurement (or calibration) with that one's ID as MeasurementID; "Calibration" records
    /// hold the calibrations the measurements refer to; audio files are audio records.
    /// </summary>
    public static partial class MtpDatabaseHelper
    {
        /// <summary>The tables whose rows belong to a measurement through their Measurement column.</summary>
        private static readonly string[] MEASUREMENT_TABLES = { "MeasurementValue", "TimeHistory", "THAudioMarker" };
        /// <summary>
        /// A measurement refers to these tables through columns of the same names.
        /// </summary>
        private static readonly string[] ORGANISATION_TABLES = { "Person", "Place", "Project" };
        /// <summary>
        /// Read with GetDateTime, so these come out as DateTime values.
        /// </summary>
        private static readonly HashSet<string> TIME_COLUMNS = new HashSet<string> { "StartTime", "EndTime", "Time", "LastFactoryCal", "LastUsed", "LastModified" };
        /// <summary>
        /// Read with GetBool, so these come out as bool values.
        /// </summary>
        private static readonly HashSet<string> BOOLEAN_COLUMNS = new HashSet<string> { "Favourite", "Deleted", "Remote", "Exclude" };

        /// <summary>
        /// The package records of the measurements with these IDs, with the instruments they were
        /// taken with; with includeGroups the groups they are in, with includeOrganisation the
        /// people, places and projects they refer to, and with includeAudio their audio files
        /// (copied out of the audio store to the temporary folder).
        /// </summary>
        public static IList<Measurement> GetFromDatabase(IList<int> measurementIds, out List<MtpInfo.Instrument> instruments,
            out List<MtpInfo.Group> groups, out List<MtpInfo.OrganisationObject> organisationObjects, DBConnection database,
            bool includeAudio, bool includeGroups, bool includeOrganisation, string audioPath)
        {
            List<Measurement> records = new List<Measurement>();
            instruments = new List<MtpInfo.Instrument>();
            groups = new List<MtpInfo.Group>();
            organisationObjects = new List<MtpInfo.OrganisationObject>();
            // Sets, so an instrument, calibration or organisation row shared by several
            // measurements is exported once.
            HashSet<string> serials = new HashSet<string>();
            HashSet<int> calibrations = new HashSet<int>();
            Dictionary<string, HashSet<int>> organisation = ORGANISATION_TABLES.ToDictionary(t => t, t => new HashSet<int>());
            AudioManager audio = null;
            string audioFolder = null;

            database.Open();
            try
            {
                // Distinct, so an ID given twice is exported once.
                foreach (int id in measurementIds.Distinct())
                {
                    // IDs with no measurement row are skipped without an error.
                    BasicMeasurement measurement = ReadRows(database, "Measurement", "ID", id, "Measurement").FirstOrDefault();
                    if (measurement == null)
                    {
                        continue;
                    }
                    // The ID stays with the record as its MeasurementID, which ReadRows sets to
                    // id.
                    measurement.Remove("ID");
                    records.Add(measurement);
                    // These columns hold an instrument's serial, not a row ID.
                    foreach (string column in new[] { "Instrument", "Instrument2" })
                    {
                        string serial = ValueOf(measurement, column) as string;
                        if (!string.IsNullOrEmpty(serial))
                            serials.Add(serial);
                    }
                    foreach (string column in new[] { "CalibrationBefore", "CalibrationAfter" })
                    {
                        int? cal = IdOf(measurement, column);
                        if (cal.HasValue)
                            calibrations.Add(cal.Value);
                    }
                    foreach (string table in ORGANISATION_TABLES)
                    {
                        int? org = IdOf(measurement, table);
                        if (org.HasValue)
                            organisation[table].Add(org.Value);
                    }

                    foreach (string table in MEASUREMENT_TABLES)
                    {
                        // The owner column is left out of these rows; MeasurementID holds the
                        // owner.
                        records.AddRange(ReadRows(database, table, "Measurement", id, table));
                    }

                    if (includeAudio)
                    {
                        // Opened only on the first measurement and only when audio is asked for.
                        // The folder name is new for each call.
                        if (audio == null)
                        {
                            audio = new AudioManager(audioPath, database);
                            audio.Open();
                            audioFolder = Path.Combine(Path.GetTempPath(), "mtpx-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(audioFolder);
                        }
                        foreach (BasicMeasurement row in ReadRows(database, "Audio", "Measurement", id, "Audio"))
                        {
                            string name = ValueOf(row, "FileName") as string;
                            if (string.IsNullOrEmpty(name))
                                continue;
                            // Only the file name part is kept, so the copy lands directly in the
                            // temporary folder.
                            string file = Path.Combine(audioFolder, Path.GetFileName(name));
                            try
                            {
                                audio.Export(new AudioSnippet { FileName = name }, file);
                            }
                            catch (IOException)
                            {
                                // A file that cannot be exported is left out together with its
                                // Audio row; the others go on.
                                continue;
                            }
                            // StartTime and EndTime must be set here. BitDepth and SampleRate are
                            // put into ParameterData in the form SendToDatabase reads back.
                            records.Add(new AudioMeasurement((DateTime)ValueOf(row, "StartTime"), (DateTime)ValueOf(row, "EndTime"), file)
                            {
                                MeasurementID = id,
                                ParameterData = "BitDepth=" + ValueOf(row, "BitDepth") + ";SampleRate=" + ValueOf(row, "SampleRate"),
                            });
                        }
                    }
                }

                // Read after all measurements, so a calibration used by several of them is read
                // once.
                foreach (int cal in calibrations)
                {
                    // Read by ID, so the ID column is kept and moved to MeasurementID below.
                    records.AddRange(ReadRows(database, "Calibration", "ID", cal, "Calibration"));
                    // These values keep the calibration's ID as MeasurementID, which matches the
                    // Calibration record.
                    records.AddRange(ReadRows(database, "CalibrationValue", "Measurement", cal, "CalibrationValue"));
                }
                // A calibration's instrument is exported even when no measurement refers to it.
                foreach (BasicMeasurement cal in records.OfType<BasicMeasurement>().Where(x => x.TypeName == "Calibration"))
                {
                    cal.MeasurementID = IdOf(cal, "ID") ?? 0;
                    cal.Remove("ID");
                    string serial = ValueOf(cal, "Instrument") as string;
                    if (!string.IsNullOrEmpty(serial))
                        serials.Add(serial);
                }

                // A serial with no Instrument row is left out.
                foreach (string serial in serials)
                {
                    DBCommand command = new DBCommand("SELECT Serial, Type FROM Instrument WHERE Serial = @Serial");
                    command.AddParameter("@Serial", serial);
                    using (DBReader reader = database.ExecuteReader(command))
                    {
                        if (reader.Read())
                            instruments.Add(new MtpInfo.Instrument { Serial = reader.GetString(0), Type = reader.GetString(1) });
                    }
                }

                if (includeGroups)
                {
                    // Only the measurements that were actually found are looked up.
                    groups = ReadGroups(database, records.Where(r => r.TypeName == "Measurement").Select(r => r.MeasurementID).ToList());
                }
                if (includeOrganisation)
                {
                    foreach (string table in ORGANISATION_TABLES)
                    {
                        foreach (int orgId in organisation[table])
                        {
                            // A referenced row that no longer exists is skipped.
                            BasicMeasurement row = ReadRows(database, table, "ID", orgId, table).FirstOrDefault();
                            if (row == null)
                                continue;
                            // Id stays the database ID, so SendToDatabase can map references to
                            // it. Fields become invariant-culture text, leaving out ID, nulls and
                            // binary columns.
                            organisationObjects.Add(new MtpInfo.OrganisationObject
                            {
                                Id = orgId,
                                Type = table,
                                Notes = ValueOf(row, "Notes") as string,
                                Fields = row.BasicValues.Where(v => v.Name != "ID" && v.Value != null && !(v.Value is byte[]))
                                    .Select(v => Tuple.Create(v.Name, Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture))).ToList(),
                            });
                        }
                    }
                }
            }
            finally
            {
                // The audio store is closed before the connection, even on failure. The temporary
                // folder is not removed here.
                if (audio != null)
                    audio.Close();
                database.Close();
            }
            return records;
        }

        /// <summary>
        /// Each group is read once and collects every listed measurement that is in it. A link to a
        /// missing group is skipped.
        /// </summary>
        private static List<MtpInfo.Group> ReadGroups(DBConnection database, IList<int> measurementIds)
        {
            Dictionary<int, MtpInfo.Group> groups = new Dictionary<int, MtpInfo.Group>();
            foreach (int id in measurementIds)
            {
                List<int> groupIds = new List<int>();
                DBCommand links = new DBCommand("SELECT GroupID FROM GroupLink WHERE Measurement = @ID");
                links.AddParameter("@ID", id);
                using (DBReader reader = database.ExecuteReader(links))
                {
                    while (reader.Read())
                        groupIds.Add(reader.GetInt(0));
                }
                foreach (int groupId in groupIds)
                {
                    MtpInfo.Group group;
                    if (!groups.TryGetValue(groupId, out group))
                    {
                        DBCommand select = new DBCommand("SELECT Name, Notes, Favourite FROM GroupTab WHERE ID = @ID");
                        select.AddParameter("@ID", groupId);
                        using (DBReader reader = database.ExecuteReader(select))
                        {
                            // continue leaves the using block, so the reader is still disposed.
                            if (!reader.Read())
                                continue;
                            group = new MtpInfo.Group { Id = groupId, Name = reader.GetString(0), Notes = reader.GetString(1), Favourite = reader.GetBool(2) };
                        }
                        groups.Add(groupId, group);
                    }
                    group.Measurements.Add(id);
                }
            }
            return groups.Values.ToList();
        }

        /// <summary>
        /// The rows of the table whose column is id, each as a record of that type name with every
        /// column but the owner's as a value (times as DateTime, flags as bool).
        /// </summary>
        private static List<BasicMeasurement> ReadRows(DBConnection database, string table, string column, int id, string typeName)
        {
            List<BasicMeasurement> rows = new List<BasicMeasurement>();
            DBCommand command = new DBCommand("SELECT * FROM [" + table + "] WHERE [" + column + "] = @ID");
            command.AddParameter("@ID", id);
            using (DBReader reader = database.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    BasicMeasurement row = new BasicMeasurement { TypeName = typeName, MeasurementID = id };
                    for (int i = 0; i < reader.ColumnCount; i++)
                    {
                        string name = reader.GetName(i);
                        // A row's own ID is kept only when the row is read by ID or comes from
                        // Measurement. The owner column is dropped when the rows are read by it.
                        if ((name == "ID" && table != "Measurement" && column != "ID") || (name == "Measurement" && column == "Measurement"))
                            continue;
                        object value = reader[i];
                        if (value != null && TIME_COLUMNS.Contains(name))
                            value = reader.GetDateTime(i);
                        else if (value != null && BOOLEAN_COLUMNS.Contains(name))
                            value = reader.GetBool(i);
                        else if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                            value = (int)(long)value;
                        row.Add(new BasicValue(name, value));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static object ValueOf(BasicMeasurement record, string name)
        {
            BasicValue value = record.Get<BasicValue>(name);
            return value == null ? null : value.Value;
        }

        /// <summary>
        /// Null when the value is missing or is neither int nor long.
        /// </summary>
        private static int? IdOf(BasicMeasurement record, string name)
        {
            object value = ValueOf(record, name);
            if (value is int)
                return (int)value;
            if (value is long)
                return (int)(long)value;
            return null;
        }
    }
}
