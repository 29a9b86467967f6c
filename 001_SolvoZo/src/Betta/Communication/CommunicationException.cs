using System;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// A connection or an instrument could not do what was asked of the link. The message is a
    /// short key ("UnableToOpenPort", "Timeout", "PortClosed", "ModemNotAvailable" ...), and the
    /// cause, where there is one, is the inner exception.
    /// </summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message)
            : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
