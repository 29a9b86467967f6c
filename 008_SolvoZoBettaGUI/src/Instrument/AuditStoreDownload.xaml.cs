using System;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Instrument;
using System.Collections.Generic;
using System.Windows;
using SolvoZo.Betta;
using System.IO;
using System.ComponentModel;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Instrument
{
    /// <summary>
    /// Interaction logic for AuditStoreDownload.xaml
    /// </summary>
    public partial class AuditStoreDownload : System.Windows.Window
    {
        /// <summary>
        /// the core
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// the background worker
        /// </summary>
        private BackgroundWorker bw;
        /// <summary>
        /// the selected instrument
        /// </summary>
        private string selectedInstrument;
        /// <summary>
        /// the noise system used when on the time domain
        /// </summary>
        private NoiseSystem system;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditStoreDownload"/> class.
        /// </summary>
        /// <param name="core">The main core.</param>
        /// <param name="system">The noise system used when in the time domain mode</param>
        public AuditStoreDownload(GoldfishCore core, NoiseSystem system)
        {
            // Handlers are attached before any RunWorkerAsync, so progress and completion always
            // reach this window.
            InitializeComponent();
            // assign the core
            this.core = core;
            // assign the system
            this.system = system;

            // create new background worker
            bw = new BackgroundWorker();
            // support progress
            bw.WorkerReportsProgress = true;
            // support cancellation
            bw.WorkerSupportsCancellation = true;
            // assign the methods to the handlers
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            // ProgressChanged and RunWorkerCompleted run on the thread that called RunWorkerAsync,
            // so they may touch controls.
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            // DoWork runs on a pool thread and must not touch controls; it reads
            // selectedInstrument, which is set before the worker starts.
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);

            // assign title and icon
            this.Title = SolvoZo.Goldfish.Languages.Language.AuditStore;
            // Throws at construction if the image path does not form a valid URI.
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));

            // content
            btnDownload.Content = Squid.Languages.Language.Download;
            // This text is swapped to "cancelling" when cancel is pressed and is not set back here
            // afterwards.
            btnCancelDownload.Content = Squid.Languages.Language.Cancel;
            grbDownload.Header = SolvoZo.Goldfish.Languages.Language.DownloadFromInstrument;
            grbShowRecords.Header = SolvoZo.Goldfish.Languages.Language.ShowExistingRecords;
            txtChooseInstrument.Text = SolvoZo.Goldfish.Languages.Language.ASChooseInstrument;
            txtVerifyMeasurements.Text = SolvoZo.Goldfish.Languages.Language.ASDownloadDescription;

            // add a new CO task
            Betta.Extra.CommonTasks.AddUpdateTask(this.GetType().Name, "", SolvoZo.Goldfish.Languages.Language.TaskAuditStoreDownload, "", "auditstore");
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // list the connected instruments
            List<string> instruments = new List<string>();
            // add the list
            foreach (SLM i in core.ConnectedInstrumentsList)
                if (i.InstrumentTypeName == "CR:100")
                    instruments.Add(i.Name);
            // assign the combo box
            cmbInstrument.ItemsSource = instruments;
            // select the first instrument
            if (instruments.Count > 0)
                cmbInstrument.SelectedIndex = 0;
            // or disable the box if none connected
            if (instruments.Count < 1)
            {
                // With no matching instrument, download is blocked, so SelectedItem is never null
                // when a download starts.
                cmbInstrument.IsEnabled = false;
                btnDownload.IsEnabled = false;
            }
        }


        /// <summary>
        /// Begins the download process
        /// </summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // ignore the click while a download is still running
            if (bw.IsBusy)
                return;
            // store the selected instrument
            selectedInstrument = (string)cmbInstrument.SelectedItem;
            // start the work
            bw.RunWorkerAsync();
            // display the progress bar
            gridProgress.Visibility = Visibility.Visible;
            // reset the progress bar
            lblDownload.Content = "";
            // Indeterminate until the worker reports a percentage above zero.
            proDownload.IsIndeterminate = true;
            proDownload.Value = 0.0;
        }

        /// <summary>
        /// Handles the DoWork event of the bw control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        private void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // find the chosen instrument
            foreach (SLM item in core.ConnectedInstrumentsList)
            {
                // skip if not the instrument we are looking for
                if (item.Name != selectedInstrument || item.Connection.Type != "USB2")
                    continue;

                // Only IOException is caught here and passed on as the result; any other exception
                // ends DoWork and reaches RunWorkerCompleted as e.Error.
                try
                {
                    // TELL THE USER
                    bw.ReportProgress(0, string.Format(SolvoZo.Goldfish.Languages.Language.ReadingAuditStore, item.Name));
                    // store the time for the download of records
                    DateTime? timeStart = null;
                    // Both ends stay null in the frequency system or when the date's year is 1970,
                    // which is read as "not set".
                    DateTime? timeEnd = null;
                    // store if this instrument supports audit store
                    bool supportsAuditStore = false;

                    // have to read the current settings and search for the audit anyway
                    try
                    {
                        // read the raw EEprom, cannot read AS info at this time as the SPI is checked to see if it exists or not
                        Betta.GFData.SettingsStream eeprom = new Betta.GFData.SettingsStream(new MemoryStream(Converter.HexToBytes(item.GetSettings("setting")), false));
                        // read the CAP-A chunk
                        if (eeprom.Chunks.ContainsKey("cap"))
                        {
                            // get the cap a
                            Betta.GFData.CapAChunk caps = (Betta.GFData.CapAChunk)eeprom.Chunks["cap"];
                            // see if the capability says it is supported
                            supportsAuditStore = ((caps.basic & Betta.GFData.CapBasicModes.n_frequencyweightings) != 0) && ((caps.basic & Betta.GFData.CapBasicModes.n_timeweightings) != 0);
                            // if we are in the time domain
                            if (system != NoiseSystem.Frequency)
                            {
                                // if we have a valid time for a start date
                                if (caps.AuditStoreStartDate.Year != 1970)
                                    timeStart = caps.AuditStoreStartDate;
                                // if we have a valid time for a end date
                                if (caps.AuditStoreEndDate.Year != 1970)
                                    timeEnd = caps.AuditStoreEndDate;
                            }
                        }
                    }
                    catch (Exception) { }

                    // support audit stores
                    if (supportsAuditStore)
                    {
                        // create the instrument for reading miscellaneous data
                        AuditStore auditStore = new AuditStore(item.Connection.ConnectionInfo.DeviceName + "AUDIT", core);
                        // read the instrument
                        auditStore.Read();

                        // exit on cancel
                        if (bw.CancellationPending)
                            break;

                        // A progress of 0 keeps the bar indeterminate. The cancel flag is
                        // refreshed inside each progress callback, so cancelling takes effect only
                        // once Store reports progress.
                        bw.ReportProgress(0, string.Format(SolvoZo.Goldfish.Languages.Language.StoringAuditRecords, item.Name, 0));
                        bool cancel = false;
                        // store the records, handle exceptions here
                        auditStore.Store(progress =>
                        {
                            // exit on cancel
                            cancel = bw.CancellationPending;
                            // update progress
                            bw.ReportProgress(progress, string.Format(SolvoZo.Goldfish.Languages.Language.StoringAuditRecords, item.Name, progress));
                        }, ref cancel, timeStart, timeEnd);
                    }
                }
                catch (IOException ex) { e.Result = ex; }
            }
        }
        /// <summary>
        /// Handles the ProgressChanged event of the bw control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ProgressChangedEventArgs"/> instance containing the event data.</param>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // display the current status
            lblDownload.Content = e.UserState.ToString();
            // update the progress bar if real
            if (e.ProgressPercentage > 0)
            {
                // Only a value above 0 switches the bar to determinate; 0 or less puts it back to
                // indeterminate.
                proDownload.IsIndeterminate = false;
                proDownload.Value = e.ProgressPercentage;
            }
            else
            {
                proDownload.IsIndeterminate = true;
                proDownload.Value = 0.0;
            }
        }
        /// <summary>
        /// Handles the RunWorkerCompleted event of the bw control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // turn off the progress bar
            gridProgress.Visibility = Visibility.Collapsed;
            // report any failure of the work
            Exception error = e.Error;
            if (error == null && !e.Cancelled)
                error = e.Result as Exception;
            if (error != null)
                MessageBox.Show(this, error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }


        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // if the work is busy
            if (bw.IsBusy)
            {
                // cancel the form closing
                e.Cancel = true;
                // cancel the work
                btnCancelDownload_Click(null, null);
            }
        }

        /// <summary>
        /// Attempts to cancel the download process.
        /// </summary>
        private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            // inform the user that we are cancelling
            btnCancelDownload.Content = Squid.Languages.Language.Cancelling;
            // cancel the work
            bw.CancelAsync();
        }

        /// <summary>
        /// Switches to the display mode
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            // create the display window
            AuditStoreList display = new AuditStoreList(core, system);
            // show the window
            display.Show();
            // close this window
            Close();
        }
    }
}
