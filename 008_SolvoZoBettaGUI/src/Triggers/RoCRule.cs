using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.GUI.Triggers
{
	/// <summary>
	/// Rate-of-change rule with up to three thresholds, each in dB per Period seconds. The third
	/// threshold is off while Condition3 is zero.
	/// </summary>
	public class RoCRule : Rule
	{
		// Time (in seconds) to measure the RoC.
		private int period;

		// Time constant.
		private float timeConstant;

		// Threshold 1.
		private float threshold1;

		// Condition 1.
		private ThresholdCondition condition1;

		// Threshold 2.
		private float threshold2;

		// Condition 2.
		private ThresholdCondition condition2;

		// Threshold 3.
		private float threshold3;

		// Condition 3.
		private ThresholdCondition condition3;

		/// <summary>Gets or sets <see cref="period" />.</summary>
		/// <value>Time, in seconds, used to measure Rate of Change.</value>
		public int Period
		{
			get { return period; }
			// ThresholdLabel embeds the period, so it must be refreshed here. For example, Period
			// 10 gives "dB/10s".
			set { period = value; InvokePropertyChanged("ThresholdLabel"); InvokePropertyChanged("Description"); }
		}

		/// <summary>Gets or sets <see cref="timeConstant" />.</summary>
		/// <value>A time constant.</value>
		public float TimeConstant
		{
			get { return timeConstant; }
            set { timeConstant = value; }
		}

		/// <summary>Gets or sets <see cref="threshold1" />.</summary>
		/// <value>A threshold value for Rate of Change.</value>
		public float Threshold1
		{
			get { return threshold1; }
			set { threshold1 = value; InvokePropertyChanged("Description"); }
		}

		/// <summary>Gets or sets <see cref="condition1" />.</summary>
		/// <value>A conditions for the <see cref="threshold1" />.</value>
		public ThresholdCondition Condition1
		{
			get { return condition1; }
			set { condition1 = value; }
		}

		/// <summary>Gets or sets <see cref="threshold2" />.</summary>
		/// <value>A threshold value for Rate of Change.</value>
		public float Threshold2
		{
			get { return threshold2; }
			set { threshold2 = value; InvokePropertyChanged("Description"); }
		}

		/// <summary>Gets or sets <see cref="condition2" />.</summary>
		/// <value>A conditions for the <see cref="threshold2" />.</value>
		public ThresholdCondition Condition2
		{
			get { return condition2; }
			set { condition2 = value; }
		}

		/// <summary>Gets or sets <see cref="threshold3" />.</summary>
		/// <value>A threshold value for Rate of Change.</value>
		public float Threshold3
		{
			get { return threshold3; }
			set { threshold3 = value; InvokePropertyChanged("Description"); }
		}

		/// <summary>Gets or sets <see cref="condition3" />.</summary>
		/// <value>A conditions for the <see cref="threshold3" />.</value>
		public ThresholdCondition Condition3
		{
			get { return condition3; }
			set { condition3 = value; }
		}

		/// <summary>The list of Conditions a Threshold can have.</summary>
		/// <value>Only valid values for this rule.</value>
		[XmlIgnore]
		public ThresholdCondition[] ConditionList
		{
            // Only increase conditions are offered. Unused is not in the list, so once
            // ButtonPressed shows the third threshold, this list cannot hide it again.
            get { return new ThresholdCondition[] { ThresholdCondition.AbsoluteIncreaseThan, ThresholdCondition.RelativeIncreaseThan }; }
		}

		/// <summary>Blank constructor.</summary>
		public RoCRule() : base()
		{
			// Defaults are a 10 s window, a +10 dB and a -8 dB threshold, and the third threshold
			// off, so Threshold3Editable starts collapsed and ToString leaves it out.
			period = 10;
            timeConstant = 0;
			threshold1 = 10.0f;
            condition1 = ThresholdCondition.AbsoluteIncreaseThan;
			threshold2 = -8.0f;
            condition2 = ThresholdCondition.AbsoluteIncreaseThan;
			threshold3 = 0.0f;
            condition3 = ThresholdCondition.Unused;
		}

		/// <summary>Copy Constructor.</summary>
		/// <param name="type">The RuleData type.</param>
		/// <param name="invert">Invert data.</param>
		/// <param name="timeConstant">The Time constant.</param>
		/// <param name="period">The length of the time period.</param>
		/// <param name="threshold1">Threshold 1 value.</param>
		/// <param name="condition1">Threshold 1 condition.</param>
		/// <param name="threshold2">Threshold 2 value.</param>
		/// <param name="condition2">Threshold 2 condition.</param>
		/// <param name="threshold3">Threshold 3 value.</param>
		/// <param name="condition3">Threshold 3 condition.</param>
		public RoCRule(RuleData type, bool invert, float timeConstant, int period, float threshold1, ThresholdCondition condition1, float threshold2, ThresholdCondition condition2, float threshold3, ThresholdCondition condition3) : base(type, invert)
		{
			this.timeConstant = timeConstant;
			this.period = period;
			this.threshold1 = threshold1;
			this.condition1 = condition1;
			this.threshold2 = threshold2;
			this.condition2 = condition2;
			this.threshold3 = threshold3;
			this.condition3 = condition3;
		}

		/// <summary>Copy Constructor.</summary>
		/// <param name="rule">Another Rule.</param>
		public RoCRule(RoCRule rule) : base(rule)
		{
			timeConstant = rule.timeConstant;
			period = rule.period;
			threshold1 = rule.threshold1;
			condition1 = rule.condition1;
			threshold2 = rule.threshold2;
			condition2 = rule.condition2;
			threshold3 = rule.threshold3;
			condition3 = rule.condition3;
		}

		#region Side Properties
		/// <summary>A list of strings for the values <see cref="Rule.DisplayType" /> can use.</summary>
		/// <value><see cref="Rule.DisplayType" /> possible values.</value>
		[XmlIgnore]
		public override string[] DisplayTypeList
		{
            get { return new string[] { "Leq", "SPL", Language._11Octave, Language._13Octave }; }
		}

		/// <summary>Gets or sets the time constant using a string descriptor.</summary>
		/// <value>The string descriptor for <see cref="TimeConstant" />.</value>
		[XmlIgnore]
		public string DisplayTimeConstant
		{
			get
			{
                // The bands are: zero or less reads as None, above 0 up to 0.5 as Fast, above 0.5
                // as Slow. The setter's 0.063 and 1.2 read back as Fast and Slow.
                if (TimeConstant <= 0.0)
                    return Squid.Languages.Language.None;
                if (TimeConstant <= 0.5)
                    return Language.Fast;
                return Language.Slow;
			}
			set
			{
                // Text matching none of the three labels leaves TimeConstant unchanged.
                if (value == Squid.Languages.Language.None)
                    TimeConstant = 0.0f;
                else if (value == Language.Fast)
                    TimeConstant = 0.063f;
                else if (value == Language.Slow)
                    TimeConstant = 1.2f;
			}
		}

		/// <summary><see cref="DisplayTimeConstant" />'s possible values.</summary>
		[XmlIgnore]
		public string[] DisplayTimeConstantList
		{
            get { return new string[] { Squid.Languages.Language.None, Language.Fast, Language.Slow }; }
		}

		/// <summary>The label to use on the thresholds.</summary>
		[XmlIgnore]
		public string ThresholdLabel
		{
			get { return "dB/" + Period.ToString() + "s"; }
		}

		/// <summary>Hide <see cref="Threshold3" />.</summary>
		[XmlIgnore]
		public Visibility Threshold3Editable
		{
			get
			{
                // A zero Condition3 means the third threshold is off. Threshold3Editable and
                // Threshold3Button are always opposite.
                if ((ushort)Condition3 != 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
			}
		}

		/// <summary>Displays toggle button for <see cref="Threshold3" />.</summary>
		[XmlIgnore]
		public Visibility Threshold3Button
		{
			get
			{
                if ((ushort)Condition3 == 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
			}
		}

		/// <summary>Be set it to true to toggle display status for <see cref="Threshold3" />. Value will always return false.</summary>
		[XmlIgnore]
		public bool ButtonPressed
		{
			// Always reads false, so a bound toggle springs back after each press.
			get { return false; }
			set
			{
				// Setting false does nothing. Setting true turns on the third threshold at 0 dB
				// with AbsoluteIncreaseThan.
				if(value)
				{
                    // Condition3 must change before the visibility notifications, because both
                    // visibility properties read it.
                    Condition3 = ThresholdCondition.AbsoluteIncreaseThan;
					Threshold3 = 0.0f;
					InvokePropertyChanged("Threshold3Editable");
					InvokePropertyChanged("Threshold3Button");

					// Neither the Condition3 setter nor the Threshold3 setter raises its own name,
					// so both are raised here.
					InvokePropertyChanged("Condition3");
					InvokePropertyChanged("Threshold3");
				}
			}
		}

		/// <summary>Icon for this rule.</summary>
		[XmlIgnore]
		public override ImageSource RuleImage
		{
			get
			{
                // A new image is built on every read.
                return new BitmapImage(new Uri(ImageManager.GetPath("rule_roc")));
			}
		}

		/// <summary>Display friendly description.</summary>
		[XmlIgnore]
		public override string Description
		{
			get { return DisplayTypeSub; }
		}
		#endregion

		/// <summary>Gets a friendly string representing this rule.</summary>
		/// <returns>A friendly string version of this rule.</returns>
		public override string ToString()
		{
			// With the defaults and LAEQ this gives the rate-of-change text, then ": LAeq  10
			// dB/10s  -8 dB/10s  ". The conditions are not shown. Numbers use the current culture.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Language.RateOfChange);
			sb.Append(": ");
			sb.Append(DisplayTypeSub);
			sb.Append("  ");
			sb.Append(Threshold1);
			sb.Append(" dB/");
			sb.Append(Period);
			sb.Append("s  ");
			sb.Append(Threshold2);
			sb.Append(" dB/");
			sb.Append(Period);
			sb.Append("s  ");
            if ((ushort)Condition3 != 0)
            {
                sb.Append(Threshold3);
                sb.Append(" dB/");
                sb.Append(Period);
                sb.Append("s  ");
            }

			return sb.ToString();
		}

		/// <summary>Checks against another RoCRule object to see if they are the same.</summary>
		/// <param name="obj">The other object.</param>
		/// <returns>True if they are the same.</returns>
		public override bool Equals(object obj)
		{
			// base.Equals compares Type and Invert. Floats compare with float.Equals, so NaN
			// equals NaN.
			return obj is RoCRule && base.Equals(obj) &&
			       timeConstant.Equals(((RoCRule)obj).timeConstant) &&
			       period.Equals(((RoCRule)obj).period) &&
			       threshold1.Equals(((RoCRule)obj).threshold1) &&
                   condition1.Equals(((RoCRule)obj).condition1) &&
			       threshold2.Equals(((RoCRule)obj).threshold2) &&
                   condition2.Equals(((RoCRule)obj).condition2) &&
			       threshold3.Equals(((RoCRule)obj).threshold3) &&
                   condition3.Equals(((RoCRule)obj).condition3);
		}

        /// <summary>
        /// Hash this class.
        /// </summary>
        public override int GetHashCode()
        {
            // Rule.GetHashCode also checks DisableHashCode and then falls back to the object
            // identity hash, so a mutable rule keeps a stable hash in hashed collections.
            if (DisableHashCode)
                return base.GetHashCode();

            // Overflow in the 17/23 combine wraps in the default unchecked context.
            int hash = 17;
            hash = hash * 23 + period.GetHashCode();
            hash = hash * 23 + timeConstant.GetHashCode();
            hash = hash * 23 + threshold1.GetHashCode();
            hash = hash * 23 + condition1.GetHashCode();
            hash = hash * 23 + threshold2.GetHashCode();
            hash = hash * 23 + condition2.GetHashCode();
            hash = hash * 23 + threshold3.GetHashCode();
            hash = hash * 23 + condition3.GetHashCode();

            return hash;
        }
	}
}
