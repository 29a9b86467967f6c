using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Localisation;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A summary view of a measurement (kept as a .measurement.json file): up to six panels of
    /// values, the time histories its graph shows, and whether audio and (third-)octave bands
    /// are shown. InstrumentFamily names the instruments it is for; Order sorts the views.
    /// </summary>
    [Serializable]
    public class SummaryViewInfo : IComparable<SummaryViewInfo>
    {
        /// <summary>
        /// A panel of values under a title.
        /// </summary>
        [Serializable]
        public class Panel
        {
            /// <summary>
            /// A value shown in a panel or a list: Primary, else Secondary if Primary is missing.
            /// CultureCondition limits it to cultures (see CheckCultureCondition).
            /// </summary>
            [Serializable]
            public class OptionalDataType
            {
                public string Primary { get; set; }
                public string Secondary { get; set; }
                public string CultureCondition { get; set; }

                /// <summary>
                /// True if the current culture meets CultureCondition: a list of culture names
                /// ("de-DE", or a language "de") separated by ',' or ';', each of which may be
                /// negated with '!'. A negated name that matches fails the condition; otherwise
                /// it holds if a plain name matches, or if there are only negated names.
                /// </summary>
                public bool CheckCultureCondition()
                {
                    if (string.IsNullOrEmpty(CultureCondition))
                    {
                        return true;
                    }
                    string current = LocalisationHelper.GetCurrentCulture().Name;
                    bool anyPositive = false, positiveMatch = false;
                    foreach (string raw in CultureCondition.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string item = raw.Trim();
                        bool negated = item.StartsWith("!");
                        string name = negated ? item.Substring(1).Trim() : item;
                        bool match = string.Equals(current, name, StringComparison.OrdinalIgnoreCase) ||
                            current.StartsWith(name + "-", StringComparison.OrdinalIgnoreCase);
                        if (negated && match)
                        {
                            return false;
                        }
                        if (!negated)
                        {
                            anyPositive = true;
                            positiveMatch |= match;
                        }
                    }
                    return !anyPositive || positiveMatch;
                }
            }

            public string Title { get; set; }
            public List<OptionalDataType> DataTypes { get; set; }
        }

        /// <summary>
        /// A time history the summary graph shows, and how.
        /// </summary>
        [Serializable]
        public class TimeHistoryDisplay
        {
            public enum DisplayTypeEnum
            {
                Line,
                Point,
                Step,
                Max,
            }

            public string DataType { get; set; }
            public DisplayTypeEnum DisplayType { get; set; }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string InstrumentFamily { get; set; }
        public int Order { get; set; }
        public bool IsDefault { get; set; }
        public bool ShowAudio { get; set; }
        public bool ShowOctave { get; set; }
        public bool ShowThirdOctave { get; set; }
        public Panel Panel1 { get; set; }
        public Panel Panel2 { get; set; }
        public Panel Panel3 { get; set; }
        public Panel Panel4 { get; set; }
        public Panel Panel5 { get; set; }
        public Panel Panel6 { get; set; }
        public List<TimeHistoryDisplay> TimeHistoryTypes { get; set; }

        /// <summary>
        /// The description in the current language (the description is its key).
        /// </summary>
        public string DescriptionLocal
        {
            get { return Description == null ? null : StringManager.GetString(Description); }
        }

        /// <summary>
        /// The name in the current language (a shipped view's name is its key, a custom view's
        /// name is kept as it is).
        /// </summary>
        public override string ToString()
        {
            return Name == null ? null : StringManager.GetString(Name);
        }

        /// <summary>
        /// Views sort by Order, so the shipped views come before the user's (Order 100 and more).
        /// </summary>
        public int CompareTo(SummaryViewInfo other)
        {
            return Order.CompareTo(other.Order);
        }
    }
}
