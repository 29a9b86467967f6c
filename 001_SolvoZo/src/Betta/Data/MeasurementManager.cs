using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Stores the records that downloads and imports yield in the data file. A record's TypeName
    /// names its table: a "Measurement" record becomes a Measurement row (its basic values that
    /// name a column fill that column) and one MeasurementValue row for each other value; a
    /// "Calibration" record becomes a Calibration row and CalibrationValue rows; a time history,
    /// an audio record or a record named after any other table (THAudioMarker ...) becomes one row
    /// of that table, joined to its measurement by MeasurementID.
    /// </summary>
    public static class MeasurementManager
    {
        /// <summary>
        /// The cache is keyed by data file and table, shared by all connections and never emptied.
        /// A column added to a file after its first read is not seen.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> columnCache = new Dictionary<string, HashSet<string>>();

        public static void Store(DBConnection connection, IList<Measurement> measurements, Core core)
        {
            Dictionary<int, int> ids = new Dictionary<int, int>();
            // The IDs are dropped.
            Store(connection, measurements, core, false, ref ids);
        }

        public static void Store(DBConnection connection, IList<Measurement> measurements, Core core, bool skipStored)
        {
            Dictionary<int, int> ids = new Dictionary<int, int>();
            Store(connection, measurements, core, skipStored, ref ids);
        }

        /// <summary>
        /// Stores the records in order. ids gets, for each record's position, the ID of its new
        /// row; with skipStored a measurement or calibration that is already there (same
        /// instrument and time) is not stored again and its position gets 0.
        /// </summary>
        public static void Store(DBConnection connection, IList<Measurement> measurements, Core core, bool skipStored, ref Dictionary<int, int> ids)
        {
            if (ids == null)
                ids = new Dictionary<int, int>();
            // The connection is opened and closed once around the whole batch, because StoreOne
            // needs it open. Records stored before one that throws stay stored, and ids is filled
            // only up to that record.
            connection.Open();
            try
            {
                for (int i = 0; i < measurements.Count; i++)
                {
                    // ids is keyed by position, not by MeasurementID. It also gets 0 for a record
                    // that nothing is stored for.
                    ids[i] = StoreOne(connection, measurements[i], skipStored);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Stores one record over a connection that is already open. With getId the record's
        /// MeasurementID becomes the ID of its new row.
        /// </summary>
        public static void QuickStore(Measurement measurement, DBConnection connection, bool getId)
        {
            // Stored records are never skipped here, and the caller opens and closes the
            // connection. With getId, a record that stored nothing gets MeasurementID 0.
            int id = StoreOne(connection, measurement, false);
            if (getId)
                measurement.MeasurementID = id;
        }

        /// <summary>
        /// The time of a record: its StartTime, or its Time for a calibration; MinValue for none.
        /// </summary>
        public static DateTime GetTime(Measurement measurement)
        {
            TimeHistoryMeasurement th = measurement as TimeHistoryMeasurement;
            if (th != null)
                return th.Start;
            AudioMeasurement audio = measurement as AudioMeasurement;
            if (audio != null)
                return audio.Start;
            BasicMeasurement basic = measurement as BasicMeasurement;
            if (basic == null)
                return DateTime.MinValue;
            // StartTime wins over Time. A value that isn't a DateTime, such as a string, gives
            // MinValue.
            BasicValue time = basic.Get("StartTime") ?? basic.Get("Time");
            return time != null && time.Value is DateTime ? (DateTime)time.Value : DateTime.MinValue;
        }

        /// <summary>
        /// Sets on each measurement of the instrument the stored calibration made last before it
        /// started (CalibrationBefore) and the first one made after it ended (CalibrationAfter).
        /// </summary>
        public static void LinkCalibrations(DBConnection connection, string instrument, IList<BasicMeasurement> measurements)
        {
            List<Tuple<int, DateTime>> calibrations = new List<Tuple<int, DateTime>>();
            // Ordered by time, so LastOrDefault finds the nearest earlier calibration and
            // FirstOrDefault the nearest later one.
            DBCommand command = new DBCommand("SELECT ID, [Time] FROM Calibration WHERE Instrument = @Instrument ORDER BY [Time]");
            command.AddParameter("@Instrument", instrument);
            connection.Open();
            try
            {
                using (DBReader reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                        calibrations.Add(Tuple.Create(reader.GetInt(0), reader.GetDateTime(1)));
                }
            }
            finally
            {
                // The connection is closed before the loop; the links are only added to the
                // records in memory.
                connection.Close();
            }

            foreach (BasicMeasurement measurement in measurements)
            {
                DateTime start = GetTime(measurement);
                BasicValue endValue = measurement.Get("EndTime");
                // Without an EndTime, the measurement's end is its start.
                DateTime end = endValue != null && endValue.Value is DateTime ? (DateTime)endValue.Value : start;

                // Equal times count: a calibration at the exact start is before, and one at the
                // exact end is after. Calibrations at 08:00 (ID 3), 12:00 (ID 4) and 17:00 (ID 5)
                // give a 09:00–12:00 measurement before 3 and after 4.
                Tuple<int, DateTime> before = calibrations.LastOrDefault(c => c.Item2 <= start);
                Tuple<int, DateTime> after = calibrations.FirstOrDefault(c => c.Item2 >= end);
                if (before != null)
                    measurement.Add(new BasicValue("CalibrationBefore", before.Item1));
                if (after != null)
                    measurement.Add(new BasicValue("CalibrationAfter", after.Item1));
            }
        }

        /// <summary>
        /// The IDs of stored measurements of the records whose number (the value named by
        /// numberName, e.g. SequenceNum) is among those given: number to ID, for those found with
        /// the record's instrument.
        /// </summary>
        public static Dictionary<int, int> FindMeasurementNumbers(DBConnection connection, IList<Measurement> measurements, IList<int> numbers, string numberName)
        {
            Dictionary<int, int> found = new Dictionary<int, int>();
            // numberName goes into the SQL text, so it is used only if it names a column of
            // Measurement (in any case). Otherwise nothing is found.
            if (!IsColumn(connection, "Measurement", numberName))
                return found;
            connection.Open();
            try
            {
                foreach (BasicMeasurement measurement in measurements.OfType<BasicMeasurement>())
                {
                    BasicValue number = measurement.Get(numberName);
                    // Only int values count, and the first record with a given number wins.
                    if (number == null || !(number.Value is int) || !numbers.Contains((int)number.Value) || found.ContainsKey((int)number.Value))
                        continue;
                    BasicValue instrument = measurement.Get("Instrument");
                    // This takes the newest stored row for the number and instrument.
                    DBCommand command = new DBCommand("SELECT ID FROM Measurement WHERE [" + numberName + "] = @Number AND Instrument = @Instrument ORDER BY ID DESC");
                    command.AddParameter("@Number", number.Value);
                    command.AddParameter("@Instrument", instrument == null ? null : instrument.Value);
                    using (DBReader reader = connection.ExecuteReader(command))
                    {
                        if (reader.Read())
                            found[(int)number.Value] = reader.GetInt(0);
                    }
                }
            }
            finally
            {
                connection.Close();
            }
            return found;
        }

        private static int StoreOne(DBConnection connection, Measurement measurement, bool skipStored)
        {
            TimeHistoryMeasurement th = measurement as TimeHistoryMeasurement;
            if (th != null)
            {
                // StorageRate is 1000 / Interval, so an interval of 125 gives 8.0. An interval of
                // 0 or less gives 0 instead of dividing by zero.
                return Insert(connection, "TimeHistory", new Dictionary<string, object>
                {
                    { "Measurement", th.MeasurementID },
                    { "StartTime", th.Start },
                    { "EndTime", th.End },
                    { "Name", th.Name },
                    { "Units", th.Units },
                    { "ParameterData", th.ParameterData },
                    { "StorageRate", th.Interval > 0 ? 1000.0 / th.Interval : 0 },
                    { "Data", th.Data },
                });
            }

            AudioMeasurement audio = measurement as AudioMeasurement;
            if (audio != null)
            {
                // Only the file name is stored; its directory is dropped.
                return Insert(connection, "Audio", new Dictionary<string, object>
                {
                    { "Measurement", audio.MeasurementID },
                    { "StartTime", audio.Start },
                    { "EndTime", audio.End },
                    { "FileName", audio.WaveFileName == null ? null : System.IO.Path.GetFileName(audio.WaveFileName) },
                });
            }

            BasicMeasurement basic = measurement as BasicMeasurement;
            if (basic == null)
                return 0;

            string table = basic.TypeName;
            // Table names must match exactly, including case.
            if (table == "Measurement")
                return StoreWithValues(connection, basic, "Measurement", "MeasurementValue", "StartTime", skipStored);
            if (table == "Calibration")
                return StoreWithValues(connection, basic, "Calibration", "CalibrationValue", "Time", skipStored);
            // An unknown table stores nothing. So does a name with characters other than letters,
            // digits and '_' (see Columns).
            if (table == null || !TableExists(connection, table))
                return 0;

            Dictionary<string, object> row = new Dictionary<string, object>();
            // A later value overwrites an earlier value of the same name, so an acoustic value
            // wins over a basic one. Values that name no column are dropped.
            foreach (BasicValue value in basic.BasicValues.Concat(basic.AcousticValues.Cast<BasicValue>()))
            {
                // ID is left to the database.
                if (IsColumn(connection, table, value.Name) && value.Name != "ID")
                    row[value.Name] = value.Value;
            }
            // MeasurementID fills the link only when no value already gives it.
            if (IsColumn(connection, table, "Measurement") && !row.ContainsKey("Measurement"))
                row["Measurement"] = basic.MeasurementID;
            return Insert(connection, table, row);
        }

        /// <summary>
        /// A Measurement or Calibration row from the record's values that name its columns, then
        /// one value row for each of its other values.
        /// </summary>
        private static int StoreWithValues(DBConnection connection, BasicMeasurement record, string table, string valueTable, string timeColumn, bool skipStored)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            List<BasicValue> values = new List<BasicValue>();
            foreach (BasicValue value in record.BasicValues)
            {
                // Columns match ignoring case, but the key keeps the value's spelling. Every other
                // value except ID becomes a value row.
                if (value.Name != "ID" && IsColumn(connection, table, value.Name))
                    row[value.Name] = value.Value;
                else if (value.Name != "ID")
                    values.Add(value);
            }
            // Acoustic values always become value rows, even when their name is a column.
            values.AddRange(record.AcousticValues);

            // A ParameterData value among the record's values wins over the record's own
            // ParameterData.
            if (!string.IsNullOrEmpty(record.ParameterData) && !row.ContainsKey("ParameterData") && IsColumn(connection, table, "ParameterData"))
                row["ParameterData"] = record.ParameterData;
            // This is local time.
            if (!row.ContainsKey("LastModified") && IsColumn(connection, table, "LastModified"))
                row["LastModified"] = DateTime.Now;

            // A stored row is looked for only when there is a time value, and it matches on equal
            // time and instrument. If one is found, neither the row nor its value rows are stored.
            if (skipStored && row.ContainsKey(timeColumn))
            {
                DBCommand find = new DBCommand("SELECT ID FROM [" + table + "] WHERE [" + timeColumn + "] = @Time AND Instrument = @Instrument");
                find.AddParameter("@Time", row[timeColumn]);
                find.AddParameter("@Instrument", row.ContainsKey("Instrument") ? row["Instrument"] : null);
                using (DBReader reader = connection.ExecuteReader(find))
                {
                    if (reader.Read())
                        return 0;
                }
            }

            // The row goes in first, because its new ID links each value row.
            int id = Insert(connection, table, row);
            foreach (BasicValue value in values)
            {
                Dictionary<string, object> valueRow = new Dictionary<string, object>
                {
                    { "Measurement", id },
                    { "Name", value.Name },
                };
                AcousticValue acoustic = value as AcousticValue;
                // CalibrationValue holds numbers, so a value that gives NaN is skipped.
                if (valueTable == "CalibrationValue")
                {
                    float number = acoustic != null ? acoustic.ToSingle() : new AcousticValue(value.Name, value.Value, "").ToSingle();
                    if (float.IsNaN(number))
                        continue;
                    valueRow["Value"] = number;
                }
                else
                {
                    // Values are written as invariant text: 1.5 is stored as "1.5" in any culture,
                    // and a DateTime as month/day/year with 24-hour time.
                    valueRow["Value"] = ToText(value.Value);
                    valueRow["Units"] = acoustic != null ? acoustic.Units : null;
                    valueRow["ParameterData"] = acoustic != null ? acoustic.ParameterData : null;
                }
                Insert(connection, valueTable, valueRow);
            }
            return id;
        }

        private static string ToText(object value)
        {
            if (value == null)
                return null;
            if (value is DateTime)
                return ((DateTime)value).ToString(CultureInfo.InvariantCulture);
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static int Insert(DBConnection connection, string table, Dictionary<string, object> row)
        {
            List<string> names = row.Keys.ToList();
            // A row with no columns inserts DEFAULT VALUES. Column names come through Columns, and
            // values go in as @P0, @P1 ... parameters in key order.
            DBCommand command = new DBCommand(names.Count == 0
                ? "INSERT INTO [" + table + "] DEFAULT VALUES"
                : "INSERT INTO [" + table + "] (" + string.Join(", ", names.Select(n => "[" + n + "]")) + ") VALUES (" +
                  string.Join(", ", names.Select((n, i) => "@P" + i)) + ")");
            for (int i = 0; i < names.Count; i++)
                command.AddParameter("@P" + i, row[names[i]]);
            connection.Execute(command);
            // The new row's ID is read on the same connection right after the insert.
            return connection.GetLastIdentifier(table);
        }

        private static bool TableExists(DBConnection connection, string table)
        {
            return Columns(connection, table).Count > 0;
        }

        private static bool IsColumn(DBConnection connection, string table, string column)
        {
            return column != null && Columns(connection, table).Contains(column);
        }

        /// <summary>
        /// The column names of a table of the connection's file (none for a table it doesn't
        /// hold), read once per file.
        /// </summary>
        private static HashSet<string> Columns(DBConnection connection, string table)
        {
            // The file is part of the key because different files can hold different columns for
            // one table.
            string key = connection.DatabaseFile + "|" + table;
            // The lock covers only the cache. Two threads may read a table's columns at once, and
            // the later one's equal set replaces the earlier.
            lock (columnCache)
            {
                HashSet<string> columns;
                if (columnCache.TryGetValue(key, out columns))
                    return columns;
            }

            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A name with other characters gives no columns and never reaches the SQL text. This
            // result isn't cached.
            foreach (char c in table)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return found;
            }
            try
            {
                // 1 = 0 returns no rows, only the column names.
                using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT * FROM [" + table + "] WHERE 1 = 0")))
                {
                    for (int i = 0; i < reader.ColumnCount; i++)
                        found.Add(reader.GetName(i));
                }
            }
            catch (DBException)
            {
                // A table the file doesn't hold gives no columns. This isn't cached, so the table
                // is looked up again every time.
                return found;
            }
            lock (columnCache)
            {
                columnCache[key] = found;
            }
            return found;
        }
    }
}
