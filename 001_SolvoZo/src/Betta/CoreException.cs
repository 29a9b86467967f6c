using System;

namespace SolvoZo.Betta
{
    /// <summary>
    /// Thrown by the core when it cannot go on, e.g. when no valid database is found; the start
    /// reads its message to choose what to offer the user.
    /// </summary>
    [Serializable]
    public class CoreException : Exception
    {
        public CoreException(string message) : base(message)
        {
        }

        public CoreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
