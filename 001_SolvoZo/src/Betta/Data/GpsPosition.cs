using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A position from GPS (or typed in): latitude and longitude in decimal degrees (north and
    /// east positive), altitude in metres, and the horizontal dilution of precision that the
    /// accuracy is judged by.
    /// </summary>
    [Serializable]
    public class GpsPosition
    {
        public enum SignalQualityEnum
        {
            Invalid,
            No_Fix,
            VeryPoor,
            Poor,
            Good,
            Strong,
        }

        /// <summary>Mean earth radius in metres.</summary>
        private const double EARTH_RADIUS = 6371000;

        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal Altitude { get; set; }
        /// <summary>Horizontal dilution of precision; 0 when the source gave none.</summary>
        public float HorizontalDop { get; set; }

        /// <summary>
        /// No position (0, 0).
        /// </summary>
        public GpsPosition()
        {
        }

        public GpsPosition(decimal latitude, decimal longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public GpsPosition(decimal latitude, decimal longitude, decimal altitude, float horizontalDop)
            : this(latitude, longitude)
        {
            Altitude = altitude;
            HorizontalDop = horizontalDop;
        }

        /// <summary>
        /// Invalid outside the earth's coordinates, No_Fix at 0,0; else by the dilution of precision: up to 2
        /// Strong, up to 5 Good, up to 10 Poor, beyond VeryPoor (Good when none was given).
        /// </summary>
        public SignalQualityEnum Accuracy
        {
            get
            {
                if (Math.Abs(Latitude) > 90 || Math.Abs(Longitude) > 180 || float.IsNaN(HorizontalDop) || HorizontalDop < 0)
                    return SignalQualityEnum.Invalid;
                if (Latitude == 0 && Longitude == 0)
                    return SignalQualityEnum.No_Fix;
                if (HorizontalDop == 0)
                    return SignalQualityEnum.Good;
                if (HorizontalDop <= 2)
                    return SignalQualityEnum.Strong;
                if (HorizontalDop <= 5)
                    return SignalQualityEnum.Good;
                if (HorizontalDop <= 10)
                    return SignalQualityEnum.Poor;
                return SignalQualityEnum.VeryPoor;
            }
        }

        /// <summary>
        /// True if the position is good enough to place the instrument (Strong or Good).
        /// </summary>
        public bool IsAccuracyOK
        {
            get { return Accuracy == SignalQualityEnum.Strong || Accuracy == SignalQualityEnum.Good; }
        }

        /// <summary>
        /// The great-circle distance to another position in metres.
        /// </summary>
        public double DistanceBetween(GpsPosition other)
        {
            double lat1 = ToRadians((double)Latitude), lat2 = ToRadians((double)other.Latitude);
            double dLat = lat2 - lat1;
            double dLon = ToRadians((double)other.Longitude - (double)Longitude);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EARTH_RADIUS * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        /// <summary>The latitude as degrees, minutes and seconds, e.g. 51° 30' 15.0" N.</summary>
        public string LatitudeDegMinSec
        {
            get { return ToDegMinSec(Latitude, 'N', 'S'); }
        }

        /// <summary>The longitude as degrees, minutes and seconds, e.g. 0° 7' 39.0" W.</summary>
        public string LongitudeDegMinSec
        {
            get { return ToDegMinSec(Longitude, 'E', 'W'); }
        }

        private static string ToDegMinSec(decimal value, char positive, char negative)
        {
            decimal abs = Math.Abs(value);
            int deg = (int)abs;
            decimal minutes = (abs - deg) * 60;
            int min = (int)minutes;
            decimal sec = Math.Round((minutes - min) * 60, 1);
            if (sec >= 60)
            {
                sec -= 60;
                min++;
            }
            if (min >= 60)
            {
                min -= 60;
                deg++;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}° {1}' {2:0.0}\" {3}", deg, min, sec, value < 0 ? negative : positive);
        }

        // Degrees, minutes, optional seconds, then an optional hemisphere letter; separators are
        // the symbols ° ' " or spaces. A leading '-' or an S/W letter makes it negative.
        private static readonly Regex DMS = new Regex(@"^\s*(-)?\s*(\d+(?:[.,]\d+)?)\s*[°d:\s]\s*(\d+(?:[.,]\d+)?)\s*(?:['m:\s]\s*(?:(\d+(?:[.,]\d+)?)\s*(?:""|''|s)?)?)?\s*([NSEWnsew])?\s*$");

        /// <summary>
        /// A position from latitude and longitude as degrees, minutes and seconds
        /// (51° 30' 15" N). Throws FormatException if either can't be read that way.
        /// </summary>
        public static GpsPosition FromDegMinSec(string latitude, string longitude)
        {
            return new GpsPosition(ParseDegrees(latitude, true, 90), ParseDegrees(longitude, true, 180));
        }

        /// <summary>
        /// A position from latitude and longitude as degrees and decimal minutes (51° 30.25' N).
        /// Throws FormatException if either can't be read that way.
        /// </summary>
        public static GpsPosition FromDegMin(string latitude, string longitude)
        {
            return new GpsPosition(ParseDegrees(latitude, false, 90), ParseDegrees(longitude, false, 180));
        }

        private static decimal ParseDegrees(string text, bool withSeconds, int limit)
        {
            Match m = DMS.Match(text ?? "");
            if (!m.Success || m.Groups[4].Success != withSeconds)
            {
                throw new FormatException("Not a position: " + text);
            }
            decimal deg = Number(m.Groups[2].Value);
            decimal min = Number(m.Groups[3].Value);
            decimal sec = withSeconds ? Number(m.Groups[4].Value) : 0;
            if (min >= 60 || sec >= 60)
            {
                throw new FormatException("Not a position: " + text);
            }
            decimal value = deg + min / 60 + sec / 3600;
            string hemisphere = m.Groups[5].Value.ToUpperInvariant();
            if (m.Groups[1].Success || hemisphere == "S" || hemisphere == "W")
            {
                value = -value;
            }
            if (Math.Abs(value) > limit)
            {
                throw new FormatException("Not a position: " + text);
            }
            return value;
        }

        private static decimal Number(string s)
        {
            return decimal.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return LatitudeDegMinSec + ", " + LongitudeDegMinSec;
        }
    }
}
