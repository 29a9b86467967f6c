using SolvoZo.Betta.GFData;
using System;
using System.Linq;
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
	/// Base rule. It holds the data type and the invert flag, and raises PropertyChanged for the
	/// editing screens.
	/// </summary>
	[XmlRoot("Rule")]
	public class Rule : INotifyPropertyChanged
	{
        /// <summary>
        /// DisplayTypeSub indexes these arrays by offset from OCT_MIN and OCT3_MIN, so the band
        /// members of RuleData must run in the same order as these lists.
        /// </summary>
        private static readonly string[] OCTAVE = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetOctaveBands().Select(x => { return x.StorageName; }).ToArray();
        private static readonly string[] THIRD = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetThirdOctaveBands().Select(x => { return x.StorageName; }).ToArray();

        /// <summary>
        /// True to stop <see cref="Rule.GetHashCode()">GetHashCode</see> from returning any information about this class.
        /// Set true to be able put inside a Hashing object.
        /// </summary>
        [XmlIgnore]
        public bool DisableHashCode { get; set; }

		private bool invert;

		/// <summary>Gets or sets <see cref="invert" />.</summary>
		/// <value>Sets whether the reverse data should be considered.</value>
		public bool Invert
		{
			get { return invert; }
			set { invert = value; }
		}

		private RuleData type;

		/// <summary>
		/// The type of data to use. Not all functionality matches between
		/// <see cref="LevelRule">LevelRule</see> and <see cref="RoCRule">RoCRule</see>.
		/// </summary>
		/// <value>The type of data this rule should use.</value>
		public RuleData Type
		{
			get { return type; }
			set { type = value; InvokePropertyChanged("Description"); }
		}

		#region Side Properties
		/// <summary>Gets a String version of <see cref="Type" />.</summary>
		/// <value>Descriptive type.</value>
		[XmlIgnore]
		public virtual string DisplayType
		{
			get
			{
                // The group is taken from the enum name: ANY, names ending in EQ, the OCT_ prefix,
                // the OCT3_ prefix, LAE, and everything else as SPL.
                String temp = type.ToString();
                if (temp == "ANY")
                    return Squid.Languages.Language.All;
                if (temp.EndsWith("EQ"))
                    return "Leq";
                if (temp.StartsWith("OCT_"))
                    return Language._11Octave;
                if (temp.StartsWith("OCT3_"))
                    return Language._13Octave;
                if (temp == "LAE")
                    return "LAE";

                return "SPL";
			}
			set
			{
				// Each group is set to its first member (LAEQ, OCT_MIN, OCT3_MIN). Any unmatched
				// text, "SPL" included, becomes LAF.
				if(value == Squid.Languages.Language.All)
					type = RuleData.ANY;
				else if (value == "Leq")
					type = RuleData.LAEQ;
				else if (value == Language._11Octave)
					type = RuleData.OCT_MIN;
				else if (value == Language._13Octave)
					type = RuleData.OCT3_MIN;
				else if (value == "LAE")
					type = RuleData.LAE;
				else  
					type = RuleData.LAF;
				
				// The sub type, its choices and its editability all depend on the group just
				// chosen.
				InvokePropertyChanged("DisplayTypeSub");
				InvokePropertyChanged("DisplayTypeSubList");
				InvokePropertyChanged("CanEditTypeSub");
				InvokePropertyChanged("Description");
			}
		}

		/// <summary>Gets an abbreviated type of measurement.</summary>
		/// <value>Sub type value.</value>
		[XmlIgnore]
		public virtual string DisplayTypeSub
		{
			get
			{
                String temp = type.ToString();
				if(temp == "ANY")
					return null;
				// For example, LAEQ becomes "LAeq".
				if(temp.EndsWith("EQ"))
					return temp.Replace("EQ", "eq");
				if(temp.StartsWith("OCT_"))
                    return OCTAVE[(int)type - (int)RuleData.OCT_MIN];
				if(temp.StartsWith("OCT3_"))
                    return THIRD[(int)type - (int)RuleData.OCT3_MIN];
				return temp;
			}
			set
			{
				// The value is read within the current group. For ANY it is ignored. Text that
				// does not parse or match leaves the type unchanged.
				String temp = type.ToString();
				if(temp == "ANY")
					type = RuleData.ANY;
				else if(temp.EndsWith("EQ"))
				{
					try { type = (RuleData)Enum.Parse(typeof(RuleData), value.Replace("eq", "EQ")); }
					catch(ArgumentException) { }
				}
				else if(temp.StartsWith("OCT_"))
				{
					// Matching is exact and case-sensitive. With no match, the type stays as it
					// was.
					for(int i = 0; i < OCTAVE.Length; i++)
						if(OCTAVE[i] == value)
							type = (RuleData)((ushort)RuleData.OCT_MIN + i);
				}
				else if(temp.StartsWith("OCT3_"))
				{
					for(int i = 0; i < THIRD.Length; i++)
						if(THIRD[i] == value)
							type = (RuleData)((ushort)RuleData.OCT3_MIN + i);
				}
				else
				{
					try { type = (RuleData)Enum.Parse(typeof(RuleData), value); }
					catch(ArgumentException) { }
				}

				InvokePropertyChanged("Description");
			}
		}

		/// <summary>A list of strings for <see cref="DisplayType" />.</summary>
		/// <value>What values the type can have.</value>
		[XmlIgnore]
		public virtual string[] DisplayTypeList
		{
			get { return new string[] { Goldfish.Languages.Language.Any, "Leq", "SPL", "LAE", Language._11Octave, Language._13Octave }; }
		}

		/// <summary>A list of strings for <see cref="DisplayTypeSub" />.</summary>
		/// <value>What values the sub type can have.</value>
		[XmlIgnore]
		public virtual string[] DisplayTypeSubList
		{
			get
			{
				String temp = type.ToString();
				if(temp == "ANY")
					return new string[] { };
				if(temp.EndsWith("EQ"))
					return new string[] { "LAeq", "LCeq", "LZeq" };
				if(temp.StartsWith("OCT_"))
					return OCTAVE;
				if(temp.StartsWith("OCT3_"))
					return THIRD;
				return new string[] { "LAF", "LCF", "LZF", "LAS", "LCS", "LZS", "LAI", "LCI", "LZI" };
			}
		}

		/// <summary>True for <see cref="DisplayTypeSub" /> can be edited.</summary>
		/// <value>true=can be edited. false=cannot be edited.</value>
		[XmlIgnore]
		public virtual bool CanEditTypeSub
		{
            // ANY and LAE have no sub type to choose.
            get { return type != RuleData.ANY && type != RuleData.LAE; }
		}
		#endregion
		
		/// <summary>The rule image.</summary>
		[XmlIgnore]
		public virtual ImageSource RuleImage
		{
            get { return new BitmapImage(new Uri(ImageManager.GetPath("rule"))); }
		}

		/// <summary>A friendly description of the type.</summary>
		[XmlIgnore]
		public virtual string Description
		{
			get { return "Unknown Rule"; }
		}

		/// <summary>Blank constructor.</summary>
		public Rule()
		{
			invert = false;
			type = RuleData.LAEQ;
		}

		/// <summary>Copy constructor.</summary>
		/// <param name="type">The RuleData type.</param>
		/// <param name="invert">Invert data.</param>
		public Rule(RuleData type, bool invert) : this()
		{
			this.invert = invert;
			this.type = type;
		}

		/// <summary>Copy constructor.</summary>
		/// <param name="rule">Another Rule.</param>
		public Rule(Rule rule) : this()
		{
			invert = rule.invert;
			type = rule.type;
		}

		/// <summary>Check if another Rule is the same as this.</summary>
		/// <param name="obj">The other object.</param>
		/// <returns>True if they are the same.</returns>
		public override bool Equals(object obj)
		{
			// Only Type and Invert are compared, so a plain Rule equals any subclass instance with
			// the same two values.
			return obj is Rule && type.Equals(((Rule)obj).type) && invert.Equals(((Rule)obj).invert);
		}

        /// <summary>
        /// Hash this class.
        /// </summary>
        public override int GetHashCode()
        {
            // Returns the object identity hash, so the hash stays fixed while fields change.
            if (DisableHashCode)
                return base.GetHashCode();

            int hash = 17;
            hash = hash * 23 + invert.GetHashCode();
            hash = hash * 23 + type.GetHashCode();
            return hash;
        }

		#region Property Changed Helper
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Does nothing when there are no subscribers. The event is raised on the calling thread.
		/// </summary>
		protected virtual void InvokePropertyChanged(string name)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		#endregion
	}
}
