/*
 * First wizard page, where the user picks where transferred data comes from: the main database, an
 * MTP file, or another computer found through WCF UDP discovery. Each handler stores the choice in
 * source, filename or selectedHost, recomputes Next and raises changed so the hosting wizard can
 * read the new state. Building the page starts a scan right away. The scan runs two independent
 * BackgroundWorkers: one performs discovery and fills the computer list on the UI thread, and the
 * other moves the progress bar over roughly the same ten seconds that discovery waits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using System.ServiceModel;
using System.Windows.Threading;
using SolvoZo.GUILibrary.Resources;
using System.ServiceModel.Discovery;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// Interaction logic for TansferPage1.xaml
    /// </summary>
    public partial class TansferPage1 : Page
    {
        /// <summary>
        /// Set only by RadioButton_Checked. Until a radio button is checked it holds the enum's
        /// default value, which RunScan and the handlers compare against.
        /// </summary>
        public DatabaseType source;
        public string filename;
        public TWComputerName selectedHost;
        /// <summary>
        /// True only when the current choice has enough input to move on. Each handler clears it
        /// first and then sets it again if the input qualifies.
        /// </summary>
        public bool Next { get; set; }
        GoldfishCore core;

        int iconHieght = 25;
        int iconWidth = 25;
        /// <summary>
        /// Filled on the discovery worker's thread and bound as the list's ItemsSource. It is
        /// cleared and refilled by each scan, so the binding is set to null and then reassigned to
        /// make the list pick up the new contents.
        /// </summary>
        List<TWComputerName> hosts = new List<TWComputerName>();


        public TansferPage1(GoldfishCore core)
        {
            InitializeComponent();

            // Runs before core is assigned, which works because the scan never touches core.
            RunScan();

            this.core = core;

            txtSource.Text = SolvoZo.Squid.Languages.Language.Source;
            txtSourceExplanation.Text = SolvoZo.Goldfish.Languages.Language.SourceDescription;
            sourceMtpImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("mtp")));
            sourceMtpImg.Width = iconWidth;
            sourceMtpImg.Height = iconHieght;
            sourceMainDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            sourceMainDatabaseImg.Width = iconWidth;
            sourceMainDatabaseImg.Height = iconHieght;
            sourceComputerImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("computer")));
            sourceComputerImg.Width = iconWidth;
            sourceComputerImg.Height = iconHieght;

            imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));
            imgSearchWCF.Width = iconWidth;
            imgSearchWCF.Height = iconHieght;

            rbSourceMainText.Text = SolvoZo.Goldfish.Languages.Language.MainNoisetoolsDatabase;
            rbSourceMTPText.Text = SolvoZo.Goldfish.Languages.Language.MTPFile;
            rbSourceAnotherComputerText.Text = SolvoZo.Goldfish.Languages.Language.NoisetoolsFromAnotherComputer;

            ComputerNameHeader.Header = SolvoZo.Goldfish.Languages.Language.ComputerName;

            lblMtpSource.Content = SolvoZo.Squid.Languages.Language.File;
            btnMtpSource.ToolTip = SolvoZo.Squid.Languages.Language.ImportFile;
        }

        /// <summary>
        /// Hides both option grids, then shows only the one for the checked button. For MTP, Next
        /// needs a remembered filename longer than four characters after trimming. For another
        /// computer, it needs a row selected in the list.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                gridWCF1.Visibility = Visibility.Hidden;
                gridMtp1.Visibility = Visibility.Hidden;

                Next = false;

                if (rbSourceMain.IsChecked.Value)
                {
                    source = DatabaseType.Main;
                    Next = true;
                    UpdatedScreen();
                }
                else if (rbSourceMTP.IsChecked.Value)
                {
                    source = DatabaseType.MTP;
                    gridMtp1.Visibility = Visibility.Visible;
                    if (filename != null)
                    {
                        if (filename.Trim().Length > 4)
                        {
                            Next = true;
                        }
                    }
                }
                else if (rbSourceAnotherComputer.IsChecked.Value)
                {
                    source = DatabaseType.Wcf;
                    gridWCF1.Visibility = Visibility.Visible;
                    if (lstComputers.SelectedItem != null)
                    {
                        Next = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached even when the checks above throw, for example when IsChecked has no value.
            // The swallowed exception still leaves the listener notified with Next false.
            UpdatedScreen();
        }

        /// <summary>
        /// Drops any earlier host selection, because the list is about to be rebuilt. If the WCF
        /// source is active, Next is cleared and listeners are told at once. The search button
        /// stays disabled until the discovery worker re-enables it.
        /// </summary>
        private void RunScan()
        {
            selectedHost = null;
            if (source == DatabaseType.Wcf)
            {
                Next = false;
                UpdatedScreen();
            }
            proWcf.Visibility = Visibility.Visible;
            lstComputers.ItemsSource = null;
            btnSearchComputersWcf.IsEnabled = false;
            imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));

            // The discovery worker alone hides the progress bar when it ends. The progress worker
            // runs on its own and is never stopped or joined.
            BackgroundWorker workerDNS = new BackgroundWorker();
            workerDNS.DoWork += workerDNS_DoWork;
            workerDNS.RunWorkerAsync();

            BackgroundWorker bgwPerRede = new BackgroundWorker();
            bgwPerRede.WorkerReportsProgress = true;
            bgwPerRede.ProgressChanged += OnPerProgressChanged;
            bgwPerRede.DoWork += workerPer_DoWork;
            bgwPerRede.RunWorkerAsync();

            btnSearchComputersWcf.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchComputersRunningNT;
        }

        /// <summary>
        /// Raised through BackgroundWorker on the thread that started the worker, here the UI
        /// thread, so the bar can be set directly.
        /// </summary>
        private void OnPerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            proWcf.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// 100 steps of 100 ms take about 10 s, matching the discovery duration set in
        /// workerDNS_DoWork. Each step reports one more percent. The reset to 0 goes through the
        /// Dispatcher because DoWork runs off the UI thread.
        /// </summary>
        private void workerPer_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(delegate
            {
                proWcf.Value = 0;
            }));

            BackgroundWorker worker = (BackgroundWorker)sender;

            int perc = 0;
            while (perc < 100)
            {
                System.Threading.Thread.Sleep(100);
                perc++;
                worker.ReportProgress(perc);
            }
        }

        private void workerDNS_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Find blocks this worker thread for up to the 10 second duration while it
                // collects endpoints that implement IService1.
                var discoveryClient = new DiscoveryClient(new UdpDiscoveryEndpoint());
                FindCriteria findCriteria = new FindCriteria(typeof(IService1));
                findCriteria.Duration = TimeSpan.FromSeconds(10);
                FindResponse findResponse = discoveryClient.Find(findCriteria);
                hosts.Clear();
                for (int i = 0; i < findResponse.Endpoints.Count; i++)
                {
                    var hostName = findResponse.Endpoints[i].Address.ToString();
                    // Drops the first seven characters of the address, then keeps everything up to
                    // the first colon. For example, a remainder of "HOSTA:8000/x" becomes "HOSTA".
                    // With no colon, the whole remainder is kept. An address shorter than seven
                    // characters throws ArgumentOutOfRangeException, which the ArgumentException
                    // handler catches.
                    hostName = hostName.Substring(7);
                    string tmp = "";
                    for(int j = 0; j < hostName.Length; j++)
                    {
                        if (hostName[j] == ':')
                            break;
                        tmp += hostName[j];
                    }
                    hostName = tmp;
                    // Leaves out the local machine by comparing names case-insensitively. Names
                    // are stored in upper case.
                    if (hostName.ToUpper() != Environment.MachineName.Trim().ToUpper())
                    {
                        TWComputerName value = new TWComputerName(hostName.ToUpper());
                        hosts.Add(value);
                    }
                }
                // Control updates must run on the UI thread, so they are marshalled through
                // Dispatcher.Invoke. The same list instance is reassigned after null so the
                // binding refreshes.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    lstComputers.ItemsSource = null;
                    lstComputers.ItemsSource = hosts;
                    btnSearchComputersWcf.IsEnabled = true;
                    btnSearchComputersWcf.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchComputersRunningNT;
                    imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("refresh")));
                    proWcf.Visibility = Visibility.Hidden;
                }));
            }
            catch (ArgumentException)
            {
                // On any failure, the list stays empty as RunScan left it. The button icon
                // switches to the remove image and the button is re-enabled so the user can retry.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    proWcf.Visibility = Visibility.Hidden;
                    imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
                    btnSearchComputersWcf.IsEnabled = true;
                }));
            }
            catch (Exception)
            {
                this.Dispatcher.Invoke(new Action(delegate
                {
                    proWcf.Visibility = Visibility.Hidden;
                    imgSearchWCF.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
                    btnSearchComputersWcf.IsEnabled = true;
                }));
            }
        }

        private void btnSearchComputersWcf_Click(object sender, RoutedEventArgs e)
        {
            RunScan();
        }
        /// <summary>
        /// Next is reset and then set back to true only when the WCF source is active and a row is
        /// selected. selectedHost is kept in step with the list for that source only.
        /// </summary>
        private void lstComputers_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            Next = false;
            if (source == DatabaseType.Wcf)
            {
                if (lstComputers.SelectedItem != null)
                {
                    selectedHost = lstComputers.SelectedItem as TWComputerName;
                    Next = true;
                }
                else
                    selectedHost = null;
            }
            UpdatedScreen();
        }

        /// <summary>
        /// A cancelled dialog leaves FileName empty. In that case Next falls back to whether the
        /// text box already shows a path longer than four characters, and filename keeps its
        /// earlier value.
        /// </summary>
        private void btnMtpSource_Click(object sender, RoutedEventArgs e)
        {
            Next = false;
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Filter = SolvoZo.Goldfish.Languages.Language.MtpFileFilter;
            fileDialog.ShowDialog();
            if (fileDialog.FileName != "")
            {
                filename = fileDialog.FileName;
                txtMtpSource.Text = filename;
                if (source == DatabaseType.MTP)
                {
                    if (filename != null)
                    {
                        if (filename.Trim().Length > 4)
                        {
                            Next = true;
                        }
                    }
                }
            }
            else
            {
                if (txtMtpSource.Text.Trim().Length > 4)
                {
                    Next = true;
                }
            }
            UpdatedScreen();
        }

        /// <summary>
        /// Notifies the wizard with null event args. Listeners are expected to read Next and the
        /// public fields from the page itself.
        /// </summary>
        private void UpdatedScreen()
        {
            if (changed != null)
            {
                changed(this, null);
            }
        }
        /// <summary>
        /// Raised after every state change, and sometimes more than once per user action.
        /// </summary>
        public event EventHandler<EventArgs> changed;
    }
}
