using System.Collections.Generic;
using System.Globalization;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The one-second Leq time history as an instrument sends it in hex: four hex digits a second,
    /// a 16-bit word whose low 14 bits are the level in steps of 0.025 dB (the scale of the
    /// instrument's other levels), bit 15 marks an overloaded second and bit 14 a paused one.
    /// </summary>
    internal static class LeqStringExtensions
    {
        private const int OVERLOAD = 0x8000;
        private const int PAUSE = 0x4000;
        private const int LEVEL = 0x3FFF;
        private const float SCALE = 0.025f;

        /// <summary>The levels of the seconds, with their overload and pause flags; a trailing group of fewer than four digits is left out.</summary>
        public static List<float> LeqStringToFloatArray(this string data, out List<bool> overload, out List<bool> pause)
        {
            List<float> levels = new List<float>();
            overload = new List<bool>();
            pause = new List<bool>();
            for (int i = 0; i + 4 <= data.Length; i += 4)
            {
                int word = int.Parse(data.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                levels.Add((word & LEVEL) * SCALE);
                overload.Add((word & OVERLOAD) != 0);
                pause.Add((word & PAUSE) != 0);
            }
            return levels;
        }
    }
}
