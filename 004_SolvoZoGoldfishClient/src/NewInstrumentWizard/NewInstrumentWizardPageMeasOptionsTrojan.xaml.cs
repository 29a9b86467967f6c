/*
 * Shows trojan audio timing options as pairs of radio buttons for pre-trigger time, post-trigger
 * time and maximum audio length. Each group is hidden when the matching has-flag in the shared
 * WizardData is false. When data.isTrojanLite is set, the trigger pairs mean Off and 20 seconds
 * instead of 10 and 30 seconds, and both the constructor captions and the value mapping switch on
 * that flag. Page_Loaded checks the button that matches the stored seconds, and the Checked
 * handlers write the chosen seconds back to data.
 */
using SolvoZo.Goldfish.Languages;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageMeasOptionsTrojan.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageMeasOptionsTrojan : Page
    {
        private NewInstrumentWizard.WizardData data;

        public NewInstrumentWizardPageMeasOptionsTrojan(NewInstrumentWizard.WizardData data)
        {
            this.InitializeComponent();
            this.data = data;

            //titles
            this.Title = Languages.Language.MeasurementOptions;
            this.rbMaxTrojanAudio2min.Content = string.Format(Languages.Language.XMinutes, "2");
            this.rbMaxTrojanAudio5min.Content = string.Format(Languages.Language.XMinutes, "5");
            // On Lite the button names keep their 10sec/30sec suffixes and only the captions
            // change, to Off and 20 seconds, which match the stored values 0 and 20.
            if (data.isTrojanLite)
            {
                this.rbPostTrigger10sec.Content = Languages.Language.Off;
                this.rbPostTrigger30sec.Content = string.Format(Languages.Language.XSeconds, "20");
                this.rbPreTrigger10sec.Content = Languages.Language.Off;
                this.rbPreTrigger30sec.Content = string.Format(Languages.Language.XSeconds, "20");
            }
            else
            {
                this.rbPostTrigger10sec.Content = string.Format(Languages.Language.XSeconds, "10");
                this.rbPostTrigger30sec.Content = string.Format(Languages.Language.XSeconds, "30");
                this.rbPreTrigger10sec.Content = string.Format(Languages.Language.XSeconds, "10");
                this.rbPreTrigger30sec.Content = string.Format(Languages.Language.XSeconds, "30");
            }
            this.lblTriggerTime.Text = Languages.Language.TrojanPrePostTriggerHelp;
            this.lblPreTrigger.Content = Languages.Language.AudioPreTriggerTime;
            this.lblPostTrigger.Content = Languages.Language.AudioPostTriggerTime;
            this.lblMaxAudioText.Text = Languages.Language.TrojanMaxAudioHelp;
            this.lblMaxAudioTime.Content = Languages.Language.MaxAudioDuration;
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //pre/post trigger
            if (data.hasTrojanPostTrigger)
            {
                // Lite maps 0 to the first button and 20 to the second. Any other value, such as
                // 10, also checks the second button, and where rbPostTrigger_Checked handles that
                // event the value is replaced by 20.
                if (data.isTrojanLite)
                {
                    if (data.trojanPostTrigger == 0)
                    {
                        this.rbPostTrigger10sec.IsChecked = true;
                    }
                    else if (data.trojanPostTrigger == 20)
                    {
                        this.rbPostTrigger30sec.IsChecked = true;
                    }
                    else
                    {
                        this.rbPostTrigger30sec.IsChecked = true;
                    }
                }
                else
                {
                    // On the full model 10 maps to the first button, and 30 or any other value,
                    // such as 0, maps to the second.
                    if (data.trojanPostTrigger == 10)
                    {
                        this.rbPostTrigger10sec.IsChecked = true;
                    }
                    else if (data.trojanPostTrigger == 30)
                    {
                        this.rbPostTrigger30sec.IsChecked = true;
                    }
                    else
                    {
                        this.rbPostTrigger30sec.IsChecked = true;
                    }
                }
            }
            else
            {
                // Hidden rather than collapsed, so the layout keeps its space.
                // data.trojanPostTrigger is left as it is.
                this.grdPostTrigger.Visibility = Visibility.Hidden;
            }

            // Same mapping as the post-trigger group, applied to data.trojanPreTrigger.
            if (data.hasTrojanPreTrigger)
            {
                if (data.isTrojanLite)
                {
                    if (data.trojanPreTrigger == 0)
                    {
                        this.rbPreTrigger10sec.IsChecked = true;
                    }
                    else if (data.trojanPreTrigger == 20)
                    {
                        this.rbPreTrigger30sec.IsChecked = true;
                    }
                    else
                    {
                        this.rbPreTrigger30sec.IsChecked = true;
                    }
                }
                else
                {
                    if (data.trojanPreTrigger == 10)
                    {
                        this.rbPreTrigger10sec.IsChecked = true;
                    }
                    else if (data.trojanPreTrigger == 30)
                    {
                        this.rbPreTrigger30sec.IsChecked = true;
                    }
                    else
                    {
                        this.rbPreTrigger30sec.IsChecked = true;
                    }
                }
            }
            else
            {
                this.grdPreTrigger.Visibility = Visibility.Hidden;
            }

            //max audio
            if (data.hasTrojanMaxAudio)
            {
                // Values are stored in seconds: 120 is the 2-minute button and 300 the 5-minute
                // one. Any other value falls back to 5 minutes.
                if (data.trojanMaxAudio == 120)
                {
                    this.rbMaxTrojanAudio2min.IsChecked = true;
                }
                else if (data.trojanMaxAudio == 300)
                {
                    this.rbMaxTrojanAudio5min.IsChecked = true;
                }
                else
                {
                    this.rbMaxTrojanAudio5min.IsChecked = true;
                }
            }
            else
            {
                this.grdMaxAudio.Visibility = Visibility.Hidden;
            }

        }

        private void rbPostTrigger_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the first button of the pair rather than the sender, so one handler serves
            // both buttons, and the second value is stored whenever the first is not checked. For
            // example, checking rbPostTrigger30sec stores 30 on a full model and 20 on Lite.
            if (data.isTrojanLite)
            {
                if (this.rbPostTrigger10sec.IsChecked == true)
                {
                    data.trojanPostTrigger = 0;
                }
                else
                {
                    data.trojanPostTrigger = 20;
                }
            }
            else
            {
                if (this.rbPostTrigger10sec.IsChecked == true)
                {
                    data.trojanPostTrigger = 10;
                }
                else
                {
                    data.trojanPostTrigger = 30;
                }
            }
        }

        /// <summary>
        /// Mirror of rbPostTrigger_Checked for the pre-trigger pair, writing data.trojanPreTrigger
        /// with the same Lite and full-model values.
        /// </summary>
        private void rbPreTrigger_Checked(object sender, RoutedEventArgs e)
        {
            if (data.isTrojanLite)
            {
                if (this.rbPreTrigger10sec.IsChecked == true)
                {
                    data.trojanPreTrigger = 0;
                }
                else
                {
                    data.trojanPreTrigger = 20;
                }
            }
            else
            {
                if (this.rbPreTrigger10sec.IsChecked == true)
                {
                    data.trojanPreTrigger = 10;
                }
                else
                {
                    data.trojanPreTrigger = 30;
                }
            }
        }

        private void rbMaxTrojanAudio_Checked(object sender, RoutedEventArgs e)
        {
            // Stores seconds: 2 minutes stores 120 and 5 minutes stores 300, the values
            // Page_Loaded maps back to these buttons.
            if (this.rbMaxTrojanAudio2min.IsChecked == true)
            {
                data.trojanMaxAudio = 120;
            }
            else
            {
                data.trojanMaxAudio = 300;
            }
        }
    }
}
