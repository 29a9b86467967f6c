using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using static SolvoZo.Goldfish.Data.GoldfishMeasurement;
using Telerik.Windows.Controls.ChartView;
using Path = System.IO.Path;

namespace SolvoZo.RTModule
{
    /// <summary>
    /// Static helpers that turn decay curves in dB into T20/T30 data, their uncertainty and a
    /// reliability flag. Band names carry the band type as a suffix: "Hz3" is third octave, "Hz" is
    /// octave, and anything else is broadband.
    /// </summary>
    public class ReverberationHelper
    {
        /// <summary>
        /// Funtion will split up a list of rt into there respected 
        /// Broadband
        /// Octave
        /// Third
        /// </summary>
        /// <param name="third"></param>
        /// <param name="oct"></param>
        /// <param name="leq"></param>
        /// <returns></returns>
        public static Tuple<List<GraphData>, List<GraphData>, List<GraphData>> GetAvailableTimeHistoryByCategory(List<Tuple<string, float[]>> third, List<Tuple<string, float[]>> oct, List<Tuple<string, float[]>> leq)
        {
            //Lists 
            List<GraphData> broadband = new List<GraphData>();
            List<GraphData> octave = new List<GraphData>();
            List<GraphData> thirdo = new List<GraphData>();

            //Broadband
            foreach (var d in leq)
            {
                // Broadband and octave names are used unchanged as both the key and the display
                // label.
                broadband.Add(new GraphData(d.Item1, d.Item1, true));
            }
            
            //Octave
            foreach (var d in oct)
            {
                octave.Add(new GraphData(d.Item1, d.Item1, true));
            }
            
            //3rd
            foreach (var d in third)
            {
                // The third-octave label drops the last character of the name. An empty name would
                // make Substring throw.
                thirdo.Add(new GraphData(d.Item1, d.Item1.Substring(0, d.Item1.Count() - 1), true));
            }

            return new Tuple<List<GraphData>, List<GraphData>, List<GraphData>>(broadband, octave, thirdo);
        }
        
        /// <summary>
        /// Funtion will split up a Group into there respected 
        /// Broadband
        /// Octave
        /// Third
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Tuple<List<GraphData>, List<GraphData>, List<GraphData>> GetAvailableTimeHistoryByCategory(GroupData data)
        {
            
            //Lists 
            List<GraphData> broadband = new List<GraphData>();
            List<GraphData> octave = new List<GraphData>();
            List<GraphData> thirdo = new List<GraphData>();

            // The checks run in this order because "Hz3" and "Hz" endings exclude each other, and
            // the broadband test must come before both. Names that match none of the three endings
            // are dropped without notice.
            foreach (var type in data.Data)
            {
                //Broadband
                if (type.Item1.EndsWith("eq")|| type.Item1.EndsWith("Max"))
                {
                    // Only broadband entries are de-duplicated. A repeated octave or third-octave
                    // name adds a second GraphData.
                    if (!broadband.Exists(x => x.Name == type.Item1))
                    {
                        broadband.Add(new GraphData(type.Item1, type.Item1, true));
                    }
                    continue;
                }

                //3rd
                if (type.Item1.EndsWith("Hz3"))
                {
                    // The trailing "3" is removed and "K" is lowered to "k", so "1KHz3" becomes
                    // the label "1kHz".
                    thirdo.Add(new GraphData(type.Item1, type.Item1.Substring(0, type.Item1.Count() - 1).Replace("K", "k"), true));
                    continue;
                }

                //Octave
                if (type.Item1.EndsWith("Hz"))
                {
                    octave.Add(new GraphData(type.Item1, type.Item1.Replace("K", "k"), true));
                    continue;
                }
            }

            return new Tuple<List<GraphData>, List<GraphData>, List<GraphData>>(broadband, octave, thirdo);
        }

        /// <summary>
        /// Gets T20 values from source data.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static float[] GetT20Data(IList<float> source, int sourceIndex = 0, int sampleRate = 0)
        {
            // The slice needs 25 dB of usable decay, 20 for the fit plus the 5 dB skipped at the
            // start.
            return GetTData(source, 20, sourceIndex, sampleRate);
        }

        /// <summary>
        /// Gets T30 values from source data.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static float[] GetT30Data(IList<float> source, int sourceIndex = 0, int sampleRate = 0)
        {
            // The slice needs 35 dB of usable decay, 30 for the fit plus the 5 dB skipped at the
            // start.
            return GetTData(source, 30, sourceIndex, sampleRate);
        }

        /// <summary>
        /// Get T x Data.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="T"></param>
        /// <returns></returns>
        private static float[] GetTData(IList<float> source, int T, int sourceIndex, int sampleRate)
        {
            //Start and End indexs for curve to use.
            if (sourceIndex != 0)
            {
                // When an explicit start index is given, the curve is re-based so that index
                // becomes element 0. The search below then measures everything from that point.
                List<float> tmp = new List<float>();

                for (int i = sourceIndex; i < source.Count(); i++)
                {
                    tmp.Add(source[i]);
                }
                source = tmp.ToArray();
            }

            var dataList = new List<float>();
            int endIndex = -1;
            int startIndex = 0;//start of the noise source

            //Get End Point
            if (sourceIndex == 0)
            {
                // With no start index, the code scans for the first sample that is followed
                // somewhere by a drop of at least T+5 dB. That sample becomes startIndex. Flat
                // lead-in samples that never reach that drop are skipped.
                for (; startIndex < source.Count(); startIndex++)
                {
                    for (int j = startIndex; j < source.Count(); j++)
                    {
                        if (source[j] <= source[startIndex] - (T + 5))
                        {
                            // The end is placed one sample past the crossing so the crossing
                            // sample itself falls inside the half-open range used below. At the
                            // last sample there is no next sample, so the end stays on it.
                            endIndex = j;
                            if (j + 1 == source.Count())
                                break;
                            endIndex = j + 1;
                            break;
                        }
                    }
                    if (endIndex != -1)
                        break;
                }
            }
            else
            {
                for (int j = 0; j < source.Count(); j++)
                {
                    if (source[j] <= source[0] - (T + 5))
                    {
                        endIndex = j;
                        if (j + 1 == source.Count())
                            break;
                        endIndex = j + 1;
                        break;
                    }
                }
            }

            // A null return means the curve never falls T+5 dB below its start, so a T value
            // cannot be formed from it.
            if (endIndex == -1) 
                return null;

            //Get Start point
            //5dB down from the start
            for (int i = startIndex; i < endIndex; i++)
            {
                // The fit starts at the first sample 5 dB below the start. This keeps the
                // direct-sound part of the decay out of the T-value range.
                if (source[i] <= source[startIndex] - 5)
                {
                    startIndex = i;
                    break;
                }
            }

            //Create Data
            for (int i = startIndex; i < endIndex; i++)
            {
                dataList.Add(source[i]);
                // Collection stops as soon as the level is T dB below the new start, so the slice
                // covers the -5 to -(5+T) dB range. For example, T20 with a start at 80 dB
                // collects from 75 dB down to 55 dB.
                if (source[i] <= source[startIndex] - T)
                {
                    if (sampleRate != 0)
                        dataList = LeastSquaresFitMethod(dataList.ToArray(), sampleRate).ToList();
                    return dataList.ToArray();
                }
            }
           
            // This is reached only when no sample in the range fell T dB below the new start. In
            // that case the end sample is appended as the last point.
            dataList.Add(source[endIndex]);

            // With sampleRate 0 the raw dB slice is returned. Otherwise each point is replaced by
            // the fitted straight line.
            if(sampleRate!=0)
                dataList = LeastSquaresFitMethod(dataList.ToArray(), sampleRate).ToList();
            return dataList.ToArray();
        }

        /// <summary>
        /// Intergerates a impulse in to a Decay
        /// </summary>
        /// <param name="source">Source of the decay</param>
        /// <returns></returns>
        public static float[] IntegerationOfTheImpulseResponce(IList<float> source)
        {
            // This is a backward (Schroeder-style) integration. Each output is the energy still
            // left after the current sample, converted to dB.
            var result = new float[source.Count()];
            var tmp = new float[source.Count()];
            float total = 0;

            //Convints to Energy
            for(int i = 0; i < source.Count(); i++)
                tmp[i] = dB2Energy(source[i]);

            total = tmp.Sum();
            float current = 0;

            //sum power of Truncared IR(total - the summed power of all previous samples) and convert back to dB
            for (int i = 0; i < tmp.Count(); i++)
            {
                current += tmp[i];
                // At the final sample total - current is about 0 and may dip below it, so it is held
                // at 0 and Log10 gives -infinity. The clamp below turns that result into 0.
                result[i] = Energy2dB(Math.Max(total - current, 0f));
                // Levels are floored at 0 dB. Any remaining energy below 1 unit therefore reads as
                // 0, not as a negative level.
                if(result[i]<0)
                    result[i] = 0;
            }

            return result;
        }
        
        /// <summary>
        /// Convents Energy Level to Decibels
        /// =10log10(P)
        /// </summary>
        /// <param name="energy">energy level to be converted into Decibels</param>
        /// <returns>Decibels</returns>
        public static float Energy2dB(float energy)
        {
            // An energy of 0 gives negative infinity, and a negative energy gives NaN.
            return (float)(10 * Math.Log10(energy));
        }

        /// <summary>
        /// Convents Decibels Level to Energy
        /// =10^(dB/10)
        /// </summary>
        /// <param name="dB">decibel level to be converted into Energy</param>
        /// <returns>Energy</returns>
        public static float dB2Energy(float dB)
        {
            // As an example, 30 dB gives 1000 and 0 dB gives 1.
            return (float)Math.Pow(10, dB/10);
        }

        /// <summary>
        /// Returns the string key from the language file.
        /// </summary>
        /// <param name="key">the key to search for.</param>
        /// <returns>A string with the language specific value.</returns>
        public static string Localise(string key)
        {
            return Language.ResourceManager.GetString(key);
        }

        #region LeastSquaresFitMethod

        /// <summary>
        /// Calculates x-bar (_x_) for the least squares fit method.
        /// </summary>
        /// <param name="sampleRate">The sample rate.</param>
        /// <param name="numberOfSamples">The number of samples.</param>
        /// <returns></returns>
        private static float CalculateBigX(float sampleRate, int numberOfSamples)
        {
            // This is the mean of the sample times i/sampleRate. For 5 samples at 10 Hz the times
            // are 0 to 0.4 s, so the mean is 0.2 s.
            float sample = 0;
            for (int i = 0; i < numberOfSamples; i++)
            {
                sample += (1 / sampleRate) * i;
            }
            return sample / numberOfSamples;
        }

        /// <summary>
        /// Calculates y-bar (_y_) for the least squares fit method.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        private static float CalculateBigY(IList<float> source)
        {
            // An empty source divides by zero and gives NaN.
            return source.Sum() / source.Count();
        }

        /// <summary>
        /// Calculates _x for the least squares fit method.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="bigX">The big x.</param>
        /// <returns></returns>
        private static float CalculateXsubtractBigX(float x, float bigX)
        {
            return x - bigX;
        }

        /// <summary>
        /// Calculates _y for the least squares fit method.
        /// </summary>
        /// <param name="y">The y.</param>
        /// <param name="bigY">The big y.</param>
        /// <returns></returns>
        private static float CalculateYsubtractBigY(float y, float bigY)
        {
            return y - bigY;
        }

        /// <summary>
        /// Calculates the gradient for the least squares fit method.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="sampleRate">The sample rate.</param>
        /// <param name="bigX">The big x.</param>
        /// <param name="bigY">The big y.</param>
        /// <returns></returns>
        private static float CalculateSlope(float[] source, float sampleRate, float bigX, float bigY)
        {

            // The slope is the standard least-squares ratio Σ(x-x̄)(y-ȳ)/Σ(x-x̄)², in dB per
            // second. A single point makes the lower sum 0.
            float sumUpper = 0;
            for (int i = 0; i < source.Count(); i++)
            {
                sumUpper += CalculateXsubtractBigX((1 / sampleRate) * i, bigX) * CalculateYsubtractBigY(source[i], bigY);
            }

            float sumLower = 0;
            for (int i = 0; i < source.Count(); i++)
            {
                sumLower += (float)Math.Pow(CalculateXsubtractBigX((1 / sampleRate) * i, bigX), 2);
            }

            return sumUpper / sumLower;
        }

        /// <summary>
        /// Calculates the Y-intercept for the least squares fit method.
        /// </summary>
        /// <param name="bigX">The big x.</param>
        /// <param name="bigY">The big y.</param>
        /// <param name="gradient">The gradient.</param>
        /// <returns></returns>
        private static float CalculateYIntercept(float bigX, float bigY, float gradient)
        {
            return bigY - gradient * bigX;
        }

        /// <summary>
        /// Performs the least squares fit.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="sampleRate">The sample rate.</param>
        /// <returns></returns>
        private static float[] LeastSquaresFitMethod(float[] source, float sampleRate)
        {

            float bigX = CalculateBigX(sampleRate, source.Count());
            float bigY = CalculateBigY(source);
            float gradient = CalculateSlope(source, sampleRate, bigX, bigY);
            float yIntercept = CalculateYIntercept(bigX, bigY, gradient);

            // The input array is overwritten in place with the fitted line values, and the same
            // array is returned.
            for (int i = 0; i < source.Count(); i++)
            {
                // x starts at 0 for the first element of the slice, not at the slice's position in
                // the original curve.
                source[i] = yIntercept + ((i / sampleRate) * gradient);
            }

            return source;
        }

        #endregion

        /// <summary>
        /// Gets the uncertanty T20
        /// </summary>
        /// <param name="impulse">is an impulse bool</param>
        /// <param name="bandWidth">what is the band width</param>
        /// <param name="numberOfDecaysInEachPosition">number of decays at each position</param>
        /// <param name="numebrOfIndependateSourcePostions">number of independeat source position</param>
        /// <param name="numberOfIndependateReciverpositions">number of independeat reciver position</param>
        /// <param name="T20">The relavend T20</param>
        /// <returns></returns>
        public static float? UncertantyT20(bool impulse, float bandWidth, int numberOfDecaysInEachPosition, int numebrOfIndependateSourcePostions, int numberOfIndependateReciverpositions, float? T20)
        {
            if (!T20.HasValue) return null;

            float bw = 0;
            int npk = 0;
            int M = 0;
            // The result is divided by receiver positions times decays per position, regardless of
            // whether the measurement is an impulse.
            var sources = numberOfIndependateReciverpositions * numberOfDecaysInEachPosition;
            if (!impulse)
            {
                bw = bandWidth;
                npk = numberOfDecaysInEachPosition;
                M = numebrOfIndependateSourcePostions + numberOfIndependateReciverpositions;
            }
            else
            {
                // For an impulse measurement, fixed values npk=10 and M=2 replace the caller's
                // counts.
                bw = bandWidth;
                npk = 10;
                M = 2;
            }

            // The formula is 0.88·T·sqrt((1+1.9/npk)/(M·B·T))/sources. A zero count or a zero band
            // width divides by zero.
            float uncerTantyT20 = (float)(0.88f * T20.Value * Math.Sqrt((1 + ((1.9f / npk))) / (M * bw * T20.Value))) / sources;
            return uncerTantyT20;
        }

        /// <summary>
        /// Gets the uncertanty T30
        /// </summary>
        /// <param name="impulse">is an impulse bool</param>
        /// <param name="bandWidth">what is the band width</param>
        /// <param name="numberOfDecaysInEachPosition">number of decays at each position</param>
        /// <param name="numebrOfIndependateSourcePostions">number of independeat source position</param>
        /// <param name="numberOfIndependateReciverpositions">number of independeat reciver position</param>
        /// <param name="T30">The relavend T30</param>
        /// <returns></returns>
        public static float? UncertantyT30(bool impulse, float bandWidth, int numberOfDecaysInEachPosition, int numebrOfIndependateSourcePostions, int numberOfIndependateReciverpositions, float? T30)
        {
            if (!T30.HasValue) return null;

            float bw = 0;
            int npk = 0;
            int M = 0;
            var sources = numberOfIndependateReciverpositions * numberOfDecaysInEachPosition;
            if (!impulse)
            {
                bw = bandWidth;
                npk = numberOfDecaysInEachPosition;
                M = numebrOfIndependateSourcePostions + numberOfIndependateReciverpositions;
            }
            else
            {
                bw = bandWidth;
                npk = 10;
                M = 2;
            }

            // This is the same form as T20 but with 0.55 and 1.52. As an example, T=1, B=100,
            // npk=10, M=2 and sources=1 give 0.55·sqrt(1.152/200), which is about 0.042.
            float uncerTantyT30 = (float)(0.55f * T30.Value * Math.Sqrt((1 + ((1.52f / npk))) / (M * bw * T30.Value))) / sources;
            return uncerTantyT30;
        }

        /// <summary>
        /// Calculates the mid freqency of the band base of dataype string
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns>Mid point</returns>
        public static float BandMiddleValue(string dataType)
        {
            float bm = 0;
            if (dataType.Contains("Hz"))
            {
                // A "K" means the number before it is in kHz. "2KHz" parses to 2 and becomes 2000.
                if (dataType.ToUpper().Contains("K"))
                {
                    bm = float.Parse(dataType.ToUpper().Split('K')[0], Converter.INTERNAL_CULTURE);
                    bm *= 1000;
                }
                else
                {
                    bm = float.Parse(dataType.ToUpper().Split('H')[0], Converter.INTERNAL_CULTURE);
                }

                if (dataType.Contains("Hz3"))
                {
                    // The band value is the centre frequency times a factor: 0.23 for third
                    // octave, 0.71 for octave. For 1000 Hz third octave this gives 230.
                    bm *= 0.23f; // T thrid
                }
                else
                {
                    bm *= 0.71f; // T oct
                }

            }
            else
            {
                // Any non-"Hz" name is treated as if it were the "20KHz3" band, so broadband
                // always gives 20000·0.23 = 4600.
                bm = float.Parse("20KHz3".ToUpper().Split('K')[0], Converter.INTERNAL_CULTURE);
                bm *= 1000;
                bm *= 0.23f; // T Broad
            }

            return bm;
        }

        /// <summary>
        /// Returns the reliable check as a booln
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="rt"></param>
        /// <param name="impulse"></param>
        /// <returns></returns>
        public static bool ReliableCheck(string dataType, float rt, bool impulse)
        {
            float bm = BandMiddleValue(dataType);

            // The reading counts as reliable when B·T exceeds 16. For example, 1000 Hz octave
            // gives B = 710, so T must exceed about 0.0225 s. The impulse flag does not affect the
            // result.
            if (rt * bm > 16)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a nullable float to a string to its correct current core settings 
        /// 0.00
        /// 0.0
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetToCorrectDp(float? value)
        {
            if (!value.HasValue)
                return null;

            // The result is rounded first and then formatted, so 1.25 with two places gives
            // "1.25", and with one place gives "1.2" under banker's rounding.
            if (Core.CurrentCore.Show2DecimalPlaces)
                return Math.Round(value.Value, 2).ToString("0.00");

            return Math.Round(value.Value, 1).ToString("0.0");
        }
    }
}
