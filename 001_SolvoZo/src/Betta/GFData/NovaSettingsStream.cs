using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// The settings block of a Nova meter ("setting" on its drive): laid out as every other
    /// instrument's, so it reads and writes as a SettingsStream.
    /// </summary>
    public class NovaSettingsStream : SettingsStream
    {
        public NovaSettingsStream(Stream stream) : base(stream)
        {
        }

        public NovaSettingsStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }
    }
}
