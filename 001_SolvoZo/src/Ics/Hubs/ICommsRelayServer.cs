using System.Threading.Tasks;

namespace SolvoZo.Ics.Hubs
{
    /// <summary>
    /// Calls a client makes on the relay; the bool results report success for each instrument
    /// serial.
    /// </summary>
    public interface ICommsRelayServer
    {
        Task<bool> AllowInstrument(string serial, string iKey, string nKey);
        Task<bool> BeginListen(string serial);
        Task<bool> EndListen(string serial);
        Task SendCommand(string serial, string command);
    }
}
