using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Resources;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The members of CR100Settings that its versions call and none of them holds: the
    /// constructor Create uses, the SMS number buttons and the custom timer limit.
    /// </summary>
    public partial class CR100Settings : InstrumentSettings
    {
        private CR100Settings(SolvoZo.Betta.Core core, SLM instrument)
        {
            InitializeComponent();
            type = "CR:100";
            customLnList1 = new List<CustomLn>();
            customLnList2 = new List<CustomLn>();
            this.core = core;
            this.instrument = instrument;
            instrument.Disconnected += instrument_Disconnected;

            // The storage rates by index (2 s to 1/100 s); Load removes the 1/10 s entry by its
            // text where the instrument lacks it.
            cmbTimeHistRate.Items.Add(string.Format(Goldfish.Languages.Language.XSeconds, "2"));
            foreach (string rate in new[] { "1", "1/2", "1/4", "1/8", "1/10", "1/16", "1/100" })
                cmbTimeHistRate.Items.Add(string.Format(Goldfish.Languages.Language.XSecond, rate));
            // The Ln storage rates (1 s to 1/16 s), the dimming and screen saver times and the
            // longest audio recording, in the order Save reads their indexes.
            foreach (string rate in new[] { "1", "1/2", "1/4", "1/8", "1/16" })
            {
                cmbLnDataRate.Items.Add(string.Format(Goldfish.Languages.Language.XSecond, rate));
                cmbLn2DataRate.Items.Add(string.Format(Goldfish.Languages.Language.XSecond, rate));
            }
            string oneMinute = string.Format(Goldfish.Languages.Language.XMinute, "1");
            string fiveMinutes = string.Format(Goldfish.Languages.Language.XMinutes, "5");
            string tenMinutes = string.Format(Goldfish.Languages.Language.XMinutes, "10");
            foreach (string time in new[] { oneMinute, fiveMinutes, tenMinutes, Goldfish.Languages.Language.Never })
                cmbDimTime.Items.Add(time);
            foreach (string time in new[] { oneMinute, fiveMinutes, tenMinutes, string.Format(Goldfish.Languages.Language.XMinutes, "30"), string.Format(Goldfish.Languages.Language.XHour, "1"), Goldfish.Languages.Language.Never })
                cmbScreenSaver.Items.Add(time);
            foreach (string time in new[] { string.Format(Goldfish.Languages.Language.XMinutes, "2"), fiveMinutes, tenMinutes, Goldfish.Languages.Language.Unlimited })
                cmbMaxAudioOptimus.Items.Add(time);
        }

        private void btnSms1_Click(object sender, RoutedEventArgs e)
        {
            if (txtSMS2.Visibility == Visibility.Visible)
            {
                txtSMS2.Visibility = Visibility.Hidden;
                txtSMS2.Text = "";
            }
            else
            {
                txtSMS2.Visibility = Visibility.Visible;
            }
            RefreshSMSButtons();
        }

        private void btnSms2_Click(object sender, RoutedEventArgs e)
        {
            if (txtSMS3.Visibility == Visibility.Visible)
            {
                txtSMS3.Visibility = Visibility.Hidden;
                txtSMS3.Text = "";
            }
            else
            {
                txtSMS3.Visibility = Visibility.Visible;
            }
            RefreshSMSButtons();
        }

        /// <summary>
        /// The first button adds the second number (or removes it once shown), the second button
        /// does the same for the third; only the last shown number can be removed.
        /// </summary>
        private void RefreshSMSButtons()
        {
            bool second = txtSMS2.Visibility == Visibility.Visible;
            bool third = txtSMS3.Visibility == Visibility.Visible;
            btnSms1.Visibility = third ? Visibility.Hidden : Visibility.Visible;
            btnSms2.Visibility = second ? Visibility.Visible : Visibility.Hidden;
            btnSms1.Content = ButtonImage(second ? "remove" : "add");
            btnSms2.Content = ButtonImage(third ? "remove" : "add");
        }

        private static Image ButtonImage(string name)
        {
            return new Image { Source = new BitmapImage(new Uri(ImageManager.GetPath(name))) };
        }

        /// <summary>
        /// Keeps a custom timer within one day in the unit chosen beside it (index 0 hours, 1
        /// minutes, 2 seconds).
        /// </summary>
        private static void LimitTimerDuration(ComboBox unit, RadNumericUpDown duration)
        {
            if (unit == null || duration == null)
                return;
            double maximum = unit.SelectedIndex == 0 ? 24 : unit.SelectedIndex == 1 ? 24 * 60 : 24 * 60 * 60;
            duration.Maximum = maximum;
            if (duration.Value > maximum)
                duration.Value = maximum;
        }
    }
}
