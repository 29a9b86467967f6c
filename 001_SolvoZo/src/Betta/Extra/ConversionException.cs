using System;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// Thrown by Converter when a text is not the number, hex or time stamp it should be.
    /// </summary>
    [Serializable]
    public class ConversionException : Exception
    {
        public ConversionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
