/*
 * Edits a TriggerTemplate in place as a dose trigger. The constructor labels the controls and
 * picks the DoseRule to edit: the template's first rule if it is one, otherwise a new rule.
 * Window_Loaded copies template and rule values into the controls. btnOK writes them back,
 * replaces the template's rules with that single dose rule and returns DialogResult true. Cancel
 * returns false without writing any control values back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI.Triggers
{
    public partial class DoseTriggerTemplateEditor : Window
    {
        private TriggerTemplate template;
        public TriggerTemplate TTemplate { get { return template; } }

        /// <summary>
        /// May be the same object as the template's first rule, so the edits in btnOK change that
        /// rule directly.
        /// </summary>
        private DoseRule doseRule;

        public DoseTriggerTemplateEditor(TriggerTemplate template)
        {
            InitializeComponent();
            Title = Goldfish.Languages.Language.AcousticFingerprintEditor;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            lblName.Content = Squid.Languages.Language.Name;
            lblLevel.Content = Goldfish.Languages.Language.Level;
            lblDataType.Content = Goldfish.Languages.Language.DataType;
            lblAlert.Content = Squid.Languages.Language.FirstAlertAt;
            lblRepeatEvery.Content = Squid.Languages.Language.RepeatEveryPercent;
            lblStartTime.Content = Squid.Languages.Language.StartTime;
            lblEndTime.Content = Squid.Languages.Language.EndTime;
            grpActions.Header = Goldfish.Languages.Language.Actions;
            lblIOLine.Text = Goldfish.Languages.Language.ToggleOutputLine;
            lblNotification.Text = Goldfish.Languages.Language.SendNotification_;
            lblActionsInfo.Text = Squid.Languages.Language.TriggerActionsInfo;
            imgIOLine.Source = new BitmapImage(new Uri(ImageManager.GetPath("action_io")));
            imgNotification.Source = new BitmapImage(new Uri(ImageManager.GetPath("optimus_cloud")));

            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            this.template = template;

            doseRule = new DoseRule();

            // Both the count and the type are checked; if the first rule is of another type a
            // fresh DoseRule is used, and btnOK later drops the existing rules.
            if (template.TemplateRulesCollection.Count > 0 && template.TemplateRules[0] is DoseRule)
                doseRule = template.TemplateRules[0] as DoseRule;

            // The choices come from the rule; index 0 is a placeholder until Window_Loaded selects
            // the rule's stored value.
            cmbDataType.ItemsSource = doseRule.DisplayTypeSubList;
            cmbDataType.SelectedIndex = 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtName.Text = template.Name;
            numLevel.Value = doseRule.TargetLevel;
            numAlert.Value = doseRule.Dose;
            numStep.Value = doseRule.StepPercent;

            dtpStart.SelectedTime = doseRule.StartTime;
            dtpEnd.SelectedTime = doseRule.EndTime;

            cmbDataType.SelectedItem = doseRule.DisplayTypeSub;

            chkIOLine.IsChecked = template.ActionIOLine;
            // The box is checked if any of the three channels is on; btnOK then sets all three to
            // the same value, so mixed settings become all on or all off.
            chkNotification.IsChecked = template.ActionSMS || template.ActionEmail || template.ActionTwitter;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            template.Type = TemplateType.Dose;
            template.IsVersionB = true;
            template.ActionMarker = false;
            template.Name = txtName.Text;
            // The casts to ushort drop any fraction from the numeric controls.
            doseRule.TargetLevel = (float)numLevel.Value.Value;
            doseRule.Dose = (ushort)numAlert.Value.Value;
            doseRule.StepPercent = (ushort)numStep.Value.Value;

            if(dtpStart.SelectedTime.HasValue) doseRule.StartTime = dtpStart.SelectedTime.Value;
            // An end time at or before the start counts as the next day: start 22:00 and end 06:00
            // give 30:00 − 22:00 = 480 minutes, and equal times give 1440. It uses the StartTime
            // possibly set on the line above, and stores only the period, not EndTime.
            if (dtpEnd.SelectedTime.HasValue) doseRule.PeriodInMinutes = (ushort)(dtpEnd.SelectedTime.Value <= doseRule.StartTime ? dtpEnd.SelectedTime.Value.Add(TimeSpan.FromDays(1)).Subtract(doseRule.StartTime).TotalMinutes : dtpEnd.SelectedTime.Value.Subtract(doseRule.StartTime).TotalMinutes);

            doseRule.DisplayTypeSub = cmbDataType.SelectedItem.ToString();

            template.ActionSMS = chkNotification.IsChecked.Value;
            template.ActionEmail = chkNotification.IsChecked.Value;
            template.ActionTwitter = chkNotification.IsChecked.Value;
            template.ActionIOLine = chkIOLine.IsChecked.Value;

            //always reset the rules when clicking OK. It makes sense because we only save them here.
            template.TemplateRulesCollection.Clear();
            template.TemplateRulesCollection.Add(doseRule); 

            // Setting DialogResult tells the caller of ShowDialog that the template was updated.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
