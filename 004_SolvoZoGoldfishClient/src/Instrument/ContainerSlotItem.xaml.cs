/*
 * A WPF tile for one slot of an instrument container. With no instrument it shows only a "no
 * instrument" message. Otherwise it fills its buttons and the Person, Place and Project combo
 * boxes, then a background worker reads the instrument's capabilities and its stored Person, Place
 * and Project and preselects them. Selection changes made after loading enable the update button,
 * whose handler writes only the changed values back on a worker thread. Refresh redraws the
 * start/stop state, and while the instrument is recording, download and editing are disabled; a
 * CommunicationException at any step is swallowed and leaves the tile as it is.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Organisation;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace SolvoZo.Goldfish.Client.Instrument
{
    public partial class ContainerSlotItem : UserControl
    {
        #region Fields
        /// <summary>
        /// Size passed to ToInstrumentString whenever a Place, Person or Project is written to the
        /// instrument.
        /// </summary>
        const int PERSON_PLACE_PROJECT_SIZE = 50;

        Main mainWindow;
        InstrumentContainerView containerView;

        GoldfishCore core;

        int slot = 0;

        SolvoZo.Betta.Instrument.SLM instrument;

        /// <summary>
        /// Only recolours the borders; the setter does not tell containerView about the change.
        /// </summary>
        bool isSelected = false;
        /// <summary>
        /// The prev fields hold the value last read from or written to the instrument, so SetPPP
        /// can skip settings that did not change.
        /// </summary>
        Place prevPlace;
        Person prevPerson;
        Project prevProject;
        /// <summary>
        /// Set once the user changes a combo after loading, and cleared only after a successful
        /// write.
        /// </summary>
        bool pppUpdate;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first start/stop press always passes the five-second
        /// check.
        /// </summary>
        DateTime lastPressed;

        #endregion
        #region Properties
        public int Slot
        {
            get { return slot; }
        }

        public SolvoZo.Betta.Instrument.SLM Instrument
        {
            get { return instrument; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                if (isSelected)
                {
                    bdrMain.BorderBrush = Brushes.Blue;
                    bdrHeader.BorderBrush = Brushes.Blue;
                    bdrHeader.Background = Brushes.DodgerBlue;
                }
                else
                {
                    bdrMain.BorderBrush = Brushes.Silver;
                    bdrHeader.BorderBrush = Brushes.Silver;
                    bdrHeader.Background = Brushes.LightGray;
                }
            }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// A null instrument means an empty slot; UserControl_Loaded, Refresh and the header click
        /// all check for it.
        /// </summary>
        public ContainerSlotItem(Main mainWindow, InstrumentContainerView containerView, GoldfishCore core, int slot, SolvoZo.Betta.Instrument.SLM instrument)
        {
            InitializeComponent();

            this.mainWindow = mainWindow;
            this.containerView = containerView;
            this.core = core;
            this.slot = slot;
            this.instrument = instrument;
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Starts true so the SelectionChanged handlers ignore the changes made while the combos
        /// are filled and preselected. It is cleared on the empty-slot path or in Bw_DoWork's
        /// finally block.
        /// </summary>
        bool loading = true;
        /// <summary>
        /// Filled by the worker from the instrument's capabilities; SetStatus shows it whenever no
        /// other status is given.
        /// </summary>
        string capabilitiesText = "";
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lblSlot.Text = String.Format(SolvoZo.Goldfish.Languages.Language.SlotX, this.slot);

            // Empty slot: show the message and hide the content, with no event subscription and no
            // worker.
            if (this.instrument == null)
            {
                this.lblNoBadge.Visibility = Visibility.Visible;
                this.grdContent.Visibility = Visibility.Hidden;
                this.lblNoBadge.Text = SolvoZo.Goldfish.Languages.Language.NoInstrumentConnected;
                this.loading = false;
                return;
            }

            this.lblNoBadge.Visibility = Visibility.Hidden;
            this.grdContent.Visibility = Visibility.Visible;
            // A settings page's Update button raises FirmwareUpdate; a docked instrument has no
            // tile of its own, so its slot opens the update window.
            this.instrument.FirmwareUpdate += instrument_FirmwareUpdate;

            this.btnDownload.Label = Squid.Languages.Language.Download;
            this.btnConfigure.Label = Squid.Languages.Language.Configure;
            this.btnMeasurement.Label = Squid.Languages.Language.Measurement;

            this.imgDownload.Source = new BitmapImage(new Uri(ImageManager.GetPath("download")));
            this.imgConfigure.Source = new BitmapImage(new Uri(ImageManager.GetPath("configure")));
            this.imgMeasurement.Source = new BitmapImage(new Uri(ImageManager.GetPath("measurement")));

            this.btnCreatePerson.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePerson;
            this.btnCreatePlace.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePlace;
            this.btnCreateProject.ToolTip = SolvoZo.Goldfish.Languages.Language.CreateProject;

            this.btnUpdatePPP.Content = SolvoZo.Goldfish.Languages.Language.UpdatePPP;

            this.imgCreatePerson.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_people")));
            this.imgCreatePlace.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_places")));
            this.imgCreateProject.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_project")));

            // Each combo gets a fresh list with the BLANK entry first, so "none" can be chosen and
            // written as an empty setting.
            this.cmbPerson.ItemsSource = GetList(this.core.People, Person.BLANK);
            this.cmbPlace.ItemsSource = GetList(this.core.Places, Place.BLANK);
            this.cmbProject.ItemsSource = GetList(this.core.Projects, Project.BLANK);

            // Stays disabled until a user change sets pppUpdate.
            this.btnUpdatePPP.IsEnabled = false;

            try
            {
                this.lblName.Text = this.instrument.Name;
                this.lblSerial.Text = this.instrument.SerialNumberAndModelNumber;

                // Shows the serial line only when it adds something beyond the name.
                if (this.lblSerial.Text == this.lblName.Text) { this.lblSerial.Text = ""; }

                if (this.instrument.IsRecordingData)
                {
                    this.btnStartStop.Label = SolvoZo.Goldfish.Languages.Language.StopMeasurement;
                    this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
                }
                else
                {
                    this.btnStartStop.Label = SolvoZo.Goldfish.Languages.Language.StartMeasurement;
                    this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
                }

                // Download and all three organisation pickers are blocked while the instrument
                // records.
                this.btnDownload.IsEnabled = !this.instrument.IsRecordingData;
                this.grdPlace.IsEnabled = !this.instrument.IsRecordingData;
                this.grdPerson.IsEnabled = !this.instrument.IsRecordingData;
                this.grdProject.IsEnabled = !this.instrument.IsRecordingData;

                // Instrument settings are read off the UI thread; Bw_DoWork sends every control
                // change back through Dispatcher.Invoke.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(Bw_DoWork);
                bw.RunWorkerAsync();
            }
            catch (CommunicationException)
            {
                //not connected
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with the subscription in UserControl_Loaded; no subscription exists for an
            // empty slot.
            if (this.instrument != null) { this.instrument.FirmwareUpdate -= instrument_FirmwareUpdate; }
        }

        private void instrument_FirmwareUpdate(object sender, EventArgs e)
        {
            InstrumentBullet.ShowFirmwareUpdate(this.core, this.instrument);
        }

        /// <summary>
        /// Reads Capabilities, then Person, Place and Project in that order. Each value is parsed
        /// against the existing list. If it is new, it is added to core and the list is rebuilt
        /// before selecting, so SelectedItem finds it. An empty setting leaves the combo and its
        /// prev field untouched.
        /// </summary>
        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
            // Only the presence of the OCTAVE capability is checked; otherwise capabilitiesText
            // stays empty.
            if (this.instrument.GetSettings("Capabilities").Contains("OCTAVE"))
            {
                this.capabilitiesText = SolvoZo.Goldfish.Languages.Language.Octave;
            }

            this.Dispatcher.Invoke(() =>
            {
                // With an empty status, SetStatus shows the capabilities text just read.
                this.SetStatus("");
            });

            //load PPP setting
            String setting = this.instrument.GetSettings("Person");
            if (!String.IsNullOrEmpty(setting))
            {
                Boolean isNew;
                Person person = Person.FromInstrumentString(setting, this.core.People, out isNew);
                
                IList personList = null;
                if (isNew)
                {
                    this.core.AddPerson(person);
                    personList = GetList(this.core.People, Person.BLANK);
                }

                this.Dispatcher.Invoke(() =>
                {
                    if (personList != null) { cmbPerson.ItemsSource = personList; }
                    cmbPerson.SelectedItem = person;
                    // Recording the loaded value as prev means SetPPP will not write it back
                    // unless the user changes it.
                    this.prevPerson = person;
                });
            }
            setting = this.instrument.GetSettings("Place");
            if (!String.IsNullOrEmpty(setting))
            {
                Boolean isNew;
                Place place = Place.FromInstrumentString(setting, this.core.Places, out isNew);
                IList placeList = null;
                if (isNew)
                {
                    this.core.AddPlace(place);
                    placeList = GetList(this.core.Places, Place.BLANK);
                }

                this.Dispatcher.Invoke(() =>
                {
                    if (placeList != null) { cmbPlace.ItemsSource = placeList; }
                    cmbPlace.SelectedItem = place;
                    this.prevPlace = place;
                });
            }
            setting = this.instrument.GetSettings("Project");
            if (!String.IsNullOrEmpty(setting))
            {
                Boolean isNew;
                Project project = Project.FromInstrumentString(setting, this.core.Projects, out isNew);
                IList projectList = null;
                if (isNew)
                {
                    this.core.AddProject(project);
                    projectList = GetList(this.core.Projects, Project.BLANK);
                }

                this.Dispatcher.Invoke(() =>
                {
                    if (projectList != null) { cmbProject.ItemsSource = projectList; }
                    cmbProject.SelectedItem = project;
                    this.prevProject = project;
                });
            }

            }
            catch (CommunicationException)
            {
                //not connected
            }
            finally
            {
                // Clears loading even after a CommunicationException, so every later combo change
                // counts as a user edit.
                this.loading = false;
            }
        }

        /// <summary>
        /// Example: list [A, B] with toAdd BLANK gives a new list [BLANK, A, B]; the source list is
        /// not changed.
        /// </summary>
        private List<T> GetList<T>(IList<T> list, T toAdd)
        {
            List<T> newList = new List<T> { toAdd };

            newList.AddRange(list);
            return newList;
        }

        public void SetStatus(String status)
        {
            // Null or empty falls back to capabilitiesText, so a finished operation restores the
            // capabilities line rather than a blank label.
            if (String.IsNullOrEmpty(status))
            {
                this.lblStatus.Text = this.capabilitiesText;
                return;
            }
            this.lblStatus.Text = status;
        }
        #region Try do handlers
        private void DoDownload()
        {
            Download.ShowWindow(this.mainWindow, this.core, this.instrument);
        }

        private void DoConfigure()
        {
            // Configuration is offered only when no software update is required; otherwise the
            // click does nothing.
            if (!this.instrument.SoftwareUpdateRequired)
            {
                // The password prompt appears only when one is configured, and a mismatch returns
                // without any message.
                if (!String.IsNullOrEmpty(core.Settings.InstrumentConfigPassword))
                {
                    PasswordInputBox pib = new PasswordInputBox();
                    pib.ShowDialog(SolvoZo.Goldfish.Languages.Language.EnterPassword_, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                    if (pib.Password != core.Settings.InstrumentConfigPassword) { return; } //wrong password
                }

                InstrumentSettings instrumentView = null;
                // The first plugin whose Type equals the instrument's type name is used; if none
                // matches, no window opens.
                foreach (InstrumentSettings settings in mainWindow.PluginLoader.InstrumentSettingsPlugins)
                {
                    if (this.instrument.InstrumentTypeName == settings.Type)
                    {
                        instrumentView = settings.Create(this.core, this.instrument);
                        break;
                    }
                }
                if (instrumentView != null)
                {
                    InstrumentConfigure.ShowWindow(this.core, this.instrument, instrumentView);
                }
            }
        }

        private void DoStartStop()
        {
            try
            {
                // Only toggles the instrument; the button label and image change only when Refresh
                // reads IsRecordingData again.
                this.instrument.IsRecordingData = !this.instrument.IsRecordingData;
            }
            catch (CommunicationException)
            {
                //instrument not connected
            }
        }

        private void DoMeasurement()
        {
            this.mainWindow.ShowInstrumentMeasurements(this.instrument.SerialNumber);
        }
        #endregion
        #region Click Event Handlers
        private void bdrHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // An empty slot cannot become the selected slot.
            if (this.instrument == null) { return; }
            this.containerView.SelectedSlot = this.slot;
        }

        private void btnMeasurement_Click(object sender, RoutedEventArgs e)
        {
            DoMeasurement();
        }

        private void btnStartStop_Click(object sender, RoutedEventArgs e)
        {
            // Example: a press at 10:00:00 is accepted, a press at 10:00:03 is ignored without
            // resetting the timer, and presses after 10:00:05 are accepted again.
            if (this.lastPressed.AddSeconds(5) < DateTime.Now)
            {
                this.lastPressed = DateTime.Now;
                DoStartStop();
            }
        }

        private void btnConfigure_Click(object sender, RoutedEventArgs e)
        {
            DoConfigure();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            DoDownload();
        }

        private void btnCreatePlace_Click(object sender, RoutedEventArgs e)
        {
            EditPlace form = new EditPlace(this.core);
            form.ShowDialog();
            // The list is rebuilt so a place created in the dialog appears, and then the dialog's
            // Place is selected. RefreshOrgLists is given this tile.
            this.cmbPlace.ItemsSource = GetList(this.core.Places, Place.BLANK);
            this.cmbPlace.SelectedItem = form.Place;
            this.containerView.RefreshOrgLists(this);
        }

        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            EditProject form = new EditProject(this.core);
            form.ShowDialog();
            this.cmbProject.ItemsSource = GetList(this.core.Projects, Project.BLANK);
            this.cmbProject.SelectedItem = form.Project;
            this.containerView.RefreshOrgLists(this);
        }

        private void btnCreatePerson_Click(object sender, RoutedEventArgs e)
        {
            EditPerson form = new EditPerson(this.core);
            form.ShowDialog();
            this.cmbPerson.ItemsSource = GetList(this.core.People, Person.BLANK);
            this.cmbPerson.SelectedItem = form.Person;
            this.containerView.RefreshOrgLists(this);
        }
        #endregion
        #region Selection Changed Handlers
        private void cmbPlace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The same guard and enable rule appear in all three selection handlers; they differ
            // only in which combo raises them.
            if (this.loading) { return; }
            this.pppUpdate = true;
            // The update button is never enabled while recording, even when a change is pending.
            this.btnUpdatePPP.IsEnabled = this.pppUpdate && !this.instrument.IsRecordingData;
        }

        private void cmbPerson_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loading) { return; }
            this.pppUpdate = true;
            this.btnUpdatePPP.IsEnabled = this.pppUpdate && !this.instrument.IsRecordingData;
        }

        private void cmbProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loading) { return; }
            this.pppUpdate = true;
            this.btnUpdatePPP.IsEnabled = this.pppUpdate && !this.instrument.IsRecordingData;
        }
        #endregion

        /// <summary>
        /// reloadOrgLists rebuilds all three combo lists from core; otherwise only the
        /// recording-dependent state is redrawn.
        /// </summary>
        public void Refresh(Boolean reloadOrgLists)
        {
            if (this.instrument == null) { return; }
            try
            {
                if (this.instrument.IsRecordingData)
                {
                    this.btnStartStop.Label = SolvoZo.Goldfish.Languages.Language.StopMeasurement;
                    this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
                }
                else
                {
                    this.btnStartStop.Label = SolvoZo.Goldfish.Languages.Language.StartMeasurement;
                    this.imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
                }

                if (reloadOrgLists)
                {
                    this.cmbPerson.ItemsSource = GetList(this.core.People, Person.BLANK);
                    this.cmbPlace.ItemsSource = GetList(this.core.Places, Place.BLANK);
                    this.cmbProject.ItemsSource = GetList(this.core.Projects, Project.BLANK);
                }

                this.btnDownload.IsEnabled = !this.instrument.IsRecordingData;
                this.grdPlace.IsEnabled = !this.instrument.IsRecordingData;
                this.grdPerson.IsEnabled = !this.instrument.IsRecordingData;
                this.grdProject.IsEnabled = !this.instrument.IsRecordingData;
                // A pending change survives the refresh and becomes available again once recording
                // stops.
                this.btnUpdatePPP.IsEnabled = this.pppUpdate && !this.instrument.IsRecordingData;
            }
            catch (CommunicationException)
            {
                //not connected
            }
        }

        private async void btnUpdatePPP_Click(object sender, RoutedEventArgs e)
        {
            // The whole tile is disabled with a wait cursor while SetPPP runs on a pool thread.
            // The selections are read here on the UI thread before that.
            this.IsEnabled = false;
            this.Cursor = Cursors.Wait;
            this.SetStatus(SolvoZo.Goldfish.Languages.Language.UpdatingSettings);

            Place place = this.cmbPlace.SelectedItem as Place;
            Person person = this.cmbPerson.SelectedItem as Person;
            Project project = this.cmbProject.SelectedItem as Project;  

            try
            {
                // A CommunicationException from SetPPP resurfaces at the await. The catch below
                // restores the tile but keeps pppUpdate set, so the change stays pending.
                await Task.Run(() => this.SetPPP(place, person, project));
            }
            catch (CommunicationException)
            {
                //not connected
                this.IsEnabled = true;
                this.Cursor = Cursors.Arrow;
                this.SetStatus("");
                return;
            }

            this.IsEnabled = true;
            this.Cursor = Cursors.Arrow;
            this.SetStatus("");
            // After a successful write nothing is pending, so the button disables until the next
            // combo change.
            this.pppUpdate = false;
            this.btnUpdatePPP.IsEnabled = this.pppUpdate && !this.instrument.IsRecordingData;
        }

        /// <summary>
        /// For each of Place, Person and Project: no selection (null) or a value equal to its prev
        /// field is skipped. BLANK clears the setting with an empty string, and anything else is
        /// written via ToInstrumentString. Each prev field is updated right after its own write, so
        /// if a later write throws, the earlier ones still count as done.
        /// </summary>
        private void SetPPP(Place place, Person person, Project project)
        {
            if (place != null && place != this.prevPlace)
            {
                if (place == Place.BLANK)
                {
                    this.instrument.SetSettings("Place", "");
                }
                else
                {
                    String pString = place.ToInstrumentString(PERSON_PLACE_PROJECT_SIZE);
                    this.instrument.SetSettings("Place", pString);
                }
                this.prevPlace = place;
            }

            if (person != null  && person != this.prevPerson)
            {
                if (person == Person.BLANK)
                {
                    this.instrument.SetSettings("Person", "");
                }
                else
                {
                    String pString = person.ToInstrumentString(PERSON_PLACE_PROJECT_SIZE);
                    this.instrument.SetSettings("Person", pString);
                }
                this.prevPerson = person;
            }

            if (project != null && project != this.prevProject)
            {
                if (project == Project.BLANK)
                {
                    this.instrument.SetSettings("Project", "");
                }
                else
                {
                    String pString = project.ToInstrumentString(PERSON_PLACE_PROJECT_SIZE);
                    this.instrument.SetSettings("Project", pString);
                }
                this.prevProject = project;
            }
        }
        #endregion
    }
}
