using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// Conversions between the instruments' data and the program's values.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// The instruments' text encoding: one byte a character, byte n being character n
        /// (ISO-8859-1), so every byte value comes through a string and back unchanged.
        /// </summary>
        public static readonly Encoding ENCODING = Encoding.GetEncoding(28591);

        /// <summary>
        /// The culture of numbers and times that the program stores and exchanges, whatever the
        /// user's culture.
        /// </summary>
        public static readonly CultureInfo INTERNAL_CULTURE = CultureInfo.InvariantCulture;

        /// <summary>Two hex digits a byte, e.g. "0AFF" -> { 0x0A, 0xFF }.</summary>
        public static byte[] HexToBytes(this string hex)
        {
            if (hex == null)
            {
                return new byte[0];
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)Convert(hex.Substring(i * 2, 2), x => int.Parse(x, NumberStyles.HexNumber, INTERNAL_CULTURE));
            }
            return bytes;
        }

        /// <summary>Two upper-case hex digits a byte.</summary>
        public static string BytesToHex(this byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2", INTERNAL_CULTURE));
            }
            return hex.ToString();
        }

        /// <summary>The number a hex text stands for, e.g. "1F" -> 31.</summary>
        public static int HexToNumber(string hex)
        {
            return Convert(hex, x => int.Parse(x, NumberStyles.HexNumber, INTERNAL_CULTURE));
        }

        /// <summary>The bytes of a text in the instruments' encoding.</summary>
        public static byte[] StringToBytes(string text)
        {
            return ENCODING.GetBytes(text);
        }

        /// <summary>A number written with either '.' or ',' as its decimal mark.</summary>
        public static float StringToFloat(string text)
        {
            return Convert(text, x => float.Parse(x.Trim().Replace(',', '.'), NumberStyles.Float, INTERNAL_CULTURE));
        }

        /// <summary>
        /// Adds seconds to the exact tick; DateTime.AddSeconds rounds to the millisecond, which
        /// makes a series of samples drift.
        /// </summary>
        public static DateTime AddSecondsAccurately(DateTime time, double seconds)
        {
            return time.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// A number of seconds as a TimeSpan to the exact tick; TimeSpan.FromSeconds rounds to the
        /// millisecond.
        /// </summary>
        public static TimeSpan FromSecondsAccurately(this double seconds)
        {
            return TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// An instrument time stamp "yyMMddHHmmss", each pair written as its decimal digits
        /// (e.g. "440607123435" -> 2044-06-07 12:34:35).
        /// </summary>
        public static DateTime Timestamp2ToDateTime(string timestamp)
        {
            return Convert(timestamp, x => DateTime.ParseExact("20" + x.Substring(0, 12), "yyyyMMddHHmmss", INTERNAL_CULTURE));
        }

        /// <summary>
        /// A time of day as "HH:mm:ss" (or "mm:ss" without hours), with as many decimals of a
        /// second (at most 3) as the sample rate (samples a second) needs: 8 a second gives
        /// "12:00:00.125".
        /// </summary>
        public static string TimeSpanToString(this TimeSpan time, double sampleRate, bool showHours)
        {
            int decimals = 0;
            if (sampleRate > 1)
            {
                double interval = 1 / sampleRate;
                decimals = 1;
                while (decimals < 3 && Math.Abs(Math.Round(interval * Math.Pow(10, decimals)) - interval * Math.Pow(10, decimals)) > 1e-6)
                {
                    decimals++;
                }
            }
            string text = showHours ? ((int)time.TotalHours).ToString("00", INTERNAL_CULTURE) + ":" + time.Minutes.ToString("00", INTERNAL_CULTURE) : ((int)time.TotalMinutes).ToString("00", INTERNAL_CULTURE);
            text += ":" + time.Seconds.ToString("00", INTERNAL_CULTURE);
            if (decimals > 0)
            {
                long fraction = time.Ticks % TimeSpan.TicksPerSecond;
                text += "." + fraction.ToString("0000000", INTERNAL_CULTURE).Substring(0, decimals);
            }
            return text;
        }

        /// <summary>Runs a conversion; a text it cannot read gives a ConversionException.</summary>
        private static T Convert<T>(string text, Func<string, T> conversion)
        {
            try
            {
                return conversion(text);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                throw new ConversionException("Unable to convert \"" + text + "\"", ex);
            }
        }

        /// <summary>Base64 with '-' and '_' for '+' and '/', and no padding (RFC 4648 §5).</summary>
        public static string ToBase64Url(byte[] data)
        {
            return System.Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] SHA256(byte[] data)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// The equivalent level of periods of given levels and durations: the energy average
        /// weighted by duration. Each pair is (level in dB, duration in seconds).
        /// </summary>
        public static float CombineLeq(IEnumerable<Tuple<float, float>> levels)
        {
            double energy = 0;
            double duration = 0;
            foreach (Tuple<float, float> level in levels)
            {
                energy += level.Item2 * Math.Pow(10, level.Item1 / 10.0);
                duration += level.Item2;
            }
            return duration > 0 ? (float)(10 * Math.Log10(energy / duration)) : 0f;
        }

        /// <summary>
        /// The average level of periods of given levels and durations under the integrator's
        /// exchange rate q: each doubling of duration counts as q dB. Each pair is (level in dB,
        /// duration in seconds).
        /// </summary>
        public static float CombineLeq(IEnumerable<Tuple<float, float>> levels, SolvoZo.Betta.Data.Calculation.Integrator integrator)
        {
            double q = (int)integrator.exchangeRate / Math.Log10(2);
            double sum = 0;
            double duration = 0;
            foreach (Tuple<float, float> level in levels)
            {
                sum += level.Item2 * Math.Pow(10, level.Item1 / q);
                duration += level.Item2;
            }
            return duration > 0 ? (float)(q * Math.Log10(sum / duration)) : 0f;
        }

        /// <summary>
        /// The equivalent level of each run of count levels in data[start .. start + length): the
        /// energy average, or, with peak, the highest level. A last shorter run is averaged over
        /// its own length.
        /// </summary>
        public static float[] RecalculateLeq(IList<float> data, int count, int start, int length, bool peak)
        {
            return Runs(data, count, start, length, run => peak ? run.Max() : (float)(10 * Math.Log10(run.Average(x => Math.Pow(10, x / 10.0)))));
        }

        /// <summary>
        /// The sum of the levels of each run of count levels in data[start .. start + length),
        /// e.g. the overall level of a set of bands.
        /// </summary>
        public static float[] LeqSum(IList<float> data, int count, int start, int length)
        {
            return Runs(data, count, start, length, run => (float)(10 * Math.Log10(run.Sum(x => Math.Pow(10, x / 10.0)))));
        }

        private static float[] Runs(IList<float> data, int count, int start, int length, Func<IList<float>, float> combine)
        {
            List<float> results = new List<float>();
            int end = Math.Min(data.Count, start + length);
            for (int i = start; i < end; i += count)
            {
                results.Add(combine(data.Skip(i).Take(Math.Min(count, end - i)).ToList()));
            }
            return results.ToArray();
        }
    }
}
