using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport
{
    public static partial class MtpDatabaseHelper
    {
        /// <summary>
        /// Stores a package's records in the database as new rows: the people, places and
        /// projects (a row with the same fields is used again), the instruments not there yet,
        /// the calibrations, the measurements with their rows and audio files (copied into the
        /// core's audio store), and the groups. The references between them are changed to the
        /// new IDs. With a sourceName the new measurements are listed as recently imported.
        /// </summary>
        public static void SendToDatabase(List<MtpInfo.Instrument> instruments, List<MtpInfo.Group> groups,
            List<MtpInfo.OrganisationObject> organisationObjects, IList<Measurement> measurements, DBConnection database,
            Core core, string sourceName)
        {
            // For each organisation table, maps the package ID to the new database ID.
            Dictionary<string, Dictionary<int, int>> organisationIds = ORGANISATION_TABLES.ToDictionary(t => t, t => new Dictionary<int, int>());
            Dictionary<int, int> calibrationIds = new Dictionary<int, int>();
            Dictionary<int, int> measurementIds = new Dictionary<int, int>();
            // Only BasicMeasurement records are rows here; audio records are picked out below as
            // AudioMeasurement.
            List<BasicMeasurement> records = (measurements ?? new List<Measurement>()).OfType<BasicMeasurement>().ToList();

            database.Open();
            try
            {
                // The order matters. Organisation rows and calibrations need their new IDs before
                // the measurements that refer to them. Measurements need theirs before their rows,
                // audio and groups.
                foreach (MtpInfo.OrganisationObject org in organisationObjects ?? new List<MtpInfo.OrganisationObject>())
                {
                    // Unknown types and objects without fields are skipped. A measurement that
                    // refers to one then gets null in that column.
                    if (!ORGANISATION_TABLES.Contains(org.Type) || org.Fields == null)
                        continue;
                    // Field names go into the SQL text, so only plain names are kept. ID is left
                    // for the database to assign.
                    List<Tuple<string, string>> fields = org.Fields.Where(f => SafeName(f.Item1) && f.Item1 != "ID").ToList();
                    // A row with exactly these field values is used again instead of being
                    // duplicated.
                    int? existing = FindRow(database, org.Type, fields);
                    organisationIds[org.Type][org.Id] = existing ?? Insert(database, org.Type, fields.Select(f => Tuple.Create(f.Item1, (object)f.Item2)));
                }

                foreach (MtpInfo.Instrument instrument in instruments ?? new List<MtpInfo.Instrument>())
                {
                    // Instruments are matched by serial only. One that already exists keeps its
                    // own Type.
                    if (string.IsNullOrEmpty(instrument.Serial))
                        continue;
                    DBCommand find = new DBCommand("SELECT ID FROM Instrument WHERE Serial = @Serial");
                    find.AddParameter("@Serial", instrument.Serial);
                    bool known;
                    using (DBReader reader = database.ExecuteReader(find))
                    {
                        known = reader.Read();
                    }
                    if (!known)
                        Insert(database, "Instrument", new[] { Tuple.Create("Serial", (object)instrument.Serial), Tuple.Create("Type", (object)instrument.Type) });
                }

                // Calibration records carry their package ID as MeasurementID, so values and
                // measurements can be matched to the new row.
                foreach (BasicMeasurement cal in records.Where(r => r.TypeName == "Calibration"))
                {
                    calibrationIds[cal.MeasurementID] = Insert(database, "Calibration", Columns(cal, null));
                }
                // Values of a calibration that is not in the package are dropped.
                foreach (BasicMeasurement value in records.Where(r => r.TypeName == "CalibrationValue" && calibrationIds.ContainsKey(r.MeasurementID)))
                {
                    Insert(database, "CalibrationValue", Columns(value, null).Concat(new[] { Tuple.Create("Measurement", (object)calibrationIds[value.MeasurementID]) }));
                }

                foreach (BasicMeasurement meas in records.Where(r => r.TypeName == "Measurement"))
                {
                    List<Tuple<string, object>> columns = Columns(meas, null).ToList();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string name = columns[i].Item1;
                        // Columns named Person, Place or Project, and the two calibration columns,
                        // hold package IDs. They are replaced by the new IDs, or by null when the
                        // referenced row was not in the package.
                        int? old = columns[i].Item2 is int ? (int?)(int)columns[i].Item2 : null;
                        if (old.HasValue && organisationIds.ContainsKey(name))
                        {
                            int mapped;
                            columns[i] = Tuple.Create(name, organisationIds[name].TryGetValue(old.Value, out mapped) ? (object)mapped : null);
                        }
                        else if (old.HasValue && (name == "CalibrationBefore" || name == "CalibrationAfter"))
                        {
                            int mapped;
                            columns[i] = Tuple.Create(name, calibrationIds.TryGetValue(old.Value, out mapped) ? (object)mapped : null);
                        }
                    }
                    // Maps the package ID to the new row for the measurement rows, audio and
                    // groups below.
                    measurementIds[meas.MeasurementID] = Insert(database, "Measurement", columns);
                }

                foreach (string table in MEASUREMENT_TABLES)
                {
                    // Rows of measurements that were not inserted are dropped.
                    foreach (BasicMeasurement row in records.Where(r => r.TypeName == table && measurementIds.ContainsKey(r.MeasurementID)))
                    {
                        Insert(database, table, Columns(row, null).Concat(new[] { Tuple.Create("Measurement", (object)measurementIds[row.MeasurementID]) }));
                    }
                }

                // Audio whose file is missing on disk is skipped without an error.
                List<AudioMeasurement> audioRecords = (measurements ?? new List<Measurement>()).OfType<AudioMeasurement>()
                    .Where(a => measurementIds.ContainsKey(a.MeasurementID) && a.WaveFileName != null && File.Exists(a.WaveFileName)).ToList();
                if (audioRecords.Count > 0)
                {
                    AudioManager audio = new AudioManager(core.AudioPath, database);
                    audio.Open();
                    try
                    {
                        foreach (AudioMeasurement a in audioRecords)
                        {
                            // The file goes into the core's audio store; the Audio row keeps only
                            // its file name.
                            audio.Add(a.WaveFileName);
                            List<Tuple<string, object>> columns = new List<Tuple<string, object>>
                            {
                                Tuple.Create("Measurement", (object)measurementIds[a.MeasurementID]),
                                Tuple.Create("StartTime", (object)a.Start),
                                Tuple.Create("EndTime", (object)a.End),
                                Tuple.Create("FileName", (object)Path.GetFileName(a.WaveFileName)),
                            };
                            // ParameterData is read as "BitDepth=16;SampleRate=48000". Other keys
                            // and values that are not whole numbers are ignored, leaving those
                            // columns unset.
                            foreach (string item in (a.ParameterData ?? "").Split(';'))
                            {
                                string[] pair = item.Split('=');
                                int number;
                                if (pair.Length == 2 && (pair[0] == "BitDepth" || pair[0] == "SampleRate") && int.TryParse(pair[1], out number))
                                    columns.Add(Tuple.Create(pair[0], (object)number));
                            }
                            Insert(database, "Audio", columns);
                        }
                    }
                    finally
                    {
                        audio.Close();
                    }
                }

                foreach (MtpInfo.Group group in groups ?? new List<MtpInfo.Group>())
                {
                    // Members that were not imported are dropped, and a group left with none is
                    // not created.
                    List<int> members = group.Measurements.Where(measurementIds.ContainsKey).Select(id => measurementIds[id]).ToList();
                    if (members.Count == 0)
                        continue;
                    int groupId = Insert(database, "GroupTab", new[]
                    {
                        Tuple.Create("Name", (object)group.Name), Tuple.Create("Notes", (object)group.Notes), Tuple.Create("Favourite", (object)group.Favourite)
                    });
                    foreach (int member in members)
                        Insert(database, "GroupLink", new[] { Tuple.Create("GroupID", (object)groupId), Tuple.Create("Measurement", (object)member) });
                }
            }
            finally
            {
                // Closed even when an insert fails; rows inserted before the failure are not
                // removed here.
                database.Close();
            }

            // Recorded only when at least one measurement was inserted, and only after the
            // connection is closed.
            if (sourceName != null && core != null && measurementIds.Count > 0)
            {
                core.AddRecentlyImported(SolvoZo.Goldfish.Languages.Language.NoiseTools, sourceName, measurementIds.Values.ToList());
            }
        }

        /// <summary>
        /// A record's values as columns, leaving out the one named (and any not a plain name).
        /// </summary>
        private static IEnumerable<Tuple<string, object>> Columns(BasicMeasurement record, string leaveOut)
        {
            // Basic and acoustic values together. Names that are not plain identifiers are dropped
            // because they go into the SQL text.
            return record.BasicValues.Concat(record.AcousticValues.Cast<BasicValue>())
                .Where(v => v.Name != leaveOut && v.Name != "ID" && SafeName(v.Name))
                .Select(v => Tuple.Create(v.Name, v.Value));
        }

        private static bool SafeName(string name)
        {
            // A letter or underscore, then letters, digits or underscores; Unicode letters count
            // too. "Start_2" passes, "2nd" and "a b" do not.
            return !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// Inserts a row and gives its new ID.
        /// </summary>
        private static int Insert(DBConnection database, string table, IEnumerable<Tuple<string, object>> columns)
        {
            List<Tuple<string, object>> list = columns.ToList();
            // Table and column names are written into the SQL text. Only the values are
            // parameters, with null sent as DBNull.
            DBCommand command = new DBCommand("INSERT INTO [" + table + "] (" + string.Join(",", list.Select(c => "[" + c.Item1 + "]")) +
                ") VALUES (" + string.Join(",", list.Select(c => "@" + c.Item1)) + ")");
            foreach (Tuple<string, object> c in list)
                command.AddParameter("@" + c.Item1, c.Item2 ?? DBNull.Value);
            database.Execute(command);
            // The new ID is read on the same connection straight after the insert.
            return database.GetLastIdentifier(table);
        }

        /// <summary>
        /// The ID of a row of the table with exactly these field values, or null.
        /// </summary>
        private static int? FindRow(DBConnection database, string table, List<Tuple<string, string>> fields)
        {
            // With no fields there is nothing to compare, so no row counts as the same.
            if (fields.Count == 0)
                return null;
            DBCommand command = new DBCommand("SELECT ID FROM [" + table + "] WHERE " +
                string.Join(" AND ", fields.Select(f => "[" + f.Item1 + "] = @" + f.Item1)));
            foreach (Tuple<string, string> f in fields)
                command.AddParameter("@" + f.Item1, f.Item2);
            using (DBReader reader = database.ExecuteReader(command))
            {
                // When several rows match, the first one read is used.
                return reader.Read() ? (int?)reader.GetInt(0) : null;
            }
        }
    }
}
