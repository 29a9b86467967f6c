namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// How the contents of a measurement package are protected.
    /// </summary>
    public enum EncryptionType
    {
        None,
        /// <summary>AES with a 256-bit key made from the package's password.</summary>
        AES256,
    }
}
