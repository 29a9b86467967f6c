using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The settings with which a sound-level meter integrates a level into an average (Leq or
    /// Lavg), a dose and a TWA: exchange rate, time weighting, threshold, criterion level and time,
    /// and frequency weighting. The settings go with each stored value as parameter data (see
    /// ToDBParamData and FromDBParamData).
    /// </summary>
    [Serializable]
    public class Integrator : IComparable<Integrator>
    {
        /// <summary>Parameter data key that starts the integrator part of a ParameterData string.</summary>
        private const string PARAM_PREFIX = "N=";

        public string name;
        public ExchangeRate exchangeRate;
        public TimeWeighting timeWeighting;
        /// <summary>Levels below the threshold (dB) are left out of the average; 0 or less is no threshold.</summary>
        public float threshold;
        /// <summary>The level (dB) that gives a 100 % dose over the criterion time.</summary>
        public float criterionLevel;
        /// <summary>The criterion time in seconds (8 h = 28800).</summary>
        public int criterionTime;
        public FrequencyWeighting freqWeighting;
        /// <summary>The upper limit level in dB.</summary>
        public int ultLevel;

        #region Predefined integrators
        public static readonly Integrator ISO_LAEQ = new Integrator("ISO", ExchangeRate.Three_dB, TimeWeighting.Fast, 0, 85, 28800, FrequencyWeighting.A);
        public static readonly Integrator ISO_LCEQ = new Integrator("ISO C", ExchangeRate.Three_dB, TimeWeighting.Fast, 0, 85, 28800, FrequencyWeighting.C);
        public static readonly Integrator OSHA_HC = new Integrator("OSHA HC", ExchangeRate.Five_dB, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A) { ultLevel = 115 };
        public static readonly Integrator OSHA_PEL = new Integrator("OSHA PEL", ExchangeRate.Five_dB, TimeWeighting.Slow, 90, 90, 28800, FrequencyWeighting.A) { ultLevel = 115 };
        /// <summary>OSHA hearing conservation with an 85 dB criterion level.</summary>
        public static readonly Integrator OSHA_HC_C = new Integrator("OSHA HC 85", ExchangeRate.Five_dB, TimeWeighting.Slow, 80, 85, 28800, FrequencyWeighting.A) { ultLevel = 115 };
        public static readonly Integrator MSHA_HC = new Integrator("MSHA HC", ExchangeRate.Five_dB, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A) { ultLevel = 115 };
        public static readonly Integrator MSHA_PEL = new Integrator("MSHA PEL", ExchangeRate.Five_dB, TimeWeighting.Slow, 90, 90, 28800, FrequencyWeighting.A) { ultLevel = 115 };
        public static readonly Integrator ACGIH = new Integrator("ACGIH", ExchangeRate.Three_dB, TimeWeighting.Slow, 80, 85, 28800, FrequencyWeighting.A);

        /// <summary>
        /// Every predefined integrator. CheckPredefinedIntegrators takes the first whose settings
        /// match, so the order decides which name settings shared by two presets get.
        /// </summary>
        public static readonly Integrator[] PREDEFINED_INTEGRATORS = new Integrator[]
        {
            ISO_LAEQ, ISO_LCEQ, OSHA_HC, OSHA_PEL, OSHA_HC_C, MSHA_HC, MSHA_PEL, ACGIH
        };
        #endregion

        public Integrator(string name, ExchangeRate exchangeRate, TimeWeighting timeWeighting, float threshold,
            float criterionLevel, int criterionTime, FrequencyWeighting freqWeighting)
        {
            this.name = name;
            this.exchangeRate = exchangeRate;
            this.timeWeighting = timeWeighting;
            this.threshold = threshold;
            this.criterionLevel = criterionLevel;
            this.criterionTime = criterionTime;
            this.freqWeighting = freqWeighting;
        }

        /// <summary>
        /// A copy of another integrator.
        /// </summary>
        public Integrator(Integrator other)
            : this(other.name, other.exchangeRate, other.timeWeighting, other.threshold, other.criterionLevel,
                  other.criterionTime, other.freqWeighting)
        {
            this.ultLevel = other.ultLevel;
        }

        #region Properties
        /// <summary>
        /// The exchange rate in dB (q).
        /// </summary>
        private int ExchangeRateValue { get { return (int)exchangeRate; } }

        /// <summary>
        /// An Leq integrator has a 3 dB exchange rate and no threshold: its average is the plain
        /// energy mean (LAeq, LCeq, LZeq).
        /// </summary>
        public bool IsLeqIntegrator
        {
            get { return exchangeRate == ExchangeRate.Three_dB && threshold <= 0; }
        }

        /// <summary>
        /// Any other integrator gives an Lavg.
        /// </summary>
        public bool IsLavgIntegrator
        {
            get { return !IsLeqIntegrator; }
        }

        /// <summary>
        /// The criterion time in whole hours.
        /// </summary>
        public int CriterionTimeHours
        {
            get { return criterionTime / 3600; }
        }

        /// <summary>
        /// The suffix that the names of values derived with this integrator carry (Lavg, TWA, Dose
        /// ...), e.g. "_OSHAHC". Never empty.
        /// </summary>
        public string AppendTypeString
        {
            get
            {
                string clean = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray());
                return "_" + (clean.Length > 0 ? clean : "Custom");
            }
        }

        /// <summary>
        /// The name of the average value: LAeq, LCeq or LZeq for an Leq integrator, else "Lavg" plus
        /// AppendTypeString.
        /// </summary>
        public string LeqTypeString
        {
            get
            {
                if (IsLeqIntegrator)
                {
                    return "L" + WeightingLetter + "eq";
                }
                return "Lavg" + AppendTypeString;
            }
        }

        private string WeightingLetter
        {
            get
            {
                switch (freqWeighting)
                {
                    case FrequencyWeighting.C: return "C";
                    case FrequencyWeighting.Z:
                    case FrequencyWeighting.NoWeighting: return "Z";
                    default: return "A";
                }
            }
        }

        public string ExchangeRateFriendlyName
        {
            get { return ExchangeRateValue + " dB"; }
        }

        /// <summary>
        /// The settings in short, e.g. "Q=5 dB, TH=80 dB, CL=90 dB, CT=8 h".
        /// </summary>
        public string AbridgedParam
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Q={0}, TH={1} dB, CL={2} dB, CT={3} h",
                    ExchangeRateFriendlyName, threshold, criterionLevel, Math.Round(criterionTime / 3600.0, 2));
            }
        }

        /// <summary>
        /// The name to show: a predefined integrator's name, or a custom one's name with its settings.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (PREDEFINED_INTEGRATORS.Any(x => x.name == name && x.SameSettings(this)))
                {
                    return name;
                }
                return name + " (" + AbridgedParam + ")";
            }
        }
        #endregion

        #region Parameter data
        /// <summary>
        /// The integrator as one ParameterData item (no ';'), starting "N=".
        /// </summary>
        public string ToDBParamData()
        {
            string cleanName = (name ?? "").Replace(';', ' ').Replace(',', ' ').Replace('=', ' ');
            return string.Format(CultureInfo.InvariantCulture, "{0}{1},Q={2},TW={3},TH={4},CL={5},CT={6},FW={7},UL={8}",
                PARAM_PREFIX, cleanName, ExchangeRateValue, timeWeighting, threshold, criterionLevel, criterionTime,
                freqWeighting, ultLevel);
        }

        /// <summary>
        /// Reads the integrator from ParameterData (the whole ';'-separated string or its "N=" item).
        /// Without an integrator item it is ISO_LAEQ; a setting that is missing or can't be read
        /// keeps the ISO_LAEQ value.
        /// </summary>
        public static Integrator FromDBParamData(string parameterData)
        {
            if (string.IsNullOrEmpty(parameterData))
            {
                return ISO_LAEQ;
            }
            string item = parameterData.Split(';').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith(PARAM_PREFIX));
            if (item == null)
            {
                return ISO_LAEQ;
            }
            Integrator result = new Integrator(ISO_LAEQ);
            foreach (string part in item.Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                float f;
                int i;
                switch (key)
                {
                    case "N":
                        result.name = value;
                        break;
                    case "Q":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && Enum.IsDefined(typeof(ExchangeRate), i))
                            result.exchangeRate = (ExchangeRate)i;
                        break;
                    case "TW":
                        TimeWeighting tw;
                        if (Enum.TryParse(value, out tw))
                            result.timeWeighting = tw;
                        break;
                    case "TH":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                            result.threshold = f;
                        break;
                    case "CL":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                            result.criterionLevel = f;
                        break;
                    case "CT":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                            result.criterionTime = i;
                        break;
                    case "FW":
                        FrequencyWeighting fw;
                        if (Enum.TryParse(value, out fw))
                            result.freqWeighting = fw;
                        break;
                    case "UL":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                            result.ultLevel = i;
                        break;
                }
            }
            return result;
        }
        #endregion

        #region Look-ups
        /// <summary>
        /// If the integrator's settings are those of a predefined integrator, it takes that
        /// integrator's name and true is returned.
        /// </summary>
        public static bool CheckPredefinedIntegrators(Integrator integrator)
        {
            if (integrator == null)
            {
                return false;
            }
            Integrator match = PREDEFINED_INTEGRATORS.FirstOrDefault(x => x.SameSettings(integrator));
            if (match == null)
            {
                return false;
            }
            integrator.name = match.name;
            return true;
        }

        /// <summary>
        /// The predefined integrator with this name or FriendlyName, or null.
        /// </summary>
        public static Integrator GetIntegratorByName(string name)
        {
            return PREDEFINED_INTEGRATORS.FirstOrDefault(x => x.name == name || x.FriendlyName == name);
        }

        /// <summary>
        /// The integrator numbered from 1 in the list, or null.
        /// </summary>
        public static Integrator GetIntegratorByNumber(int number, IList<Integrator> integrators)
        {
            if (integrators == null || number < 1 || number > integrators.Count)
            {
                return null;
            }
            return integrators[number - 1];
        }

        /// <summary>
        /// The integrator of the list whose AppendTypeString the value name ends with (the longest
        /// such suffix), or null.
        /// </summary>
        public static Integrator GetIntegratorByTypeString(string typeName, IList<Integrator> integrators)
        {
            if (typeName == null || integrators == null)
            {
                return null;
            }
            return integrators.Where(x => x != null && typeName.EndsWith(x.AppendTypeString))
                .OrderByDescending(x => x.AppendTypeString.Length).FirstOrDefault();
        }
        #endregion

        #region Equality
        private bool SameSettings(Integrator other)
        {
            return other != null &&
                exchangeRate == other.exchangeRate &&
                timeWeighting == other.timeWeighting &&
                threshold == other.threshold &&
                criterionLevel == other.criterionLevel &&
                criterionTime == other.criterionTime &&
                freqWeighting == other.freqWeighting;
        }

        /// <summary>
        /// Two integrators are equal when name and settings are.
        /// </summary>
        public override bool Equals(object obj)
        {
            Integrator other = obj as Integrator;
            return other != null && name == other.name && SameSettings(other);
        }

        /// <summary>
        /// Integrators compare by name and settings, as Equals does: those read for each
        /// measurement are the same integrator when they were measured alike (the Lavg sum of a
        /// measurement list needs that).
        /// </summary>
        public static bool operator ==(Integrator a, Integrator b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(Integrator a, Integrator b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return (name ?? "").GetHashCode() ^ ((int)exchangeRate << 8) ^ criterionTime ^ threshold.GetHashCode();
        }

        public int CompareTo(Integrator other)
        {
            if (other == null)
            {
                return 1;
            }
            return string.Compare(FriendlyName, other.FriendlyName, StringComparison.CurrentCulture);
        }

        public override string ToString()
        {
            return FriendlyName;
        }

        /// <summary>
        /// Compares every field, the upper limit level included.
        /// </summary>
        public class CompleteEqualityComparer : IEqualityComparer<Integrator>
        {
            public bool Equals(Integrator x, Integrator y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.Equals(y) && x.ultLevel == y.ultLevel;
            }

            public int GetHashCode(Integrator obj)
            {
                return obj == null ? 0 : obj.GetHashCode() ^ obj.ultLevel;
            }
        }
        #endregion
    }
}
