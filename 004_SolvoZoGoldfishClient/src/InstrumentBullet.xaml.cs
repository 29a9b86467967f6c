/*
 * A WPF control that shows one connected instrument in the main window's list. It switches between
 * a compact 55-pixel row and an expanded row with labelled action buttons, and it builds a context
 * menu that depends on the instrument type. The constructor wires the instrument's events, sets up
 * the labels, menu and a one-second timer, but does not start the timer. UserControl_Loaded runs
 * the first Refresh, and each Refresh restarts the timer when it ends. Each tick stops the timer
 * and runs Refresh on the UI thread, so at most one refresh is pending at a time. Close stops the
 * timer, unhooks the events and nulls the instrument, which is why several handlers catch
 * NullReferenceException.
 */
using SolvoZo.Goldfish.Client.NewInstrumentWizard;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Timers;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Client
{
    public partial class InstrumentBullet : UserControl, IComparable
    {
        private GoldfishCore core;
        /// <summary>
        /// Set to null by Close; code that still runs afterwards reaches this field and relies on
        /// catching the resulting NullReferenceException.
        /// </summary>
        private SLM instrument;
        private Main mainWindow;
        private GoldfishPluginLoader plugins;
        private bool selected;
        /// <summary>
        /// One-second System.Timers.Timer. Its Elapsed handler runs off the UI thread, stops the
        /// timer, and leaves the restart to the end of Refresh.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Becomes true the first time a status poll reports a supported modem or GPS. Nothing
        /// shown here sets it back to false. While it is true, the expanded height is 130 instead
        /// of 105.
        /// </summary>
        private bool modemOrGps;
        /// <summary>
        /// Set by Close so that a Refresh still waiting on the status poll returns instead of
        /// drawing into a bullet that has been removed.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// Counts Refresh calls. Peripheral status is fetched only when the count is a multiple of
        /// 30, so roughly every 30 seconds of the one-second timer.
        /// </summary>
        private int updateCounter;

        public SLM Instrument
        {
            // Returns null once Close has run.
            get { return instrument; }
        }

        public bool IsSelected
        {
            get { return selected; }
            // Stores the flag before changing the layout, because SetImage reads IsSelected to
            // decide whether to use the large image. The catch covers SetImage reading
            // instrument.ModelNumber after Close has set the instrument to null.
            set
            {
                selected = value;
                try
                {
                    if (selected)
                    {
                        if (modemOrGps)
                        {
                            this.Height = 130;
                            gridModemGPS.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.Height = 105;
                        }
                        // The action row sits 47 pixels down in the expanded layout and 27 in the
                        // compact one, below the name text.
                        wrapActions.Margin = new Thickness(0, 47, 0, -3);
                        // Shows the serial line only when it differs from the name, the same rule
                        // the constructor uses when it hides the line.
                        if (txtName.Text != txtSerial.Text) txtSerial.Visibility = Visibility.Visible;
                        imgBullet.Width = 96;
                        btnConfigure.IsExpanded = true;
                        btnDownload.IsExpanded = true;
                        btnLiveData.IsExpanded = true;
                        btnMeasurement.IsExpanded = true;
                        btnStartStop.IsExpanded = true;
                        btnCalibrate.IsExpanded = true;
                    }
                    else
                    {
                        this.Height = 55;
                        wrapActions.Margin = new Thickness(0, 27, 0, -3);
                        txtSerial.Visibility = Visibility.Collapsed;
                        gridModemGPS.Visibility = Visibility.Collapsed;
                        imgBullet.Width = 48;
                        btnConfigure.IsExpanded = false;
                        btnDownload.IsExpanded = false;
                        btnLiveData.IsExpanded = false;
                        btnMeasurement.IsExpanded = false;
                        btnStartStop.IsExpanded = false;
                        btnCalibrate.IsExpanded = false;
                    }
                    SetImage();
                }
                catch (NullReferenceException) { }
            }
        }

        /// <summary>
        /// The two events are subscribed before the try block so that Close can always unsubscribe
        /// them. If setup throws a CommunicationException, the bullet closes itself at once and is
        /// removed from the main window. At that point the timer may still be null, which is why
        /// Close checks it.
        /// </summary>
        public InstrumentBullet(Main mainWindow, GoldfishCore core, SLM instrument, GoldfishPluginLoader plugins)
        {
            InitializeComponent();
            this.core = core;
            this.instrument = instrument;
            this.mainWindow = mainWindow;
            this.plugins = plugins;
            instrument.Disconnected += instrument_Disconnected;
            instrument.FirmwareUpdate += instrument_FirmwareUpdate;

            try
            {
                // Starts in the compact height that matches IsSelected being false.
                this.Height = 55;
                btnConfigure.Label = Squid.Languages.Language.Configure;
                btnConfigure.ToolTip = Squid.Languages.Language.Configure;
                btnDownload.Label = Squid.Languages.Language.Download;
                btnDownload.ToolTip = Squid.Languages.Language.Download;
                btnMeasurement.Label = Squid.Languages.Language.Measurements;
                btnMeasurement.ToolTip = Squid.Languages.Language.Measurements;
                btnLiveData.Label = SolvoZo.Goldfish.Languages.Language.Monitor;
                btnLiveData.ToolTip = SolvoZo.Goldfish.Languages.Language.Monitor;
                btnStartStop.Label = Squid.Languages.Language.StartAction;
                btnStartStop.ToolTip = Squid.Languages.Language.StartAction;
                btnCalibrate.Label = Squid.Languages.Language.Calibrate;
                btnCalibrate.ToolTip = Squid.Languages.Language.Calibrate;
                
                txtName.Text = instrument.Name;
                txtSerial.Text = instrument.SerialNumberAndModelNumber;
                if (txtName.Text == txtSerial.Text) txtSerial.Visibility = Visibility.Collapsed;

                // selected is still false here, so SetImage picks the small image.
                SetImage();
                imgMeasurement.Source = new BitmapImage(new Uri(ImageManager.GetPath("measurement")));
                imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
                imgCalibrate.Source = new BitmapImage(new Uri(ImageManager.GetPath("calibration")));

                // Hidden rather than Collapsed keeps the buttons' space, so rows for instruments
                // without measurement types line up with the others.
                if (instrument.SupportedMeasurementTypes.Count == 0)
                {
                    btnDownload.Visibility = Visibility.Hidden;
                    btnMeasurement.Visibility = Visibility.Hidden;
                }
                // Start/stop and calibrate exist only for NoisePen. A NoisePen swaps them in for
                // live data and measurement, and every other type keeps live data as a Hidden
                // placeholder.
                btnStartStop.Visibility = Visibility.Collapsed;
                btnCalibrate.Visibility = Visibility.Collapsed;
                if (instrument.InstrumentTypeName == "NoisePen")
                {
                    btnLiveData.Visibility = Visibility.Collapsed;
                    btnMeasurement.Visibility = Visibility.Collapsed;
                    btnStartStop.Visibility = Visibility.Visible;
                    btnCalibrate.Visibility = Visibility.Visible;
                }
                else
                {
                    btnLiveData.Visibility = Visibility.Hidden;
                }
                

                // Menu order is Configure, then Download if the instrument has measurement types,
                // then the wizard for CR:100 and CR:120, a separator, Reconnect for qualifying
                // USB-MSD firmware, and Disconnect last.
                this.ContextMenu = new ContextMenu();
                MenuItem mnuMenuConfigure = new MenuItem();
                mnuMenuConfigure.Header = Squid.Languages.Language.Configure;
                mnuMenuConfigure.Click += mnuConfigure_Click;
                this.ContextMenu.Items.Add(mnuMenuConfigure);

                if (instrument.SupportedMeasurementTypes.Count > 0)
                {
                    MenuItem mnuDownload = new MenuItem();
                    mnuDownload.Header = Squid.Languages.Language.Download;
                    mnuDownload.Click += mnuDownload_Click;
                    this.ContextMenu.Items.Add(mnuDownload);
                }

                if (instrument.InstrumentTypeName == "CR:100" || instrument.InstrumentTypeName == "CR:120")
                {
                    MenuItem mnuNIW = new MenuItem();
                    mnuNIW.Header = SolvoZo.Goldfish.Languages.Language.NewInstrumentWizard;
                    mnuNIW.Click += mnuNIW_Click;
                    this.ContextMenu.Items.Add(mnuNIW);
                }

                this.ContextMenu.Items.Add(new Separator());

                // Major and Minor are tested together as one version, so firmware 2.2 and any
                // later version get the Reconnect item.
                if (instrument.ConnectionTypeName == "USB-MSD" && (instrument.FirmwareVersion.Major > 2 || (instrument.FirmwareVersion.Major == 2 && instrument.FirmwareVersion.Minor >= 2)))
                {
                    MenuItem mnuReconnect = new MenuItem();
                    mnuReconnect.Header = SolvoZo.Goldfish.Languages.Language.Reconnect;
                    mnuReconnect.Click += mnuReconnect_Click;
                    this.ContextMenu.Items.Add(mnuReconnect);
                }

                MenuItem mnuDisconnect = new MenuItem();
                mnuDisconnect.Header = Squid.Languages.Language.Disconnect;
                mnuDisconnect.Click += mnuDisconnect_Click;
                this.ContextMenu.Items.Add(mnuDisconnect);

                // The timer is created but not started; the first Refresh from UserControl_Loaded
                // starts the loop.
                timer = new System.Timers.Timer();
                timer.Elapsed += timer_Elapsed;
                timer.Interval = 1000;

                // All modem and GPS parts start collapsed. ShowModem and ShowGPS reveal them only
                // after a status poll reports the peripheral as supported.
                gridModemGPS.Visibility = Visibility.Collapsed;
                canModem.Visibility = Visibility.Collapsed;
                gridGPS.Visibility = Visibility.Collapsed;
                bdrMap.Visibility = Visibility.Collapsed;
            }
            catch (CommunicationException)
            {
                this.Close();
                return;
            }
        }

        /// <summary>
        /// Reacts to the instrument's own disconnect by tearing down this bullet through Close.
        /// </summary>
        void instrument_Disconnected(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A settings page's update button closes its window and raises FirmwareUpdate: the update
        /// window opens with the packs of the family that the page looked them up under.
        /// </summary>
        void instrument_FirmwareUpdate(object sender, EventArgs e)
        {
            ShowFirmwareUpdate(core, instrument);
        }

        /// <summary>
        /// Opens the firmware update window for the instrument; a docked instrument's slot
        /// (ContainerSlotItem) opens it the same way.
        /// </summary>
        internal static void ShowFirmwareUpdate(GoldfishCore core, SLM instrument)
        {
            bool okToUpdate;
            // The window class and family string come from the runtime type. A TELDAVIK instance
            // uses UpdateFirmwareIbis with "NoisePen" or "Ibis". Any other instrument uses
            // UpdateFirmware with "Nova", "Invictus" for CR247, or "Optimus".
            Window update = instrument is TELDAVIK
                ? (Window)new Firmware.UpdateFirmwareIbis(core, instrument, null, instrument is NoisePen ? "NoisePen" : "Ibis", false, false, false, out okToUpdate)
                : new Firmware.UpdateFirmware(core, instrument, null, instrument is Nova ? "Nova" : instrument is CR247 ? "Invictus" : "Optimus", false, false, false, out okToUpdate);
            // The window is always constructed, but it is shown only when its constructor reports
            // okToUpdate through the out parameter.
            if (okToUpdate) update.Show();
        }

        /// <summary>
        /// Order matters here. The timer is unhooked and disposed first, so no new tick starts.
        /// isClosing then makes a Refresh that is already waiting return, and the instrument is
        /// nulled only after its events are unsubscribed. A later timer.Start inside Refresh throws
        /// ObjectDisposedException, which Refresh catches.
        /// </summary>
        internal void Close()
        {
            if (timer!=null)
            {
                timer.Elapsed -= timer_Elapsed;
                timer.Stop();
                timer.Dispose();
            }
            isClosing=true;
            if (instrument!=null) instrument.Disconnected -= instrument_Disconnected;
            if (instrument!=null) instrument.FirmwareUpdate -= instrument_FirmwareUpdate;
            instrument=null;
            mainWindow.RemoveInstrument(this, true);
        }

        /// <summary>
        /// Matches model-number prefixes in order, and the first match wins. For example, a model
        /// starting with "CR:816" gets "optimus" before the later "CR:8" test could give it
        /// "cr800". Only the CR:15–CR:19 and NNR branches recolour the border; other models leave
        /// the border brush as it was. An unmatched model keeps the default "instruments" image.
        /// </summary>
        private void SetImage()
        {
            string imgName = "instruments";
            string model = instrument.ModelNumber;
            if (model.StartsWith("CR:816")) { imgName = "optimus"; }
            else if (model.StartsWith("CR:15")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(240, 171, 0)); }
            else if (model.StartsWith("CR:16")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(158, 48, 57)); }
            else if (model.StartsWith("CR:17")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(39, 94, 55)); }
            else if (model.StartsWith("CR:18")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 44, 95)); }
            else if (model.StartsWith("CR:19")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(164, 77, 196)); }
            else if (model.StartsWith("NNR")) { imgName = "optimus"; bdrMain.BorderBrush = new SolidColorBrush(Color.FromRgb(164, 77, 196)); }
            else if (model.StartsWith("CR:12")) { imgName = "doseBadge2"; }
            else if (model.StartsWith("CR:8")) { imgName = "cr800"; }
            else if (model.StartsWith("CR:2")) { imgName = "cr800"; }
            else if (model.StartsWith("RC:") || model.StartsWith("Model 22")) { imgName = "reader"; }
            else if (model.StartsWith("Model 4")) { imgName = "nova"; }
            else if (model.StartsWith("Model 26")) { imgName = "noisepen"; }
            else if (model.StartsWith("Model 9") || model.StartsWith("Model 8")) { imgName = "quantifier"; }

            // For example, a selected "optimus" bullet uses "optimus_large" only if ImageManager
            // reports that image exists; otherwise it keeps the small image.
            if (this.IsSelected && ImageManager.Exists(imgName+"_large"))
            {
                imgName += "_large";
            }
            imgBullet.Source = new BitmapImage(new Uri(ImageManager.GetPath(imgName)));
        }

        #region mnu

        private void mnuReconnect_Click(object sender, RoutedEventArgs e)
        {
            // This item is only in the menu for USB-MSD instruments with firmware 2.2 or later.
            instrument.Reset();
        }

        private void mnuNIW_Click(object sender, RoutedEventArgs e)
        {
            // Offered only for CR:100 and CR:120 instruments, per the constructor's menu setup.
            NewInstrumentWizard.NewInstrumentWizard.ShowWizard(instrument);
            return;
        }

        #endregion

        /// <summary>
        /// Does nothing while the instrument needs a software update. If a configuration password
        /// is set, a wrong entry returns silently. The settings page comes from the first plugin
        /// whose Type equals the instrument type name. If no plugin matches, no window opens.
        /// </summary>
        private void DoConfigure()
        {
            try
            {
                if (!instrument.SoftwareUpdateRequired)
                {
                    if (!string.IsNullOrEmpty(core.Settings.InstrumentConfigPassword))
                    {
                        PasswordInputBox pwdInput = new PasswordInputBox();
                        pwdInput.ShowDialog(SolvoZo.Goldfish.Languages.Language.EnterPassword_, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                        if (pwdInput.Password != core.Settings.InstrumentConfigPassword) return;
                    }

                    InstrumentSettings configDialog = null;

                    // Stops at the first matching plugin, so with duplicate Type values the
                    // earlier plugin in the list wins.
                    foreach (InstrumentSettings instSettingPlugin in plugins.InstrumentSettingsPlugins)
                    {
                        if (instrument.InstrumentTypeName == instSettingPlugin.Type)
                        {
                            configDialog = instSettingPlugin.Create(core, instrument);
                            break;
                        }

                    }
                    if (configDialog != null)
                    {
                        InstrumentConfigure.ShowWindow(core, instrument, configDialog);
                    }
                }
            }
            catch (NullReferenceException)
            {
                //the instrument was disconnected.
            }
        }

        private void DoDownload()
        {
            // Hands the main window along with core and instrument to the download window.
            Download.ShowWindow(mainWindow, core, instrument);
        }

        private void DoLiveData()
        {
            InstrumentLiveData.ShowWindow(core, instrument);
        }

        private void DoStartStop()
        {
            try
            {
                if (!instrument.SoftwareUpdateRequired)
                {
                    // Only flips the recording flag. The button's label and image follow on the
                    // next Refresh, within about a second.
                    instrument.IsRecordingData = !instrument.IsRecordingData;
                }
            }
            catch (NullReferenceException)
            {
                //the instrument was disconnected.
            }
        }

        private void DoMeasurement()
        {
            try
            {
                // Identifies the instrument to the main window's measurement view by its combined
                // serial-and-model string.
                mainWindow.ShowInstrumentMeasurements(instrument.SerialNumberAndModelNumber);
            }
            catch (NullReferenceException)
            {
                //the instrument was disconnected.
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first prevents overlapping ticks while Refresh is still running. Refresh
            // restarts the timer when it finishes.
            timer.Stop();
            try
            {
                // Invoke runs Refresh on the UI thread and returns once Refresh hands back its
                // Task, at its first incomplete await, not when it finishes. If the
                // TaskCanceledException is caught, the timer stays stopped.
                Dispatcher.Invoke(new Func<Task>(Refresh));
            }
            catch (TaskCanceledException)
            {

            }
        }

        #region event handlers

            private void mnuConfigure_Click(object sender, RoutedEventArgs e)
            {
                this.DoConfigure();
            }

            private void mnuDownload_Click(object sender, RoutedEventArgs e)
            {
                DoDownload();
            }

            private void mnuDisconnect_Click(object sender, RoutedEventArgs e)
            {
                // Runs the disconnect on a thread-pool thread so the UI does not wait on the
                // instrument.
                Task.Run(() => { core.Disconnect(this.instrument, true); });
            }

        /// <summary>
        /// The null check covers a bullet whose constructor already closed it. With a software
        /// update pending, the controls are disabled and Refresh never runs, so the timer is never
        /// started and no status is polled.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (instrument == null)
                return;
            if (instrument.SoftwareUpdateRequired == true)
            {
                this.ContextMenu.IsEnabled = false;
                btnConfigure.IsEnabled = false;
                btnDownload.IsEnabled = false;
                btnLiveData.IsEnabled = false;
                btnStartStop.IsEnabled = false;
            }
            else
            {
                await Refresh();
            }
        }

        /// <summary>
        /// Runs on the UI thread. The start/stop label is refreshed on every call, but peripheral
        /// status only when the counter allows it. Trace: the counter at 0 polls, is reset to 0 and
        /// then incremented to 1. Calls at 1 to 29 skip the poll, and 30 polls again. A
        /// communication or null-reference failure is swallowed, and the counter and timer still
        /// advance.
        /// </summary>
        private async Task Refresh()
        {
            try
            {
                // Only the NoisePen layout shows this button, so other types skip the label
                // update.
                if (btnStartStop.Visibility == Visibility.Visible)
                {
                    if (instrument.IsRecordingData)
                    {
                        btnStartStop.Label = SolvoZo.Goldfish.Languages.Language.Stop;
                        btnStartStop.ToolTip = SolvoZo.Goldfish.Languages.Language.Stop;
                        imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
                    }
                    else
                    {
                        btnStartStop.Label = Squid.Languages.Language.StartAction;
                        btnStartStop.ToolTip = Squid.Languages.Language.StartAction;
                        imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
                    }
                }
                if ((updateCounter % 30) == 0)
                {
                    updateCounter = 0;
                    // The status read runs on a thread-pool thread, and the ?. returns null if
                    // Close has nulled the instrument. After the await, the code is back on the UI
                    // thread.
                    PeripheralStatus status = await Task.Run(() => { return instrument?.GetPeripheralStatus(); });

                    // Returning here also skips the counter increment and the timer restart, so
                    // the refresh loop ends.
                    if (isClosing || status is null)
                        return;
                    
                    ShowBattery(status.Power);
                    ShowMemory(status.Memory);
                    ShowModem(status.Modem);
                    ShowGPS(status.Gps);
                }
            }
            catch (CommunicationException) { }
            catch (NullReferenceException) { }
            updateCounter++;
            try
            {
                // After Close has disposed the timer, Start throws ObjectDisposedException, which
                // ends the loop quietly.
                timer.Start();
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Three cases decide the display: external power shows "E", an external battery shows
        /// whole volts, and otherwise the battery percentage is shown in a red-to-green colour. For
        /// example, 12.347 V shows as "12V" with "12.35V" in the tooltip. Once collapsed for an
        /// unsupported battery, nothing here makes the label visible again.
        /// </summary>
        private void ShowBattery(PowerStatus batt)
        {
            if (!batt.IsSupported)
            {
                lblBattery.Visibility = Visibility.Collapsed;
                canvas2.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (batt.IsOnExternalPower)
                {
                    lblBattery.ToolTip = SolvoZo.Goldfish.Languages.Language.ExternalPower;
                    lblBattery.Text = "E";
                    lblBattery.Foreground = Brushes.Yellow;
                }
                else if (batt.IsOnExternalBattery)
                {
                    lblBattery.ToolTip = SolvoZo.Goldfish.Languages.Language.InternalBattery + ": " + batt.BatteryLevel + "%" + "\n" + SolvoZo.Goldfish.Languages.Language.ExternalBattery + ": " + Math.Round(batt.ExternalVoltage, 2) + "V";
                    lblBattery.Text = Math.Round(batt.ExternalVoltage) + "V";
                    lblBattery.Foreground = Brushes.Yellow;
                }
                else
                {
                    lblBattery.ToolTip = SolvoZo.Goldfish.Languages.Language.BatteryStatus + ": " + batt.BatteryLevel + "%";
                    lblBattery.Text = batt.BatteryLevel + "%";
                    lblBattery.Foreground = PercentToBrush(batt.BatteryLevel);
                }
            }
        }

        /// <summary>
        /// float.MinValue and TimeSpan.MaxValue mark unknown values and show "--%" in white. The
        /// free percentage is floored to one decimal: 37.25 used gives 62.75, times 10 is 627.5,
        /// floored to 627, which is 62.7 in the tooltip. The label shows the integer, "62%".
        /// Remaining times keep only days and hours.
        /// </summary>
        private void ShowMemory(MemoryStatus mem)
        {
            if (!mem.IsSupported)
            {
                lblMemory.Visibility = Visibility.Collapsed;
                canvas1.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (mem.MeasurementUsed != float.MinValue && mem.TimeRemaining != TimeSpan.MaxValue)
                {
                    double val = Math.Floor((100 - mem.MeasurementUsed) * 10) / 10.0;
                    double val2 = Math.Floor((100 - mem.AudioUsed) * 10) / 10.0;
                    string tip = SolvoZo.Goldfish.Languages.Language.MemoryFree + ": " + val + "%" + "\n" + DisplayHelper.TimeSpanToString(new TimeSpan(mem.TimeRemaining.Days, mem.TimeRemaining.Hours, 0, 0));
                    // The audio line appears only when the instrument reports audio usage or audio
                    // time; an all-zero audio pair is left out.
                    if (mem.AudioUsed != 0 || mem.AudioTimeRemaining != TimeSpan.Zero)
                    {
                        tip += "\n" + SolvoZo.Goldfish.Languages.Language.Audio + ": " + val2 + "%" + ", " + DisplayHelper.TimeSpanToString(new TimeSpan(mem.AudioTimeRemaining.Days, mem.AudioTimeRemaining.Hours, 0, 0));
                    }
                    lblMemory.ToolTip = tip;
                    lblMemory.Text = ((int)val) + "%";
                    lblMemory.Foreground = PercentToBrush((int)val);
                }
                else
                {
                    lblMemory.ToolTip = null;
                    lblMemory.Text = "--%";
                    lblMemory.Foreground = Brushes.White;
                }
            }
        }

        /// <summary>
        /// A supported modem sets modemOrGps and reapplies IsSelected, so an already expanded
        /// bullet grows to 130 pixels. Signal quality maps to bars: above 80 gives five green,
        /// above 60 four green, above 40 three orange, above 20 two orange, and 0 or more one red.
        /// For example, 65 gives four green bars. A negative value leaves the bars as they were.
        /// </summary>
        private void ShowModem(WirelessCommunicationStatus modem)
        {
            if (!modem.IsSupported)
            {
                canModem.Visibility = Visibility.Collapsed;
            }
            else
            {
                modemOrGps = true;
                if (IsSelected)
                    IsSelected = true; //set correct size

                canModem.Visibility = Visibility.Visible;
                // Unknown connection types show no letter, but the tooltip still names the raw
                // type.
                if (modem.ConnectionType == "GPRS")
                {
                    lblSigType.Text = "G";
                }
                else if (modem.ConnectionType == "EGPRS")
                {
                    lblSigType.Text = "E";
                }
                else if (modem.ConnectionType == "WCDMA" || modem.ConnectionType == "UMTS")
                {
                    lblSigType.Text = "3G";
                }
                else
                {
                    lblSigType.Text = "";
                }
                if (modem.SignalQuality > 80)
                {
                    recSigStr1.Visibility = Visibility.Visible;
                    recSigStr2.Visibility = Visibility.Visible;
                    recSigStr3.Visibility = Visibility.Visible;
                    recSigStr4.Visibility = Visibility.Visible;
                    recSigStr5.Visibility = Visibility.Visible;
                    recSigStr1.Fill = recSigStr2.Fill = recSigStr3.Fill = recSigStr4.Fill = recSigStr5.Fill = Brushes.Green;
                }
                else if (modem.SignalQuality > 60)
                {
                    recSigStr1.Visibility = Visibility.Visible;
                    recSigStr2.Visibility = Visibility.Visible;
                    recSigStr3.Visibility = Visibility.Visible;
                    recSigStr4.Visibility = Visibility.Visible;
                    // Hidden rather than Collapsed keeps the remaining bars in their fixed
                    // positions.
                    recSigStr5.Visibility = Visibility.Hidden;
                    recSigStr1.Fill = recSigStr2.Fill = recSigStr3.Fill = recSigStr4.Fill = Brushes.Green;
                }
                else if (modem.SignalQuality > 40)
                {
                    recSigStr1.Visibility = Visibility.Visible;
                    recSigStr2.Visibility = Visibility.Visible;
                    recSigStr3.Visibility = Visibility.Visible;
                    recSigStr4.Visibility = Visibility.Hidden;
                    recSigStr5.Visibility = Visibility.Hidden;
                    recSigStr1.Fill = recSigStr2.Fill = recSigStr3.Fill = Brushes.Orange;
                }
                else if (modem.SignalQuality > 20)
                {
                    recSigStr1.Visibility = Visibility.Visible;
                    recSigStr2.Visibility = Visibility.Visible;
                    recSigStr3.Visibility = Visibility.Hidden;
                    recSigStr4.Visibility = Visibility.Hidden;
                    recSigStr5.Visibility = Visibility.Hidden;
                    recSigStr1.Fill = recSigStr2.Fill = Brushes.Orange;
                }
                else if (modem.SignalQuality >= 0)
                {
                    recSigStr1.Visibility = Visibility.Visible;
                    recSigStr2.Visibility = Visibility.Hidden;
                    recSigStr3.Visibility = Visibility.Hidden;
                    recSigStr4.Visibility = Visibility.Hidden;
                    recSigStr5.Visibility = Visibility.Hidden;
                    recSigStr1.Fill = Brushes.Red;
                }
                canModem.ToolTip = SolvoZo.Goldfish.Languages.Language.Signal + ": " + modem.ConnectionType + " " + modem.SignalQuality + "%";
            }
        }

        /// <summary>
        /// An Invalid fix shows the GPS grid with no bars and hides the map button. Any other
        /// accuracy shows the map button, with Strong as three green bars, Good as two orange, and
        /// Poor or VeryPoor as one red. Any other value leaves the bars unchanged, but the tooltip
        /// is still rewritten.
        /// </summary>
        private void ShowGPS(GpsStatus gps)
        {
            if (!gps.IsSupported)
            {
                gridGPS.Visibility = Visibility.Collapsed;
                bdrMap.Visibility = Visibility.Collapsed;
            }
            else
            {
                modemOrGps = true;
                if (IsSelected)
                    IsSelected = true; //set correct size

                if (gps.Location.Accuracy == GpsPosition.SignalQualityEnum.Invalid)
                {
                    gridGPS.Visibility = Visibility.Visible;
                    bdrMap.Visibility = Visibility.Collapsed;
                    recGpsQual1.Visibility = Visibility.Hidden;
                    recGpsQual2.Visibility = Visibility.Hidden;
                    recGpsQual3.Visibility = Visibility.Hidden;
                    gridGPS.ToolTip = SolvoZo.Goldfish.Languages.Language.Signal + ": " + Squid.Languages.Language.None;
                }
                else
                {
                    gridGPS.Visibility = Visibility.Visible;
                    bdrMap.Visibility = Visibility.Visible;
                    if (gps.Location.Accuracy == GpsPosition.SignalQualityEnum.Strong)
                    {
                        recGpsQual1.Visibility = Visibility.Visible;
                        recGpsQual2.Visibility = Visibility.Visible;
                        recGpsQual3.Visibility = Visibility.Visible;
                        recGpsQual1.Fill = recGpsQual2.Fill = recGpsQual3.Fill = Brushes.Green;
                    }
                    else if (gps.Location.Accuracy == GpsPosition.SignalQualityEnum.Good)
                    {
                        recGpsQual1.Visibility = Visibility.Visible;
                        recGpsQual2.Visibility = Visibility.Visible;
                        recGpsQual3.Visibility = Visibility.Hidden;
                        recGpsQual1.Fill = recGpsQual2.Fill = Brushes.Orange;
                    }
                    else if (gps.Location.Accuracy == GpsPosition.SignalQualityEnum.Poor || gps.Location.Accuracy == GpsPosition.SignalQualityEnum.VeryPoor)
                    {
                        recGpsQual1.Visibility = Visibility.Visible;
                        recGpsQual2.Visibility = Visibility.Hidden;
                        recGpsQual3.Visibility = Visibility.Hidden;
                        recGpsQual1.Fill = Brushes.Red;
                    }
                    // The accuracy name is localised by looking up the enum's name string in the
                    // StringManager.
                    gridGPS.ToolTip = SolvoZo.Goldfish.Languages.Language.Signal + ": " + Localisation.StringManager.GetString(gps.Location.Accuracy.ToString()) + "\n" + Squid.Languages.Language.Latitude + ": " + gps.Location.LatitudeDegMinSec + "\n" + Squid.Languages.Language.Longitude + ": " + gps.Location.LongitudeDegMinSec;

                }
            }
        }

        /// <summary>
        /// Blends linearly from red at 0 through yellow at 50 to green at 100. For 75, red is 255 −
        /// 5.1 × 25 = 127.5, which the byte cast truncates to 127. For 20, green is 5.1 × 20 = 102,
        /// giving (255, 102, 0).
        /// </summary>
        private System.Windows.Media.Brush PercentToBrush(int val)
        {
            if (val >= 50)
            {
                return new SolidColorBrush(Color.FromRgb((byte)(255 - (5.1F * (val - 50))), 255, 0));
            }
            else if (val < 50)
            {
                float green = 5.1F * val;
                return new SolidColorBrush(Color.FromRgb(255, (byte)green, 0));
            }
            return Brushes.Red;
        }

        private void bdrMap_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the popup map for the instrument's name and location, anchored to the map
            // button that was clicked.
            Main.ShowPopupMap(instrument.Name, instrument.Location, bdrMap);
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Two local bullets are ordered by instrument type name, then by serial number. Local
        /// bullets come before remote ones and after containers. If either instrument is null, this
        /// bullet sorts after the other. A null argument or any other type throws
        /// NotSupportedException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is InstrumentBullet)
            {
                try
                {
                    int result = instrument.InstrumentTypeName.CompareTo(((InstrumentBullet)obj).instrument.InstrumentTypeName);
                    if (result == 0)
                        return instrument.SerialNumber.CompareTo(((InstrumentBullet)obj).instrument.SerialNumber);
                    return result;
                }
                catch (NullReferenceException)
                {
                    return 1; //the instrument became null because the instrument was disconnected.
                }
            }
            else if (obj is RemoteInstrumentBullet)
            {
                return -1; //local bullets are sorted ahead of remote bullets
            }
            else if (obj is ContainerBullet)
            {
                return 1; //containers (USBDK) are sorted ahead of local bullets
            }
            else
            {
                throw new NotSupportedException("invalid comparison");
            }
        }

        #endregion

        //event handlers
        private void btnMeasurement_Click(object sender, RoutedEventArgs e)
        {
            DoMeasurement();
        }

        private void btnLiveData_Click(object sender, RoutedEventArgs e)
        {
            DoLiveData();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            DoDownload();
        }

        private void btnConfigure_Click(object sender, RoutedEventArgs e)
        {
            DoConfigure();
        }

        private void btnStartStop_Click(object sender, RoutedEventArgs e)
        {
            DoStartStop();
        }

        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            // Starts a sensitivity calibration with no correction. The button stays disabled until
            // CalibrationComplete fires.
            instrument.StartCalibration(CalibrationType.Sensitivity, CalibrationCorrectionType.None);
            instrument.CalibrationComplete += Instrument_CalibrationComplete;
            btnCalibrate.IsEnabled = false;
        }

        /// <summary>
        /// Unsubscribes itself first, so each click gets exactly one completion. The button and the
        /// message box are then updated through the control's dispatcher.
        /// </summary>
        private void Instrument_CalibrationComplete(InstrumentBase sender, bool success, string status, float correction)
        {
            instrument.CalibrationComplete -= Instrument_CalibrationComplete;
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                btnCalibrate.IsEnabled = true;
                if (success)
                {
                    System.Windows.Forms.MessageBox.Show("Calibration Successful", SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Calibration Failed", SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }));
        }
    }
}
