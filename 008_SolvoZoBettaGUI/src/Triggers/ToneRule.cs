/*
 * A Rule that carries a tone weighting and a minimum duration, with its frequency scope taken from
 * its RuleData type. Setting either property raises a change notification for Description, so
 * bound description text is read again. Description shows all frequencies for NormalRange and
 * otherwise the base's DisplayTypeSub. ToString adds the weighting letter and the duration. Equals
 * compares the base part plus both fields.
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
    public class ToneRule : Rule
    {
        #region Variables
        private ToneWeighting weighting;
        /// <summary>
        /// ToString appends this value followed by " seconds".
        /// </summary>
        private int minDuration;

        public ToneWeighting Weighting
        {
            get { return weighting; }
            set
            {
                weighting = value;
                InvokePropertyChanged("Description");
            }
        }

        public int MinDuration
        {
            get { return minDuration; }
            set
            {
                minDuration = value;
                InvokePropertyChanged("Description");
            }
        }
        #endregion

        #region Constructor
        public ToneRule()
        {
            // NormalRange is the type that Description and ToString render as all frequencies.
            Type = RuleData.NormalRange;
            weighting = ToneWeighting.AWeight;
            minDuration = 0;
        }

        public ToneRule(RuleData type, bool invert, ToneWeighting weighting, int minDuration)
            : base(type, invert)
        {
            this.weighting = weighting;
            this.minDuration = minDuration;
        }

        public ToneRule(ToneRule rule)
            : base(rule)
        {
            this.weighting = rule.weighting;
            this.minDuration = rule.minDuration;
        }
        #endregion

        [XmlIgnore]
        public override string[] DisplayTypeList
        {
            get
            {
                return new string[2] { SquidLanguage.All, GFLanguage._13Octave };
            }
        }

        [XmlIgnore]
        public override ImageSource RuleImage
        {
            get
            {
                return new BitmapImage(new Uri(ImageManager.GetPath("rule_tone")));
            }
        }

        [XmlIgnore]
        public override string Description
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (Type == RuleData.NormalRange)
                    sb.Append(GFLanguage.AllFrequencies);
                else
                    sb.Append(this.DisplayTypeSub);

                return sb.ToString();
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GFLanguage.Tone);
            sb.Append(": ");
            if (Type == RuleData.NormalRange)
                sb.Append(GFLanguage.AllFrequencies);
            else
                sb.Append(this.DisplayTypeSub);
            sb.Append(" ");
            // Any weighting other than AWeight is shown as Z. With the defaults the text reads
            // "Tone: <all frequencies> A  0 seconds", with two spaces before the duration.
            if(Weighting == ToneWeighting.AWeight)
                sb.Append("A");
            else
                sb.Append("Z");
            sb.Append("  ");
            sb.Append(MinDuration);
            sb.Append(" seconds");

            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            // The type check comes first so the casts cannot fail. The base Equals is then
            // consulted before the two fields declared here are compared.
            return ((obj is ToneRule)
                && (base.Equals(obj))
                && (this.weighting.Equals(((ToneRule)obj).weighting)
                && (this.minDuration.Equals(((ToneRule)obj).minDuration))));
        }

        public override int GetHashCode()
        {
            // When the base's DisableHashCode flag is set, the base hash is returned instead of
            // one built from the two fields.
            if (this.DisableHashCode)
                return base.GetHashCode();
            int hash = 17;
            hash = hash * 23 + this.weighting.GetHashCode();
            hash = hash * 23 + this.minDuration.GetHashCode();
            return hash;
        }
    }
}
