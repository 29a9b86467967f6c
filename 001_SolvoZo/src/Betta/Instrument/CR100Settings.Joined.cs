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
    /// constructor Create uses (with the entries of its lists), the SMS number buttons and the
    /// custom timer limit.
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
            // The images and texts of the trigger list's rows (lstTriggers' template).
            Resources.Add("EditImage", new BitmapImage(new Uri(ImageManager.GetPath("misc"))));
            Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
            Resources.Add("EnabledText", Goldfish.Languages.Language.TriggerEnabled);
            Resources.Add("EditTriggerText", Goldfish.Languages.Language.EditTemplate);
            Resources.Add("RemoveTriggerText", Squid.Languages.Language.RemoveTemplate);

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
            // The lists that Load picks by index or trims by text, in the order Save reads them.
            foreach (string entry in TimerEntries())
            {
                cmbTimer.Items.Add(entry);
                cmbTimerNN.Items.Add(entry);
            }
            foreach (string entry in DetectionTypeEntries())
                cmbDetectionType.Items.Add(entry);
            foreach (string entry in AudioQualityEntries())
                cmbAudioQuality.Items.Add(entry);
            foreach (string entry in TriggerEntries(false))
                cmbPreTrigger.Items.Add(entry);
            foreach (string entry in TriggerEntries(true))
                cmbPostTrigger.Items.Add(entry);
            foreach (string entry in MaxAudioTrojanEntries())
                cmbMaxAudioTrojan.Items.Add(entry);
        }

        /// <summary>
        /// The timer intervals of cmbTimer and cmbTimerNN (noise nuisance) at the indexes Save writes
        /// for a "tmr" or "Tmr" C chunk (1 min, 1 s, 5 min, 15 min, 30 min, 1 h, then index 6
        /// day/evening/night and 7 Custom, whose groups the page shows), with 10 min after 5 min:
        /// Load removes "10 minutes" for a C chunk and Custom for an older one, which leaves the
        /// older chunk's order (1 min ... 1 h, day/evening/night at index 7).
        /// </summary>
        internal static string[] TimerEntries()
        {
            return new[]
            {
                string.Format(Goldfish.Languages.Language.XMinute, "1"), string.Format(Goldfish.Languages.Language.XSecond, "1"),
                string.Format(Goldfish.Languages.Language.XMinutes, "5"), string.Format(Goldfish.Languages.Language.XMinutes, "10"),
                string.Format(Goldfish.Languages.Language.XMinutes, "15"), string.Format(Goldfish.Languages.Language.XMinutes, "30"),
                string.Format(Goldfish.Languages.Language.XHour, "1"), Goldfish.Languages.Language.DayEveningNight,
                Goldfish.Languages.Language.Custom,
            };
        }

        /// <summary>
        /// The tone detection methods: the default thresholds (18/15/8/5/5 dB, those of the
        /// one-third octave method) and the thresholds set on the page; the texts of CR247Settings.
        /// </summary>
        internal static string[] DetectionTypeEntries()
        {
            return new[] { "ISO 1996-2:2007 / BS 4142:2014", Goldfish.Languages.Language.Improved };
        }

        /// <summary>
        /// The audio qualities, lowest first as Save writes them; Load removes HighQuality (the
        /// second) for firmware up to 5.0, whose Save reads the second entry as the highest.
        /// </summary>
        internal static string[] AudioQualityEntries()
        {
            return new[] { Goldfish.Languages.Language.StandardQuality, Goldfish.Languages.Language.HighQuality, Goldfish.Languages.Language.StudioQuality };
        }

        /// <summary>
        /// The audio kept before a trigger (off, 5, 10, 20, 30 s) and after it (the same and 60 s),
        /// as Save writes them; a Trojan Lite's lists are Off and 20 s (Load).
        /// </summary>
        internal static string[] TriggerEntries(bool post)
        {
            List<string> entries = new List<string> { Goldfish.Languages.Language.Off };
            foreach (string seconds in post ? new[] { "5", "10", "20", "30", "60" } : new[] { "5", "10", "20", "30" })
                entries.Add(string.Format(Goldfish.Languages.Language.XSeconds, seconds));
            return entries.ToArray();
        }

        /// <summary>
        /// The Trojan's longest audio recording as Save writes it: 2, 5, 10, 30 min, 1, 2, 3, 4 h.
        /// </summary>
        internal static string[] MaxAudioTrojanEntries()
        {
            return new[]
            {
                string.Format(Goldfish.Languages.Language.XMinutes, "2"), string.Format(Goldfish.Languages.Language.XMinutes, "5"),
                string.Format(Goldfish.Languages.Language.XMinutes, "10"), string.Format(Goldfish.Languages.Language.XMinutes, "30"),
                string.Format(Goldfish.Languages.Language.XHour, "1"), string.Format(Goldfish.Languages.Language.XHours, "2"),
                string.Format(Goldfish.Languages.Language.XHours, "3"), string.Format(Goldfish.Languages.Language.XHours, "4"),
            };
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
