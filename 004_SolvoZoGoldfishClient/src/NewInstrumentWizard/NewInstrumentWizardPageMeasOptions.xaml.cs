/*
 * Shows a measurement options page with a quick-setting combo, built from the QuickSetting enum
 * names, and a voice tag check box. The constructor hides whichever controls the instrument's
 * flags and type rule out. Page_Loaded then copies the shared WizardData into the controls, and
 * the change handlers write each selection back, so leaving the page needs no separate save step.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageMeasOptions.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageMeasOptions : Page
    {
        private NewInstrumentWizard.WizardData data;

        public NewInstrumentWizardPageMeasOptions(NewInstrumentWizard.WizardData data)
        {
            this.InitializeComponent();
            this.data = data;

            //quick setting
            List<string> quickSettings = new List<string>(Enum.GetNames(typeof(QuickSetting)));
            // This removes whatever name is last in QuickSetting, so Custom has to stay the last
            // member for it to be left out. The combo holds plain strings, not enum values.
            quickSettings.RemoveAt(quickSettings.Count - 1); //remove Custom from items
            cmbQuickSetting.ItemsSource = quickSettings;


            //titles
            this.Title = Languages.Language.MeasurementOptions;
            this.lblquick.Text = Languages.Language.SelectIntegrators;
            this.lblCustomSettings.Text = Languages.Language.CustomIntegratorsAvailable;
            this.chkVoiceTag.Content = Languages.Language.EnableVoiceTag;

            if (!data.hasIntegrating)
            {
                this.cmbQuickSetting.Visibility = Visibility.Hidden;
                this.lblquick.Visibility = Visibility.Hidden;
                this.lblCustomSettings.Visibility = Visibility.Hidden;
            }

            if (!data.hasVoiceTag)
            {
                this.chkVoiceTag.Visibility = Visibility.Hidden;
                this.lblVoiceTagText.Visibility = Visibility.Hidden;
            }

            // These four types hide the voice tag controls even when hasVoiceTag is true.
            if (data.type == NewInstrumentWizard.OptimusType.Green || data.type == NewInstrumentWizard.OptimusType.Trojan || data.type == NewInstrumentWizard.OptimusType.NoiseNuisanceRecorder || data.type == NewInstrumentWizard.OptimusType.Special)
            {
                this.chkVoiceTag.Visibility = Visibility.Hidden;
                this.lblVoiceTagText.Visibility = Visibility.Hidden;
            }

            
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //quick settings
            if (data.quickset == QuickSetting.Custom)
            {
                // Custom has no entry in the combo, so LEQ is shown instead. Selecting it raises
                // SelectionChanged, which stores LEQ in data.quickset in place of Custom.
                cmbQuickSetting.SelectedItem = QuickSetting.LEQ.ToString();
            }
            else
            {
                cmbQuickSetting.SelectedItem = data.quickset.ToString();
            }

            //voice
            this.chkVoiceTag.IsChecked = data.voiceTag;
        }

        private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Parses the selected name back to the enum. Enum.Parse throws ArgumentException
                // for a name it does not know, and in that case data.quickset keeps its previous
                // value.
                data.quickset = (QuickSetting)Enum.Parse(typeof(QuickSetting), this.cmbQuickSetting.SelectedItem.ToString());
            }
            catch (ArgumentException) { }
        }

        private void chkVoiceTag_Checked(object sender, RoutedEventArgs e)
        {
            data.voiceTag = (bool)chkVoiceTag.IsChecked;
        }
    }
}
