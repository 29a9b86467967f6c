/*
 * Downloads the audit store of one connected instrument on a BackgroundWorker while the window
 * shows progress. Window_Loaded offers only instruments whose type name is "CR:100".
 * btnDownload_Click copies the selection into selectedInstrument and starts the worker. bw_DoWork
 * reads that instrument's capability settings and, if capable, reads and stores its audit records,
 * passing text and percentages to bw_ProgressChanged. Cancelling comes from the cancel button or
 * from closing the window, and bw_RunWorkerCompleted hides the progress area whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.IO;
using System.ComponentModel;
using Newtonsoft.Json;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Betta;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Instrument;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for AuditStore_Download.xaml
    /// </summary>
    public partial class AuditStoreDownload : Window
    {
        GoldfishCore core;
        BackgroundWorker bw;
        /// <summary>
        /// This is written on the UI thread before the worker starts and then read by bw_DoWork,
        /// which must not touch cmbInstrument itself.
        /// </summary>
        string selectedInstrument;

        public AuditStoreDownload(GoldfishCore core)
        {
            InitializeComponent();

            this.core = core;

            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);

            Title = Languages.Language.AuditStore;
            Icon = BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            btnDownload.Content = Squid.Languages.Language.Download;
            btnCancelDownload.Content = Squid.Languages.Language.Cancel;
            grbDownload.Header = Languages.Language.DownloadFromInstrument;
            grbShowRecords.Header = Languages.Language.ShowExistingRecords;
            txtChooseInstrument.Text = Languages.Language.ASChooseInstrument;
            txtVerifyMeasurements.Text = Languages.Language.ASDownloadDescription;

            CommonTasks.AddUpdateTask(this.GetType().Name, "", Languages.Language.TaskAuditStoreDownload, "", "auditstore");
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applied here rather than in the constructor because the window handle exists only
            // once the source is initialized.
            GUILibrary.Helper.GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Filters by type name. If none are found, the combo and download button are disabled;
            // otherwise the first name is preselected.
            List<string> availableinstrument = new List<string>();
            foreach (SLM instr in core.ConnectedInstrumentsList)
            {
                if (instr.InstrumentTypeName == "CR:100")
                {
                    availableinstrument.Add(instr.Name);
                }
            }
            cmbInstrument.ItemsSource = availableinstrument;
            if (availableinstrument.Count > 0) cmbInstrument.SelectedIndex = 0;
            if (availableinstrument.Count < 1)
            {
                cmbInstrument.IsEnabled = false;
                btnDownload.IsEnabled = false;
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // RunWorkerAsync throws while a run is active, so a second click during a download is
            // ignored.
            if (bw.IsBusy) return;
            selectedInstrument = (string)cmbInstrument.SelectedItem;
            bw.RunWorkerAsync();

            gridProgress.Visibility = Visibility.Visible;
            lblDownload.Content = "";
            proDownload.IsIndeterminate = true;
            proDownload.Value = 0;
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Matches by name, so every connected instrument with the selected name is processed
            // in turn.
            foreach (SLM instr in core.ConnectedInstrumentsList)
            {
                if (instr.Name == selectedInstrument)
                {
                    // An IOException anywhere in this instrument's work is swallowed. Other
                    // exceptions end the run and reach RunWorkerCompleted, which only hides the
                    // progress area.
                    try
                    {
                        bw.ReportProgress(0, string.Format(Languages.Language.ReadingAuditStore, instr.Name));
                        DateTime? start = null;
                        DateTime? end = null;
                        bool ascapable = false;

                        try
                        {
                            // The settings arrive as a hex string. Any failure parsing them or the
                            // "cap" chunk is swallowed and leaves ascapable false, so no download
                            // happens.
                            SettingsStream st = new SettingsStream(new MemoryStream(instr.GetSettings("setting").HexToBytes(), false));
                            if (st.Chunks.ContainsKey("cap"))
                            {
                                CapAChunk c = (CapAChunk)st.Chunks["cap"];
                                // Both ABINAUDIT and ASPREVIEW must be set. Start and end stay
                                // null when their date's year is 1970, so Store gets no bound on
                                // that side.
                                ascapable = c.basic.HasFlag(Betta.GFData.CapBasicModes.ABINAUDIT) && c.basic.HasFlag(Betta.GFData.CapBasicModes.ASPREVIEW);
                                if (c.AuditStoreStartDate.Year != 1970) start = c.AuditStoreStartDate;
                                if (c.AuditStoreEndDate.Year != 1970) end = c.AuditStoreEndDate;
                            }
                        }
                        catch (Exception) { }


                        if (ascapable)
                        {
                            Instrument.AuditStore store = new Instrument.AuditStore(instr.Connection.ConnectionInfo.DeviceName+"AUDIT", core);
                            store.Read();

                            // Cancellation is checked only after Read returns; break leaves the
                            // loop and ends the run without storing.
                            if (bw.CancellationPending) 
                                break;

                            // A percentage of 0 keeps the bar indeterminate until Store reports a
                            // positive value.
                            bw.ReportProgress(0, string.Format(Languages.Language.StoringAuditRecords, instr.Name, 0));

                            bool cancel = false;
                            // The callback refreshes cancel from CancellationPending on each
                            // report, and the same local is passed to Store by reference.
                            store.Store((progress) =>
                            {
                                cancel = bw.CancellationPending;
                                bw.ReportProgress(progress, string.Format(Languages.Language.StoringAuditRecords, instr.Name, progress));
                            }, ref cancel, start, end);
                        }


                    }
                    catch (IOException) { }
                }
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lblDownload.Content = e.UserState.ToString();
            // Any positive percentage switches to a determinate bar; for example, 40 shows the bar
            // at 40. Zero returns it to indeterminate.
            if (e.ProgressPercentage > 0)
            {
                proDownload.IsIndeterminate = false;
                proDownload.Value = e.ProgressPercentage;
            }
            else
            {
                proDownload.IsIndeterminate = true;
                proDownload.Value = 0;
            }
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            gridProgress.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (bw.IsBusy)
            {
                // Closing while busy is refused and cancellation is requested. The window stays
                // open and closes on a later attempt once the worker is idle.
                e.Cancel = true;
                btnCancelDownload_Click(null, null);
            }
        }

        private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            btnCancelDownload.Content = Squid.Languages.Language.Cancelling;
            bw.CancelAsync();
        }

        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            // The Close after showing the list is also refused while a download runs, which leaves
            // both windows open.
            AuditStoreList window = new AuditStoreList(core);
            window.Show();
            this.Close();
        }
    }
}
