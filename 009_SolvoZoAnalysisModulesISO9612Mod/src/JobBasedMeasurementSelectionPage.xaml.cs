/*
 * Lets the user build one job-based sample set from a list of measurements and the user markers
 * inside them. The constructor wraps each measurement with its markers for the grid. Selection and
 * value events then keep the chosen markers, job name and duration up to date and re-evaluate the
 * Next button. Next needs at least five samples in total, a positive working-day duration and a
 * job name. Pressing it replaces the wizard's shared ChosenMeasurements with a single Group and
 * moves to the page at index 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid;

using System.Collections.ObjectModel;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;


using SolvoZo.Goldfish.Data;


using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;


using Point = System.Windows.Point;



namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Interaction logic for JobBasedMeasurementSelectionPage.xaml
    /// </summary>
    public partial class JobBasedMeasurementSelectionPage : Page
    {
        // Private data members
        private WizardControl wizard;
        private ObservableCollection<GoldfishMeasurement> measurements;
        /// <summary>
        /// Holds one row per measurement, each carrying its user markers as MarkerAndMeasurement
        /// items. It is the grid's ItemsSource.
        /// </summary>
        private ObservableCollection<MeasurementAndMarkers> mamList;
        /// <summary>
        /// Holds the markers currently selected, kept without duplicates by
        /// gvMarkers_SelectionChanged. They count as samples alongside the selected rows.
        /// </summary>
        private ObservableCollection<MarkerAndMeasurement> markers;
        private WizardControl.SharedPageInformation spi;
        private DataManager dm;
        private object animLock = new object();
        /// <summary>
        /// Holds the last non-blank job name typed. A blank edit leaves the previous value in
        /// place.
        /// </summary>
        private string name;
        private Storyboard sb;
        /// <summary>
        /// Holds the effective working-day duration in hours from the time span picker, or 0 when
        /// no value is picked.
        /// </summary>
        private double duration;
        public JobBasedMeasurementSelectionPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            // These are registered before InitializeComponent so the header texts are present when
            // the markup is loaded.
            Resources.Add("NameText", Squid.Languages.Language.Name);
            Resources.Add("StartTimeText", Squid.Languages.Language.StartTime);
            Resources.Add("EndTimeText", Squid.Languages.Language.EndTime);
            Resources.Add("DurationText", Squid.Languages.Language.Duration);
            Resources.Add("MarkersText", SolvoZo.Goldfish.Languages.Language.Markers);

            InitializeComponent();

            btnPrevious.Content = Squid.Languages.Language.Previous;
            btnNext.Content = Squid.Languages.Language.Next;

            Title = Languages.Language.JobBasedMeasurementSelection;
            txtJobBasedInstructions.Text = Languages.Language.JobBasedInstruction;
            txtJobName.Text = Languages.Language.JobTitle + " : ";
            txtJobDuration.Text = Languages.Language.EffectiveDurationOfWorkingDay + " : ";
            tsp.TimeSpanWatermarkContent = Languages.Language.SelectDuration;

            this.wizard = wizard;
            this.spi = spi;

            this.dm = dataManager;
            measurements = new ObservableCollection<GoldfishMeasurement>(list);

            markers = new ObservableCollection<MarkerAndMeasurement>();

            mamList = new ObservableCollection<MeasurementAndMarkers>();
            // Each measurement starts with an empty marker collection, which the next loop fills
            // from the DataManager's user markers.
            foreach (var item in measurements)
            {
                mamList.Add(new MeasurementAndMarkers(item, new ObservableCollection<MarkerAndMeasurement>()));
            }

            foreach (var item in mamList)
            {
                foreach (var marker in dataManager.GetUserMarkersFromMeasurement(item.Measurement))
                {
                    item.Markers.Add(new MarkerAndMeasurement(marker, item.Measurement));
                }
            }


            rgvMeas.ItemsSource = mamList;

            animLock = new object();

            sb = FindResource("GridAnimWhite") as Storyboard;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The navigation flag is raised only while the Next state is computed on load, and it
            // is lowered right after.
            spi.isPreventingNavigation = true;

            btnNext.IsEnabled = isNextEnabled();

            spi.isPreventingNavigation = false;
        }

        private bool isNextEnabled()
        {
            // Selected rows and selected markers add up as samples. For example, 3 rows plus 2
            // markers gives 5 and passes, while 4 rows with no markers fails. The text box is read
            // directly, so a blank name disables Next even when name still holds an older value.
            return rgvMeas.SelectedItems.Count + markers.Count >= 5 && duration > 0 && !string.IsNullOrWhiteSpace(txtJobNameInput.Text);
        }
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first means that going back and pressing Next again replaces the earlier
            // group instead of adding a second one.
            spi.ChosenMeasurements.Clear();


            ObservableCollection<GoldfishMeasurement> internalMeasurements = new ObservableCollection<GoldfishMeasurement>();
            foreach (MeasurementAndMarkers item in rgvMeas.SelectedItems)
            {
                internalMeasurements.Add(item.Measurement);
            }
            // The duration goes in as a one-element collection, and the page's own markers
            // instance is passed as is.
            spi.ChosenMeasurements.Add(new Group(name, internalMeasurements, new ObservableCollection<double> { duration }, markers));

            wizard.fraPages.Navigate(wizard.pages[4]);
        }

        private void lvValidMeas_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            btnNext.IsEnabled = isNextEnabled();
        }

        private void txtJobNameInput_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtJobNameInput.Text))
            {
                name = txtJobNameInput.Text;
            }
            btnNext.IsEnabled = isNextEnabled();
        }

        private void gvMarkers_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {

            foreach (MarkerAndMeasurement item in e.AddedItems)
            {
                // The Contains guards keep each marker in the set once, and make a removal of an
                // absent item harmless.
                if(!markers.Contains(item))
                    markers.Add(item);
            }
            foreach (MarkerAndMeasurement item in e.RemovedItems)
            {
                if(markers.Contains(item))
                    markers.Remove(item);
            }

            btnNext.IsEnabled = isNextEnabled();
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            lock (animLock)
            {
                // Each check matches one condition of isNextEnabled and plays an animation on the
                // input that is still missing.
                if(rgvMeas.SelectedItems.Count + markers.Count < 5)
                { 
                    Storyboard sb = FindResource("GridAnim") as Storyboard;
                    Storyboard.SetTarget(sb, rgvMeas);
                    sb.Begin();
                }
                // With the null-conditional, an empty picker does not compare as greater than 0,
                // so both an empty and a zero duration animate the picker.
                if(!(tsp.Value?.TotalHours > 0))
                {
                    Storyboard sb = FindResource("GridAnim") as Storyboard;
                    Storyboard.SetTarget(sb, tsp);
                    sb.Begin();
                }
                // This test uses the stored name rather than the text box. It plays the
                // GridAnimWhite storyboard loaded in the constructor instead of GridAnim.
                if (string.IsNullOrEmpty(name))
                {
                    Storyboard.SetTarget(this.sb, NameGrid);
                    this.sb.Begin();
                }

            }
        }

        private void tsp_ValueChanged(object sender, Telerik.Windows.Controls.TimeSpanPicker.ValueChangedEventArgs e)
        {
            if (tsp.Value.HasValue)
            {
                // TotalHours keeps fractions, so 7:30 gives 7.5.
                duration = tsp.Value.Value.TotalHours;
            }
            else
            {
                duration = 0;
            }
            btnNext.IsEnabled = isNextEnabled();
        }
    }
}
