using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The octave (31.5 Hz to 16 kHz) and third-octave (6.3 Hz to 20 kHz) bands, their names, the
    /// A and C weightings (IEC 61672), and the NR and NC ratings of an octave spectrum.
    /// </summary>
    public static class OctaveHelper
    {
        /// <summary>
        /// An octave band. Its StorageName is the name its value is stored under ("1KHz").
        /// </summary>
        public class OctaveBand
        {
            /// <summary>The nominal centre frequency in Hz.</summary>
            public double Frequency { get; private set; }
            /// <summary>The stored value name, e.g. "31.5Hz", "1KHz", or "1KHz3" for a third-octave band.</summary>
            public string StorageName { get; private set; }
            /// <summary>The short label, e.g. "31.5", "1k".</summary>
            public string ShortName { get; private set; }
            /// <summary>The label with units, e.g. "31.5 Hz", "1 kHz".</summary>
            public string FullName { get; private set; }

            internal OctaveBand(double frequency, string suffix)
            {
                Frequency = frequency;
                string number = frequency >= 1000
                    ? (frequency / 1000).ToString(CultureInfo.InvariantCulture)
                    : frequency.ToString(CultureInfo.InvariantCulture);
                string unit = frequency >= 1000 ? "KHz" : "Hz";
                StorageName = number + unit + suffix;
                ShortName = number + (frequency >= 1000 ? "k" : "");
                FullName = number + (frequency >= 1000 ? " kHz" : " Hz");
            }

            public override string ToString()
            {
                return FullName;
            }
        }

        /// <summary>
        /// A third-octave band.
        /// </summary>
        public class ThirdOctaveBand : OctaveBand
        {
            /// <summary>The label marked as a third-octave band, e.g. "1 kHz3".</summary>
            public string FullName3 { get { return FullName + "3"; } }

            internal ThirdOctaveBand(double frequency) : base(frequency, "3")
            {
            }
        }

        private static readonly double[] OCTAVE_FREQUENCIES = { 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
        private static readonly double[] THIRD_FREQUENCIES =
        {
            6.3, 8, 10, 12.5, 16, 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800,
            1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000
        };

        /// <summary>
        /// The A weighting (dB, to 0.1 dB) of each band of GetThirdOctaveBands, in the same order.
        /// </summary>
        public static readonly double[] A_WEIGHTING_THIRD = THIRD_FREQUENCIES.Select(f => Math.Round(GetWeighting_A(ExactFrequency(f)), 1)).ToArray();

        /// <summary>
        /// The octave bands, lowest first. A new array each call.
        /// </summary>
        public static OctaveBand[] GetOctaveBands()
        {
            return OCTAVE_FREQUENCIES.Select(f => new OctaveBand(f, "")).ToArray();
        }

        /// <summary>
        /// The third-octave bands, lowest first. A new array each call.
        /// </summary>
        public static ThirdOctaveBand[] GetThirdOctaveBands()
        {
            return THIRD_FREQUENCIES.Select(f => new ThirdOctaveBand(f)).ToArray();
        }

        /// <summary>
        /// The octave bands of a time history, as its parameter data (or its listed type) names
        /// them with "Band:first+count", e.g. "octave;Band:63+8;ushort*100" for 63 Hz to 8 kHz.
        /// All bands if it names none.
        /// </summary>
        public static OctaveBand[] GetOctaveBands(string parameterData)
        {
            return SelectBands(GetOctaveBands(), parameterData);
        }

        /// <summary>
        /// The third-octave bands of a time history, as its parameter data names them with
        /// "Band:first+count" (first as a frequency, e.g. 20 or 1.25K). All bands if it names none.
        /// </summary>
        public static ThirdOctaveBand[] GetThirdOctaveBands(string parameterData)
        {
            return SelectBands(GetThirdOctaveBands(), parameterData);
        }

        private static T[] SelectBands<T>(T[] bands, string parameterData) where T : OctaveBand
        {
            if (parameterData == null)
            {
                return bands;
            }
            foreach (string item in parameterData.Split(';', ','))
            {
                string text = item.Trim();
                if (!text.StartsWith("Band:"))
                {
                    continue;
                }
                string[] parts = text.Substring(5).Split('+');
                double first;
                int count;
                string number = parts[0].Trim().TrimEnd('z', 'Z', 'H', 'h');
                double scale = 1;
                if (number.EndsWith("K") || number.EndsWith("k"))
                {
                    scale = 1000;
                    number = number.Substring(0, number.Length - 1);
                }
                if (parts.Length != 2 ||
                    !double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out first) ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    continue;
                }
                int start = Array.FindIndex(bands, b => Math.Abs(b.Frequency - first * scale) < 1e-6);
                if (start < 0 || count < 0)
                {
                    continue;
                }
                return bands.Skip(start).Take(count).ToArray();
            }
            return bands;
        }

        /// <summary>
        /// The index of the first band that matches, -1 if none does.
        /// </summary>
        public static int GetBandIndex<T>(Predicate<T> match, T[] bands) where T : OctaveBand
        {
            return Array.FindIndex(bands, match);
        }

        /// <summary>
        /// The first band that matches, null if none does.
        /// </summary>
        public static T GetBand<T>(Predicate<T> match, T[] bands) where T : OctaveBand
        {
            return Array.Find(bands, match);
        }

        #region Weightings
        /// <summary>
        /// The exact (base-ten) centre frequency of a band with this nominal frequency.
        /// </summary>
        private static double ExactFrequency(double nominal)
        {
            double n = Math.Round(10 * Math.Log10(nominal / 1000.0));
            return 1000.0 * Math.Pow(10, n / 10.0);
        }

        /// <summary>
        /// The A weighting in dB at a frequency (IEC 61672-1): 0 dB at 1 kHz, −19.1 dB at 100 Hz.
        /// </summary>
        public static double GetWeighting_A(double frequency)
        {
            double f2 = frequency * frequency;
            double ra = (12194.0 * 12194.0 * f2 * f2) /
                ((f2 + 20.6 * 20.6) * Math.Sqrt((f2 + 107.7 * 107.7) * (f2 + 737.9 * 737.9)) * (f2 + 12194.0 * 12194.0));
            return 20 * Math.Log10(ra) + 2.0;
        }

        /// <summary>
        /// The C weighting in dB at a frequency (IEC 61672-1): 0 dB at 1 kHz, −3.0 dB at 31.5 Hz.
        /// </summary>
        public static double GetWeighting_C(double frequency)
        {
            double f2 = frequency * frequency;
            double rc = (12194.0 * 12194.0 * f2) / ((f2 + 20.6 * 20.6) * (f2 + 12194.0 * 12194.0));
            return 20 * Math.Log10(rc) + 0.06;
        }

        /// <summary>
        /// The offset (dB, to 0.1 dB) that a weighting adds to a band's Z level; 0 for Z and none.
        /// </summary>
        public static double GetWeightingOffset(FrequencyWeighting weighting, OctaveBand band)
        {
            double f = ExactFrequency(band.Frequency);
            switch (weighting)
            {
                case FrequencyWeighting.A:
                case FrequencyWeighting.LAF:
                    return Math.Round(GetWeighting_A(f), 1);
                case FrequencyWeighting.C:
                    return Math.Round(GetWeighting_C(f), 1);
                default:
                    return 0;
            }
        }
        #endregion

        #region NR and NC
        // NR curves (ISO R 1996): the level of curve NR in a band is a + b·NR.
        private static readonly double[] NR_FREQ = { 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000 };
        private static readonly double[] NR_A = { 55.4, 35.5, 22.0, 12.0, 4.8, 0.0, -3.5, -6.1, -8.0 };
        private static readonly double[] NR_B = { 0.681, 0.790, 0.870, 0.930, 0.974, 1.000, 1.015, 1.025, 1.030 };

        // NC curves (NC-15 to NC-70): band levels at 63 Hz to 8 kHz.
        private static readonly double[] NC_FREQ = { 63, 125, 250, 500, 1000, 2000, 4000, 8000 };
        private static readonly int[] NC_RATINGS = { 15, 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70 };
        private static readonly double[,] NC_LEVELS =
        {
            { 47, 36, 29, 22, 17, 14, 12, 11 },
            { 51, 40, 33, 26, 22, 19, 17, 16 },
            { 54, 44, 37, 31, 27, 24, 22, 21 },
            { 57, 48, 41, 35, 31, 29, 28, 27 },
            { 60, 52, 45, 40, 36, 34, 33, 32 },
            { 64, 56, 50, 45, 41, 39, 38, 37 },
            { 67, 60, 54, 49, 46, 44, 43, 42 },
            { 71, 64, 58, 54, 51, 49, 48, 47 },
            { 74, 67, 62, 58, 56, 54, 53, 52 },
            { 77, 71, 67, 63, 61, 59, 58, 57 },
            { 80, 75, 71, 68, 66, 64, 63, 62 },
            { 83, 79, 75, 72, 71, 70, 69, 68 },
        };

        /// <summary>
        /// The NR rating of an octave spectrum: the highest band rating (L − a)/b, rounded up.
        /// </summary>
        public static float FindNR(float[] values, OctaveBand[] bands)
        {
            OctaveBand top;
            return FindNR(out top, values, bands);
        }

        /// <summary>
        /// The NR rating of an octave spectrum; topBand is the band that sets it.
        /// </summary>
        public static float FindNR(out OctaveBand topBand, IList<float> values, OctaveBand[] bands)
        {
            topBand = null;
            double best = double.NegativeInfinity;
            for (int i = 0; i < bands.Length && i < values.Count; i++)
            {
                int k = Array.IndexOf(NR_FREQ, bands[i].Frequency);
                if (k < 0)
                {
                    continue;
                }
                double nr = (values[i] - NR_A[k]) / NR_B[k];
                if (nr > best)
                {
                    best = nr;
                    topBand = bands[i];
                }
            }
            return topBand == null ? float.NaN : (float)Math.Ceiling(Math.Round(best, 1));
        }

        /// <summary>
        /// The NC rating of an octave spectrum: in each band the rating is read between the curves
        /// (linearly, and beyond them by the nearest two), and the highest band rating counts.
        /// </summary>
        public static float FindNC(float[] values, OctaveBand[] bands)
        {
            OctaveBand top;
            return FindNC(out top, values, bands);
        }

        /// <summary>
        /// The NC rating of an octave spectrum; topBand is the band that sets it.
        /// </summary>
        public static float FindNC(out OctaveBand topBand, IList<float> values, OctaveBand[] bands)
        {
            topBand = null;
            double best = double.NegativeInfinity;
            for (int i = 0; i < bands.Length && i < values.Count; i++)
            {
                int k = Array.IndexOf(NC_FREQ, bands[i].Frequency);
                if (k < 0)
                {
                    continue;
                }
                int c = 1;
                while (c < NC_RATINGS.Length - 1 && NC_LEVELS[c, k] < values[i])
                {
                    c++;
                }
                double l0 = NC_LEVELS[c - 1, k], l1 = NC_LEVELS[c, k];
                double nc = NC_RATINGS[c - 1] + (values[i] - l0) * (NC_RATINGS[c] - NC_RATINGS[c - 1]) / (l1 - l0);
                if (nc > best)
                {
                    best = nc;
                    topBand = bands[i];
                }
            }
            return topBand == null ? float.NaN : (float)Math.Round(best, 1);
        }
        #endregion
    }
}
