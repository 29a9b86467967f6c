using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Levels in the ten octave bands 31.5 Hz to 16 kHz (a measured spectrum, or a weighting)
    /// that a hearing defender's protection is worked out from.
    /// </summary>
    [Serializable]
    public class DefenderResult
    {
        public const int BAND_COUNT = 10;
        private readonly float[] bands = new float[BAND_COUNT];

        public DefenderResult(params float[] levels)
        {
            Array.Copy(levels, bands, Math.Min(levels.Length, BAND_COUNT));
        }

        /// <summary>
        /// The level of octave band i (0 = 31.5 Hz ... 9 = 16 kHz).
        /// </summary>
        public float this[int band]
        {
            get { return bands[band]; }
        }
    }
}
