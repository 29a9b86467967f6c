namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// A settings panel for one connection type (Type matches Connection.Type). The panel shows
    /// the values of ConnectionInformation and builds a new ConnectionInfo from what the user
    /// entered, or null when an entry is missing or cannot be read.
    /// </summary>
    public interface IConnectionSettings
    {
        IConnectionSettings Create(Connection conn, Core core);

        string Type { get; }

        ConnectionInfo ConnectionInformation { get; set; }

        bool ShowAdvanced { get; set; }
    }
}
