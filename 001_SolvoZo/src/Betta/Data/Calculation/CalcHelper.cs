using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Level calculations: exposure, dose and TWA from an average level, the statistics of a time
    /// history (Leq, Lmax, Lmin, Ln), and the names of Ln and takt-maximal values.
    /// Levels are in dB, durations in seconds.
    /// </summary>
    public static class CalcHelper
    {
        /// <summary>Reference time of the exposure level LEX,8h and of the projected exposures.</summary>
        private const int EIGHT_HOURS = 28800;

        /// <summary>An Ln name: the time-history type (LAF, LCS, LAeq ...) then n, e.g. "LAF10" or "LAS0.5".</summary>
        private static readonly Regex LN_NAME = new Regex(@"^(L[ACZ](?:[FSI]|eq))(\d+(?:\.\d+)?)$");
        /// <summary>A takt-maximal name: the time-history type, "T", then the takt time in seconds, e.g. "LAFT5"; "LAFTeq" is the 5 s takt.</summary>
        private static readonly Regex TAKT_NAME = new Regex(@"^(L[ACZ][FSI])T(\d+|eq)$");
        private const int DEFAULT_TAKT_TIME = 5;

        #region Exposure, dose and TWA
        /// <summary>
        /// The exchange-rate factor q / log10(2): 10 for a 3 dB exchange rate, 16.61 for 5 dB.
        /// </summary>
        private static double ExchangeFactor(Integrator integrator)
        {
            return integrator.exchangeRate == ExchangeRate.Three_dB ? 10 : (int)integrator.exchangeRate / Math.Log10(2);
        }

        /// <summary>
        /// The exposure level normalised to the integrator's criterion time (LEX,8h for ISO):
        /// L + k·log10(T/Tc), k = 10 for a 3 dB exchange rate (ISO), else q/log10 2. A Leq of 85 dB over 4 h gives 81.99 dB with a 3 dB exchange rate.
        /// </summary>
        public static double GetLexFromLeq(double leq, int durationSeconds, Integrator integrator)
        {
            int criterion = integrator.criterionTime > 0 ? integrator.criterionTime : EIGHT_HOURS;
            return leq + ExchangeFactor(integrator) * Math.Log10((double)durationSeconds / criterion);
        }

        /// <summary>
        /// The sound exposure level (normalised to 1 s): Leq + 10·log10(T).
        /// </summary>
        public static double GetLeFromLeq(double leq, int durationSeconds)
        {
            return leq + 10 * Math.Log10(durationSeconds);
        }

        /// <summary>
        /// The dose in percent: 100·(T/Tc)·2^((Lavg − Lc)/q). Lavg = Lc over the criterion time is 100 %.
        /// </summary>
        public static float GetDoseFromLavg(double lavg, int durationSeconds, Integrator integrator)
        {
            int criterion = integrator.criterionTime > 0 ? integrator.criterionTime : EIGHT_HOURS;
            double q = (int)integrator.exchangeRate;
            return (float)(100.0 * durationSeconds / criterion * Math.Pow(2, (lavg - integrator.criterionLevel) / q));
        }

        /// <summary>
        /// The time-weighted average over the criterion time: the level that gives the same dose
        /// over the criterion time as Lavg over the measured time.
        /// </summary>
        public static double GetTwaFromLavg(double lavg, int durationSeconds, Integrator integrator)
        {
            return GetLexFromLeq(lavg, durationSeconds, integrator);
        }
        #endregion

        #region Time-history statistics
        /// <summary>
        /// The energy mean of levels: 10·log10(mean(10^(L/10))). NaN if there are none.
        /// </summary>
        public static double Leq(IEnumerable<float> levels)
        {
            double sum = 0;
            int count = 0;
            foreach (float l in levels)
            {
                sum += Math.Pow(10, l / 10.0);
                count++;
            }
            return count == 0 ? double.NaN : 10 * Math.Log10(sum / count);
        }

        /// <summary>
        /// The energetic sum of levels: 10·log10(Σ 10^(L/10)), e.g. of frequency bands.
        /// </summary>
        public static double EnergySum(IEnumerable<double> levels)
        {
            double sum = 0;
            foreach (double l in levels)
            {
                sum += Math.Pow(10, l / 10.0);
            }
            return 10 * Math.Log10(sum);
        }

        /// <summary>
        /// The highest level, NaN if there are none.
        /// </summary>
        public static double Max(IEnumerable<float> levels)
        {
            return levels.Any() ? levels.Max() : double.NaN;
        }

        /// <summary>
        /// The lowest level, NaN if there are none.
        /// </summary>
        public static double Min(IEnumerable<float> levels)
        {
            return levels.Any() ? levels.Min() : double.NaN;
        }

        /// <summary>
        /// The level exceeded n % of the time: of the samples sorted from the highest, the one at
        /// the n % position (L10 of 10 samples is the highest, L90 the ninth). NaN if there are none.
        /// </summary>
        public static double Ln(IEnumerable<float> levels, double n)
        {
            float[] sorted = levels.OrderByDescending(x => x).ToArray();
            if (sorted.Length == 0)
            {
                return double.NaN;
            }
            int index = (int)Math.Ceiling(sorted.Length * n / 100.0) - 1;
            index = Math.Max(0, Math.Min(sorted.Length - 1, index));
            return sorted[index];
        }
        #endregion

        #region Value names
        /// <summary>
        /// True for an Ln value name such as "LAF10" or "LAS0.5".
        /// </summary>
        public static bool IsLnType(string name)
        {
            return name != null && LN_NAME.IsMatch(name);
        }

        /// <summary>
        /// The n of an Ln name and its time-history type ("LAF90" gives 90 and "LAF"); 0 and the
        /// name itself if it is no Ln name.
        /// </summary>
        public static float GetLnIndexAndType(string name, out string type)
        {
            Match m = name == null ? Match.Empty : LN_NAME.Match(name);
            if (!m.Success)
            {
                type = name;
                return 0;
            }
            type = m.Groups[1].Value;
            return float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The n of an Ln name ("LAF90" gives 90), 0 if it is no Ln name.
        /// </summary>
        public static float GetLnIndex(string name)
        {
            string type;
            return GetLnIndexAndType(name, out type);
        }

        /// <summary>
        /// True for a takt-maximal value name such as "LAFT5" or "LAFTeq".
        /// </summary>
        public static bool IsTaktMaxType(string name)
        {
            return name != null && TAKT_NAME.IsMatch(name);
        }

        /// <summary>
        /// The time-history type of a takt-maximal name and its takt time in seconds ("LAFT3" gives
        /// "LAF" and 3); the name itself and 0 if it is none.
        /// </summary>
        public static string GetTaktMaxTypeAndTime(string name, out int seconds)
        {
            Match m = name == null ? Match.Empty : TAKT_NAME.Match(name);
            if (!m.Success)
            {
                seconds = 0;
                return name;
            }
            seconds = m.Groups[2].Value == "eq" ? DEFAULT_TAKT_TIME : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return m.Groups[1].Value;
        }
        #endregion
    }
}
