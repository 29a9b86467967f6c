using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// An instrument reachable over the network: where to connect to it (public and private
    /// address, port), the key it accepts, and when (UTC) it last reported its address.
    /// </summary>
    public class RemoteInstrument
    {
        public string serial;
        public string cpuId;
        public string type;
        public string ipAddress;
        public string ipAddress2;
        public int port;
        public string authKey;

        private DateTime lastUpdated;

        public RemoteInstrument(string serial, string cpuId)
        {
            this.serial = serial;
            this.cpuId = cpuId;
        }

        /// <summary>
        /// Raised when LastUpdated is set, which is the last step of refreshing the instrument's
        /// address.
        /// </summary>
        public event EventHandler Updated;

        public DateTime LastUpdated
        {
            get { return lastUpdated; }
            set
            {
                lastUpdated = value;
                Updated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
