using System.Globalization;

namespace SolvoZo.Betta.Communication.Live
{
    /// <summary>
    /// Storage progress, sent by the live listener to the clients registered for it. The status
    /// is the text to show (empty when storing is over) and progress is a percentage, -1 when the
    /// amount is unknown. On the wire: "STORAGE &lt;progress&gt; &lt;status&gt;".
    /// </summary>
    public class LiveStorageStatusPacket
    {
        public const string Name = "STORAGE";

        public LiveStorageStatusPacket(string status, float progress)
        {
            Status = status ?? string.Empty;
            Progress = progress;
        }

        public string Status { get; private set; }

        public float Progress { get; private set; }

        /// <summary>
        /// Line breaks in the status become spaces, so the packet stays one line.
        /// </summary>
        public string ToLine()
        {
            return Name + " " + Progress.ToString("R", CultureInfo.InvariantCulture) + " " + Status.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reads a line written by ToLine; anything else gives null.
        /// </summary>
        public static LiveStorageStatusPacket Parse(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 3);
            float progress;
            if (parts.Length < 2 || parts[0] != Name || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out progress))
                return null;
            return new LiveStorageStatusPacket(parts.Length == 3 ? parts[2] : string.Empty, progress);
        }
    }
}
