/*
 * Shows measurement options with a repeat timer list of four fixed intervals and a trigger section
 * made of an on/off check box, a slider and a text box for the level. The constructor fills the
 * texts, and Page_Loaded copies the shared WizardData into the controls. Each handler writes
 * changes back to data. The slider and text box also update each other, so both show the level
 * that data holds.
 */
using SolvoZo.Goldfish.Languages;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageMeasOptionsGreen.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageMeasOptionsGreen : Page
    {
        private NewInstrumentWizard.WizardData data;

        public NewInstrumentWizardPageMeasOptionsGreen(NewInstrumentWizard.WizardData data)
        {
            this.InitializeComponent();
            this.data = data;

            //titles
            this.Title = Languages.Language.MeasurementOptions;
            this.lstRepeatTimer.Items.Add(string.Format(Languages.Language.XMinutes, "5"));
            this.lstRepeatTimer.Items.Add(string.Format(Languages.Language.XMinutes, "15"));
            this.lstRepeatTimer.Items.Add(string.Format(Languages.Language.XMinutes, "30"));
            this.lstRepeatTimer.Items.Add(string.Format(Languages.Language.XHour, "1"));
            this.lblTimer.Text = Languages.Language.RepeatTimerDescriptionNewInstrWizard;
            this.lblRepeatTimerNote.Text = Languages.Language.RepeatTimerNoteNewInstrWizard;
            this.lblTriggerText.Text = Languages.Language.TriggerDescriptionNewInstrWizard;
            this.lblTriggerNote.Text = Languages.Language.TriggerMoreOptionsAvailableNewInstrWizard;
            this.chkTrigger.Content = Languages.Language.TriggerEnableNewInstrWizard;
            this.lblTriggerLevel.Text = Languages.Language.TriggerLevelNewInstrWizard;
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //trigger
            if (data.hasDefaultTrigger)
            {
                // Setting the slider raises ValueChanged, which stores the whole-number value and
                // copies it into the text box.
                this.sldTriggerLevel.Value = data.triggerLevel;
                this.chkTrigger.IsChecked = data.useTriggers;
            }
            else
            {
                this.grdTrigger.Visibility = Visibility.Hidden;
            }

            //repeat Timer
            if (data.repeatTimer == 300)
            {
                // Stored seconds map to list entries: 300 (5 minutes) is index 0, 900 is index 1,
                // 1800 is index 2 and 3600 (1 hour) is index 3.
                this.lstRepeatTimer.SelectedIndex = 0;
            }
            else if (data.repeatTimer == 900)
            {
                this.lstRepeatTimer.SelectedIndex = 1;
            }
            else if (data.repeatTimer == 1800)
            {
                this.lstRepeatTimer.SelectedIndex = 2;
            }
            else if (data.repeatTimer == 3600)
            {
                this.lstRepeatTimer.SelectedIndex = 3;
            }
            else
            {
                // Any other value, say 600, also selects the 1-hour entry. The SelectionChanged
                // this raises then stores 3600 in data.repeatTimer.
                this.lstRepeatTimer.SelectedIndex = 3;
            }
        }

        private void lstRepeatTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This is the inverse of the mapping in Page_Loaded. An index of -1, with nothing
            // selected, falls to the last branch and stores 3600.
            if (this.lstRepeatTimer.SelectedIndex == 0)
            {
                 data.repeatTimer = 300;
            }
            else if (this.lstRepeatTimer.SelectedIndex == 1)
            {
                data.repeatTimer = 900;
            }
            else if (this.lstRepeatTimer.SelectedIndex == 2)
            {
                data.repeatTimer = 1800;
            }
            else
            {
                data.repeatTimer = 3600;
            }
        }

        private void chkTrigger_Checked(object sender, RoutedEventArgs e)
        {
            data.useTriggers = (bool)chkTrigger.IsChecked;
            // Enabling follows the stored flag, so the level can be edited only while triggers are
            // turned on.
            this.grdTriggerLevel.IsEnabled = data.useTriggers;
        }

        private void sldTriggerLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The cast drops the fraction, so a slider at 72.6 stores 72 and shows "72". That
                // text raises TextChanged, which puts 72 back on the slider and raises
                // ValueChanged once more with no further change. The handler can also run during
                // InitializeComponent, before the constructor has assigned data, which is when the
                // NullReferenceException below is thrown.
                data.triggerLevel = (int)this.sldTriggerLevel.Value;
                this.txtTriggerLevel.Text = data.triggerLevel.ToString();
            }
            catch (NullReferenceException) { } //fails on initial load
        }

        /// <summary>
        /// A non-numeric entry, or one too large for an int, keeps the previous level, and the
        /// slider is reset to it. The slider also clamps typed values to its 0–140 range and the
        /// level is read back from it. Its ValueChanged handler writes the clamped value back to
        /// the text box only when the slider value changes, so typing 200 with the slider already
        /// at 140 leaves 200 in the box.
        /// </summary>
        private void txtTriggerLevel_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                try
                {
                    data.triggerLevel = int.Parse(this.txtTriggerLevel.Text);
                }
                catch (FormatException) { }
                catch (OverflowException) { }

                // If this changes the slider, its ValueChanged handler rewrites txtTriggerLevel
                // and can raise this handler once more. The second pass finds the slider already
                // at that value and stops.
                this.sldTriggerLevel.Value = data.triggerLevel;
                data.triggerLevel = (int)this.sldTriggerLevel.Value;
            }
            catch (NullReferenceException) { } //fails on initial load
        }
    }
}
