/*
 * A Rule holding a daily time window, a target level in dB, a dose percentage and a step
 * percentage. XML serialization goes through the minute-valued properties, while the TimeSpan
 * views of the same fields are marked XmlIgnore. StartTime converts to and from the stored minutes
 * and clamps to the last minute of a day, and EndTime is derived from the start plus the period.
 * Description and ToString build the same text from these values, with ToString adding a
 * Percentage label in front. Equals and GetHashCode both work from the five fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Betta.GFData;
using GFLanguage = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using System.Xml.Serialization;

namespace SolvoZo.Betta.GUI.Triggers
{
    public class DoseRule : Rule
    {
        /// <summary>
        /// Minutes since midnight. The StartTime setter keeps this at 1439 or below, but
        /// StartTimeInMinutes and the constructors write it unchecked.
        /// </summary>
        private ushort startTime;
        /// <summary>
        /// Length of the window in minutes; it is added to startTime to give EndTime.
        /// </summary>
        private ushort period;
        private float targetLevel;
        private int dose;
        private int stepPercent;

        public ushort StartTimeInMinutes
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public ushort PeriodInMinutes
        {
            get { return period; }
            set { period = value; }
        }

        [XmlIgnore]
        public TimeSpan StartTime
        {
            get { return TimeSpan.FromMinutes(this.startTime); }
            set
            {
                // The cast truncates to whole minutes. For example, 25 hours gives 1500, which is
                // clamped to 1439 (23:59).
                if((ushort)value.TotalMinutes > 1439)
                {
                    this.startTime = 1439;
                    return;
                }
                this.startTime = (ushort)value.TotalMinutes;
            }
        }
        
        [XmlIgnore]
        public TimeSpan EndTime
        {
            // The result is not wrapped to a day: a start of 1380 plus a period of 120 gives 1500
            // minutes, which is 1 day 01:00, and the hh\:mm format used below prints that as
            // 01:00.
            get { return TimeSpan.FromMinutes(this.startTime + this.period); }
        }

        public float TargetLevel
        {
            get { return targetLevel; }
            set { targetLevel = value; }
        }

        public int Dose
        {
            get { return dose; }
            set { dose = value; }
        }

        public int StepPercent
        {
            get { return stepPercent; }
            set { stepPercent = value; }
        }

        public DoseRule()
        {
            Type = RuleData.Dose;
            // These defaults describe 08:00 to 18:00, because 480 minutes plus a 600-minute period
            // ends at 1080 minutes.
            startTime = 480; // stored in minutes
            period = 600; // stored in minutes
            targetLevel = 85f;
            dose = 90;
            stepPercent = 5;
        }

        public DoseRule(RuleData type, bool invert, ushort startTime, ushort period, float targetLevel, int dose, int stepPercent)
            : base(type, false)
        {
            // Values are stored as given, with no clamping of startTime.
            this.startTime = startTime;
            this.period = period;
            this.targetLevel = targetLevel;
            this.dose = dose;
            this.stepPercent = stepPercent;
        }

        public DoseRule(DoseRule rule)
            : base(rule)
        {
            this.startTime = rule.startTime;
            this.period = rule.period;
            this.targetLevel = rule.targetLevel;
            this.dose = rule.dose;
            this.stepPercent = rule.stepPercent;
        }
        
        [XmlIgnore]
        public override string[] DisplayTypeList
        {
            get
            {
                // This rule offers a single display type, Leq.
                return new string[] {"Leq"};
            }
        }

        [XmlIgnore]
        public override ImageSource RuleImage
        {
            get
            {
                return new BitmapImage(new Uri(ImageManager.GetPath("rule_dose")));
            }
        }

        [XmlIgnore]
        public override string Description
        {
            get
            {
                // With the default values this reads "<DisplayTypeSub> 85dB 90%+5% 08:00-18:00".
                // The float target level is appended using the current culture's number
                // formatting.
                StringBuilder description = new StringBuilder();
                description.Append(DisplayTypeSub);
                description.Append(" ");
                description.Append(this.TargetLevel);
                description.Append("dB ");
                description.Append(this.Dose);
                description.Append("%+");
                description.Append(this.StepPercent);
                description.Append("% ");
                description.Append(this.StartTime.ToString(@"hh\:mm"));
                description.Append("-");
                description.Append(this.EndTime.ToString(@"hh\:mm"));
                return description.ToString();
            }
        }

        public override string ToString()
        {
            StringBuilder description = new StringBuilder();
            description.Append(SquidLanguage.Percentage);
            description.Append(": ");
            description.Append(DisplayTypeSub);
            description.Append(" ");
            description.Append(this.TargetLevel);
            description.Append("dB ");
            description.Append(this.Dose);
            description.Append("%+");
            description.Append(this.StepPercent);
            description.Append("% ");
            description.Append(this.StartTime.ToString(@"hh\:mm"));
            description.Append("-");
            description.Append(this.EndTime.ToString(@"hh\:mm"));
            return description.ToString();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DoseRule))
                return false;

            // The casts are safe after the type check above. Comparing StartTime TimeSpans is the
            // same as comparing the stored startTime minutes.
            return base.Equals(obj)
                && this.StartTime.Equals(((DoseRule)obj).StartTime)
                && this.PeriodInMinutes.Equals(((DoseRule)obj).PeriodInMinutes)
                && this.targetLevel.Equals(((DoseRule)obj).targetLevel)
                && this.dose.Equals(((DoseRule)obj).dose)
                && this.stepPercent.Equals(((DoseRule)obj).stepPercent);
        }

        /// <summary>
        /// Only this class's five fields are combined. Equal objects still hash alike, because
        /// Equals requires all five fields to match.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;

            hash = hash * 23 + this.startTime.GetHashCode();
            hash = hash * 23 + this.period.GetHashCode();
            hash = hash * 23 + this.targetLevel.GetHashCode();
            hash = hash * 23 + this.dose.GetHashCode();
            hash = hash * 23 + this.stepPercent.GetHashCode();

            return hash;
        }
    }
}
