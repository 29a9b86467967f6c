using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// The hearing defenders tab of a measurement: the measurement's octave band levels against
    /// every defender's assumed protection values (APV), giving the level assumed at the ear
    /// (octave band method: the A-weighted sum of band level minus APV), the defenders whose level
    /// lies between over and under protection, and the markers chosen for a marker-list report.
    /// </summary>
    public partial class DefenderSelector : UserControl
    {
        private GoldfishCore core;
        private GoldfishMeasurement measurement;
        private MeasurementControl measurementControl;
        private List<HearingDefender> defenders = new List<HearingDefender>();
        private float[] measured;

        public DefenderSelector()
        {
            InitializeComponent();
            btnAddDefender.Content = SolvoZo.Squid.Languages.Language.Add + "…";
            btnEditDefender.Content = SolvoZo.Goldfish.Languages.Language.Edit + "…";
            btnDeleteDefender.Content = SolvoZo.Squid.Languages.Language.Delete;
        }

        public bool UseDeratingFactor
        {
            get { return chkDerating.IsChecked == true; }
        }

        /// <summary>dB added to the level at the ear when UseDeratingFactor is set.</summary>
        public float DeratingFactor
        {
            get { return ReadLevel(txtDerating, 4); }
        }

        /// <summary>A level at the ear below this (dB) is over protection.</summary>
        public float OverProtectionLevel
        {
            get { return ReadLevel(txtOverProtection, 70); }
        }

        /// <summary>A level at the ear above this (dB) is under protection.</summary>
        public float UnderProtectionLevel
        {
            get { return ReadLevel(txtUnderProtection, 80); }
        }

        public HearingDefender SelectedDefender
        {
            get { return lstDefenders.SelectedItem as HearingDefender; }
        }

        /// <summary>Set when the report is for the chosen markers rather than the whole measurement.</summary>
        public bool MultiMarkerMode
        {
            get { return chkMarkers.IsChecked == true; }
        }

        public void Load(GoldfishCore core, GoldfishMeasurement measurement, MeasurementControl measurementControl)
        {
            this.core = core;
            this.measurement = measurement;
            this.measurementControl = measurementControl;

            // The ten octave bands 31.5 Hz to 16 kHz, the bands of a defender's APVs.
            OctaveHelper.OctaveBand[] bands = OctaveHelper.GetOctaveBands();
            measured = new float[bands.Length];
            for (int b = 0; b < bands.Length; b++)
            {
                AcousticValue value = measurement.GetValue(bands[b].StorageName);
                measured[b] = value != null ? ValueHelper.ToSingle(value) : float.NaN;
            }

            lstMarkers.ItemsSource = measurement.GetTHAudioMarkers(core);
            LoadDefenders();
        }

        /// <summary>The defenders of the settings database, with the measurement's one selected.</summary>
        private void LoadDefenders()
        {
            defenders = core.LoadHearingDefenders();
            measurement.LoadDefender(defenders);
            Calculate();
            lstDefenders.ItemsSource = defenders;
            lstDefenders.SelectedItem = measurement.SelectedDefender;
        }

        public float[] GetMeasuredValues()
        {
            return measured;
        }

        public IList<HearingDefender> GetSuitableDefenders()
        {
            return defenders.Where(d => d.AssumedLevel >= OverProtectionLevel && d.AssumedLevel <= UnderProtectionLevel).ToList();
        }

        public IList<Marker> GetSelectedMarkers()
        {
            return lstMarkers.SelectedItems.Cast<Marker>().ToList();
        }

        /// <summary>Lets go of the measurement and its lists when the measurement view closes.</summary>
        public void Close()
        {
            lstDefenders.ItemsSource = null;
            lstMarkers.ItemsSource = null;
            defenders = new List<HearingDefender>();
            measurement = null;
            measurementControl = null;
        }

        /// <summary>
        /// The level at the ear with each defender: 10 log of the sum over the bands of
        /// 10^((L + A - APV) / 10), plus the derating factor when it is used. Bands the
        /// measurement lacks are left out; with none at all the level stays NaN.
        /// </summary>
        private void Calculate()
        {
            OctaveHelper.OctaveBand[] bands = OctaveHelper.GetOctaveBands();
            foreach (HearingDefender defender in defenders)
            {
                double sum = 0;
                bool any = false;
                for (int b = 0; b < bands.Length; b++)
                {
                    if (float.IsNaN(measured[b]))
                        continue;
                    sum += Math.Pow(10, (measured[b] + OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, bands[b]) - defender[b]) / 10);
                    any = true;
                }
                defender.AssumedLevel = any ? (float)(10 * Math.Log10(sum)) + (UseDeratingFactor ? DeratingFactor : 0) : float.NaN;
            }
            lstDefenders.Items.Refresh();
        }

        private static float ReadLevel(TextBox box, float otherwise)
        {
            float value;
            return float.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ? value : otherwise;
        }

        private void Settings_Changed(object sender, RoutedEventArgs e)
        {
            if (measurement != null)
                Calculate();
        }

        private void lstDefenders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (measurement == null || SelectedDefender == null)
                return;
            measurement.SelectedDefender = SelectedDefender;
            measurement.StoreDefender(core.MainDatabase);
        }

        /// <summary>
        /// The Defenders window adds a defender to the settings database, or edits the selected
        /// one; the list is read again afterwards (an edit cancelled has changed the object shown).
        /// </summary>
        private void btnAddDefender_Click(object sender, RoutedEventArgs e)
        {
            if (measurement == null)
                return;
            new Defenders(core.SettingsDatabase) { Owner = Window.GetWindow(this) }.ShowDialog();
            LoadDefenders();
        }

        private void btnEditDefender_Click(object sender, RoutedEventArgs e)
        {
            if (measurement == null || SelectedDefender == null)
                return;
            new Defenders(SelectedDefender, core.SettingsDatabase) { Owner = Window.GetWindow(this) }.ShowDialog();
            LoadDefenders();
        }

        private void btnDeleteDefender_Click(object sender, RoutedEventArgs e)
        {
            if (measurement == null || SelectedDefender == null)
                return;
            Defenders.Delete(SelectedDefender, core.SettingsDatabase);
            LoadDefenders();
        }

        /// <summary>Opens the quick report for the chosen defender, the markers or the whole list.</summary>
        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            if (measurementControl == null)
                return;
            if (MultiMarkerMode)
                measurementControl.ShowReport("HearingDefenderMarkerListReport");
            else if (SelectedDefender != null)
                measurementControl.ShowReport("HearingDefenderReport");
            else
                measurementControl.ShowReport("HearingDefenderListReport");
        }
    }
}
