namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// An instrument the program knows: its serial number, model type, CPU id, and whether it
    /// is reached remotely (over the network) rather than connected to this computer.
    /// </summary>
    public class GoldfishInstrument
    {
        public string serial;
        public string type;
        public bool remote;
        public string cpuId;

        public GoldfishInstrument(string serial, string type, bool remote, string cpuId)
        {
            this.serial = serial;
            this.type = type;
            this.remote = remote;
            this.cpuId = cpuId;
        }
    }
}
