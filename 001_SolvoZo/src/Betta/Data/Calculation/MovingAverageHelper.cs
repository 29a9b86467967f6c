using System;
using System.Globalization;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The names of the moving averages an instrument records: the averages themselves ("LeqT1",
    /// "LeqT2"), their maxima ("LeqT1Max") and the times of the maxima ("LeqT1MaxTime"). Their
    /// parameter data ("Period=900;FW=A ...") gives the period and weighting shown to the user.
    /// </summary>
    public static class MovingAverageHelper
    {
        public static bool IsMovingAverageLeqType(string name)
        {
            return name == "LeqT1" || name == "LeqT2";
        }

        public static bool IsMovingAverageLeqMaxType(string name)
        {
            return name == "LeqT1Max" || name == "LeqT2Max";
        }

        public static bool IsMovingAverageLeqMaxTimeType(string name)
        {
            return name == "LeqT1MaxTime" || name == "LeqT2MaxTime";
        }

        /// <summary>
        /// The name shown for a moving average value, e.g. "LAeq,15min", "LAeq,15min Max" or
        /// "LAeq,1h Max Time". A name that is no moving average, or has no period in its
        /// parameter data, is given back as it is.
        /// </summary>
        public static string GetTypeName_Display(string name, string parameterData)
        {
            string suffix;
            if (IsMovingAverageLeqType(name))
                suffix = "";
            else if (IsMovingAverageLeqMaxType(name))
                suffix = " Max";
            else if (IsMovingAverageLeqMaxTimeType(name))
                suffix = " Max Time";
            else
                return name;

            uint period = 0;
            string weighting = "A";
            foreach (string part in (parameterData ?? "").Split(';'))
            {
                if (part.StartsWith("Period=", StringComparison.Ordinal))
                    uint.TryParse(part.Substring(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out period);
                else if (part.StartsWith("FW=", StringComparison.Ordinal) && part.Length > 3)
                    weighting = part.Substring(3);
            }
            if (period == 0)
                return name;

            string length;
            if (period % 3600 == 0)
                length = (period / 3600).ToString(CultureInfo.InvariantCulture) + "h";
            else if (period % 60 == 0)
                length = (period / 60).ToString(CultureInfo.InvariantCulture) + "min";
            else
                length = period.ToString(CultureInfo.InvariantCulture) + "s";
            return "L" + weighting + "eq," + length + suffix;
        }
    }
}
