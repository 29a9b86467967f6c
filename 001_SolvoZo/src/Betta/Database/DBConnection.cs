using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// A connection to one database file, over SQLite. The statements the program gives are
    /// T-SQL; TSqlTranslator rewrites the forms SQLite lacks. The connection opens itself when a
    /// statement runs and stays open until Close or Dispose; after either it can be opened again.
    /// A file that still holds the schema script it was copied from (data.piapd, settings.goldfish
    /// and auditstore.goldfish beside the executable) becomes a database the first time it is
    /// opened.
    /// </summary>
    public class DBConnection : IDisposable
    {
        /// <summary>
        /// The first line of each schema script shipped beside the executable.
        /// </summary>
        public const string SCRIPT_HEADER = "-- Database schema script";

        const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        public delegate void PackStatusEventHandler(string status, int progress);

        public event PackStatusEventHandler PackStatus;
        public event EventHandler PackComplete;
        public event EventHandler<UnhandledExceptionEventArgs> PackError;

        readonly bool readOnly;
        SqliteConnection connection;

        static DBConnection()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public DBConnection(string path)
            : this(path, null, false)
        {
        }

        public DBConnection(string path, bool readOnly)
            : this(path, null, readOnly)
        {
        }

        /// <summary>
        /// The password is kept but not applied: the SQLite library in use has no encryption.
        /// </summary>
        public DBConnection(string path, string password, bool readOnly)
        {
            this.DatabaseFile = path;
            this.readOnly = readOnly;
        }

        public string DatabaseFile { get; private set; }

        /// <summary>
        /// A new, closed connection to the same database file, read-only when this one is: each
        /// user of a shared connection opens and disposes its own copy.
        /// </summary>
        public DBConnection Copy()
        {
            return new DBConnection(DatabaseFile, readOnly);
        }

        /// <summary>A new, closed connection to the same database file.</summary>
        public DBConnection Copy(bool readOnly)
        {
            return new DBConnection(DatabaseFile, readOnly);
        }

        public void Open()
        {
            if (this.connection != null)
                return;

            try
            {
                CreateFromScript(this.DatabaseFile);

                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
                builder.DataSource = this.DatabaseFile;
                builder.Mode = this.readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite;
                SqliteConnection opened = new SqliteConnection(builder.ToString());
                opened.Open();
                try
                {
                    // SQLite reads the file lazily: this makes a file that is not a database fail here.
                    using (SqliteCommand probe = opened.CreateCommand())
                    {
                        probe.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                        probe.ExecuteScalar();
                    }
                    AddFunctions(opened);
                }
                catch
                {
                    opened.Dispose();
                    throw;
                }
                this.connection = opened;
            }
            catch (SqliteException ex)
            {
                throw new DBException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                throw new DBException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new DBException(ex.Message, ex);
            }
        }

        public void Close()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        public static void Dispose(DBConnection connection)
        {
            if (connection != null)
                connection.Dispose();
        }

        /// <summary>
        /// Releases the files that closed connections still hold.
        /// </summary>
        public static void ClearAllPools()
        {
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Runs a statement (or several separated by ';') and returns the number of rows changed.
        /// </summary>
        public int Execute(DBCommand command)
        {
            using (SqliteCommand sqlite = this.Prepare(command))
            {
                try
                {
                    return sqlite.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    throw new DBException(ex.Message, ex);
                }
                catch (InvalidOperationException ex)
                {
                    throw new DBException(ex.Message, ex);
                }
            }
        }

        public DBReader ExecuteReader(DBCommand command)
        {
            SqliteCommand sqlite = this.Prepare(command);
            try
            {
                return new DBReader(sqlite, sqlite.ExecuteReader());
            }
            catch (SqliteException ex)
            {
                sqlite.Dispose();
                throw new DBException(ex.Message, ex);
            }
            catch (InvalidOperationException ex)
            {
                sqlite.Dispose();
                throw new DBException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs a script of statements as one transaction: all of it or none.
        /// </summary>
        public void ExecuteScript(string script)
        {
            this.Open();
            try
            {
                using (SqliteTransaction transaction = this.connection.BeginTransaction())
                using (SqliteCommand sqlite = this.connection.CreateCommand())
                {
                    sqlite.Transaction = transaction;
                    sqlite.CommandText = TSqlTranslator.Translate(script, null);
                    sqlite.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (SqliteException ex)
            {
                throw new DBException(ex.Message, ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new DBException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The key of the last row inserted through this connection while it was open. SQLite
        /// keeps it per connection, so no table needs naming.
        /// </summary>
        public int GetLastIdentifier(string table = null)
        {
            if (this.connection == null)
                throw new DBException("The connection is not open");
            using (SqliteCommand sqlite = this.connection.CreateCommand())
            {
                sqlite.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt32(sqlite.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The value of a Name/Value row of the Info table, or null when there is none.
        /// </summary>
        public string GetInfo(string name)
        {
            bool wasOpen = this.connection != null;
            try
            {
                DBCommand command = new DBCommand("SELECT Value FROM Info WHERE Name = @Name");
                command.AddParameter("@Name", name);
                using (DBReader reader = this.ExecuteReader(command))
                {
                    return reader.Read() ? reader.GetString(0) : null;
                }
            }
            finally
            {
                if (!wasOpen)
                    this.Close();
            }
        }

        public string GetId()
        {
            return this.GetInfo("ID");
        }

        public string GetVersion()
        {
            return this.GetInfo("Version");
        }

        /// <summary>
        /// Compacts the file on a background thread. PackStatus reports the progress, then
        /// PackComplete or PackError is raised.
        /// </summary>
        public void Pack()
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    this.Close();
                    PackStatusEventHandler status = this.PackStatus;
                    if (status != null)
                        status(Path.GetFileName(this.DatabaseFile), 0);

                    SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
                    builder.DataSource = this.DatabaseFile;
                    builder.Mode = SqliteOpenMode.ReadWrite;
                    builder.Pooling = false;
                    using (SqliteConnection packing = new SqliteConnection(builder.ToString()))
                    {
                        packing.Open();
                        using (SqliteCommand vacuum = packing.CreateCommand())
                        {
                            vacuum.CommandText = "VACUUM";
                            vacuum.ExecuteNonQuery();
                        }
                    }

                    if (status != null)
                        status(Path.GetFileName(this.DatabaseFile), 100);
                    EventHandler complete = this.PackComplete;
                    if (complete != null)
                        complete(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    EventHandler<UnhandledExceptionEventArgs> error = this.PackError;
                    if (error != null)
                        error(this, new UnhandledExceptionEventArgs(ex is SqliteException ? new DBException(ex.Message, ex) : ex, false));
                }
            });
            thread.Name = "Pack database";
            thread.IsBackground = true;
            thread.Start();
        }

        SqliteCommand Prepare(DBCommand command)
        {
            this.Open();
            List<string> names = new List<string>();
            string text = TSqlTranslator.Translate(command.CommandText, names);
            SqliteCommand sqlite = this.connection.CreateCommand();
            sqlite.CommandText = text;
            foreach (string name in names)
            {
                object value;
                if (command.Parameters != null && command.Parameters.TryGetValue(name, out value))
                    sqlite.Parameters.AddWithValue(name, value is bool && IsTextColumn(text, name) ? value.ToString() : ToStored(value));
            }
            return sqlite;
        }

        /// <summary>
        /// Whether the statement writes the parameter to a text column (INSERT INTO T (columns)
        /// VALUES (values), UPDATE T SET column = @name): a bool goes there as "True" or "False",
        /// as the engine the code was written for stores it and the code parses it back.
        /// </summary>
        bool IsTextColumn(string sql, string name)
        {
            string table = null, column = null;
            Match insert = Regex.Match(sql, @"^\s*INSERT\s+INTO\s+([\w\[\]]+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
            Match update = Regex.Match(sql, @"^\s*UPDATE\s+([\w\[\]]+)\s+SET\s+(?:.*[\s,])?([\w\[\]]+)\s*=\s*" + Regex.Escape(name) + @"(?!\w)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (insert.Success)
            {
                string[] columns = insert.Groups[2].Value.Split(',');
                int index = Array.FindIndex(insert.Groups[3].Value.Split(','), v => string.Equals(v.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0 && index < columns.Length)
                {
                    table = insert.Groups[1].Value;
                    column = columns[index];
                }
            }
            else if (update.Success)
            {
                table = update.Groups[1].Value;
                column = update.Groups[2].Value;
            }
            if (table == null)
                return false;

            using (SqliteCommand info = this.connection.CreateCommand())
            {
                info.CommandText = "SELECT type FROM pragma_table_info(@Table) WHERE name = @Column COLLATE NOCASE";
                info.Parameters.AddWithValue("@Table", table.Trim('[', ']'));
                info.Parameters.AddWithValue("@Column", column.Trim().Trim('[', ']'));
                string type = (info.ExecuteScalar() as string ?? "").ToUpperInvariant();
                return type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT");
            }
        }

        /// <summary>
        /// Values as they are stored: null as NULL, decimal as a real number, the rest as the
        /// SQLite provider stores them (bool as 1/0, DateTime as sortable text, Guid as 16 bytes).
        /// </summary>
        static object ToStored(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is decimal)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>
        /// Turns a file that holds a schema script into a database built from that script.
        /// </summary>
        static void CreateFromScript(string path)
        {
            if (!File.Exists(path))
                return;

            byte[] header = Encoding.UTF8.GetBytes(SCRIPT_HEADER);
            byte[] start = new byte[header.Length + 3];
            int read;
            using (FileStream file = File.OpenRead(path))
            {
                read = file.Read(start, 0, start.Length);
            }
            string first = Encoding.UTF8.GetString(start, 0, read).TrimStart('\uFEFF');
            if (!first.StartsWith(SCRIPT_HEADER, StringComparison.Ordinal))
                return;

            string script = File.ReadAllText(path);
            string building = path + ".new";
            File.Delete(building);
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = building;
            builder.Mode = SqliteOpenMode.ReadWriteCreate;
            builder.Pooling = false;
            using (SqliteConnection created = new SqliteConnection(builder.ToString()))
            {
                created.Open();
                using (SqliteTransaction transaction = created.BeginTransaction())
                using (SqliteCommand command = created.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = script;
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            File.Copy(building, path, true);
            File.Delete(building);
        }

        /// <summary>
        /// The T-SQL functions the program's statements call.
        /// </summary>
        static void AddFunctions(SqliteConnection connection)
        {
            connection.CreateFunction<object, int?>("YEAR", value => ToDate(value)?.Year, true);
            connection.CreateFunction<object, int?>("MONTH", value => ToDate(value)?.Month, true);
            connection.CreateFunction<object, int?>("DAY", value => ToDate(value)?.Day, true);
            connection.CreateFunction<string, object, object, long?>("DATEDIFF", DateDiff, true);
            connection.CreateFunction<string, string, int?>("CHARINDEX", CharIndex, true);
            connection.CreateFunction<string, object, string>("CONVERT", ConvertTo, true);
        }

        static DateTime? ToDate(object value)
        {
            if (value == null || value is DBNull)
                return null;
            if (value is DateTime)
                return (DateTime)value;
            return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        static long? DateDiff(string unit, object from, object to)
        {
            DateTime? start = ToDate(from), end = ToDate(to);
            if (start == null || end == null)
                return null;
            switch (unit.ToLowerInvariant())
            {
                case "ms":
                case "millisecond":
                    return (long)(end.Value - start.Value).TotalMilliseconds;
                default:
                    throw new ArgumentException("DATEDIFF unit not supported: " + unit);
            }
        }

        /// <summary>
        /// The 1-based position of find in text without regard to case, 0 when it is absent.
        /// </summary>
        static int? CharIndex(string find, string text)
        {
            if (find == null || text == null)
                return null;
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, find, CompareOptions.IgnoreCase) + 1;
        }

        static string ConvertTo(string type, object value)
        {
            if (value == null || value is DBNull)
                return null;
            if (!string.Equals(type, "DateTime", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("CONVERT to " + type + " not supported");
            // Text built into a statement from a DateTime carries the current culture's format.
            DateTime date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
            return date.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }
    }
}
