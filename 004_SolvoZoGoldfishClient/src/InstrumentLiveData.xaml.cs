/*
 * Runs a WPF monitor window for one connected sound level meter: it shows instrument details, live
 * gauges and a history graph, and a status bar with battery, memory, modem and GPS state. The
 * constructor fills static labels. Window_Loaded reads instrument details on background tasks,
 * sorts the supported live data types into checkable lists, restores the saved selection and
 * starts two timers. The one-second update timer sends any changed selection to StartLiveData,
 * rebuilds the gauges and pushes LiveData into them or the graph. The ten-second peripheral timer
 * refreshes the status bar. Both timers stop themselves while their work runs and restart
 * afterwards, and Window_Closed clears them, detaches the instrument and saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Live;
using SolvoZo.Betta.Communication;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.GUILibrary;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for InstrumentLiveData.xaml
    /// </summary>
    public partial class InstrumentLiveData : Window
    {
        /// <summary>
        /// Stored from the constructor argument.
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// The instrument this window monitors; set to null in Window_Closed, after which the
        /// null-conditional reads in the status and update paths yield nothing instead of calling
        /// the device.
        /// </summary>
        private SLM instrument;
        /// <summary>
        /// Starts as InstrumentTypeName and is replaced by ModelNumber when that read succeeds; its
        /// prefix picks the tab image and border colour and it is shown in txtType.
        /// </summary>
        private String type;
        private string name;
        /// <summary>
        /// The exact ordered list last passed to StartLiveData; compared element by element on each
        /// tick, so order as well as content decides whether a restart is sent.
        /// </summary>
        private List<String> currentLiveTypes;
        /// <summary>
        /// Fires every second on a thread pool thread; its handler stops it, marshals to the UI
        /// thread and restarts it at the end, so two updates never overlap.
        /// </summary>
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// Fires every ten seconds; stopped on each tick and restarted by GetPeripheralStatus once
        /// the status read has finished.
        /// </summary>
        private System.Timers.Timer peripheralTimer;
        /// <summary>
        /// Gauges in the same order as currentLiveTypes, so meters[i] receives the i-th value of
        /// instrument.LiveData.
        /// </summary>
        List<Gauge> meters = new List<Gauge>();
        /// <summary>
        /// Maps each live data type name to the list it belongs in; a name not found here goes to
        /// the Other list. The "Advanced" and any unlisted category values have no switch case and
        /// also land in Other via the default branch.
        /// </summary>
        static readonly Dictionary<String, String> categories = new Dictionary<String, String>()
        {
            {"LAF", "SPL"},
            {"LCF", "SPL"},
            {"LZF", "SPL"},
            {"LAS", "SPL"},
            {"LCS", "SPL"},
            {"LZS", "SPL"},
            {"LAI", "SPL"},
            {"LCI", "SPL"},
            {"LZI", "SPL"},
            {"LAeq", "Leq"},
            {"LCeq", "Leq"},
            {"LZeq", "Leq"},
            {"LAeqT", "Leq"},
            {"LAPeak", "Peak"},
            {"LCPeak", "Peak"},
            {"LZPeak", "Peak"},
            {"LAeqI", "Other"},
            {"Ln1", "Advanced"},
            {"Ln5", "Advanced"},
            {"Ln10", "Advanced"},
            {"Ln50", "Advanced"},
            {"Ln90", "Advanced"},
            {"Ln95", "Advanced"},
            {"Ln99", "Advanced"},
            {"31.5Hz", "Octave"},
            {"63Hz", "Octave"},
            {"125Hz", "Octave"},
            {"250Hz", "Octave"},
            {"500Hz", "Octave"},
            {"1KHz", "Octave"},
            {"2KHz", "Octave"},
            {"4KHz", "Octave"},
            {"8KHz", "Octave"},
            {"16KHz", "Octave"},
            {"6.3Hz3", "ThirdOctave"},
            {"8Hz3", "ThirdOctave"},
            {"10Hz3", "ThirdOctave"},
            {"12.5Hz3", "ThirdOctave"},
            {"16Hz3", "ThirdOctave"},
            {"20Hz3", "ThirdOctave"},
            {"25Hz3", "ThirdOctave"},
            {"31.5Hz3", "ThirdOctave"},
            {"40Hz3", "ThirdOctave"},
            {"50Hz3", "ThirdOctave"},
            {"63Hz3", "ThirdOctave"},
            {"80Hz3", "ThirdOctave"},
            {"100Hz3", "ThirdOctave"},
            {"125Hz3", "ThirdOctave"},
            {"160Hz3", "ThirdOctave"},
            {"200Hz3", "ThirdOctave"},
            {"250Hz3", "ThirdOctave"},
            {"315Hz3", "ThirdOctave"},
            {"400Hz3", "ThirdOctave"},
            {"500Hz3", "ThirdOctave"},
            {"630Hz3", "ThirdOctave"},
            {"800Hz3", "ThirdOctave"},
            {"1KHz3", "ThirdOctave"},
            {"1.25KHz3", "ThirdOctave"},
            {"1.6KHz3", "ThirdOctave"},
            {"2KHz3", "ThirdOctave"},
            {"2.5KHz3", "ThirdOctave"},
            {"3.15KHz3", "ThirdOctave"},
            {"4KHz3", "ThirdOctave"},
            {"5KHz3", "ThirdOctave"},
            {"6.3KHz3", "ThirdOctave"},
            {"8KHz3", "ThirdOctave"},
            {"10KHz3", "ThirdOctave"},
            {"12.5KHz3", "ThirdOctave"},
            {"16KHz3", "ThirdOctave"},
            {"20KHz3", "ThirdOctave"}
        };
        /// <summary>
        /// Created in Window_Loaded only when the instrument reports live data types; null
        /// otherwise, which is why tabControl_SelectionChanged uses a null-conditional call.
        /// </summary>
        private Betta.Live.Graph graph;
        /// <summary>
        /// Persists the selected tab and checked data types under the key "LiveData"; created only
        /// when live data exists, so Window_Closing returns early if it is null.
        /// </summary>
        private FormStateStore formState;
        /// <summary>
        /// Instrument clock minus local clock, measured once at load; adding it to DateTime.Now
        /// gives the displayed instrument time without asking the device every second.
        /// </summary>
        private TimeSpan timeOffset;
        /// <summary>
        /// Becomes true the first time a peripheral status reports modem or GPS support, so the
        /// connectivity section is revealed once and stays visible.
        /// </summary>
        private bool hasConnectivity = false;
        /// <summary>
        /// True when SupportedLiveDataTypes is non-empty; gates list building, gauge layout, state
        /// saving and live data polling.
        /// </summary>
        private bool hasLiveData = false;
        /// <summary>
        /// Set in Window_Closing so a status read that finishes after closing has begun does not
        /// write to the controls.
        /// </summary>
        private bool isClosing;


        /// <summary>
        /// Sets up icons, localized labels and the brand image; only ModelNumber and Name are read
        /// from the device here, and everything else waits for Window_Loaded.
        /// </summary>
        public InstrumentLiveData(GoldfishCore core, SLM instrument)
        {
            this.InitializeComponent();

            this.core = core;
            this.instrument = instrument;

            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = Languages.Language.Monitor;

            this.SizeChanged += new SizeChangedEventHandler(this.window_SizeChanged);
            // Detached again in Window_Closed so a closed window is not kept alive or asked to
            // close twice.
            this.instrument.Disconnected += this.instrument_Disconnected;

            imgHistory.Source = new BitmapImage(new Uri(ImageManager.GetPath("livedata")));
            imgLive.Source = new BitmapImage(new Uri(ImageManager.GetPath("meter")));

            var imagename = "instruments";
            this.type = this.instrument.InstrumentTypeName;
            name = "";
            // If the device cannot answer, the window closes and the constructor returns before
            // any labels are filled; ShowWindow then catches the failed Show.
            try
            {
                this.type = this.instrument.ModelNumber;
                name = this.instrument.Name;
            }
            catch (CommunicationException)
            {
                this.Close();
                return;
            }
            this.Title = Languages.Language.Monitor + " - " + name;
            
            // Order of these prefix tests matters: "CR:816..." also starts with "CR:8", so it must
            // be tested first or it would get the "cr800" image instead of "optimus". Any type
            // matching no prefix keeps the "instruments" image.
            if (this.type.StartsWith("CR:816"))
            {
                imagename = "optimus";
            }
            else if(this.type.StartsWith("CR:15"))
            {
                imagename = "optimus";
                // Some model families also recolour the tab control border; the others keep the
                // default border.
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(240, 171, 0)); // gold
            }
            else if (this.type.StartsWith("CR:16"))
            {
                imagename = "optimus";
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(158, 48, 57)); // ruby
            }
            else if (this.type.StartsWith("CR:17"))
            {
                imagename = "optimus";
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(39, 94, 55)); // emerald
            }
            else if (this.type.StartsWith("CR:18"))
            {
                imagename = "optimus";
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 44, 95)); // sapphire
            }
            else if (this.type.StartsWith("CR:19"))
            {
                imagename = "optimus";
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(164, 77, 196)); // amethyst
            }
            else if (this.type.StartsWith("NNR"))
            {
                imagename = "optimus";
                tabControl.BorderBrush = new SolidColorBrush(Color.FromRgb(164, 77, 196)); // amethyst
            }
            else if (this.type.StartsWith("CR:12"))
            {
                imagename = "doseBadge2";
            }
            else if (this.type.StartsWith("CR:8"))
            {
                imagename = "cr800";
            }
            else if (this.type.StartsWith("CR:2"))
            {
                imagename = "cr800";
            }
            else if (this.type.StartsWith("RC:"))
            {
                imagename = "reader";
            }

            // Uses the larger variant of the chosen image only when ImageManager has one, e.g.
            // "optimus_large" if present, otherwise plain "optimus".
            if (ImageManager.Exists(imagename + "_large"))
            {
                imagename = imagename + "_large";
            }

            this.expAdvanced.Header = Languages.Language.StatisticalLevels_Ln;
            this.expMA.Header = Languages.Language.MovingAverage;
            this.expother.Header = Languages.Language.OtherValues;
            this.expLaq.Header = Languages.Language.Leq;
            this.expPeak.Header = Languages.Language.Peak;
            this.expOctave13.Header = Languages.Language._13Octave;
            this.expOctave11.Header = Languages.Language._11Octave;
            this.imgMonitorTab.Source = new BitmapImage(new Uri(ImageManager.GetPath(imagename)));
            this.tabLiveHeader.Text = Languages.Language.LiveDataBasic;
            this.tabHistoryHeader.Text = Languages.Language.LiveDataHistory;
            this.btnLiveTypes.Content = Languages.Language.ChangeLiveDataTypes;

            this.lblBattery.Text = Languages.Language.Battery;
            this.lblMemory.Text = Languages.Language.Memory;
            this.lblSignalStrength.Text = Languages.Language.SignalStrength;
            this.lblSignalType.Text = Languages.Language.SignalType;
            this.lblSignalQuality.Text = Languages.Language.GPSQuality;
            this.label1.Text = Squid.Languages.Language.SerialNumber;
            this.label2.Text = Squid.Languages.Language.Type;
            this.label6.Text = Languages.Language.Version;
            this.label3.Text = Squid.Languages.Language.CurrentTime;
            this.label5.Text = Languages.Language.LastCalibration;
            this.label5_Copy.Text = Squid.Languages.Language.CalibrationOffset;
            this.lblCust.Text = Squid.Languages.Language.Name;

            this.lblPreAmpSerial.Text = Squid.Languages.Language.PreampSerial;
            this.lblPreAmpType.Text = Squid.Languages.Language.PreampType;
            this.lblMicSerial.Text = Squid.Languages.Language.MicSerial;
            this.lblMicType.Text = Squid.Languages.Language.MicType;

            this.lblInfo.Text = Squid.Languages.Language.Information;
            this.lblCali.Text = Languages.Language.UserCalibration;
            this.lblMicPreamp.Text = Languages.Language.MicPreamp;
            this.lblStatus.Text = Squid.Languages.Language.Status;
            this.lblConnectivity.Text = Languages.Language.Connectivity;
            this.lblNoLiveData.Text = Languages.Language.NoLiveDataAvailable;

            // only show connectivity when it's actually known to be supported
            this.lblConnectivity.Visibility = Visibility.Hidden;
            this.final.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Raised by the instrument on a thread that may not be the UI thread, so Close is
        /// marshalled through the dispatcher, since WPF windows may only be closed from their
        /// owning thread.
        /// </summary>
        private void instrument_Disconnected(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                this.Close();
            }));
        }

        /// <summary>
        /// Opens at most one monitor window per instrument across the whole application, tracked in
        /// the static openInstruments list; a null instrument or one that needs a software update
        /// opens nothing.
        /// </summary>
        public static void ShowWindow(GoldfishCore core, SLM instrument)
        {
            if (instrument == null) { return; }
            if (!openInstruments.Contains(instrument) && !instrument.SoftwareUpdateRequired)
            {
                // Registered before construction so a second call during setup finds it;
                // Window_Closed removes it again.
                openInstruments.Add(instrument);
                InstrumentLiveData window = new InstrumentLiveData(core, instrument);

                // Show throws InvalidOperationException when the constructor already closed the
                // window after a communication failure; that case is ignored.
                try
                {
                    window.Show();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Shared by all windows of this type; entries are added in ShowWindow and removed in
        /// Window_Closed.
        /// </summary>
        private static List<SLM> openInstruments = new List<SLM>();

        /// <summary>
        /// Rebuilds the gauge rows from currentLiveTypes so the wrap point follows the new width;
        /// the new gauges start empty and are filled on the next update tick.
        /// </summary>
        private void window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.hasLiveData)
            {
                this.grdGauages.Children.Clear();
                meters.Clear();
                StackPanel stack = new StackPanel(); stack.Orientation = Orientation.Horizontal;
                foreach (var type in currentLiveTypes)
                {
                    var meter = new Gauge();
                    meter.Width = 250;
                    meter.Height = 250;
                    this.meters.Add(meter);
                    var panel = new Grid();
                    panel.Width = 280;
                    panel.Height = 280;
                    panel.Children.Add(meter);
                    stack.Children.Add(panel);

                    // Wraps when one more 280-wide panel would not fit. With ActualWidth 900:
                    // after two panels 3×280 = 840 fits, after three 4×280 = 1120 does not, so
                    // rows hold three gauges. A flush on the last item leaves an empty row to be
                    // added below.
                    if ((stack.Children.Count + 1) * 280 > grdGauages.ActualWidth)
                    {
                        grdGauages.Children.Add(stack);
                        stack = new StackPanel(); stack.Orientation = Orientation.Horizontal;
                    }
                }
                grdGauages.Children.Add(stack);
            }
        }

        /// <summary>
        /// Returns null once Window_Closed has cleared instrument instead of calling the device.
        /// </summary>
        private PeripheralStatus ReadPeripheralStatus()
        {
            return instrument?.GetPeripheralStatus();
        }

        /// <summary>
        /// Loads instrument details, builds the live data type lists, restores saved choices and
        /// then starts both timers; any CommunicationException or NullReferenceException during the
        /// detail reads closes the window before the timers exist.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            #region Load informations
            try
            {
                // The clock is read on a thread pool thread and the offset applied in a
                // continuation that also runs off the UI thread, hence Dispatcher.Invoke to set
                // txtTime. Example: if the instrument clock is 5 seconds ahead, timeOffset is +5 s
                // and every later tick shows local time plus 5 s.
                System.Threading.Tasks.Task.Run(() =>
                {
                    return instrument.GetClock();
                }).ContinueWith((x) =>
                {
                    timeOffset = x.Result.Subtract(DateTime.Now);

                    Dispatcher.Invoke(() => txtTime.Text = DateTime.Now.Add(timeOffset).ToString());
                });

                txtCustomerDetails.Text = name;
                txtSerial.Text = instrument.SerialNumber;
                txtFirmware.Text = this.instrument.FirmwareVersion.ToString();
                txtType.Text = type;
                // Blank names are shown as "---", the same placeholder used for the calibration,
                // microphone and preamplifier fields below.
                if (txtCustomerDetails.Text == "")
                {
                    txtCustomerDetails.Text = "---";
                }

                // Not awaited, so loading continues while the recording state is read; the
                // start/stop button text is set when that read returns.
                UpdateRunningDisplay();

                // With no supported types, only the "no live data" border is shown, and graph,
                // formState and currentLiveTypes stay null.
                if (this.instrument.SupportedLiveDataTypes.Count == 0)
                {
                    this.hasLiveData = false;
                    bdrNoLiveData.Visibility = Visibility.Visible;
                }
                else
                {
                    this.hasLiveData = true;

                    #region Live Data Types
                    // One list per expander; each item starts unchecked and the saved selection is
                    // applied further down.
                    List<THCheckedListBoxItem> LeqItems = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> SPLItems = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> MAitems = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> Oct = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> Thirds = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> Advanced = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> Other = new List<THCheckedListBoxItem>();
                    List<THCheckedListBoxItem> PeakItems = new List<THCheckedListBoxItem>();
                    foreach (var item in this.instrument.SupportedLiveDataTypes)
                    {
                        // Moving-average types are recognised first, either by the two display
                        // names held in the instrument settings or by containing "eq,", so such a
                        // name never reaches the category table even if it is listed there.
                        if (item == instrument.GetSettings("leqt1displayname")
                            || item == instrument.GetSettings("leqt2displayname")
                            || item.Contains("eq,"))
                        {
                            MAitems.Add(new THCheckedListBoxItem(false, item));
                            continue;
                        }

                        if (categories.ContainsKey(item))
                        {
                            switch (categories[item])
                            {
                                case "Leq": LeqItems.Add(new THCheckedListBoxItem(false, item)); break;
                                case "SPL": SPLItems.Add(new THCheckedListBoxItem(false, item)); break;
                                case "Peak": PeakItems.Add(new THCheckedListBoxItem(false, item)); break;
                                // Octave and third-octave items get a third constructor argument
                                // with every "K" lowered, e.g. "1KHz" gives "1kHz" and "1.25KHz3"
                                // gives "1.25kHz3".
                                case "Octave": Oct.Add(new THCheckedListBoxItem(false, item, item.Replace("K", "k"))); break;
                                case "ThirdOctave": Thirds.Add(new THCheckedListBoxItem(false, item, item.Replace("K", "k"))); break;
                                case "Other": Other.Add(new THCheckedListBoxItem(false, item)); break;
                                default: Other.Add(new THCheckedListBoxItem(false, item)); break;
                            }
                        }
                        else
                        {
                            Other.Add(new THCheckedListBoxItem(false, item));
                        }
                    }

                    // Selects the tab at index 2 as the default; a saved "Tab" entry restored
                    // below overrides it.
                    this.tabControl.SelectedIndex = 2;
                    lstLiveDataTypes.ItemsSource = LeqItems.ToArray();
                    lstPeakLiveDataTypes.ItemsSource = PeakItems.ToArray();
                    lstSPLLiveDataTypes.ItemsSource = SPLItems.ToArray();
                    lstLiveDataTypesOct.ItemsSource = Oct.ToArray();
                    lstLiveDataTypesOct3.ItemsSource = Thirds.ToArray();
                    lstLiveDataTypesAdvanced.ItemsSource = Advanced.ToArray();
                    lstLiveDataTypesOther.ItemsSource = Other.ToArray();
                    lstLiveDataTypesMA.ItemsSource = MAitems.ToArray();

                    // An empty category hides both its list and its expander, so only groups the
                    // instrument supports are offered.
                    if (Oct.Count == 0)
                    {
                        lstLiveDataTypesOct.Visibility = Visibility.Hidden;
                        expOctave11.Visibility = Visibility.Hidden;
                    }
                    if (Thirds.Count == 0)
                    {
                        lstLiveDataTypesOct3.Visibility = Visibility.Hidden;
                        expOctave13.Visibility = Visibility.Hidden;
                    }
                    if (Advanced.Count == 0)
                    {
                        lstLiveDataTypesAdvanced.Visibility = Visibility.Hidden;
                        expAdvanced.Visibility = Visibility.Hidden;
                    }
                    if (PeakItems.Count == 0)
                    {
                        lstPeakLiveDataTypes.Visibility = Visibility.Hidden;
                        expPeak.Visibility = Visibility.Hidden;
                    }
                    if (SPLItems.Count == 0)
                    {
                        expSpl.Visibility = Visibility.Hidden;
                        lstSPLLiveDataTypes.Visibility = Visibility.Hidden;
                    }
                    if (LeqItems.Count == 0)
                    {
                        expLaq.Visibility = Visibility.Hidden;
                        lstLiveDataTypes.Visibility = Visibility.Hidden;
                    }
                    if (MAitems.Count == 0)
                    {
                        expMA.Visibility = Visibility.Hidden;
                        lstLiveDataTypesMA.Visibility = Visibility.Hidden;
                    }
                    if (Other.Count == 0)
                    {
                        expother.Visibility = Visibility.Hidden;
                        lstLiveDataTypesOther.Visibility = Visibility.Hidden;
                    }
                    #endregion

                    // Starts empty so the first update tick sees a difference from any checked
                    // items and calls StartLiveData; with nothing checked the counts match and no
                    // live data is requested.
                    this.currentLiveTypes = new List<string>();
                    this.graph = new Graph();
                    this.gridGraph.Children.Add(graph);
                    formState = new FormStateStore("LiveData", GoldfishCore.MAIN_PATH);
                }
                #region Calibration data
                // Each device property is read on a thread pool thread; after the await the code
                // resumes on the UI thread, so the text boxes can be set directly. A null tuple
                // throws NullReferenceException and closes the window.
                var liveCalibration = await System.Threading.Tasks.Task.Run(() => { return instrument.LastUserCalibration; });
                txtLastCal.Text = liveCalibration.Item1;
                txtLastCal_Copy.Text = liveCalibration.Item2;
                if (txtLastCal.Text == "")
                {
                    txtLastCal.Text = "---";
                }
                if (txtLastCal_Copy.Text == "")
                {
                    txtLastCal_Copy.Text = "---";
                }
                #endregion

                #region Microphone Details
                var micDetails = await System.Threading.Tasks.Task.Run(() => { return instrument.MicrophoneDetails; });
                txtMicSerial.Text = micDetails.Item1;
                txtMicType.Text = micDetails.Item2;
  
                if (txtMicSerial.Text == "")
                {
                    txtMicSerial.Text = "---";
                }
                if (txtMicType.Text == "")
                {
                    txtMicType.Text = "---";
                }
                #endregion

                #region Preamplifier Details
                var preampDetails = await System.Threading.Tasks.Task.Run(() => { return instrument.PreamplifierDetails; });
                txtPreAmpSerial.Text = preampDetails.Item1;
                txtPreAmpType.Text = preampDetails.Item2;
                if (txtPreAmpSerial.Text == "")
                {
                    txtPreAmpSerial.Text = "---";
                }
                if (txtPreAmpType.Text == "")
                {
                    txtPreAmpType.Text = "---";
                }
                #endregion
            }
            catch (CommunicationException)
            {
                // Any device failure while loading details closes the window and returns before
                // the timers are created, so no periodic polling ever starts for it.
                this.Close();
                return;
            }
            catch(NullReferenceException)
            {
                this.Close();
                return;
            }
            #endregion

            if (hasLiveData)
            {
                // Runs only when live data exists, because formState is created only in that
                // branch.
                formState.Load();

                if (formState.State.ContainsKey("Tab"))
                {
                    if (formState.State["Tab"] == "Live")
                    {
                        this.tabControl.SelectedItem = this.tabLive;
                    }
                    if (formState.State["Tab"] == "History")
                    {
                        this.tabControl.SelectedItem = this.tabHistory;
                    }
                }

                // Records whether any saved type matched an item actually offered by this
                // instrument; when none matched, a default selection is applied.
                var state = false;
                if (formState.State.ContainsKey("DataType"))
                {
                    // The saved value has the form "LAeq;LAF;"; RemoveEmptyEntries drops the empty
                    // piece after the trailing semicolon.
                    var list = formState.State["DataType"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in list)
                    {
                        // Each saved name is searched in all eight lists and every matching item
                        // is checked; names the instrument no longer supports simply find no
                        // match.
                        foreach (THCheckedListBoxItem i in lstLiveDataTypes.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstLiveDataTypesOct.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstLiveDataTypesOct3.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstLiveDataTypesAdvanced.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstSPLLiveDataTypes.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstPeakLiveDataTypes.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstLiveDataTypesMA.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                        foreach (THCheckedListBoxItem i in lstLiveDataTypesOther.Items)
                        {
                            if (i.Value == item)
                            {
                                i.IsChecked = true;
                                state = true;
                            }
                        }
                    }
                }

                // Fallback selection: checks the items named LAeq or LAF that are present in
                // lstLiveDataTypes; if neither is there, nothing is checked.
                if (state == false)
                {
                    foreach (THCheckedListBoxItem i in lstLiveDataTypes.Items)
                    {
                        if (i.Value == "LAeq")
                        {
                            i.IsChecked = true;
                        }
                        else if (i.Value == "LAF")
                        {
                            i.IsChecked = true;
                        }
                    }
                }
                // The checked flags were set on the bound items directly, so the list is refreshed
                // to redraw them.
                lstLiveDataTypes.Items.Refresh();
            }

            // Created only after loading finished; the handler restarts it itself, so it acts as a
            // one-second delay between completed updates.
            this.updateTimer = new System.Timers.Timer(1000);
            this.updateTimer.Elapsed += this.updateTimer_Elapsed;
            this.updateTimer.Start();

            this.peripheralTimer = new System.Timers.Timer(10 * 1000);
            this.peripheralTimer.Elapsed += this.peripheralTimer_Elapsed;
            // Enabled before the first status read; that read restarts the timer when done, and
            // each tick stops it again.
            this.peripheralTimer.Enabled = true;
            // Fills the status bar immediately instead of waiting ten seconds for the first tick.
            await GetPeripheralStatus();
        }

        /// <summary>
        /// Tears down in an order that stops further device calls: detach the disconnect handler,
        /// stop live data (ignoring a lost connection), drop the instrument from the open list and
        /// clear the field, then stop and release both timers.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (instrument != null)
            {
                instrument.Disconnected -= this.instrument_Disconnected;
                try
                {
                    this.instrument.StopLiveData();
                }
                catch (CommunicationException)
                {
                }
            }
            this.SizeChanged -= new SizeChangedEventHandler(this.window_SizeChanged);
            openInstruments.Remove(instrument);
            // After this every later handler sees a null instrument; the update tick catches the
            // resulting NullReferenceException and the status read gets null data.
            instrument = null;

            if (updateTimer != null)
            {
                this.updateTimer.Stop();
                this.updateTimer.Dispose();
                this.updateTimer.Elapsed -= this.updateTimer_Elapsed;
            }
            if (peripheralTimer != null)
            {
                this.peripheralTimer.Stop();
                this.peripheralTimer.Dispose();
                this.peripheralTimer.Elapsed -= this.peripheralTimer_Elapsed;
            }

            // Nulling the fields makes any Elapsed event already queued return at its first check
            // instead of touching disposed timers.
            updateTimer = null;
            peripheralTimer = null;
        }

        /// <summary>
        /// Saves the selected tab and every checked data type to formState before the window
        /// closes; windows without live data return at the guard and never set isClosing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!hasLiveData || formState == null) { return; }
            this.isClosing = true;

            // The stored state is rebuilt from scratch, so a tab other than Live or History leaves
            // no "Tab" entry and the default index is used next time.
            formState.State.Clear();
            if (tabControl.SelectedItem == tabLive)
            {
                formState.State.Add("Tab", "Live");
            }
            if (tabControl.SelectedItem == tabHistory)
            {
                formState.State.Add("Tab", "History");
            }

            // Builds the semicolon-terminated list read back in Window_Loaded, e.g. checked LAeq
            // and LAF give "LAeq;LAF;".
            StringBuilder sb = new StringBuilder();
            foreach (THCheckedListBoxItem item in lstLiveDataTypes.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstLiveDataTypesOct.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstLiveDataTypesOct3.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstLiveDataTypesAdvanced.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstLiveDataTypesOther.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstLiveDataTypesMA.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstPeakLiveDataTypes.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            foreach (THCheckedListBoxItem item in lstSPLLiveDataTypes.Items)
            {
                if (item.IsChecked)
                {
                    sb.Append(item.Value);
                    sb.Append(';');
                }
            }
            formState.State["DataType"] = sb.ToString();
            formState.Save();
        }

        /// <summary>
        /// Runs first on a thread pool thread from the timer; it stops the timer, re-invokes itself
        /// on the UI thread and returns. The UI-thread call repeats the null check and Stop, then
        /// does the real work and restarts the timer at the end.
        /// </summary>
        private async void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.updateTimer == null)
            {
                return;
            }
            this.updateTimer.Stop();

            if (!this.CheckAccess())
            {
                var method = new System.Timers.ElapsedEventHandler(this.updateTimer_Elapsed);
                // Dispatcher.Invoke returns once the UI-thread call reaches its first await, but
                // the timer stays stopped until that call finishes, so ticks cannot pile up.
                this.Dispatcher.Invoke(method, new object[] { sender, e });
                return;
            }

            #region LiveDataTypes
            if (this.hasLiveData)
            {
                try
                {
                    // Collects checked items in a fixed list order (Leq, octave, third octave,
                    // Advanced, Other, moving average, Peak, SPL); this order decides gauge order
                    // and the order sent to StartLiveData.
                    List<String> newLiveTypes = new List<String>();
                    foreach (THCheckedListBoxItem item in lstLiveDataTypes.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstLiveDataTypesOct.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstLiveDataTypesOct3.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstLiveDataTypesAdvanced.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstLiveDataTypesOther.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstLiveDataTypesMA.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstPeakLiveDataTypes.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }
                    foreach (THCheckedListBoxItem item in lstSPLLiveDataTypes.Items)
                    {
                        if (item.IsChecked) { newLiveTypes.Add(item.Value); }
                    }

                    // Example: current [LAeq, LAF] and new [LAeq, LAF] give no change; new [LAF,
                    // LAeq] has equal count but differs at index 0, so a restart is sent.
                    var changed = false;
                    if (currentLiveTypes.Count != newLiveTypes.Count)
                    {
                        changed = true;
                    }
                    else
                    {
                        for (int i = 0; i < currentLiveTypes.Count; i++)
                        {
                            if (currentLiveTypes[i] != newLiveTypes[i])
                            {
                                changed = true;
                                break;
                            }
                        }
                    }

                    if (changed)
                    {
                        // Sent before currentLiveTypes is updated, so if StartLiveData throws, the
                        // old list is kept and the same change is retried on the next tick.
                        instrument.StartLiveData(newLiveTypes);

                        // Rebuilds one gauge per selected type using the same wrapping rule as
                        // window_SizeChanged, then clears the graph so old series don't mix with
                        // the new selection.
                        this.currentLiveTypes = newLiveTypes;
                        this.meters.Clear();
                        this.grdGauages.Children.Clear();
                        StackPanel stack = new StackPanel(); stack.Orientation = Orientation.Horizontal;
                        foreach (var type in currentLiveTypes)
                        {
                            var meter = new Gauge();
                            meter.Width = 250;
                            meter.Height = 250;
                            this.meters.Add(meter);
                            var panel = new Grid();
                            panel.Width = 280;
                            panel.Height = 280;
                            panel.Children.Add(meter);
                            stack.Children.Add(panel);

                            if ((stack.Children.Count + 1) * 280 > grdGauages.ActualWidth)
                            {
                                grdGauages.Children.Add(stack);
                                stack = new StackPanel(); stack.Orientation = Orientation.Horizontal;
                            }
                        }
                        grdGauages.Children.Add(stack);
                        graph.Clear();
                    }

                    // Only the visible tab is fed. Live values go to gauges by index; values past
                    // the number of gauges are ignored and gauges past the number of values keep
                    // their last data.
                    if (tabControl.SelectedItem == this.tabLive)
                    {
                        var data = instrument.LiveData;
                        for (int i = 0; i < data.Count; i++)
                        {
                            if (i < meters.Count)
                            {
                                meters[i].Data = data[i];
                            }
                        }
                    }
                    if (tabControl.SelectedItem == this.tabHistory)
                    {
                        // The history graph takes the whole LiveData collection each tick.
                        graph.DataList = instrument.LiveData;
                    }
                }
                catch (NullReferenceException) { }
                catch (IndexOutOfRangeException) { }
                catch (NotSupportedException) { }
                catch (CommunicationException) { }
                // Called after the try, so it runs even when a read failed and one of the listed
                // exceptions was swallowed.
                graph.reloaded();
            }
            #endregion

            // Local time plus the offset measured at load; no device call is needed for the clock
            // display.
            txtTime.Text = DateTime.Now.Add(timeOffset).ToString();

            // Awaited before restarting the timer, so the recording-state read counts as part of
            // the same tick.
            await UpdateRunningDisplay();

            // Window_Closed may have cleared the timer during the awaits above; then it is not
            // restarted.
            if (this.updateTimer != null)
            {
                this.updateTimer.Start();
            }
        }

        /// <summary>
        /// Reads IsRecordingData on a thread pool thread; any of the caught exceptions leaves
        /// recording false, so an unreachable device shows the start button.
        /// </summary>
        private async Task UpdateRunningDisplay()
        {
            bool recording = false;
            await Task.Run(() =>
            {
                try
                {
                    recording = instrument.IsRecordingData;
                }
                catch (NotSupportedException) { }
                catch (CommunicationException) { }
                catch (NullReferenceException) { }
            });

            if (recording)
            {
                this.tbStartStop.Text = "   " + Languages.Language.StopMeasurement;
                this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
            }
            else
            {
                this.tbStartStop.Text = "   " + Languages.Language.StartMeasurement;
                this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
            }
        }

        /// <summary>
        /// Stops the timer and runs the status refresh on the UI thread; GetPeripheralStatus
        /// restarts the timer when it finishes, so the ten seconds count from the end of one read
        /// to the next tick.
        /// </summary>
        private void peripheralTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.peripheralTimer == null)
            {
                return;
            }
            this.peripheralTimer.Stop();

            this.Dispatcher.Invoke(new Func<Task>(this.GetPeripheralStatus));
        }

        /// <summary>
        /// Reads peripheral status off the UI thread, then updates the status bar unless closing
        /// has begun or no data came back (for example after instrument was cleared). Communication
        /// and null failures are ignored, and the timer is restarted in every case.
        /// </summary>
        private async Task GetPeripheralStatus()
        {
            try
            {
                var data = await Task.Run(() => { return instrument?.GetPeripheralStatus(); });
                if (!this.isClosing && data != null)
                {
                    this.ShowBattery(data.Power);
                    this.ShowMemory(data.Memory);
                    this.ShowModem(data.Modem);
                    this.ShowGPS(data.Gps);

                    // The connectivity label and panel are shown the first time modem or GPS
                    // support is reported.
                    if (!this.hasConnectivity && (data.Modem.IsSupported || data.Gps.IsSupported))
                    {
                        this.hasConnectivity = true;
                        this.lblConnectivity.Visibility = Visibility.Visible;
                        this.final.Visibility = Visibility.Visible;
                        this.sgnStackPanel.Visibility = Visibility.Visible;
                    } else if (!(data.Modem.IsSupported || data.Gps.IsSupported)) {
                        // When neither modem nor GPS is supported the signal panel is hidden
                        // again, but the connectivity label keeps its state.
                        this.sgnStackPanel.Visibility = Visibility.Hidden;
                    }
                }
            }
            catch (CommunicationException)
            {
            }
            catch (NullReferenceException)
            {
            }

            try
            {
                // The timer can be disposed by Window_Closed while the read was pending; the null
                // check covers the cleared field and the catch covers a disposal that happened
                // during the call.
                this.peripheralTimer?.Start();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Clears the graph on switching to History, so it shows only data gathered since the
        /// switch; graph is null when the instrument has no live data.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabControl.SelectedItem == this.tabHistory)
            {
                this.graph?.Clear();
            }
        }

        /// <summary>
        /// Shows the live data type picker while the toggle button is checked and hides it when
        /// unchecked.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.btnLiveTypes.Content = Languages.Language.ChangeLiveDataTypes;
            if (this.btnLiveTypes.IsChecked.Value)
            {
                this.bdrLiveTypes.Visibility = Visibility.Visible;
            }
            else
            {
                this.bdrLiveTypes.Visibility = Visibility.Hidden;
            }
        }

        #region Status Bar

        /// <summary>
        /// Underlines the hovered text block with a 1-pixel blue line; TextBlock_MouseLeave removes
        /// all decorations again.
        /// </summary>
        private void TextBlocCollapsedk_MouseEnter(object sender, MouseEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb != null)
            {
                tb.TextDecorations.Add(new TextDecoration(TextDecorationLocation.Underline, new Pen(Brushes.Blue, 1), 0.0, TextDecorationUnit.FontRecommended, TextDecorationUnit.FontRecommended));
            }
        }

        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb != null)
            {
                tb.TextDecorations.Clear();
            }
        }

        /// <summary>
        /// Restores blue text, and a blue underline when one is present, after the press colour set
        /// in TextBlock_MouseDown.
        /// </summary>
        private void TextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb != null)
            {
                tb.Foreground = Brushes.Blue;
                if (tb.TextDecorations.Count > 0)
                {
                    tb.TextDecorations[0].Pen.Brush = Brushes.Blue;
                }
            }
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb != null)
            {
                tb.Foreground = Brushes.LightBlue;
                if (tb.TextDecorations.Count > 0)
                {
                    tb.TextDecorations[0].Pen.Brush = Brushes.LightBlue;
                }
            }
        }

        /// <summary>
        /// Maps a percentage to a colour from red through yellow to green. At or above 50 red falls
        /// by 5.1 per point: 50 gives (255,255,0), 75 gives (127,255,0), 100 gives (0,255,0).
        /// </summary>
        private Brush PercentToBrush(int val)
        {
            if (val >= 50)
            {
                return new SolidColorBrush(Color.FromRgb((byte)(255 - (5.1f * (val - 50))), 255, 0));
            }
            else if (val < 50)
            {
                // Below 50 green rises by 5.1 per point from red: 0 gives (255,0,0), 25 gives
                // (255,127,0), 49 gives (255,249,0).
                float valtemp = 5.1f * val;
                return new SolidColorBrush(Color.FromRgb(255, (byte)valtemp, 0));
            }
            return Brushes.Red;
        }

        /// <summary>
        /// Shows external power as "E", an external battery as its voltage, and otherwise the
        /// internal battery percentage coloured by level; nothing changes when power status is
        /// unsupported.
        /// </summary>
        private void ShowBattery(PowerStatus batt)
        {
            if (batt.IsSupported)
            {
                if (batt.IsOnExternalPower)
                {
                    txtBattery.ToolTip = Languages.Language.ExternalPower;
                    txtBattery.Text = "E";
                }
                else if (batt.IsOnExternalBattery)
                {
                    // Tooltip gives the internal level and the external voltage to two decimals,
                    // while the text rounds it to whole volts, e.g. 12.46 V shows as "12 V".
                    txtBattery.ToolTip = Languages.Language.InternalBattery + ": " + batt.BatteryLevel + "%\n" + Languages.Language.ExternalBattery + ": " + Math.Round(batt.ExternalVoltage, 2) + " V";
                    txtBattery.Text = Math.Round(batt.ExternalVoltage) + " V";
                }
                else
                {
                    txtBattery.ToolTip = Languages.Language.BatteryStatus + ": " + batt.BatteryLevel + " %";
                    txtBattery.Text = batt.BatteryLevel + " %";
                    // Thresholds are strict: 61 % is green, 60 % and 21 % are gold, 20 % and below
                    // are red.
                    if (batt.BatteryLevel > 60)
                    {
                        txtBattery.Foreground = new SolidColorBrush(Color.FromRgb(3, 115, 25)); // ebony
                        txtBattery.FontWeight = FontWeights.Bold;
                    }
                    else if (batt.BatteryLevel > 20)
                    {
                        txtBattery.Foreground = new SolidColorBrush(Color.FromRgb(240, 171, 0)); // gold
                        txtBattery.FontWeight = FontWeights.Bold;
                    }
                    else
                    {
                        txtBattery.Foreground = new SolidColorBrush(Color.FromRgb(158, 48, 57)); // ruby
                        txtBattery.FontWeight = FontWeights.Bold;
                    }
                }
            }
        }

        /// <summary>
        /// Shows free measurement memory as a whole percentage with a coloured level and a tooltip
        /// of remaining time; "-- %" when the device reports unknown values, "---" when memory
        /// status is unsupported.
        /// </summary>
        private void ShowMemory(MemoryStatus mem)
        {
            if (mem.IsSupported)
            {
                // float.MinValue and TimeSpan.MaxValue are treated as unknown markers; either one
                // switches to the "-- %" display.
                if (mem.MeasurementUsed != float.MinValue && mem.TimeRemaining != TimeSpan.MaxValue)
                {
                    // Free percentage truncated to one decimal: used 37.46 gives 62.54, times 10
                    // floored is 625, so 62.5; the text then shows the integer part, 62 %, which
                    // is above 60 and coloured green.
                    double percent = Math.Floor((100f - mem.MeasurementUsed) * 10) / 10.0;
                    double percent2 = Math.Floor((100f - mem.AudioUsed) * 10) / 10.0;
                    // Remaining time keeps only days and hours; minutes and seconds are dropped
                    // before formatting.
                    String temp = Languages.Language.MemoryFree + ": " + percent + " %\n" + Helper.DisplayHelper.TimeSpanToString(new TimeSpan(mem.TimeRemaining.Days, mem.TimeRemaining.Hours, 0, 0));
                    // The audio line is added only when the device reports some audio use or audio
                    // time remaining.
                    if (mem.AudioUsed != 0f || mem.AudioTimeRemaining != TimeSpan.Zero)
                    {
                        temp = temp + "\n" + Languages.Language.Audio + ": " + percent2 + " %, " + Helper.DisplayHelper.TimeSpanToString(new TimeSpan(mem.AudioTimeRemaining.Days, mem.AudioTimeRemaining.Hours, 0, 0));
                    }
                    txtMemory.ToolTip = temp;
                    txtMemory.Text = ((int)percent).ToString() + " %";
                    // Memory uses a lower red threshold than battery: above 60 green, above 10
                    // gold, 10 and below red.
                    if ((int)percent > 60)
                    {
                        txtMemory.Foreground = new SolidColorBrush(Color.FromRgb(3, 115, 25)); // ebony
                        txtMemory.FontWeight = FontWeights.Bold;
                    }
                    else if ((int)percent > 10)
                    {
                        txtMemory.Foreground = new SolidColorBrush(Color.FromRgb(240, 171, 0)); // gold
                        txtMemory.FontWeight = FontWeights.Bold;
                    }
                    else
                    {
                        txtMemory.Foreground = new SolidColorBrush(Color.FromRgb(158, 48, 57)); // ruby
                        txtMemory.FontWeight = FontWeights.Bold;
                    }
                }
                else
                {
                    txtMemory.ToolTip = null;
                    txtMemory.Text = "-- %";
                }
            }
            else
            {
                txtMemory.Text = "---";
            }
        }

        /// <summary>
        /// Shows or hides the modem fields by support; when supported, the connection type is
        /// shortened and the signal quality shown with the same 60/20 colour thresholds as the
        /// battery.
        /// </summary>
        private void ShowModem(WirelessCommunicationStatus modem)
        {
            if (modem.IsSupported)
            {
                this.lblSignalType.Visibility = Visibility.Visible;
                this.lblSignalStrength.Visibility = Visibility.Visible;
                this.txtSignalType.Visibility = Visibility.Visible;
                this.txtSignalStrength.Visibility = Visibility.Visible;

                // Only GPRS, EGPRS, WCDMA and UMTS have short labels; any other connection type
                // leaves the field blank.
                if (modem.ConnectionType == "GPRS")
                {
                    txtSignalType.Text = "G";
                }
                else if (modem.ConnectionType == "EGPRS")
                {
                    txtSignalType.Text = "E";
                }
                else if (modem.ConnectionType == "WCDMA" || modem.ConnectionType == "UMTS")
                {
                    txtSignalType.Text = "3G";
                }
                else
                {
                    txtSignalType.Text = "";
                }

                txtSignalStrength.Text = modem.SignalQuality + " %";
                if (modem.SignalQuality > 60)
                {
                    this.txtSignalStrength.Foreground = new SolidColorBrush(Color.FromRgb(3, 115, 25)); // ebony
                    this.txtSignalStrength.FontWeight = FontWeights.Bold;
                }
                else if (modem.SignalQuality > 20)
                {
                    this.txtSignalStrength.Foreground = new SolidColorBrush(Color.FromRgb(240, 171, 0)); // gold
                    this.txtSignalStrength.FontWeight = FontWeights.Bold;
                }
                else
                {
                    this.txtSignalStrength.Foreground = new SolidColorBrush(Color.FromRgb(158, 48, 57)); // ruby
                    this.txtSignalStrength.FontWeight = FontWeights.Bold;
                }
            }
            else
            {
                this.lblSignalType.Visibility = Visibility.Hidden;
                this.lblSignalStrength.Visibility = Visibility.Hidden;
                this.txtSignalType.Visibility = Visibility.Hidden;
                this.txtSignalStrength.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shows or hides the GPS field by support; the accuracy value is turned into a string and
        /// used as a localisation key, so its displayed text comes from the string table.
        /// </summary>
        private void ShowGPS(GpsStatus gps)
        {
            if (gps.IsSupported)
            {
                this.lblSignalQuality.Visibility = Visibility.Visible;
                this.txtSignalQuality.Visibility = Visibility.Visible;

                this.txtSignalQuality.Text = Localisation.StringManager.GetString("" + gps.Location.Accuracy);
            }
            else
            {
                this.lblSignalQuality.Visibility = Visibility.Hidden;
                this.txtSignalQuality.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Toggles recording based on the state read just before the command, all on a thread pool
        /// thread; swallowed failures leave the state as it was, and the button is refreshed from
        /// the device afterwards either way.
        /// </summary>
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (!this.instrument.IsRecordingData)
                    {
                        instrument.StartMeasurement();
                    }
                    else
                    {
                        instrument.StopMeasurement();
                    } 
                }
                catch (NotSupportedException) { }
                catch (CommunicationException) { }
                catch (NullReferenceException) { }
            });

            await UpdateRunningDisplay();
        }

        #endregion
    }
}
