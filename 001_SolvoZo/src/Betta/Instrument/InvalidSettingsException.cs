using System;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// A settings value read from a file or from the settings API that the instrument cannot take
    /// (too many triggers, a time that does not parse, an unknown rate ...).
    /// </summary>
    public class InvalidSettingsException : Exception
    {
        public InvalidSettingsException(string message)
            : base(message)
        {
        }

        public InvalidSettingsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
