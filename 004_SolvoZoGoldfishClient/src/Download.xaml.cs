/*
 * Lists the measurements held on a connected instrument, lets the user pick some, tag them with a
 * person, place, project and optional group, and then downloads and stores them with optional time
 * history, octave and audio data. Window_Loaded restores saved form state and asks the instrument
 * for its list. The list arrives through instrument_DownloadCompleted and is passed to
 * core.StoreMeasurements, and core_StoreMeasurementCalled then fills the grid from
 * core.CurrentDownload. btnDownload_Click tags and stores the selection and requests time history,
 * core_StoreTimeHistoryCalled requests the follow-up data, and core_StoringComplete calls
 * DownloadFinished once the type in downloadFinishType has been stored. The shared flags
 * fetchingList and downloadInProgress decide which progress panel is updated and whether a
 * disconnect closes the window, and the static isOpen flag allows only one window at a time.
 */
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Client.Organisation;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Ics.Data;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using GoldfishLanguage = SolvoZo.Goldfish.Languages;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Timers.Timer;

namespace SolvoZo.Goldfish.Client
{
    public partial class Download : Window
    {
        /// <summary>
        /// Row model for the measurement grid, built once per listed measurement in
        /// core_StoreMeasurementCalled. Id holds the instrument's SequenceNum, and Id together with
        /// StartTime is how btnDownload_Click finds the raw measurement behind a selected row.
        /// </summary>
        public class GoldfishMeasurementDownload
        {
            private int id;
            private string name;
            private DateTime startTime;
            private DateTime endTime;
            private GoldfishMeasurementType type;
            private bool hasVoiceTag;

            public int Id
            {
                get => id;
                set => id = value;
            }

            public string Name
            {
                // Never returns null: an unset or null name reads as an empty string, so callers
                // can take Name.Length directly.
                get => name ?? "";
                set => name = value;
            }

            /// <summary>
            /// Date and TimeOfDay split StartTime into the grid's date and time columns.
            /// </summary>
            public DateTime Date => StartTime.Date;

            public TimeSpan TimeOfDay => StartTime.TimeOfDay;

            /// <summary>
            /// Computed from the two timestamps, e.g. a start of 10:00:00 and an end of 10:15:30
            /// give 00:15:30.
            /// </summary>
            public TimeSpan Duration => EndTime.Subtract(StartTime);

            public DateTime StartTime
            {
                get => startTime;
                set => startTime = value;
            }

            public DateTime EndTime
            {
                get => endTime;
                set => endTime = value;
            }

            public GoldfishMeasurementType Type
            {
                get => type;
                set => type = value;
            }

            /// <summary>
            /// ThirdOctaveFlag is checked before OctaveFlag, so a type with both flags is shown as
            /// third octave; a type with neither is shown as broadband.
            /// </summary>
            public string TypeString
            {
                get
                {
                    if (Type.HasFlag(GoldfishMeasurementType.ThirdOctaveFlag))
                        return GoldfishLanguage.Language._13Octave;
                    if (Type.HasFlag(GoldfishMeasurementType.OctaveFlag))
                        return GoldfishLanguage.Language._11Octave;
                    return GoldfishLanguage.Language.Broadband;
                }
            }

            public bool HasVoiceTag
            {
                get => hasVoiceTag;
                set => hasVoiceTag = value;
            }

            /// <summary>
            /// Derived from the Audio flag in Type rather than stored; btnDownload_Click reads it
            /// to decide whether audio must be fetched.
            /// </summary>
            public bool HasAudio => Type.HasFlag(GoldfishMeasurementType.Audio);

            /// <summary>
            /// Constant for every row, so when core_StoreMeasurementCalled adds a GroupDescriptor
            /// on member "Group" all rows fall into one single group.
            /// </summary>
            public bool Group => true;

            /// <summary>
            /// Defaults for a row before the listed values are copied in; endTime stays at the
            /// default DateTime until set.
            /// </summary>
            public GoldfishMeasurementDownload()
            {
                id = 0;
                Name = "";
                startTime = new DateTime();
                type = GoldfishMeasurementType.Basic;
                hasVoiceTag = false;
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances: ShowWindow sets it before creating a window
        /// and refuses to open another while it is true, and Window_Closing clears it.
        /// </summary>
        private static bool isOpen = false;

        private GoldfishCore core;
        private SolvoZo.Betta.Instrument.SLM instrument;
        /// <summary>
        /// Raw measurements from core.CurrentDownload; btnDownload_Click searches this list to turn
        /// selected rows back into measurements.
        /// </summary>
        List<SolvoZo.Betta.Data.Measurement> measurements = null;
        /// <summary>
        /// Rows bound to the grid. Downloaded rows are removed after each download, and
        /// DownloadFinished closes the window once this list is empty.
        /// </summary>
        List<GoldfishMeasurementDownload> gmList = null;
        /// <summary>
        /// Rows to open after the download; DownloadFinished ignores this list when toOpenGroup is
        /// above zero.
        /// </summary>
        List<GoldfishMeasurementDownload> toOpen = null;
        int toOpenGroup = 0;
        Main mainWindow = null;
        /// <summary>
        /// The three downloading flags describe the current selection (it has audio, octave data or
        /// a voice tag) and are reset at the start of each btnDownload_Click.
        /// </summary>
        bool downloadingAudio;
        bool downloadingOctaves;
        bool downloadingVoiceTag;
        /// <summary>
        /// True when time history and octave data are both expected, so the first "TimeHistory"
        /// storing completion must not yet end the download.
        /// </summary>
        bool waitForSecondTHDownload;
        /// <summary>
        /// While true, a disconnect does not close the window; it is set during list fetches and
        /// downloads.
        /// </summary>
        bool downloadInProgress;

        private Timer timerPreventAutoStart;

        LiveClient client;

        /// <summary>
        /// Routes progress events to the fetching panel instead of the download panel, and tells
        /// instrument_DownloadCompleted that a failed result belongs to a list request.
        /// </summary>
        bool fetchingList;

        /// <summary>
        /// Zero means no grouping; otherwise DownloadFinished links every downloaded measurement to
        /// this group id.
        /// </summary>
        int newGroupId = 0;
        bool downloadCancelled = false;

        /// <summary>
        /// The storing-complete type name that ends a download, chosen in btnDownload_Click from
        /// the ticked options.
        /// </summary>
        private string downloadFinishType = "Measurement";
        private List<SolvoZo.Betta.Data.Measurement> selectedMeasurements = new List<SolvoZo.Betta.Data.Measurement>();
        /// <summary>
        /// Instrument sequence numbers of the selection, passed to instrument.GetMeasurements for
        /// every follow-up request.
        /// </summary>
        private List<int> selectedMeasurementNumbers = new List<int>();

        private System.Windows.Shell.TaskbarItemInfo taskBarProgress;

        /// <summary>
        /// Persisted control values under the name "Download"; read in Window_Loaded and rewritten
        /// in Window_Closing.
        /// </summary>
        FormStateStore formState;

        private IList<DownloadJob> jobs;

        /// <summary>
        /// Localises every label, subscribes to core and instrument events, connects a LiveClient
        /// registered for storage status, and for "USB-MSD" connections starts a repeating timer.
        /// If the client cannot connect, client stays null and Window_Loaded closes the window.
        /// </summary>
        public Download( Main mainWindow, GoldfishCore core, SolvoZo.Betta.Instrument.SLM instrument, System.Collections.Generic.IList<SolvoZo.Ics.Data.DownloadJob> jobs = null )
        {
            InitializeComponent();
            this.core = core;
            this.instrument = instrument;
            this.mainWindow = mainWindow;
            this.jobs = jobs;

            Title = Squid.Languages.Language.Download;
            btnRefresh.Content = Squid.Languages.Language.Refresh;
            chkGroup.Content = GoldfishLanguage.Language.GroupDownloadedMeasurements;
            chkOpen.Content = GoldfishLanguage.Language.OpenAfterDownload;

            btnSelectAll.Content = GoldfishLanguage.Language.SelectAll;
            btnDownload.Content = Squid.Languages.Language.Download;
            btnClose.Content = Squid.Languages.Language.Cancel;
            btnCancelDownload.Content = Squid.Languages.Language.Cancel;
            lblFetching.Content = GoldfishLanguage.Language.FetchingMeasurementList_;

            grpOrganise.Header = GoldfishLanguage.Language.OrganiseIntoCategories;
            lblPlace.Content = GoldfishLanguage.Language.Place;
            lblPerson.Content = GoldfishLanguage.Language.Person;
            lblProject.Content = GoldfishLanguage.Language.Project;

            btnCreatePerson.ToolTip = GoldfishLanguage.Language.CreatePerson;
            btnCreatePlace.ToolTip = GoldfishLanguage.Language.CreatePlace;
            btnCreateProject.ToolTip = GoldfishLanguage.Language.CreateProject;

            lstMeasurements.Columns[0].Header = GoldfishLanguage.Language.NumberOrName;
            lstMeasurements.Columns[1].Header = Squid.Languages.Language.Type;
            lstMeasurements.Columns[2].Header = Squid.Languages.Language.Date;
            lstMeasurements.Columns[3].Header = Squid.Languages.Language.Time;
            lstMeasurements.Columns[4].Header = Squid.Languages.Language.Duration;
            lstMeasurements.Columns[5].Header = GoldfishLanguage.Language.VoiceTag;
            lstMeasurements.Columns[6].Header = GoldfishLanguage.Language.Audio;

            lblRecent.Content = GoldfishLanguage.Language.RecentDownloadsCloud;
            btnNewDownload.Content = GoldfishLanguage.Language.DownloadNewMeasurements;

            // Added as window resources so markup can look them up by key.
            Resources.Add("TickImage", new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("greentick"))));

            Resources.Add("GetOlderMeasurements", GoldfishLanguage.Language.GetOlderMeasurements);

            grbOptions.Header = Squid.Languages.Language.Options;

            chkDownloadTimeHistory.Content = GoldfishLanguage.Language.DownloadTimeHistoryBroadband;
            chkDownloadThirdOctave.Content = GoldfishLanguage.Language.DownloadTimeHistoryOctave;
            chkDownloadAudio.Content = GoldfishLanguage.Language.DownloadAudio;

            Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            imgCreatePerson.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_people")));
            imgCreatePlace.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_places")));
            imgCreateProject.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_project")));

            toOpen = new List<GoldfishMeasurementDownload>();
            gmList = new List<GoldfishMeasurementDownload>();

            // Each subscription here is undone in Window_Closing; without that the core would keep
            // a reference to the closed window and keep calling its handlers.
            core.StoreMeasurementCalled += core_StoreMeasurementCalled;
            core.StoreTimeHistoryCalled += core_StoreTimeHistoryCalled;
            core.StoreAudioCalled += core_StoreAudioCalled;
            core.StoreVoiceTagCalled += core_StoreVoiceTagCalled;
            core.StoringComplete += core_StoringComplete;

            try
            {
                // Connects to a local service on a fixed port to receive storage status; on
                // SocketException the user is warned and client stays null.
                client = new LiveClient("127.0.0.1", 7010, 0, new LiveRegisterPacket.RegistrationType[] { LiveRegisterPacket.RegistrationType.Storage });
                client.StorageStatusChangedEvent += client_StorageStatusChangedEvent;
            }
            catch (SocketException e)
            {
                Logger.Information( e, "Download.Info", "Unable to connect Live Client" );
                MessageBox.Show("NoiseTools is unable to connect! Please check your firewall settings.", GoldfishLanguage.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // These handlers may later be moved to another instrument instance by
            // GetInstrumentReference.
            instrument.Disconnected += instrument_Disconnected;
            instrument.DownloadCompleted += instrument_DownloadCompleted;
            instrument.DownloadProgressChanged += instrument_DownloadProgressChanged;
            taskBarProgress = new System.Windows.Shell.TaskbarItemInfo();
            TaskbarItemInfo = taskBarProgress;

            // Stays disabled until lstMeasurements_SelectionChanged sees at least one selected
            // row.
            btnDownload.IsEnabled = false;

            cmbGroup.Items.Clear();
            // For "USB-MSD" connections the ResetAutoStart command is repeated every 60 000 ms
            // (one minute); Window_Loaded also sends it once at start.
            if (instrument.ConnectionTypeName == "USB-MSD")
            {
                timerPreventAutoStart = new Timer(60000.0);
                timerPreventAutoStart.Elapsed += timerPreventAutoStart_Elapsed;
                timerPreventAutoStart.Start();
            }

            // Loaded in Window_Loaded and saved in Window_Closing.
            formState = new FormStateStore("Download", GoldfishCore.MAIN_PATH);

            CommonTasks.AddUpdateTask(GetType().Name, "", GoldfishLanguage.Language.DownloadMeasurements, "", "download");
        }

        /// <summary>
        /// Does nothing for a null instrument, for one that reports SoftwareUpdateRequired, or
        /// while another window is open; otherwise the window is shown modeless.
        /// </summary>
        public static void ShowWindow( Main mainWindow, GoldfishCore core, SolvoZo.Betta.Instrument.SLM instrument )
        {
            if (instrument is null)
                return;
            if (!(instrument.SoftwareUpdateRequired || isOpen))
            {
                isOpen = true;
                Download download = new Download(mainWindow, core, instrument);
                download.Show();
            }
        }

        /// <summary>
        /// Overload that forwards the jobs list; it checks only isOpen before opening.
        /// </summary>
        public static void ShowWindow( Main mainWindow, GoldfishCore core, SolvoZo.Betta.Instrument.SLM instrument, System.Collections.Generic.IList<SolvoZo.Ics.Data.DownloadJob> jobs)
        {
            if (!isOpen)
            {
                isOpen = true;
                Download download = new Download( mainWindow, core, instrument, jobs );
                download.Show();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread; stopping before the command and
        /// restarting afterwards keeps a slow command from overlapping the next tick and restarts
        /// the full 60-second interval.
        /// </summary>
        private void timerPreventAutoStart_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
        {
            timerPreventAutoStart.Stop();
            instrument.CustomCommand("ResetAutoStart");
            timerPreventAutoStart.Start();
        }

        /// <summary>
        /// May be raised off the UI thread, so Close is marshalled through the dispatcher; during a
        /// list fetch or download the window stays open and the completion path decides instead.
        /// </summary>
        private void instrument_Disconnected( object sender, EventArgs e )
        {
            Dispatcher.Invoke(() =>
            {
                if (!downloadInProgress)
                    Close();
            });
        }

        private void instrument_DownloadProgressChanged( object sender, SolvoZo.Betta.Instrument.DownloadProgressEventArgs e )
        {
            // Off the UI thread the handler re-posts itself with BeginInvoke and returns at once,
            // so the instrument's thread is not held up by UI work.
            if (!Dispatcher.CheckAccess() )
            {
                EventHandler<SolvoZo.Betta.Instrument.DownloadProgressEventArgs> eh = new EventHandler<SolvoZo.Betta.Instrument.DownloadProgressEventArgs>(instrument_DownloadProgressChanged);
                Dispatcher.BeginInvoke(eh, new object[] { sender, e });
                return;
            }

            // A list fetch has priority; otherwise progress is shown only while the download panel
            // is visible. Progress is a percentage from 0 to 100.
            if (fetchingList && gridFetching.Visibility == Visibility.Visible)
            {
                if (e.IsProgressIndeterminate)
                {
                    lblFetching.Content = GoldfishLanguage.Language.FetchingMeasurementList_;
                    proFecthing.IsIndeterminate = true;
                }
                else
                {
                    // Rounded to a whole percent for the label, e.g. 42.6 shows as 43.
                    lblFetching.Content = string.Format(GoldfishLanguage.Language.FetchingMeasurementListPercent, Math.Round(e.Progress));
                    // A value the progress bar rejects with ArgumentException only skips the bar
                    // update; the label is already set.
                    try
                    {
                        proFecthing.IsIndeterminate = false;
                        proFecthing.Value = e.Progress;
                    }
                    catch (ArgumentException) { }
                }
            }
            else if (gridProgress.Visibility == Visibility.Visible)
            {
                if (e.IsProgressIndeterminate)
                {
                    string str = "";

                    // Picks the indeterminate label: a time history gets its own preparing text, a
                    // measurement in the Preparing state reuses the fetching text, and anything
                    // else joins the localised status and type names.
                    if (e.MeasurementType == "TimeHistory")
                        str = Squid.Languages.Language.PreparingTimeHistoryDownload;
                    else if (e.MeasurementType == "Measurement" && e.Status == DownloadStatus.Preparing)
                        str = GoldfishLanguage.Language.FetchingMeasurementList_;
                    else
                        str = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType);
                    lblDownload.Content = str;
                    proDownload.IsIndeterminate = true;
                    taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
                }
                else
                {
                    // Time history and octave types share the time history texts, split only by
                    // whether the status is Processing; values show one decimal, e.g. 37.26 shows
                    // as "37.3".
                    if (e.MeasurementType == "TimeHistory" || e.MeasurementType == "ThirdOctave" || e.MeasurementType == "TimeHistoryThirdOctave")
                    {
                        if (e.Status == DownloadStatus.Processing)
                            lblDownload.Content = string.Format(GoldfishLanguage.Language.ProcessingTimeHistoryPercent, Math.Round(e.Progress, 1).ToString("0.0"));
                        else
                            lblDownload.Content = string.Format(Squid.Languages.Language.DownloadingTimeHistoryPercent, Math.Round(e.Progress, 1).ToString("0.0"));
                    }
                    else if (e.MeasurementType == "Audio")
                        lblDownload.Content = string.Format(GoldfishLanguage.Language.DownloadingAudioPercent, Math.Round(e.Progress, 1).ToString("0.0"));
                    else
                        lblDownload.Content = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType) + " " + Math.Round(e.Progress, 1).ToString("0.0") + "%";
                    try
                    {
                        proDownload.IsIndeterminate = false;
                        proDownload.Value = e.Progress;
                    }
                    catch (ArgumentException) { }

                    taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                    // The taskbar expects 0 to 1, so the percentage is divided by 100, e.g. 37.26
                    // becomes 0.3726.
                    taskBarProgress.ProgressValue = e.Progress / 100f;
                }
            }
        }

        /// <summary>
        /// Serves both list fetches and data downloads. A successful, non-empty result is handed to
        /// core.StoreMeasurements on the calling thread after the UI shows completion.
        /// </summary>
        private void instrument_DownloadCompleted( object sender, DownloadCompletedEventArgs e )
        {
            if (e.Successful && e.Measurements != null && e.Measurements.Count > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    lblDownload.Content = Squid.Languages.Language.DownloadCompleted;
                    proDownload.IsIndeterminate = false;
                    proDownload.Value = 100;
                    taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                });
                core.StoreMeasurements(e.Measurements);
            }
            else
            {
                // An empty or failed result during a list fetch clears the fetch flags and either
                // closes (instrument gone) or just hides the fetching panel; during a download it
                // ends the download through DownloadFinished.
                if (fetchingList)
                {
                    downloadInProgress = false;
                    fetchingList = false;
                    Dispatcher.Invoke(() =>
                    {
                        if (!instrument.IsConnected)
                            Close();
                        else
                            gridFetching.Visibility = Visibility.Hidden;
                    });
                }
                else
                    DownloadFinished();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread via Dispatcher.Invoke, then rebuilds the grid rows
        /// from core.CurrentDownload; the window closes instead if the instrument is no longer
        /// connected.
        /// </summary>
        private void core_StoreMeasurementCalled( object sender, EventArgs e )
        {

            if (!Dispatcher.CheckAccess())
            {
                EventHandler eh = new EventHandler(core_StoreMeasurementCalled);
                Dispatcher.Invoke(eh, new object[] { sender, e });
                return;
            }

            try
            {

                if (!instrument.IsConnected)
                {
                    Close();
                    return;
                }

                measurements = core.CurrentDownload;

                gmList.Clear();

                lstMeasurements.GroupDescriptors.Clear();

                bool isRC110 = false;

                // A "FakeMoreMeasurement" entry is not a row; it only marks that the list must be
                // shown grouped.
                foreach (BasicMeasurement meas in measurements)
                {

                    if (meas.TypeName == "FakeMoreMeasurement")
                    {
                        isRC110 = true;
                    }
                    else
                    {

                        GoldfishMeasurementDownload gm = new GoldfishMeasurementDownload();

                        // SequenceNum, StartTime and EndTime are cast directly, so they must hold
                        // an int and two DateTime values; Name is optional and a missing one
                        // leaves the row's empty name.
                        gm.Id = (int)meas.Get<BasicValue>("SequenceNum").Value;
                        gm.StartTime = (DateTime)meas.Get<BasicValue>("StartTime").Value;
                        gm.EndTime = (DateTime)meas.Get<BasicValue>("EndTime").Value;
                        BasicValue name = meas.Get<BasicValue>("Name");
                        
                        if (name != null && name.Value != null)
                            gm.Name = name.Value.ToString();

                        string type = (string)meas.Get<BasicValue>("Type").Value;
                        // A trailing "VT" marks a voice tag: it is cut off and written back to the
                        // measurement so the stored type is plain and Enum.Parse can match it,
                        // e.g. "BasicVT" becomes Basic with HasVoiceTag true.
                        if (type.EndsWith("VT"))
                        {
                            type = type.Remove(type.Length - 2);
                            meas.Remove("Type");
                            meas.Add(new BasicValue("Type", type ));
                            gm.HasVoiceTag = true;
                        }

                        gm.Type = (GoldfishMeasurementType)Enum.Parse(typeof(GoldfishMeasurementType), type);

                        gmList.Add(gm);
                    }
                }

                //deal with order of download

                if (instrument.InstrumentTypeName != "RC:110")
                    gmList.Sort((meas1, meas2) => meas1.StartTime.CompareTo(meas2.StartTime));
                else
                    gmList.Sort((meas1, meas2) => meas1.Id.CompareTo(meas2.Id));

                // The counter advances for every row, not only unnamed ones, so an unnamed row
                // gets its 1-based position in the sorted list, e.g. rows (unnamed, "Site A",
                // unnamed) become "1", "Site A", "3".
                int recentUnknown = 1;

                foreach (GoldfishMeasurementDownload meas in gmList)
                {
                    if (meas.Name == null || meas.Name.Length == 0)
                    {
                        meas.Name = recentUnknown.ToString();
                    }
                    recentUnknown++;
                }

                // A List raises no change notifications, so Rebind is needed for the grid to show
                // the refilled rows.
                lstMeasurements.ItemsSource = gmList;
                lstMeasurements.Rebind();

                // The list has arrived: clearing the flags sends later progress to the download
                // panel and lets a disconnect close the window.
                gridFetching.Visibility = Visibility.Hidden;
                downloadInProgress = false;
                fetchingList = false;

                if (isRC110)
                {
                    lstMeasurements.GroupDescriptors.Add(new Telerik.Windows.Data.GroupDescriptor { Member = "Group" });
                }

                // Selecting every row by default also enables the download button through
                // lstMeasurements_SelectionChanged.
                lstMeasurements.SelectAll();
                lstMeasurements.Focus();
            }
            catch (InvalidOperationException) { }
            catch (IndexOutOfRangeException) { }
        }

        /// <summary>
        /// The audio and voice-tag store events need no work here; a download ends through
        /// core_StoringComplete.
        /// </summary>
        private void core_StoreAudioCalled( object sender, EventArgs e )
        {
        }

        private void core_StoreVoiceTagCalled( object sender, EventArgs e )
        {
        }

        /// <summary>
        /// Chains follow-up requests after a time history is stored: octave data first, then audio.
        /// The instrument reference is refreshed first so requests go to the connected instance.
        /// </summary>
        private void core_StoreTimeHistoryCalled( object sender, EventArgs e )
        {
            GetInstrumentReference();

            bool userDownloadOctaves = false;
            bool userDownloadAudio = false;
            // Checkbox values are read on the UI thread because this handler may be called from
            // another thread.
            Dispatcher.Invoke(() =>
            {
                userDownloadOctaves = chkDownloadThirdOctave.IsChecked.Value;
                userDownloadAudio = chkDownloadAudio.IsChecked.Value;
            });
            // downloadingOctaves is cleared after the octave request, so on a later call the audio
            // branch is taken when audio or a voice tag is wanted.
            if (userDownloadOctaves && downloadingOctaves)
            {
                instrument.GetMeasurements(selectedMeasurementNumbers.ToArray(), "ThirdOctave");
                downloadingOctaves = false;
            }
            else if (userDownloadAudio && (downloadingAudio || downloadingVoiceTag))
                instrument.GetMeasurements(selectedMeasurementNumbers.ToArray(), "Audio");
        }

        /// <summary>
        /// Called after each stored data type. After a cancel any completion ends the download;
        /// otherwise only the type in downloadFinishType does.
        /// </summary>
        private void core_StoringComplete( string type )
        {
            if (downloadCancelled)
            {
                DownloadFinished();
            }
            else
            {
                if (type == downloadFinishType)
                {
                    // When octaves follow the time history, the first "TimeHistory" completion
                    // only clears the wait flag and the second one finishes, e.g. time history
                    // plus octaves without audio needs two completions.
                    if (waitForSecondTHDownload && downloadFinishType == "TimeHistory")
                        waitForSecondTHDownload = false;
                    else
                        DownloadFinished();
                }
            }
        }

        /// <summary>
        /// Storage status pushed by the LiveClient; the handler runs synchronously on the UI
        /// thread.
        /// </summary>
        private void client_StorageStatusChangedEvent( string status, float progress )
        {
            if (!Dispatcher.CheckAccess())
            {
                LiveClient.StorageStatusChangedEventHandler eh = new LiveClient.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);
                Dispatcher.Invoke(eh, new object[] { status, progress });
                return;
            }

            // An empty status hides the storage bar and its text.
            if(status == "" )
            {
                proStore.Visibility = Visibility.Hidden;
                viewStore.Visibility = Visibility.Hidden;
            }
            else
            {
                proStore.Visibility = Visibility.Visible;
                viewStore.Visibility = Visibility.Visible;

                // The localised Environment word is removed from the status, and "THAudioMarker"
                // is replaced with the localised Marker word.
                if(status.Contains(Squid.Languages.Language.Environment))
                {
                    status = status.Replace(Squid.Languages.Language.Environment, "");
                }
                else if (status.Contains("THAudioMarker"))
                {
                    status = status.Replace("THAudioMarker", Squid.Languages.Language.Marker);
                }
    
                lblStore.Content = status;

                // A progress of -1 means no known percentage and switches the bar to
                // indeterminate.
                if (progress == -1)
                {
                    proStore.IsIndeterminate = true;
                }
                else
                {
                    proStore.IsIndeterminate = false;
                    proStore.Value = progress;
                }
            }
        }

        /// <summary>
        /// Can be called from non-UI threads, so every UI change goes through Dispatcher.Invoke
        /// while the database work runs on the calling thread. It links the downloaded measurements
        /// to the chosen group, resets per-download state, opens what the user asked for and closes
        /// the window when no rows remain.
        /// </summary>
        private void DownloadFinished()
        {

            Dispatcher.Invoke(() =>
            {
                lblDownload.Content = string.Format( Squid.Languages.Language.StoringMeasurements, "", "");
                proDownload.IsIndeterminate = true;
                taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            });

            if (newGroupId != 0)
            {
                DBConnection db = core.MainDatabase;
                try
                {
                    db.Open();

                    // Ids already in the group are read first so a repeated call does not insert
                    // duplicate GroupLink rows.
                    List<int> alreadyInGroup = new List<int>();

                    DBCommand command = new DBCommand();
                    command.CommandText = "SELECT Measurement FROM GroupLink WHERE GroupID = @Group";
                    command.AddParameter("@Group", newGroupId);
                    DBReader reader = db.ExecuteReader(command);

                    while (reader.Read())
                    {
                        alreadyInGroup.Add(reader.GetInt(0));
                    }

                    reader.Close();
                    reader.Dispose();

                    // Ids of zero and ids already linked are skipped; ToArray copies the values
                    // before the loop.
                    foreach (int downloadedId in core.CurrentDownloadIdList.Values.ToArray())
                    {
                        if (downloadedId != 0 && !alreadyInGroup.Contains(downloadedId))
                        {
                            command = new DBCommand();
                            command.CommandText = "INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)";
                            command.AddParameter("@Group", newGroupId);
                            command.AddParameter("@ID", downloadedId);
                            db.Execute(command);
                        }
                    }

                }
                catch (DBException) { }
                finally
                {
                    db.Close();
                    db.Dispose();
                }
            }

            Dispatcher.Invoke(() =>
            {
                try
                {
                    // newGroupId is reset so a later call does not link again.
                    downloadInProgress = false;

                    selectedMeasurements.Clear();
                    selectedMeasurementNumbers.Clear();
                    newGroupId = 0;

                    mainWindow.RefreshMeasurementLists();

                    // A group takes priority; more than 20 single measurements need confirmation
                    // with No as default (21 asks, 20 opens at once); measurements are opened by
                    // serial number and start time.
                    if (toOpenGroup > 0)
                    {
                        mainWindow.OpenGroup(toOpenGroup);
                    }
                    else if (toOpen.Count > 20)
                    {
                        if (MessageBox.Show(
                              string.Format(GoldfishLanguage.Language.OpenXMeasurementsPopup, toOpen.Count),
                             Title,
                             MessageBoxButtons.YesNo,
                             MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                        {
                            foreach (Download.GoldfishMeasurementDownload i in toOpen)
                            {

                                mainWindow.OpenMeasurement(instrument.SerialNumber, i.StartTime);

                            }
                        }
                    }
                    else
                    {
                        foreach (Download.GoldfishMeasurementDownload i in toOpen)
                        {
                            mainWindow.OpenMeasurement(instrument.SerialNumber, i.StartTime);
                        }
                    }

                    gridProgress.Visibility = Visibility.Hidden;
                    taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;

                    // Once every listed row has been downloaded the window closes itself.
                    if (gmList.Count <= 0)
                    {
                        Close();
                    }
                }
                catch (NullReferenceException) { }
            });

        }

        private void btnClose_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Closes at once without a storage client or a connected instrument. Otherwise it fills
        /// the category lists, sets the options for the connection and instrument type, restores
        /// form state, applies the instrument's own defaults and starts the list request.
        /// </summary>
        private async void Window_Loaded( object sender, RoutedEventArgs e )
        {
            if (client is null || !instrument.IsConnected)
            {
                Close();
                return;
            }

            bdrRecent.Visibility = Visibility.Collapsed;

            // GetList puts the BLANK placeholder first so "no selection" can be chosen.
            cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
            cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
            cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);

            gridProgress.Visibility = Visibility.Hidden;

            if (instrument.ConnectionTypeName == "USB-MSD")
            {
                instrument.CustomCommand("ResetAutoStart");
            }

            // Download options.
            if (instrument.Connection.Method == SolvoZo.Betta.Communication.ConnectionMethod.UsbHid)
            {
                chkDownloadTimeHistory.IsChecked = true;
                chkDownloadThirdOctave.IsChecked = true;
                chkDownloadAudio.IsChecked = true;
            }
            else
            {
                chkDownloadTimeHistory.IsChecked = false;
                chkDownloadThirdOctave.IsChecked = false;
                chkDownloadThirdOctave.IsEnabled = false;
                chkDownloadAudio.IsChecked = false;
                chkDownloadAudio.IsEnabled = false;
                chkDownloadAudio.ToolTip = GoldfishLanguage.Language.NotRecommendedRemote;
            }

            // For these instrument types the voice-tag and audio columns are hidden and the
            // download options panel is collapsed; one type also shows the type column.
            if( instrument.InstrumentTypeName == "CR:800C" )
            {
                lstMeasurements.Columns[1].IsVisible = true;
                lstMeasurements.Columns[5].IsVisible = false;
                lstMeasurements.Columns[6].IsVisible = false;
                chkDownloadTimeHistory.IsEnabled = false;
                chkDownloadThirdOctave.IsEnabled = false;
                chkDownloadAudio.IsEnabled = false;
                pnlDownloadOptions.Visibility = Visibility.Collapsed;
            }
            else if(instrument.InstrumentTypeName == "RC:110" )
            {
                lstMeasurements.Columns[5].IsVisible = false;
                lstMeasurements.Columns[6].IsVisible = false;
                chkDownloadTimeHistory.IsEnabled = false;
                chkDownloadThirdOctave.IsEnabled = false;
                chkDownloadAudio.IsEnabled = false;
                pnlDownloadOptions.Visibility = Visibility.Collapsed;
            }
            else if(instrument.InstrumentTypeName == "CR:120" || instrument.InstrumentTypeName == "NoisePen" )
            {
                lstMeasurements.Columns[5].IsVisible = false;
                lstMeasurements.Columns[6].IsVisible = false;
                chkDownloadTimeHistory.IsEnabled = false;
                chkDownloadThirdOctave.IsEnabled = false;
                chkDownloadAudio.IsEnabled = false;
                pnlDownloadOptions.Visibility = Visibility.Collapsed;
            }
            else if(instrument.InstrumentTypeName == "Nova" )
            {
                pnlDownloadOptions.Visibility = Visibility.Collapsed;
            }

            // Form state.
            formState.Load();
            if (formState.State.ContainsKey("GroupList"))
            {
                // GroupList is a ';'-separated list and at most the first 10 names are restored,
                // e.g. "A;B;;C" gives A, B and C because empty entries are dropped.
                var groups = formState.State["GroupList"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for( int i = 0; i < Math.Min( 10, groups.Length ); i++ )
                    cmbGroup.Items.Add(groups[i]);
            }

            // With no saved names the localised default group label is the only entry.
            if (cmbGroup.Items.Count == 0)
                cmbGroup.Items.Add(Squid.Languages.Language.Group);

            cmbGroup.SelectedIndex = 0;
            // Window_Closing stores "Group" only when grouping was ticked, so a saved value also
            // re-ticks grouping.
            if (formState.State.ContainsKey("Group"))
            {
                cmbGroup.SelectedItem = formState.State["Group"];
                chkGroup.IsChecked = true;
            }

            if (formState.State.ContainsKey("OpenAfter"))
            {
                // An unreadable saved value leaves the checkbox as it was.
                try
                {
                    chkOpen.IsChecked = bool.Parse(formState.State["OpenAfter"]);
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }

            // Person, place and project are matched by their ToString text, which is how
            // Window_Closing saved them.
            if (formState.State.ContainsKey("Person"))
            {
                string perID = formState.State["Person"];
                foreach (Person per in core.People)
                {
                    if (per.ToString() == perID)
                    {
                        cmbPerson.SelectedItem = per;
                        break;
                    }
                }
            }

            if (formState.State.ContainsKey("Place"))
            {
                string plaID = formState.State["Place"];
                foreach (Place pla in core.Places)
                {
                    if (pla.ToString() == plaID)
                    {
                        cmbPlace.SelectedItem = pla;
                        break;
                    }
                }
            }
            if (formState.State.ContainsKey("Project"))
            {
                string proID = formState.State["Project"];
                foreach (Project pro in core.Projects)
                {
                    if (pro.ToString() == proID)
                    {
                        cmbProject.SelectedItem = pro;
                        break;
                    }
                }
            }

            // Set before the slow instrument calls so progress goes to the fetching panel and a
            // disconnect does not close the window mid-request.
            downloadInProgress = true;
            fetchingList = true;

            // Get default person, place and/or project from instrument if present.
            string res = instrument.GetSettings("Person");
            if (!string.IsNullOrEmpty(res))
            {
                bool wasCreated;
                Person pers = Person.FromInstrumentString(res, core.People, out wasCreated);
                if (wasCreated)
                {
                    core.AddPerson(pers);
                    cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
                }
                cmbPerson.SelectedItem = pers;
            }

            res = instrument.GetSettings("Place");
            if (!string.IsNullOrEmpty(res))
            {
                bool wasCreated;
                Place place = Place.FromInstrumentString(res, core.Places, out wasCreated);
                if (wasCreated)
                {
                    core.AddPlace(place);
                    cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
                }
                cmbPlace.SelectedItem = place;
            }

            res = instrument.GetSettings("Project");
            if (!string.IsNullOrEmpty(res))
            {
                bool wasCreated;
                Project proj = Project.FromInstrumentString(res, core.Projects, out wasCreated);
                if (wasCreated)
                {
                    core.AddProject(proj);
                    cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);
                }
                cmbProject.SelectedItem = proj;
            }

            // With ICS the recent downloads panel is shown; jobs including "Measurement" are kept,
            // ordered by Time, a timed job is preferred over a basic one, and only those are
            // listed; the return skips the full list request.
            if (instrument.IsUsingIcs)
            {
                bdrRecent.Visibility = Visibility.Visible;
                IList<DownloadJobResult> jobs = await instrument.GetRecentDownloads();
                if (jobs.Count() > 0)
                {
                    List<DownloadJob> typedJobs = jobs.Where(x => (x.BasicJob != null && x.BasicJob.Types.Contains("Measurement"))
                    || (x.TimedJob != null && ((DownloadJob)x.TimedJob).Types.Contains("Measurement"))).OrderBy(x => x.Time).Select(x => (DownloadJob)x.TimedJob ?? x.BasicJob).ToList();

                    instrument.ListMeasurements(typedJobs);
                    return;
                }
            }

            // Without ICS, or with no recent jobs, the full list is requested; BusyException from
            // a busy instrument closes the window.
            bdrRecent.Visibility = Visibility.Collapsed;

            try
            {
                instrument.ListMeasurements();
            }
            catch (BusyException)
            {
                Close();
            }

        }

        /// <summary>
        /// Returns a new list with the placeholder first, e.g. places A and B give BLANK, A, B; the
        /// source list is not changed.
        /// </summary>
        private List<T> GetList<T>( IList<T> list, T toAdd)
        {
            List<T> temp = new List<T>();
            temp.Add( toAdd );
            temp.AddRange( list );
            return temp;
        }

        /// <summary>
        /// After the dialog closes the list is rebuilt from the core and the dialog's place is
        /// selected; the person and project buttons work the same way.
        /// </summary>
        private void btnCreatePlace_Click( object sender, RoutedEventArgs e )
        {
            EditPlace window = new EditPlace( core );
            window.ShowDialog();
            cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK );
            cmbPlace.SelectedItem = window.Place;
        }

        private void btnCreateProject_Click( object sender, RoutedEventArgs e )
        {
            EditProject window = new EditProject( core );
            window.ShowDialog();
            cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK );
            cmbProject.SelectedItem = window.Project;
        }

        private void btnCreatePerson_Click( object sender, RoutedEventArgs e )
        {
            EditPerson window = new EditPerson( core );
            window.ShowDialog();
            cmbPerson.ItemsSource = GetList(core.People, Person.BLANK );
            cmbPerson.SelectedItem = window.Person;
        }

        private void btnSelectAll_Click( object sender, RoutedEventArgs e )
        {
            lstMeasurements.SelectAll();
        }

        /// <summary>
        /// Main download step, run in order: resolve the selected rows to raw measurements, settle
        /// the group, tag place, person and project, link calibrations, pick the finishing type,
        /// store, request time history, plan what to open and drop the rows. Does nothing with an
        /// empty selection.
        /// </summary>
        private void btnDownload_Click( object sender, RoutedEventArgs e )
        {
            if (lstMeasurements.SelectedItems.Count == 0)
                return;

            GetInstrumentReference();

            downloadInProgress = true;

            gridProgress.Visibility = Visibility.Visible;
            btnCancelDownload.Content = Squid.Languages.Language.Cancel;
            btnCancelDownload.IsEnabled = true;
            lblDownload.Content = string.Format( Squid.Languages.Language.StoringMeasurements, "", "");
            proDownload.IsIndeterminate = true;

            selectedMeasurements.Clear();
            selectedMeasurementNumbers.Clear();

            // Flags are reset for this selection so earlier downloads do not affect it.
            downloadingAudio = false;
            downloadingOctaves = false;
            downloadingVoiceTag = false;
            waitForSecondTHDownload = false;
            downloadCancelled = false;

            foreach (var sel in lstMeasurements.SelectedItems)
            {
                Download.GoldfishMeasurementDownload gm = (Download.GoldfishMeasurementDownload)sel;

                // A raw measurement must match both the sequence number and the start time of the
                // row.
                SolvoZo.Betta.Data.Measurement m = measurements.Find(delegate (SolvoZo.Betta.Data.Measurement meas)
                {
                    object sequenceNum = ((BasicMeasurement)meas).Get<BasicValue>("SequenceNum").Value;
                    object start = ((BasicMeasurement)meas).Get<BasicValue>("StartTime").Value;
                    return sequenceNum != null && (int)sequenceNum == gm.Id && start != null && (DateTime)start == gm.StartTime;
                });
                if (m != null)
                {
                    
                    // Names are cut to 200 characters before being written back, e.g. a
                    // 250-character name keeps its first 200.
                    string name = gm.Name.Length <= 200 ? gm.Name : gm.Name.Substring(0, 200);
                    ((BasicMeasurement)m).Remove("Name");
                    ((BasicMeasurement)m).Add(new BasicValue("Name", name));

                    selectedMeasurements.Add(m);
                    selectedMeasurementNumbers.Add(gm.Id);

                    if (gm.HasAudio)
                        downloadingAudio = true;

                    if (gm.HasVoiceTag)
                        downloadingVoiceTag = true;

                    // For the three named instrument types octave flags are ignored, so no octave
                    // follow-up is requested for them.
                    if( instrument.InstrumentTypeName != "CR:120" && instrument.InstrumentTypeName != "NoisePen" && instrument.InstrumentTypeName != "CR:800C" )
                    { 
                        if (gm.Type.HasFlag(GoldfishMeasurementType.OctaveFlag) || gm.Type.HasFlag(GoldfishMeasurementType.ThirdOctaveFlag))
                            downloadingOctaves = true;
                    }
                }
            }

            newGroupId = 0;

            // The entered name is cut to 100 characters. A non-empty name other than the default
            // label reuses a group of the same name if the core has one; an empty or default name
            // always creates a new group because the lookup is skipped.
            if (chkGroup.IsChecked != null && chkGroup.IsChecked.Value)
            {
                string newGroupName = Squid.Languages.Language.Group;

                string enteredName = cmbGroup.Text.Length <= 100 ? cmbGroup.Text : cmbGroup.Text.Substring(0, 100);

                if (enteredName.Length > 0 && enteredName != newGroupName)
                {
                    newGroupName = enteredName;

                    foreach (GoldfishGroup g in core.Groups)
                    {
                        if (g.Name == newGroupName)
                        {
                            newGroupId = g.Id;
                            break;
                        }
                    }
                }

                if (newGroupId == 0)
                {
                    //create group
                    GoldfishGroup gg = new GoldfishGroup();
                    gg.Name = newGroupName;

                    core.CreateGroup(gg);

                    // The new name goes to the top of the combo box so Window_Closing saves it in
                    // GroupList; newGroupId is read from gg.Id after CreateGroup.
                    if (!cmbGroup.Items.Contains(newGroupName))
                        cmbGroup.Items.Insert(0, newGroupName);
                    cmbGroup.SelectedItem = newGroupName;

                    newGroupId = gg.Id;
                }
            }

            // A chosen place is applied to all measurements; otherwise each measurement with
            // latitude and longitude gets the place found for that position, if any.
            if (cmbPlace.SelectedItem != null && cmbPlace.SelectedItem != Place.BLANK)
            {
                foreach (BasicMeasurement m in selectedMeasurements)
                {
                    m.Remove("Place");
                    m.Add(new BasicValue("Place", ((Place)cmbPlace.SelectedItem).Id));
                }
            }
            else
            {
                foreach (BasicMeasurement m in selectedMeasurements)
                {
                    if (m.Has("Latitude") && m.Has("Longitude"))
                    {
                        object latitude = m.Get<BasicValue>("Latitude").Value;
                        object longitude = m.Get<BasicValue>("Longitude").Value;

                        GpsPosition pos;

                        // A boxed value unboxes only to its exact type, so non-decimal coordinates
                        // are unboxed as double and then converted; longitude is assumed to have
                        // latitude's type.
                        if (latitude is decimal)
                        {
                            pos = new GpsPosition((decimal)latitude, (decimal)longitude);
                        }
                        else
                        {
                            pos = new GpsPosition((decimal)(double)latitude, (decimal)(double)longitude);
                        }

                        Place place = core.FindPlaceByLocation(pos);
                        if (place != null)
                        {
                            m.Remove("Place");
                            m.Add(new BasicValue("Place", place.Id));
                        }
                    }
                }
            }

            if (cmbPerson.SelectedItem != null && cmbPerson.SelectedItem != Person.BLANK)
            {
                foreach (BasicMeasurement m in selectedMeasurements)
                {
                    m.Remove("Person");
                    m.Add(new BasicValue("Person", ((Person)cmbPerson.SelectedItem).Id));
                }
            }

            if (cmbProject.SelectedItem != null && cmbProject.SelectedItem != Project.BLANK)
            {
                foreach (BasicMeasurement m in selectedMeasurements)
                {
                    m.Remove("Project");
                    m.Add(new BasicValue("Project", ((Project)cmbProject.SelectedItem).Id));
                }
            }

            // For this type one list can hold several instruments, so calibrations are linked per
            // "Instrument" value; other types link everything under the connected serial number.
            if (instrument.InstrumentTypeName == "RC:110")
            {
                foreach( IGrouping<string, SolvoZo.Betta.Data.Measurement> groups in selectedMeasurements.GroupBy( x => ((BasicMeasurement)x).Get<BasicValue>("Instrument").Value.ToString()))
                {
                    MeasurementManager.LinkCalibrations(core.MainDatabaseReadOnly, groups.Key, groups.Select(x => (BasicMeasurement)x).ToArray());
                }

            }
            else
            {
                MeasurementManager.LinkCalibrations(core.MainDatabaseReadOnly, instrument.SerialNumber, selectedMeasurements.Select(x => x as BasicMeasurement).ToArray());
            }
            // Order of priority: Audio, then VoiceTag, then time history with octaves (wait for
            // two completions), then plain time history, then Measurement alone. It must be set
            // before storing, since core_StoringComplete compares against it.
            if (chkDownloadAudio.IsChecked.Value && downloadingAudio)
                downloadFinishType = "Audio";
            else if (chkDownloadAudio.IsChecked.Value && downloadingVoiceTag)
                downloadFinishType = "VoiceTag";
            else if (chkDownloadThirdOctave.IsChecked.Value && downloadingOctaves)
            {
                downloadFinishType = "TimeHistory";
                waitForSecondTHDownload = true;
            }
            else if (chkDownloadTimeHistory.IsChecked.Value)
                downloadFinishType = "TimeHistory";
            else
                downloadFinishType = "Measurement";

            core.StoreMeasurementsNow(selectedMeasurements.ToArray());

            // Only time history is requested here; octave and audio requests follow from
            // core_StoreTimeHistoryCalled.
            if (chkDownloadTimeHistory.IsChecked.Value)
                instrument.GetMeasurements(selectedMeasurementNumbers.ToArray(), "TimeHistory");

            toOpen.Clear();
            toOpenGroup = 0;
            // With grouping the whole group is opened; otherwise the downloaded rows are opened in
            // grid order.
            if (chkOpen.IsChecked.Value)
            {
                if (chkGroup.IsChecked != null && chkGroup.IsChecked.Value)
                {
                    toOpenGroup = newGroupId;
                }
                else
                {
                    //Check if filtered results have been download
                    foreach (Download.GoldfishMeasurementDownload dl in gmList)
                    {
                        if (selectedMeasurementNumbers.Contains(dl.Id))
                        {
                            toOpen.Add(dl);
                        }
                    }
                }
            }

            //Remove measurements in filtered list
            foreach (int mId in selectedMeasurementNumbers)
            {
                gmList.RemoveAll(m => m.Id == mId);
            }

            lstMeasurements.Rebind();
        }

        /// <summary>
        /// Looks for the connected instance with the same serial number and moves the three
        /// handlers to it, so events arrive once and requests go to that instance; with no match
        /// the current reference is kept.
        /// </summary>
        private void GetInstrumentReference()
        {
            foreach (var inst in core.ConnectedInstrumentsList)
            {
                if (inst.SerialNumber == instrument.SerialNumber)
                {
                    instrument.Disconnected -= instrument_Disconnected;
                    instrument.DownloadCompleted -= instrument_DownloadCompleted;
                    instrument.DownloadProgressChanged -= instrument_DownloadProgressChanged;
                    instrument = inst;
                    instrument.Disconnected += instrument_Disconnected;
                    instrument.DownloadCompleted += instrument_DownloadCompleted;
                    instrument.DownloadProgressChanged += instrument_DownloadProgressChanged;
                    break;
                }
            }
        }

        /// <summary>
        /// Undoes every subscription, disconnects the storage client, clears isOpen and saves form
        /// state. The state is cleared and rebuilt so values no longer chosen are not kept.
        /// </summary>
        private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {

            if (timerPreventAutoStart != null)
            {
                timerPreventAutoStart.Stop();
                timerPreventAutoStart.Elapsed -= timerPreventAutoStart_Elapsed;
            }

            core.StoreMeasurementCalled -= core_StoreMeasurementCalled;
            core.StoreTimeHistoryCalled -= core_StoreTimeHistoryCalled;
            core.StoreAudioCalled -= core_StoreAudioCalled;
            core.StoreVoiceTagCalled -= core_StoreVoiceTagCalled;
            core.StoringComplete -= core_StoringComplete;

            if (client != null)
            {
                client.StorageStatusChangedEvent -= client_StorageStatusChangedEvent;
                client.Disconnect();
            }
            instrument.Disconnected -= instrument_Disconnected;
            instrument.DownloadCompleted -= instrument_DownloadCompleted;
            instrument.DownloadProgressChanged -= instrument_DownloadProgressChanged;

            taskBarProgress.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;

            isOpen = false;

            // Save form state.
            formState.State.Clear();
            if (chkGroup.IsChecked.Value && cmbGroup.SelectedItem != null)
                formState.State.Add("Group", cmbGroup.SelectedItem.ToString());

            // Every group name is followed by ';', e.g. A and B give "A;B;"; the trailing empty
            // entry is dropped again on load.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string s in cmbGroup.Items)
            {
                sb.Append( s );
                sb.Append( ';' );
            }
            formState.State["GroupList"] = sb.ToString();

            formState.State.Add("OpenAfter", chkOpen.IsChecked.Value.ToString());

            if (cmbPerson.SelectedItem != null)
                formState.State.Add("Person", cmbPerson.SelectedItem.ToString());

            if (cmbPlace.SelectedItem != null)
                formState.State.Add("Place", cmbPlace.SelectedItem.ToString());

            if (cmbProject.SelectedItem != null)
                formState.State.Add("Project", cmbProject.SelectedItem.ToString());

            formState.Save();
        }

        /// <summary>
        /// After CancelCommand the flag makes the next storing completion of any type end the
        /// download; the button stays disabled until the next download resets it.
        /// </summary>
        private void btnCancelDownload_Click( object sender, RoutedEventArgs e )
        {
            instrument.CancelCommand();
            downloadCancelled = true;

            btnCancelDownload.Content = Squid.Languages.Language.Cancelling;
            btnCancelDownload.IsEnabled = false;
        }

        /// <summary>
        /// The download button is usable only while at least one row is selected.
        /// </summary>
        private void lstMeasurements_SelectionChanged( object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e )
        {
            btnDownload.IsEnabled = (lstMeasurements.SelectedItems.Count != 0);
        }

        private void chkGroup_Checked( object sender, RoutedEventArgs e )
        {
            // The group name box is usable only while grouping is ticked.
            cmbGroup.IsEnabled = chkGroup.IsChecked != null && chkGroup.IsChecked.Value;
        }

        /// <summary>
        /// Follow-up data needs time history: ticking it enables and ticks octaves, and ticks audio
        /// only on USB HID connections.
        /// </summary>
        private void chkDownloadTimeHistory_Checked( object sender, RoutedEventArgs e )
        {
            chkDownloadThirdOctave.IsEnabled = true;
            chkDownloadThirdOctave.IsChecked = true;
            chkDownloadAudio.IsEnabled = true;
            chkDownloadAudio.IsChecked = instrument.Connection.Method == SolvoZo.Betta.Communication.ConnectionMethod.UsbHid;
        }

        /// <summary>
        /// Unticking time history disables and clears octaves and audio, so neither can be
        /// requested without it.
        /// </summary>
        private void chkDownloadTimeHistory_Unchecked( object sender, RoutedEventArgs e )
        {
            chkDownloadThirdOctave.IsEnabled = false;
            chkDownloadThirdOctave.IsChecked = false;
            chkDownloadAudio.IsEnabled = false;
            chkDownloadAudio.IsChecked = false;
        }

        /// <summary>
        /// Clears grouping and rows and shows the fetching panel before asking for older entries;
        /// the result comes back through the same DownloadCompleted and StoreMeasurementCalled
        /// path, and a busy instrument closes the window.
        /// </summary>
        private void btnGetOlderMeasurement_Click( object sender, RoutedEventArgs e )
        {
            lstMeasurements.GroupDescriptors.Clear();
            gridFetching.Visibility = Visibility.Visible;
            gmList.Clear();
            lstMeasurements.Rebind();
            downloadInProgress = true;
            fetchingList = true;
            try
            {
                instrument.ListMoreMeasurements();
            }
            catch (BusyException)
            {
                Close();
            }
        }

        /// <summary>
        /// Leaves the recent downloads view and requests the full list, with the same fetch flags
        /// and busy handling.
        /// </summary>
        private void btnNewDownload_Click( object sender, RoutedEventArgs e )
        {
            bdrRecent.Visibility = Visibility.Collapsed;
            
            gridFetching.Visibility = Visibility.Visible;
            gmList.Clear();
            lstMeasurements.Rebind();
            downloadInProgress = true;
            fetchingList = true;
            lblFetching.Content = GoldfishLanguage.Language.FetchingMeasurementList_;
            proFecthing.IsIndeterminate = true;
            try
            {
                instrument.ListMeasurements();
            }
            catch (BusyException)
            {
                Close();
            }
        }

        /// <summary>
        /// A double click acts as the download button on the current selection and does nothing
        /// when it is empty.
        /// </summary>
        private void lstMeasurements_MouseDoubleClick( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            btnDownload_Click(sender, e);
        }

    }
}
