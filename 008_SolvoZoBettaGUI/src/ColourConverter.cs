/*
 * Converts a bound Colour into a SolidColorBrush for WPF bindings, using Colour's explicit
 * conversion to Color. Converting back is not supported and always returns null.
 */
using SolvoZo.Betta.Data;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Lets the program generically convert Colour Betta items to WPF brushes
    /// </summary>
    [ValueConversion(typeof(Colour), typeof(Brush))]
    public class ColourConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Colour cColour = (Colour)value;
            return new SolidColorBrush((Color)cColour);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
