/*
 * Builds an instrument settings page entirely in code and reacts to the user's edits on it. The
 * constructor raises bInitialising, builds every tab and attaches its handlers through
 * InitializeComponent and the layout helpers, runs InitializeTriggers, shows the second Ln set
 * only when a "\Hard Disk" folder exists, and then lowers the flag. Most handlers work directly on
 * the page controls and on NovaConnection: they clamp the two colour thresholds, enable weighting
 * combos, refresh timer labels and DEN defaults, and store the two-decimal setting. Language,
 * display-mode and decimal changes raise bshowRestart. The firmware-update and GlobalRestart paths
 * both end in Restart, which resets the settings through InstrumentSettings.
 */
using CirrusSOM;
using SolvoZo.BLL;
using SolvoZo.Core;
using DynamicServer;
using GUILibrary;
using GUILibraryWPF;
using NovaEvents;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.XPath;
using Betta.ESP100;
using BettaGUI;
using CirrusSMS;
using CirrusTypes;
using CirrusWPF;
using SolvoZo.Betta.Instrument;
using SolvoZo.BoardProduction;
using LinkDiscovery;
using static CirrusMeasurement.MSHeaders;
using Timer = System.Timers.Timer;
using RadRangeBaseValueChangedEventArgs = Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// TALNERIA Settings class.
    /// </summary>
    [DesignTimeVisible(false)]
    public partial class CR100Settings : InstrumentSettings
    {

        /// <summary>
        /// A System.Timers.Timer, so any Elapsed events it raises arrive on a thread-pool thread
        /// rather than the WPF dispatcher thread.
        /// </summary>
        System.Timers.Timer timerAFPExists = new System.Timers.Timer();
        /// <summary>
        /// Starts true and is recomputed only by the two colour-threshold LostFocus handlers. It
        /// becomes true when either threshold text fails Below3Decimal.
        /// </summary>
        bool bSetORB = true;
        /// <summary>
        /// Re-entrancy guard. It is true for the whole constructor and while chk2Decimal_Click
        /// writes the checkbox and the stored setting. chk2Decimal_Click does nothing while the
        /// flag is set.
        /// </summary>
        bool bInitialising = false;
        bool bOrionMicAutoset = false;
        bool bOrionMic = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CR100Settings()
        {
            // Initialisations.
            this.bInitialising = true;

            // The controls already exist from the field initialisers. This call arranges them into
            // tabs and attaches the event handlers, and it runs while bInitialising is still true.
            InitializeComponent();
            InitializeTriggers();

            // The second Ln set starts hidden. Hidden, unlike Collapsed, keeps its layout space,
            // so the page does not reflow when the set is later shown. grpLnSet2 itself is not
            // hidden, only its contents.
            lblLn2DataType.Visibility = Visibility.Hidden;
            cmbLn2DataType.Visibility = Visibility.Hidden;
            lblLn2DataRate.Visibility = Visibility.Hidden;
            cmbLn2DataRate.Visibility = Visibility.Hidden;
            lblLn2TimeWeighting.Visibility = Visibility.Hidden;
            cmbLn2TimeWeighting.Visibility = Visibility.Hidden;
            lblLn2FreqWeighting.Visibility = Visibility.Hidden;
            cmbLn2FreqWeighting.Visibility = Visibility.Hidden;
            grpCustomLns2.Visibility = Visibility.Hidden;
            grdCustmLn2.Visibility = Visibility.Hidden;



            // The second Ln set is only shown where the "\Hard Disk" folder exists.
            if (FileTools.FolderExists("\\Hard Disk"))
            {
                // These are the same ten controls hidden above, made visible again. Any control
                // added to the second Ln set has to be listed in both blocks to follow the folder
                // check.
                lblLn2DataType.Visibility = Visibility.Visible;
                cmbLn2DataType.Visibility = Visibility.Visible;
                lblLn2DataRate.Visibility = Visibility.Visible;
                cmbLn2DataRate.Visibility = Visibility.Visible;
                lblLn2TimeWeighting.Visibility = Visibility.Visible;
                cmbLn2TimeWeighting.Visibility = Visibility.Visible;
                lblLn2FreqWeighting.Visibility = Visibility.Visible;
                cmbLn2FreqWeighting.Visibility = Visibility.Visible;
                grpCustomLns2.Visibility = Visibility.Visible;
                grdCustmLn2.Visibility = Visibility.Visible;
            }




            // End of initialisations.
            this.bInitialising = false;

        }

        // ORION PCC miniature Mic default setting
        private string predefinedDCMult = "51.35";

        /// <summary>
        /// Raised by the language, display-mode and two-decimal handlers. No handler in this class
        /// ever clears it.
        /// </summary>
        bool bshowRestart = false;
        /// <summary>
        /// When true, Restart shows the comms-error dialog instead of resetting, but only if a
        /// popup was requested and InstrumentSettings.RestartConfirmation is also true.
        /// </summary>
        bool bshowCommsError = false;
        bool bXVersion = false;
        /// <summary>
        /// Empty override, so loading a favourite does nothing on this page.
        /// </summary>
        protected override void LoadFavourite()
        {
        }

        /// <summary>
        /// Attached to Loaded in InitializeComponent, but its body is empty.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles instrument settings keypress.
        /// </summary>
        private void InstrumentSettings_KeyUp(object sender, KeyEventArgs e)
        {
            // F5 resets the advanced Ln settings from anywhere on the page, whichever control has
            // focus.
            if (e.Key == Key.F5)
                ResetAdvancedLNs();

            // The up arrow moves to the previous tab and stops at the first one. At index 0 the
            // key is ignored.
            if (e.Key==SpecialKeys.ArrowUp)
            {
                // For example, index 3 (Storage) goes to index 2 (Integrating).
                if (tabSettings.SelectedIndex > 0)
                    tabSettings.SelectedIndex = tabSettings.SelectedIndex - 1;
            }

            // The down arrow moves to the next tab and stops at the last one.
            if (e.Key == SpecialKeys.ArrowDown)
            {
                // With the nine tabs that InitializeComponent adds, index 8 (Remote) is the last,
                // so the key does nothing there.
                if (tabSettings.SelectedIndex < tabSettings.Items.Count - 1)
                    tabSettings.SelectedIndex = tabSettings.SelectedIndex + 1;
            }
        }

        /// <summary>
        /// Called when the page is unloaded.
        /// </summary>
        private void InstrumentSettings_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called when the firmware update button is pressed.
        /// </summary>
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // There are two paths to the same confirmation dialog. The second applies only when
            // the plain flag is off, the X-version flag is on, and the application level is
            // neither X nor Ellazo.
            if (NovaConnection.FirmwareUpdateNeeded)
            {
                // Continues only on an explicit yes. Cancelling leaves every flag untouched, so
                // the next press asks again.
                if (UIMisc.ShowQuestionDialog(Application.Current.MainWindow,
                    Global.FWD_CON_Updateupdated,
                    Global.FWD_COM_Warning,
                    300, // width
                    320) == true)  // height
                {

                    // Set before Restart runs, so the flag is already in place when the settings
                    // are reset.
                    SolvoZo.Core.PCLink.CanIdentifyHardware = true;

                    // Clearing the flag means a later press no longer takes this first branch.
                    NovaConnection.FirmwareUpdateNeeded =false;

                    // The bool result of Restart is discarded, so a restart blocked by a comms
                    // error is not reported back to this handler.
                    Restart(true);
                }

            }
            else
            {
                //When checking latest firmware the first time we may not know this is an X system and not x-certified, do the firmware update anyway
                if (NovaConnection.FirmwareUpdateNeededXversion && (Global.GlobalAppLevel != eAppLevel.eAppLevelX) && (Global.GlobalAppLevel != eAppLevel.eAppLevelEllazo))
                {
                    // Same dialog, sizes and follow-up as the first branch.
                    if (UIMisc.ShowQuestionDialog(Application.Current.MainWindow,
                        Global.FWD_CON_Updateupdated,
                        Global.FWD_COM_Warning,
                        300, // width
                        320) == true)  // height
                    {
                        SolvoZo.Core.PCLink.CanIdentifyHardware = true;

                        // Only FirmwareUpdateNeeded is cleared here. FirmwareUpdateNeededXversion
                        // keeps its value.
                        NovaConnection.FirmwareUpdateNeeded = false;

                        Restart(true);
                    }

                }
            }
        }

        /// <summary>
        /// Called when the user wants to update the instruments clock.
        /// </summary>
        private void btnSetClock_Click(object sender, RoutedEventArgs e)
        {
            // The whole action is delegated to the connection. No page control is refreshed here.
            NovaConnection.StoreCurrentTimeinInstrument();
        }

        /// <summary>
        /// Called when the user changes the display language.
        /// </summary>
        private void cmbLanguage_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // Holds the selected item's text. The cast assumes every item in cmbLanguage is a
            // ComboBoxItem whose Content is a string; other content yields null through the as
            // operator.
            string sz;

            // Check for first time through.
            if (cmbLanguage.SelectedIndex < 0)
                return;

            // Get the new language setting.
            sz = ((ComboBoxItem)cmbLanguage.SelectedItem).Content as string;

            // Save the new language for this workspace.
            Localization.Instance.IntendedLanguage = sz;

            // A restart is flagged only in standard display mode. In advanced mode the intended
            // language is still stored, but bshowRestart is not raised here.
            if ((bool)radDisplayStandard.IsChecked)
                bshowRestart = true;
        }

        /// <summary>
        /// Called when a timer selection is changed.
        /// </summary>
        private void cmbTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the shared Localization instance. Both texts are translated on every call, so
            // they follow the current language.
            Localization local = Localization.Instance;
            // Short text, used when chkTimer is the checked radio button.
            string str1 = local.Translate(Global.DP_RC_TimerShort);
            // Long text, used whenever chkTimer is not checked.
            string str2 = local.Translate(Global.DP_RC_TimerLong);

            // chkTimer, chkRepeatTimer and chkSingleTimer share one grid parent, so WPF groups
            // them and only one can be checked. Picking the repeat or single timer therefore shows
            // the long text.
            lblTimer.Content = (bool)chkTimer.IsChecked ? str1 : str2;
        }

        /// <summary>
        /// Attached to the Checked events of all three timer radio buttons. The label depends only
        /// on chkTimer, not on which button raised the event.
        /// </summary>
        private void chkTimer_Checked(object sender, RoutedEventArgs e)
        {
            Localization local = Localization.Instance;
            string str1 = local.Translate(Global.DP_RC_TimerShort);
            string str2 = local.Translate(Global.DP_RC_TimerLong);

            lblTimer.Content = (bool)chkTimer.IsChecked ? str1 : str2;
        }


        /// <summary>
        /// These six handlers come in identical pairs. Each forwards its sender to UpdateInt4 with
        /// a fixed number: 110 for the pre-trigger pair, 111 for the post-trigger pair, 112 for the
        /// maximum-audio pair.
        /// </summary>
        private void grpCR100SRevC_PreTrigger_Checked(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 110);
        }

        /// <summary>
        /// Duplicate of the handler above, with the same number.
        /// </summary>
        private void grpCR100SRevC_PreTrigger_Checked_1(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 110);
        }

        /// <summary>
        /// Post-trigger pair, number 111.
        /// </summary>
        private void grpCR100SRevC_PostTrigger_Checked(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 111);
        }

        /// <summary>
        /// Duplicate of the handler above.
        /// </summary>
        private void grpCR100SRevC_PostTrigger_Checked_1(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 111);
        }

        /// <summary>
        /// Maximum-audio pair, number 112.
        /// </summary>
        private void grpCR100SRevC_MaxAudio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 112);
        }

        /// <summary>
        /// Duplicate of the handler above.
        /// </summary>
        private void grpCR100SRevC_MaxAudio_Checked_1(object sender, RoutedEventArgs e)
        {
            UpdateInt4(sender, 112);
        }

        /// <summary>
        /// Empty handler, so the moving-average group does nothing when it loses focus.
        /// </summary>
        private void grpMovAvg_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs only for Orion connections, and only while focus is still somewhere inside
        /// grpColours. Moving focus out of the group skips the recalculation, so bSetORB keeps its
        /// previous value.
        /// </summary>
        private void grpColours_IntA_Action1_LostFocus(object sender, RoutedEventArgs e)
        {
            if (NovaConnection.isOrion(false))
            {
                if (UIMisc.IsControlFocusWithin(grpColours))
                    bSetORB = !Below3Decimal(ValidDouble(numAction1.Text)) || !Below3Decimal(ValidDouble(numAction2.Text));
            }
        }

        /// <summary>
        /// Keeps the first colour threshold inside the range for the selected integration type. The
        /// selected index of cmbIntegExcRate is cast straight to eIntegType, so that combo's item
        /// order must match the enum order. A selection of -1 or any unlisted value falls to
        /// default, and the value is then left unclamped.
        /// </summary>
        private void numAction1_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            double dMin = 0.0;
            double dMax = 0.0;
            bool bBadType = false;

            // Find min and max depending on integration type.
            switch ((eIntegType)cmbIntegExcRate.SelectedIndex)
            {
                // Each case sets a range. LAE is 0 to 100, the peak types (LApk, LCpk and their S
                // forms) are 80 to 143, and the eq types (LAeq, LCeq, LZeq) are 0 to 171.
                case eIntegType.eIntegTypeLAE: // LAE
                    dMax = 100.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLApk: // LApk
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLCpk: // LCpk
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLAleq: // LAeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLCeq: // LCeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLZeq: // LZeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLApkS: // LApk-S
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLCpkS: // LCpk-S
                    dMax = 143;
                    dMin = 80.0;
                    break;
                default:
                    // An unknown type means no limits apply, so whatever the user typed stays.
                    bBadType = true;
                    break;
            }

            // Only adjust if we haven't been reset.
            if (!bBadType)
            {
                // Make sure the value is between maximum and minimum.
                try
                {
                    // Worked example for LApk: 150 becomes 143, 50 becomes 80, and 100 is left
                    // alone. Assigning Value raises ValueChanged again, but the new value is
                    // already in range, so the second pass makes no change.
                    if (e.NewValue.Value > 0)
                    {
                        if (e.NewValue.Value > dMax)
                            numAction1.Value = dMax;
                        else if (e.NewValue.Value < dMin)
                            numAction1.Value = dMin;
                    }
                    else
                    {
                        // Zero and negative values become 0. This means 0 is accepted even for
                        // peak types whose minimum is 80: 0 stays 0 rather than being lifted to
                        // 80. A null NewValue makes .Value throw, and the empty catch swallows
                        // that so the control keeps its value.
                        numAction1.Value = 0;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same clamping as numAction1_ValueChanged, applied to the second threshold. Both use
        /// cmbIntegExcRate, so changing the range table means editing both methods.
        /// </summary>
        private void numAction2_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            double dMin = 0.0;
            double dMax = 0.0;
            bool bBadType = false;

            // Any selected index outside the listed enum values, including -1 for no selection,
            // reaches the default case and disables clamping.
            eIntegType intType = (eIntegType)cmbIntegExcRate.SelectedIndex;
            // Find min and max depending on integration type.
            switch (intType)
            {
                case eIntegType.eIntegTypeLAE: // LAE
                    dMax = 100.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLApk: // LApk
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLCpk: // LCpk
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLAleq: // LAeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLCeq: // LCeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLZeq: // LZeq
                    dMax = 171.0;
                    dMin = 0.0;
                    break;
                case eIntegType.eIntegTypeLApkS: // LApk-S
                    dMax = 143;
                    dMin = 80.0;
                    break;
                case eIntegType.eIntegTypeLCpkS: // LCpk-S
                    dMax = 143;
                    dMin = 80.0;
                    break;
                default:
                    bBadType = true;
                    break;
            }

            // Only adjust if we haven't been reset.
            if (!bBadType)
            {
                // Make sure the value is between maximum and minimum.
                try
                {
                    // Same example as the first threshold: for LApk, 150 becomes 143 and 50
                    // becomes 80. Values at or below zero become 0.
                    if (e.NewValue.Value > 0)
                    {
                        if (e.NewValue.Value > dMax)
                            numAction2.Value = dMax;
                        else if (e.NewValue.Value < dMin)
                            numAction2.Value = dMin;
                    }
                    else
                    {
                        // Zero is kept even when it is below dMin.
                        numAction2.Value = 0;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Attached to both Checked and Unchecked of chkAutoBright, but its body is empty.
        /// </summary>
        private void chkAutoBright_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The quick-setting index is cast to eIntegType, so cmbQuickSetting's item order must
            // follow the enum order as well.
            eIntegType intType = (eIntegType)cmbQuickSetting.SelectedIndex;

            // Weighting fields are updated in SetColours(), during which they are logically enabled/disabled, in which case 
            // they need to be updated here.
            switch (intType)
            {
                // The eq and AE types enable both time-weighting and both frequency-weighting
                // combos for user sets A and B.
                case eIntegType.eIntegTypeLAE:
                case eIntegType.eIntegTypeLAleq:
                case eIntegType.eIntegTypeLZeq:
                case eIntegType.eIntegTypeLCeq:
                    cmbIntTWA.InvokeIfRequired(c => c.IsEnabled = true);
                    cmbIntTWB.InvokeIfRequired(c => c.IsEnabled = true);

                    cmbIntFWA.InvokeIfRequired(c => c.IsEnabled = true);
                    cmbIntFWB.InvokeIfRequired(c => c.IsEnabled = true);
                    break;
                // The peak types disable time weighting for A and B but keep frequency weighting
                // enabled. An index matching neither group leaves the four combos as they were.
                case eIntegType.eIntegTypeLApk:
                case eIntegType.eIntegTypeLApkS:
                case eIntegType.eIntegTypeLCpk:
                case eIntegType.eIntegTypeLCpkS:
                    cmbIntTWA.InvokeIfRequired(c => c.IsEnabled = false);
                    cmbIntTWB.InvokeIfRequired(c => c.IsEnabled = false);

                    cmbIntFWA.InvokeIfRequired(c => c.IsEnabled = true);
                    cmbIntFWB.InvokeIfRequired(c => c.IsEnabled = true);
                    break;
            }

            // Runs for every selection, including ones that matched neither case group.
            CheckIntQuickMatches();

        }


        /// <summary>
        /// Same rule as the Action1 handler. Both thresholds are re-read whichever one lost focus,
        /// so bSetORB always reflects the pair.
        /// </summary>
        private void grpColours_IntA_Action2_LostFocus(object sender, RoutedEventArgs e)
        {
            if (NovaConnection.isOrion(false))
            {
                if (UIMisc.IsControlFocusWithin(grpColours))
                    bSetORB = !Below3Decimal(ValidDouble(numAction1.Text)) || !Below3Decimal(ValidDouble(numAction2.Text));
            }
        }

        /// <summary>
        /// Reinitialises the integrating, storage and timer sections, then rewrites the four DEN
        /// texts. Switching grids clears them, so they have to be restored here.
        /// </summary>
        private void grpNovaDisplayMode_Checked(object sender, RoutedEventArgs e)
        {
            // The three Init calls run before the DEN texts are written. Any DEN values they set
            // are therefore overwritten by the defaults below.
            this.InitIntegrating();
            this.InitStorage();
            this.InitTimer();

            // Restore values - they are lost when showing a different grid
            this.txtTimerDEN1.Text = NovaConnection.IsBinaural(false) ? "0.0" : "65.0";
            // Binaural instruments get "0.0" in all four boxes. Otherwise DEN1 is "65.0", and DEN2
            // is "47.5" when Is02dBSteps() is true or "43.7" when it is false.
            this.txtTimerDEN2.Text = NovaConnection.IsBinaural(false) ? "0.0" : (NovaConnection.Is02dBSteps() ? "47.5" : "43.7");
            // DEN3 follows the same rule: "58.2" or "54.6".
            this.txtTimerDEN3.Text = NovaConnection.IsBinaural(false) ? "0.0" : (NovaConnection.Is02dBSteps() ? "58.2" : "54.6");
            // DEN4 follows the same rule: "63.7" or "60.0".
            this.txtTimerDEN4.Text = NovaConnection.IsBinaural(false) ? "0.0" : (NovaConnection.Is02dBSteps() ? "63.7" : "60.0");

            // This is the inverse of the language handler. Here the restart flag is raised when
            // standard display is not checked.
            if (!(bool)radDisplayStandard.IsChecked)
                bshowRestart = true;
        }

        /// <summary>
        /// Called when the 2 decimal places option is changed.
        /// </summary>
        private void chk2Decimal_Click(object sender, RoutedEventArgs e)
        {
            // Captures the state the user just clicked to. It is only used to detect an attempt to
            // switch two decimals on.
            bool bStart = (bool)this.chk2Decimal.IsChecked;

            // Skipped while the constructor runs, and while this same method is writing the
            // checkbox, so a nested call cannot loop.
            if (!this.bInitialising)
            {
                // Only switching on is checked. Switching off is always accepted.
                if (bStart)
                {
                    // Instruments that report isInteger(true) cannot use two decimals. For
                    // example, ticking the box on such an instrument unticks it again, and the
                    // stored setting becomes false.
                    if (NovaConnection.isInteger(true))
                    {
                        // Forces the box back off. The stored value written below then follows
                        // this corrected state.
                        this.chk2Decimal.IsChecked = false;
                    }
                }

                // Set the control, without calling this function again.
                this.bInitialising = true;
                ((CheckBox)(this.chk2Decimal)).IsChecked = (bool)this.chk2Decimal.IsChecked;

                // Set the new stored application setting and refresh notes etc.
                GUILibraryWPF.RegistrySettingsNUSys.TwoDecimalPlaces = (bool)this.chk2Decimal.IsChecked;
                // Raised on every pass, even when the value was forced back and nothing actually
                // changed.
                bshowRestart = true;

                // The guard is lowered only after the stored setting has been written.
                this.bInitialising = false;
            }
        }

        /// <summary>
        /// Standard display rebuilds the same three sections as the display-mode handler. It does
        /// not restore the DEN texts.
        /// </summary>
        private void radDisplayStandard_Checked(object sender, RoutedEventArgs e)
        {
            // These calls run in the same order as in grpNovaDisplayMode_Checked: integrating,
            // then storage, then timer.
            this.InitIntegrating();
            this.InitStorage();
            this.InitTimer();

            // Requests a restart only when the advanced radio button and two decimals are both
            // checked at the moment this runs.
            if ((bool)this.radDisplayAdvanced.IsChecked && (bool)this.chk2Decimal.IsChecked)
                bshowRestart = true;

        }

        /// <summary>
        /// Called when the low level sound option is changed.
        /// </summary>
        private void chkTone_Click(object sender, RoutedEventArgs e)
        {
            // Click and Checked both call SetTone, so it can run twice for a single user click.
            SetTone();
        }

        private void chkTone_Checked(object sender, RoutedEventArgs e)
        {
            // Same call as the Click handler.
            SetTone();
        }


        /// <summary>
        /// Empty handler.
        /// </summary>
        private void labelCIC_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Empty handler.
        /// </summary>
        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Triggered when any setting is changed.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e)
        {
        }

      
 

        /// <summary>
        /// Result callback for a restart prompt. Only OK triggers Restart with the popup allowed;
        /// any other result does nothing.
        /// </summary>
        private void GlobalRestart(object sender, ResultEventArgs e)
        {
            if (e.Result == MessageBoxResult.OK)
            {
                // Uses the same popup-enabled restart as the firmware-update path.
                Restart(true);
            }

        }

        /// <summary>
        /// Starts false and is passed to InstrumentSettings.ResetSettingsRestart on every
        /// successful restart.
        /// </summary>
        private bool bXConnection = false;

        /// <summary>
        /// Restarts TALNERIA
        /// </summary>
        private bool Restart(bool bshowPopup)
        {
            // True means the settings were reset. False means the comms-error dialog was shown
            // instead. Callers in this class ignore the result.
            bool bSuccess;

            // Settings will be saved by virtue of the fact that changes happen when settings are made.

            if (this.bshowCommsError && bshowPopup && InstrumentSettings.RestartConfirmation)
            {
                Localization local = Localization.Instance;
                // The error text is formatted with the connected instrument's name.
                UIMisc.ShowDialog(local.TranslateFormat(Global.DIA_COM_CommsError_12, Misc.GetConnectedInstrument()),
                    Global.DIA_COM_Error, 300, 150);
                // Both branches hide the mask and re-enable OK, so the page is usable again
                // whichever outcome occurs.
                this.HideMask();
                // Re-enables OK after the error dialog, in the failure branch.
                this.btnOK.IsEnabled = true;
                bSuccess = false;
            }
            else
            {
                // Do Restart.
                this.HideMask();
                // Re-enables OK before the reset, in the success branch.
                this.btnOK.IsEnabled = true;
                // Nothing is saved here. Settings are assumed to be stored as each change is made,
                // so only the reset is requested.
                InstrumentSettings.ResetSettingsRestart(this.bXConnection);
                // Reported as success before the page choice below.
                bSuccess = true;

                // Show the appropriate page
                if (NovaConnection.InstrumentID == 0)
                {
                    // When InstrumentID is 0 and the application can use ESPN, Tag must hold a
                    // BettaDetailsEngineer. Any other object makes the cast throw, and a null Tag
                    // makes the call throw.
                    if (NovaApplication.CanUseESPN)
                        ((BettaDetailsEngineer)this.Tag).ShowOrionWarning();

                }
            }

            // False only in the comms-error branch above.
            return bSuccess;
        }

        /// <summary>
        /// Empty override, so silence-period changes are ignored on this page.
        /// </summary>
        protected override void OnSilencePeriodChanged(SilencePeriod silencePeriod)
        {
        }

        #region csvLoad

        /// <summary>
        /// Reports success for any input, including null or empty text, without reading it.
        /// </summary>
        protected override bool loadSettings(string csv)
        {
            return true;
        }

        #endregion csvLoad


        /// <summary>
        /// Displays the calibration level in the users preferred unit
        /// </summary>
        void ShowCals()
        {
            // The calibration level shown is always the TALNERIA default from the connection, not a
            // value read back here.
            numCalLevel.Value = NovaConnection.DefaultCalLevelTALNERIA;
        }

        /// <summary>
        /// Overrides save for TALNERIA specific operations.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InstrumentSettings_SaveConfirmed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the DC sensitivity text from the slider value. The result is stored in
        /// predefinedDCMult, replacing its initial "51.35".
        /// </summary>
        private void sldDCMult_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The current culture's decimal separator is converted to a char. Convert.ToChar
            // throws a FormatException unless the string is exactly one character long.
            char csep = System.Convert.ToChar(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            Localization local = Localization.Instance;
            string szText;

            {
                // Uses the default ToString, so the number carries the current culture's own
                // separator.
                szText = sldDCMult.Value.ToString();
                // The displayed text is the number, then the separator character, then the
                // translated sensitivity text formatted with the slider value.
                this.txtDCMult.Text = szText + csep + local.TranslateFormat(Global.DP_CO_OrionDC_Sensitivity, input => input = sldDCMult.Value.ToString());
                // Stores the whole displayed string, not just the number, so readers of
                // predefinedDCMult get the combined text.
                predefinedDCMult = this.txtDCMult.Text;
            }

        }

        /// <summary>
        /// Parsing happens when the box loses focus, so typed text is not parsed until then.
        /// </summary>
        private void txtDCMult_LostFocus(object sender, RoutedEventArgs e)
        {
            txtDCMult_Parse();
        }

        /// <summary>
        /// Return parses immediately instead of waiting for focus loss.
        /// </summary>
        private void txtDCMult_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == SpecialKeys.Return)
            {
                // this_MouseDown runs with null sender and arguments before parsing, so it must
                // not depend on either.
                this.this_MouseDown(null, null);
                // Parses after this_MouseDown has run.
                txtDCMult_Parse();
            }
        }

        /// <summary>
        /// Attached to sldPartition. The slider value is treated as the audio share out of 100, and
        /// the time history gets the remainder.
        /// </summary>
        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // When called on the dispatcher thread, Dispatcher.Invoke runs the action inline and
            // synchronously.
            this.Dispatcher.Invoke(new Action(() =>
                {
                    // For example, a slider value of 30 asks getDuration(30, 100) for the audio
                    // label.
                    lblAudioDuration.Text = altAudioDuration.getDuration(sldPartition.Value, 100).ToString();
                    // With the same value, time history asks getDuration(70, 100).
                    lblTimeHistoryDuration.Text = altTimeHistoryDuration.getDuration(100 - sldPartition.Value, 100).ToString();
                }));
        }

        /// <summary>
        /// Does nothing without a connection. Otherwise it asks for confirmation before formatting
        /// the partition.
        /// </summary>
        private void btnConfirmPartition_Click(object sender, RoutedEventArgs e)
        {
            if (NovaConnection != null)
            {
                Localization local = Localization.Instance;
                string szFullText;

                // The message is formatted with the connected instrument's name.
                szFullText = local.TranslateFormat(Global.DIA_FOR_ConfirmFormatFew2, Misc.GetConnectedInstrument());

                // The question is the formatted text unchanged.
                string szMsg =

                    szFullText;

                // Here the title is translated with Translate. The dialog is 380 by 180.
                if (UIMisc.ShowQuestionDialog(this, szMsg, local.Translate(Global.DOL_COM_Warning), 380, 180) == true)
                {
                    // The slider is read only after confirmation, so the value sent is whatever it
                    // shows at that moment.
                    double dVal = sldPartition.Value;
                    // The partition value goes straight to the connection, with no rounding here.
                    NovaConnection.ConfirmFormatTALNERIA(dVal);
                }
            }
        }

        /// <summary>
        /// The page passes itself to the wizard.
        /// </summary>
        private void btnAFPLibrary_Click(object sender, RoutedEventArgs e)
        {
            LoadPopupWizard(this);
        }

        /// <summary>
        /// Handles a cloud connection result. Nothing happens when Cloud is null.
        /// </summary>
        void cloud_Connected(object sender, ServerInfo serverInfo, eConnectionState state)
        {
            // Any state other than eUnknownServer goes straight to the remote page.
            if (NovaConnection.Cloud != null)
            {
                if (state == eConnectionState.eUnknownServer)
                {
                    // The message is built with string.Format: the server name fills the first two
                    // placeholders and the application name the third.
                    if (UIMisc.ShowQuestionDialog(System.Windows.Application.Current.MainWindow,
                    string.Format(Global.DET_MON_TALNERIA_CloudUnsafe, serverInfo.Name, serverInfo.Name, Global.GlobalApplicationName),
                        Global.DIA_BAK_Title,
                        300, // width
                        460) == true)
                    {
                        // The certificate is trusted first, and only then is RemoteURL opened.
                        NovaConnection.Cloud.TrustCertificate(serverInfo);
                        NovaConnection.Cloud.GoToPage(NovaConnection.RemoteURL);
                    }
                    else
                    {
                        // Declining stops the cloud client, and no page is opened.
                        NovaConnection.Cloud.StopClient();
                    }
                }
                else
                {
                    // Known or other states open RemoteURL directly, without any prompt.
                    NovaConnection.Cloud.GoToPage(NovaConnection.RemoteURL);
                }
            }
        }

        #region Layout

        // Page layout.
        internal TabControl tabSettings = new TabControl();

        // Information tab.
        internal TabItem tabInformation = new TabItem();
        /// <summary>
        /// Each tab header is this image beside its caption TextBlock, built by SetTabHeader.
        /// </summary>
        internal Image imgInformation = new Image();
        internal TextBlock lblInformation = new TextBlock();
        internal Image image1 = new Image();
        internal Label label1 = new Label();
        internal TextBlock txtSerial = new TextBlock();
        internal Label label2 = new Label();
        internal TextBlock txtType = new TextBlock();
        internal Label label6 = new Label();
        internal TextBlock txtFirmware = new TextBlock();
        /// <summary>
        /// Its content is imgUpdate, and Click goes to btnUpdate_Click.
        /// </summary>
        internal Button btnUpdate = new Button();
        internal Image imgUpdate = new Image();
        internal Border bdrColour = new Border();
        internal Label label3 = new Label();
        internal TextBlock txtTime = new TextBlock();
        /// <summary>
        /// Sits with label3 and txtTime inside bdrColour.
        /// </summary>
        internal Button btnSetClock = new Button();
        internal Image imgSetClock = new Image();
        internal Label label5 = new Label();
        internal TextBlock txtLastCal = new TextBlock();
        internal Label lblCust = new Label();
        internal TextBox txtCustomerDetails = new TextBox();

        // Interface tab.
        internal TabItem tabInterface = new TabItem();
        internal Image imgInterface = new Image();
        internal TextBlock lblInterface = new TextBlock();
        internal GroupBox grpRegional = new GroupBox();
        internal Label lblLang = new Label();
        /// <summary>
        /// Items must be ComboBoxItems with string content, because cmbLanguage_SelectionChanged_1
        /// casts them that way.
        /// </summary>
        internal ComboBox cmbLanguage = new ComboBox();
        internal TextBlock lblChangeAfterRestart = new TextBlock();
        internal Label lblDateTime = new Label();
        internal ComboBox cmbDateFormat = new ComboBox();
        internal ComboBox cmbTimeFormat = new ComboBox();
        internal GroupBox grpScreen = new GroupBox();
        internal Label lblDim = new Label();
        internal ComboBox cmbDimTime = new ComboBox();
        internal Label lblScreenSaver = new Label();
        internal ComboBox cmbScreenSaver = new ComboBox();
        internal Slider sldBrightness = new Slider();
        internal Label lblBright = new Label();
        internal CheckBox chkAutoBright = new CheckBox();
        internal GroupBox grpColours = new GroupBox();
        /// <summary>
        /// Clamped by numAction1_ValueChanged to the range for cmbIntegExcRate's type.
        /// </summary>
        internal Telerik.Windows.Controls.RadNumericUpDown numAction1 = new Telerik.Windows.Controls.RadNumericUpDown();
        /// <summary>
        /// Clamped in the same way by numAction2_ValueChanged.
        /// </summary>
        internal Telerik.Windows.Controls.RadNumericUpDown numAction2 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblRed = new Label();
        internal Label lblYellow = new Label();
        internal GroupBox grpNovaDisplayMode = new GroupBox();
        /// <summary>
        /// Shares its parent panel with radDisplayAdvanced, so WPF groups the two radio buttons and
        /// only one can be checked.
        /// </summary>
        internal RadioButton radDisplayStandard = new RadioButton();
        internal RadioButton radDisplayAdvanced = new RadioButton();
        internal Grid gridVoiceTag = new Grid();
        internal Label lblVtag = new Label();
        internal CheckBox chkVoiceTag = new CheckBox();
        internal Grid grid2Decimal = new Grid();
        internal Label lbl2Decimal = new Label();
        /// <summary>
        /// Two-decimal switch handled by chk2Decimal_Click under the bInitialising guard.
        /// </summary>
        internal CheckBox chk2Decimal = new CheckBox();
        internal GroupBox gridPause = new GroupBox();
        internal Label lblPause = new Label();
        internal CheckBox chkPause = new CheckBox();
        internal Label lblBackErase = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numBackErase = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Grid grdPauseSingleTimer = new Grid();
        internal Label lblApplyToSingleTimer = new Label();
        internal CheckBox chkPauseSingleTimer = new CheckBox();

        // Integrating tab.
        internal TabItem tabIntegrating = new TabItem();
        internal Image imgIntegrating = new Image();
        internal TextBlock lblIntegrating = new TextBlock();
        internal Label lblquick = new Label();
        /// <summary>
        /// Its selected index is cast to eIntegType, so the item order must follow the enum.
        /// </summary>
        internal ComboBox cmbQuickSetting = new ComboBox();
        internal GroupBox grpInteg = new GroupBox();
        internal Label lblIntegName = new Label();
        internal TextBox txtIntegName = new TextBox();
        internal Label lblIntegExcRate = new Label();
        /// <summary>
        /// Both threshold handlers cast this combo's index to eIntegType to pick the clamp range,
        /// so the item order must follow the enum.
        /// </summary>
        internal ComboBox cmbIntegExcRate = new ComboBox();
        internal Label lblIntegTW = new Label();
        internal ComboBox cmbIntegTW = new ComboBox();
        internal Label lblIntegFW = new Label();
        internal ComboBox cmbIntegFW = new ComboBox();
        internal Label lblIntegTr = new Label();
        internal TextBox txtIntegTr = new TextBox();
        internal Label lblIntegCT = new Label();
        internal TextBox txtIntegCT = new TextBox();
        internal Label lblIntegCL = new Label();
        internal TextBox txtIntegCL = new TextBox();
        internal GroupBox grpUserA = new GroupBox();
        internal Label lblName = new Label();
        internal TextBox txtIntNameA = new TextBox();
        internal Label lbler = new Label();
        internal ComboBox cmbIntExchangeA = new ComboBox();
        internal Label lbltw = new Label();
        /// <summary>
        /// Enabled or disabled together with cmbIntTWB by the quick-setting handler.
        /// </summary>
        internal ComboBox cmbIntTWA = new ComboBox();
        internal Label lblfw = new Label();
        internal ComboBox cmbIntFWA = new ComboBox();
        internal Label lblt = new Label();
        internal TextBox txtIntThresholdA = new TextBox();
        internal Label lblct = new Label();
        internal TextBox txtIntCritTimeA = new TextBox();
        internal Label lblcl = new Label();
        internal TextBox txtIntCritLevelA = new TextBox();
        internal GroupBox grpUserB = new GroupBox();
        internal Label lblnameb = new Label();
        internal TextBox txtIntNameB = new TextBox();
        internal Label lblerb = new Label();
        internal ComboBox cmbIntExchangeB = new ComboBox();
        internal Label lbltwb = new Label();
        internal ComboBox cmbIntTWB = new ComboBox();
        internal Label lblfwb = new Label();
        internal ComboBox cmbIntFWB = new ComboBox();
        internal Label lbltb = new Label();
        internal TextBox txtIntThresholdB = new TextBox();
        internal Label lblctb = new Label();
        internal TextBox txtIntCritTimeB = new TextBox();
        internal Label lblclb = new Label();
        internal TextBox txtIntCritLevelB = new TextBox();
        internal GroupBox grpMovAvg = new GroupBox();
        internal Label lblMovAvgPeriod1 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numMovAvgPeriod1 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblMovAvgPeriod2 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numMovAvgPeriod2 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Grid grdMovAvgFW = new Grid();
        internal Label lblMovAvgFW = new Label();
        internal ComboBox cmbMovAvgFW = new ComboBox();

        // Storage tab.
        internal TabItem tabStorage = new TabItem();
        internal Image imgStorage = new Image();
        internal TextBlock lblStorage = new TextBlock();
        internal Label lbltimehistrate = new Label();
        internal ComboBox cmbTimeHistRate = new ComboBox();
        internal Grid gridTimer = new Grid();
        internal Label lblTimer = new Label();
        /// <summary>
        /// These three radio buttons share gridTimer, so WPF groups them, and all three raise
        /// chkTimer_Checked.
        /// </summary>
        internal RadioButton chkTimer = new RadioButton();
        internal RadioButton chkRepeatTimer = new RadioButton();
        internal RadioButton chkSingleTimer = new RadioButton();
        internal ComboBox cmbTimer = new ComboBox();
        internal GroupBox grpCustomTimer = new GroupBox();
        internal Grid grdTimerCustom = new Grid();
        internal Label lblTimerCustom = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numTimerCustom = new Telerik.Windows.Controls.RadNumericUpDown();
        internal ComboBox cmbTimerCustom = new ComboBox();
        internal Grid grdSingleTimerCustom = new Grid();
        internal Label lblSingleTimerCustom = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numSingleTimerCustom = new Telerik.Windows.Controls.RadNumericUpDown();
        internal ComboBox cmbSingleTimerCustom = new ComboBox();
        internal GroupBox grpDENTimer = new GroupBox();
        internal Label lblTimerDEN1 = new Label();
        /// <summary>
        /// The four DEN boxes are rewritten by grpNovaDisplayMode_Checked.
        /// </summary>
        internal TextBox txtTimerDEN1 = new TextBox();
        internal Label lblTimerDEN2 = new Label();
        internal TextBox txtTimerDEN2 = new TextBox();
        internal Label lblTimerDEN3 = new Label();
        internal TextBox txtTimerDEN3 = new TextBox();
        internal Label lblTimerDEN4 = new Label();
        internal TextBox txtTimerDEN4 = new TextBox();
        internal Button btnFormat = new Button();

        // Audio tab.
        internal TabItem tabAudio = new TabItem();
        internal Image imgAudio = new Image();
        internal TextBlock lblAudiotab = new TextBlock();
        internal Grid grdAudioQuality = new Grid();
        internal Label lblAudioQuality = new Label();
        internal ComboBox cmbAudioQuality = new ComboBox();
        internal Label lblMaxAudio2 = new Label();
        internal ComboBox cmbMaxAudioOptimus = new ComboBox();
        internal CheckBox chkTriggerExternal = new CheckBox();
        internal Grid gridTriggers = new Grid();
        internal Button btnAFPLibrary = new Button();
        internal GroupBox grpTriggers = new GroupBox();
        internal ItemsControl lstTriggers = new ItemsControl();

        // Ln tab.
        internal TabItem tabLn = new TabItem();
        internal Image imgLn = new Image();
        internal TextBlock lblLn = new TextBlock();
        internal GroupBox grpLnSet1 = new GroupBox();
        internal Label lblLnDataType = new Label();
        internal ComboBox cmbLnDataType = new ComboBox();
        internal Label lblLnDataRate = new Label();
        internal ComboBox cmbLnDataRate = new ComboBox();
        internal Label lblLnTimeWeight = new Label();
        internal ComboBox cmbLnTimeWeighting = new ComboBox();
        internal Label lblLnFreqWeight = new Label();
        internal ComboBox cmbLnFreqWeighting = new ComboBox();
        internal GroupBox grpCustomLns = new GroupBox();
        /// <summary>
        /// Shares grdCustmLn1_AddingNewDataItem with grdCustmLn2 but has its own CellEditEnded
        /// handler.
        /// </summary>
        internal Telerik.Windows.Controls.RadGridView grdCustmLn1 = new Telerik.Windows.Controls.RadGridView();
        internal Telerik.Windows.Controls.GridViewDataColumn LnValue = new Telerik.Windows.Controls.GridViewDataColumn();
        internal Telerik.Windows.Controls.GridViewDataColumn lnRemove1 = new Telerik.Windows.Controls.GridViewDataColumn();
        internal GroupBox grpLnSet2 = new GroupBox();
        /// <summary>
        /// The second-set controls are hidden unless the "\Hard Disk" folder exists.
        /// </summary>
        internal Label lblLn2DataType = new Label();
        internal ComboBox cmbLn2DataType = new ComboBox();
        internal Label lblLn2DataRate = new Label();
        internal ComboBox cmbLn2DataRate = new ComboBox();
        internal Label lblLn2TimeWeighting = new Label();
        internal ComboBox cmbLn2TimeWeighting = new ComboBox();
        internal Label lblLn2FreqWeighting = new Label();
        internal ComboBox cmbLn2FreqWeighting = new ComboBox();
        internal GroupBox grpCustomLns2 = new GroupBox();
        /// <summary>
        /// Gets three columns where grdCustmLn1 gets two: LnName2 comes first.
        /// </summary>
        internal Telerik.Windows.Controls.RadGridView grdCustmLn2 = new Telerik.Windows.Controls.RadGridView();
        internal Telerik.Windows.Controls.GridViewDataColumn LnName2 = new Telerik.Windows.Controls.GridViewDataColumn();
        internal Telerik.Windows.Controls.GridViewDataColumn LnValue2 = new Telerik.Windows.Controls.GridViewDataColumn();
        internal Telerik.Windows.Controls.GridViewDataColumn lnRemove2 = new Telerik.Windows.Controls.GridViewDataColumn();

        // Noise nuisance tab.
        internal TabItem tabNN = new TabItem();
        internal Image imgNN = new Image();
        internal TextBlock lblNN = new TextBlock();
        internal Label lblTrojanHelp = new Label();
        internal Label lblPreTrigger = new Label();
        internal ComboBox cmbPreTrigger = new ComboBox();
        internal Label lblPostTrigger = new Label();
        internal ComboBox cmbPostTrigger = new ComboBox();
        internal Label lblMaxAudio = new Label();
        internal ComboBox cmbMaxAudioTrojan = new ComboBox();
        internal Grid gridTimerNN = new Grid();
        internal Label lblTimerNN = new Label();
        /// <summary>
        /// These three radio buttons share gridTimerNN, so they form one group, separate from the
        /// storage-tab timers.
        /// </summary>
        internal RadioButton chkTimerNN = new RadioButton();
        internal RadioButton chkRepeatTimerNN = new RadioButton();
        internal RadioButton chkSingleTimerNN = new RadioButton();
        internal ComboBox cmbTimerNN = new ComboBox();
        internal GroupBox grpCustomTimerNN = new GroupBox();
        internal Grid grdTimerCustomNN = new Grid();
        internal Label lblTimerCustomNN = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numTimerCustomNN = new Telerik.Windows.Controls.RadNumericUpDown();
        internal ComboBox cmbTimerCustomNN = new ComboBox();
        internal Grid grdSingleTimerCustomNN = new Grid();
        internal Label lblSingleTimerCustomNN = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numSingleTimerCustomNN = new Telerik.Windows.Controls.RadNumericUpDown();
        internal ComboBox cmbSingleTimerCustomNN = new ComboBox();
        internal GroupBox grpDENTimerNN = new GroupBox();
        internal Label lblTimerDEN1NN = new Label();
        internal TextBox txtTimerDEN1NN = new TextBox();
        internal Label lblTimerDEN2NN = new Label();
        internal TextBox txtTimerDEN2NN = new TextBox();
        internal Label lblTimerDEN3NN = new Label();
        internal TextBox txtTimerDEN3NN = new TextBox();
        internal Label lblTimerDEN4NN = new Label();
        internal TextBox txtTimerDEN4NN = new TextBox();

        // Advanced tab.
        internal TabItem tabAdvanced = new TabItem();
        internal Image imgAdvanced = new Image();
        internal TextBlock lblAdvanced = new TextBlock();
        internal GroupBox grpKit = new GroupBox();
        internal Button btnKit = new Button();
        internal MenuItem mnuKitNone = new MenuItem();
        internal Image imgKitNone = new Image();
        internal TextBlock lblKitNone1 = new TextBlock();
        internal TextBlock lblKitNone2 = new TextBlock();
        internal MenuItem mnuKitNoMod = new MenuItem();
        internal Image imgKitNoMod = new Image();
        internal TextBlock lblKitNoMod1 = new TextBlock();
        internal TextBlock lblKitNoMod2 = new TextBlock();
        internal MenuItem mnuKitNoMod_NiMH = new MenuItem();
        internal Image imgKitNoMod_NiMH = new Image();
        internal TextBlock lblKitNoMod_NiMH1 = new TextBlock();
        internal TextBlock lblKitNoMod_NiMH2 = new TextBlock();
        internal MenuItem mnuKitNoMod_LiPo = new MenuItem();
        internal Image imgKitNoMod_LiPo = new Image();
        internal TextBlock lblKitNoMod_LiPo1 = new TextBlock();
        internal TextBlock lblKitNoMod_LiPo2 = new TextBlock();
        internal MenuItem mnuKitNoMod_Lead = new MenuItem();
        internal Image imgKitNoMod_Lead = new Image();
        internal TextBlock lblKitNoMod_Lead1 = new TextBlock();
        internal TextBlock lblKitNoMod_Lead2 = new TextBlock();
        internal MenuItem mnuKitMod = new MenuItem();
        internal Image imgKitMod = new Image();
        internal TextBlock lblKitMod1 = new TextBlock();
        internal TextBlock lblKitMod2 = new TextBlock();
        internal MenuItem mnuKitMod_NiMH = new MenuItem();
        internal Image imgKitMod_NiMH = new Image();
        internal TextBlock lblKitMod_NiMH1 = new TextBlock();
        internal TextBlock lblKitMod_NiMH2 = new TextBlock();
        internal MenuItem mnuKitMod_LiPo = new MenuItem();
        internal Image imgKitMod_LiPo = new Image();
        internal TextBlock lblKitMod_LiPo1 = new TextBlock();
        internal TextBlock lblKitMod_LiPo2 = new TextBlock();
        internal MenuItem mnuKitMod_Lead = new MenuItem();
        internal Image imgKitMod_Lead = new Image();
        internal TextBlock lblKitMod_Lead1 = new TextBlock();
        internal TextBlock lblKitMod_Lead2 = new TextBlock();
        internal CheckBox chkDiagMode = new CheckBox();
        internal GroupBox grpCalibration = new GroupBox();
        /// <summary>
        /// Set by ShowCals from the connection's default calibration level.
        /// </summary>
        internal Telerik.Windows.Controls.RadNumericUpDown numCalLevel = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblCalLevel = new Label();
        internal GroupBox grpTone = new GroupBox();
        internal Label lblShowTone = new Label();
        internal CheckBox chkShowTone = new CheckBox();
        internal ComboBox cmbDetectionType = new ComboBox();
        internal Label lblDetectionType = new Label();
        internal Label lblToneTr1 = new Label();
        internal Label label23 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numToneT1 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblToneTr2 = new Label();
        internal Label label24 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numToneT2 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblToneTr3 = new Label();
        internal Label label25 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numToneT3 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblToneTr4 = new Label();
        internal Label label26 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numToneT4 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal Label lblToneTr5 = new Label();
        internal Label label27 = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numToneT5 = new Telerik.Windows.Controls.RadNumericUpDown();
        internal GroupBox grpWindFarm = new GroupBox();
        internal Label lblAutoAudio = new Label();
        internal CheckBox chkAutoAudio = new CheckBox();
        internal Label lblAutoAudioDuration = new Label();
        internal Telerik.Windows.Controls.RadNumericUpDown numAutoAudioDuration = new Telerik.Windows.Controls.RadNumericUpDown();
        internal GroupBox grpSerialPorts = new GroupBox();
        internal Label lblPort0 = new Label();
        internal ComboBox cmbCom0 = new ComboBox();
        internal Label lblPort1 = new Label();
        internal ComboBox cmbCom1 = new ComboBox();
        internal GroupBox grpBattery = new GroupBox();
        internal ComboBox cmbBatteryType = new ComboBox();
        internal Label lblBatteryType = new Label();
        internal Button btnInternalAlkaline = new Button();
        internal Button btnInternalLithium = new Button();
        internal GroupBox grpACOut = new GroupBox();
        internal CheckBox chkACOut = new CheckBox();
        internal CheckBox chkPlus20 = new CheckBox();
        internal RadioButton radACLow = new RadioButton();
        internal RadioButton radACHigh = new RadioButton();
        internal GroupBox grpDCOut = new GroupBox();
        internal ComboBox cmbDCType = new ComboBox();
        /// <summary>
        /// Each value change rewrites txtDCMult and predefinedDCMult.
        /// </summary>
        internal Slider sldDCMult = new Slider();
        internal Label label11 = new Label();
        internal Label lblVdBCorrection = new Label();
        /// <summary>
        /// Parsed on focus loss and on Return.
        /// </summary>
        internal TextBox txtDCMult = new TextBox();
        internal Label label22 = new Label();
        internal GroupBox grpPartition = new GroupBox();
        /// <summary>
        /// Its value is the audio share out of 100, and it drives both duration labels.
        /// </summary>
        internal Slider sldPartition = new Slider();
        internal TextBlock lblAudio = new TextBlock();
        internal TextBlock lblTimeHistory = new TextBlock();
        internal TextBlock lblAudioPartition = new TextBlock();
        internal TextBlock lblTimeHistoryPartition = new TextBlock();
        internal TextBlock lblAudioDuration = new TextBlock();
        internal TextBlock lblTimeHistoryDuration = new TextBlock();
        internal TextBlock lblPartitionInfo = new TextBlock();
        internal TextBlock lblPartitionFormat = new TextBlock();
        internal Button btnConfirmPartition = new Button();

        // Remote tab.
        internal TabItem tabRemote = new TabItem();
        internal Image imgRemote = new Image();
        internal TextBlock lblRemote = new TextBlock();
        internal GroupBox grpCloud = new GroupBox();
        internal Label lblCloudType = new Label();
        internal RadioButton radDirect = new RadioButton();
        internal RadioButton radCloud = new RadioButton();
        internal Grid grdCloudServer = new Grid();
        internal Label lblDynamic = new Label();
        internal TextBox txtDynamicServer = new TextBox();
        internal Grid grdSmsNumbers = new Grid();
        internal Label lblSMS = new Label();
        internal Label lblExampleSMSNumber = new Label();
        internal TextBox txtSMS = new TextBox();
        internal TextBox txtSMS2 = new TextBox();
        internal TextBox txtSMS3 = new TextBox();
        internal Button btnSms1 = new Button();
        internal Button btnSms2 = new Button();
        /// <summary>
        /// Click goes to bulletLinkControl1_Click.
        /// </summary>
        internal SolvoZo.GUILibrary.BulletLinkControl blcGotoCloud = new SolvoZo.GUILibrary.BulletLinkControl();
        internal GroupBox grpModemAdvanced = new GroupBox();
        internal TextBox txtAPN = new TextBox();
        internal Label lblAPN = new Label();
        internal TextBox txtAPNUser = new TextBox();
        internal Label lblAPNUser = new Label();
        internal TextBox txtAPNPassword = new TextBox();
        internal Label lblAPNPassword = new Label();
        internal Grid grdFirewall = new Grid();
        internal TextBox txtFirewallIP = new TextBox();
        internal Label lblFirewallIP = new Label();
        internal TextBox txtFirewallNetMask = new TextBox();
        internal Label lblFirewallNetmask = new Label();

        // Button bar.
        internal Button btnCancel = new Button();
        internal Button btnLoad = new Button();
        internal Button btnSave = new Button();
        internal Button btnBackup = new Button();
        internal MenuItem mnuBackup = new MenuItem();
        internal MenuItem mnuRestore = new MenuItem();
        internal Separator mnuSepCloud = new Separator();
        internal MenuItem mnuRestoreCloud = new MenuItem();
        /// <summary>
        /// Placed last in the button bar, after btnBackup.
        /// </summary>
        internal TextBlock txtBackup = new TextBlock();

        /// <summary>
        /// Builds the page layout and connects the control events.
        /// </summary>
        private void InitializeComponent()
        {
            // Page events.
            this.Loaded += UserControl_Loaded;
            this.Unloaded += InstrumentSettings_Unloaded;
            this.KeyUp += InstrumentSettings_KeyUp;

            // Information tab.
            SetTabHeader(tabInformation, imgInformation, lblInformation);
            btnUpdate.Content = imgUpdate;
            btnUpdate.Click += btnUpdate_Click;
            btnSetClock.Content = imgSetClock;
            btnSetClock.Click += btnSetClock_Click;
            bdrColour.Child = HorizontalPanel(label3, txtTime, btnSetClock);
            tabInformation.Content = VerticalPanel(
                image1,
                HorizontalPanel(label1, txtSerial),
                HorizontalPanel(label2, txtType),
                HorizontalPanel(label6, txtFirmware, btnUpdate),
                bdrColour,
                HorizontalPanel(label5, txtLastCal),
                HorizontalPanel(lblCust, txtCustomerDetails));
            tabSettings.Items.Add(tabInformation);

            // Interface tab.
            SetTabHeader(tabInterface, imgInterface, lblInterface);
            grpRegional.Content = VerticalPanel(
                HorizontalPanel(lblLang, cmbLanguage),
                lblChangeAfterRestart,
                HorizontalPanel(lblDateTime, cmbDateFormat, cmbTimeFormat));
            cmbDimTime.SelectionChanged += cmbDimTime_SelectionChanged;
            cmbScreenSaver.SelectionChanged += cmbScreenSaver_SelectionChanged;
            chkAutoBright.Unchecked += chkAutoBright_Checked;
            chkAutoBright.Checked += chkAutoBright_Checked;
            grpScreen.Content = VerticalPanel(
                HorizontalPanel(lblDim, cmbDimTime),
                HorizontalPanel(lblScreenSaver, cmbScreenSaver),
                HorizontalPanel(sldBrightness, lblBright, chkAutoBright));
            numAction1.ValueChanged += numAction1_ValueChanged;
            numAction2.ValueChanged += numAction2_ValueChanged;
            grpColours.Content = VerticalPanel(
                HorizontalPanel(numAction1, numAction2),
                HorizontalPanel(lblRed, lblYellow));
            grpNovaDisplayMode.Content = VerticalPanel(radDisplayStandard, radDisplayAdvanced);
            FillGrid(gridVoiceTag, lblVtag, chkVoiceTag);
            FillGrid(grid2Decimal, lbl2Decimal, chk2Decimal);
            FillGrid(grdPauseSingleTimer, lblApplyToSingleTimer, chkPauseSingleTimer);
            gridPause.Content = VerticalPanel(
                HorizontalPanel(lblPause, chkPause),
                HorizontalPanel(lblBackErase, numBackErase),
                grdPauseSingleTimer);
            tabInterface.Content = VerticalPanel(grpRegional, grpScreen, grpColours, grpNovaDisplayMode, gridVoiceTag, grid2Decimal, gridPause);
            tabSettings.Items.Add(tabInterface);

            // Integrating tab.
            SetTabHeader(tabIntegrating, imgIntegrating, lblIntegrating);
            cmbQuickSetting.SelectionChanged += cmbQuickSetting_SelectionChanged;
            grpInteg.Content = VerticalPanel(
                HorizontalPanel(lblIntegName, txtIntegName),
                HorizontalPanel(lblIntegExcRate, cmbIntegExcRate),
                HorizontalPanel(lblIntegTW, cmbIntegTW),
                HorizontalPanel(lblIntegFW, cmbIntegFW),
                HorizontalPanel(lblIntegTr, txtIntegTr),
                HorizontalPanel(lblIntegCT, txtIntegCT),
                HorizontalPanel(lblIntegCL, txtIntegCL));
            grpUserA.Content = VerticalPanel(
                HorizontalPanel(lblName, txtIntNameA),
                HorizontalPanel(lbler, cmbIntExchangeA),
                HorizontalPanel(lbltw, cmbIntTWA),
                HorizontalPanel(lblfw, cmbIntFWA),
                HorizontalPanel(lblt, txtIntThresholdA),
                HorizontalPanel(lblct, txtIntCritTimeA),
                HorizontalPanel(lblcl, txtIntCritLevelA));
            grpUserB.Content = VerticalPanel(
                HorizontalPanel(lblnameb, txtIntNameB),
                HorizontalPanel(lblerb, cmbIntExchangeB),
                HorizontalPanel(lbltwb, cmbIntTWB),
                HorizontalPanel(lblfwb, cmbIntFWB),
                HorizontalPanel(lbltb, txtIntThresholdB),
                HorizontalPanel(lblctb, txtIntCritTimeB),
                HorizontalPanel(lblclb, txtIntCritLevelB));
            FillGrid(grdMovAvgFW, lblMovAvgFW, cmbMovAvgFW);
            grpMovAvg.Content = VerticalPanel(
                HorizontalPanel(lblMovAvgPeriod1, numMovAvgPeriod1),
                HorizontalPanel(lblMovAvgPeriod2, numMovAvgPeriod2),
                grdMovAvgFW);
            tabIntegrating.Content = VerticalPanel(
                HorizontalPanel(lblquick, cmbQuickSetting),
                grpInteg,
                HorizontalPanel(grpUserA, grpUserB),
                grpMovAvg);
            tabSettings.Items.Add(tabIntegrating);

            // Storage tab.
            SetTabHeader(tabStorage, imgStorage, lblStorage);
            cmbTimeHistRate.SelectionChanged += cmbTimeHistRate_SelectionChanged;
            chkTimer.Checked += chkTimer_Checked;
            chkRepeatTimer.Checked += chkTimer_Checked;
            chkSingleTimer.Checked += chkTimer_Checked;
            cmbTimer.SelectionChanged += cmbTimer_SelectionChanged;
            FillGrid(gridTimer, lblTimer, chkTimer, chkRepeatTimer, chkSingleTimer, cmbTimer);
            numTimerCustom.ValueChanged += numTimerCustom_ValueChanged;
            cmbTimerCustom.SelectionChanged += cmbTimerCustom_SelectionChanged;
            FillGrid(grdTimerCustom, lblTimerCustom, numTimerCustom, cmbTimerCustom);
            numSingleTimerCustom.ValueChanged += numTimerCustom_ValueChanged;
            cmbSingleTimerCustom.SelectionChanged += cmbSingleTimerCustom_SelectionChanged;
            FillGrid(grdSingleTimerCustom, lblSingleTimerCustom, numSingleTimerCustom, cmbSingleTimerCustom);
            grpCustomTimer.Content = VerticalPanel(grdTimerCustom, grdSingleTimerCustom);
            grpDENTimer.Content = VerticalPanel(
                HorizontalPanel(lblTimerDEN1, txtTimerDEN1),
                HorizontalPanel(lblTimerDEN2, txtTimerDEN2),
                HorizontalPanel(lblTimerDEN3, txtTimerDEN3),
                HorizontalPanel(lblTimerDEN4, txtTimerDEN4));
            btnFormat.Click += formatQuick_Click;
            tabStorage.Content = VerticalPanel(
                HorizontalPanel(lbltimehistrate, cmbTimeHistRate),
                gridTimer,
                grpCustomTimer,
                grpDENTimer,
                btnFormat);
            tabSettings.Items.Add(tabStorage);

            // Audio tab.
            SetTabHeader(tabAudio, imgAudio, lblAudiotab);
            cmbAudioQuality.SelectionChanged += cmbAudioQuality_SelectionChanged;
            FillGrid(grdAudioQuality, lblAudioQuality, cmbAudioQuality);
            btnAFPLibrary.Click += btnAFPLibrary_Click;
            Button btnAddTrigger = new Button();
            btnAddTrigger.Click += btnAddTrigger_Click;
            grpTriggers.Content = VerticalPanel(lstTriggers, btnAddTrigger);
            gridTriggers.Children.Add(VerticalPanel(btnAFPLibrary, grpTriggers));
            tabAudio.Content = VerticalPanel(
                grdAudioQuality,
                HorizontalPanel(lblMaxAudio2, cmbMaxAudioOptimus),
                chkTriggerExternal,
                gridTriggers);
            tabSettings.Items.Add(tabAudio);

            // Ln tab.
            SetTabHeader(tabLn, imgLn, lblLn);
            cmbLnDataType.SelectionChanged += cmbLnDataType_SelectionChanged;
            grdCustmLn1.AddingNewDataItem += grdCustmLn1_AddingNewDataItem;
            grdCustmLn1.CellEditEnded += grdCustmLn1_CellEditEnded;
            grdCustmLn1.Columns.Add(LnValue);
            grdCustmLn1.Columns.Add(lnRemove1);
            grpCustomLns.Content = grdCustmLn1;
            grpLnSet1.Content = VerticalPanel(
                HorizontalPanel(lblLnDataType, cmbLnDataType),
                HorizontalPanel(lblLnDataRate, cmbLnDataRate),
                HorizontalPanel(lblLnTimeWeight, cmbLnTimeWeighting),
                HorizontalPanel(lblLnFreqWeight, cmbLnFreqWeighting),
                grpCustomLns);
            cmbLn2DataType.SelectionChanged += cmbLn2DataType_SelectionChanged;
            grdCustmLn2.AddingNewDataItem += grdCustmLn1_AddingNewDataItem;
            grdCustmLn2.CellEditEnded += grdCustmLn2_CellEditEnded;
            grdCustmLn2.Columns.Add(LnName2);
            grdCustmLn2.Columns.Add(LnValue2);
            grdCustmLn2.Columns.Add(lnRemove2);
            grpCustomLns2.Content = grdCustmLn2;
            grpLnSet2.Content = VerticalPanel(
                HorizontalPanel(lblLn2DataType, cmbLn2DataType),
                HorizontalPanel(lblLn2DataRate, cmbLn2DataRate),
                HorizontalPanel(lblLn2TimeWeighting, cmbLn2TimeWeighting),
                HorizontalPanel(lblLn2FreqWeighting, cmbLn2FreqWeighting),
                grpCustomLns2);
            tabLn.Content = VerticalPanel(grpLnSet1, grpLnSet2);
            tabSettings.Items.Add(tabLn);

            // Noise nuisance tab.
            SetTabHeader(tabNN, imgNN, lblNN);
            chkTimerNN.Checked += chkTimerNN_Checked;
            chkRepeatTimerNN.Checked += chkTimerNN_Checked;
            chkSingleTimerNN.Checked += chkTimerNN_Checked;
            cmbTimerNN.SelectionChanged += cmbTimerNN_SelectionChanged;
            FillGrid(gridTimerNN, lblTimerNN, chkTimerNN, chkRepeatTimerNN, chkSingleTimerNN, cmbTimerNN);
            numTimerCustomNN.ValueChanged += numTimerCustomNN_ValueChanged;
            cmbTimerCustomNN.SelectionChanged += cmbTimerCustomNN_SelectionChanged;
            FillGrid(grdTimerCustomNN, lblTimerCustomNN, numTimerCustomNN, cmbTimerCustomNN);
            numSingleTimerCustomNN.ValueChanged += numTimerCustomNN_ValueChanged;
            cmbSingleTimerCustomNN.SelectionChanged += cmbSingleTimerCustomNN_SelectionChanged;
            FillGrid(grdSingleTimerCustomNN, lblSingleTimerCustomNN, numSingleTimerCustomNN, cmbSingleTimerCustomNN);
            grpCustomTimerNN.Content = VerticalPanel(grdTimerCustomNN, grdSingleTimerCustomNN);
            grpDENTimerNN.Content = VerticalPanel(
                HorizontalPanel(lblTimerDEN1NN, txtTimerDEN1NN),
                HorizontalPanel(lblTimerDEN2NN, txtTimerDEN2NN),
                HorizontalPanel(lblTimerDEN3NN, txtTimerDEN3NN),
                HorizontalPanel(lblTimerDEN4NN, txtTimerDEN4NN));
            tabNN.Content = VerticalPanel(
                lblTrojanHelp,
                HorizontalPanel(lblPreTrigger, cmbPreTrigger),
                HorizontalPanel(lblPostTrigger, cmbPostTrigger),
                HorizontalPanel(lblMaxAudio, cmbMaxAudioTrojan),
                gridTimerNN,
                grpCustomTimerNN,
                grpDENTimerNN);
            tabSettings.Items.Add(tabNN);

            // Advanced tab.
            SetTabHeader(tabAdvanced, imgAdvanced, lblAdvanced);
            btnKit.Click += btnKit_Click;
            SetMenuHeader(mnuKitNone, imgKitNone, lblKitNone1, lblKitNone2);
            mnuKitNone.Click += mnuKitNone_Click;
            SetMenuHeader(mnuKitNoMod, imgKitNoMod, lblKitNoMod1, lblKitNoMod2);
            SetMenuHeader(mnuKitNoMod_NiMH, imgKitNoMod_NiMH, lblKitNoMod_NiMH1, lblKitNoMod_NiMH2);
            mnuKitNoMod_NiMH.Click += mnuKitNoMod_NiMH_Click;
            SetMenuHeader(mnuKitNoMod_LiPo, imgKitNoMod_LiPo, lblKitNoMod_LiPo1, lblKitNoMod_LiPo2);
            mnuKitNoMod_LiPo.Click += mnuKitNoMod_LiPo_Click;
            SetMenuHeader(mnuKitNoMod_Lead, imgKitNoMod_Lead, lblKitNoMod_Lead1, lblKitNoMod_Lead2);
            mnuKitNoMod_Lead.Click += mnuKitNoMod_Lead_Click;
            mnuKitNoMod.Items.Add(mnuKitNoMod_NiMH);
            mnuKitNoMod.Items.Add(mnuKitNoMod_LiPo);
            mnuKitNoMod.Items.Add(mnuKitNoMod_Lead);
            SetMenuHeader(mnuKitMod, imgKitMod, lblKitMod1, lblKitMod2);
            SetMenuHeader(mnuKitMod_NiMH, imgKitMod_NiMH, lblKitMod_NiMH1, lblKitMod_NiMH2);
            mnuKitMod_NiMH.Click += mnuKitMod_NiMH_Click;
            SetMenuHeader(mnuKitMod_LiPo, imgKitMod_LiPo, lblKitMod_LiPo1, lblKitMod_LiPo2);
            mnuKitMod_LiPo.Click += mnuKitMod_LiPo_Click;
            SetMenuHeader(mnuKitMod_Lead, imgKitMod_Lead, lblKitMod_Lead1, lblKitMod_Lead2);
            mnuKitMod_Lead.Click += mnuKitMod_Lead_Click;
            mnuKitMod.Items.Add(mnuKitMod_NiMH);
            mnuKitMod.Items.Add(mnuKitMod_LiPo);
            mnuKitMod.Items.Add(mnuKitMod_Lead);
            ContextMenu kitMenu = new ContextMenu();
            kitMenu.Items.Add(mnuKitNone);
            kitMenu.Items.Add(mnuKitNoMod);
            kitMenu.Items.Add(mnuKitMod);
            btnKit.ContextMenu = kitMenu;
            grpKit.Content = VerticalPanel(btnKit, chkDiagMode);
            grpCalibration.Content = HorizontalPanel(numCalLevel, lblCalLevel);
            grpTone.Content = VerticalPanel(
                HorizontalPanel(lblShowTone, chkShowTone),
                HorizontalPanel(lblDetectionType, cmbDetectionType),
                HorizontalPanel(lblToneTr1, label23, numToneT1),
                HorizontalPanel(lblToneTr2, label24, numToneT2),
                HorizontalPanel(lblToneTr3, label25, numToneT3),
                HorizontalPanel(lblToneTr4, label26, numToneT4),
                HorizontalPanel(lblToneTr5, label27, numToneT5));
            grpWindFarm.Content = VerticalPanel(
                HorizontalPanel(lblAutoAudio, chkAutoAudio),
                HorizontalPanel(lblAutoAudioDuration, numAutoAudioDuration));
            grpSerialPorts.Content = VerticalPanel(
                HorizontalPanel(lblPort0, cmbCom0),
                HorizontalPanel(lblPort1, cmbCom1));
            btnInternalAlkaline.Click += btnInternalAlkaline_Click;
            btnInternalLithium.Click += btnInternalLithium_Click;
            grpBattery.Content = VerticalPanel(
                HorizontalPanel(lblBatteryType, cmbBatteryType),
                HorizontalPanel(btnInternalAlkaline, btnInternalLithium));
            grpACOut.Content = VerticalPanel(chkACOut, chkPlus20, radACLow, radACHigh);
            sldDCMult.ValueChanged += sldDCMult_ValueChanged;
            txtDCMult.LostFocus += txtDCMult_LostFocus;
            txtDCMult.KeyUp += txtDCMult_KeyUp;
            grpDCOut.Content = VerticalPanel(
                cmbDCType,
                HorizontalPanel(sldDCMult, label11),
                HorizontalPanel(lblVdBCorrection, txtDCMult, label22));
            grpPartition.GotFocus += grpPartition_GotFocus;
            sldPartition.ValueChanged += slider1_ValueChanged;
            btnConfirmPartition.Click += btnConfirmPartition_Click;
            grpPartition.Content = VerticalPanel(
                sldPartition,
                HorizontalPanel(lblAudio, lblAudioPartition, lblAudioDuration),
                HorizontalPanel(lblTimeHistory, lblTimeHistoryPartition, lblTimeHistoryDuration),
                lblPartitionInfo,
                lblPartitionFormat,
                btnConfirmPartition);
            tabAdvanced.Content = VerticalPanel(grpKit, grpCalibration, grpTone, grpWindFarm, grpSerialPorts, grpBattery, grpACOut, grpDCOut, grpPartition);
            tabSettings.Items.Add(tabAdvanced);

            // Remote tab.
            SetTabHeader(tabRemote, imgRemote, lblRemote);
            radDirect.Checked += radDirect_Checked;
            radCloud.Checked += radCloud_Checked;
            FillGrid(grdCloudServer, lblDynamic, txtDynamicServer);
            btnSms1.Click += btnSms1_Click;
            btnSms2.Click += btnSms2_Click;
            grdSmsNumbers.Children.Add(VerticalPanel(
                lblSMS,
                lblExampleSMSNumber,
                txtSMS,
                txtSMS2,
                txtSMS3,
                HorizontalPanel(btnSms1, btnSms2)));
            blcGotoCloud.Click += bulletLinkControl1_Click;
            grpCloud.Content = VerticalPanel(
                lblCloudType,
                HorizontalPanel(radDirect, radCloud),
                grdCloudServer,
                grdSmsNumbers,
                blcGotoCloud);
            grdFirewall.Children.Add(VerticalPanel(
                HorizontalPanel(lblFirewallIP, txtFirewallIP),
                HorizontalPanel(lblFirewallNetmask, txtFirewallNetMask)));
            grpModemAdvanced.Content = VerticalPanel(
                HorizontalPanel(lblAPN, txtAPN),
                HorizontalPanel(lblAPNUser, txtAPNUser),
                HorizontalPanel(lblAPNPassword, txtAPNPassword),
                grdFirewall);
            tabRemote.Content = VerticalPanel(grpCloud, grpModemAdvanced);
            tabSettings.Items.Add(tabRemote);

            // Button bar.
            btnCancel.Click += btnCancel_Click;
            btnLoad.Click += loadInstrument_Click;
            btnSave.Click += saveInstrument_Click;
            btnBackup.Click += Button_Click_Backup_Restore;
            mnuBackup.Click += mnuBackup_Click;
            mnuRestore.Click += mnuRestore_Click;
            mnuRestoreCloud.Click += mnuRestoreCloud_Click;
            ContextMenu backupMenu = new ContextMenu();
            backupMenu.Items.Add(mnuBackup);
            backupMenu.Items.Add(mnuRestore);
            backupMenu.Items.Add(mnuSepCloud);
            backupMenu.Items.Add(mnuRestoreCloud);
            btnBackup.ContextMenu = backupMenu;
            StackPanel buttonBar = HorizontalPanel(btnCancel, btnLoad, btnSave, btnBackup, txtBackup);

            DockPanel root = new DockPanel();
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            root.Children.Add(buttonBar);
            root.Children.Add(tabSettings);
            this.Content = root;
        }

        /// <summary>
        /// Creates a vertical panel holding the given elements.
        /// </summary>
        private static StackPanel VerticalPanel(params UIElement[] children)
        {
            // Adds the children in argument order, top to bottom. A WPF element can have only one
            // parent, so passing a control that is already placed elsewhere throws.
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;
            foreach (UIElement child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Creates a horizontal panel holding the given elements.
        /// </summary>
        private static StackPanel HorizontalPanel(params UIElement[] children)
        {
            // Adds the children left to right, in argument order. The same single-parent rule
            // applies as in VerticalPanel.
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            foreach (UIElement child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Places the given elements in consecutive columns of a grid.
        /// </summary>
        private static void FillGrid(Grid grid, params UIElement[] children)
        {
            // Appends one column per element, so calling this twice on the same grid keeps adding
            // columns. New columns default to one star each, giving equal widths: gridTimer's five
            // elements get five equal columns.
            for (int i = 0; i < children.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
        }

        /// <summary>
        /// Sets a tab header made of an image and a caption.
        /// </summary>
        private static void SetTabHeader(TabItem tab, Image image, TextBlock caption)
        {
            // The image sits to the left of the caption.
            tab.Header = HorizontalPanel(image, caption);
        }

        /// <summary>
        /// Sets a menu item header made of an image and two lines of text.
        /// </summary>
        private static void SetMenuHeader(MenuItem item, Image image, TextBlock line1, TextBlock line2)
        {
            // The image sits to the left, with the two text lines stacked beside it.
            item.Header = HorizontalPanel(image, VerticalPanel(line1, line2));
        }

        #endregion Layout
    }
}
