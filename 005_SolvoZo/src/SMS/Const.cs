using System.IO;

namespace SolvoZo.SMS
{
    /// <summary>
    /// Fixed values of the update program.
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// The folder of QuanoVia.exe, with a trailing separator.
        /// </summary>
        public static readonly string SMS_PATH = Path.GetDirectoryName(typeof(Const).Assembly.Location) + Path.DirectorySeparatorChar;

        /// <summary>
        /// The folder where the program leaves files for the cloud sync to upload (instrument
        /// settings backups, "*.instset"), with a trailing separator.
        /// </summary>
        public static readonly string TEMP_PATH = Path.GetTempPath() + "SolvoZo" + Path.DirectorySeparatorChar;

        /// <summary>
        /// The pipe on which the update service answers SMSTaskClient.
        /// </summary>
        public const string PIPE_NAME = "SolvoZo_SMS_Pipe";

        /// <summary>
        /// The name the update service is installed under.
        /// </summary>
        public const string SERVICE_NAME = "QuanoVia";

        public const string LOGGER_CATEGORY = "Trace.SMS";
    }
}
