using System;
using Microsoft.Data.Sqlite;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// The rows of a statement, read forward. A NULL column reads as null through the indexer and
    /// GetString, and as the type's default through the other getters; the indexer gives a
    /// DATETIME column as a DateTime.
    /// </summary>
    public class DBReader : IDisposable
    {
        readonly SqliteCommand command;
        readonly SqliteDataReader reader;

        internal DBReader(SqliteCommand command, SqliteDataReader reader)
        {
            this.command = command;
            this.reader = reader;
        }

        public object this[int column]
        {
            get { return this.reader.IsDBNull(column) ? null : string.Equals(this.reader.GetDataTypeName(column), "DATETIME", StringComparison.OrdinalIgnoreCase) ? this.reader.GetDateTime(column) : this.reader.GetValue(column); }
        }

        public int ColumnCount
        {
            get { return this.reader.FieldCount; }
        }

        public bool Read()
        {
            try
            {
                return this.reader.Read();
            }
            catch (SqliteException ex)
            {
                throw new DBException(ex.Message, ex);
            }
        }

        public bool HasRows()
        {
            return this.reader.HasRows;
        }

        public string GetName(int column)
        {
            return this.reader.GetName(column);
        }

        public Type GetType(int column)
        {
            return this.reader.GetFieldType(column);
        }

        public string GetString(int column)
        {
            return this.reader.IsDBNull(column) ? null : this.reader.GetString(column);
        }

        public int GetInt(int column)
        {
            return this.reader.IsDBNull(column) ? 0 : this.reader.GetInt32(column);
        }

        public byte GetByte(int column)
        {
            return this.reader.IsDBNull(column) ? (byte)0 : this.reader.GetByte(column);
        }

        public bool GetBool(int column)
        {
            return !this.reader.IsDBNull(column) && this.reader.GetBoolean(column);
        }

        public float GetFloat(int column)
        {
            return this.reader.IsDBNull(column) ? 0f : this.reader.GetFloat(column);
        }

        public double GetDouble(int column)
        {
            return this.reader.IsDBNull(column) ? 0d : this.reader.GetDouble(column);
        }

        public DateTime GetDateTime(int column)
        {
            return this.reader.IsDBNull(column) ? DateTime.MinValue : this.reader.GetDateTime(column);
        }

        public Guid GetGuid(int column)
        {
            return this.reader.IsDBNull(column) ? Guid.Empty : this.reader.GetGuid(column);
        }

        /// <summary>
        /// Copies bytes of a binary column into buffer and returns how many were copied.
        /// </summary>
        public long GetBytes(int column, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            return this.reader.IsDBNull(column) ? 0 : this.reader.GetBytes(column, fieldOffset, buffer, bufferOffset, length);
        }

        public void Close()
        {
            this.reader.Dispose();
            this.command.Dispose();
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
