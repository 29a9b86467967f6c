namespace SolvoZo.Ics.Hubs
{
    /// <summary>
    /// Callback side of the relay; the server invokes this to push instrument responses as text.
    /// </summary>
    public interface ICommsRelayClient
    {
        void ProcessResponse(string data);
    }
}
