/*
 * Runs a multi-page wizard inside a Frame whose navigation journal drives the Previous and Next
 * buttons. To fill the journal, PreloadPages navigates to each page from a start index onward, one
 * per Navigated event. It then rewinds to the first journal entry and steps forward a given number
 * of times. All pages share one StartMeasWizardData, and page 2 appends further pages and restarts
 * preloading so they become reachable.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizard.xaml
    /// </summary>
    public partial class StartMeasuringWizard : Window
    {
        List<Page> pages;
        /// <summary>
        /// Index of the page currently being preloaded, or -1 once preloading has finished.
        /// </summary>
        int loadPage;
        /// <summary>
        /// Number of forward steps taken after rewinding, which chooses the page left showing.
        /// </summary>
        int gotoPage;
        StartMeasWizardData data;
        GoldfishCore core;

        public StartMeasuringWizard(GoldfishCore core)
        {
            InitializeComponent();

            this.core = core;
            data = new StartMeasWizardData();
            pages = new List<Page>();
            pages.Add(new StartMeasuringWizardPage1(data));
            pages.Add(new StartMeasuringWizardPage2(data, this, core));
            this.fraPages.Navigated += fraPages_Navigated;
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            btnPrevious.Content = SolvoZo.Squid.Languages.Language.Previous;
            btnNext.Content = SolvoZo.Squid.Languages.Language.Next;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Preloads from the first page and stays on it.
            PreloadPages(0, 0);
        }

        internal void PreloadPages(int loadPage, int gotoPage)
        {
            this.loadPage = loadPage;
            this.gotoPage = gotoPage;
            // Navigate completes asynchronously, so the chain continues in fraPages_Navigated.
            fraPages.Navigate(pages[this.loadPage]);
        }

        void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
            // With two pages and PreloadPages(0, 0), page 0 loads and loadPage becomes 1, then
            // page 1 loads, the journal rewinds to page 0, and no forward steps follow.
            if (loadPage >= 0)
            {
                if (loadPage == pages.Count - 1)
                {
                    // Set before rewinding so the Navigated events raised by GoBack and GoForward
                    // skip the preload chain.
                    loadPage = -1;

                    while (fraPages.CanGoBack)
                        fraPages.GoBack();

                    if (gotoPage > 0)
                    {
                        for (int i = 0; i < gotoPage; i++)
                            fraPages.GoForward();
                    }
                }
                else
                {
                    loadPage++;
                    fraPages.Navigate(pages[loadPage]);
                }
            }

            // Runs after every navigation, so button state always follows the journal.
            btnPrevious.IsEnabled = this.fraPages.CanGoBack;
            btnNext.IsEnabled = this.fraPages.CanGoForward;
        }

        /// <summary>
        /// An appended page is reachable only after PreloadPages runs again and navigates to it.
        /// </summary>
        internal void AddPage(Page page)
        {
            pages.Add(page);
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (this.fraPages.CanGoBack)
                this.fraPages.GoBack();
        }

        /// <summary>
        /// Steps forward only when the journal has a forward entry.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            if (this.fraPages.CanGoForward)
                this.fraPages.GoForward();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Lets pages advance the wizard, as page 2 does when it auto-selects the only instrument.
        /// </summary>
        internal void GoForward()
        {
            if (this.fraPages.CanGoForward)
                this.fraPages.GoForward();
        }

        /// <summary>
        /// The single object passed to every page; page 2 stores the chosen instrument here.
        /// </summary>
        public class StartMeasWizardData
        {
            public SolvoZo.Betta.Instrument.SLM instrument;
        }
    }
}
