/*
 * Edits a trigger template in a window. A template has a name, a maximum number of events per
 * timer, a sustain time, an AND/OR combination and a list of level, rate-of-change and tone rules.
 * The constructor localises the labels, sets defaults and seeds a new template with one LevelRule.
 * Window_Loaded then copies the template, which Template1 may have replaced, into the controls.
 * Apply requires at least one rule, writes the controls back into the template and redraws graphTH
 * in advanced mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Goldfish.Client.Trigger;
using System.Windows.Forms;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;


namespace SolvoZo.Goldfish.Client.Trigger
{
	/// <summary>
	/// Interaction logic for TriggerTest.xaml
	/// </summary>
	public partial class TriggerTest : Window
	{
        #region fields
        private TriggerTemplate	    template;
        private GoldfishCore	        core;
        private GoldfishMeasurement measurement;

		#endregion fields	

		#region properties
		/// <summary>
		/// Setting this also rebinds the rule list. It must be assigned before the window loads for
		/// Window_Loaded to show its values.
		/// </summary>
		public TriggerTemplate Template1
		{
			get
            {
                return this.template;
            }
			set
            {
                this.template = value;
                this.lstRules.ItemsSource = this.template.TemplateRulesCollection;
            }
		}

        #endregion
		#region methods
		public TriggerTest(GoldfishCore core, GoldfishMeasurement measurement)
		{
			this.InitializeComponent();
            this.Title = Goldfish.Languages.Language.AcousticFingerprintEditor;
            btnNewRule.Content = Goldfish.Languages.Language.NewRule;
            newLevelRule.Header = Goldfish.Languages.Language.NewLevelRule;
            newEventRule.Header = Goldfish.Languages.Language.NewEventRule;
            btnRemoveRule.Content = Goldfish.Languages.Language.Remove;
            lblRules.Content = Goldfish.Languages.Language.Rules;
            
            this.lblName.Content = SolvoZo.Squid.Languages.Language.Name;
            lblMaxEvents.Content = Goldfish.Languages.Language.MaxEvents;
            lblSustain.Content = Goldfish.Languages.Language.SustainDuration;
            lblCombine.Content = Goldfish.Languages.Language.CombineRules;
            radAnd.Content = Goldfish.Languages.Language.And;
            radOr.Content = Goldfish.Languages.Language.Or;

            this.radAnd.IsChecked = true;
            this.txtName.Text = "Test";
			this.numSustain.Value = 1;
			// Picks the last entry for now; Window_Loaded overwrites it from the template.
			this.cmbMaxEvents.SelectedIndex = (this.cmbMaxEvents.Items.Count - 1);

			this.template = new TriggerTemplate();
			this.template.TemplateRulesCollection.Add(new LevelRule());

            this.lstRules.ItemsSource = this.template.TemplateRulesCollection;

            this.core = core;
            this.measurement = measurement;
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.txtName.Text = this.template.Name;

			// Maps the stored value to a list position: 1, 10, 20 and 50 go to indices 0 to 3, and
			// any other value goes to index 4. btnApply_Click maps back, with indices outside 0 to
			// 3 giving 0, so a stored 5 becomes 0 after a load followed by Apply.
			switch (this.template.MaxEventPerTimer)
			{
				case 1:
					cmbMaxEvents.SelectedIndex = 0;
					break;
				case 10:
					cmbMaxEvents.SelectedIndex = 1;
					break;
				case 20:
					cmbMaxEvents.SelectedIndex = 2;
					break;
				case 50:
					cmbMaxEvents.SelectedIndex = 3;
					break;
				default:
					cmbMaxEvents.SelectedIndex = 4;
					break;
			}

			numSustain.Value = this.template.SustainTime;
			radOr.IsChecked	  = this.template.CombineOr;
			radAnd.IsChecked  = this.template.CombineAnd;

			// Selects the first rule so the list opens with an item chosen.
			this.lstRules.SelectedIndex = 0;
		}

        void Window_Closing(object sender, System.EventArgs e)
        {
        }

		void button1_Click(object sender, RoutedEventArgs e)
		{
			// The as-cast yields null when nothing is selected, and then nothing is removed.
			Rule rule = lstRules.SelectedItem as Rule;
			if (rule != null)
			{
                this.template.TemplateRulesCollection.Remove(rule);
			}
		}

        private void btnNewRule_Click(object sender, RoutedEventArgs e)
        {
            // Makes the button behave like the new level rule menu item. The null arguments are
            // harmless because that handler does not read them.
            newLevelRule_Click(null, null);
        }

        private void newEventRule_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            this.template.TemplateRulesCollection.Add(new RoCRule());
            // Selects the rule just appended, which is always last in the collection.
            this.lstRules.SelectedIndex = (this.template.TemplateRulesCollection.Count - 1);
        }

        private void newLevelRule_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            this.template.TemplateRulesCollection.Add(new LevelRule());
            this.lstRules.SelectedIndex = (this.template.TemplateRulesCollection.Count - 1);
        }

        private void newToneRule_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            this.template.TemplateRulesCollection.Add(new ToneRule());
            this.lstRules.SelectedIndex = (this.template.TemplateRulesCollection.Count - 1);
        }

        void btnApply_Click(object sender, RoutedEventArgs e)
		{
            // Stops before touching the template, so an empty rule list leaves the template
            // unchanged.
            if (this.template.TemplateRulesCollection.Count < 1)
            {
                System.Windows.Forms.MessageBox.Show("You need at least 1 rule.", "What were you thinking ?!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

			this.template.Name = this.txtName.Text;

			switch (this.cmbMaxEvents.SelectedIndex)
			{
				case 0:
					this.template.MaxEventPerTimer = 1;
					break;
				case 1:
					this.template.MaxEventPerTimer = 10;
					break;
				case 2:
					this.template.MaxEventPerTimer = 20;
					break;
				case 3:
					this.template.MaxEventPerTimer = 50;
					break;
				default:
					this.template.MaxEventPerTimer = 0;
					break;
			}
			// The cast drops any fractional part of the numeric value.
			this.template.SustainTime = (int)this.numSustain.Value;
			
			// Both flags are written from their own radio buttons rather than one from the other.
			this.template.CombineAnd = (bool)this.radAnd.IsChecked;
			this.template.CombineOr  = (bool)this.radOr.IsChecked;

			this.graphTH.SimpleMode			= false;
			this.graphTH.AdvancedMode		= true;
			this.graphTH.NoiseToolsMode	    = true;
			this.graphTH.ShowUserMarkers	= true;

            // Clear and Draw redraw the graph using the mode flags set just above.
            this.graphTH.Clear();
            this.graphTH.Draw();
		}

		void btnExportTemplate_Click(object sender, RoutedEventArgs e)
		{
            // Setting DialogResult closes a window opened with ShowDialog. The template is not
            // written anywhere before closing.
            this.DialogResult = false;
            this.Close();
		}

        private void btnImportTemplate_Click(object sender, RoutedEventArgs e)
        {
        }		

	}
	#endregion methods
}
