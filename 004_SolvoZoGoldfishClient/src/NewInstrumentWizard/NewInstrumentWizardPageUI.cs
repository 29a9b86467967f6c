using SolvoZo.Goldfish.Languages;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageUI.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageUI : Page
    {
        #region --- Private Members ---
        private NewInstrumentWizard.WizardData data;
        private int prevScreenBrightness;
        #endregion

        #region --- Constructor ---
        public NewInstrumentWizardPageUI(NewInstrumentWizard.WizardData data)
        {
            InitializeComponent();
            this.data = data;
            // Kept so that unticking auto brightness can restore the level the instrument had. A
            // value of 0 means auto.
            this.prevScreenBrightness = this.data.screenBrightness;

            lstDimTime.Items.Add(string.Format(Languages.Language.XMinute, "1"));
            lstDimTime.Items.Add(string.Format(Languages.Language.XMinutes, "5"));
            lstDimTime.Items.Add(string.Format(Languages.Language.XMinutes, "10"));

            this.Title = Languages.Language.InterfaceOptions;
            lblActionLevels.Text = Languages.Language.ActionLevelHelp;
            lblLowerActionLevel.Text = Languages.Language.ChooseLowerColourLevel;
            lblHigherActionLevel.Text = Languages.Language.ChooseUpperColourLevel;
            lblDimText.Text = Languages.Language.DimScreenIfIdle;
            lblAutoBrightnessText.Text = Languages.Language.UseAutoBrightness;
            if (data.type == NewInstrumentWizard.OptimusType.Trojan)
            {
                lblBrightnessText.Text = string.Format(Languages.Language.AutoBrightnessHelp, "Trojan");
            }
            else
            {
                lblBrightnessText.Text = string.Format(Languages.Language.AutoBrightnessHelp, "optimus");
            }

            // These types have no colour action levels. Hidden, rather than Collapsed, keeps the
            // grid's space in the layout.
            if (data.type == NewInstrumentWizard.OptimusType.Green || data.type == NewInstrumentWizard.OptimusType.Trojan || data.type == NewInstrumentWizard.OptimusType.NoiseNuisanceRecorder || data.type == NewInstrumentWizard.OptimusType.Special)
            {
                grdActionLevels.Visibility = Visibility.Hidden;
            }
        }
        #endregion
        
        #region --- Event Handlers ---
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A brightness of 0 means automatic, so the box starts ticked.
            if (data.screenBrightness == 0)
            {
                chkAutoBright.IsChecked = true;
            }
            else
            {
                chkAutoBright.IsChecked = false;
            }

            // screenDim is in seconds: 60, 300 and 600 match the 1, 5 and 10 minute entries. Any
            // other stored value shows 5 minutes.
            if (data.screenDim == 60)
            {
                lstDimTime.SelectedIndex = 0;
            }
            else if (data.screenDim == 300)
            {
                lstDimTime.SelectedIndex = 1;
            }
            else if (data.screenDim == 600)
            {
                lstDimTime.SelectedIndex = 2;
            }
            else
            {
                lstDimTime.SelectedIndex = 1;
            }

            sldLevel1.Value = data.level1;
            sldLevel2.Value = data.level2;
        }

        /// <summary>
        /// The index maps back to seconds. Any other index, including -1 for no selection, stores
        /// 300.
        /// </summary>
        private void lstDimTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstDimTime.SelectedIndex == 0)
            {
                data.screenDim = 60;
            }
            else if (lstDimTime.SelectedIndex == 1)
            {
                data.screenDim = 300;
            }
            else if (lstDimTime.SelectedIndex == 2)
            {
                data.screenDim = 600;
            }
            else if (lstDimTime.SelectedIndex == 3)
            {
                data.screenDim = 0;
            }
            else
            {
                data.screenDim = 300;
            }
        }

        /// <summary>
        /// Keeps level1 at or below level2 by pushing the upper slider up. That raises
        /// sldLevel2_ValueChanged, which updates data.level2 and txtAction2. Slider values snap to
        /// whole numbers from 0 to 140.
        /// </summary>
        private void sldLevel1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                data.level1 = (int)sldLevel1.Value;
                if (data.level1 > data.level2)
                {
                    sldLevel2.Value = data.level1;
                }
                txtAction1.Text = data.level1.ToString();
            }
            catch (System.NullReferenceException) // will be thrown on start as components initialised after events wired up
            {
            }
        }

        /// <summary>
        /// Typed text drives the slider. The slider keeps its value within 0 to 140, and data.level1
        /// is read back from it. Its ValueChanged handler rewrites this text only when the slider
        /// value changes: typing 200 with the slider at 100 ends with 140 in both, but with the
        /// slider already at 140 the text keeps 200 while data.level1 is 140.
        /// </summary>
        private void txtAction1_TextChanged(object sender, TextChangedEventArgs e)
        {
            try  // npe on start as components initialised after events wired up
            {
                try
                {
                    data.level1 = int.Parse(txtAction1.Text);
                }
                catch (System.FormatException) // leave value where it is if invalid string
                {
                }
                catch (System.OverflowException) // leave value where it is if number out of range
                {
                }
                sldLevel1.Value = data.level1;
                data.level1 = (int)sldLevel1.Value;
            }
            catch (System.NullReferenceException) // will be thrown on start as components initialised after events wired up
            {
            }
        }

        /// <summary>
        /// Mirrors sldLevel1_ValueChanged: moving the upper level below the lower one pulls the
        /// lower slider down with it.
        /// </summary>
        private void sldLevel2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                data.level2 = (int)sldLevel2.Value;
                if (data.level1 > data.level2)
                {
                    sldLevel1.Value = data.level2;
                }
                txtAction2.Text = data.level2.ToString();
            }
            catch (System.NullReferenceException) // will be thrown on start as components initialised after events wired up
            {
            }
        }

        /// <summary>
        /// Same flow as txtAction1_TextChanged, for the upper level.
        /// </summary>
        private void txtAction2_TextChanged(object sender, TextChangedEventArgs e)
        {
            try // npe on start as components initialised after events wired up
            {
                try
                {
                    data.level2 = int.Parse(txtAction2.Text);
                }
                catch (System.FormatException) // leave value where it is if invalid string
                {
                }
                catch (System.OverflowException) // leave value where it is if number out of range
                {
                }
                sldLevel2.Value = data.level2;
                data.level2 = (int)sldLevel2.Value;
            }
            catch (System.NullReferenceException) // will be thrown on start as components initialised after events wired up
            {
            }
        }

        /// <summary>
        /// Wired to both Checked and Unchecked. Unticking restores the brightness held when the
        /// page was created, or 5 if that was already auto (0).
        /// </summary>
        private void chkAutoBright_Checked(object sender, RoutedEventArgs e)
        {
            if (chkAutoBright.IsChecked.Value)
            {
                data.screenBrightness = 0;   // if 0 then Auto
            }
            else
            {
                data.screenBrightness = prevScreenBrightness == 0 ? 5 : prevScreenBrightness;
            }
        }
        #endregion
    }
}
