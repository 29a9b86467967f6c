using System;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// Raised by the database layer for every failure of the engine underneath: a file that is not
    /// a database, a bad statement, a write on a read-only connection, a missing parameter.
    /// </summary>
    public class DBException : Exception
    {
        public DBException(string message)
            : base(message)
        {
        }

        public DBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
