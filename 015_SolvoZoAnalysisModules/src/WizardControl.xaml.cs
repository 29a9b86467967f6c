using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.AnalysisModules
{
	/// <summary>
	/// Interaction logic for WizardControl.xaml
	/// </summary>
	public partial class WizardControl : TabContentControl
	{
        private List<Page> pages;
        private bool loaded = false;
        private int loadPage = -2;
        private IAnalysisModuleTab module;
        private DataManager dataManager;
        private IList<GoldfishMeasurement> measurements;
        private GoldfishGroup group;
        private LnSettings settings;

        public WizardControl(IAnalysisModuleTab module, DataManager dataManager, IList<GoldfishMeasurement> list, GoldfishGroup group)
        {
            InitializeComponent();
            this.module = module;
            this.dataManager = dataManager;
            this.measurements = list;
            this.group = group;

            lblResultsNote.Text = Goldfish.Languages.Language.PCResultsNote;

            // Defaults
            settings = new LnSettings()
            {
                Weighting = FrequencyWeighting.Z,
                OctavesOrThirds = SetupPage.OctavesOrThirds.Octaves,
                ShowOverall = true,
                ShowMax = true,
                isBusy = false,
                recalculate = false
            };

            // Order matters: index 0 must be SetupPage and index 1 DisplayPage, since the load
            // sequence navigates by index. Both pages share the same settings instance, so a
            // change made on one is seen by the other.
            pages = new List<Page>();
            pages.Add(new SetupPage(settings, dataManager, list, this));
            pages.Add(new DisplayPage(settings, dataManager, list, group, this));
            fraPages.Navigated += fraPages_Navigated;

            // Set last, so Window_Loaded does nothing unless the pages list has been built.
            loaded = true;
        }

        /// <summary>
        /// Load the first page when window loaded
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            // loadPage runs -2 → 0 → 1 → -1: Loaded starts it only while it is still -2, so a
            // second Loaded event does not restart the page sequence.
            if (loadPage == -2) //To stop Loaded running twice
            {
                loadPage = 0;
                fraPages.Navigate(pages[0]);
            }
        }

        public override void Refresh()
        {
            // loaded is already true once the constructor finishes, so this returns without doing
            // anything.
            if (loaded)
                return;
            else
                loaded = true;
        }

        public override IAnalysisModuleTab AnalysisModule { get { return module; } }

        /// <summary>
        /// Switch to display page after settings page has finished loading re xml data.
        /// </summary>
        private void fraPages_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // On first load both pages are visited once in turn: after SetupPage has navigated,
            // DisplayPage is shown; after DisplayPage has navigated, the frame goes back to
            // SetupPage. Once loadPage is -1 later navigations are left alone.
            if (loadPage == 0)
            {
                loadPage = 1;
                fraPages.Navigate(pages[1]);
            }
            else if(loadPage == 1)
            {   
                // loadPage is set before GoBack because GoBack raises Navigated again; with -1
                // that call falls through both branches.
                loadPage = -1;
                fraPages.GoBack();
            }
        }            


        /// <summary>
        /// When settings is busy remember to cancel navigation attemps
        /// </summary>
        private void fraPages_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // While isBusy is set, every navigation is cancelled, including the automatic steps in
            // fraPages_Navigated, so a page that stays busy halts that sequence.
            if (settings.isBusy)
                e.Cancel = true;
        }
        /// <summary>
        /// Store settings 
        /// </summary>
        public class LnSettings
        {
            #region Lns
            /// <summary>
            /// Contains the list of the Ln_s that will be calculated.
            /// </summary>
            public List<float> ChosenLns { get; set; }

            /// <summary>
            /// Contains the list of custom Ln_s that the user has entered.
            /// </summary>
            public List<float> CustomLns { get; set; }
            #endregion

            public FrequencyWeighting Weighting { get; set; }

            public SetupPage.OctavesOrThirds OctavesOrThirds { get; set; }

            /// <summary>
            /// Flag indicating whether the Leq overall measurements should be shown.
            /// </summary>
            public bool ShowOverall { get; set; }

            /// <summary>
            /// Flag indicating whether the Leqmax overall measurements should be shown.
            /// </summary>
            public bool ShowMax { get; set; }

            //Assigned when Calculate is called.
            public string LeqChoice { get; set; }
            /// <summary>
            /// Like LeqChoice, assigned when Calculate is called.
            /// </summary>
            public string LfmaxChoice { get; set; }

            /// <summary>
            /// Flag to indicate whether the page is currently loading
            /// </summary>
            public bool isBusy { get; set; }

            /// <summary>
            /// Flag used to check whether we should redo the measurement list (currently this needs to get recalculated whenever navigation takes place)
            /// </summary>
            public bool recalculate { get; set; }
        }
    }
}
