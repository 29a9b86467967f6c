using SolvoZo.Betta.GFData;
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.GUI.Triggers
{
	/// <summary>
	/// Level rule: a single dB threshold, above or below, with a minimum duration.
	/// </summary>
	public class LevelRule : Rule
	{
		// Time constant.
		private float timeConstant;

		// Trigger level.
		private float threshold;

		// Condition for trigger level.
		private ThresholdCondition condition;

		// Minimum duration.
		private int minDuration;

		/// <summary>Gets or sets <see cref="timeConstant" />.</summary>
		/// <value>The time constant value.</value>
		public float TimeConstant
		{
			get { return timeConstant; }
			set { timeConstant = value; }
		}

		/// <summary>Gets or sets <see cref="threshold" />.</summary>
		/// <value>The threshold value.</value>
		public float Threshold
		{
			get { return threshold; }
			set { threshold = value; InvokePropertyChanged("Description"); }
		}

		/// <summary>Gets or sets <see cref="condition" />.</summary>
		/// <value>The conditions for the <see cref="threshold" />.</value>
		public ThresholdCondition Condition
		{
			get { return condition; }
			set { condition = value; }
		}

		/// <summary>The list of Conditions the Threshold can have.</summary>
		/// <value>Only valid values for this rule.</value>
		[XmlIgnore]
		public ThresholdCondition[] ConditionList
		{
            // Only greater-than and less-than are offered for a level.
            get { return new ThresholdCondition[] { ThresholdCondition.AbsoluteGreaterThan, ThresholdCondition.AbsoluteLessThan }; }
		}

		/// <summary>Gets or sets <see cref="minDuration" />.</summary>
		/// <value>The minimum duration.</value>
		public int MinDuration
		{
			get { return minDuration; }
			set { minDuration = value; InvokePropertyChanged("Description"); }
		}

		/// <summary>Blank constructor.</summary>
		public LevelRule() : base()
		{
			// Defaults trigger above 70 dB with no time constant and no minimum duration.
			timeConstant = 0.0f;
			threshold = 70.0f;
            condition = ThresholdCondition.AbsoluteGreaterThan;
			minDuration = 0;
		}

		/// <summary>Copy Constructor.</summary>
		/// <param name="type">The RuleData type.</param>
		/// <param name="invert">Invert data.</param>
		/// <param name="timeConstant">The Time constant.</param>
		/// <param name="threshold">Threshold value.</param>
		/// <param name="condition">Threshold condition.</param>
		/// <param name="minDuration">The minimum duration.</param>
		public LevelRule(RuleData type, bool invert, float timeConstant, float threshold, ThresholdCondition condition, int minDuration) : base(type, invert)
		{
			this.timeConstant = timeConstant;
			this.threshold = threshold;
			this.condition = condition;
			this.minDuration = minDuration;
		}

		/// <summary>Copy Constructor.</summary>
		/// <param name="rule">Another Rule.</param>
		public LevelRule(LevelRule rule) : base(rule)
		{
			timeConstant = rule.timeConstant;
			threshold = rule.threshold;
			condition = rule.condition;
			minDuration = rule.minDuration;
		}

		#region Side Properties
		/// <summary>Does <see cref="DisplayTimeConstant" /> need to be hidden?</summary>
		/// <value>True to edit.</value>
		[XmlIgnore]
		public virtual bool CanEditLevelParam
		{
            // LAE has no time constant or minimum duration to edit.
            get { return Type != RuleData.LAE; }
		}

		/// <summary>Gets or sets a String version of <see cref="Rule.Type" />.</summary>
		/// <value>Descriptive type.</value>
		[XmlIgnore]
        public override string DisplayType
		{
			get { return base.DisplayType; }
			set
			{
				// The base setter maps the text to Type first, so the LAE check below runs after
				// Type is already LAE.
				base.DisplayType = value;

                if (value == "LAE")
				{
					// LAE clears the level parameters. The TimeConstant setter raises nothing, so
					// DisplayTimeConstant is raised explicitly.
					TimeConstant = 0.0f;
					MinDuration = 0;
					InvokePropertyChanged("DisplayTimeConstant");
					InvokePropertyChanged("MinDuration");
				}

				InvokePropertyChanged("DisplayTypeSub");
				InvokePropertyChanged("DisplayTypeSubList");
				InvokePropertyChanged("CanEditTypeSub");
				// CanEditLevelParam exists only here, so the base notifications alone would not
				// refresh it.
				InvokePropertyChanged("CanEditLevelParam");
				InvokePropertyChanged("Description");
			}
		}

		/// <summary>A list of strings for <see cref="Rule.DisplayType" />.</summary>
		/// <value>What values the type can have.</value>
		[XmlIgnore]
		public override string[] DisplayTypeList
		{
            get { return new string[] { "Leq", "SPL", Language._11Octave, Language._13Octave, "LAE" }; }
		}

		/// <summary>Gets or sets the time constant using a string descriptor.</summary>
		/// <value>The string descriptor for <see cref="TimeConstant" />.</value>
		[XmlIgnore]
		public string DisplayTimeConstant
		{
			get
			{
				// Uses the same bands as RoCRule: zero or less is None, up to 0.5 is Fast,
				// anything above is Slow. 0.063 reads as Fast and 1.2 as Slow.
				if(TimeConstant <= 0.0)
					return Squid.Languages.Language.None;
				if(TimeConstant <= 0.5)
					return Language.Fast;
				return Language.Slow;
			}
			set
			{
				if(value == Squid.Languages.Language.None)
					TimeConstant = 0.0f;
				else if(value == Language.Fast)
					TimeConstant = 0.063f;
				else if(value == Language.Slow)
					TimeConstant = 1.2f;
			}
		}

		/// <summary><see cref="DisplayTimeConstant" />'s possible values.</summary>
		[XmlIgnore]
		public string[] DisplayTimeConstantList
		{
            get { return new string[] { Squid.Languages.Language.None, Language.Fast, Language.Slow }; }
		}
		#endregion

		/// <summary>The rule image.</summary>
		[XmlIgnore]
		public override ImageSource RuleImage
		{
            get { return new BitmapImage(new Uri(ImageManager.GetPath("rule_level"))); }
		}

		/// <summary>A friendly description of the type.</summary>
		[XmlIgnore]
		public override string Description
		{
			get
			{
				 // With the defaults and LAEQ this gives "LAeq  70 dB". The condition and
				 // MinDuration are not shown.
				 StringBuilder sb = new StringBuilder();
			     sb.Append(DisplayTypeSub);
			     sb.Append("  ");
			     sb.Append(Threshold);
			     sb.Append(" dB");

                 return sb.ToString();
			}
		}

        /// <summary>
        /// Gets a friendly version of the <see cref="LevelRule" />.
        /// </summary>
        /// <returns>A friendly string.</returns>
        public override string ToString()
        {
            // After the level text, the defaults with LAEQ give ": LAeq  70 dB  0 seconds".
            // Numbers use the current culture.
            StringBuilder sb = new StringBuilder();
            sb.Append(Language.Level);
            sb.Append(": ");
            sb.Append(DisplayTypeSub);
            sb.Append("  ");
            sb.Append(Threshold);
            sb.Append(" dB  ");
            sb.Append(MinDuration);
            sb.Append(" seconds");

            return sb.ToString();
        }

        /// <summary>
        /// Checks if another object is the same as this <see cref="LevelRule" />
        /// </summary>
        /// <param name="obj">The other object.</param>
        /// <returns>True if they are the same.</returns>
        public override bool Equals(object obj)
        {
            // base.Equals covers Type and Invert. The floats compare with float.Equals.
            return obj is LevelRule && base.Equals(obj) &&
                   timeConstant.Equals(((LevelRule)obj).timeConstant) &&
                   threshold.Equals(((LevelRule)obj).threshold) &&
                   condition.Equals(((LevelRule)obj).condition) &&
                   minDuration.Equals(((LevelRule)obj).minDuration);
        }

        /// <summary>
        /// Hash this class.
        /// </summary>
        public override int GetHashCode()
        {
            // Falls back to the identity hash through Rule.GetHashCode, as in RoCRule.
            if (DisableHashCode)
                return base.GetHashCode();

            int hash = 17;
            hash = hash * 23 + timeConstant.GetHashCode();
            hash = hash * 23 + threshold.GetHashCode();
            hash = hash * 23 + condition.GetHashCode();
            hash = hash * 23 + minDuration.GetHashCode();

            return hash;
        }
	}
}
