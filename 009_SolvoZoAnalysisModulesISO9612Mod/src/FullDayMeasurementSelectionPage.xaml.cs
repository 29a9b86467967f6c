/*
 * Filters a list of measurements down to those whose time of day covers a chosen start to end
 * window. Each remaining measurement is shown with its user markers that also cover the window,
 * and the user's picks are handed on as one group. The start and end pickers rebuild the list
 * through UpdateMeasurementList, which also sets the duration picker to the window length.
 * Measurement, marker, name and duration changes each re-check whether Next is enabled. Next packs
 * the selected measurements, the name, the duration in hours and the chosen markers into a Group
 * in the shared page information and moves the wizard on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Client.Analysis;
using Telerik.Windows.Controls;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls.TimeSpanPicker;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    public partial class FullDayMeasurementSelectionPage : Page
    {
        WizardControl wizard;
        ObservableCollection<MeasurementAndMarkers> mamList;
        WizardControl.SharedPageInformation spi;
        /// <summary>
        /// Copy of the measurements passed in. It is never filtered itself and serves both as the
        /// pool for filtering and as the denominator of the "showing" count.
        /// </summary>
        List<GoldfishMeasurement> fullList;
        /// <summary>
        /// Working-day length in hours. It is set from the rounded window length and again whenever
        /// the duration picker changes.
        /// </summary>
        double duration;
        DataManager dm;
        string name;
        /// <summary>
        /// Markers picked across all measurements, one entry per marker ID. It survives list
        /// rebuilds, because clearing mamList does not touch it.
        /// </summary>
        ObservableCollection<MarkerAndMeasurement> chosenMarkers;
        object animLock;

        public FullDayMeasurementSelectionPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            // Added before InitializeComponent so the page's markup can resolve these keys while
            // it is being built.
            this.Resources.Add("NameText", Squid.Languages.Language.Name);
            this.Resources.Add("StartTimeText", Squid.Languages.Language.StartTime);
            this.Resources.Add("EndTimeText", Squid.Languages.Language.EndTime);
            this.Resources.Add("DurationText", Squid.Languages.Language.Duration);
            this.Resources.Add("MarkersText", Goldfish.Languages.Language.Markers);
            InitializeComponent();

            btnPrevious.Content = Squid.Languages.Language.Previous;
            btnNext.Content = Squid.Languages.Language.Next;
            Title = Languages.Language.FullDayMeasurementSelection;
            txtFullDayInstructions.Text = Languages.Language.FullDayInstructions;
            txtJobName.Text = Languages.Language.JobTitle + " : ";
            txtJobDuration.Text = Languages.Language.EffectiveDurationOfWorkingDay + " : ";
            tsp.TimeSpanWatermarkContent = Languages.Language.SelectDuration;
            gbStartTime.Header = Squid.Languages.Language.StartTime;
            gbEndTime.Header = Squid.Languages.Language.EndTime;
            NoContent.Text = Languages.Language.NoContentMessage;

            this.wizard = wizard;
            this.spi = spi;
            dm = dataManager;
            
            mamList = new ObservableCollection<MeasurementAndMarkers>();
            fullList = new List<GoldfishMeasurement>();
            fullList.AddRange(list);
            
            chosenMarkers = new ObservableCollection<MarkerAndMeasurement>();

            animLock = new object();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Held true while the default times are set and the list is built, and cleared again
            // afterwards.
            spi.isPreventingNavigation = true;

            btnNext.IsEnabled = isNextEnabled();

            if (!rdtpStartTime.SelectedTime.HasValue)
            {
                // Defaults are applied only to empty pickers, so coming back to this page keeps
                // the times chosen earlier.
                rdtpStartTime.SelectedTime = new TimeSpan(9, 0, 0);
            }
            if (!rdtpEndTime.SelectedTime.HasValue)
            {
                rdtpEndTime.SelectedTime = new TimeSpan(17, 0, 0);
            }

            // Called directly because the pickers may already hold values, in which case setting
            // them raises no change.
            UpdateMeasurementList(rdtpStartTime.SelectedTime, rdtpEndTime.SelectedTime);

            spi.isPreventingNavigation = false;
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so the shared information always holds exactly one group, even if the
            // user goes back and presses Next again.
            spi.ChosenMeasurements.Clear();
            ObservableCollection<GoldfishMeasurement> measurements = new ObservableCollection<GoldfishMeasurement>();
            foreach (MeasurementAndMarkers mam in lvValidMeas.SelectedItems)
            {
                measurements.Add(mam.Measurement);
            }
            // The duration is passed as a one-item list in hours, e.g. a picker value of 7:30
            // gives 7.5.
            spi.ChosenMeasurements.Add(new Group(name, measurements, new ObservableCollection<double> { tsp.Value.Value.TotalHours }, chosenMarkers));
            // Moves to the page at index 4, the fifth entry in the wizard's page list.
            wizard.fraPages.Navigate(wizard.pages[4]);
        }

        private void UpdateMeasurementList(TimeSpan? start, TimeSpan? end)
        {
            // If either picker is empty, the list, count and duration stay as they were.
            if (start == null || end == null)
                return;
            
            // With start at or after end, such as 22:00 to 06:00, nothing is rebuilt and the
            // previous list and duration remain.
            if (start < end)
            {
                int measMarkerCount = 0;
                int totalMeasMarkerCount = 0;

                // Only the time of day is compared, not the date. For a 09:00 to 17:00 window, a
                // measurement from 08:30 to 17:15 passes, but one from 09:15 to 17:30 does not.
                ObservableCollection<GoldfishMeasurement> reducedList = new ObservableCollection<GoldfishMeasurement>
                    (fullList.Where(x => x.StartTime.TimeOfDay <= start && x.EndTime.TimeOfDay >= end).ToList());

                mamList.Clear();

                // Counts the markers of every measurement, filtered or not, for the denominator of
                // the display text.
                for (int i = 0; i < fullList.Count; i++)
                {
                    List<Marker> markers = dm.GetUserMarkersFromMeasurement(
                        fullList[i]);
                    
                    totalMeasMarkerCount += markers.Count;
                }

                for (int i = 0; i < reducedList.Count; i++)
                {
                    List<Marker> markers = dm.GetUserMarkersFromMeasurement(reducedList[i]);
                    
                    // Markers use the same containment rule as measurements, checked against the
                    // window by time of day.
                    ObservableCollection<Marker> reducedMarkerList = new ObservableCollection<Marker>
                        (markers.Where(x => x.Start.TimeOfDay <= start && x.End.TimeOfDay >= end).ToList());

                    measMarkerCount += reducedMarkerList.Count;

                    ObservableCollection<MarkerAndMeasurement> markerSet = new ObservableCollection<MarkerAndMeasurement>();
                    foreach (Marker m in reducedMarkerList)
                    {
                        markerSet.Add(new MarkerAndMeasurement(m, reducedList[i]));
                    }
                    
                    mamList.Add(new MeasurementAndMarkers(reducedList[i], markerSet));
                }

                lvValidMeas.ItemsSource = mamList;
                // For example, 2 matching measurements holding 3 matching markers, out of 10
                // measurements with 15 markers, shows "5/25".
                txtShowing.Text = String.Format("{0} {1}/{2}", Languages.Language.Displaying, reducedList.Count + measMarkerCount, fullList.Count + totalMeasMarkerCount);

                if(mamList.Count() == 0)
                {
                    NoContentBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    NoContentBorder.Visibility = Visibility.Collapsed;
                }
                
                // The window length is rounded to a tenth of an hour: 09:00 to 17:20 is 8.333 h,
                // which becomes 8.3 h, so the picker shows 8:18. This overwrites any duration
                // typed in earlier.
                duration = Math.Round((rdtpEndTime.SelectedTime - rdtpStartTime.SelectedTime).Value.TotalSeconds / 3600, 1);
                tsp.Value = TimeSpan.FromHours(duration);
            }
        }

        private void rdtpStartTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMeasurementList(rdtpStartTime.SelectedTime, rdtpEndTime.SelectedTime);
                
        }

        private void rdtpEndTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMeasurementList(rdtpStartTime.SelectedTime, rdtpEndTime.SelectedTime);
        }

        /// <summary>
        /// Needs at least three picks counted across selected measurements and chosen markers
        /// together, so 2 measurements plus 1 marker is enough. It also needs a positive duration
        /// and a non-empty name box.
        /// </summary>
        private bool isNextEnabled()
        {
            return ((lvValidMeas.SelectedItems.Count() + chosenMarkers.Count()) >= 3
                && duration > 0 && !string.IsNullOrEmpty(txtJobNameInput.Text));
        }

        private void lvValidMeas_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            btnNext.IsEnabled = isNextEnabled();
        }

        private void txtJobNameInput_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // The stored name changes only for non-blank text. Clearing the box keeps the old name
            // but still disables Next, because isNextEnabled checks the box text.
            if (!string.IsNullOrWhiteSpace(txtJobNameInput.Text))
            {
                name = txtJobNameInput.Text;
            }
            btnNext.IsEnabled = isNextEnabled();
        }

        private void gvMarkers_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // A newly selected marker is added only if no entry with the same marker ID is already
            // held.
            foreach(MarkerAndMeasurement m in e.AddedItems)
            {
                bool contains = false;
                foreach(MarkerAndMeasurement c in chosenMarkers)
                {
                    if(m.Marker.ID == c.Marker.ID)
                    {
                        contains = true;
                    }
                }
                if (contains == false)
                {
                    chosenMarkers.Add(m);
                }
            }
            // A deselected marker removes the held entry with the matching ID. If none matches,
            // nothing changes.
            foreach(MarkerAndMeasurement m in e.RemovedItems)
            {
                bool contains = false;
                MarkerAndMeasurement match = null;
                foreach(MarkerAndMeasurement c in chosenMarkers)
                {
                    if(m.Marker.ID == c.Marker.ID)
                    {
                        contains = true;
                        match = c;
                    }
                }
                if(contains == true)
                {
                    chosenMarkers.Remove(match);
                }
            }
        }

        private void tsp_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // A cleared picker counts as zero hours, which disables Next.
            if (tsp.Value.HasValue)
            {
                duration = tsp.Value.Value.TotalHours;
            }
            else
            {
                duration = 0;
            }
            btnNext.IsEnabled = isNextEnabled();
        }

        /// <summary>
        /// Flashes each unmet requirement of isNextEnabled. The name check here reads the stored
        /// name rather than the box text.
        /// </summary>
        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            lock (animLock)
            {
                Storyboard whiteStoryboard = this.FindResource("GridAnimWhite") as Storyboard;

                if (lvValidMeas.SelectedItems.Count() + chosenMarkers.Count() < 3)
                {
                    Storyboard listStoryboard = this.FindResource("GridAnim") as Storyboard;
                    Storyboard.SetTarget(listStoryboard, lvValidMeas);
                    listStoryboard.Begin();
                }

                // An empty picker is treated as -1 hours, so it is flagged the same way as a zero
                // duration.
                if (!((tsp.Value ?? TimeSpan.FromHours(-1)).TotalHours > 0))
                {
                    Storyboard tspStoryboard = this.FindResource("GridAnim") as Storyboard;
                    Storyboard.SetTarget(tspStoryboard, tsp);
                    tspStoryboard.Begin();
                }

                if (string.IsNullOrEmpty(name))
                {
                    Storyboard.SetTarget(whiteStoryboard, NameGrid);
                    whiteStoryboard.Begin();
                }
            }
        }
    }

    /// <summary>
    /// One row of the measurement list: a measurement paired with the markers that passed the
    /// window filter.
    /// </summary>
    public class MeasurementAndMarkers
    {
        public GoldfishMeasurement Measurement { get; set; }
        public ObservableCollection<MarkerAndMeasurement> Markers { get; set; }

        /// <summary>
        /// Lets the row hide its marker area when the measurement has no markers within the window.
        /// </summary>
        public Visibility HasItems
        {
            get
            {
                if (Markers.Any())
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }


        public MeasurementAndMarkers(GoldfishMeasurement measurement, ObservableCollection<MarkerAndMeasurement> markers)
        {
            Measurement = measurement;
            Markers = markers;
        }
    }
}
