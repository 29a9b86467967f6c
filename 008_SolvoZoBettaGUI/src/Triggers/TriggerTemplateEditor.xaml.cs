/*
 * Edits a caller-supplied TriggerTemplate in place through a WPF dialog. The constructor localizes
 * the controls, binds the rule list to the template's own rule collection, adds a LevelRule if
 * that collection is empty, and sets DisableHashCode on every rule. Window_Loaded copies the
 * template's fields into the controls. The rule buttons and DeleteRule change the collection at
 * once. OK validates the collection, writes the control values back and sets DialogResult true.
 * The TTemplate getter then turns hash codes back on, so callers should read it only after the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using System.Windows.Media.Imaging;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for TriggerTemplateEditor.xaml
    /// </summary>
    public partial class TriggerTemplateEditor : Window
    {

        /// <summary>
        /// Builds a new two-element array on every read, so no caller can change a shared instance.
        /// </summary>
        public static ToneWeighting[] ToneWeightingList
        {
            get
            {
                return new ToneWeighting[] { ToneWeighting.Tone1kHz, ToneWeighting.Tone3kHz };
            }
        }

        // Fields
        private TriggerTemplate template;

        /// <summary>
        /// Returns the same object that was passed to the constructor, not a copy, after clearing
        /// DisableHashCode on every rule it holds at that moment.
        /// </summary>
        public TriggerTemplate TTemplate
        {
            get
            {
                // Re-enable the hash code of each rule before handing the template back
                foreach (Rule templateRule in template.TemplateRulesCollection)
                {
                    templateRule.DisableHashCode = false;
                }
                return template;
            }
        }

        /// <summary>
        /// Set false on each load and true by the Advanced button; it tracks whether the AND/OR
        /// controls are shown.
        /// </summary>
        public bool AdvancedView { get; set; }

        // Constructor
        public TriggerTemplateEditor(TriggerTemplate template)
        {
            InitializeComponent();
            this.Title = SolvoZo.Goldfish.Languages.Language.AcousticFingerprintEditor;
            this.Icon = BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
         
            // Window-level resources: the remove icon, a command that routes to DeleteRule, and an
            // AdvancedView visibility that Button_Click later replaces with Visible.
            this.Resources.Add("RemoveImage", new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("remove"))));
            this.Resources.Add("RemoveCommand", new GUILibrary.Helper.RelayCommand(this.DeleteRule));
            this.Resources.Add("AdvancedView", Visibility.Hidden);

            // Set text
            this.lblLevelRule.Text = SolvoZo.Goldfish.Languages.Language.NewLevelRule;
            this.lblEventRule.Text = SolvoZo.Goldfish.Languages.Language.NewEventRule;
            this.lblToneRule.Text = SolvoZo.Goldfish.Languages.Language.NewToneRule;

            this.imgLevelRule.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("rule_level")));
            this.imgEventRule.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("rule_roc")));
            this.imgToneRule.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("rule_tone")));

            newLevelRule.ToolTip = SolvoZo.Goldfish.Languages.Language.NewLevelRuleTooltip;
            newEventRule.ToolTip = SolvoZo.Goldfish.Languages.Language.NewEventRuleTooltip;
            newToneRule.ToolTip = SolvoZo.Goldfish.Languages.Language.NewToneRuleTooltip;
            lblName.Content = Squid.Languages.Language.Name;
            lblMaxEvents.Content = SolvoZo.Goldfish.Languages.Language.MaxEvents;
            lblSustain.Content = SolvoZo.Goldfish.Languages.Language.SustainDuration;
            lblCombine.Content = SolvoZo.Goldfish.Languages.Language.CombineRules;
            radAnd.Content = SolvoZo.Goldfish.Languages.Language.And;
            radOr.Content = SolvoZo.Goldfish.Languages.Language.Or;
            grpActions.Header = SolvoZo.Goldfish.Languages.Language.Actions;
            chkMarker.ToolTip = SolvoZo.Goldfish.Languages.Language.CreateMarker;
            lblMarker.Text = SolvoZo.Goldfish.Languages.Language.CreateMarker;
            chkAudio.ToolTip = SolvoZo.Goldfish.Languages.Language.RecordAudio;
            lblAudio.Text = SolvoZo.Goldfish.Languages.Language.RecordAudio;
            chkEvent.ToolTip = Squid.Languages.Language.RecordEvent;
            lblEvent.Text = Squid.Languages.Language.RecordEvent;
            lblNotification.Text = SolvoZo.Goldfish.Languages.Language.SendNotification_;
            lblIOLine.Text = SolvoZo.Goldfish.Languages.Language.ToggleOutputLine;
            lblActionsInfo.Text = SolvoZo.Goldfish.Languages.Language.TriggerActionsInfo;
            txtReport.Text = Squid.Languages.Language.IncludeValues;
            btnAdvanced.Content = Squid.Languages.Language.Advanced;

            // Set images

            imgMarker.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("action_marker")));
            imgAudio.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("action_audio")));
            imgNotification.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("optimus_cloud")));
            imgEvent.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("action_event")));
            imgIOLine.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("action_io")));
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            // All later edits go straight into this instance, so the caller sees them even without
            // reading TTemplate.
            this.template = template;
            // The list shows the template's collection itself, so added and removed rules act on
            // the template directly.
            lstRules.ItemsSource = template.TemplateRulesCollection;

            // Check if collection is empty and then add a basic rule
            if (template.TemplateRulesCollection.Count == 0)
            {
                // Gives an empty template one default LevelRule with AND combination, so the
                // editor opens with something to edit.
                template.TemplateRulesCollection.Add(new LevelRule());
                template.CombineAnd = true;
            }

            // Disable hash code before editing
            foreach (Rule templateRule in template.TemplateRulesCollection)
            {
                // Stays disabled for the whole edit session; only the TTemplate getter turns it
                // back on.
                templateRule.DisableHashCode = true;
            }

      

            // Version B shows the event checkbox and report option and hides the marker; otherwise
            // the event and report controls are collapsed.
            if(template.IsVersionB)
            {
                lblActionsInfo.Text = Squid.Languages.Language.TriggerActionsInfo;
                chkMarker.Visibility = Visibility.Collapsed;            }
            else
            {
                chkEvent.Visibility = Visibility.Collapsed;
                this.txtReport.Visibility = Visibility.Collapsed;
                this.chkReport.Visibility = Visibility.Collapsed;
            }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fill all the gui components
            this.txtName.Text = this.template.Name;

            // Maps the stored count to a combo index: 1–5 give 0–4, 10 gives 5, 20 gives 6, 30
            // gives 7, 50 gives 8. Any other value, such as 7 or 0, lands on index 9, which OK
            // saves back as 0.
            switch (template.MaxEventPerTimer)
            {
                case 1:
                    cmbMaxEvents.SelectedIndex = 0;
                    break;
                case 2:
                    cmbMaxEvents.SelectedIndex = 1;
                    break;
                case 3:
                    cmbMaxEvents.SelectedIndex = 2;
                    break;
                case 4:
                    cmbMaxEvents.SelectedIndex = 3;
                    break;
                case 5:
                    cmbMaxEvents.SelectedIndex = 4;
                    break;
                case 10:
                    cmbMaxEvents.SelectedIndex = 5;
                    break;
                case 20:
                    cmbMaxEvents.SelectedIndex = 6;
                    break;
                case 30:
                    cmbMaxEvents.SelectedIndex = 7;
                    break;
                case 50:
                    cmbMaxEvents.SelectedIndex = 8;
                    break;
                default:
                    cmbMaxEvents.SelectedIndex = 9;
                    break;
            }
            // Loaded as a double here; OK casts it back with (int), which truncates, so 2.7 is
            // saved as 2.
            this.numSustain.Value = (double)this.template.SustainTime;
            this.radOr.IsChecked = template.CombineOr;
            this.radAnd.IsChecked = template.CombineAnd;
            this.chkMarker.IsChecked = template.ActionMarker;
            this.chkEvent.IsChecked = template.ActionEvent;
            this.chkAudio.IsChecked = template.ActionAudio;
            // In version B, audio recording depends on event recording, so audio starts disabled
            // when events are off.
            if(template.IsVersionB && template.ActionEvent == false)
            {
                chkAudio.IsEnabled = false;
            }
            // One checkbox stands for three channels: it is checked if any of SMS, email or
            // Twitter is on. On save, all three get its value, so a template with only email turns
            // into all three.
            this.chkNotification.IsChecked = template.ActionSMS || template.ActionEmail || template.ActionTwitter;
            this.chkIOLine.IsChecked = template.ActionIOLine;
            this.chkReport.IsChecked = template.ReportValues;

            // Selecting the first rule raises SelectionChanged, which puts that rule in the edit
            // pane.
            this.lstRules.SelectedIndex = 0;

            // Each load starts in simple view with the AND/OR choice hidden; Button_Click reveals
            // it.
            this.AdvancedView = false;
            this.lblCombine.Visibility = Visibility.Hidden;
            this.radAnd.Visibility = Visibility.Hidden;
            this.radOr.Visibility = Visibility.Hidden;
            this.btnAdvanced.IsEnabled = true;
        }

        /// <summary>
        /// Called through the RemoveCommand resource. Arguments that are not a Rule are ignored.
        /// The removal acts on the template at once, and Cancel does not undo it.
        /// </summary>
        private void DeleteRule(Object obj)
        {
            // Delete the selected rule
            var l_rule = obj as Rule;
            if (l_rule != null)
            {
                this.template.TemplateRulesCollection.Remove(l_rule);
            }
        }

        // Create new templates

        private void newLevelRule_Click(object sender, RoutedEventArgs e)
        {
            var l_rule = new LevelRule();
            // Matches the disabled state the constructor gave existing rules, so the TTemplate
            // getter re-enables all of them alike.
            l_rule.DisableHashCode = true;
            template.TemplateRulesCollection.Add(l_rule);
            // Selecting the new rule opens it in the edit pane through lstRules_SelectionChanged.
            this.lstRules.SelectedItem = l_rule;
        }

        private void newEventRule_Click(object sender, RoutedEventArgs e)
        {
            var l_rule = new RoCRule();
            l_rule.DisableHashCode = true;
            template.TemplateRulesCollection.Add(l_rule);
            this.lstRules.SelectedItem = l_rule;
        }

        private void newToneRule_Click(object sender, RoutedEventArgs e)
        {
            var l_rule = new ToneRule();
            l_rule.DisableHashCode = true;
            template.TemplateRulesCollection.Add(l_rule);
            this.lstRules.SelectedItem = l_rule;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // First save the req fields
            if (template.TemplateRulesCollection.Count < 1)
            {
                // With no rules, a message is shown and the dialog stays open; no field is
                // written.
                System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.NoRulesError, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            // Look at the gui components
            template.Name = this.txtName.Text;
            // Reverses the load mapping: indexes 0–8 give 1, 2, 3, 4, 5, 10, 20, 30 and 50, and
            // any other index gives 0.
            switch (cmbMaxEvents.SelectedIndex)
            {
                case 0:
                    template.MaxEventPerTimer = 1;
                    break;
                case 1:
                    template.MaxEventPerTimer = 2;
                    break;
                case 2:
                    template.MaxEventPerTimer = 3;
                    break;
                case 3:
                    template.MaxEventPerTimer = 4;
                    break;
                case 4:
                    template.MaxEventPerTimer = 5;
                    break;
                case 5:
                    template.MaxEventPerTimer = 10;
                    break;
                case 6:
                    template.MaxEventPerTimer = 20;
                    break;
                case 7:
                    template.MaxEventPerTimer = 30;
                    break;
                case 8:
                    template.MaxEventPerTimer = 50;
                    break;
                default:
                    template.MaxEventPerTimer = 0;
                    break;
            }

            template.SustainTime = (int)this.numSustain.Value;
            template.CombineAnd = (bool)this.radAnd.IsChecked;
            template.CombineOr = (bool)this.radOr.IsChecked;
            // chkEvent is visible only in version B, where it was not collapsed. There an
            // unchecked event box forces audio off, even if the disabled audio box still shows a
            // check.
            if (chkEvent.IsVisible && !(bool)chkEvent.IsChecked)
            {
                template.ActionAudio = false;
            }
            else
            {
                template.ActionAudio = (bool)this.chkAudio.IsChecked;
            }

            template.ActionSMS = (bool)this.chkNotification.IsChecked;
            template.ActionEmail = (bool)this.chkNotification.IsChecked;
            template.ActionTwitter = (bool)this.chkNotification.IsChecked;
            // Outside version B, chkEvent is collapsed but still holds the value loaded from
            // ActionEvent, so that flag is saved unchanged.
            template.ActionEvent = (bool)this.chkEvent.IsChecked;
            template.ActionIOLine = (bool)this.chkIOLine.IsChecked;
            template.ReportValues = (bool)this.chkReport.IsChecked;
            // Every template saved here becomes a GateTrigger, whatever type it had before.
            template.Type = TemplateType.GateTrigger;

            // Lets ShowDialog return true; the caller then reads TTemplate to get the template
            // with hash codes re-enabled.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the template's fields as they were, but rules added or deleted during the
            // session stay in its collection.
            this.DialogResult = false;
            this.Close();
        }

        private void chkEvent_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (template.IsVersionB)
            {
                // In version B, only whether audio can be toggled follows the event box; the audio
                // check itself is kept, and OK forces it off when events are unchecked.
                chkAudio.IsEnabled = (bool)chkEvent.IsChecked;
            }
        }

        private void lstRules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fill the content
            var l_rule = lstRules.SelectedItem as Rule;
            // The edit pane's content is the selected Rule object itself; it becomes null when
            // nothing is selected, for example after the selected rule is deleted.
            grpEditRule.Content = l_rule;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // One-way switch: it shows the AND/OR controls and the AdvancedView resource, then
            // disables the button until the next load resets the view.
            this.AdvancedView = true;
            this.Resources["AdvancedView"] = Visibility.Visible;
            this.lblCombine.Visibility = Visibility.Visible;
            this.radAnd.Visibility = Visibility.Visible;
            this.radOr.Visibility = Visibility.Visible;
            this.btnAdvanced.IsEnabled = false;
        }
    }
}
