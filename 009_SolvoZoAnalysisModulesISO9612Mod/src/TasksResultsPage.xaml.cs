/*
 * Shows the results of a task-based noise measurement strategy on a wizard page and prepares the
 * matching report. On load, the task groups chosen earlier in the wizard are flattened into
 * measurement rows and marker rows. The per-task and overall figures are then computed on a
 * background thread and shown in a task table, two bar charts and summary text boxes. They are
 * also copied into the ReportData fields. PrepareTasksReport fills the remaining ReportData fields
 * and builds one TasksReport. The report button displays that instance, optionally behind a cover
 * page built from the CoverPageSettings that the cover page dialog edits.
 */
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.Report;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using SolvoZo.Betta.GUI.Helper;
using Telerik.Reporting;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace SolvoZo.AnalysisModules.ISO9612Module
{

    public partial class TasksResultsPage : Page
    {
        private WizardControl wizard;
        private ObservableCollection<GoldfishMeasurement> measurements;
        /// <summary>
        /// Shared wizard state: the chosen task groups with their measurements, markers and
        /// durations in hours, the selected strategy, and the flag that blocks navigation while
        /// this page works.
        /// </summary>
        private WizardControl.SharedPageInformation spi;
        /// <summary>
        /// One TaskInfo per task group, bound to gvTaskLEX8h; it is rebuilt by each run of
        /// SetupGroupsTableAndGraphsTasks, and the overall and uncertainty figures are computed
        /// from it.
        /// </summary>
        private ObservableCollection<TaskInfo> taskInfoOC;
        /// <summary>
        /// One row per measurement of every chosen group, shown in gvBasic grouped by
        /// FormattedGroupInfo.
        /// </summary>
        private ObservableCollection<MeasurementAndGroup> chosenMeasurementsFromGroups;
        /// <summary>
        /// The markers of every chosen group, shown in gvMarkers grouped by the
        /// FormattedGroupHeader set in Page_Loaded.
        /// </summary>
        private ObservableCollection<MarkerAndMeasurement> chosenMarkers;
        private DataManager dataManager;
        private List<GoldfishMeasurement> fullList;
        /// <summary>
        /// Built by PrepareTasksReport on each load and only displayed by btnReport_Click, so its
        /// content is whatever the last load put into ReportData.
        /// </summary>
        private TasksReport tasksReport;
        private BusyAdorner busyAdorner;
        /// <summary>
        /// Replaced by a fresh instance each time the cover page dialog opens; a SelectedLayout of
        /// 0 makes btnReport_Click skip the cover page.
        /// </summary>
        private CoverPageSettings cps;
        /// <summary>
        /// Set from the check box and read only when the report is shown, where it switches the
        /// detail page break and the report footer section.
        /// </summary>
        private bool showInstrumentsOnReport = false;

        public TasksResultsPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            InitializeComponent();
            btnPrevious.Content = Squid.Languages.Language.Previous;
            btnReport.Content = Squid.Languages.Language.Report;

            gvdcMarkerMeasurement.Header = Squid.Languages.Language.Measurement;
            gvdcMarkerName.Header = Squid.Languages.Language.Name;
            // Only the instrument uncertainty header carries a unit suffix, matching the dB values
            // computed per task.
            gvdcInstrumentU.Header = Languages.Language.InstrumentUncertainty + " (dB)";

            txtHighestLCPeak.Text = Goldfish.Languages.Language.HighestLCPeak + " (dB) :";
            txtOverallExpandedUncertainty.Text = Languages.Language.ExpandedUncertainty + " (dB) :";
            txtOverallExpandedUncertaintyDuration.Text = Languages.Language.ExpandedUncertaintyDuration + " (dB) :";
            txtReportOptions.Text = Squid.Languages.Language.ReportOptions;
            cbShowInstruments.Content = Squid.Languages.Language.ShowInstruments;
            btnCoverPage.Content = Goldfish.Languages.Language.ConfigureCoverPage;
            Title = Languages.Language.TaskBasedMeasurementStrategyResults;

            txtOverall.Text = Goldfish.Languages.Language.Overall;

            this.wizard = wizard;
            this.spi = spi;
            // The page keeps its own collection copy and a separate list copy of the passed
            // measurements, so later changes to the caller's list do not show up here.
            measurements = new ObservableCollection<GoldfishMeasurement>(list);
            fullList = new List<GoldfishMeasurement>();
            fullList.AddRange(measurements);
            chosenMeasurementsFromGroups = new ObservableCollection<MeasurementAndGroup>();
            chosenMarkers = new ObservableCollection<MarkerAndMeasurement>();


            taskInfoOC = new ObservableCollection<TaskInfo>();

            // Group headers come from each row's formatted group text, so rows of the same task
            // fall under one header, sorted by that text.
            gvBasic.GroupDescriptors.Add(
            new Telerik.Windows.Data.GroupDescriptor()
            {
                Member = nameof(MeasurementAndGroup.FormattedGroupInfo),
                SortDirection = System.ComponentModel.ListSortDirection.Ascending
            });

            gvMarkers.GroupDescriptors.Add(
            new Telerik.Windows.Data.GroupDescriptor()
            {
                Member = nameof(MarkerAndMeasurement.FormattedGroupHeader),
                SortDirection = System.ComponentModel.ListSortDirection.Ascending
            });

            this.dataManager = dataManager;

            cps = new CoverPageSettings();

            // Registers the localized export caption under a resource key, where the page's markup
            // can look it up by that name.
            Resources.Add("ExportString", Squid.Languages.Language.Export);
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Navigation stays blocked from here until the busy adorner is removed at the end of
            // this handler.
            spi.isPreventingNavigation = true;
            // Loaded can fire again when the page is shown again, so both row collections are
            // cleared first to keep rows from doubling.
            chosenMeasurementsFromGroups.Clear();
            busyAdorner = ISO9612ResultsHelper.ShowBusyAdorner(MainGrid, MainGrid, busyAdorner);
            foreach (var measurementsList in spi.ChosenMeasurements)
            {
                foreach (var meas in measurementsList.Measurements)
                {
                    // Every measurement row carries its group name and the group's average
                    // duration in hours.
                    chosenMeasurementsFromGroups.Add(new MeasurementAndGroup(meas, measurementsList.GroupName, measurementsList.Durations.Average()));
                }
            }

            chosenMarkers.Clear();
            foreach (var group in spi.ChosenMeasurements)
            {
                foreach (var item in group.Markers)
                {
                    // The group's average duration is in hours; for example, durations of 2 and 3
                    // hours average 2.5, which formats as "02:30:00", giving a header such as
                    // "Task A : 02:30:00 ".
                    var formattedTimeSpan = System.TimeSpan.FromHours(group.Durations.Average()).ToString(@"hh\:mm\:ss");
                    var formatted = group.GroupName + " : " + formattedTimeSpan + " ";
                    item.FormattedGroupHeader = formatted;
                    // Fills the marker's LAeq and LCPeak from its measurement through the data
                    // manager; the calculation later drops markers whose LAeq or LCPeak is still
                    // 0.
                    ISO9612ResultsHelper.SetLAeqAndLCPeakOfMarkerFromMarkerAndMeasurement(item, dataManager);
                    chosenMarkers.Add(item);
                }
            }

            GroupHeader.Header = Languages.Language.Task;
            // The grids are bound only after both collections are filled, and groups are expanded
            // so every row is visible at once.
            gvBasic.ItemsSource = chosenMeasurementsFromGroups;

            gvBasic.ExpandAllGroups();
            gvTaskLEX8h.ItemsSource = taskInfoOC;

            gvMarkers.ItemsSource = chosenMarkers;
            gvMarkers.ExpandAllGroups();

            // SetupGroupsTableAndGraphsTasks is async void, so this call returns at its first
            // await. The report preparation and the busy adorner removal below then run while the
            // background calculation may still be going.
            SetupGroupsTableAndGraphsTasks();

            PrepareTasksReport();

            ISO9612ResultsHelper.RemoveBusyAdorner(MainGrid, busyAdorner);
            spi.isPreventingNavigation = false;
        }

        private void btnPrevious_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        /// <summary>
        /// Computes, per task group, the combined LAeq, task LEX,8h, highest LCPeak and the level
        /// and duration standard uncertainties. It then combines the tasks into an overall LEX,8h
        /// and two expanded uncertainties, and fills the task table, both charts, the summary text
        /// boxes and the ReportData fields. For any strategy other than Task it only hides the task
        /// box.
        /// </summary>
        private async void SetupGroupsTableAndGraphsTasks()
        {
            if (spi.Strategy != MethodSelectionPage.MeasurementStrategies.Task)
            {
                gbTaskLEX8h.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Row heights are set before the await, while the row collections filled in
            // Page_Loaded are complete.
            AdaptMeasurementAndMarkersGrid();

            double overallLEX8h = 0.0;
            double highestLCPeak = 0.0;
            double combinedStandardUncertainty = 0.0;
            double combinedStandardUncertaintyDuration = 0.0;

            // The calculation runs off the UI thread; taskInfoOC, which is bound to gvTaskLEX8h, is
            // cleared and filled through the dispatcher. The charts and text boxes are filled only
            // after the await returns to the UI thread.
            await Task.Run(() =>
            {
                // Dispatcher.Invoke runs the action on the UI thread and waits for it, so each
                // clear and each add has happened before the background code reads taskInfoOC
                // again.
                Dispatcher.Invoke(() => taskInfoOC.Clear());
                List<Tuple<Single, float>> leqsWithDurations = new List<Tuple<Single, float>>();
                List<GoldfishMeasurement> measurementsInGroup = new List<GoldfishMeasurement>();
                List<MarkerAndMeasurement> markersInGroup = new List<MarkerAndMeasurement>();

                foreach (var group in spi.ChosenMeasurements)
                {
                    var avgDuration = group.Durations.Average();
                    leqsWithDurations.Clear();
                    // A measurement takes part only if it has both an LAeq and an LCPeak value; a
                    // marker takes part only if both its levels are non-zero.
                    measurementsInGroup = group.Measurements.Where(x => x.GetValue("LAeq") != null && x.GetValue("LCPeak") != null).ToList();
                    markersInGroup = group.Markers.Where(x => x.LAeq != 0 && x.LCPeak != 0).ToList();
                    var measurementCount = measurementsInGroup.Count + markersInGroup.Count;
                    if (measurementCount < 1)
                    {
                        return;
                    }

                    foreach (var meas in measurementsInGroup)
                    {
                        // Each pair is a level in dB and its duration in seconds; measurements and
                        // markers are pooled into one list for the task.
                        leqsWithDurations.Add(Tuple.Create(meas.LAeq, (float)meas.Duration.TotalSeconds));
                    }
                    foreach (var mk in markersInGroup)
                    {
                        leqsWithDurations.Add(Tuple.Create((float)mk.LAeq, (float)mk.Marker.Duration.TotalSeconds));
                    }

                    // The group's average duration in hours is converted to whole seconds for the
                    // LEX computation; for example, 2.5 h gives 9000 s.
                    var overallLaeq = Converter.CombineLeq(leqsWithDurations);
                    var lexTaskDuration = CalcHelper.GetLexFromLeq(overallLaeq, (int)(avgDuration * 3600.0), Integrator.ISO_LAEQ);
                    var lcpeak = 0.0;

                    // The task peak and the overall peak are taken over all measurements of the
                    // group, while markers count only if they passed the filter above.
                    foreach (var meas in group.Measurements)
                    {
                        if (meas.LCPeak > highestLCPeak)
                        {
                            highestLCPeak = meas.LCPeak;
                        }
                        if (meas.LCPeak > lcpeak)
                        {
                            lcpeak = meas.LCPeak;
                        }
                    }

                    foreach (var marker in markersInGroup)
                    {
                        if (marker.LCPeak > highestLCPeak)
                        {
                            highestLCPeak = marker.LCPeak;
                        }
                        if (marker.LCPeak > lcpeak)
                        {
                            lcpeak = marker.LCPeak;
                        }
                    }

                    double averageLAeq = 0;
                    // Plain mean of the pooled dB values, used as the centre for the spread below.
                    averageLAeq = (measurementsInGroup.Sum(x => x.LAeq) + markersInGroup.Sum(x => x.LAeq)) / measurementCount;
                    double standardUncertainty = 0;
                    // Standard uncertainty of the task's mean LAeq, taken over measurements and
                    // markers together. Example: LAeq 84, 86 and 88 dB give a mean of 86, squared
                    // deviations 4 + 0 + 4 = 8, and sqrt(8 / (3 × 2)) ≈ 1.15 dB. The averaging on
                    // line 217 is arithmetic, in dB, not energetic. A single
                    // measurement or marker has no spread and gives 0.
                    standardUncertainty = Math.Sqrt((1.0f / (measurementCount * Math.Max(1, measurementCount - 1))) * (measurementsInGroup.Sum(x => Math.Pow(x.LAeq - averageLAeq, 2)) + markersInGroup.Sum(x => Math.Pow(x.LAeq - averageLAeq, 2)))); ;
                    double standardUncertaintyDuration = 0;
                    var durationCount = group.Durations.Count;
                    // With a single duration there is no spread, so the duration uncertainty stays
                    // 0. Example: 2, 3 and 4 h average 3, with squared deviations 1 + 0 + 1 = 2,
                    // giving sqrt(2 / (3 × 2)) ≈ 0.58 h.
                    if (durationCount > 1)
                    {
                        standardUncertaintyDuration = Math.Sqrt((1.0f / (durationCount * (durationCount - 1))) * group.Durations.Sum(x => Math.Pow(x - avgDuration, 2)));
                    }
                    // The sensitivity coefficients are passed as 0 here and overwritten after all
                    // tasks are known, because they depend on the overall LEX,8h.
                    var sensitivityCoefficient = 0;
                    var instrumentUncertainty = ISO9612ResultsHelper.getInstrumentUncertaintyFromMeasurements(measurementsInGroup, dataManager);
                    // Peak, LAeq and LEX,8h are rounded to one decimal for display, while the
                    // uncertainties are kept unrounded for the combination below.
                    Dispatcher.Invoke(() => taskInfoOC.Add(new TaskInfo(group.GroupName, Math.Round(lcpeak, 1), Math.Round(overallLaeq, 1), Math.Round(lexTaskDuration, 1), standardUncertainty, 0, standardUncertaintyDuration, sensitivityCoefficient, avgDuration, instrumentUncertainty)));
                }
                // Energetic sum of the task LEX,8h values. Example: two tasks at 80 dB give 10 ×
                // log10(2 × 10^8) ≈ 83.0 dB.
                overallLEX8h = 10.0 * Math.Log10(taskInfoOC.Sum(x => Math.Pow(10.0, 0.1f * x.LEX8h)));
                foreach (var item in taskInfoOC)
                {
                    // TaskDuration is in hours, so it is divided by 8 for the 8-hour day. Example:
                    // a 4 h task with LAeq 85 dB against an overall 83 dB gives 0.5 × 10^0.2 ≈
                    // 0.79, and then 4.34 × 0.79 / 4 ≈ 0.86 for the duration coefficient.
                    item.SensitivityCoefficient = (item.TaskDuration / 8) * Math.Pow(10.0, 0.1 * (item.LAeq - overallLEX8h));
                    item.SensitivityCoefficientDuration = 4.34 * (item.SensitivityCoefficient / item.TaskDuration);
                }

                // The largest instrument uncertainty of any task is applied to every task,
                // together with a fixed 1 dB term held in distance.
                var instrumentation = taskInfoOC.Max(x => x.InstrumentUncertainty);
                var distance = 1;
                // Each task adds c² × (u² + u_instr² + 1²), and the root of the sum is scaled by
                // 1.65. Example: one task with c 1, u 1.15 and instrument 0.7 gives sqrt(1.32 +
                // 0.49 + 1) ≈ 1.68, which becomes ≈ 2.77 dB.
                combinedStandardUncertainty = 1.65 * Math.Sqrt(taskInfoOC.Sum(x => (Math.Pow(x.SensitivityCoefficient, 2) * (Math.Pow(x.StandardUncertainty, 2) + Math.Pow(instrumentation, 2) + Math.Pow(distance, 2)))));
                // Same sum as above, plus each task's (duration coefficient × duration
                // uncertainty)², so this value is never below the level-only result.
                combinedStandardUncertaintyDuration = 1.65 * Math.Sqrt(taskInfoOC.Sum(x => (Math.Pow(x.SensitivityCoefficient, 2) * (Math.Pow(x.StandardUncertainty, 2) + Math.Pow(instrumentation, 2) + Math.Pow(distance, 2)))) +
                                     taskInfoOC.Sum(y => Math.Pow(y.SensitivityCoefficientDuration * y.StandardUncertaintyDuration, 2)));

                var valueData = new List<ReportTableDataItem>();
                foreach (var taskInfo in taskInfoOC)
                {
                    valueData.Add(new ReportTableDataItem(taskInfo.HighestLCPeak, taskInfo.LAeq, taskInfo.LEX8h, taskInfo.TaskName, taskInfo.InstrumentUncertainty, taskInfo.TaskDuration));
                }
                // The task table for the report is written here, on the background thread, while
                // the overall figures and chart points are written after the await.
                ReportData.tasksValueData = valueData.ToArray();
            });

            // From here on the code runs on the UI thread again, after the calculation has
            // finished, so taskInfoOC is complete when the charts read it.
            GroupChart.Series.Clear();
            List<CategoricalDataPoint> lex8hDataPoints = new List<CategoricalDataPoint>();
            List<CategoricalDataPoint> lcPeakDataPoints = new List<CategoricalDataPoint>();
            BarSeries series = new BarSeries();
            series.PaletteMode = SeriesPaletteMode.Cycle;

            // One bar per task, in task table order; the same point objects are also kept for the
            // report charts.
            foreach (TaskInfo info in taskInfoOC)
            {
                CategoricalDataPoint point = new CategoricalDataPoint();
                point.Category = info.TaskName;
                point.Value = info.LEX8h;
                series.DataPoints.Add(point);
                lex8hDataPoints.Add(point);
            }
            // A single-entry palette with Cycle mode gives every LEX,8h bar the same colour; the
            // LCPeak chart below does the same in a different colour.
            var red = new Telerik.Windows.Controls.ChartView.ChartPalette();
            red.GlobalEntries.Add(new PaletteEntry(new SolidColorBrush(Colors.RoyalBlue)));
            GroupChart.Palette = red;

            GroupChart.Series.Add(series);

            GroupChartLCPeak.Series.Clear();
            BarSeries seriesLCPeak = new BarSeries();
            seriesLCPeak.PaletteMode = SeriesPaletteMode.Cycle;
            foreach (TaskInfo info in taskInfoOC)
            {
                CategoricalDataPoint point = new CategoricalDataPoint();
                point.Category = info.TaskName;
                point.Value = (double)info.HighestLCPeak;
                seriesLCPeak.DataPoints.Add(point);
                lcPeakDataPoints.Add(point);
            }
            var red2 = new Telerik.Windows.Controls.ChartView.ChartPalette();
            red2.GlobalEntries.Add(new PaletteEntry(new SolidColorBrush(Colors.Firebrick)));
            GroupChartLCPeak.Palette = red2;
            GroupChartLCPeak.Series.Add(seriesLCPeak);

            // Display and report both use the one-decimal values, so the page and the report show
            // the same numbers.
            txtOverallLEX8h.Text = Math.Round(overallLEX8h, 1).ToString();
            txtOverallLCPeak.Text = Math.Round(highestLCPeak, 1).ToString();
            txtOverallUncertainty.Text = Math.Round(combinedStandardUncertainty, 1).ToString();
            txtOverallUncertaintyDuration.Text = Math.Round(combinedStandardUncertaintyDuration, 1).ToString();

            ReportData.overallLEX8h = Math.Round(overallLEX8h, 1);
            ReportData.overallLCPeak = Math.Round(highestLCPeak, 1);
            ReportData.combinedStandardUncertainty = Math.Round(combinedStandardUncertainty, 1);
            ReportData.combinedStandardUncertaintyDuration = Math.Round(combinedStandardUncertaintyDuration, 1);
            ReportData.lex8hDataPoints = lex8hDataPoints.ToArray();
            ReportData.lcpeakDataPoints = lcPeakDataPoints.ToArray();
        }

        /// <summary>
        /// Splits the height of the measurement and marker grids in proportion to their row counts.
        /// Example: 3 measurement rows and 1 marker gives 75* and 25*. If a grid is already
        /// rendered taller than its row, that row is fixed to the grid's pixel height instead.
        /// </summary>
        private void AdaptMeasurementAndMarkersGrid()
        {
            double percentageOfMeasurementRowsInTotal = (100f * chosenMeasurementsFromGroups.Count) / (chosenMarkers.Count + chosenMeasurementsFromGroups.Count);
            double percentageOfMarkerRowsInTotal = (100f * chosenMarkers.Count) / (chosenMarkers.Count + chosenMeasurementsFromGroups.Count);
            AdaptableMGrid.RowDefinitions[0].Height = new System.Windows.GridLength(percentageOfMeasurementRowsInTotal, System.Windows.GridUnitType.Star);
            AdaptableMGrid.RowDefinitions[1].Height = new System.Windows.GridLength(percentageOfMarkerRowsInTotal, System.Windows.GridUnitType.Star);

            // Each check also requires rows in that grid, so an empty grid never claims a fixed
            // height.
            if (gvMarkers.ActualHeight > AdaptableMGrid.RowDefinitions[1].ActualHeight && chosenMarkers.Count > 0)
            {
                AdaptableMGrid.RowDefinitions[1].Height = new System.Windows.GridLength(gvMarkers.ActualHeight);
            }
            if (gvBasic.ActualHeight > AdaptableMGrid.RowDefinitions[0].ActualHeight && chosenMeasurementsFromGroups.Count > 0)
            {
                AdaptableMGrid.RowDefinitions[0].Height = new System.Windows.GridLength(gvBasic.ActualHeight);
            }
        }

        /// <summary>
        /// Fills the ReportData fields for the measurement and marker tables, the instrument list,
        /// the task names and the first task's name and duration. It then builds the TasksReport
        /// with its two grouping sub-reports. It reads spi.ChosenMeasurements[0], so at least one
        /// chosen group must exist.
        /// </summary>
        private void PrepareTasksReport()
        {
            ReportData.chosenStrategy = SolvoZo.AnalysisModules.ISO9612Module.Languages.Language.TaskBasedStrategyResultsReport;
            var valueData = new List<ReportTableDataItem>();
            var valueDataMarkers = new List<ReportTableDataItem>();
            var instrumentsUsed = new List<InstrumentDetailsTableItem>();
            var instrumentsUsedStrings = new List<String>();
            var taskNames = "";
            var first = true;
            // Task names are joined with ", " and closed with a full stop; for example, groups A
            // and B give "A, B.".
            foreach (var group in spi.ChosenMeasurements)
            {
                if (first)
                    {
                    taskNames += group.GroupName;
                    first = false;
                    }
                else taskNames = taskNames + ", " + group.GroupName;
                foreach (var meas in group.Measurements)
                {
                    valueData.Add(new ReportTableDataItem(meas.Name, meas.LCPeak, meas.LAeq, meas.Duration,
                        group.GroupName + " : " + System.TimeSpan.FromHours(group.Durations.Average()).ToString(@"hh\:mm\:ss") + " "));
                    // Instruments are listed once per distinct instrument string, whether they
                    // come from a measurement or from a marker's measurement.
                    if (!instrumentsUsedStrings.Contains(meas.Instrument))
                    {
                        instrumentsUsedStrings.Add(meas.Instrument);
                        instrumentsUsed.Add(new InstrumentDetailsTableItem(meas.Instrument, dataManager.GetInstrumentTypeString(meas)));
                    }
                    
                }
                foreach (var mk in group.Markers)
                {
                    valueDataMarkers.Add(new ReportTableDataItem(mk.Marker.Name, mk.LCPeak, mk.LAeq, mk.Marker.Duration,
                        group.GroupName + " : " + System.TimeSpan.FromHours(group.Durations.Average()).ToString(@"hh\:mm\:ss") + " "));
                    if (!instrumentsUsedStrings.Contains(mk.Measurement.Instrument))
                    {
                        instrumentsUsedStrings.Add(mk.Measurement.Instrument);
                        instrumentsUsed.Add(new InstrumentDetailsTableItem(mk.Measurement.Instrument, dataManager.GetInstrumentTypeString(mk.Measurement)));
                    }
                }
            }
            taskNames += ".";
            ReportData.taskNames = taskNames;
            ReportData.valueDataMeasurements = valueData.ToArray();
            ReportData.valueDataMarkers = valueDataMarkers.ToArray();
            ReportData.instrumentDetails = instrumentsUsed.ToArray();
            ReportData.name = spi.ChosenMeasurements[0].GroupName;
            // The report's single name and duration come from the first chosen group only, with
            // the duration in hours rounded to one decimal.
            ReportData.duration = Math.Round(spi.ChosenMeasurements[0].Durations.Average(),1);
            tasksReport = new TasksReport();
            var subR = new InstanceReportSource();
            // Each sub-report gets its own document instance in an InstanceReportSource, so the
            // grouping layouts are built fresh for every report.
            subR.ReportDocument = new SubReportGrouping();
            tasksReport.subReport1.ReportSource = subR;
            var subR2 = new InstanceReportSource();
            subR2.ReportDocument = new SubReportGroupingMarkers();
            tasksReport.subReport2.ReportSource = subR2;
            // Without markers, the marker sub-report and its header are hidden so the report shows
            // no empty marker section.
            if (chosenMarkers.Count == 0)
            {
                tasksReport.subReport2.Visible = false;
                tasksReport.txtMarkersHeader.Visible = false;
            }
        }

        /// <summary>
        /// Each export handler passes one grid, or the grid that holds a chart, to ExportHelper;
        /// the chart handlers pass the containers gridLaeq and gridLCPeak rather than the charts
        /// themselves.
        /// </summary>
        private void gvBasicExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(gvBasic);
        }
        private void gvMarkersExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(gvMarkers);
        }

        private void gvTaskLEX8hExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(gvTaskLEX8h);
        }

        private void GroupChartExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph(gridLaeq);
        }
        private void GroupChartLCPeakExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph(gridLCPeak);
        }

        /// <summary>
        /// Applies the instrument option to the prepared report, then shows it either alone or in a
        /// report book behind a cover page. The page break and footer settings are written into the
        /// shared tasksReport instance, so they stay set for later displays.
        /// </summary>
        private void btnReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (showInstrumentsOnReport)
            {
                tasksReport.detail.PageBreak = PageBreak.After;
                tasksReport.reportFooterSection1.Visible = true;
            }
            if (!showInstrumentsOnReport)
            {
                tasksReport.detail.PageBreak = PageBreak.None;
                tasksReport.reportFooterSection1.Visible = false;
            }
            if (cps.SelectedLayout != 0)
            {
                // The layout number selects the cover page file, for example layout 2 loads
                // "BasicCoverPage2.trdx" from the reports folder.
                Report coverPage = ReportGenerator.LoadReportFromFile(ReportGenerator.REPORTS_DIR + "BasicCoverPage" + cps.SelectedLayout.ToString() + ".trdx");
                var typeTitle = Languages.Language.TaskBasedStrategyResultsReport;
                var measurementsTitle = Languages.Language.TaskDescription;

                // Parameters are matched by name, and any parameter whose name is not listed below
                // keeps the value it was loaded with.
                foreach (Telerik.Reporting.ReportParameter item in coverPage.ReportParameters)
                {
                    switch (item.Name)
                    {
                        case "HeaderText":
                            // The text parameters go through ProcessCoverPageText with the report
                            // and both titles, while the image parameters are passed on as they
                            // are.
                            item.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Header, tasksReport, typeTitle, measurementsTitle);
                            break;
                        case "FooterText":
                            item.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Footer, tasksReport, typeTitle, measurementsTitle);
                            break;
                        case "TitleText":
                            item.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Title, tasksReport, typeTitle, measurementsTitle);
                            break;
                        case "SubTitleText":
                            item.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.SubTitle, tasksReport, typeTitle, measurementsTitle);
                            break;
                        case "DescriptionText":
                            item.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Description, tasksReport, typeTitle, measurementsTitle);
                            break;
                        case "MainImage":
                            item.Value = cps.Main;
                            break;
                        case "Logo1Image":
                            item.Value = cps.Logo1;
                            break;
                        case "Logo2Image":
                            item.Value = cps.Logo2;
                            break;
                    }
                }

                ReportBook report = new ReportBook();
                report.DocumentName = tasksReport.DocumentName;
                // The cover page is added first, so it comes before the results in the combined
                // document, which takes the results report's document name.
                report.ReportSources.Add(new InstanceReportSource { ReportDocument = coverPage });
                report.ReportSources.Add(new InstanceReportSource { ReportDocument = tasksReport });

                ReportHelper.Display(report);
            }
            else
            {
                ReportHelper.Display(tasksReport);
            }
        }

        private void cbShowInstruments_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only stores the choice; it takes effect the next time the report button is pressed.
            showInstrumentsOnReport = (sender as System.Windows.Controls.CheckBox).IsChecked.Value;
        }

        /// <summary>
        /// Holds one task group's results: LAeq, highest LCPeak and LEX,8h in dB, the standard
        /// uncertainties, the sensitivity coefficients, the task duration in hours and the
        /// instrument uncertainty. Both sensitivity coefficients are created as 0 and set once the
        /// overall LEX,8h is known.
        /// </summary>
        public class TaskInfo
        {
            public string TaskName { get; set; }
            public double LAeq { get; set; }
            public double HighestLCPeak { get; set; }
            public double LEX8h { get; set; }
            public double StandardUncertainty { get; set; }
            public double SensitivityCoefficient { get; set; }
            public double StandardUncertaintyDuration { get; set; }
            public double SensitivityCoefficientDuration { get; set; }
            public double TaskDuration { get; set; }
            public double InstrumentUncertainty { get; set; }

            public TaskInfo(string task, double lcpeak, double LAeq, double LEX8h, double uncertainty, double sensitivity, double uncertaintyDuration, double sensitivityDuration, double duration, double instrumentUncertainty)
            {
                TaskName = task;
                this.LAeq = LAeq;
                HighestLCPeak = lcpeak;
                this.LEX8h = LEX8h;
                StandardUncertainty = uncertainty;
                SensitivityCoefficient = sensitivity;
                StandardUncertaintyDuration = uncertaintyDuration;
                SensitivityCoefficientDuration = sensitivityDuration;
                TaskDuration = duration;
                InstrumentUncertainty = instrumentUncertainty;
            }
        }

        private void btnCoverPage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A new settings object is created on every click, so choices from an earlier dialog
            // are discarded. The modal dialog edits this instance, which btnReport_Click reads.
            cps = new CoverPageSettings();
            ConfigureCoverPage cpsWindow = new ConfigureCoverPage(false) { Settings = cps };
            cpsWindow.ShowDialog();
        }
    }
}
