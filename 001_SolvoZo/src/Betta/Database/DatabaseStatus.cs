namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// The result of checking a database file before it is used (GoldfishCore.CheckDatabase).
    /// </summary>
    public enum DatabaseStatus
    {
        Unknown,
        /// <summary>The file exists, can be written and opens as a database.</summary>
        OK,
        /// <summary>Another name for OK, the one the database search accepts.</summary>
        Valid = OK,
        Usable,
        DoesNotExist,
        NotDatabase,
        NoAccess,
        NeedsUpdate,
        NeedsPackDowngrade,
        OldPackable,
        OldPackableAlt
    }
}
