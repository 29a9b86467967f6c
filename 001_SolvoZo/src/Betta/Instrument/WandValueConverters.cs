/*
 * These WPF converters turn a page value identifier into a display label, and the helper class
 * exposes localised page labels for binding. Both converters need the binding parameter to be a
 * PageTemplate name, and they return "" when it is not or when the value is null. A few
 * identifiers get special labels, and all others are looked up through StringManager. ConvertBack
 * returns null, so the bindings are one-way.
 */
using SolvoZo.Goldfish.Languages;
using SolvoZo.Ibis.Data;
using SolvoZo.Localisation;
using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace SolvoZo.Betta.Instrument
{
    public class WandValueNamePreviewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string)) return "";

            // The parameter must parse even for names whose label ignores the template.
            if (!Enum.TryParse((string)parameter, out PageTemplate pageTemplate)) return "";

            if (value != null)
            {
                string s = value.ToString();

                if (s.EndsWith("MaxTime"))
                    return Language.WandSPLMaxTime;

                if (s == "TimeToExceedance")
                    return Language.TimeToExceedanceAbridged;

                // Exposure is abbreviated only on the BigNumber template.
                if (s == "Exposure" && pageTemplate == PageTemplate.BigNumber)
                    return Language.ExposureAbridged;

                return StringManager.GetString(s);
            }
            else return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    public class WandValueNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string)) return "";

            if (!Enum.TryParse((string)parameter, out PageTemplate pageTemplate)) return "";

            if (value != null)
            {
                string s = value.ToString();

                if (s.EndsWith("MaxTime"))
                {
                    // For "ABCDEFMaxTime" the metric is "ABCDEF". Any string ending in the
                    // 7-character "MaxTime" has at least six characters, so this Substring cannot
                    // throw.
                    string metric = s.Substring(0, 6);
                    return string.Format(Language.SPLXMaxTime, metric);
                }

                if (s == "EstExposure")
                    return Language.EstExposureFull;

                if (s == "EstDose")
                    return Language.EstDoseFull;

                return StringManager.GetString(s);
            }
            else return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    public class WandPageLocalisationHelper
    {
        public string Preview => Language.PreviewPage;
        /// <summary>
        /// LayoutX is filled with the numbers 1 to 3, giving one label per layout.
        /// </summary>
        public string Layout1 => string.Format(Language.LayoutX, 1);
        public string Layout2 => string.Format(Language.LayoutX, 2);
        public string Layout3 => string.Format(Language.LayoutX, 3);

        public string Value => Squid.Languages.Language.Value;
        public string Value1 => string.Format(Language.ValueX, 1);
        public string Value2 => string.Format(Language.ValueX, 2);
    }
}
