using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.Windows;
using System.Security;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Client.Transferring;
using SolvoZo.Goldfish.Client;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using SolvoZo.Betta.Extra;

using SolvoZo.Betta.Database;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Transfer.xaml
    /// </summary>
    public partial class Transfer : System.Windows.Window
    {
        /// <summary>
        /// Previews read from the MTP file by FillListWithMTPMeasurements; each display item built
        /// from them takes its position in this list as its id.
        /// </summary>
        private List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview> mtpMeasurements = new List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview>();
        /// <summary>
        /// Created in Transfer_Loaded and shared by both query paths, which call SetUp,
        /// GetCompleteTable and CleanUp on it in that order.
        /// </summary>
        private AdapterDatabase ad;
        /// <summary>
        /// Paths of the core databases other than the current one, rebuilt in Transfer_Loaded;
        /// databazes is derived from it.
        /// </summary>
        private List<DatabaseInfoOverload> databases = new List<DatabaseInfoOverload>();
        private List<String> computerNamesInNetworkForWCFToCheck = new List<string>();
        private List<SolvoZo.Betta.Data.DatabaseInfo> databases2 = new List<SolvoZo.Betta.Data.DatabaseInfo>();
        /// <summary>
        /// Computers found by workerDNS_DoWork; the same instance is cleared and refilled on each
        /// search and then rebound to lstComputers.
        /// </summary>
        private List<ComputerNames> hosts = new List<ComputerNames>();
        /// <summary>
        /// Rows for both database combo boxes. It omits the current database and missing files, so
        /// its positions differ from core.Databases and must go through CoreDatabaseIndex.
        /// </summary>
        private List<Databazes> databazes = new List<Databazes>();
        /// <summary>
        /// Running percentage that TransferToDtabase adds to; being a field, it is not reset
        /// between transfers made from this window.
        /// </summary>
        private float progress = 0;
        private GoldfishCore core;
        /// <summary>
        /// Reads MTP files; replaced each time FillListWithMTPMeasurements lists a file, and used
        /// again by routes 9 and 10 in bw2_DoWork to import the selected previews.
        /// </summary>
        private FromFile mtpFileController;
        /// <summary>
        /// Main window whose measurement lists bw2_DoWork refreshes after a route ends without an
        /// exception.
        /// </summary>
        private Main form;
        /// <summary>
        /// Divisor of 100 in TransferToDtabase: with 5 and n selected measurements, each copy adds
        /// 100 / 5 / n × 5 = 100 / n percent.
        /// </summary>
        private int numberoffProgressSteps = 5;
        /// <summary>
        /// Size in device-independent pixels given to every small icon set in the constructor.
        /// </summary>
        private int iconHieght = 25;
        private int iconWidth = 25;
        //WCF CONNECTION
        private IService1 wcf = new Service1();

        /// <summary>
        /// True only while the constructor runs; RadioButton_Checked,
        /// comdatabaseSelectDest_SelectionChanged and rbFilter_Checked skip part of their work
        /// while it is set.
        /// </summary>
        private bool intaial = true;
        /// <summary>
        /// Needs the core and the main window; everything here is setup, and intaial is cleared
        /// near the end so later event handlers do their full work.
        /// </summary>
        public Transfer(GoldfishCore core, Main mainWindow)
        {
            // Must run first, because it creates every named control used below.
            InitializeComponent();

            // Loading the database lists and starting the discovery workers waits for the Loaded
            // event.
            this.Loaded += new RoutedEventHandler(Transfer_Loaded);


            this.form = mainWindow;

            DateMessage.Text = SolvoZo.Goldfish.Languages.Language.DateFilter;


            // Search hint texts go into the window's resource dictionary under these keys, where
            // resource lookups by those keys find them.
            Resources.Add("personSearchCiteria", SolvoZo.Goldfish.Languages.Language.PersonSearchCiteria);
            Resources.Add("placeSearchCiteria", SolvoZo.Goldfish.Languages.Language.PlaceSearchCiteria);
            Resources.Add("projectSearchCiteria", SolvoZo.Goldfish.Languages.Language.ProjectSearchCiteria);

            // Labels, headers, tooltips and button texts come from the two language classes; the
            // tab headers are not set here, and btnNext_Click compares them with fixed English
            // texts.
            this.tbtransferScreenDes.Text = SolvoZo.Goldfish.Languages.Language.SelectingMeasurementsForTransfer;
            this.txtDescriptionOfWindow.Text = SolvoZo.Goldfish.Languages.Language.TransferingMeasurementDescription;

            this.gbSource.Header = Squid.Languages.Language.Source;
            this.gbDest.Header = Squid.Languages.Language.Destination;

            this.rbSourceMainText.Text = SolvoZo.Goldfish.Languages.Language.MainNoisetoolsDatabase;
            this.rbDestMainText.Text = SolvoZo.Goldfish.Languages.Language.MainNoisetoolsDatabase;

            this.rbSourceAnotherDbText.Text = SolvoZo.Goldfish.Languages.Language.AnotherNoisetoolsDatabase;
            this.rbDesteAnotherDbText.Text = SolvoZo.Goldfish.Languages.Language.AnotherNoisetoolsDatabase;

            this.rbSourceMTPText.Text = SolvoZo.Goldfish.Languages.Language.MTPFile;
            this.rbDestMTPText.Text = SolvoZo.Goldfish.Languages.Language.MTPFile;

            this.rbSourceAnotherComputerText.Text = SolvoZo.Goldfish.Languages.Language.NoisetoolsFromAnotherComputer;

            this.ComputerNameHeader.Header = SolvoZo.Goldfish.Languages.Language.ComputerName;
            this.DatabaseHeader.Header = Squid.Languages.Language.Database;
            this.sourceDatabaseHeader.Header = Squid.Languages.Language.Database;

            this.SizeHeader.Header = SolvoZo.Goldfish.Languages.Language.Size;
            this.sourceSizeHeader.Header = SolvoZo.Goldfish.Languages.Language.Size;

            this.PathHeader.Header = SolvoZo.Goldfish.Languages.Language.Path;
            this.sourcePathHeader.Header = SolvoZo.Goldfish.Languages.Language.Path;

            this.lblMtpSource.Content = Squid.Languages.Language.File;
            this.lblMtpDest.Content = Squid.Languages.Language.File;
            this.lblWCFIdDest.Content = SolvoZo.Goldfish.Languages.Language.Computer;

            this.btnMtpSource.ToolTip = Squid.Languages.Language.ImportFile;
            this.btnMtpDest.ToolTip = Squid.Languages.Language.ExportFile;

            this.rbDateText.Text = Squid.Languages.Language.Date;
            this.rbPersonText.Text = SolvoZo.Goldfish.Languages.Language.Person;
            this.rbPlacetext.Text = SolvoZo.Goldfish.Languages.Language.Place;
            this.rbProjectText.Text = SolvoZo.Goldfish.Languages.Language.Project;

            this.lblStartdate.Content = Squid.Languages.Language.StartDate;
            this.lblEndDate.Content = Squid.Languages.Language.EndDate;

            this.colTime.Header = Squid.Languages.Language.Time;
            this.colDuration.Header = Squid.Languages.Language.Duration;
            this.colName.Header = Squid.Languages.Language.Name;
            this.colInstrument.Header = Squid.Languages.Language.Instrument;

            this.lblTransferring.Text = SolvoZo.Goldfish.Languages.Language.Transferring;
            btnNext.Content = Squid.Languages.Language.Next;
            btnPrevious.Content = Squid.Languages.Language.Previous;
            btnSelectAll.Content = Squid.Languages.Language.SelectAll;


            // Each icon below is loaded from the path ImageManager returns for its key and is
            // sized iconWidth by iconHieght.
            this.imgSearchWCFMeasurement.Source = new BitmapImage(new Uri(ImageManager.GetPath("search")));
            imgSearchWCFMeasurement.Width = iconWidth;
            imgSearchWCFMeasurement.Height = iconHieght;

            this.imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));
            imgSearchWCF.Width = iconWidth;
            imgSearchWCF.Height = iconHieght;


            this.sourceMtpImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("mtp")));
            sourceMtpImg.Width = iconWidth;
            sourceMtpImg.Height = iconHieght;

            this.sourceMainDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            sourceMainDatabaseImg.Width = iconWidth;
            sourceMainDatabaseImg.Height = iconHieght;


            this.sourceAnotherDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            sourceAnotherDatabaseImg.Width = iconWidth;
            sourceAnotherDatabaseImg.Height = iconHieght;


            this.sourceComputerImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("computer")));
            sourceComputerImg.Width = iconWidth;
            sourceComputerImg.Height = iconHieght;


            this.destMtpImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("mtp")));
            destMtpImg.Width = iconWidth;
            destMtpImg.Height = iconHieght;

            this.destMainDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            destMainDatabaseImg.Width = iconWidth;
            destMainDatabaseImg.Height = iconHieght;


            this.destAnotherDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            destAnotherDatabaseImg.Width = iconWidth;
            destAnotherDatabaseImg.Height = iconHieght;

            this.imgDate.Source = new BitmapImage(new Uri(ImageManager.GetPath("date")));
            imgDate.Width = iconWidth;
            imgDate.Height = iconHieght;

            this.imgPerson.Source = new BitmapImage(new Uri(ImageManager.GetPath("people")));
            imgPerson.Width = iconWidth;
            imgPerson.Height = iconHieght;

            this.imgPlace.Source = new BitmapImage(new Uri(ImageManager.GetPath("places")));
            imgPlace.Width = iconWidth;
            imgPlace.Height = iconHieght;

            this.imgProject.Source = new BitmapImage(new Uri(ImageManager.GetPath("projects")));
            imgProject.Width = iconWidth;
            imgProject.Height = iconHieght;


            this.imgSearchDate.Source = new BitmapImage(new Uri(ImageManager.GetPath("search")));
            imgSearchDate.Width = iconWidth;
            imgSearchDate.Height = iconHieght;
            this.imgSearchPerson.Source = new BitmapImage(new Uri(ImageManager.GetPath("search")));
            imgSearchPerson.Width = iconWidth;
            imgSearchPerson.Height = iconHieght;

            this.imgSearchProject.Source = new BitmapImage(new Uri(ImageManager.GetPath("search")));
            imgSearchProject.Width = iconWidth;
            imgSearchProject.Height = iconHieght;

            this.imgSearchPlace.Source = new BitmapImage(new Uri(ImageManager.GetPath("search")));
            imgSearchPlace.Width = iconWidth;
            imgSearchPlace.Height = iconHieght;


            // The finish image is scaled to a quarter of the window: for an 800 by 650 window it
            // becomes 800 / 4 = 200 wide and (650 − 50) / 4 = 150 high.
            finishImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick_big")));
            finishImg.Width = (this.Width) / 4;
            finishImg.Height = (this.Height - 50) / 4;


            imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));

            // The user cannot resize the wizard window.
            ResizeMode = ResizeMode.NoResize;

            // From here on, the handlers guarded by intaial also update the destination and filter
            // grids.
            intaial = false;

            this.core = core;

            // A first MTP reader exists before any file is picked; FillListWithMTPMeasurements
            // replaces it later.
            mtpFileController = new FromFile(core);
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = SolvoZo.Goldfish.Languages.Language.MeasurementTransferWizard;

            // Registers this window under its type name with CommonTasks, together with the
            // transfer wizard task text and the key "transfer".
            CommonTasks.AddUpdateTask(this.GetType().Name, "", SolvoZo.Goldfish.Languages.Language.TaskTransferWizard, "", "transfer");

        }

        /// <summary>
        /// Runs each time the window is loaded: it resets the database lists, sets the date filter
        /// to the last month, starts computer discovery with its timed progress bar, and binds both
        /// database combo boxes.
        /// </summary>
        void Transfer_Loaded(object sender, RoutedEventArgs e)
        {
            databases2 = new List<SolvoZo.Betta.Data.DatabaseInfo>();
            this.databases = new List<DatabaseInfoOverload>();

            // Default date range runs from one month back to now; for example, loaded on 15 June
            // the range is 15 May to 15 June.
            dtStartDate.SelectedDate = DateTime.Now.AddMonths(-1);
            dtEndDate.SelectedDate = DateTime.Now;



            // Two workers run side by side: workerDNS_DoWork searches for 10 seconds and fills
            // lstComputers, while workerPer_DoWork steps proWcf over the same 10 seconds.
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerDNS_DoWork);
            worker.RunWorkerAsync();

            System.ComponentModel.BackgroundWorker workerPer = new System.ComponentModel.BackgroundWorker();
            workerPer.WorkerReportsProgress = true;
            workerPer.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(OnPerProgressChanged);
            workerPer.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerPer_DoWork);
            workerPer.RunWorkerAsync();

            proWcf.Visibility = Visibility.Visible;



            this.lstComputers.ItemsSource = null;


            // Stays disabled until workerDNS_DoWork re-enables it at the end, so a second search
            // cannot start while the first one runs.
            btnSearchComputersWcf.IsEnabled = false;

            // When CurrentDatabase is −1, every core database is listed; otherwise the entry at
            // that index is skipped by a != comparison with each entry.
            foreach (SolvoZo.Betta.Data.DatabaseInfo db in core.Databases)
            {
                if (core.CurrentDatabase != -1)
                {
                    if (core.Databases[core.CurrentDatabase] != db)
                    {
                        this.databases.Add(new DatabaseInfoOverload(db.Path));
                    }
                }
                else
                {
                    this.databases.Add(new DatabaseInfoOverload(db.Path));
                }
            }

            this.databazes.Clear();

            foreach (DatabaseInfoOverload argument in this.databases)
            {
                // Entries whose file no longer exists are dropped, so databazes can be shorter
                // than databases; the path is trimmed because CoreDatabaseIndex compares trimmed
                // paths.
                if (System.IO.File.Exists(argument.Path))
                {
                    Databazes database = new Databazes();
                    database.size = argument.Size;
                    database.path = argument.Path.Trim();

                    database.database = System.IO.Path.GetFileNameWithoutExtension(argument.Path);

                    this.databazes.Add(database);
                }
            }

            // Both combo boxes share one list instance, so a position in either one maps to the
            // same databazes entry.
            this.comdatabaseSelect.ItemsSource = this.databazes;
            this.comdatabaseSelectDest.ItemsSource = this.databazes;

            // Created after the lists are bound; the query methods use it, so it must exist before
            // any search.
            ad = new AdapterDatabase(core);
        }


        /// <summary>
        /// Calls the base handler first, then applies GlassHelper.AllGlass once the window's native
        /// source has been created.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            GlassHelper.AllGlass(this);
        }
        /// <summary>
        /// Returns the same calendar day and Kind with the time of day replaced; for example, 3 May
        /// 14:20 with 23, 59, 59 gives 3 May 23:59:59. FillListWithMTPMeasurements uses it to
        /// stretch the picked dates to whole days.
        /// </summary>
        public DateTime ChangeTime(DateTime dateTime, int hours, int minutes, int seconds, int milliseconds)
        {
            return new DateTime(
                dateTime.Year,
                dateTime.Month,
                dateTime.Day,
                hours,
                minutes,
                seconds,
                dateTime.Kind);
        }

        // The list of Databazes leaves out the current database and any file that no longer
        // exists, so an index into it is mapped to the core's list by path.
        private int CoreDatabaseIndex(int databazesIndex)
        {
            // Example: core.Databases holds A, B and C, and A is current, so databazes holds B and
            // C; position 1 (C) matches path C at core index 2. When no path matches, the given
            // position is returned unchanged.
            for (int i = 0; i < core.Databases.Length; i++)
            {
                if (core.Databases[i].Path.Trim() == databazes[databazesIndex].path)
                {
                    return i;
                }
            }
            return databazesIndex;
        }

        /// <summary>
        /// transfers measurements from one database to another
        /// </summary>
        /// <param name="fromId"></param>
        /// <param name="toId"></param>
        /// <param name="worker"></param>
        private void TransferToDtabase(int fromId, int toId, System.ComponentModel.BackgroundWorker worker)
        {
            // setting up progress bar measurment
            float partPercentage = 100 / this.numberoffProgressSteps;

            // precentage of progress bar


            partPercentage = partPercentage / (listMeasurements.SelectedItems.Count);


            // setting up TransferController
            DatabaseToDatabase databaseTransferController = new DatabaseToDatabase(core, fromId, toId);

            // amount of each packet to transfer
            int packetTransferAmount = 10;
            // The ids are copied into a private list first, so clearing the list box below does
            // not lose the selection being transferred.
            List<TransferMeasurementDisplay> particalList = new List<TransferMeasurementDisplay>();

            foreach (TransferMeasurementDisplay measurement in listMeasurements.SelectedItems)
            {
               particalList.Add(measurement);
            }

        

            // ItemsSource belongs to the UI thread, so this worker clears it through the
            // Dispatcher.
            this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                this.listMeasurements.ItemsSource = null;
            }));



            // partPercentage is now 100 / n per measurement: 100 / 5 = 20 (integer division),
            // divided by n, then times 5. With 4 selected, each copy adds 25 and progress reaches
            // 100 after the fourth copy.
            partPercentage = partPercentage * 5;


            // Measurements are copied in packets of packetTransferAmount (10); 23 selected go as
            // 10, 10 and 3, and each packet is removed from the list once copied.
            while (particalList.Count != 0)
            {
                
                // With strictly more than 10 left, the first 10 are copied; with 10 or fewer, the
                // else branch copies the rest and empties the list, which ends the loop.
                if (packetTransferAmount < particalList.Count)
                {
                    for (int i = 0; i < packetTransferAmount; i++)
                    {
                        TransferMeasurementDisplay measurement = particalList[i];
                        DbMeasurementTransfer(databaseTransferController, measurement.id);

                        this.progress = this.progress + partPercentage;
                        worker.ReportProgress((int)this.progress);



                    }
                    // Removal runs from the highest index down, so the lower indexes still point
                    // at the items just copied.
                    for (int i = packetTransferAmount - 1; i >= 0; i--)
                    {
                       
                        particalList.RemoveAt(i);
                    }
                }
                else
                {
                    for (int i = 0; i < particalList.Count; i++)
                    {
                        TransferMeasurementDisplay measurement = particalList[i];
                        DbMeasurementTransfer(databaseTransferController, measurement.id);

                        this.progress = this.progress + partPercentage;
                        worker.ReportProgress((int)this.progress);

                    }

                    for (int i = particalList.Count - 1; i >= 0; i--)
                    {
                        particalList.RemoveAt(i);
                    }


                }

                // Releases spare capacity after each packet.
                particalList.TrimExcess();
            }
        }

        /// <summary>
        /// Copies one measurement by id using the controller built for the chosen source and
        /// destination.
        /// </summary>
        private void DbMeasurementTransfer(DatabaseToDatabase databaseTransferController, int measurementId)
        {
            databaseTransferController.copy(measurementId);
        }

        /// <summary>
        /// Exports the selected measurements of the database picked in the source combo box to the
        /// MTP path in txtMtpDest; progress goes 10, 40 and then 100 around loading and exporting.
        /// </summary>
        private void TransferFromDatabaseToMtp(BackgroundWorker worker)
        {
            ToFile measurementToMTP = new ToFile(core);

            int DatabaseLocationId = -1;
            bool found = false;
            string fn = "";
            // Control values are read on the UI thread. The return inside the lambda only leaves
            // the lambda, so when no name matches, DatabaseLocationId stays −1 and the index
            // lookups below throw, which ends in bw2_DoWork's failure view.
            this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                fn = this.txtMtpDest.Text;
                // When names repeat, the last matching position wins, because the loop does not
                // stop at a match.
                for (int i = 0; i < databazes.Count; i++)
                {
                    if (databazes[i].database == ((Databazes)this.comdatabaseSelect.SelectedItem).database)
                    {
                        found = true;
                        DatabaseLocationId = i;
                    }
                }
                if (!found)
                {
                    return;
                }
            }));


            // Turns the combo position into the core's index, because databazes skips the current
            // database and missing files.
            DatabaseLocationId = CoreDatabaseIndex(DatabaseLocationId);

            DBConnection db = new DBConnection(core.Databases[DatabaseLocationId].Path, false);

            List<GoldfishMeasurement> meas = new List<GoldfishMeasurement>();
            worker.ReportProgress(10);
            //loads measurement for exporting
            foreach (TransferMeasurementDisplay selectListItem in this.listMeasurements.SelectedItems)
            {
                // Each selected display id is loaded from the opened source database as a full
                // measurement before the export.
                meas.Add(core.LoadMeasurement(selectListItem.id, db));
            }
            worker.ReportProgress(40);
            // All loaded measurements are written in one call to the file name read from
            // txtMtpDest.
            measurementToMTP.export(fn, db, meas);

            worker.ReportProgress(100);

            meas = null;
            measurementToMTP = null;
        }

        /// <summary>
        /// Does the same export as TransferFromDatabaseToMtp but reads from core.MainDatabase, and
        /// it loads the measurements inside the Dispatcher call that reads the selection.
        /// </summary>
        private void TransferFromMainDatabaseToMtp(BackgroundWorker worker)
        {
            string fn = "";
            ToFile measurementToMTP = new ToFile(core);

            int out2 = 100 / this.listMeasurements.SelectedItems.Count;

            DBConnection db = core.MainDatabase;
     
             List<GoldfishMeasurement> meas = new List<GoldfishMeasurement>();

             worker.ReportProgress(10);
             this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
             {
                 fn = this.txtMtpDest.Text;
                 //loads measurement for exporting
                 foreach (TransferMeasurementDisplay selectListItem in this.listMeasurements.SelectedItems)
                 {
                     meas.Add(core.LoadMeasurement(selectListItem.id, db));
                 }
             }));
             worker.ReportProgress(40);
             measurementToMTP.export(fn, db, meas);

             worker.ReportProgress(100);

             meas = null;
             measurementToMTP = null;
        }

        /// <summary>
        /// goes to a section according to all the combinations of source and destination.
        /// on the source page it takes information from the info boxes and moves on to the measurement selection,
        /// on the measurements page it starts the transfer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            //checkbox databse selects thefirst item if one of interest has not been selected



            if (comdatabaseSelect.Items.Count > 0)
                if (comdatabaseSelect.SelectedItem == null)
                {
                    // An empty selection becomes the first item, so later casts of SelectedItem to
                    // Databazes have an entry to read; with no items the selection stays null.
                    comdatabaseSelect.SelectedItem = comdatabaseSelect.Items[0];
                }
            if (comdatabaseSelectDest.Items.Count > 0)
                if (comdatabaseSelectDest.SelectedItem == null)
                {
                    comdatabaseSelectDest.SelectedItem = comdatabaseSelectDest.Items[0];
                }


            // The wizard step is recognised by the selected tab's header text, "Source",
            // "Measurements" or "Finish"; any other header does nothing.
            TabItem currentTab = tabPage.SelectedItem as TabItem;

            if (currentTab.Header + "" == "Source")
            {
                btnPrevious.Visibility = Visibility.Visible;



                //filters

                rbDates.IsChecked = true;
                // Moving forward resets the filter to dates over the last month and clears the
                // three search texts, so an earlier search does not carry over.
                dtStartDate.SelectedDate = DateTime.Parse(DateTime.Now.AddMonths(-1).ToString());
                dtEndDate.SelectedDate = DateTime.Parse(DateTime.Now.ToString());
                rbPerson.Visibility = Visibility.Visible;
                rbPlace.Visibility = Visibility.Visible;
                rbProject.Visibility = Visibility.Visible;
                txtFirstName.Text = "";
                txtPlaceName.Text = "";
                txtProjectName.Text = "";

                // from and to hold one-letter route codes: from is 'w' for a remote computer, 'f'
                // for an MTP file, 'a' for another database and 'm' for main; to uses 'a', 'm' and
                // 'f'. A blank remains when no matching radio button is checked.
                char from = ' ';


                char to = ' ';





                if (this.rbSourceAnotherComputer.IsChecked == true)
                {

                    // The remote address combines the selected computer name, port 7015 and a
                    // fixed service path over HTTP.
                    string endpoint = "http://" + ((ComputerNames)this.lstComputers.SelectedItem).Name + ":" + 7015 + "/NoiseToolsMeasurementTransferWCF/";



                    BasicHttpBinding myBinding = new BasicHttpBinding();


                    myBinding.Security.Mode = BasicHttpSecurityMode.None;

                    // Ten-minute send and receive timeouts and size limits of Int32.MaxValue
                    // (2147483647) let large measurement data pass in one message.
                    myBinding.SendTimeout = new TimeSpan(0, 10, 0);
                    myBinding.ReceiveTimeout = new TimeSpan(0, 10, 0); ;
                    myBinding.MaxReceivedMessageSize = 2147483647;
                    myBinding.MaxBufferSize = Int32.MaxValue;
                    myBinding.MaxBufferPoolSize = 2147483647;




                    // The new channel replaces wcf, so later calls such as the downloads in
                    // WcfTransfer go to this computer's endpoint.
                    ChannelFactory<IService1> channelFactory = new ChannelFactory<IService1>(myBinding, new EndpointAddress(endpoint));
                    wcf = channelFactory.CreateChannel();
                    try
                    {
                        // If this machine is not yet allowed, it registers itself as waiting and
                        // polls every 500 ms; after 21 waits (about 10.5 s) with the request still
                        // pending, a timeout message appears and the wizard stays on the source
                        // tab.
                        if (!wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim()))
                        {
                            wcf.addAttempingToConnect(Environment.MachineName.Trim());

                            int i = 0;
                            while (wcf.checkToSeeIfStillWaitingOnResopnce(Environment.MachineName.Trim()))
                            {
                                System.Threading.Thread.Sleep(500);
                                i = i + 1;
                                if (i > 20)
                                {
                                    System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.RequestingAccessTimedOut, SolvoZo.Goldfish.Languages.Language.RequestingAccessTimedOut, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return;
                                }
                            }

                        }
                        // Access is checked again after waiting, because the wait can end with the
                        // request refused; a refusal is logged and shown, Previous is hidden, and
                        // the step stops.
                        if (wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim()))
                        {
                            this.listMeasurements.SelectionMode = System.Windows.Controls.SelectionMode.Multiple;
                            from = 'w';
                        }
                        else
                        {
                            btnPrevious.Visibility = Visibility.Hidden;
                            // see if have access
                            Logger.Information("Access denied", "wcf connection", "Access denied");
                            System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.AccessDenied, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            return;
                        }
                    }
                    catch (Exception wcfEror)
                    {
                        // A communication failure is logged, Previous is hidden and the wizard
                        // stays on the source tab; no message is shown.
                        Logger.Exception(wcfEror, "wcf connection");
                        btnPrevious.Visibility = Visibility.Hidden;
                        return;
                    }

                }
                else if (this.rbSourceMTP.IsChecked == true)
                {
                    // An MTP source offers no person, place or project filter, so only the date
                    // filter stays visible.
                    rbPerson.Visibility = Visibility.Hidden;
                    rbPlace.Visibility = Visibility.Hidden;
                    rbProject.Visibility = Visibility.Hidden;

                    from = 'f';
                }
                else if (this.rbSourceAnotherDb.IsChecked == true)
                {
                    from = 'a';
                }// else if rbMain source
                else if (this.rbSourceMain.IsChecked == true)
                {
                    from = 'm';
                }

                this.listMeasurements.SelectionMode = System.Windows.Controls.SelectionMode.Multiple;



                if (this.rbDesteAnotherDb.IsChecked == true)
                {
                    to = 'a';
                }
                else if (this.rbDestMain.IsChecked == true)
                {
                    to = 'm';
                }
                else if (this.rbDestMTP.IsChecked == true)
                {
                    to = 'f';
                }


                // Picks the summary text for the route: file routes show the paths from the text
                // boxes, and database routes show the name of the selected combo item.
                // Combinations not listed here leave the previous text.
                if (to == 'm' && from == 'a')
                {
                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromDatabaseToMainDatabase,
                                                          ((Databazes)this.comdatabaseSelect.SelectedItem).database);
                      }
                else if (to == 'm' && from == 'f')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromMtpToMainDatabase,
                                                           txtMtpSource.Text);

                }
                else if (to == 'm' && from == 'w')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromComputerToMainDatabase,
                                                         ((ComputerNames)this.lstComputers.SelectedItem).Name);
                  
                }
                else if (to == 'a' && from == 'a')
                {


                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromDatabaseToDatabase,
                                                          ((Databazes)this.comdatabaseSelect.SelectedItem).database,
                                                          ((Databazes)this.comdatabaseSelectDest.SelectedItem).database);
                    
                }
                else if (to == 'a' && from == 'm')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromMainDatabaseToDatabase,
                                                          ((Databazes)this.comdatabaseSelectDest.SelectedItem).database);
                    
                }
                else if (to == 'a' && from == 'f')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromMtpToDatabase,
                                                           txtMtpSource.Text,
                                                           ((Databazes)this.comdatabaseSelectDest.SelectedItem).database);
                    
                }
                else if (to == 'a' && from == 'w')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromComputerToDatabase,
                                                         ((ComputerNames)this.lstComputers.SelectedItem).Name,
                                                         ((Databazes)this.comdatabaseSelectDest.SelectedItem).database);
                    
                }
                else if (to == 'f' && from == 'a')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromDatabaseToMtp,
                                                         ((Databazes)this.comdatabaseSelect.SelectedItem).database,
                                                                 txtMtpDest.Text);
                    }
                else if (to == 'f' && from == 'm')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromMainDatabaseToMtp,
                                                           txtMtpDest.Text);
                }
                else if (to == 'f' && from == 'f')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromMtpToMtp,
                                                           txtMtpSource.Text,
                                                           txtMtpDest.Text);
                    
                }
                else if (to == 'f' && from == 'w')
                {

                    this.tbTransferingInformation.Text = string.Format(SolvoZo.Goldfish.Languages.Language.TransferFromComputerToMtp,
                                                       ((ComputerNames)this.lstComputers.SelectedItem).Name,
                                                            txtMtpDest.Text);
                }




                // The filter controls are enabled for the measurement tab; Next stays disabled
                // until listMeasurements_SelectionChanged sees a selection.
                this.filterGrid.IsEnabled = true;
                this.datesGrid.IsEnabled = true;
                this.wcfSearchButton.Visibility = Visibility.Hidden;
                this.personGrid.IsEnabled = true;
                this.placeGrid.IsEnabled = true;
                this.projectGrid.IsEnabled = true;
                this.btnSelectAll.IsEnabled = false;


                // Raises the process-wide limit of concurrent HTTP connections per host to 200
                // before the remote calls made from the measurement tab.
                System.Net.ServicePointManager.DefaultConnectionLimit = 200;

                tabPage.SelectedIndex++;

                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = false;



                btnSelectAll.Visibility = Visibility.Visible;

                tbTransferingInformation.Visibility = Visibility.Visible;
                tbtransferScreenDes.Visibility = Visibility.Visible;
            }
            else if (currentTab.Header + "" == "Measurements")
            {
                // The transfer starts here: Previous is hidden, and Next becomes Close but stays
                // disabled until OnProgressChanged receives 100 or the failure branch of
                // bw2_DoWork enables it.
                btnPrevious.Visibility = Visibility.Hidden;

                tbtransferScreenDes.Visibility = Visibility.Hidden;

                btnSelectAll.Visibility = Visibility.Hidden;



                btnNext.IsEnabled = false;
                btnNext.Content = Squid.Languages.Language.Close;

                tabPage.SelectedIndex++;
                btnPrevious.IsEnabled = false;
                // bw2_DoWork reads the UI through the Dispatcher and reports progress to
                // OnProgressChanged on the UI thread.
                System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(bw2_DoWork);
                bw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.OnProgressChanged);
                bw.RunWorkerAsync();
            }
            else if (currentTab.Header + "" == "Finish")
            {
                // On the finish tab, Next reads Close and closes the window.
                this.Close();
            }
        }//end button click

        /// <summary>
        /// Acts only on the measurement tab: it returns to the source tab, drops the listed
        /// measurements and recomputes Next from the source choices.
        /// </summary>
        private void btnPrevious_Click_1(object sender, RoutedEventArgs e)
        {
            TabItem currentTab = tabPage.SelectedItem as TabItem;
            if (currentTab.Header + "" == "Measurements")
            {
                btnPrevious.Visibility = Visibility.Hidden;
                tabPage.SelectedIndex = tabPage.SelectedIndex - 1;

                btnSelectAll.Visibility = Visibility.Hidden;
                btnPrevious.IsEnabled = false;

                listMeasurements.ItemsSource = null;
                tbTransferingInformation.Visibility = Visibility.Hidden;
                tbtransferScreenDes.Visibility = Visibility.Hidden;
                btnNext.IsEnabled = nextButonBeActiveCheckTab1();
            }

        }

        /// <summary>
        /// Returns whether the source tab is complete. Each chosen source and destination needs its
        /// combo entry, file path or computer name, and a transfer between two other databases must
        /// not use the same combo item on both sides.
        /// </summary>
        private bool nextButonBeActiveCheckTab1()
        {

            // Holds the source entry for the same-item test on the destination side; in other
            // routes it stays a new empty instance.
            Databazes fromdatabase = new Databazes();

            if (rbSourceAnotherDb.IsChecked == true)
            {
                bool check = false;
                for (int i = 0; i < databazes.Count; i++)
                {
                    try
                    {
                        // A null SelectedItem makes this line throw; the empty catch skips that
                        // entry, so with nothing selected check stays false and the method returns
                        // false.
                        if (databazes[i].database == ((Databazes)this.comdatabaseSelect.SelectedItem).database)
                        {

                            fromdatabase = (Databazes)this.comdatabaseSelect.SelectedItem;

                            check = true;
                            break;
                        }
                    }
                    catch (Exception) { }
                }
                if (!check)
                {
                    return false;
                }
            }
            if (this.rbSourceMTP.IsChecked == true && txtMtpSource.Text == "")
            {
                return false;
            }
            // A remote source needs a selected computer with a non-empty name.
            if (this.rbSourceAnotherComputer.IsChecked == true)
            {
                if (this.lstComputers.SelectedItem == null)
                {
                    return false;
                }
                if (this.lstComputers.SelectedItem == null)
                {
                    return false;
                }
                if (((ComputerNames)this.lstComputers.SelectedItem).Name == "")
                {
                    return false;
                }


            }
            // Unlike the source loop, an exception here returns false at once.
            if (rbDesteAnotherDb.IsChecked == true)
            {
                bool check = false;
                for (int i = 0; i < databazes.Count; i++)
                {
                    try
                    {
                        if (databazes[i].database == ((Databazes)this.comdatabaseSelectDest.SelectedItem).database)
                        {
                            // The same item chosen as both source and destination is refused.
                            if(fromdatabase == (Databazes)this.comdatabaseSelectDest.SelectedItem)
                            {
                                return false;
                            }


                            check = true;
                            break;
                        }
                    }
                    catch (Exception) 
                    {
                        return false;
                    }
                }
                if (!check)
                {
                    return false;
                }
            }

            // An MTP destination needs a chosen file path.
            if (rbDestMTP.IsChecked == true && txtMtpDest.Text == "")
            {
                return false;
            }
            return true;
        }





        /// <summary>
        /// When both sides are other databases, this first sets Next from the service's access
        /// answer and clears it when the source and destination names match; once construction is
        /// over, the final assignment from nextButonBeActiveCheckTab1 replaces that value.
        /// </summary>
        private void comdatabaseSelectDest_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            if (rbDesteAnotherDb.IsChecked == true)
            {
                if (rbSourceAnotherDb.IsChecked == true)
                {
                    // wcf is whatever service object the field holds now: a local Service1 until a
                    // search or Next creates a channel.
                    btnNext.IsEnabled = wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim());

                    // get id

                    for (int i = 0; i < databazes.Count; i++)
                    {
                        try
                        {
                            if (databazes[i].database == ((Databazes)this.comdatabaseSelectDest.SelectedItem).database
                                && databazes[i].database == ((Databazes)this.comdatabaseSelect.SelectedItem).database)
                            {
                                btnNext.IsEnabled = false;
                                break;
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.Exception(err, "db connection");

                            btnNext.IsEnabled = false;
                            break;
                        }
                    }
                }
            }





            if (!intaial)
            {
                btnNext.IsEnabled = nextButonBeActiveCheckTab1();
            }
        }

        /// <summary>
        /// After a 10 ms pause on the worker thread, this selects the only entry of any one-item
        /// combo box and recomputes Next on the UI thread; combo boxes with more entries are left
        /// as they are.
        /// </summary>
        private void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(10);
            this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                if (comdatabaseSelect.Items.Count == 1)
                {
                    comdatabaseSelect.SelectedItem = comdatabaseSelect.Items[0];
                }
                if (comdatabaseSelectDest.Items.Count == 1)
                {
                    comdatabaseSelectDest.SelectedItem = comdatabaseSelectDest.Items[0];
                }

                btnNext.IsEnabled = nextButonBeActiveCheckTab1();
            }));
        }


        /// <summary>
        /// Shared Checked handler for the source and destination radio buttons. It shows the input
        /// grid for the chosen source and hides destinations that do not fit it; after construction
        /// it also shows the grid for the chosen destination.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // options for source grids
            if (rbSourceMain.IsChecked == true)
            {

                // With the main database as source, Main is hidden as a destination, and a
                // destination already set to Main moves to another database.
                this.gridAnotherDB1.Visibility = Visibility.Hidden;

                this.gridWCF1.Visibility = Visibility.Hidden;
                this.gridMtp1.Visibility = Visibility.Hidden;

                if (!intaial)
                {
                    this.rbDestMain.Visibility = Visibility.Hidden;
                    this.rbDestMain.IsEnabled = false;

                    this.rbDestMTP.Visibility = Visibility.Visible;
                    this.rbDestMTP.IsEnabled = true;
                    if (this.rbDestMain.IsChecked == true)
                    {
                        this.rbDesteAnotherDb.IsChecked = true;
                    }
                }
            }//end rb1
            else if (this.rbSourceAnotherDb.IsChecked == true)
            {
                this.gridAnotherDB1.Visibility = Visibility.Visible;

                this.gridWCF1.Visibility = Visibility.Hidden;
                this.gridMtp1.Visibility = Visibility.Hidden;

                this.rbDestMTP.Visibility = Visibility.Visible;
                this.rbDestMTP.IsEnabled = true;

                this.rbDestMain.Visibility = Visibility.Visible;
                this.rbDestMain.IsEnabled = true;
            }//end rb2
            else if (this.rbSourceMTP.IsChecked == true)
            {
                this.gridAnotherDB1.Visibility = Visibility.Hidden;

                this.gridWCF1.Visibility = Visibility.Hidden;
                this.gridMtp1.Visibility = Visibility.Visible;


                this.rbDestMTP.Visibility = Visibility.Visible;
                this.rbDestMTP.IsEnabled = true;

                this.rbDestMain.Visibility = Visibility.Visible;
                this.rbDestMain.IsEnabled = true;
            }
            else if (this.rbSourceAnotherComputer.IsChecked == true)
            {
                // An MTP destination is not offered for a remote source; if one is checked, it
                // switches to Main.
                this.gridAnotherDB1.Visibility = Visibility.Hidden;

                this.gridWCF1.Visibility = Visibility.Visible;
                this.gridMtp1.Visibility = Visibility.Hidden;

                this.rbDestMain.Visibility = Visibility.Visible;

                this.rbDestMTP.Visibility = Visibility.Hidden;
                this.rbDestMTP.IsEnabled = false;
                if (this.rbDestMTP.IsChecked == true)
                {
                    this.rbDestMain.IsChecked = true;
                }
                this.rbDestMain.IsEnabled = true;
            }
            // end source

            // start dest

            if (!intaial)
            {
                if (this.rbDestMain.IsChecked == true)
                {
                    this.gridDestAnotherDB1.Visibility = Visibility.Hidden;
                    this.gridDestMtp1.Visibility = Visibility.Hidden;
                    this.gridDestWCF1.Visibility = Visibility.Hidden;
                }//end rb1
                else if (this.rbDesteAnotherDb.IsChecked == true)
                {
                    this.gridDestAnotherDB1.Visibility = Visibility.Visible;

                    this.gridDestMtp1.Visibility = Visibility.Hidden;
                    this.gridDestWCF1.Visibility = Visibility.Hidden;
                }//end rb2
                else if (this.rbDestMTP.IsChecked == true)
                {
                    this.gridDestAnotherDB1.Visibility = Visibility.Hidden;

                    this.gridDestMtp1.Visibility = Visibility.Visible;
                    this.gridDestWCF1.Visibility = Visibility.Hidden;
                } // end rb3
            }

            // Next is recomputed on a short-lived worker running bw_DoWork, which also selects
            // single combo entries.
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_DoWork);
            worker.RunWorkerAsync();

        }


        /// <summary>
        /// Fills listMeasurements for the chosen source with the active filter, then enables Select
        /// All when nothing is selected.
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A date search needs both date texts; if either is empty, nothing changes, including
            // the list.
            if (rbDates.IsChecked == true)
            {

                //validate date enteries
                if ("" == dtStartDate.DateTimeText)
                {
                    return;
                }
                if ("" == dtEndDate.DateTimeText)
                {
                    return;
                }

            }
            this.listMeasurements.ItemsSource = null;

            if (this.rbSourceAnotherComputer.IsChecked == true)
            {

                // Builds its own channel the same way btnNext_Click does, except that only the
                // send timeout is set to ten minutes.
                string endpoint = "http://" + ((ComputerNames)this.lstComputers.SelectedItem).Name + ":" + 7015 + "/NoiseToolsMeasurementTransferWCF/";



                BasicHttpBinding myBinding = new BasicHttpBinding();


                myBinding.Security.Mode = BasicHttpSecurityMode.None;

                myBinding.SendTimeout = new TimeSpan(0, 10, 0);
                myBinding.MaxReceivedMessageSize = 2147483647;
                myBinding.MaxBufferSize = Int32.MaxValue;
                myBinding.MaxBufferPoolSize = 2147483647;

                ChannelFactory<IService1> channelFactory = new ChannelFactory<IService1>(myBinding, new EndpointAddress(endpoint));
                wcf = channelFactory.CreateChannel();
                System.Collections.Generic.List<TransferMeasurementDisplay> imWcf = new List<TransferMeasurementDisplay>();
                try
                {
                    // Nothing is listed when the remote service does not allow this machine.
                    if (wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim()))
                    {
                        List<int> personIds = new List<int>();
                        List<int> placeIds = new List<int>();
                        List<int> projectIds = new List<int>();
                        string type = "";
                        string searchParam = "";
                        DateTime start = new DateTime();
                        DateTime end = new DateTime();
                        // type carries the table names "Person", "Place" and lowercase "project",
                        // the same spellings DatabaseLoadingTableIds uses.
                        if (rbPerson.IsChecked == true)
                        {
                            type = "Person";
                            searchParam = txtFirstName.Text;
                        }
                        else if (rbPlace.IsChecked == true)
                        {
                            type = "Place";
                            searchParam = txtPlaceName.Text;
                        }
                        else if (rbProject.IsChecked == true)
                        {
                            type = "project";
                            searchParam = txtProjectName.Text;
                        }
                        else
                        {
                            // Dates cover whole days: start 3 May and end 5 May become 3 May 00:00
                            // to 6 May 00:00.
                            start = (DateTime)dtStartDate.SelectedDate;
                            end = (DateTime)dtEndDate.SelectedDate;
                            start = start.Date;
                            end = end.Date.AddDays(1);
                        }



                        //if from date to date then call from PC without joins.
                        if (start != new DateTime() && end != new DateTime())
                        {

                            // Date mode is recognised by start and end differing from the default
                            // DateTime, which only the date branch changes; each returned row is
                            // read by column name into a display item.
                            DataRow[] table = wcf.ListBoxMeasurementDetailsDates(start, end).Select();

                            for (int i = 0; i < table.Length; i++)
                            {
                                DateTime t1 = (DateTime)(table[i]["StartTime"]);
                                DateTime t2 = (DateTime)(table[i]["EndTime"]);
                                string t3 = "" + (table[i]["Type"]);
                                DateTime t4 = (DateTime)(table[i]["LastFactoryCal"]);
                                string t5 = "" + (table[i]["Instrument"]);
                                string name = "" + table[i]["Name"];

                                int testId = Convert.ToInt32("" + table[i]["ID"]);
                                TransferMeasurementDisplay set = new TransferMeasurementDisplay(name, t3, t1, t2, testId, t4, t5);
                                imWcf.Add(set);
                            }
                            this.listMeasurements.ItemsSource = imWcf;
                        }
                        else if (type != "" && "" != searchParam)
                        {

                            // A text search runs only when both a type and a non-empty search text
                            // are set; otherwise the list is left empty.
                            System.Data.DataRow[] table2 = wcf.ListBoxMeasurementDetailsOther(type, searchParam).Select();
                            for (int i = 0; i < table2.Length; i++)
                            {

                                DateTime t11 = (DateTime)(table2[i]["StartTime"]);
                                DateTime t22 = (DateTime)(table2[i]["EndTime"]);
                                string t33 = "" + (table2[i]["Type"]);
                                DateTime t44 = (DateTime)(table2[i]["LastFactoryCal"]);
                                string t55 = "" + (table2[i]["Instrument"]);
                                string name = "" + table2[i]["Name"];

                                int testId = Convert.ToInt32("" + table2[i]["ID"]);
                                TransferMeasurementDisplay set = new TransferMeasurementDisplay(name, t33, t11, t22, testId, t44, t55);
                                imWcf.Add(set);
                            }
                            this.listMeasurements.ItemsSource = imWcf;
                        }
                        else
                        {
                            this.listMeasurements.ItemsSource = null;
                            return;
                        }

                    }

                }
                catch (Exception er)
                {
                    // Service failures are only logged, and the list stays empty.
                    Logger.Exception(er, "wcf connection");
                }


            }
            else if (this.rbSourceMain.IsChecked == true)
            {

                // CurrentDatabase is passed as it is; DatabaseLoading treats −1 as
                // core.MainDatabase.
                DatabaseLoading(core.CurrentDatabase);

            }
            else if (this.rbSourceAnotherDb.IsChecked == true)
            {
                // The combo position is found by name and mapped to the core's index; if no name
                // matches, the search does nothing.
                int sourceId = -1;
                bool found = false;
                for (int i = 0; i < databazes.Count; i++)
                {
                    if (databazes[i].database == ((Databazes)this.comdatabaseSelect.SelectedItem).database)
                    {
                        sourceId = i;
                        found = true;
                    }
                }
                if (!found)
                {
                    return;
                }
                sourceId = CoreDatabaseIndex(sourceId);



                DatabaseLoading(sourceId);
            }//else other database
            else if (this.rbSourceMTP.IsChecked == true)
            {
                // MTP previews are listed against the destination's connection: the main database
                // for Main and MTP destinations, and a new connection to the selected file for
                // another database.
                if (this.rbDestMain.IsChecked == true)
                {
                    FillListWithMTPMeasurements(core.MainDatabase);


                }
                else if (this.rbDesteAnotherDb.IsChecked == true)
                {
                    DBConnection dc = new DBConnection(
                        ((Databazes)this.comdatabaseSelectDest.SelectedItem).Path);
                    FillListWithMTPMeasurements(dc);
                }
                else if (this.rbDestMTP.IsChecked == true)
                {
                    FillListWithMTPMeasurements(core.MainDatabase);
                }
            }
            // Select All is enabled while nothing is selected and disabled otherwise; Next follows
            // the selection through listMeasurements_SelectionChanged.
            if (this.listMeasurements.SelectedItems.Count == 0)
            {
                btnNext.IsEnabled = false;
                btnSelectAll.IsEnabled = true;
            }
            else
            {
                this.btnSelectAll.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns the first-column ids of rows in the Person, project or Place table at the given
        /// file whose name fields contain the trimmed search text; CHARINDEX &gt; 0 means the text
        /// occurs, so "ann" matches "Joanna". Any other table spelling leaves no command text set.
        /// </summary>
        private List<int> DatabaseLoadingTableIds(string path, string textBox1Text, string table)
        {
            DBConnection db1 = new DBConnection(path);
            db1.Open();

            SolvoZo.Betta.Database.DBCommand command = new SolvoZo.Betta.Database.DBCommand();
            if (table == "Person")
            {
                // Person rows match on either first names or last name.
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,FirstNames )>0 or CHARINDEX(@Search,LastName )>0";
            }
            if (table == "project")
            {
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,Name )>0";
            }
            if (table == "Place")
            {
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,Name )>0";
            }
            // The search text is passed as a parameter; only the table name, picked from the fixed
            // strings above, is concatenated into the command.
            command.AddParameter("@Search", textBox1Text.Trim());

            DBReader dReader1 = db1.ExecuteReader(command);

            ForeignReferenceObtainer foreign = new ForeignReferenceObtainer(path);

            // ADO.NET DataTable holds the results
            ad.SetUp(path, foreign.GetPersonReferance(),
                              "*");

            // Rows come back through the adapter set up for this file, and each row's first value
            // is cast to int.
            DataRow[] dt1 = ad.GetCompleteTable(dReader1).Select();

            List<int> personIDs = new List<int>();


            foreach (DataRow row in dt1)
            {
                personIDs.Add((int)row.ItemArray[0]);
            }
            // The reader, adapter and connection are released in that order before returning.
            dReader1.Dispose();

            ad.CleanUp();
            db1.Close();
            db1.Dispose();

            return personIDs;
        }

        /// <summary>
        /// Performs the same search as the path overload, but sourceId selects the database: −1
        /// means core.MainDatabase, and any other value indexes core.Databases. Rows with no values
        /// are skipped.
        /// </summary>
        private List<int> DatabaseLoadingTableIds(int sourceId, string textBox1Text, string table)
        {
            DBConnection db1;
            if (sourceId == -1)
            {
                db1 = core.MainDatabase;
            }
            else
            {
                db1 = new DBConnection(core.Databases[sourceId].Path);
            }

            db1.Open();

            SolvoZo.Betta.Database.DBCommand command = new SolvoZo.Betta.Database.DBCommand();
            if (table == "Person")
            {
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,FirstNames ) > 0 OR CHARINDEX(@Search,LastName ) > 0 ";
            }
            if (table == "project")
            {
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,Name )>0";
            }
            if (table == "Place")
            {
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,Name )>0";
            }
            command.AddParameter("@Search", textBox1Text.Trim());


            DBReader dReader1 = db1.ExecuteReader(command);

            // The adapter is set up with the file of the same database the reader came from.
            string path = sourceId == -1 ? core.MainDatabase.DatabaseFile : core.Databases[sourceId].Path;
            ForeignReferenceObtainer foreign = new ForeignReferenceObtainer(path);

            // ADO.NET DataTable holds the results
            ad.SetUp(path,
                      foreign.GetPersonReferance(),
                      "*");

            DataRow[] dt1 = ad.GetCompleteTable(dReader1).Select();

            List<int> personIDs = new List<int>();


            foreach (DataRow row in dt1)
            {
                if (row.ItemArray.Length != 0)
                {
                    personIDs.Add((int)row.ItemArray[0]);
                }
            }
            dReader1.Dispose();

            ad.CleanUp();
            db1.Close();
            db1.Dispose();

            return personIDs;
        }

        /// <summary>
        /// Lists the measurements of one database in listMeasurements. A person, place or project
        /// search first collects matching ids with DatabaseLoadingTableIds and then selects
        /// measurements that refer to any of them; the date filter selects measurements inside the
        /// chosen days.
        /// </summary>
        private void DatabaseLoading(int sourceId)
        {
            List<TransferMeasurementDisplay> im = new List<TransferMeasurementDisplay>();


            DBConnection db;

            if (sourceId != -1)
            {
                db = new DBConnection(core.Databases[sourceId].Path);
            }
            else
            {
                db = core.MainDatabase;
            }
            // A connection that fails to open with DBException is reported as an out-of-date
            // database, and nothing is listed.
            try
            {
                db.Open();
            }
            catch (DBException er)
            {
                System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.DataBaseOutOfDate, SolvoZo.Squid.Languages.Language.Error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<int> PersonIds = new List<int>();
            List<int> PlaceIds = new List<int>();
            List<int> ProjectIds = new List<int>();
            DateTime start = new DateTime();
            DateTime end = new DateTime();

            // An empty search text clears the list and stops before any query runs.
            if (rbPerson.IsChecked == true)
            {
                if (txtFirstName.Text == "")
                {
                    listMeasurements.ItemsSource = null;
                    return;
                }
                PersonIds = DatabaseLoadingTableIds(sourceId, txtFirstName.Text, "Person");

            }
            else if (rbPlace.IsChecked == true)
            {
                if (txtPlaceName.Text == "")
                {
                    listMeasurements.ItemsSource = null;
                    return;
                }
                PlaceIds = DatabaseLoadingTableIds(sourceId, txtPlaceName.Text, "Place");
            }
            else if (rbProject.IsChecked == true)
            {
                if (txtProjectName.Text == "")
                {
                    listMeasurements.ItemsSource = null;
                    return;
                }
                ProjectIds = DatabaseLoadingTableIds(sourceId, txtProjectName.Text, "project");
            }
            else
            {
                // Whole days again: end is the day after the chosen end date, at 00:00.
                start = ((DateTime)dtStartDate.SelectedDate).Date;
                end = ((DateTime)dtEndDate.SelectedDate).Date.AddDays(1);

            }

            SolvoZo.Betta.Database.DBCommand command = new SolvoZo.Betta.Database.DBCommand();







            // Ids are joined with OR; for example, ids 3 and 7 give "where Person =3 or Person
            // =7". The ids are ints read from the database, so only numbers are concatenated.
            if (rbPerson.IsChecked == true)
            {
                command.CommandText = " SELECT ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project FROM Measurement";

                if (PersonIds.Count > 0)
                {


                    command.CommandText += " where ";
                    bool first = true;
                    foreach (int i in PersonIds)
                    {
                        if (!first)
                        {
                            command.CommandText += " or ";
                        }
                        command.CommandText += "Person =" + i;
                        first = false;
                    }
                }
                else
                {
                    // With no matching person, the list is cleared and the query still runs, with
                    // a condition on −1 in place of an id list; the place and project branches
                    // follow the same pattern.
                    command.CommandText += " where Person = -1";
                    listMeasurements.ItemsSource = null;
                }
            }
            else if (rbPlace.IsChecked == true)
            {
                command.CommandText = " SELECT ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project FROM Measurement";

                if (PlaceIds.Count > 0)
                {


                    command.CommandText += " where ";
                    bool first = true;
                    foreach (int i in PlaceIds)
                    {
                        if (!first)
                        {
                            command.CommandText += " or ";
                        }
                        command.CommandText += "Place =" + i;
                        first = false;
                    }
                }
                else
                {
                    command.CommandText += " where Place = -1";
                    listMeasurements.ItemsSource = null;
                }
            }
            else if (rbProject.IsChecked == true)
            {
                command.CommandText = " SELECT ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project FROM Measurement";

                if (ProjectIds.Count > 0)
                {


                    command.CommandText += " where ";
                    bool first = true;
                    foreach (int i in ProjectIds)
                    {
                        if (!first)
                        {
                            command.CommandText += " or ";
                        }
                        command.CommandText += "Project =" + i;
                        first = false;
                    }
                }
                else
                {
                    command.CommandText += " where Project = -1";
                    listMeasurements.ItemsSource = null;
                }
            }
            else
            {

                // Both bounds are strict: a measurement must start after @Start and end before
                // @End, so one running past midnight after the end date is left out.
                command.CommandText = "SELECT ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project FROM Measurement where StartTime > @Start AND EndTime < @End";

                command.AddParameter("@Start", start);
                command.AddParameter("@End", end);



            }
            DBReader dReader;
            ForeignReferenceObtainer foreign;
            // The reader runs on the open connection, and the adapter is set up with the file of
            // that same database and the measurement table's references.
            if (sourceId == -1)
            {
                foreign = new ForeignReferenceObtainer(core.MainDatabase.DatabaseFile);
                dReader = db.ExecuteReader(command);
                ad.SetUp(core.MainDatabase.DatabaseFile,
                  foreign.GetMeasurementTableRefereace(),
                                  "ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project");
            }
            else
            {
                foreign = new ForeignReferenceObtainer(core.Databases[sourceId].Path);
                dReader = db.ExecuteReader(command);
                ad.SetUp(core.Databases[sourceId].Path,
                  foreign.GetMeasurementTableRefereace(),
                                  "ID,StartTime,EndTime,Type,LastFactoryCal,Instrument,Name,Person,Place,Project");
            }

            // ADO.NET DataTable holds the results


            DataRow[] dt1 = ad.GetCompleteTable(dReader).Select();
            // Values are read by position in the SELECT list: 0 ID, 1 StartTime, 2 EndTime, 3
            // Type, 4 LastFactoryCal, 5 Instrument, 6 Name. Reordering the SELECT columns would
            // break these casts.
            for (int i = 0; i < dt1.Length; i++)
            {
                DateTime t1 = (DateTime)(dt1[i].ItemArray[1]);
                DateTime t2 = (DateTime)(dt1[i].ItemArray[2]);
                string t3 = "" + dt1[i].ItemArray[3];
                DateTime t4 = (DateTime)(dt1[i].ItemArray[4]);
                string t5 = "" + dt1[i].ItemArray[5];
                string name = "" + dt1[i].ItemArray[6];
                int testId = Convert.ToInt32("" + dt1[i].ItemArray[0]);
                TransferMeasurementDisplay set = new TransferMeasurementDisplay(name, t3, t1, t2, testId, t4, t5);

                im.Add(set);
            }
            listMeasurements.ItemsSource = im;

            // The reader, adapter and connection are released after the list is bound.
            dReader.Dispose();

            ad.CleanUp();
            db.Close();
            db.Dispose();
        }




        #region everythiing to do with mtp
        /// <summary>
        /// Lets the user pick the export file; cancelling keeps the old path, and Next is
        /// recomputed either way.
        /// </summary>
        private void btnMtpDest_Click(object sender, RoutedEventArgs e)
        {

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Measurement Transfer Package (.MTP)|*.MTP";
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtMtpDest.Text = sfd.FileName;
            }
            btnNext.IsEnabled = nextButonBeActiveCheckTab1();
        }

        /// <summary>
        /// Lets the user pick the MTP file to read; if FileName is empty after the dialog, the old
        /// path stays.
        /// </summary>
        private void btnMtpSource_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.DefaultExt = ".mtp";
            openFileDialog1.Filter = "MTP Files (*.mtp)|*.mtp";
            openFileDialog1.ShowDialog();
            if (openFileDialog1.FileName != "")
            {
                string absulutePath = openFileDialog1.FileName;
                txtMtpSource.Text = absulutePath;
            }

            btnNext.IsEnabled = nextButonBeActiveCheckTab1();
        }
        #endregion

        #region wcf
        /// <summary>
        /// Connects to the transfer service on this machine's own host name with a 90-second send
        /// timeout, asks it to generate an id for this machine, and shows the service's GetBase
        /// result in txtWCFIdDest.
        /// </summary>
        private void btnWcfSearch_Click(object sender, RoutedEventArgs e)
        {
            
            lstComputers.SelectedItems.Clear();
      
            string endpoint = "http://" + System.Net.Dns.GetHostName() + ":" + 7015 + "/NoiseToolsMeasurementTransferWCF/";



            BasicHttpBinding myBinding = new BasicHttpBinding();


            myBinding.Security.Mode = BasicHttpSecurityMode.None;
            myBinding.SendTimeout = new TimeSpan(0, 1, 30);
            myBinding.MaxReceivedMessageSize = 2147483647;
            myBinding.MaxBufferSize = Int32.MaxValue;
            myBinding.MaxBufferPoolSize = 2147483647;


            ChannelFactory<IService1> channelFactory = new ChannelFactory<IService1>(myBinding, new EndpointAddress(endpoint));
            // This channel replaces wcf, so the access check in
            // comdatabaseSelectDest_SelectionChanged goes to this local endpoint until another
            // channel is created.
            wcf = channelFactory.CreateChannel();
            System.Net.ServicePointManager.DefaultConnectionLimit = 200;
            wcf.generateId(Environment.MachineName);
            this.txtWCFIdDest.Text = wcf.GetBase();
            btnNext.IsEnabled = nextButonBeActiveCheckTab1();
        }
        #endregion

        #region workers

        /// <summary>
        /// Runs on the UI thread for every ReportProgress call, and a value of 100 switches to the
        /// finish view. bw2_DoWork can report 100 more than once, and repeating the switch changes
        /// nothing.
        /// </summary>
        private void OnProgressChanged(object sender,
            System.ComponentModel.ProgressChangedEventArgs e)
        {
            this.proTransfer.Value = e.ProgressPercentage;

            if (e.ProgressPercentage == 100)
            {
                btnNext.IsEnabled = true;

                this.proTransfer.Visibility = Visibility.Hidden;


                this.finishImg.Visibility = Visibility.Visible;
                lblTransferring.Text = SolvoZo.Goldfish.Languages.Language.TransferComplete;
                tbTransferingInformation.Visibility = Visibility.Hidden;
                tbtransferScreenDes.Visibility = Visibility.Hidden;
            }
        }



        /// <summary>
        /// Reads the previews of the MTP file in txtMtpSource against the given connection and
        /// lists those whose end or start falls within the chosen dates.
        /// </summary>
        private void FillListWithMTPMeasurements(DBConnection pdb)
        {
            mtpFileController = new FromFile(core);



            DBConnection db = pdb;


            mtpMeasurements = mtpFileController.ListOfMeasurements(db, txtMtpSource.Text);

            List<TransferMeasurementDisplay> im = new List<TransferMeasurementDisplay>();
            foreach (SolvoZo.Betta.Data.ImportExport.MeasurementPreview mps in mtpMeasurements)
            {
                DateTime t1 = mps.Start;
                DateTime t2 = mps.End;
                string t3 = mps.Name;
                string t5 = mps.Instrument;
                string t4 = "";
                DateTime t44 = new DateTime();
                // The display id is the preview's position in mtpMeasurements, not a database id;
                // IndexOf returns the first equal entry.
                int testId = mtpMeasurements.IndexOf(mps);
                TransferMeasurementDisplay set = new TransferMeasurementDisplay(t3, t4, t1, t2, testId, t44, t5);



                // A preview is kept when its end, or else its start, lies between the start date
                // at 00:00:00 and the end date at 23:59:59. With a range of 1 to 3 May, a
                // measurement from 30 Apr 22:00 to 1 May 01:00 is kept, but one from 30 Apr to 4
                // May matches neither test.
                if (set.endDate >= ChangeTime(dtStartDate.SelectedDate.Value, 0, 0, 0, 0) && set.endDate <= ChangeTime(dtEndDate.SelectedDate.Value, 23, 59, 59, 999))
                {
                    im.Add(set);
                }
                else if (set.startDate >= ChangeTime(dtStartDate.SelectedDate.Value, 0, 0, 0, 0) && set.startDate <= ChangeTime(dtEndDate.SelectedDate.Value, 23, 59, 59, 999))
                {
                    im.Add(set);
                }

            }

            // The list is unbound before the new list is bound.
            this.listMeasurements.ItemsSource = null;
            this.listMeasurements.ItemsSource = im;


        }

        /// <summary>
        /// Runs the transfer off the UI thread. A single Dispatcher call reads the radio buttons
        /// and combo boxes, works out the source and destination core indexes, and sets value to a
        /// route code; the switch then runs that route, and any exception ends in the catch that
        /// shows the failure view.
        /// </summary>
        private void bw2_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;
                List<int> tm = new List<int>();
                int destinationId = -1;

                int sourceId = -1;
                GoldfishCore ccore = new GoldfishCore();

                // determines which path to take
                int value = 0;
                // A return inside this lambda only leaves the lambda, so the switch below still
                // runs with whatever value holds; for example, an unmatched destination name
                // returns early with value 0, and the default branch runs.
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    ccore = core;
                    bool found = false;

                    //### r a n d o m : wcf b e g i n ################################################################################################################################################
                    if (this.rbSourceAnotherComputer.IsChecked == true && this.rbDestMain.IsChecked == true)
                    {
                        // A remote computer sending to Main needs no database index, so the route
                        // code is set and the lookups are skipped.
                        value = 6;
                        return;
                    }


                    //### r a n d o m : wcf e n d ################################################################################################################################################


                    //####  d b : d b : t o : m a i n : d b  b e g i n ##############################################################################################################################################
                    // this section takes the destination and if it is a database it will return the id of that database.
                    // -1 is the location of the main database; any other database is found by comparing
                    // the names in the list of Databazes and recording that location.

                    try
                    {
                        // Main counts as −1 only while CurrentDatabase is −1; in every other case,
                        // the destination position comes from looking up the destination combo's
                        // name in databazes, and the last match wins.
                        if (this.rbDestMain.IsChecked == true && core.CurrentDatabase == -1)
                        {
                            destinationId = -1;
                            found = true;
                        }
                        else
                        {
                            for (int i = 0; i < databazes.Count; i++)
                            {
                                if (databazes[i].database == ((Databazes)this.comdatabaseSelectDest.SelectedItem).database)
                                {


                                    destinationId = i;
                                 
                                    found = true;
                                }
                            }
                        }



                        if (!found)
                        {

                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    //####  d b : d b : t o : m a i n : d b  e n d ######################################################################################################

                    //####  d b : d b : t a k e : f r o m : m a i n : d b  b e g i n ##############################################################################################################################################
                    // this section takes the source database and if it is a database it will return the id of that database.
                    // -1 is the location of the main database; any other database is found by comparing
                    // the names in the list of Databazes and recording that location.

                    try
                    {

                        // found is reset, so the source lookup is judged on its own.
                        found = false;
                        if (this.rbSourceMain.IsChecked == true && core.CurrentDatabase == -1)
                        {

                            sourceId = -1;
                            found = true;
                        }
                        else
                        {
                            for (int i = 0; i < databazes.Count; i++)
                            {
                                if (databazes[i].database == ((Databazes)this.comdatabaseSelect.SelectedItem).database)
                                {
                                    sourceId = i;
                                    found = true;
                                }

                            }
                        }

                        if (!found)
                        {
                            return;
                        }

                    }
                    catch (Exception er)
                    {


                    }
                    //####  d b : d b : t a k e : f r o m : m a i n : d b   e n d ######################################################################################################

                    //### f i l e : c o r e c t   d a t a b a s e _ n u m b e r###########################################################################################
                    // fixes the database index for databases models
                    // the list of Databazes leaves out the current database and any missing file, so
                    // each index is mapped to its location in the core by path

                    if (destinationId != -1)
                    {
                        // Positions from databazes are mapped to core.Databases indexes by path,
                        // and −1 stays as the main database.
                        destinationId = CoreDatabaseIndex(destinationId);
                    }
                    if (sourceId != -1)
                    {
                        sourceId = CoreDatabaseIndex(sourceId);
                    }
                    //### f i l e : c o r e c t   d a t a b a s e _ n u m b e r########################################################################## e n d #################

                    //### f i l e : d b : t o : d b#########################################################################
                    if (this.rbDesteAnotherDb.IsChecked == true && this.rbSourceAnotherDb.IsChecked == true)
                    {
                        // Route codes: 1 database to database, 2 main to database, 3 database to
                        // main, 4 database to MTP, 5 main to MTP, 6 remote computer to database
                        // (or to main, set above), 9 MTP to main or database, 10 MTP to MTP. Any
                        // pair not listed keeps 0.
                        value = 1;
                    }

                    //### f i l e : f r o m : m a i n : d b : t o : d b#########################################################################
                    if (this.rbDesteAnotherDb.IsChecked == true && this.rbSourceMain.IsChecked == true)
                    {
                        value = 2;
                    }

                    //### f i l e : f r o m : d b : t o : m a i n : d b#########################################################################
                    if (this.rbDestMain.IsChecked == true && this.rbSourceAnotherDb.IsChecked == true)
                    {
                        value = 3;
                    }

                    //### m t p : f r o m : d b : t o : m t p#########################################################################
                    if (this.rbDestMTP.IsChecked == true && this.rbSourceAnotherDb.IsChecked == true)
                    {
                        value = 4;
                    }

                    //### m t p : f r o m : m a i n : d b : t o : m t p##########################################################################
                    if (this.rbDestMTP.IsChecked == true && this.rbSourceMain.IsChecked == true)
                    {
                        value = 5;
                    }

                    //### w c f : d b : t o : m a i n : d b#########################################################################
                    if (this.rbDesteAnotherDb.IsChecked == true && this.rbSourceAnotherComputer.IsChecked == true)
                    {
                        value = 6;
                    }

                    //### m t p : f r o m : m t p : t o : m a i n : d b#########################################################################
                    if (this.rbDestMain.IsChecked == true && this.rbSourceMTP.IsChecked == true)
                    {
                        value = 9;
                    }

                    //### m t p : f r o m : m t p : t o : m t p : d b#########################################################################
                    if (this.rbDesteAnotherDb.IsChecked == true && this.rbSourceMTP.IsChecked == true)
                    {
                        value = 9;
                    }

                    //### m t p : f r o m : m t p : t o : m t p#########################################################################
                    if (this.rbDestMTP.IsChecked == true && this.rbSourceMTP.IsChecked == true)
                    {
                        value = 10;
                    }
                }));



                // Runs on the worker thread; routes 1 to 3 share TransferToDtabase with the
                // indexes found above.
                switch (value)
                {


                    case 1:    //from DB #1 to DB#2
                        TransferToDtabase(sourceId, destinationId, worker);

                        worker.ReportProgress(100);
                        break;

                    case 2:    //from Main DB to DB

                        TransferToDtabase(sourceId, destinationId, worker);

                        worker.ReportProgress(100);
                        break;

                    case 3:    //from DB TO Main DB
                        TransferToDtabase(sourceId, destinationId, worker);

                        worker.ReportProgress(100);
                        break;

                    case 4:    //from Db to MTP 
                        TransferFromDatabaseToMtp(worker);

                        worker.ReportProgress(100);
                        break;

                    case 5:    //from Main Db to MTP
                        TransferFromMainDatabaseToMtp(worker);

                        worker.ReportProgress(100);
                        break;

                    case 6:   //from Main Computer access via wcf
                        // The destination choice is read again on the UI thread: Main imports into
                        // core.MainDatabase, and any other choice imports into a new connection to
                        // the destination database's file.
                        bool main = false;
                        this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                        {
                            if (this.rbDestMain.IsChecked == true)
                            {
                                main = true;
                            }
                        }));
                        if (main)
                        {
                            WcfTransfer(worker, core.MainDatabase);
                        }
                        else
                        {
                            // destinationId was already mapped to a core index above, so it
                            // indexes core.Databases directly.
                            DBConnection tempdb = new DBConnection(core.Databases[destinationId].Path);

                            WcfTransfer(worker, tempdb);
                        }

                        worker.ReportProgress(100);
                        break;

                    case 9:    //from MTP to Main Db 


                        // Route 9 copies the selection on the UI thread and passes it to the MTP
                        // reader that listed it.
                        List<TransferMeasurementDisplay> testList = new List<TransferMeasurementDisplay>();
                        worker.ReportProgress(5);
                        this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                        {
                            foreach (TransferMeasurementDisplay set in this.listMeasurements.SelectedItems)
                            {
                                testList.Add(set);
                            }
                        }));
                        worker.ReportProgress(20);
                        // On false, the else branch indexes past the end of the list, which throws
                        // ArgumentOutOfRangeException and sends control to the catch that shows
                        // the failure view.
                        if (mtpFileController.getMeasurementsIndatabase(testList))
                        {
                            worker.ReportProgress(87);
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            //task failed
                            testList[testList.Count + 5].name = "get into the error catch";
                        }

                        break;

                    case 10:    //from MTP to MTP
                        string text = "";
                        List<TransferMeasurementDisplay> testList2 = new List<TransferMeasurementDisplay>();
                        worker.ReportProgress(5);
                        this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                        {
                            foreach (TransferMeasurementDisplay set in this.listMeasurements.SelectedItems)
                            {
                                testList2.Add(set);
                            }
                            text = this.txtMtpDest.Text;
                        }));
                        worker.ReportProgress(20);
                        // Works like route 9, but writes the selected previews into the MTP file
                        // named in txtMtpDest.
                        if (mtpFileController.importToAnotherFile(text, testList2))
                        {
                            worker.ReportProgress(87);
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            //task failed
                            testList2[testList2.Count + 5].name = "get into the error catch";
                        }

                        break;

                    // Unmatched routes show progress 31, wait 450 ms and report 100 without moving
                    // any data.
                    default:
                        worker.ReportProgress(31);
                        System.Threading.Thread.Sleep(450);
                        worker.ReportProgress(100);
                        break;
                }

                // Runs after any route that ended without an exception; the catch below skips it.
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    form.RefreshMeasurementLists();
                }));

                worker.ReportProgress(100);
            }
            catch (Exception er)
            {
                // Failure view: Next is enabled so the window can be closed, the bar is hidden and
                // a red cross is shown; the Failed text is set on lblTransferring, which is hidden
                // here.
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    btnNext.IsEnabled = true;

                    this.proTransfer.Visibility = Visibility.Hidden;

                    this.finishImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("redcross_big")));

                    lblTransferring.Text = SolvoZo.Squid.Languages.Language.Failed;


                    this.finishImg.Visibility = Visibility.Visible;
                    lblTransferring.Visibility = Visibility.Hidden;

                    tbTransferingInformation.Visibility = Visibility.Hidden;
                    tbtransferScreenDes.Visibility = Visibility.Hidden;
                }));
            }
        }

        /// <summary>
        /// Imports each selected remote measurement into dbc. It downloads the measurement from the
        /// service as a stream into a temporary file, imports that file, and reports progress after
        /// each half.
        /// </summary>
        private void WcfTransfer(System.ComponentModel.BackgroundWorker worker, DBConnection dbc)
        {
            // break the measurements up into two steps
            // aquiring from another computer via wfc
            // and importing the measurement.


            int progress = 0;
            // Each half adds 100 / (2n), rounded down: with 3 selected the step is 16, so progress
            // runs 16, 32, … 96, and the final report in bw2_DoWork makes it 100. With more than
            // 50 selected, the step is 0.
            int count = 100 / (this.listMeasurements.SelectedItems.Count * 2);

            try
            {
                foreach (TransferMeasurementDisplay item in this.listMeasurements.SelectedItems)
                {
                    intAsContract Ia = new intAsContract();
                    Ia.measId = item.id;

                    // The download is keyed by the measurement's id from the remote listing.
                    RemoteTransfer rt = wcf.DownloadFile(Ia);

                    System.IO.Stream stream = rt.FileByteStream;

                    // GetTempFileName creates an empty file and returns its full path; Combine
                    // with a rooted second path returns that same path, so the stream is written
                    // over that file.
                    string fileName = System.IO.Path.GetTempFileName();

                    string newFullPathName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

                    using (System.IO.FileStream output = System.IO.File.Create(newFullPathName))
                    {
                        // Copies exactly the announced Length in chunks of at most 81920 bytes;
                        // with full reads, 200,000 bytes arrive as 81,920, 81,920 and 36,160.
                        byte[] buffer = new byte[81920];
                        long remaining = rt.Length;
                        while (remaining > 0)
                        {
                            int read = stream.Read(buffer, 0, (int)Math.Min((long)buffer.Length, remaining));
                            // A stream that ends before the announced length throws
                            // EndOfStreamException, because a zero-byte read would otherwise leave
                            // remaining above zero and loop without end.
                            if (read <= 0)
                            {
                                throw new System.IO.EndOfStreamException();
                            }
                            output.Write(buffer, 0, read);
                            remaining -= read;
                        }
                    }

                    progress = progress + count;
                    worker.ReportProgress(progress);

                    FromFile src = new FromFile(core);

                    // A new reader for each file imports the downloaded measurement into the
                    // destination connection.
                    src.importToDatabase(dbc, newFullPathName);
                    progress = progress + count;
                    worker.ReportProgress(progress);
                }
            }
            catch (Exception er)
            {
                // The exception is logged here and rethrown, so bw2_DoWork shows the failure view.
                Logger.Exception(er, "wcf connection");
                throw;
            }
        }
        #endregion
        #region buttons

        /// <summary>
        /// Selects every listed measurement, and the SelectionChanged handler then enables Next.
        /// </summary>
        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            this.listMeasurements.SelectAll();
            btnSelectAll.IsEnabled = false;

        }
        #endregion

        /// <summary>
        /// Shows only the input grid of the checked filter; skipped while intaial is set.
        /// </summary>
        private void rbFilter_Checked(object sender, RoutedEventArgs e)
        {

            if (!intaial)
            {

                if (rbDates.IsChecked == true)
                {
                    this.datesGrid.Visibility = Visibility.Visible;
                    this.placeGrid.Visibility = Visibility.Hidden;
                    this.projectGrid.Visibility = Visibility.Hidden;
                    this.personGrid.Visibility = Visibility.Hidden;

                }
                else if (rbPerson.IsChecked == true)
                {
                    this.datesGrid.Visibility = Visibility.Hidden;
                    this.placeGrid.Visibility = Visibility.Hidden;
                    this.projectGrid.Visibility = Visibility.Hidden;
                    this.personGrid.Visibility = Visibility.Visible;

                }
                else if (rbProject.IsChecked == true)
                {
                    this.datesGrid.Visibility = Visibility.Hidden;
                    this.placeGrid.Visibility = Visibility.Hidden;
                    this.projectGrid.Visibility = Visibility.Visible;
                    this.personGrid.Visibility = Visibility.Hidden;

                }
                else if (rbPlace.IsChecked == true)
                {
                    this.datesGrid.Visibility = Visibility.Hidden;
                    this.placeGrid.Visibility = Visibility.Visible;
                    this.projectGrid.Visibility = Visibility.Hidden;
                    this.personGrid.Visibility = Visibility.Hidden;

                }
            }


        }

        /// <summary>
        /// Next requires at least one selected measurement, and Select All stays enabled while any
        /// listed item is unselected.
        /// </summary>
        private void listMeasurements_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            if (listMeasurements.SelectedItems.Count > 0)
            {
                btnNext.IsEnabled = true;
            }
            else
            {
                btnNext.IsEnabled = false;
            }

            if (listMeasurements.SelectedItems.Count < listMeasurements.Items.Count)
            {
                btnSelectAll.IsEnabled = true;
            }
            else
            {
                this.btnSelectAll.IsEnabled = false;
            }
        }





        /// <summary>
        /// This progress changed only cater to the computer connection progress bar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPerProgressChanged(object sender,
          System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The values come from the timed count in workerPer_DoWork, not from the discovery
            // itself.
            proWcf.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Restarts discovery the same way Transfer_Loaded does: the list is cleared, the button is
        /// disabled until workerDNS_DoWork ends, and both workers are started.
        /// </summary>
        private void btnSearchComputersWcf_Click(object sender, RoutedEventArgs e)
        {
            proWcf.Visibility = Visibility.Visible;
            this.lstComputers.ItemsSource = null;
            btnSearchComputersWcf.IsEnabled = false;
            this.imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerDNS_DoWork);
            worker.RunWorkerAsync();

            System.ComponentModel.BackgroundWorker workerPer = new System.ComponentModel.BackgroundWorker();
            workerPer.WorkerReportsProgress = true;
            workerPer.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(OnPerProgressChanged);
            workerPer.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerPer_DoWork);
            workerPer.RunWorkerAsync();

            this.btnSearchComputersWcf.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchComputersRunningNT;



        }

        /// <summary>
        /// Counts from 1 to 100 with 100 ms pauses, about 10 seconds, to match the discovery
        /// Duration in workerDNS_DoWork; it does not watch the search itself.
        /// </summary>
        private void workerPer_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // set the progress bar back to zero
            this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                proWcf.Value = 0;
            }));

            // wait till searching is done
            System.ComponentModel.BackgroundWorker worker = (System.ComponentModel.BackgroundWorker)sender;
            int value = 0;
            while (value < 100)
            {
                System.Threading.Thread.Sleep(100);
                value++;
                worker.ReportProgress(value);
            }
        }


        /// <summary>
        /// Jumps straight to the tab at index 3, enables Next with the Confirm label, and hides
        /// Previous.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            tabPage.SelectedIndex = 3;
            btnNext.IsEnabled = true;
            btnPrevious.Visibility = Visibility.Hidden;
            btnNext.Content = SolvoZo.Goldfish.Languages.Language.Confirm;
        }

        /// <summary>
        /// Searches for IService1 endpoints by UDP discovery for 10 seconds, turns each address
        /// into a host name, leaves out this machine, and binds the names to lstComputers on the UI
        /// thread.
        /// </summary>
        private void workerDNS_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                DiscoveryClient discoveryClient = new DiscoveryClient(new UdpDiscoveryEndpoint());

                // find all services of type IService1
                FindCriteria findCriteria = new FindCriteria(typeof(IService1));

                // Find blocks this worker for the whole duration before returning the endpoints it
                // collected.
                findCriteria.Duration = TimeSpan.FromSeconds(10);

                FindResponse findResponce = discoveryClient.Find(findCriteria);

                    hosts.Clear();
                    for (int i = 0; i < findResponce.Endpoints.Count; i++)
                    {
                        string delist = findResponce.Endpoints[i].Address.ToString();
                        delist = delist.Substring(7);
                        string tempForSecond = "";
                        for (int j = 0; j < delist.Length; j++)
                        {
                            if (delist[j] == ':')
                            {
                                break;
                            }
                            tempForSecond += delist[j].ToString();
                        }
                        delist = tempForSecond;
                        // This machine is excluded by comparing upper-cased names, so differences
                        // in letter case do not matter.
                        if (delist.ToUpper() != Environment.MachineName.Trim().ToUpper())
                        {
                            ComputerNames new4 = new ComputerNames(delist.ToUpper());

                            hosts.Add(new4);
                        }
                    }



           
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                   


                        // hosts is the same list instance each time, so ItemsSource is set to null
                        // first to make the list pick up the new contents.
                        this.lstComputers.ItemsSource = null;

                        this.lstComputers.ItemsSource = hosts;
                        btnSearchComputersWcf.IsEnabled = true;
                        this.btnSearchComputersWcf.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchComputersRunningNT;

                   


                    this.imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));
                    proWcf.Visibility = Visibility.Hidden;
                }));
            }
            catch (System.ArgumentException aEr)
            {
                // An address shorter than 7 characters makes Substring throw
                // ArgumentOutOfRangeException, which is an ArgumentException and lands here; both
                // catch blocks hide the bar, show the remove icon and re-enable the search button.
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    proWcf.Visibility = Visibility.Hidden;

                    this.imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
                    btnSearchComputersWcf.IsEnabled = true;
                }));
            }
            catch (Exception er)
            {

                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    proWcf.Visibility = Visibility.Hidden;

                    this.imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
                    btnSearchComputersWcf.IsEnabled = true;
                }));
            }
        }
    }
}
