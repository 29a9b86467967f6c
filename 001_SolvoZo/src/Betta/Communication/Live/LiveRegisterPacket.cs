using System;
using System.Globalization;
using System.Linq;

namespace SolvoZo.Betta.Communication.Live
{
    /// <summary>
    /// The first line a LiveClient sends to the program's live listener (127.0.0.1:7010): which
    /// instrument it follows and what it wants to be sent. On the wire:
    /// "REGISTER &lt;instrument&gt; &lt;type&gt;,&lt;type&gt;...".
    /// </summary>
    public class LiveRegisterPacket
    {
        public const string Name = "REGISTER";

        public enum RegistrationType
        {
            /// <summary>
            /// The progress of storing a measurement's audio or time history (PartialDownload).
            /// </summary>
            AudioOnly,

            /// <summary>
            /// The progress of storing downloaded data.
            /// </summary>
            Storage
        }

        public LiveRegisterPacket(int instrument, RegistrationType[] types)
        {
            Instrument = instrument;
            Types = types;
        }

        public int Instrument { get; private set; }

        public RegistrationType[] Types { get; private set; }

        public string ToLine()
        {
            return Name + " " + Instrument.ToString(CultureInfo.InvariantCulture) + " " + string.Join(",", Types);
        }

        /// <summary>
        /// Reads a line written by ToLine; anything else gives null.
        /// </summary>
        public static LiveRegisterPacket Parse(string line)
        {
            string[] parts = line.Trim().Split(' ');
            int instrument;
            if (parts.Length != 3 || parts[0] != Name || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out instrument))
                return null;

            var types = new RegistrationType[0];
            if (parts[2].Length > 0)
            {
                try
                {
                    types = parts[2].Split(',').Select(t => (RegistrationType)Enum.Parse(typeof(RegistrationType), t)).ToArray();
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
            return new LiveRegisterPacket(instrument, types);
        }
    }
}
