using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.GUI.Triggers
{
	/// <summary>
	/// The XmlInclude attributes let XmlSerializer write and read these rule subclasses inside the
	/// Rule[] of TemplateRules. Without them, serializing a subclass instance fails.
	/// </summary>
	[XmlRoot("EventTemplate")]
	[XmlInclude(typeof(LevelRule))]
	[XmlInclude(typeof(RoCRule))]
	[XmlInclude(typeof(ToneRule))]
	[XmlInclude(typeof(DoseRule))]
	public class TriggerTemplate
	{
		/// <summary>ID of this Event Template.</summary>
		/// <value>Unique ID of this Event Template.</value>
		[XmlIgnore]
		public string Id { get; set; }

        /// <summary>
        /// Get and Set whether the trigger is enabled.
        /// </summary>
        [XmlIgnore]
        public bool IsEnabled { get; set; }

		/// <summary>Template Name.</summary>
		/// <value>What this template is called.</value>
		public string Name { get; set; }

		/// <summary>How many rules can fail before template does not trigger.</summary>
		/// <value>Tolerance value.</value>
		public int Tolerance { get; set; }

		/// <summary>How many events can this template create in a single timing period.</summary>
		/// <value>Maximum event per time period.</value>
		public int MaxEventPerTimer { get; set; }

		/// <summary>Minimum time in trigger before counting events.</summary>
		/// <value>Time value.</value>
		public int SustainTime { get; set; }

        /// <summary>
        /// Get and Set whether values are reported.
        /// </summary>
        public bool ReportValues { get; set; }

		/// <summary>The type of Template this is.</summary>
        /// <value>Betta Template type.</value>
        public TemplateType Type { get; set; }

        /// <summary>
        /// Get and Set whether this trigger is released at Version B.
        /// </summary>
        public bool IsVersionB { get; set; }
        
        #region Actions

        /// <summary>
        /// Action : Marker.
        /// </summary>
        public bool ActionMarker { get; set; }

        /// <summary>
        /// Action : SMS.
        /// </summary>
        public bool ActionSMS { get; set; }

        /// <summary>
        /// Action : Email.
        /// </summary>
        public bool ActionEmail { get; set; }

        /// <summary>
        /// Action : Twitter.
        /// </summary>
        public bool ActionTwitter { get; set; }

        /// <summary>
        /// Action : Audio.
        /// </summary>
        public bool ActionAudio { get; set; }

        /// <summary>
        /// Action : Event.
        /// </summary>
        public bool ActionEvent { get; set; }

        /// <summary>
        /// Action : IO Line.
        /// </summary>
        public bool ActionIOLine { get; set; }

        #endregion

		#region Side Properties
        /// <summary>Gets and <see cref="Tolerance" /> as an And.</summary>
		[XmlIgnore]
		public bool CombineAnd
		{
			// Tolerance equal to the rule count reads as And. With one rule, CombineAnd and
			// CombineOr are both true. With no rules and the default Tolerance 0, CombineAnd is
			// true.
			get { return Tolerance == MaxTolerance; }
			set
			{
				// Tolerance is a snapshot of the count at this moment. Adding or removing rules
				// later does not update it, so an And template with 3 rules reads neither And nor
				// Or after a fourth rule is added.
				if(value)
					Tolerance = MaxTolerance;
				else
					Tolerance = 1;
			}
		}

        /// <summary>Gets and <see cref="Tolerance" /> as an Or.</summary>
		[XmlIgnore]
		public bool CombineOr
		{
			// Clearing CombineOr sets And, and clearing CombineAnd sets Or, so the two act as a
			// radio pair.
			get { return Tolerance == 1; }
			set
			{
				if(value)
					Tolerance = 1;
				else
					Tolerance = MaxTolerance;
			}
		}
		#endregion

		/// <summary>
		/// Rules for this template. Use <see cref="TemplateRulesCollection" /> in the
		/// c-sharp code and use <see cref="TemplateRules" /> for XML Serialize.
		/// </summary>
		/// <value>List of rules.</value>
		public Rule[] TemplateRules
		{
			// The getter returns a copy, so changing the array does not change the rules. The
			// setter clears and re-adds, firing CollectionChanged for each step. The value must
			// not be null.
			get { return templateRules.ToArray(); }
			set { templateRules.Clear(); foreach(Rule temp in value) templateRules.Add(temp); }
		}

		/// <summary>Rules for this template.</summary>
		/// <value>List of rules.</value>
		[XmlIgnore]
		public ObservableCollection<Rule> TemplateRulesCollection
		{
			// This is the live collection. Edits here keep FirstTwoRules up to date.
			get { return templateRules; }
		}

		/// <summary>First two Rules combined in a collection.</summary>
		[XmlIgnore]
		public ObservableCollection<Rule> FirstTwoRules
		{
			// Holds the same Rule instances as the first two entries, not copies. Clearing or
			// editing this collection does not touch TemplateRulesCollection.
			get { return firstTwoRules; }
		}

		/// <summary>Does this template have more rules than the first two?</summary>
		/// <value>True for more rules.</value>
		[XmlIgnore]
		public bool HasMoreRules
		{
			get { return templateRules.Count > 2; }
		}

		/// <summary>The maximum tolerance value.</summary>
		[XmlIgnore]
		public int MaxTolerance
		{
			// Derived from the current rule count, not stored.
			get { return templateRules.Count; }
		}

		/// <summary>The marker image.</summary>
		[XmlIgnore]
		public System.Windows.Media.ImageSource MarkerImage
		{
            // Each image property builds a new bitmap on every read.
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_marker"))); }
		}

		/// <summary>The audio image.</summary>
		[XmlIgnore]
		public System.Windows.Media.ImageSource AudioImage
		{
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_audio"))); }
		}

		/// <summary>The cloud image.</summary>
		[XmlIgnore]
		public System.Windows.Media.ImageSource CloudImage
		{
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("optimus_cloud"))); }
		}

		/// <summary>The IO image.</summary>
		[XmlIgnore]
		public System.Windows.Media.ImageSource IOImage
		{
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_io"))); }
		}

		/// <summary>The logged event image.</summary>
		[XmlIgnore]
		public System.Windows.Media.ImageSource EventImage
		{
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_event"))); }
		}

		/// <summary>Blank constructor.</summary>
		public TriggerTemplate()
		{
            // New templates start with Marker, Audio and Event on, every other action off, and up
            // to 255 events per timing period.
            Name = "New Template";
			Tolerance = 0;
			MaxEventPerTimer = 255;
			SustainTime = 1;
			ActionMarker = true;
			ActionAudio = true;
			ActionEvent = true;
			templateRules = new ObservableCollection<Rule>();
			firstTwoRules = new ObservableCollection<Rule>();

			// The handler is attached before any rule is added, so the adds in the copy
			// constructor also fill firstTwoRules.
			templateRules.CollectionChanged += templateRules_CollectionChanged;
		}

		/// <summary>Copy constructor.</summary>
		/// <param name="template">Another Trigger Template to create from.</param>
		public TriggerTemplate(TriggerTemplate template) : this()
		{
			// this() runs first, so both collections and the handler already exist. Id and
			// IsEnabled are not copied.
			Name = template.Name;
			Tolerance = template.Tolerance;
			MaxEventPerTimer = template.MaxEventPerTimer;
            SustainTime = template.SustainTime;
			ActionMarker = template.ActionMarker;
			ActionAudio = template.ActionAudio;
			ActionSMS = template.ActionSMS;
			ActionTwitter = template.ActionTwitter;
			ActionEmail = template.ActionEmail;
			ActionEvent = template.ActionEvent;
			ActionIOLine = template.ActionIOLine;
			ReportValues = template.ReportValues;

			Type = template.Type;
            IsVersionB = template.IsVersionB;
			
			// Each known rule type goes through its own copy constructor so its fields are copied.
			// Any other type becomes a plain Rule carrying only Type and Invert.
			foreach(Rule rule in template.templateRules)
				if(rule is DoseRule)
					templateRules.Add(new DoseRule((DoseRule)rule));
				else if(rule is RoCRule)
					templateRules.Add(new RoCRule((RoCRule)rule));
				else if(rule is LevelRule)
					templateRules.Add(new LevelRule((LevelRule)rule));
				else if(rule is ToneRule)
					templateRules.Add(new ToneRule((ToneRule)rule));
				else
					templateRules.Add(new Rule(rule));
		}

		/// <summary>Updates the First two rules when changes are made to the main Rule collection.</summary>
		private void templateRules_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Rebuilt from scratch on every change kind (add, remove, move, reset), so it never
			// drifts from the first two rules.
			firstTwoRules.Clear();
			foreach(Rule temp in templateRules.Take(2))
				firstTwoRules.Add(temp);
		}

		private ObservableCollection<Rule> templateRules;
		private ObservableCollection<Rule> firstTwoRules;

		/// <summary>Checks if objects are the same.</summary>
		/// <param name="obj">The object to compare.</param>
		/// <returns>Returns true if both objects are the same.</returns>
		public override bool Equals(object obj)
		{
			// Id and IsEnabled take no part in equality. A non-template argument falls back to
			// reference equality.
			if(obj is TriggerTemplate)
				if(Name.Equals(((TriggerTemplate)obj).Name) &&
				   Tolerance.Equals(((TriggerTemplate)obj).Tolerance) &&
				   MaxEventPerTimer.Equals(((TriggerTemplate)obj).MaxEventPerTimer) &&
				   SustainTime.Equals(((TriggerTemplate)obj).SustainTime) &&
				   ActionAudio.Equals(((TriggerTemplate)obj).ActionAudio) &&
				   ActionSMS.Equals(((TriggerTemplate)obj).ActionSMS) &&
				   ActionEmail.Equals(((TriggerTemplate)obj).ActionEmail) &&
				   ActionTwitter.Equals(((TriggerTemplate)obj).ActionTwitter) &&
				   ActionEvent.Equals(((TriggerTemplate)obj).ActionEvent) &&
				   ActionIOLine.Equals(((TriggerTemplate)obj).ActionIOLine) &&
				   ReportValues.Equals(((TriggerTemplate)obj).ReportValues) &&
				   Type.Equals(((TriggerTemplate)obj).Type) &&
                   IsVersionB.Equals(((TriggerTemplate)obj).IsVersionB) &&
				   templateRules.Count.Equals(((TriggerTemplate)obj).templateRules.Count))
				{
					// Rules are compared pairwise by position, so the same rules in a different
					// order are not equal.
					for(int i = 0; i < templateRules.Count; i++)
						if(!templateRules[i].Equals(((TriggerTemplate)obj).templateRules[i]))
							return false;
					return true;
				}
				else return false;
			return base.Equals(obj);
		}

		/// <summary>Hash this class.</summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + (Name != null ? Name.GetHashCode() : 0);
			hash = hash * 23 + Tolerance.GetHashCode();
			hash = hash * 23 + MaxEventPerTimer.GetHashCode();
			hash = hash * 23 + (templateRules != null ? templateRules.Count.GetHashCode() : 0);
			hash = hash * 23 + SustainTime.GetHashCode();
			hash = hash * 23 + ActionSMS.GetHashCode();
			hash = hash * 23 + ActionEmail.GetHashCode();
			hash = hash * 23 + ActionTwitter.GetHashCode();
			hash = hash * 23 + ActionAudio.GetHashCode();
			hash = hash * 23 + ActionEvent.GetHashCode();
			hash = hash * 23 + ActionIOLine.GetHashCode();
			hash = hash * 23 + ReportValues.GetHashCode();
			hash = hash * 23 + Type.GetHashCode();
			hash = hash * 23 + IsVersionB.GetHashCode();
			return hash;
		}
	}

    /// <summary>
    /// Localisation helper for Trigger Page.
    /// </summary>
	public class TriggerLocalisationHelper
	{
		/// <summary>
		/// Each property reads the language table on every get, so a binding shows the language
		/// active when it reads.
		/// </summary>
		public string Invert
		{
            get { return Goldfish.Languages.Language.Invert; }
		}

		public string TimeConstant
		{
            get { return Goldfish.Languages.Language.TimeConstant; }
		}

		public string DataType
		{
			get { return Goldfish.Languages.Language.DataType; }
		}

		public string Threshold
		{
			get { return Squid.Languages.Language.Threshold; }
		}

		public string Threshold1
		{
			get { return Squid.Languages.Language.Threshold1; }
		}

		public string Threshold2
		{
            get { return Squid.Languages.Language.Threshold2; }
		}

		public string Threshold3
		{
            get { return Squid.Languages.Language.Threshold3; }
		}

		public string Period
		{
            get { return Squid.Languages.Language.Period; }
		}

		public string EventRule
		{
            get { return Goldfish.Languages.Language.EventRule; }
		}

		public string LevelRule
		{
            get { return Goldfish.Languages.Language.LevelRule; }
		}

		public string ToneRule
		{
            get { return Goldfish.Languages.Language.ToneRule; }
		}

        public string MinimumDuration
        {
            get { return Squid.Languages.Language.MinimumDuration; }
        }

		public string Frequency
		{
			get { return Goldfish.Languages.Language.Frequency; }
		}
	}
}
