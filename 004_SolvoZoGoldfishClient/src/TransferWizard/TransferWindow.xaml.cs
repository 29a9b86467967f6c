/*
 * Runs a four-page wizard that moves measurements between the main database, another database, an
 * MTP file and a remote WCF service. The window keeps the pages in a list plus an index into it.
 * The Next and Previous handlers move that index, and the frame's Navigated handler re-reads it
 * from the shown page. On reaching the last page, that handler starts the transfer on a background
 * task and reports the result on the UI thread. Choosing the WCF source on the first page makes
 * Next open a channel to the chosen host and wait for access off the UI thread before moving on.
 * The first three pages' changed events decide whether Next is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Discovery;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;


using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System.ServiceModel;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    public partial class TransferWindow : Window
    {
        /// <summary>
        /// Starts as a local Service1; WcfConnectionStuff replaces it with a channel to the chosen
        /// host.
        /// </summary>
        public IService1 wcf = new Service1();

        private List<Page> pages;
        /// <summary>
        /// Index into pages of the page shown; changed by the button handlers, by the WCF worker
        /// and by fraPages_Navigated.
        /// </summary>
        private int currentPage;

        public TansferPage1 p1;
        public TansferPage2 p2;
        public TansferPage3 p3;
        public TansferPage4 p4;

        private Main mainWindow;

        public TransferWindow(GoldfishCore core, Main mainWindow)
        {
            InitializeComponent();

            this.mainWindow = mainWindow;

            // Runs on every close, whether from Finish or the title bar, so the main window is
            // told the wizard has ended either way.
            this.Closing += new System.ComponentModel.CancelEventHandler(TransferWindow_Closing);

            this.btnNext.Content = Squid.Languages.Language.Next;//"Next";
            this.btnPrevious.Content = Squid.Languages.Language.Previous;//"Previous";

            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            
            this.Title = Goldfish.Languages.Language.MeasurementTransferWizard;

            pages = new List<Page>();
            // Pages are added in wizard order, so a page's list index is the step number used in
            // the switch statements below; the last page has no changed handler.
            p1 = new TansferPage1(core); p1.changed += P1_changed; 
            pages.Add(p1);
            p2 = new TansferPage2(core); p2.changed += P2_changed;
            pages.Add(p2);
            p3 = new TansferPage3(core, this); p3.changed += P3_changed;
            pages.Add(p3);
            p4 = new TansferPage4(core, this);
            pages.Add(p4);

            this.currentPage = 0;
            this.fraPages.Navigate(pages[currentPage]);
        }
        private void TransferWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            mainWindow.TansferWizardFinished();
        }

        #region Enable/Disable the next button
        private void P1_changed(object sender, EventArgs e)
        {
            this.btnNext.IsEnabled = p1.Next;
        }
        private void P2_changed(object sender, EventArgs e)
        {
            this.btnNext.IsEnabled = p2.Next;
        }
        private void P3_changed(object sender, EventArgs e)
        {
            this.btnNext.IsEnabled = p3.Next;
        }
        #endregion

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // we only want to increment the page if the logic is seccsafull
            if (currentPage == 0 && p1.source == DatabaseType.Wcf)
            {
                busy.Show(Goldfish.Languages.Language.WaitinfForPermission); // waiting for permission
                // Connecting and waiting for access can take seconds, so this runs on a pool
                // thread; that method advances the page itself, hence the early return.
                Task.Run(() => { wcfConnectionNextClick(); });
                return;
            }
            else if (currentPage == 0)
            {
                btnPrevious.IsEnabled = true;
                //we have moved from page 1 to page 2
                p2.FilterSelectedType(p1.source);
            }
            else if (currentPage == 1 && p1.source == DatabaseType.MTP)
            {
                // Together with the increment below, this jumps from index 1 to 3 for an MTP
                // source, skipping the third page.
                currentPage++; // dont want to be on the thrid page
            }

            currentPage++;
            // Clicking Finish on the last page pushes the index to 4, equal to the page count,
            // which closes the window.
            if (currentPage >= pages.Count)
            {
                this.Close();
            }
            else
            {
                this.fraPages.Navigate(pages[currentPage]);

                switch (currentPage)
                {
                    case 1: this.btnNext.IsEnabled = p2.Next; break;
                    case 2:
                        {
                            // The third page is refreshed each time it is entered, before its Next
                            // state is read.
                            p3.LoadingPage();
                            this.btnNext.IsEnabled = p3.Next;
                        }
                        break;

                    case 3:
                        {
                            // Going back is blocked once the transfer page is shown, and Next now
                            // reads Finish.
                            btnPrevious.IsEnabled = false;
                            this.btnNext.Content = Squid.Languages.Language.Finish;
                        }
                        break;
                }
            }
        }
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Navigate back to the page
            currentPage--;
            // There is no lower-bound check; this relies on Previous being disabled on the first
            // page. Going back does not skip the third page the way Next does for an MTP source.
            this.fraPages.Navigate(pages[currentPage]);

            switch (currentPage)
            {
                // On the first page Previous is turned off again; on the other pages Next is
                // simply re-enabled.
                case 0:
                    //WCF
                    btnPrevious.IsEnabled = false;
                    this.btnNext.IsEnabled = true;

                    break;

                case 1:
                    //file or other db
                    this.btnNext.IsEnabled = true;
                    break;

                case 2:
                    { this.btnNext.IsEnabled = true; }
                    break;
            }
        }

        
        private void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
            // While the first page is current with a WCF source, this handler leaves the index and
            // buttons to wcfConnectionNextClick.
            if (currentPage == 0 && p1.source == DatabaseType.Wcf)
            {
                return; // never goes forward
            }

            // The index is read from the page the frame shows, so it stays right after the frame's
            // own back and forward moves; a page not in the list gives -1, handled at the end.
            this.currentPage = pages.IndexOf((Page)this.fraPages.Content);

            if (currentPage > pages.Count - 1)
            {
                currentPage = pages.Count();
                this.fraPages.Navigate(pages[currentPage]);
            }
            else if (currentPage == pages.Count - 1)
            {
                this.btnNext.Content = Squid.Languages.Language.Finish;
                // Three back entries are dropped, one per earlier page, so the frame's history no
                // longer leads into those pages during or after the transfer.
                fraPages.RemoveBackEntry();
                fraPages.RemoveBackEntry();
                fraPages.RemoveBackEntry();

                busy.Show(Goldfish.Languages.Language.Transferring);
                // The transfer runs off the UI thread. The source chosen on the first page and the
                // destination on the second pick which transfer method runs, and a thrown
                // exception counts as failure.
                System.Threading.Tasks.Task.Run(() =>
                {
                    bool success = true;
                    try
                    {
                        if (p1.source == DatabaseType.Main)
                        {
                            if (p2.destination == DatabaseType.Other)
                            {
                                success = p4.RunTransferFromMainToAnother(p2.database, p3.selectedMeas);
                            }
                            else if (p2.destination == DatabaseType.MTP)
                            {
                                success = p4.RunTransferFromMainToMtp(p2.filename, p3.selectedMeas);
                            }
                        }
                        else if (p1.source == DatabaseType.MTP)
                        {
                            if (p2.destination == DatabaseType.Main)
                            {
                                success = p4.RunTransferFromMtpToMain(p1.filename);
                            }
                            else if (p2.destination == DatabaseType.Other)
                            {
                                success = p4.RunTransferFromMtpToNotMain(p1.filename, p2.database);
                            }
                        }
                        else if (p1.source == DatabaseType.Wcf)
                        {
                            if (p2.destination == DatabaseType.Main)
                            {
                                success = p4.RunFromWcfToMain();
                            }
                            else if (p2.destination == DatabaseType.Other)
                            {
                                success = p4.RunFromWcfToOther(p2.database);
                            }
                            else if (p2.destination == DatabaseType.MTP)
                            {
                                success = p4.RunFromWcfToMtp(p2.filename);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        success = false;
                    }

                    // The result and hiding the busy indicator go through the dispatcher because
                    // they touch UI elements.
                    this.Dispatcher.Invoke(() =>
                    {
                        p4.FinishedTransfer(success);
                        busy.Hide();
                    });
                });
            }
            else
            {
                this.btnNext.Content = Squid.Languages.Language.Next;
            }

            if (currentPage == -1)
            {
                // Falls back to the first page, and Next is enabled only if the frame has a
                // forward entry.
                currentPage = 0;
                this.btnNext.IsEnabled = this.fraPages.CanGoForward;
            }
        }

        
        private bool WcfConnectionStuff()
        {
            // The endpoint uses the chosen host's name and the fixed port 7015.
            string endpoint = "http://" + p1.selectedHost.Name + ":" + 7015 + "/NoiseToolsMeasurementTransferWCF/";
            // No transport security, ten-minute send and receive timeouts, and message and buffer
            // limits at int.MaxValue so large transfers are not rejected for size.
            var binding = new BasicHttpBinding
            {
                Security = { Mode = BasicHttpSecurityMode.None },

                SendTimeout = new TimeSpan(0, 10, 0),
                ReceiveTimeout = new TimeSpan(0, 10, 0),
                MaxReceivedMessageSize = 2147483647,
                MaxBufferSize = 2147483647,
                MaxBufferPoolSize = 2147483647
            };
            var factory = new ChannelFactory<IService1>(binding, new EndpointAddress(endpoint));
            wcf = factory.CreateChannel();

            try
            {
                // The machine name identifies this client to the service. If it is not yet
                // allowed, it registers an attempt and polls until the service stops reporting it
                // as pending.
                if (wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim()) == false)
                {
                    wcf.addAttempingToConnect(Environment.MachineName.Trim());
                    // waiting for response
                    int x = 0;
                    while (wcf.checkToSeeIfStillWaitingOnResopnce(Environment.MachineName.Trim()))
                    {
                        System.Threading.Thread.Sleep(100);
                        // One poll every 100 ms; the loop gives up once x passes 100, after the
                        // 101st wait.
                        x++;
                        if (x > 100)
                        {
                            // 10 seconds have passed.
                            System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.RequestingAccessTimedOut, Goldfish.Languages.Language.RequestingAccessTimedOut, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                            return false;
                        }
                    }
                }
                
                // Checked again after waiting, because the end of the pending state can mean
                // either granted or refused.
                if (wcf.checkToSeeIfAlowedAccess(Environment.MachineName.Trim()))
                {
                    return true;
                }
                else
                {
                    SMS.Error.Logger.Information("Access denied", "wcf connection", "Access denied");
                    return false;
                }
            }
            catch (Exception ex)
            {
                SMS.Error.Logger.Exception(ex, "wcf connection");
                return false;
            }
        }

        private void wcfConnectionNextClick()
        {
            bool failed = false;

            // Runs on a pool thread; a missing host or host name fails without contacting the
            // service.
            if (p1.selectedHost == null)
            {
                failed = true; 
            }
            else if (p1.selectedHost.Name == null)
            {
                failed = true;
            }
            else
            {
                failed = !WcfConnectionStuff();
            }


            if (failed)
            {
                // Only the busy indicator is hidden and the index is unchanged, so the user stays
                // on the first page and can retry.
                this.Dispatcher.Invoke(() => { busy.Hide(); });
                return; // connection stuff failed
            }

            // The index is raised on this worker thread before navigation is queued on the UI
            // thread, so fraPages_Navigated sees 1 rather than 0 when it runs.
            currentPage++;
            if (currentPage >= pages.Count) //not going to hit all the time
            {
                 this.Dispatcher.Invoke(() => { busy.Hide(); this.Close(); });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Same steps as the non-WCF path in btnNext_Click: enable Previous and filter
                    // the second page by the chosen source.
                    btnPrevious.IsEnabled = true;
                    //we have moved from page 1 to page 2
                    p2.FilterSelectedType(p1.source);

                    this.fraPages.Navigate(pages[currentPage]);
                    busy.Hide();
                });
            }
        }
    }
}
