using SolvoZo.Betta.Data.Calculation;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Converter that keeps the label of only every third third-octave band
    /// and blanks out the others.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    internal class BandNameToFilteredLabelConverter : IValueConverter
    {
        /// <summary>
        /// Converts a band name into its filtered label.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(string))
            {
                // The index into this band array decides which labels are kept, so the result
                // depends on the order GetThirdOctaveBands returns.
                OctaveHelper.ThirdOctaveBand[] bands = OctaveHelper.GetThirdOctaveBands();
                for (int i = 0; i < bands.Length; i++)
                {
                    if ((string)value == bands[i].ShortName)
                    {
                        // Indices 1, 4, 7 and so on keep their name; every other known band
                        // becomes a single space rather than an empty string.
                        if (i % 3 == 1)
                        {
                            return bands[i].ShortName;
                        }
                        return " ";
                    }
                }
                // A name that matches no band is returned unchanged.
                return value;
            }
            // For non-string targets this throws if value is null.
            return value.ToString();
        }

        /// <summary>
        /// Conversion back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
