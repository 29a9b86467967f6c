/*
 * Shows an instrument's stored audit records for one chosen year, as a table and a line chart,
 * either as measurements or, on systems other than NoiseSystem.X, as calibrations. The constructor
 * sets the localised texts, and Window_Loaded fills the three selectors before it clears the
 * loading flag and triggers the first Refresh. Every later selector change ends in Refresh.
 * Refresh reads the selections on the UI thread, loads and shapes the data on a BackgroundWorker,
 * then binds the grid, adds the chart series and sets the axes in the completion handler. The
 * busyAdorner field links ShowBusyAdorner and RemoveBusyAdorner across that asynchronous gap.
 */
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using System;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Instrument;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Language = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using SolvoZo.Localisation;
using Telerik.Windows.Controls.ChartView;
using System.ComponentModel;
using Telerik.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Betta.GUI.Instrument
{
    /// <summary>
    /// Interaction logic for AuditStoreList.xaml
    /// </summary>
    public partial class AuditStoreList : Window
    {
        private GoldfishCore core;

        private NoiseSystem system;

        /// <summary>
        /// Holds the one adorner shown while a refresh runs so RemoveBusyAdorner can take it off
        /// again; each show overwrites this reference.
        /// </summary>
        private Helper.BusyAdorner busyAdorner;

        /// <summary>
        /// Starts true so Refresh ignores the selection-changed events raised while Window_Loaded
        /// fills the combos; it is cleared only just before the single explicit Refresh.
        /// </summary>
        bool loading = true;

        public AuditStoreList(GoldfishCore core, NoiseSystem system)
        {
            InitializeComponent();

            this.core = core;
            this.system = system;

            Title = SolvoZo.Goldfish.Languages.Language.AuditStore;
            Icon = BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));

            lblInstrument.Content = SolvoZo.Squid.Languages.Language.Instrument;
            lblType.Content = SolvoZo.Goldfish.Languages.Language.DataType;
            lblTable.Text = SquidLanguage.Table;
            lblGraph.Text = SquidLanguage.Graph;
            lblYear.Content = SolvoZo.Goldfish.Languages.Language.FilterByYear;

            txtNoData.Text = SolvoZo.Goldfish.Languages.Language.GraphNotEnoughData;

            CommonTasks.AddUpdateTask(GetType().Name, "", SolvoZo.Goldfish.Languages.Language.TaskAuditStoreView, "", "auditstore");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshInstrumentList();

            cmbType.Items.Clear();

            // Index 0 is always Measurement and index 1 Calibration; Refresh and
            // cmbType_SelectionChanged rely on this order through SelectedIndex.
            cmbType.Items.Add(SquidLanguage.Measurement);

            if (system != NoiseSystem.X) cmbType.Items.Add(SquidLanguage.Calibration);

            cmbType.SelectedIndex = 0;

            // With only Measurement available there is nothing to switch to, so the combo is
            // disabled.
            cmbType.IsEnabled = cmbType.Items.Count > 1;

            cmbYear.Items.Clear();
            // Lists every year from 2010 through the current year inclusive, so a current year N
            // gives N minus 2009 entries.
            for (int i = 2010; i <= DateTime.Now.Year; i++)
            {
                cmbYear.Items.Add(i);
            }
            // Boxed ints are stored, which the (int) cast in Refresh depends on; the current year
            // is always present because the loop ends on it.
            cmbYear.SelectedItem = DateTime.Now.Year;

            graphAudit.HorizontalAxis.Title = SquidLanguage.Time;
            graphAudit.VerticalAxis.Title = SquidLanguage.Level_dB;

            // Clearing the flag first lets the following Refresh run once with all selectors
            // already set.
            loading = false;

            Refresh();

            btnAnalysis.Visibility = Visibility.Collapsed;
        }

        private void RefreshInstrumentList()
        {
            // Setting SelectedIndex below raises cmbInstrument_SelectionChanged, whose Refresh
            // still returns early while loading is true; with no instruments nothing is selected
            // and Refresh stops at its null check.
            List<string> instruments = AuditStore.LoadInstruments(core);

            cmbInstrument.ItemsSource = instruments;

            if (instruments.Count > 0)
            {
                cmbInstrument.SelectedIndex = 0;
            }

            // Only enabled when there is more than one instrument to choose between.
            cmbInstrument.IsEnabled = instruments.Count > 1;
        }

        private void mnuGridExportTable_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstData);
        }

        private void cmbInstrument_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Reloads the grid and chart for the current instrument, type and year, showing a wait
        /// cursor and busy adorner until the worker completes.
        /// </summary>
        private void Refresh()
        {
            if (loading) return;

            if (cmbInstrument.SelectedItem == null) return;

            // The selections are copied into locals because the worker thread must not read the
            // controls.
            string instrument = cmbInstrument.SelectedItem.ToString();

            int loadType = cmbType.SelectedIndex;

            int year = (int)cmbYear.SelectedItem;

            object data = null;

            List<List<DateValuePoint>> chartData = null;
            List<string> chartSerieTitles = new List<string>();

            // Sentinel extremes, so the first measurement always replaces both; they feed the span
            // used for the date axis.
            DateTime firstTime = DateTime.MaxValue;
            DateTime lastTime = DateTime.MinValue;

            // Old series are removed before loading, so the chart stays empty if the new data is
            // too sparse to draw.
            graphAudit.Series.Clear();
            graphAudit.LegendItems.Clear();

            BackgroundWorker runMethod = new BackgroundWorker();

            // Runs off the UI thread and only fills the captured locals, which RunWorkerCompleted
            // later reads on the UI thread.
            runMethod.DoWork += (sender, e) =>
            {
                if (loadType == 0)
                {
                    data = AuditStore.LoadMeasurements(core, instrument, year);

                    // Three series whose order matches the three titles added below.
                    chartData = new List<List<DateValuePoint>>(3);

                    List<DateValuePoint> LAeq = new List<DateValuePoint>();
                    List<DateValuePoint> LPClip = new List<DateValuePoint>();
                    List<DateValuePoint> LAFMax = new List<DateValuePoint>();

                    foreach (AuditStore.ASMeasurement measure in (List<AuditStore.ASMeasurement>)data)
                    {
                        // Each measurement becomes a flat step of two points at its start and end.
                        // For example, Time 10:00, Duration 15 minutes and LAeq 62 give (10:00,
                        // 62) and (10:15, 62).
                        DateTime endTime = measure.Time.Add(measure.Duration);

                        LAeq.Add(new DateValuePoint(measure.Time, measure.LAeq));
                        LAeq.Add(new DateValuePoint(endTime, measure.LAeq));

                        LPClip.Add(new DateValuePoint(measure.Time, measure.LCPeak));
                        LPClip.Add(new DateValuePoint(endTime, measure.LCPeak));

                        LAFMax.Add(new DateValuePoint(measure.Time, measure.LAFMax));
                        LAFMax.Add(new DateValuePoint(endTime, measure.LAFMax));

                        // Widens the overall span to cover every measurement's start and end time.
                        if (measure.Time < firstTime) firstTime = measure.Time;
                        if (endTime > lastTime) lastTime = endTime;
                    }

                    chartData.Add(LAeq);
                    chartData.Add(LPClip);
                    chartData.Add(LAFMax);

                    chartSerieTitles.Add(SquidLanguage.LAeq);
                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.LCPeak);
                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.LAFMax);
                }
                else if (loadType == 1)
                {
                    data = AuditStore.LoadCalibrations(core, instrument, year);

                    chartData = new List<List<DateValuePoint>>(1);

                    List<DateValuePoint> adjustment = new List<DateValuePoint>();

                    // Calibrations give one point each, at their time and offset.
                    foreach (AuditStore.ASCalibration calibration in (List<AuditStore.ASCalibration>)data)
                    {
                        adjustment.Add(new DateValuePoint(calibration.Time, calibration.Offset));
                    }

                    chartData.Add(adjustment);

                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.Offset);
                }
            };

            runMethod.RunWorkerCompleted += (sender, e) =>
            {
                // data is declared as object, so it is cast to bind whichever record list was
                // loaded.
                lstData.ItemsSource = (System.Collections.IEnumerable)data;

                // The first series needs at least two points. A single measurement passes because
                // it yields a start and end point, but a single calibration leaves the chart
                // empty.
                if (chartData[0].Count > 1)
                {
                    TimeSpan range = lastTime - firstTime;

                    // A zero span, such as all points at one instant, would give the date axis
                    // nothing to spread over, so no series are drawn.
                    if (range != default(TimeSpan))
                    {
                        for (int i = 0; i < chartData.Count; i++)
                        {
                            LineSeries serie = new LineSeries();

                            // These property names must match DateValuePoint's Date and Value
                            // members or the series show no points.
                            serie.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Date" };
                            serie.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };

                            serie.LegendSettings = new SeriesLegendSettings() { Title = chartSerieTitles[i] };
                            serie.ItemsSource = chartData[i];

                            graphAudit.Series.Add(serie);
                        }

                        // Picks the tick count and label format from the full data span;
                        // graphAudit_ZoomChanged later redoes this for the visible span.
                        UpdateDateAxis(range);
                    }
                }

                // Fixed vertical scales: measurements run 20 to 140 in steps of 20, giving seven
                // labels, and calibration offsets run -3 to 3 in steps of 1.
                if (loadType == 0)
                {
                    axisVertChart.Minimum = 20;
                    axisVertChart.MajorStep = 20;
                    axisVertChart.Maximum = 140;
                }
                else if (loadType == 1)
                {
                    axisVertChart.Minimum = -3;
                    axisVertChart.MajorStep = 1;
                    axisVertChart.Maximum = 3;
                }

                Mouse.SetCursor(Cursors.Arrow);

                RemoveBusyAdorner(gridMain);
            };

            Mouse.SetCursor(Cursors.Wait);

            // The adorner covers tabMain but sits in gridMain's adorner layer, and
            // RemoveBusyAdorner looks it up through the same gridMain.
            ShowBusyAdorner(tabMain, gridMain);

            runMethod.RunWorkerAsync();
        }

        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            busyAdorner = new BusyAdorner(adornedElement);

            // The top margin of 25 keeps the adorner off the top strip of the adorned element.
            busyAdorner.Margin = new Thickness(0, 25, 0, 0);

            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(parent);

            // Without an adorner layer the adorner is simply not shown, but the field still keeps
            // it.
            if (adornerLayer != null)
            {
                adornerLayer.Add(busyAdorner);
            }
        }

        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(parent);

                if (adornerLayer != null)
                {
                    adornerLayer.Remove(busyAdorner);
                }

                // Clearing the reference makes further calls do nothing until the next
                // ShowBusyAdorner.
                busyAdorner = null;
            }
        }

        private void btnAnalysis_Click(object sender, RoutedEventArgs e)
        {

        }

        private void cmbType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The old rows are unbound before the columns change, so records of the previous type
            // are never shown under the new column set.
            lstData.ItemsSource = null;

            lstData.Columns.Clear();

            if (cmbType.SelectedIndex == 0)
            {
                // Each column binds by property name to the loaded measurement records, so the
                // names must match their members.
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = SquidLanguage.Time, DataMemberBinding = new Binding("Time") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = SquidLanguage.Duration, DataMemberBinding = new Binding("Duration") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = "LAeq", DataMemberBinding = new Binding("LAeq") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = "LCPeak", DataMemberBinding = new Binding("LCPeak") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = "LAFMax", DataMemberBinding = new Binding("LAFMax") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = "L10", DataMemberBinding = new Binding("L10") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = "L90", DataMemberBinding = new Binding("L90") });
            }
            else if (cmbType.SelectedIndex == 1)
            {
                // Calibration records show time, level and offset; only Offset is also drawn in
                // the chart.
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = SquidLanguage.Time, DataMemberBinding = new Binding("Time") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = SquidLanguage.Level, DataMemberBinding = new Binding("Level") });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn() { Header = SolvoZo.Goldfish.Languages.Language.Offset, DataMemberBinding = new Binding("Offset") });
            }

            // During Window_Loaded this call returns early, because loading is still true.
            Refresh();
        }

        private void cmbYear_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Refresh();
        }

        private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
        {
            // The export takes the chart's parent, which this cast requires to be a Grid.
            ExportHelper.ExportFromGraph((System.Windows.Controls.Grid)graphAudit.Parent);
        }

        /// <summary>
        /// Spans over 1 day get at most 4 ticks with short dates; a day or less gets 3 ticks with
        /// the full date-time pattern. For example, 36 hours exceeds 1 day and gets short dates,
        /// while 2 hours falls to the last branch. The 15 * 6 threshold is 90 days.
        /// </summary>
        private void UpdateDateAxis(TimeSpan range)
        {
            CultureInfo culture = SolvoZo.Localisation.LocalisationHelper.GetCurrentCulture();

            if (range > TimeSpan.FromDays(15 * 6))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(7))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(1))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromHours(3))
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
            else
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
        }

        private void graphAudit_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
        {
            // Uses the visible part of the axis, so zooming from a year of data into a few hours
            // switches the labels to the full date-time pattern.
            TimeSpan range = axisHorChart.ActualVisibleRange.Maximum - axisHorChart.ActualVisibleRange.Minimum;
            UpdateDateAxis(range);
        }
    }
}
