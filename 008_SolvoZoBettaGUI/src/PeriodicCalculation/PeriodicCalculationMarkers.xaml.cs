/*
 * Provides the marker step of the periodic calculation wizard as a WPF page, where the user
 * chooses default, automatic or custom marker use and whether unmarked material is excluded. Each
 * choice is written straight into the wizard data object passed to the constructor. Only the
 * custom choice shows the options group, and the first time it is chosen the page builds the grid
 * of marker groups from the audio markers of every measurement in that data. Refresh works in the
 * other direction, selecting the radio button that matches data.markerUse.
 */
using SolvoZo.Betta.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using SolvoZo.Betta.PeriodicCalculation;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationMarkers.xaml
    /// </summary>
    public partial class PeriodicCalculationMarkers : Page
    {
        private PeriodicCalculationWizard.PCWData data;
        private Core core;
        private PeriodicCalculationWizard wizard;

        /// <summary>
        /// Set once the custom list has been built, so later Custom selections keep the existing
        /// grid and data.markers instead of rebuilding them.
        /// </summary>
        private bool loaded = false;

        public PeriodicCalculationMarkers(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
        {
            this.InitializeComponent();

            this.data = data;
            this.core = core;
            this.wizard = wizard;

            this.Title = SolvoZo.Goldfish.Languages.Language.Markers;
            this.grpOptions.Header = SolvoZo.Goldfish.Languages.Language.MarkerGroups;
            this.radDefault.Content = SolvoZo.Goldfish.Languages.Language.Default;
            this.radAuto.Content = SolvoZo.Goldfish.Languages.Language.Automatic;
            this.radCustom.Content = SolvoZo.Goldfish.Languages.Language.Custom;
            this.lblDefault.Content = SolvoZo.Goldfish.Languages.Language.DefaultMarkerDescription;
            this.lblAuto.Content = SolvoZo.Goldfish.Languages.Language.AutomaticMarkerDescription;
            this.lblCustom.Content = SolvoZo.Goldfish.Languages.Language.CustomMarkerDescription;
            this.lblNoData.Content = SolvoZo.Goldfish.Languages.Language.NoMarkersAvailable;
            this.lblUnmarked.Content = SolvoZo.Goldfish.Languages.Language.IncludeUnmarked;

            // The page starts on the default choice with unmarked material included; Refresh later
            // selects whatever data.markerUse holds.
            this.radDefault.IsChecked = true;
            this.btnExcludeUnmarked.IsChecked = false;
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        internal void Refresh()
        {
            // A markerUse value outside these three cases leaves the radio buttons as they are.
            switch (this.data.markerUse)
            {
                case MarkerUsage.Default:
                    radDefault.IsChecked = true;
                    break;
                case MarkerUsage.Automatic:
                    radAuto.IsChecked = true;
                    break;
                case MarkerUsage.Custom:
                    radCustom.IsChecked = true;
                    break;
            }
        }

        private void PopulateCustomList()
        {
            // The grid is cleared first so it holds exactly these three columns: a colour box and
            // an include button, both taken from the page resources, with the group name bound to
            // Name between them.
            lstMarkers.Columns.Clear();
            lstMarkers.Columns.Add(new GridViewDataColumn()
                {
                    Header = "",
                    CellTemplate = (DataTemplate)Resources["colourBoxTemplate"]
                });
            lstMarkers.Columns.Add(new GridViewDataColumn()
            {
                Header = SolvoZo.Squid.Languages.Language.Label,
                DataMemberBinding = new System.Windows.Data.Binding("Name"),
                Width = new Telerik.Windows.Controls.GridViewLength(300.0d)
            });
            lstMarkers.Columns.Add(new GridViewDataColumn()
            {
                Header = "",
                CellTemplate = (DataTemplate)Resources["includeButton"],
                Width = new Telerik.Windows.Controls.GridViewLength(32.0d)
            });

            // Markers from all measurements are pooled before grouping; with no measurements the
            // list stays empty and lblNoData is shown.
            List<Marker> markerList = new List<Marker>();
            foreach (MeasurementBase measurement in this.data.measurements)
            {
                markerList.AddRange(measurement.GetTHAudioMarkers(this.core, false));
            }

            // GetMarkerGroups returns Marker items, and each one is wrapped in a MarkerGroup with
            // no child markers, a zero time span and no acoustic values.
            IList<Marker> markers = MarkerGroup.GetMarkerGroups(markerList, true, false, true, true);
            List<MarkerGroup> markerGroups = new List<MarkerGroup>(markers.Count);
            for (int i = 0; i < markers.Count; ++i)
            {
                markerGroups.Add(new MarkerGroup(markers[i], (IList<Marker>)null, TimeSpan.Zero, (IList<AcousticValue>)null));
            }

            // Ordering follows MarkerGroup's own comparison.
            markerGroups.Sort();

            if (markerGroups.Count > 0)
            {
                lblNoData.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                lblNoData.Visibility = System.Windows.Visibility.Visible;
            }

            // The grid and data.markers share this one list instance.
            lstMarkers.ItemsSource = markerGroups;
            this.data.markers = markerGroups;
        }

        private void radDefault_Checked(object sender, RoutedEventArgs e)
        {
            this.data.markerUse = MarkerUsage.Default;
            // The default and automatic choices need no options, so the group is collapsed and
            // takes no layout space.
            this.grpOptions.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void radAuto_Checked(object sender, RoutedEventArgs e)
        {
            this.data.markerUse = MarkerUsage.Automatic;
            this.grpOptions.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void radCustom_Checked(object sender, RoutedEventArgs e)
        {
            this.data.markerUse = MarkerUsage.Custom;
            // The options group is shown on every Custom selection, but the list is built only on
            // the first one.
            this.grpOptions.Visibility = System.Windows.Visibility.Visible;

            if (!loaded)
            {
                this.PopulateCustomList();
                this.loaded = true;
            }
        }

        private void btnExcludeUnmarked_Checked(object sender, RoutedEventArgs e)
        {
            // The label is switched together with the flag so it always states the current
            // setting.
            lblUnmarked.Content = SolvoZo.Goldfish.Languages.Language.ExcludeUnmarked;
            this.data.excludeUnmarked = true;
        }

        private void btnExcludeUnmarked_Unchecked(object sender, RoutedEventArgs e)
        {
            lblUnmarked.Content = SolvoZo.Goldfish.Languages.Language.IncludeUnmarked;
            this.data.excludeUnmarked = false;
        }
    }
}
