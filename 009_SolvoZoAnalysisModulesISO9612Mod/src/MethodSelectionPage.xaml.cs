/*
 * Lets the user pick one of three measurement strategies on the wizard's first page, then moves on
 * to the matching selection page. The choice is stored in the wizard's shared
 * SharedPageInformation object. The radio buttons, the clickable bordered blocks and the
 * Left/Right (A/D) keys all write spi.Strategy and repaint the block highlights from it.
 * Page_Loaded sets a default, fills in localized text and clears the shared chosen-measurement
 * collection while navigation is blocked. btnNext_Click maps the stored strategy to an index in
 * wizard.pages.
 */
using SolvoZo.Goldfish.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Goldfish.Client.Analysis;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Interaction logic for MethodSelectionPage.xaml
    /// </summary>
    public partial class MethodSelectionPage : Page
    {
        #region Fields

        /// <summary>
        /// The owning wizard; its fraPages frame and its pages list are used to move to the next
        /// page.
        /// </summary>
        WizardControl wizard;
        private IList<GoldfishMeasurement> measurements;

        /// <summary>
        /// The same instance is handed to every page the wizard builds, so a strategy stored here
        /// is visible to them.
        /// </summary>
        WizardControl.SharedPageInformation spi;

        //as wpf will implicitly set checkboxes that are within groups in the xaml, the loaded boolean will ensure that it does not editing mid way through the load - locking rack
        private bool loaded = false;

        #endregion Fields

        #region Enums

        /// <summary>
        /// The numeric values are not used to find pages; btnNext_Click maps each member to a page
        /// index explicitly.
        /// </summary>
        public enum MeasurementStrategies
        {
            Job = 0,
            FullDay = 1,
            Task = 2
        }

        #endregion Enums

        #region Constructor

        public MethodSelectionPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            InitializeComponent();

            btnNext.Content = Squid.Languages.Language.Next; // sets button text

            Title = Languages.Language.MethodSelection;

            Disclaimer.Text = Languages.Language.ModuleDisclaimer;

            this.wizard = wizard;

            measurements = list;

            this.spi = spi;

            // Set only after InitializeComponent returns, so Checked events raised while the XAML
            // is parsed leave spi.Strategy at the wizard's initial Task; from here on every radio
            // change writes the strategy.
            loaded = true;
        }

        #endregion Constructor

        #region Methods

        #region Event Handlers

        /// <summary>
        /// Intially sets default selection
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // While this is true, WizardControl.fraPages_Navigating cancels any frame navigation,
            // so the page cannot be left halfway through its setup.
            spi.isPreventingNavigation = true;

            // if no method selected, select first (task)
            if (rbMethodFullDay.IsChecked == false && rbMethodJob.IsChecked == false && rbMethodTask.IsChecked == false)
            {
                // Because loaded is already true, this raises rbMethodTask_Checked, which stores
                // Task in spi.Strategy and repaints.
                rbMethodTask.IsChecked = true;
            }

            UpdateBackgroundColours();

            DoTranslations();

            // Measurements chosen on a later page are discarded each time this page loads, so
            // coming back and choosing a different strategy starts from an empty selection.
            spi.ChosenMeasurements.Clear();

            spi.isPreventingNavigation = false;
        }

        /// <summary>
        /// Navigates to the next page depending on the measurement strategy
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // The indices rely on the order in which WizardControl adds pages: 1 is the full-day,
            // 2 the job-based and 3 the task-based selection page; Task and any other value fall
            // through to 3.
            if (spi.Strategy == MeasurementStrategies.FullDay)
            {
                wizard.fraPages.Navigate(wizard.pages[1]); 
            }
            else if (spi.Strategy == MeasurementStrategies.Job)
            {
                wizard.fraPages.Navigate(wizard.pages[2]);
            }
            else
            {
                wizard.fraPages.Navigate(wizard.pages[3]);
            }


        }

        #endregion Event Handlers

        #region Checked Handlers

        private void rbMethodTask_Checked(object sender, RoutedEventArgs e)
        {
            // Skips the events fired during InitializeComponent; see the loaded field.
            if (loaded)
            {
                spi.Strategy = MeasurementStrategies.Task;
                UpdateBackgroundColours();
            }
        }

        private void rbMethodJob_Checked(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                spi.Strategy = MeasurementStrategies.Job;
                UpdateBackgroundColours();
            }
        }

        private void rbMethodFullDay_Checked(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                spi.Strategy = MeasurementStrategies.FullDay;
                UpdateBackgroundColours();
            }
        }

        #endregion Checked Handlers

        /// <summary>
        /// Sets enclosing border box colours
        /// </summary>
        public void UpdateBackgroundColours()
        {
            // Highlights the current strategy's block in AliceBlue and resets the other two to
            // White. A value outside the three members leaves all backgrounds as they were.
            switch (spi.Strategy)
            {
                case MeasurementStrategies.Job:
                    JobBlock.Background = new SolidColorBrush(Colors.AliceBlue);
                    TaskBlock.Background = new SolidColorBrush(Colors.White);
                    FullDayBlock.Background = new SolidColorBrush(Colors.White);
                    break;
                case MeasurementStrategies.FullDay:
                    FullDayBlock.Background = new SolidColorBrush(Colors.AliceBlue);
                    TaskBlock.Background = new SolidColorBrush(Colors.White);
                    JobBlock.Background = new SolidColorBrush(Colors.White);
                    break;
                case MeasurementStrategies.Task:
                    TaskBlock.Background = new SolidColorBrush(Colors.AliceBlue);
                    JobBlock.Background = new SolidColorBrush(Colors.White);
                    FullDayBlock.Background = new SolidColorBrush(Colors.White);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets text for all elements in start page
        /// </summary>
        public void DoTranslations()
        {
            txtDescriptionTitleTask.Text = Languages.Language.TaskBased;

            txtDescriptionTitleJob.Text = Languages.Language.JobBased;

            txtDescriptionTitleFullDay.Text = Languages.Language.FullDay;

            txtDescriptionJob.Text = Languages.Language.JobDescription;
            txtAdvantage1Job.Text = Languages.Language.JobAdvantage1;
            txtAdvantage2Job.Text = Languages.Language.JobAdvantage2;
            txtDisadvantage1Job.Text = Languages.Language.JobDisadvantage1;
            txtDisadvantage2Job.Text = Languages.Language.JobDisadvantage2;

            txtDescriptionFullDay.Text = Languages.Language.FullDayDescription;
            txtAdvantage1FullDay.Text = Languages.Language.FullDayAdvantage1;
            txtAdvantage2FullDay.Text = Languages.Language.FullDayAdvantage2;
            txtDisadvantage1FullDay.Text = Languages.Language.FullDayDisadvantage1;
            txtDisadvantage2FullDay.Text = Languages.Language.FullDayDisadvantage2;

            txtDescriptionTask.Text = Languages.Language.TaskDescription;
            txtAdvantage1Task.Text = Languages.Language.TaskAdvantage1;
            txtAdvantage2Task.Text = Languages.Language.TaskAdvantage2;
            txtDisadvantage1Task.Text = Languages.Language.TaskDisadvantage1;
            txtDisadvantage2Task.Text = Languages.Language.TaskDisadvantage2;

        }

        #region Cycle Methods
        private void MainGrid_KeyUp(object sender, KeyEventArgs e)
        {
            // Right or D steps forward and Left or A steps back. Any other key changes nothing,
            // but the colours are still repainted below.
            if(e.Key == Key.Right || e.Key == Key.D)
            {
                CycleRight();
            }
            else if (e.Key == Key.Left || e.Key == Key.A)
            {
                CycleLeft();
            }

            UpdateBackgroundColours();
        }

        private void CycleLeft()
        {
            // Steps backward through the order Task, Job, FullDay and wraps around; for example,
            // Task goes to FullDay. Checking the radio button keeps the UI in step, and its
            // Checked handler stores the same value again.
            switch (spi.Strategy)
            {
                case MeasurementStrategies.Job:
                    spi.Strategy = MeasurementStrategies.Task;
                    rbMethodTask.IsChecked = true;
                    break;
                case MeasurementStrategies.FullDay:
                    spi.Strategy = MeasurementStrategies.Job;
                    rbMethodJob.IsChecked = true;
                    break;
                case MeasurementStrategies.Task:
                    spi.Strategy = MeasurementStrategies.FullDay;
                    rbMethodFullDay.IsChecked = true;
                    break;
                default:
                    break;
            }
        }

        private void CycleRight()
        {
            // Steps forward through Task, Job, FullDay and wraps around; for example, FullDay goes
            // to Task and Task goes to Job.
            switch (spi.Strategy)
            {
                case MeasurementStrategies.Job:
                    spi.Strategy = MeasurementStrategies.FullDay;
                    rbMethodFullDay.IsChecked = true;
                    break;
                case MeasurementStrategies.FullDay:
                    spi.Strategy = MeasurementStrategies.Task;
                    rbMethodTask.IsChecked = true;
                    break;
                case MeasurementStrategies.Task:
                    spi.Strategy = MeasurementStrategies.Job;
                    rbMethodJob.IsChecked = true;
                    break;
                default:
                    break;
            }
        }

        #endregion Cycle Methods

        /// <summary>
        /// Click event handlers for bordered containers, allowing clicking bounded area onto appropriate option
        /// </summary>
        #region Grid Mouse Click Events
        private void TaskBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Strategy and colours are set here instead of being left to the Checked handler, so
            // the state is updated even when the radio button is already checked and raises no
            // Checked event.
            spi.Strategy = MeasurementStrategies.Task;
            UpdateBackgroundColours();
            rbMethodTask.IsChecked = true;
        }

        private void JobBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            spi.Strategy = MeasurementStrategies.Job;
            UpdateBackgroundColours();
            rbMethodJob.IsChecked = true;
        }

        private void FullDayBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            spi.Strategy = MeasurementStrategies.FullDay;
            UpdateBackgroundColours();
            rbMethodFullDay.IsChecked = true;
        }

        #endregion Grid Mouse Click Events

        #endregion Methods
    }
}
