/*
 * WPF value converter that localizes a bound value by passing its ToString() text to
 * StringManager.GetString. It ignores the binding's culture, and conversion back always yields
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolvoZo.Localisation
{
    public class LocalisationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A key that is not found is shown as is, because StringManager returns the name
            // itself.
            if (value != null)
                return StringManager.GetString(value.ToString());
            else
                return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
