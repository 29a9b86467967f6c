/*
 * Builds one WPF tile for a remote instrument, showing its serial and type, an icon and border
 * colour picked from the type prefix, and a status badge with either an online/offline state or
 * the time since its last update. The constructor fills the tile and subscribes to the
 * instrument's Updated event. The Loaded handler and each Updated event call UpdateStatus.
 * UpdateStatus asks CheckIsOnline for a live answer only when the last update is under an hour
 * old, and otherwise falls back to ShowAge. The Connect button runs core.Connect on a
 * BackgroundWorker behind a progress popup, then forces a remote search. Close removes the tile
 * and detaches the Updated handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using SolvoZo.Betta.Data;
using SolvoZo.Squid.Languages;
using SolvoZo.Goldfish.Client.Instrument;
using SolvoZo.Betta.Communication;
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;

namespace SolvoZo.Goldfish.Client
{
    public partial class RemoteInstrumentBullet : System.Windows.Controls.UserControl, IComparable
    {
        public RemoteInstrument Instrument
        {
            get
            {
                return this.instrument;
            }
        }

        /// <summary>
        /// InitializeComponent has to run first because the named XAML elements used below are null
        /// until it has loaded the markup.
        /// </summary>
        public RemoteInstrumentBullet(Main mainWindow, GoldfishCore core, RemoteInstrument instrument)
        {
            InitializeComponent();
            this.core = core;
            this.instrument = instrument;
            this.mainWindow = mainWindow;

            //Labels
            this.btnMeasurement.Label = SolvoZo.Squid.Languages.Language.Measurements;
            this.btnMeasurement.ToolTip = SolvoZo.Squid.Languages.Language.Measurements;
            this.btnConnect.Label = SolvoZo.Squid.Languages.Language.Connect;
            this.btnConnect.ToolTip = SolvoZo.Squid.Languages.Language.ConnectInstrument;

            //Define the style and text
            this.txtName.Text = instrument.serial;
            // Without a type the name is just the serial; with one it becomes serial, comma, type.
            if (instrument.type != null)
            {
                this.txtName.Text = this.txtName.Text + ", " + instrument.type;
            }
            string imgName = "instruments";
            // A null type gets the optimus icon and a green border. Only types starting with
            // "CR:1" also get the optimus icon, and only CR:15 to CR:19 change the border. A type
            // such as "CR:10" keeps the XAML border, and every other type keeps the "instruments"
            // icon.
            switch (instrument.type)
            {
                case null:
                    {
                        imgName = "optimus";
                        bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 94, 55));
                        break;
                    }
                default:
                    {
                        var type = instrument.type;
                        if (type.StartsWith("CR:1"))
                        {
                            imgName = "optimus";
                            if (type.StartsWith("CR:15"))
                            {
                                bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 171, 0));
                            }
                            else if (type.StartsWith("CR:16"))
                            {
                                bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 48, 57));
                            }
                            else if (type.StartsWith("CR:17"))
                            {
                                bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 94, 55));
                            }
                            else if (type.StartsWith("CR:18"))
                            {
                                bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 44, 95));
                            }
                            else if (type.StartsWith("CR:19"))
                            {
                                bdrMain.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(164, 77, 196));
                            }
                        }
                        break;
                    }
            }
            // new Uri(string) accepts only absolute URIs, so each path from GetPath must be
            // absolute or the constructor throws here.
            this.imgBullet.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath(imgName)));
            this.imgMeasurement.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("measurement")));
            this.imgConnect.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("connect_wireless")));
            this.imgCloud.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("optimus_cloud")));

            // The instrument keeps a reference to this tile through the handler until Close
            // detaches it.
            this.instrument.Updated += new EventHandler(Instrument_Updated);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A placeholder shows until the asynchronous UpdateStatus replaces it.
            this.txtAge.Text = SolvoZo.Goldfish.Languages.Language.Checking + "…";
            bdrAge.ToolTip = null;
            UpdateStatus();
        }

        /// <summary>
        /// Runs on the UI thread, since it is called from Loaded and through Dispatcher.Invoke, so
        /// the code after the await also touches controls on that thread. LastUpdated is compared
        /// with UTC now, so it is treated as UTC. For example, 30 minutes old gives TotalHours 0.5,
        /// and the online check runs. Three hours old, or an instrument not behind ICS (a null
        /// result), falls through to the plug icon and the age text.
        /// </summary>
        private async void UpdateStatus()
        {
            DateTime now = DateTime.Now;
            now = now.ToUniversalTime();
            // A LastUpdated in the future gives a negative age. That still passes the one-hour
            // test, and ShowAge would show it as one minute.
            TimeSpan age = now.Subtract(this.instrument.LastUpdated);
            if (age.TotalHours <= 1) // one hour
            {
                var online = await CheckIsOnline();
                if (online.HasValue)
                {
                    this.bdrAge.ToolTip = null;
                    this.canPlug.Visibility = Visibility.Collapsed;
                    this.imgCloud.Visibility = Visibility.Visible;
                    if (online.Value)
                    {
                        this.txtAge.Text = Languages.Language.Online;
                        this.bdrAge.BorderBrush = Brushes.Green;
                    }
                    else
                    {
                        this.txtAge.Text = Languages.Language.Offline;
                        this.bdrAge.BorderBrush = Brushes.DarkRed;
                    }
                    return;
                }
            }
            this.canPlug.Visibility = Visibility.Visible;
            this.imgCloud.Visibility = Visibility.Collapsed;
            ShowAge(age);
        }

        /// <summary>
        /// Returns null when the instrument isn't reached through ICS, so the caller shows the age
        /// instead. It returns false when the hub can't be started, when the invocation throws, or
        /// when the server answers false. Each call opens its own connection to the "command" hub.
        /// </summary>
        private async Task<bool?> CheckIsOnline()
        {
            if (IcsHelper.IsUsingIcs(this.instrument.ipAddress))
            {
                var icsConnection = SignalRHelper.CreateConnection(IcsHelper.GetServer(this.instrument.ipAddress), "command", true);
                try
                {
                    await icsConnection.StartAsync();
                }
                catch (Exception)
                {
                    return false;
                }
                bool connected = false;
                try
                {
                    connected = await icsConnection.InvokeAsync<bool>("CheckInstrumentConnection", this.instrument.serial, this.instrument.authKey);
                }
                catch (Exception)
                {
                }
                // Shutdown is fire-and-forget so the result returns at once. DisposeAsync is
                // chained to run only after StopAsync completes.
                icsConnection.StopAsync().ContinueWith(x => icsConnection.DisposeAsync());
                return connected;
            }
            return null;
        }

        /// <summary>
        /// For example, 90 minutes gives age.Hours 1 and age.Minutes 30, so the text shows hours
        /// and the tooltip shows hours and minutes. 26 hours shows 1 day, with 2 hours in the
        /// tooltip.
        /// </summary>
        private void ShowAge(TimeSpan age)
        {
            // Anything under two minutes, such as 30 seconds or 1 minute 50 seconds, uses the
            // singular format with 1.
            if (age.TotalMinutes < 2) // two minutes
            {
                this.txtAge.Text = String.Format(SolvoZo.Goldfish.Languages.Language.XMinute, 1);
                this.bdrAge.ToolTip = String.Format(SolvoZo.Goldfish.Languages.Language.LastConnectedAgo, String.Format(SolvoZo.Goldfish.Languages.Language.XMinute, 1));
            }
            else if (age.TotalHours < 1) // one hour
            {
                // age.Minutes is only the minutes component, but the total is under an hour here,
                // so it equals the whole minutes. For example, 45.7 minutes shows 45.
                this.txtAge.Text = String.Format(SolvoZo.Goldfish.Languages.Language.XMinutes, age.Minutes);
                this.bdrAge.ToolTip = String.Format(SolvoZo.Goldfish.Languages.Language.LastConnectedAgo, String.Format(SolvoZo.Goldfish.Languages.Language.XMinutes, age.Minutes));
            }
            else if (age.TotalDays < 1) // one day
            {
                this.txtAge.Text = String.Format(SolvoZo.Goldfish.Languages.Language.XHours, age.Hours);
                this.bdrAge.ToolTip = String.Format(SolvoZo.Goldfish.Languages.Language.LastConnectedAgo2, String.Format(SolvoZo.Goldfish.Languages.Language.XHours, age.Hours), String.Format(SolvoZo.Goldfish.Languages.Language.XMinutes, age.Minutes));
            }
            else
            {
                this.txtAge.Text = String.Format(SolvoZo.Goldfish.Languages.Language.XDays, age.Days);
                this.bdrAge.ToolTip = String.Format(SolvoZo.Goldfish.Languages.Language.LastConnectedAgo2, String.Format(SolvoZo.Goldfish.Languages.Language.XDays, age.Days), String.Format(SolvoZo.Goldfish.Languages.Language.XHours, age.Hours));
            }
            // The colour doesn't depend on the branch above. Five hours stays dark gray, seven
            // hours turns dark red.
            if (age.TotalHours >= 6) // 6 hours
            {
                this.bdrAge.BorderBrush = Brushes.DarkRed;
            }
            else
            {
                this.bdrAge.BorderBrush = Brushes.DarkGray;
            }
        }

        /// <summary>
        /// Updated may be raised off the UI thread, so the status refresh is marshalled through the
        /// Dispatcher. A TaskCanceledException from Invoke is swallowed so it never reaches the
        /// code raising Updated.
        /// </summary>
        private void Instrument_Updated(object sender, EventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    UpdateStatus();
                });
            }
            catch (TaskCanceledException)
            {
                // do nothing
            }
        }

        /// <summary>
        /// The popup is shown on the UI thread, and the blocking connect runs on a background
        /// thread so the window stays responsive. BackgroundWorker raises RunWorkerCompleted back
        /// on the thread that started it.
        /// </summary>
        private void DoConnect()
        {
            progress = new SolvoZo.GUILibrary.ProgressPopup(SolvoZo.Squid.Languages.Language.ConnectInstrument);
            progress.Status = SolvoZo.Squid.Languages.Language.Connecting;
            progress.Show();

            System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(bw_DoWork);
            worker.RunWorkerCompleted += this.bw_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after both success and handled failure. It hides the popup and forces a remote
            // search so the instrument list is refreshed.
            if (this.progress != null)
            {
                this.progress.Hide();
                this.progress = null;
            }
            this.core.ForceRemoteSearch();
        }

        /// <summary>
        /// Tries ipAddress first, and a success returns at once. On a CommunicationException with
        /// no ipAddress2, the error is shown and the method stops. Otherwise the failure is logged
        /// and ipAddress2 is tried with the same port, serial, cpuId and authKey. Exception types
        /// other than CommunicationException are not caught here.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.core.Connect(this.instrument.ipAddress, this.instrument.port, this.instrument.serial,
                                this.instrument.cpuId, this.instrument.authKey);
                return;
            }
            catch (SolvoZo.Betta.Communication.CommunicationException err)
            {
                if (instrument.ipAddress2 == null)
                {
                    // DoWork runs on a pool thread, so the error dialog is raised through the
                    // Dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        SolvoZo.SMS.Error.ErrorDisplay.Show(err);
                    });
                    return;
                }
                SolvoZo.SMS.Error.Logger.Information(err, "Information.RemoteInstrument", "Failed public IP, trying private", null);
            }
            try
            {
                this.core.Connect(this.instrument.ipAddress2, this.instrument.port, this.instrument.serial,
                                this.instrument.cpuId, this.instrument.authKey);
            }
            catch (SolvoZo.Betta.Communication.CommunicationException err) 
            {
                this.Dispatcher.Invoke(() =>
                {
                    SolvoZo.SMS.Error.ErrorDisplay.Show(err);
                });
            }
        }

        /// <summary>
        /// These three are set once in the constructor and read by the handlers below.
        /// </summary>
        private GoldfishCore core;
        private RemoteInstrument instrument;
        private Main mainWindow;

        /// <summary>
        /// Detaching the handler stops later Updated events from refreshing a tile that has already
        /// been removed. refreshList is passed straight to the main window.
        /// </summary>
        internal void Close(bool refreshList)
        {
            this.mainWindow.RemoveInstrument(this, refreshList);
            this.instrument.Updated -= this.Instrument_Updated;
        }
        #region IComparable Members

        /// <summary>
        /// Two remote tiles are ordered by type, then by serial. String.Compare puts a null type
        /// before any string. Against an InstrumentBullet or ContainerBullet the result is 1, so
        /// remote tiles sort after those. Any other argument, including null, throws
        /// NotSupportedException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is RemoteInstrumentBullet)
            {
                int compare = String.Compare(this.instrument.type, ((RemoteInstrumentBullet)obj).instrument.type);
                if (compare == 0)
                    return String.Compare(this.instrument.serial, ((RemoteInstrumentBullet)obj).instrument.serial);
                else
                    return compare;
            }
            else if (obj is InstrumentBullet)
            {
                return 1;
            }
            else if (obj is ContainerBullet)
            {
                return 1;
            }
            throw new NotSupportedException("invalid comparison");
        }

        #endregion

        /// <summary>
        /// Set by DoConnect and cleared by bw_RunWorkerCompleted once the popup is hidden.
        /// </summary>
        private SolvoZo.GUILibrary.ProgressPopup progress;
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            this.DoConnect();
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnMeasurement_Click(object sender, RoutedEventArgs e)
        {
            // The measurements view is looked up by the serial alone.
            this.mainWindow.ShowInstrumentMeasurements(this.instrument.serial);
        }
    }
}
