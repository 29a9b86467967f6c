namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// The kind of link a connection uses; each connection type reports one through Method.
    /// </summary>
    public enum ConnectionMethod
    {
        Serial,
        Modem,
        Network,
        UsbDevice,
        UsbHid
    }
}
