using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// The settings file on the drive of a PULSAR (Nova) instrument, read as the instruments'
    /// settings files are: a RIFF header and its records (the firmware update reads who the
    /// instrument is and its "app" record; the Nova and its settings page read and write it whole,
    /// from the drive or from the bytes read over a connection).
    /// </summary>
    public class NovaSettingsStream : SettingsStream
    {
        public NovaSettingsStream(Stream stream) : base(stream)
        {
        }

        public NovaSettingsStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
        }
    }
}
