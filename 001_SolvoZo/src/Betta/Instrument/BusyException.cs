using System;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The instrument is still busy with an earlier command (a download, a settings transfer ...)
    /// and takes no new one; the caller waits and tries again.
    /// </summary>
    public class BusyException : Exception
    {
        public BusyException()
            : base("The instrument is busy.")
        {
        }

        public BusyException(string message)
            : base(message)
        {
        }
    }
}
