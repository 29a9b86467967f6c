using System;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The instrument could not do what was asked of it (its settings could not be read, it
    /// could not be stored ...).
    /// </summary>
    public class InstrumentException : Exception
    {
        public InstrumentException(string message)
            : base(message)
        {
        }

        public InstrumentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
