/*
 * Shows the results page of a job-based or full-day noise evaluation in the wizard. On load it
 * flattens the chosen groups' measurements and markers into two grouped grids. It then computes
 * the overall LEX,8h, the highest LCPeak and the uncertainty terms for the first chosen group, and
 * builds a FullDayOrJobReport that the Report button shows, with a cover page in front when a
 * layout is chosen. Page_Loaded fixes the order of these steps. The overall values come from an
 * async void method that is not awaited, so they reach the text blocks and the static ReportData
 * fields only when the background task finishes. By then PrepareReportData has already run and the
 * busy adorner has been removed.
 */
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SolvoZo.Goldfish.Data;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Betta.GUI;
using System.Windows.Controls;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Betta.Data;
using System.Threading.Tasks;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Betta.Report;
using System.IO;
using Telerik.Reporting.Processing;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    public partial class JobOrFullDayResultsPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Host wizard; its frame is used to navigate back to the previous page.
        /// </summary>
        WizardControl wizard;
        ObservableCollection<GoldfishMeasurement> measurements;
        /// <summary>
        /// Shared wizard state: holds the chosen strategy and groups and the flag that blocks
        /// navigation while loading.
        /// </summary>
        private WizardControl.SharedPageInformation spi;
        /// <summary>
        /// One row per measurement of every chosen group, bound to gvBasic and grouped by its
        /// formatted group info.
        /// </summary>
        private ObservableCollection<MeasurementAndGroup> chosenMeasurementsFromGroups;
        /// <summary>
        /// Markers of every chosen group, bound to gvMarkers and grouped by the header set in
        /// Page_Loaded.
        /// </summary>
        private ObservableCollection<MarkerAndMeasurement> chosenMarkers;
        private DataManager dataManager;
        private List<GoldfishMeasurement> fullList;
        /// <summary>
        /// Created by PrepareJobOrFullDayReport during Page_Loaded and reused on every Report
        /// click, which changes its sections in place before showing it.
        /// </summary>
        private FullDayOrJobReport report;
        BusyAdorner busyAdorner;
        /// <summary>
        /// Cover page choices; btnCoverPage_Click replaces this object, and btnReport_Click adds a
        /// cover page only when SelectedLayout is not 0.
        /// </summary>
        CoverPageSettings cps;
        /// <summary>
        /// Mirrors the Show Instruments check box; btnReport_Click reads it to switch the report's
        /// footer section and the page break after the detail section.
        /// </summary>
        private bool showInstrumentsOnReport;

        /// <summary>
        /// Localizes the fixed labels, keeps the shared state and data manager, and sets grouping
        /// on both grids; the grids get their rows only in Page_Loaded.
        /// </summary>
        public JobOrFullDayResultsPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            this.InitializeComponent();
            this.btnPrevious.Content = Squid.Languages.Language.Previous;
            this.btnReport.Content = Squid.Languages.Language.Report;
            this.gvdcMeasurement.Header = Squid.Languages.Language.Measurement;
            this.gvdcMarkerMeasurement.Header = Squid.Languages.Language.Measurement;
            this.gvdcMarkerName.Header = Squid.Languages.Language.Name;
            this.txtOverallValues.Text = Goldfish.Languages.Language.Overall;
            this.txtExpandedUncertainty.Text = Languages.Language.ExpandedUncertainty + " (dB)";
            this.txtHighestLCPeak.Text = Goldfish.Languages.Language.HighestLCPeak + " (dB)";
            this.txtIntrumentUncertainty.Text = Languages.Language.InstrumentUncertainty + " (dB)";
            this.txtUncertaintyContribution.Text = Languages.Language.SamplingUncertainty + " (dB)";
            this.txtReportOptions.Text = Squid.Languages.Language.ReportOptions;
            this.cbShowInstruments.Content = Squid.Languages.Language.ShowInstruments;
            this.btnCoverPage.Content = Goldfish.Languages.Language.ConfigureCoverPage;
            this.wizard = wizard;
            this.spi = spi;

            // The ObservableCollection constructor copies the items, so later changes to the
            // caller's list are not seen here.
            measurements = new ObservableCollection<GoldfishMeasurement>(list);

            fullList = new List<GoldfishMeasurement>();
            fullList.AddRange(measurements);

            chosenMeasurementsFromGroups = new ObservableCollection<MeasurementAndGroup>();
            chosenMarkers = new ObservableCollection<MarkerAndMeasurement>();
            // Groups the measurement grid by group name and average duration in ascending order,
            // so each chosen group gets its own expandable block.
            GroupDescriptor gdm = new GroupDescriptor { Member = nameof(MeasurementAndGroup.FormattedGroupInfo), SortDirection = System.ComponentModel.ListSortDirection.Ascending };
            this.gvBasic.GroupDescriptors.Add(gdm);

            GroupDescriptor gdGridMarkers = new GroupDescriptor { Member = nameof(MarkerAndMeasurement.FormattedGroupHeader), SortDirection = System.ComponentModel.ListSortDirection.Ascending };
            this.gvMarkers.GroupDescriptors.Add(gdGridMarkers);

            this.dataManager = dataManager;
            // Makes the localized export text available to resource lookups under the key
            // ExportString.
            this.Resources.Add("ExportString", SolvoZo.Squid.Languages.Language.Export);
            cps = new CoverPageSettings();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Blocks wizard navigation while the grids and results are built; it is released at
            // the end of this handler.
            spi.isPreventingNavigation = true;
                                      
            // Loaded can fire again when the page is shown again, so both row lists are cleared
            // before refilling to avoid duplicate rows.
            this.chosenMeasurementsFromGroups.Clear();
            // With any other strategy the title is left unchanged.
            switch (spi.Strategy)
            {
                case MethodSelectionPage.MeasurementStrategies.Job:
                    Title = Languages.Language.JobBasedResults;
                    break;
                case MethodSelectionPage.MeasurementStrategies.FullDay:
                    Title = Languages.Language.FullDayResults;
                    break;
            }

            busyAdorner = ISO9612ResultsHelper.ShowBusyAdorner(this.MainGrid, this.MainGrid, busyAdorner);

            foreach (Group group in spi.ChosenMeasurements)
            {
                foreach (GoldfishMeasurement m in group.Measurements)
                {
                    // Group durations are averaged as hours; Enumerable.Average throws on an empty
                    // sequence, so every chosen group needs at least one duration.
                    chosenMeasurementsFromGroups.Add(new MeasurementAndGroup(m, group.GroupName, group.Durations.Average()));
                }
            }

            this.chosenMarkers.Clear();

            foreach (Group group in spi.ChosenMeasurements)
            {
                foreach (MarkerAndMeasurement marker in group.Markers)
                {
                    // The average hours become a clock string, so a group named Press with 7.5 h
                    // gives the header "Press : 07:30:00 ".
                    string formattedGroupInfo = string.Format("{0} : {1} ", group.GroupName, TimeSpan.FromHours(group.Durations.Average()).ToString(@"hh\:mm\:ss"));
                    marker.FormattedGroupHeader = formattedGroupInfo;
                    // Fills the marker's LAeq and LCPeak from its measurement; the calculations
                    // drop markers whose values stay 0, so this must run before them.
                    ISO9612ResultsHelper.SetLAeqAndLCPeakOfMarkerFromMarkerAndMeasurement(marker, dataManager);
                    chosenMarkers.Add(marker);
                }
            }

            this.gvBasic.ItemsSource = chosenMeasurementsFromGroups;
            // Groups are expanded after the source is set so every row is visible at once.
            gvBasic.ExpandAllGroups();
            this.gvMarkers.ItemsSource = chosenMarkers;
            this.gvMarkers.ExpandAllGroups();

            // Each of these two methods returns at once unless the strategy matches, so at most
            // one of them computes the overall values.
            SetupGroupsTableAndGraphsFullDay();
            SetupGroupsTableAndGraphsJobs();
            PrepareReportData();

            ISO9612ResultsHelper.RemoveBusyAdorner(this.MainGrid, busyAdorner);

            spi.isPreventingNavigation = false;     
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        /// <summary>
        /// Splits the two grid rows in proportion to their item counts: 3 measurements and 1 marker
        /// give 75* and 25*. A grid whose measured height exceeds its row then gets a fixed pixel
        /// row of that height. ActualHeight comes from the last layout pass, not from the rows just
        /// bound.
        /// </summary>
        private void AdaptMeasurementAndMarkersGrid()
        {
            double RowHeightGroups = 100f * (chosenMeasurementsFromGroups.Count) / (chosenMarkers.Count + chosenMeasurementsFromGroups.Count);
            double RowHeightMarkers = 100f * (chosenMarkers.Count) / (chosenMarkers.Count + chosenMeasurementsFromGroups.Count);

            AdaptableMGrid.RowDefinitions[0].Height = new System.Windows.GridLength(RowHeightGroups, System.Windows.GridUnitType.Star);
            AdaptableMGrid.RowDefinitions[1].Height = new System.Windows.GridLength(RowHeightMarkers, System.Windows.GridUnitType.Star);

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
        /// Computes the full-day overall values from the first chosen group only. The work runs on
        /// a pool thread into local variables; after the await it continues on the UI thread, where
        /// it writes the text blocks and ReportData.
        /// </summary>
        private async void SetupGroupsTableAndGraphsFullDay()
        {
            if (spi.Strategy != MethodSelectionPage.MeasurementStrategies.FullDay)
            {
                return;
            }
            AdaptMeasurementAndMarkersGrid();

            double overallLEX8h = 0;
            double highestLCPeak = 0;
            double combinedStandardUncertainty = 0;
            double instrumentation = 0;
            double uncertaintyContribution = 0;

            await Task.Run(() =>
            {
                List<Tuple<float, float>> lList = new List<Tuple<float, float>>();
                List<GoldfishMeasurement> measurements = new List<GoldfishMeasurement>();
                List<MarkerAndMeasurement> markers = new List<MarkerAndMeasurement>();
                Group group = spi.ChosenMeasurements[0];
                double duration = group.Durations.Average();
                // Keeps only measurements that have both an LAeq and an LCPeak value, so they can
                // take part in the level and spread calculations.
                measurements = group.Measurements.Where(x => x.GetValue("LAeq") != null && x.GetValue("LCPeak") != null).ToList();
                markers = group.Markers.Where(x => x.LAeq != 0 && x.LCPeak != 0).ToList();
                // Exits only the lambda; every result then stays 0, and 0 is shown and stored in
                // ReportData.
                if (measurements.Count + markers.Count < 1)
                {
                    return;
                }
                ///LEX 8h

                foreach (GoldfishMeasurement m in measurements)
                {
                    // Each entry pairs a level with its duration in seconds; a 2 h measurement at
                    // 85 dB adds (85, 7200).
                    lList.Add(Tuple.Create(m.LAeq, (float)m.Duration.TotalSeconds));
                }
                foreach (MarkerAndMeasurement marker in markers)
                {
                    lList.Add(Tuple.Create((float)marker.LAeq, (float)marker.Marker.Duration.TotalSeconds));
                }

                // All measurement and marker pairs are combined into one Leq for the day.
                double LeqDayTime = Converter.CombineLeq(lList);
                // The combined Leq is normalised over the average group duration in hours
                // converted to whole seconds, so 7.5 h becomes 27000 s.
                overallLEX8h = CalcHelper.GetLexFromLeq((float)LeqDayTime, (int)(duration * 3600), Integrator.ISO_LAEQ);

                ///highest LC Peak

                foreach (GoldfishMeasurement measurement in group.Measurements)
                {
                    // Peaks are taken from every measurement of the group, including ones dropped
                    // by the filter above, but only from the filtered markers. Starting from 0
                    // means a result of 0 when no peak is positive.
                    if (measurement.LCPeak > highestLCPeak)
                    {
                        highestLCPeak = measurement.LCPeak;
                    }
                }
                foreach (MarkerAndMeasurement marker in markers)
                {
                    if (marker.LCPeak > highestLCPeak)
                    {
                        highestLCPeak = marker.LCPeak;
                    }
                }

                /// combined standard Uncertainty

                double LBarAeq = 0;
                // Arithmetic mean of the levels in dB; the early return above ensures the divisor
                // is at least 1. For 84, 86 and 88 the mean is 86.
                LBarAeq = (measurements.Sum(x => x.LAeq) + markers.Sum(x => x.LAeq)) / (measurements.Count + markers.Count);
                double LBarAeqStandardDeviation = 0;

                // Sample standard deviation with n - 1 in the denominator. A single measurement or
                // marker has no spread and gives 0. For the values 84, 86 and 88 around 86
                // this gives sqrt((4 + 0 + 4) / 2) = 2 dB.
                LBarAeqStandardDeviation = Math.Sqrt((1.0f / Math.Max(1, (measurements.Count + markers.Count) - 1)) * (measurements.Sum((x) => Math.Pow(x.LAeq - LBarAeq, 2.0)) + markers.Sum((x) => Math.Pow(x.LAeq - LBarAeq, 2.0))));
                // The sampling contribution is derived by the helper from the sample count and the
                // standard deviation.
                uncertaintyContribution = ISO9612ResultsHelper.GetUncertaintyFromNandU1(measurements.Count + markers.Count, LBarAeqStandardDeviation);
                // Instrument uncertainty comes only from the filtered measurements; markers do not
                // affect it.
                instrumentation = ISO9612ResultsHelper.getInstrumentUncertaintyFromMeasurements(measurements, dataManager);
                double timingUncertainty = 1;

                // The three terms are added in quadrature and scaled by 1.65. With 1.2, 0.7 and 1
                // this gives sqrt(1.44 + 0.49 + 1) = 1.712, times 1.65 = 2.82, shown as 2.8.
                combinedStandardUncertainty = 1.65 * Math.Sqrt(Math.Pow(uncertaintyContribution, 2.0) + Math.Pow(instrumentation, 2.0) + Math.Pow(timingUncertainty, 2.0));
            }
            );
            // The sampling contribution is rounded to two decimals and all other values to one,
            // both on screen and in ReportData.
            this.txtOverallLEX8h.Text = Math.Round(overallLEX8h, 1).ToString();
            this.txtOverallLCPeak.Text = Math.Round(highestLCPeak, 1).ToString();
            this.txtOverallUncertainty.Text = Math.Round(combinedStandardUncertainty, 1).ToString();
            this.txtOverallInstrument.Text = Math.Round(instrumentation, 1).ToString();
            this.txtOverallContribution.Text = Math.Round(uncertaintyContribution, 2).ToString();

            // The same rounded values go into the static ReportData fields, so screen and report
            // figures agree.
            ReportData.overallLEX8h = Math.Round(overallLEX8h, 1);
            ReportData.overallLCPeak = Math.Round(highestLCPeak, 1);
            ReportData.combinedStandardUncertainty = Math.Round(combinedStandardUncertainty, 1);
            ReportData.instrumentUncertainty = Math.Round(instrumentation, 1);
            ReportData.uncertaintyContribution = Math.Round(uncertaintyContribution, 2);
        }

        /// <summary>
        /// Job-based counterpart of SetupGroupsTableAndGraphsFullDay with the same steps and
        /// formulas. Only the strategy check differs, so a change to one calculation must be made
        /// in both.
        /// </summary>
        private async void SetupGroupsTableAndGraphsJobs()
        {
            if (spi.Strategy != MethodSelectionPage.MeasurementStrategies.Job)
            {
                return;
            }
            AdaptMeasurementAndMarkersGrid();
            double overallLEX8h = 0;
            double highestLCPeak = 0;
            double combinedStandardUncertainty = 0;
            double instrumentation = 0;
            double uncertaintyContribution = 0;

            await Task.Run(() =>
            {
                List<Tuple<float, float>> lList = new List<Tuple<float, float>>();
                List<GoldfishMeasurement> measurements = new List<GoldfishMeasurement>();
                List<MarkerAndMeasurement> markers = new List<MarkerAndMeasurement>();
                Group group = spi.ChosenMeasurements[0];
                double duration = group.Durations.Average();
                // Same filter as the full-day path: a measurement needs both LAeq and LCPeak
                // values.
                measurements = group.Measurements.Where(x => x.GetValue("LAeq") != null && x.GetValue("LCPeak") != null).ToList();
                markers = group.Markers.Where(x => x.LAeq != 0 && x.LCPeak != 0).ToList();
                if (measurements.Count + markers.Count < 1)
                {
                    return;
                }
                ///LEX 8h

                foreach (GoldfishMeasurement m in measurements)
                {
                    lList.Add(Tuple.Create(m.LAeq, (float)m.Duration.TotalSeconds));
                }
                foreach (MarkerAndMeasurement marker in markers)
                {
                    lList.Add(Tuple.Create((float)marker.LAeq, (float)marker.Marker.Duration.TotalSeconds));
                }

                double LeqDayTime = Converter.CombineLeq(lList);
                // Normalises the combined Leq to the average group duration, taken as hours and
                // converted to whole seconds.
                overallLEX8h = CalcHelper.GetLexFromLeq((float)LeqDayTime, (int)(duration * 3600), Integrator.ISO_LAEQ);

                ///highest LC Peak

                foreach (GoldfishMeasurement measurement in group.Measurements)
                {
                    // As in the full-day path, peaks cover all measurements but only the filtered
                    // markers.
                    if (measurement.LCPeak > highestLCPeak)
                    {
                        highestLCPeak = measurement.LCPeak;
                    }
                }
                foreach (MarkerAndMeasurement marker in markers)
                {
                    if (marker.LCPeak > highestLCPeak)
                    {
                        highestLCPeak = marker.LCPeak;
                    }
                }

                /// combined standard Uncertainty

                double LBarAeq = 0;
                LBarAeq = (measurements.Sum(x => x.LAeq) + markers.Sum(x => x.LAeq)) / (measurements.Count + markers.Count);
                double LBarAeqStandardDeviation = 0;

                // Sample standard deviation with n - 1, floored at 1, so a single value gives 0.
                LBarAeqStandardDeviation = Math.Sqrt((1.0f / Math.Max(1, (measurements.Count + markers.Count) - 1)) * (measurements.Sum((x) => Math.Pow(x.LAeq - LBarAeq, 2.0)) + markers.Sum((x) => Math.Pow(x.LAeq - LBarAeq, 2.0))));
                uncertaintyContribution = ISO9612ResultsHelper.GetUncertaintyFromNandU1(measurements.Count + markers.Count, LBarAeqStandardDeviation);
                instrumentation = ISO9612ResultsHelper.getInstrumentUncertaintyFromMeasurements(measurements, dataManager);
                double timingUncertainty = 1;

                // Timing uncertainty is fixed at 1 here too before the quadrature sum is scaled by
                // 1.65.
                combinedStandardUncertainty = 1.65 * Math.Sqrt(Math.Pow(uncertaintyContribution, 2.0) + Math.Pow(instrumentation, 2.0) + Math.Pow(timingUncertainty, 2.0));
            }
            );
            this.txtOverallLEX8h.Text = Math.Round(overallLEX8h, 1).ToString();
            this.txtOverallLCPeak.Text = Math.Round(highestLCPeak, 1).ToString();
            this.txtOverallUncertainty.Text = Math.Round(combinedStandardUncertainty, 1).ToString();
            this.txtOverallInstrument.Text = Math.Round(instrumentation, 1).ToString();
            this.txtOverallContribution.Text = Math.Round(uncertaintyContribution, 2).ToString();

            ReportData.overallLEX8h = Math.Round(overallLEX8h, 1);
            ReportData.overallLCPeak = Math.Round(highestLCPeak, 1);
            ReportData.combinedStandardUncertainty = Math.Round(combinedStandardUncertainty, 1);
            ReportData.instrumentUncertainty = Math.Round(instrumentation, 1);
            ReportData.uncertaintyContribution = Math.Round(uncertaintyContribution, 2);
        }

        /// <summary>
        /// Records the localized strategy text for the report and builds the report. For any
        /// strategy other than Job or FullDay, report is never created.
        /// </summary>
        private void PrepareReportData()
        {
            switch (spi.Strategy)
            {
                case MethodSelectionPage.MeasurementStrategies.Job:
                    ReportData.chosenStrategy = Languages.Language.JobBasedStrategyReport;
                    PrepareJobOrFullDayReport();
                    break;
                case MethodSelectionPage.MeasurementStrategies.FullDay:
                    ReportData.chosenStrategy = Languages.Language.FullDayStrategyReport;
                    PrepareJobOrFullDayReport();
                    break;
            }
        }

        /// <summary>
        /// Builds the report tables from the first chosen group without the calculation filter, so
        /// rows with missing values still appear. Instruments are kept once each, in order of first
        /// appearance, compared by their instrument string.
        /// </summary>
        private void PrepareJobOrFullDayReport()
        {
            List<ReportTableDataItem> measurementTableDataItems = new List<ReportTableDataItem>();
            List<ReportTableDataItem> markerTableDataItems = new List<ReportTableDataItem>();
            List<InstrumentDetailsTableItem> instrumentDetailsTableItems = new List<InstrumentDetailsTableItem>();

            List<string> instruments = new List<string>();
            foreach (GoldfishMeasurement m in this.spi.ChosenMeasurements[0].Measurements)
            {
                measurementTableDataItems.Add(new ReportTableDataItem(m.Name, m.LCPeak, m.LAeq, m.Duration));
                // The instruments list only tracks names already seen, so each instrument gets one
                // details row even when many measurements share it.
                if (!instruments.Contains(m.Instrument))
                {
                    instruments.Add(m.Instrument);
                    instrumentDetailsTableItems.Add(new InstrumentDetailsTableItem(m.Instrument, dataManager.GetInstrumentTypeString(m)));
                }
            }
            foreach (MarkerAndMeasurement m in this.spi.ChosenMeasurements[0].Markers)
            {
                markerTableDataItems.Add(new ReportTableDataItem(m.Marker.Name, m.LCPeak, m.LAeq, m.Marker.Duration));
                // Markers count the instrument of their source measurement, so a marker on an
                // already listed instrument adds no new row.
                if (!instruments.Contains(m.Measurement.Instrument))
                {
                    instruments.Add(m.Measurement.Instrument);
                    instrumentDetailsTableItems.Add(new InstrumentDetailsTableItem(m.Measurement.Instrument, dataManager.GetInstrumentTypeString(m.Measurement)));
                }
            }

            ReportData.valueDataMeasurements = measurementTableDataItems.ToArray();
            ReportData.instrumentDetails = instrumentDetailsTableItems.ToArray();
            ReportData.valueDataMarkers = markerTableDataItems.ToArray();
            ReportData.name = spi.ChosenMeasurements[0].GroupName;
            // Average group duration in hours, rounded to one decimal: 7.46 becomes 7.5.
            ReportData.duration = Math.Round(spi.ChosenMeasurements[0].Durations.Average(), 1);

            // A new report replaces any earlier one, so the section toggles below and in
            // btnReport_Click act on this instance.
            report = new FullDayOrJobReport();

            //hide markers table if there are no markers
            if (markerTableDataItems.Count == 0)
            {
                this.report.MarkerTable.Visible = false;
                this.report.txtMarkersHeader.Visible = false;
            }
        }

        private void gvBasicExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(this.gvBasic);
        }

        private void gvMarkersExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(this.gvMarkers);
        }

        /// <summary>
        /// Applies the instrument option to the shared report and then shows it, either alone or
        /// behind a cover page. The report must already exist from Page_Loaded.
        /// </summary>
        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            if (showInstrumentsOnReport)
            {
                // With instruments shown, the footer section is made visible and the detail
                // section is followed by a page break.
                this.report.detail.PageBreak = Telerik.Reporting.PageBreak.After;
                this.report.reportFooterSection1.Visible = true;
            }
            if (!showInstrumentsOnReport)
            {
                this.report.detail.PageBreak = Telerik.Reporting.PageBreak.None;
                this.report.reportFooterSection1.Visible = false;
            }
            //show cover page or not
            //set cover page information if there is one
            if (cps.SelectedLayout != 0)
            {
                // The layout number picks the cover page file, so layout 2 loads
                // BasicCoverPage2.trdx from the reports folder.
                Telerik.Reporting.Report coverPage = ReportGenerator.LoadReportFromFile(ReportGenerator.REPORTS_DIR + "BasicCoverPage" + cps.SelectedLayout.ToString() + ".trdx");
                var strategy = "";
                var strategyDescription = "";
                switch (spi.Strategy)
                {
                    case MethodSelectionPage.MeasurementStrategies.Job:
                        strategy = Languages.Language.JobBasedStrategyReport;
                        strategyDescription = Languages.Language.JobDescription;
                        break;
                    case MethodSelectionPage.MeasurementStrategies.FullDay:
                        strategy = Languages.Language.FullDayStrategyReport;
                        strategyDescription = Languages.Language.FullDayDescription;
                        break;
                }
                // Parameters are filled by name, and any name not listed here keeps the value from
                // the file. Text parameters are passed through ProcessCoverPageText with the
                // report and strategy texts; images are assigned directly.
                foreach (Telerik.Reporting.ReportParameter r in coverPage.ReportParameters)
                {
                    switch (r.Name)
                    {
                        case "HeaderText":
                            r.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Header, report, strategy, strategyDescription);
                            break;
                        case "FooterText":
                            r.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Footer, report, strategy, strategyDescription);
                            break;
                        case "TitleText":
                            r.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Title, report, strategy, strategyDescription);
                            break;
                        case "SubTitleText":
                            r.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.SubTitle, report, strategy, strategyDescription);
                            break;
                        case "DescriptionText":
                            r.Value = ISO9612ResultsHelper.ProcessCoverPageText(cps.Description, report, strategy, strategyDescription);
                            break;
                        case "MainImage":
                            r.Value = cps.Main;
                            break;
                        case "Logo1Image":
                            r.Value = cps.Logo1;
                            break;
                        case "Logo2Image":
                            r.Value = cps.Logo2;
                            break;
                    }
                }
                // The book holds the cover page first and the results report second, under the
                // report's document name.
                Telerik.Reporting.ReportBook rb = new Telerik.Reporting.ReportBook();
                rb.DocumentName = report.DocumentName;
                rb.ReportSources.Add(new Telerik.Reporting.InstanceReportSource()
                {
                    ReportDocument = coverPage
                });

                rb.ReportSources.Add(new Telerik.Reporting.InstanceReportSource()
                {
                    ReportDocument = report
                });

                ReportHelper.Display(rb);
            }
            else
            {
                ReportHelper.Display(report);
            }
        }

        /// <summary>
        /// Reads IsChecked.Value, so it expects a two-state check box whose IsChecked is never
        /// null.
        /// </summary>
        private void cbShowInstruments_Changed(object sender, RoutedEventArgs e)
        {
            showInstrumentsOnReport = (sender as System.Windows.Controls.CheckBox).IsChecked.Value;
        }
        /// <summary>
        /// Starts from new settings each time, so choices from an earlier dialog are dropped. The
        /// dialog gets this object, and btnReport_Click later reads whatever it holds.
        /// </summary>
        private void btnCoverPage_Click(object sender, RoutedEventArgs e)
        {
            this.cps = new CoverPageSettings();
            var wnd = new ConfigureCoverPage(false);
            wnd.Settings = this.cps;
            wnd.ShowDialog();
        }
    }
}
