using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.SMS.Error;
using Color = System.Drawing.Color;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// The members of GroupControl that its other parts call and no part held: the busy overlay,
    /// the comparison graphs, small screen mode and closing.
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Narrows the tab headers (small icons, captions hidden) when Main is in small screen mode.
        /// A header TextBlock with a Tag (the current summary's name) stays visible.
        /// </summary>
        public bool SmallScreenMode
        {
            set
            {
                foreach (object o in tabGroup.Items)
                {
                    TabItem ti = o as TabItem;
                    StackPanel sp = ti == null ? null : ti.Header as StackPanel;
                    if (sp == null)
                        continue;
                    foreach (object child in sp.Children)
                    {
                        if (child is Image)
                        {
                            ((Image)child).Width = value ? 32d : 48d;
                            ((Image)child).Height = value ? 32d : 48d;
                        }
                        else if (child is TextBlock)
                        {
                            TextBlock txt = (TextBlock)child;
                            txt.Visibility = value && txt.Tag == null ? Visibility.Collapsed : Visibility.Visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases the timer, the event hooks on Main, the graphs and the report wizard when the tab
        /// is closed.
        /// </summary>
        internal void Close()
        {
            if (hideTimeHistoryTimer != null)
            {
                hideTimeHistoryTimer.Stop();
                hideTimeHistoryTimer.Dispose();
                hideTimeHistoryTimer = null;
            }
            mainWindow.GroupSummaryViews.CollectionChanged -= GroupSummaryViews_CollectionChanged;
            graphTimeHistories.ZoomPanChanged -= graph_ZoomPanChanged;
            graphTimeHistories.Dispose();
            graphCompare.Dispose();
            wizReports.Dispose();
        }

        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            RemoveBusyAdorner(parent);
            busyAdorner = new SolvoZo.Betta.GUI.Helper.BusyAdorner(adornedElement);
            AdornerLayer al = AdornerLayer.GetAdornerLayer(parent);
            if (al != null)
            {
                al.Add(busyAdorner);
            }
        }

        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                AdornerLayer al = AdornerLayer.GetAdornerLayer(parent);
                if (al != null)
                {
                    al.Remove(busyAdorner);
                }
                busyAdorner = null;
            }
        }

        /// <summary>
        /// The integrators of all the group's measurements, each once, in first-seen order.
        /// </summary>
        private IList<Integrator> GetAllIntegrators()
        {
            IList<Integrator> allIntegrators = new List<Integrator>();
            foreach (GoldfishMeasurement gm in measurements)
            {
                foreach (Integrator integrator in gm.Integrators)
                {
                    if (!allIntegrators.Contains(integrator, new Integrator.CompleteEqualityComparer()))
                    {
                        allIntegrators.Add(integrator);
                    }
                }
            }
            return allIntegrators;
        }

        /// <summary>
        /// Draws the time histories chosen on the time history tab for each compared measurement,
        /// one colour of the palette per measurement.
        /// </summary>
        private void ShowCompareTimeHistory(IList<GoldfishMeasurement> compared, Color[] palette)
        {
            graphCompare.Clear();
            if (timeHistorySelected == null)
                return;
            for (int i = 0; i < compared.Count; i++)
            {
                GoldfishMeasurement m = compared[i];
                foreach (TimeHistoryGraphDataType thType in timeHistorySelected.Where(t => t.ShowTimeHistory))
                {
                    GraphApproximationType approxType;
                    GraphRecalculationType recalcType;
                    GetSerieTypesFromName(thType.DataType, out approxType, out recalcType);
                    var series = new TimeHistorySeries(m.Name + ", " + thType.DisplayName, GraphLineStyle.Line, Graph.LineWidthTimeHistory,
                        palette[i % palette.Length], approxType, recalcType);
                    double interval;
                    foreach (Tuple<DateTime, IList<float>> ts in core.GetTimeHistory(m, thType.DataType, out interval, new Marker[] { }))
                    {
                        series.AddBlock(ts.Item1, interval, ts.Item2);
                    }
                    graphCompare.Series.Add(series);
                }
            }
            graphCompare.Draw();
        }

        /// <summary>
        /// Fills the spectrum comparison chart with the 1/1 or 1/3 octave bands of each compared
        /// measurement, one bar series per measurement; a band without a value is a zero bar.
        /// </summary>
        private void ShowCompareTwoSpectrum(IList<GoldfishMeasurement> compared, bool use11, Color[] palette)
        {
            comparisonData.Clear();
            OctaveHelper.OctaveBand[] bands = use11 ? OctaveHelper.GetOctaveBands() : OctaveHelper.GetThirdOctaveBands();
            for (int i = 0; i < compared.Count; i++)
            {
                var item = new NameValueTypeSeriesItem(typeof(Telerik.Windows.Controls.ChartView.BarSeries)) { Name = compared[i].Name };
                foreach (OctaveHelper.OctaveBand band in bands)
                {
                    AcousticValue v = compared[i].GetValue(band.StorageName);
                    item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, v != null ? ValueHelper.ToSingle(v) : 0,
                        palette[i % palette.Length], Color.Black, 1));
                }
                comparisonData.Add(item);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSelectedTab();
        }

        private void tabGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == tabGroup)
                LoadSelectedTab();
        }

        /// <summary>
        /// Fills a tab the first time it is shown: the measurement list of the summary, the
        /// measurements to drag into the exposure list, the time history selection with its
        /// graph, the comparison and the map. The detail tab loads itself (lstDetail_Loaded). The
        /// periodic calculation, the report wizard and the analysis module tabs are set up on each
        /// visit, as a measurement's are (MeasurementControl.TabSelection).
        /// </summary>
        private void LoadSelectedTab()
        {
            if (measurements == null || !IsLoaded)
                return;
            if (tabGroup.SelectedItem == tabSummary && !summaryLoaded)
            {
                lstMeasurements.ItemsSource = measurements;
                ShowSummaryGraph();
                summaryLoaded = true;
            }
            else if (tabGroup.SelectedItem == tabExposure && !exposureLoaded)
            {
                exposureList = new List<ExposureMeasurementItem>();
                // Daily, the first shift length and LAeq (or a measurement's Lavg): their handlers read exposureList.
                cmbExpoType.SelectedIndex = 0;
                cmbPeriod.SelectedIndex = 0;
                cmbDataType.Items.Add("LAeq");
                foreach (string lavg in GetAllIntegrators().Where(i => i.IsLavgIntegrator).Select(i => i.LeqTypeString).Distinct())
                    cmbDataType.Items.Add(lavg);
                cmbDataType.SelectedIndex = 0;
                lstExpMeasurements.ItemsSource = measurements;
                exposureLoaded = true;
            }
            else if (tabGroup.SelectedItem == tabTimeHistory && timeHistorySelected == null)
            {
                LoadTimeHistorySelection();
                ReloadTimeHistory();
            }
            else if (tabGroup.SelectedItem == tabComparison && !compareLoaded)
            {
                cmbCompare1.ItemsSource = measurements;
                cmbCompare2.ItemsSource = measurements;
                cmbCompare1.SelectedIndex = 0;
                cmbCompare2.SelectedIndex = 1;
                cmbCompareSpectrum.Items.Add(SolvoZo.Goldfish.Languages.Language._11Octave);
                cmbCompareSpectrum.Items.Add(SolvoZo.Goldfish.Languages.Language._13Octave);
                cmbCompareSpectrum.SelectedIndex = HasOctave ? 0 : 1;
                compareLoaded = true;
                radCompare_Checked(radCompareAll, null);
            }
            else if (tabGroup.SelectedItem == tabPeriodCalc)
            {
                pcw.Init(measurements.Cast<MeasurementBase>().ToList(), core);
            }
            else if (tabGroup.SelectedItem == tabMap && webMap.Source == null)
            {
                webMap.Navigate(new Uri(GoldfishCore.INSTALL_PATH + "map.html"));
                webMap.LoadCompleted += (s, e) => _ = RenderMapPointsAsync();
            }
            else if (tabGroup.SelectedItem == tabReport)
            {
                if (!reportsLoaded)
                {
                    reportsPage1 = new ReportsPage1(core, quickReport, true, FilterReports, EnableReports,
                        name => new GroupReportGenerator(name, core), InitReportGenerator);
                    wizReports.Init(reportsPage1);
                    reportsLoaded = true;
                }
                else
                {
                    // Reset first: a quick report that page 1 runs at once (when it shows) is not walked back.
                    wizReports.Reset();
                    reportsPage1.QuickReport = quickReport;
                }
                quickReport = null;
            }
            else if ((tabGroup.SelectedItem as TabItem)?.Content is TabContentControl tabContent)
            {
                // A module that throws is logged and its tab removed, as on a measurement.
                try
                {
                    tabContent.Refresh();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "MODULE." + tabContent.AnalysisModule.Name);
                    tabGroup.Items.Remove(tabGroup.SelectedItem);
                    tabGroup.SelectedItem = tabSummary;
                }
            }
        }

        /// <summary>
        /// The comparison of all the group's measurements or of the two chosen ones, in the layout
        /// ChangeLayout gives each.
        /// </summary>
        private void radCompare_Checked(object sender, RoutedEventArgs e)
        {
            if (!compareLoaded)
                return;
            bool all = radCompareAll.IsChecked == true;
            ChangeLayout(all, hasTimeHistory, HasFilters);
            if (all)
                ShowCompareAll();
            else
                ShowCompareTwo();
        }

        private void cmbCompare_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (radCompareTwo.IsChecked == true)
                ShowCompareTwo();
        }

        /// <summary>The comparison graph shows the time histories or the spectra.</summary>
        private void radGraph_Checked(object sender, RoutedEventArgs e)
        {
            if (graphCompare == null || chartSpectrumComp == null)
                return;
            bool spectrum = radGraphSpectrum.IsChecked == true;
            graphCompare.Visibility = spectrum ? Visibility.Collapsed : Visibility.Visible;
            chartSpectrumComp.Visibility = spectrum ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The group report: the group, its measurements and what its tabs hold (summary view,
        /// suitable defenders, exposure list, the two compared measurements).
        /// </summary>
        private ReportWizardData InitReportGenerator(ReportWizardData reportWD)
        {
            GroupReportGenerator grg = (GroupReportGenerator)reportWD.Generator;
            grg.Group = group;
            grg.Measurements = measurements;
            grg.SummaryStyle = CurrentSummary;
            grg.SuitableDefenders = defSelector?.GetSuitableDefenders();
            grg.ExposureMeasurements = exposureList;
            grg.UseAssumedLevel = chkUseAssumedLevel.IsChecked == true;
            grg.ComparisonLeft = cmbCompare1.SelectedItem as GoldfishMeasurement;
            grg.ComparisonRight = cmbCompare2.SelectedItem as GoldfishMeasurement;
            grg.ComparisonShowThird = (string)cmbCompareSpectrum.SelectedItem == SolvoZo.Goldfish.Languages.Language._13Octave;
            reportWD.Notes = group.Notes;
            return reportWD;
        }

        /// <summary>A group report is offered when the group has the data its sources need.</summary>
        private bool FilterReports(string name, IList<string> sources)
        {
            return !(sources.Contains("GroupDefenderReportData") && !HasOctave)
                && !(sources.Contains("ComparisonReportData") && measurements.Count < 2);
        }

        /// <summary>A report is enabled once the tabs that fill its sources have been shown.</summary>
        private bool EnableReports(string name, IList<string> sources)
        {
            return !(sources.Contains("GroupDefenderReportData") && !defendersLoaded)
                && !(sources.Contains("ComparisonReportData") && !compareLoaded)
                && !(sources.Contains("ExposureReportData") && !exposureLoaded);
        }

        /// <summary>The quick report (Actions menu, report tab): the group summary report.</summary>
        private void btnQuickReport_Click(object sender, RoutedEventArgs e)
        {
            quickReport = "GroupSummaryReport";
            if (tabGroup.SelectedItem == tabReport)
                LoadSelectedTab();
            else
                tabGroup.SelectedItem = tabReport;
        }

        /// <summary>The group's name and notes, edited in EditGroup and stored by Main.RenameGroup.</summary>
        private void mnuEditGroup_Click(object sender, RoutedEventArgs e)
        {
            new EditGroup(mainWindow, core, group) { Owner = Window.GetWindow(this) }.ShowDialog();
            // The name shown follows the group's change notice; the notes are read again.
            txtNotes.GetBindingExpression(TextBlock.TextProperty).UpdateTarget();
        }

        /// <summary>A temporary group is stored as a group of its own (Main's create group dialog).</summary>
        private void btnSaveGroup_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.CreateGroup(measurements);
        }

        /// <summary>Removes the group (its measurements stay) and closes its tab, as the tree's Remove Group does.</summary>
        private void mnuRemove_Click(object sender, RoutedEventArgs e)
        {
            mnuClose_Click(sender, e);
            mainWindow.RemoveGroup(group);
        }

        private void mnuClose_Click(object sender, RoutedEventArgs e)
        {
            (Parent as ClosableTabItem)?.Close();
        }

        private void mnuGridDelete_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishMeasurement> selected = lstMeasurements.SelectedItems.OfType<GoldfishMeasurement>().ToList();
            if (selected.Count == 0)
                return;
            mainWindow.DeleteMeasurements(selected);
            measurements.RemoveAll(selected.Contains);
            lstMeasurements.ItemsSource = null;
            lstMeasurements.ItemsSource = measurements;
        }

        /// <summary>The Export window (MTP and the other formats) for the selected measurements.</summary>
        private void mnuGridExportmtp_Click(object sender, RoutedEventArgs e)
        {
            new Export(core, lstMeasurements.SelectedItems.OfType<GoldfishMeasurement>().ToArray()).Show();
        }

        /// <summary>
        /// Plots each value the current summary view names for its graph: one series per value,
        /// one point per measurement at its start time.
        /// </summary>
        private void ShowSummaryGraph()
        {
            summaryGraphData.Clear();
            GroupSummaryViewInfo summary = CurrentSummary;
            if (summary != null && summary.Graph != null)
            {
                foreach (SummaryViewInfo.Panel.OptionalDataType opt in summary.Graph)
                {
                    var item = new DateValueSeriesItem { Name = opt.Primary };
                    foreach (GoldfishMeasurement m in measurements)
                    {
                        AcousticValue v = m.GetValue(opt.Primary);
                        if (v != null)
                            item.DataPoints.Add(new SolvoZo.GUILibrary.DateValuePoint(m.StartTime, ValueHelper.ToSingle(v)));
                    }
                    if (item.DataPoints.Count > 0)
                        summaryGraphData.Add(item);
                }
            }
            txtSummaryGraphNoData.Visibility = summaryGraphData.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Another summary view picked from the list becomes the current one and is remembered
        /// for groups with the same default view.
        /// </summary>
        private void lstSummaryView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GroupSummaryViewInfo view = lstSummaryView.SelectedItem as GroupSummaryViewInfo;
            if (view == null || view == lblSummaryView.Tag)
                return;
            CurrentSummary = view;
            formState.State["Summary-" + DefaultSummary.Name] = view.Name;
            formState.Save();
            if (summaryLoaded)
                ShowSummaryGraph();
        }

        /// <summary>
        /// Puts one expander per category of available time history types into the selection
        /// panel and starts with the default type (LAeq, else LAF, else the first one) shown.
        /// </summary>
        private void LoadTimeHistorySelection()
        {
            List<TimeHistoryGraphDataType> leqTypes, splTypes, peakTypes, movAvgTypes, octaveTypes, thirdTypes, lnsTypes, taktmaxTypes, miscTypes;
            GetAvailableTimeHistoryByCategory(out leqTypes, out splTypes, out peakTypes, out movAvgTypes, out octaveTypes, out thirdTypes, out lnsTypes, out taktmaxTypes, out miscTypes);

            var categories = new List<Tuple<string, List<TimeHistoryGraphDataType>>>
            {
                Tuple.Create("Leq", leqTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language.Peak, peakTypes),
                Tuple.Create("SPL", splTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language.MovingAverage, movAvgTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language.StatisticalLevels_Ln, lnsTypes),
                Tuple.Create("Takt-maximal", taktmaxTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language.Miscellaneous, miscTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language._11Octave, octaveTypes),
                Tuple.Create(SolvoZo.Goldfish.Languages.Language._13Octave, thirdTypes)
            };
            pnlTHEditList.Children.Clear();
            foreach (var category in categories.Where(c => c.Item2.Count > 0))
            {
                pnlTHEditList.Children.Add(CreateTimeHistoryTypeSelector(category.Item1, category.Item2));
            }

            timeHistorySelected = new List<TimeHistoryGraphDataType>();
            TimeHistoryGraphDataType def = categories.SelectMany(c => c.Item2).FirstOrDefault(t => t.DataType == defaultAvailableTimeHistory);
            if (def != null)
            {
                def.ShowTimeHistory = true;
                timeHistorySelected.Add(def);
            }
            lstTimeHistorySelected.ItemsSource = timeHistorySelected;
        }

        private void mnuOpenMeasurement_Click(object sender, RoutedEventArgs e)
        {
            foreach (GoldfishMeasurement m in lstMeasurements.SelectedItems.OfType<GoldfishMeasurement>().ToList())
            {
                mainWindow.OpenMeasurement(m);
            }
        }

        /// <summary>
        /// Takes the selected measurements out of the group (Main deletes their links) and out of
        /// this control's list.
        /// </summary>
        private void mnuRemoveFromGroup_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishMeasurement> selected = lstMeasurements.SelectedItems.OfType<GoldfishMeasurement>().ToList();
            if (selected.Count == 0)
                return;
            mainWindow.RemoveFromGroup(selected, group);
            measurements.RemoveAll(selected.Contains);
            lstMeasurements.ItemsSource = null;
            lstMeasurements.ItemsSource = measurements;
        }

        private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph((FrameworkElement)graphSummary.Parent);
        }

        private void mnuExportChart_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph((FrameworkElement)chartSpectrumComp.Parent);
        }
    }
}
