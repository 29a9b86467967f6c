/*
 * Hosts the wizard: it builds all six pages up front, gives each one the same
 * SharedPageInformation and a reference back to itself, and shows them in the fraPages frame,
 * starting with the method selection page. Pages move the wizard on by navigating fraPages to
 * entries of the public pages list. fraPages_Navigating cancels a navigation request while the
 * shared isPreventingNavigation flag is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using System.Windows.Navigation;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
      /// <summary>
    /// Interaction logic for WizardControl.xaml
    /// </summary>
    public partial class WizardControl : TabContentControl
    {
        #region Fields

        /// <summary>
        /// The constructor fixes the order, and pages use it as indices: 0 method selection, 1
        /// full-day, 2 job-based and 3 task-based selection, 4 job-or-full-day results, 5 task
        /// results. Reordering would send MethodSelectionPage's Next button to the wrong page.
        /// </summary>
        public List<Page> pages;

        private bool loaded = false; // when false, wizard is not loaded

        // Module and Goldfish framework items
        private IAnalysisModuleTab module;

        private DataManager dataManager;
        private IList<GoldfishMeasurement> measurements;
        private GoldfishGroup group;

        /// <summary>
        /// One instance per wizard holds the state the pages share: the chosen strategy, the chosen
        /// measurement groups, and a flag that blocks frame navigation.
        /// </summary>
        public class SharedPageInformation
        {
            public MethodSelectionPage.MeasurementStrategies Strategy { get; set; }
            public ObservableCollection<Group> ChosenMeasurements { get; set; }
            public bool isPreventingNavigation { get; set; }

            public SharedPageInformation(MethodSelectionPage.MeasurementStrategies strategy, ObservableCollection<Group> chosen)
            {
                Strategy = strategy;
                ChosenMeasurements = chosen;
                isPreventingNavigation = false;
            }
        }

        WizardControl.SharedPageInformation spi;

        #endregion Fields

        #region Constructor
        public WizardControl(IAnalysisModuleTab module, DataManager dataManager, IList<GoldfishMeasurement> list, GoldfishGroup group)
        {
            InitializeComponent();

            this.module = module;

            this.dataManager = dataManager;

            this.measurements = list;

            this.group = group;


            // Starts on Task, which matches the radio button MethodSelectionPage checks when none
            // is set.
            this.spi = new SharedPageInformation(MethodSelectionPage.MeasurementStrategies.Task, new ObservableCollection<Group>());

            // Reads list[0], so the measurement list must hold at least one item or this line
            // throws.
            dataManager.GetUserMarkersFromMeasurement(list[0]); // Just to prime the marker list

            // Setup up table of pages
            pages = new List<Page>();
            // Every page receives the same spi instance and this wizard, so state and navigation
            // are shared rather than copied per page.
            pages.Add(new MethodSelectionPage(spi, dataManager, measurements, this));
            pages.Add(new FullDayMeasurementSelectionPage(spi, dataManager, measurements, this));
            pages.Add(new JobBasedMeasurementSelectionPage(spi, dataManager, measurements, this));
            pages.Add(new TaskBasedMeasurementSelectionPage(spi, dataManager, measurements, this));
            pages.Add(new JobOrFullDayResultsPage(spi, dataManager, measurements, this));
            pages.Add(new TasksResultsPage(spi, dataManager, measurements, this));

            this.fraPages.Navigated += fraPages_Navigated; // catch when the user or program navigates pages
            this.fraPages.Navigate(pages[0]); // Start at the first page


            loaded = true;
        }

        #endregion Constructor

        #region Methods

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Marks the wizard as loaded on the first refresh
        /// </summary>
        public override void Refresh()
        {
            if (!loaded)
            {
                loaded = true;
            }
            else
            {
                return;
            }
        }

        public override IAnalysisModuleTab AnalysisModule
        {
            get
            {
                return module;
            }
        }

        private void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
        }

        private void fraPages_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (spi.isPreventingNavigation)
            {
                // Setting Cancel stops the frame from changing page, so Next clicks or other
                // navigation requests made while a page is setting up are dropped.
                e.Cancel = true;
            }
        }

        #endregion Methods
    }
}
