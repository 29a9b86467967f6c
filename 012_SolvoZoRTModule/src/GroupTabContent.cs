/*
 * Shows one measurement group's reverberation analysis as a tab with a table, a time-history
 * graph, T20 and T30 graphs, a side panel of selectable bands and a PDF report. Refresh builds
 * GroupData on a background worker. It then calls PopulateDataLists on the UI thread, which keeps
 * only the bands with enough decay and enough source-to-background margin. For each kept band it
 * builds its series, fits T20 and T30, assigns colours and fills the side panel. Checkbox and
 * context-menu handlers toggle each band's ShowT and push the change to all three graphs through
 * UpdateGraphs. The shared state is groupData, the data list and dataTypesSelected. Changing
 * settings reruns PopulateDataLists with the same selection.
 */
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Linq;
using SolvoZo.RTModule.Tiles;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;
using SolvoZo.GUILibrary.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvoZo.RTModule {

    public partial class GroupTabContent : TabContentControl {
        /// <summary>
        /// Returned by the AnalysisModule override; the tab only stores it.
        /// </summary>
        private IAnalysisModuleTab module;
        /// <summary>
        /// Passed to the GroupData constructor in Refresh to load the measurements' values.
        /// </summary>
        private readonly DataManager dataManager;
        public GoldfishGroup group;
        public IList<GoldfishMeasurement> measurements;
        public GroupData groupData;
        /// <summary>
        /// The bands that passed every check in PopulateDataLists; the graphs, tables, side panel
        /// and menu handlers all work from this list, and it is rebuilt on each repopulation.
        /// </summary>
        public List<GraphData> data;
        /// <summary>
        /// Selects impulse-response handling instead of interrupted-noise handling. It is passed
        /// into GroupData, then overwritten with the mode GroupData reports, and it steers the
        /// validity test, the source average and the T-value fit.
        /// </summary>
        public bool impulse = false;

        /// <summary>
        /// Seconds of signal at the start used as the source level; multiplied by the sample rate
        /// to get a sample count.
        /// </summary>
        public int sourceLength = 1;
        /// <summary>
        /// Seconds of signal at the end used as the background level, turned into samples the same
        /// way.
        /// </summary>
        public int backgroundLength = 1;
        /// <summary>
        /// In interrupted mode, chooses whether the T20/T30 helpers get the sample rate or 0 as
        /// their last argument.
        /// </summary>
        public bool lineofBestFit = true;

        private List<Tuple<string, float[]>> thirdData;
        private List<Tuple<string, float[]>> ocataveData;
        private List<Tuple<string, float[]>> leqData;

        /// <summary>
        /// Names of bands whose ShowT is on; it outlives repopulation, so
        /// AssignGraphDatasBackgroundAndSource can restore the ticks after a settings change.
        /// </summary>
        public List<string> dataTypesSelected;
        /// <summary>
        /// Palette built by FillPalete with exactly one brush per band found valid, indexed by
        /// GetNextColour.
        /// </summary>
        private List<SolidColorBrush> colours;
        public List<string> dataTypesOSelected;
        private string columnSeperator = ",";
        private BusyAdorner busyAdorner;
        /// <summary>
        /// Set only after a load finishes without error, so Refresh reloads again after a failure
        /// but not after a success.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Blocks a second report run until the current worker completes.
        /// </summary>
        private bool reportClicked = false;

        public GroupTabContent(IAnalysisModuleTab module, DataManager dataManager, GoldfishGroup group, IList<GoldfishMeasurement> list) {
            this.module = module;
            this.dataManager = dataManager;
            this.group = group;
            this.measurements = list;
            InitializeComponent();

            // When the culture writes decimals with a comma, the column separator becomes a
            // semicolon so a decimal comma cannot be taken as a column break.
            if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == columnSeperator) {
                columnSeperator = ";";
            }
            
            tiTable.Header = RTModule.Language.Table;
            tiGraph.Header = RTModule.Language.Graph;
            tiT20.Header = RTModule.Language.T20;
            tiT30.Header = RTModule.Language.T30;
            Report.Content = RTModule.Language.Report;
            btnSettings.ToolTip = RTModule.Language.Settings;
            imgConfigure.Source = new BitmapImage(new Uri(ImageManager.GetPath("advanced")));
        }

        public override IAnalysisModuleTab AnalysisModule {
            get {
                return module;
            }
        }

        /// <summary>
        /// Loads the group only once. Work is split between a BackgroundWorker and the UI thread,
        /// with a busy adorner over the tab control while it runs.
        /// </summary>
        public override void Refresh() {
            if (!loaded) {
                graph.Setup(GraphType.TimeHistory);
                T20Graph.Setup(GraphType.T20);
                T30Graph.Setup(GraphType.T30);
                dataTypesSelected = new List<string>();
                Invalid.Text = "";
                var worker = new System.ComponentModel.BackgroundWorker();
                worker.DoWork += (sender, e) => {
                    // Runs off the UI thread; building GroupData does the loading. The mode it
                    // settles on replaces the impulse flag before any later step reads it.
                    groupData = new GroupData(dataManager, measurements, impulse);
                    impulse = groupData.Impulse;
                    // All control updates go through the dispatcher, because WPF controls can only
                    // be touched from the UI thread; PopulateDataLists is therefore also run
                    // there.
                    Dispatcher.Invoke(() => {
                        if (!groupData.Valid) {
                            Invalid.Text = RTModule.Language.InvalidMeasurement + Environment.NewLine + groupData.InvalidReason;
                            Valid.Visibility = Visibility.Collapsed;
                        } else {
                            PopulateDataLists();
                            NewTables.Setup(data);
                            if (groupData.Valid) {
                                Valid.Visibility = Visibility.Visible;
                            }
                            btnSettings.Visibility = Visibility.Visible;
                        }
                    });
                };

                // Runs after DoWork whether it threw or not; an exception from DoWork arrives here
                // as e.Error and is shown as the invalid reason instead of crashing.
                worker.RunWorkerCompleted += (sender, e) => {
                    loaded = e.Error == null;
                    if (e.Error != null) {
                        Invalid.Text = RTModule.Language.InvalidMeasurement + Environment.NewLine + e.Error.Message;
                        Valid.Visibility = Visibility.Collapsed;
                    }
                    Mouse.SetCursor(Cursors.Arrow);
                    RemoveBusyAdorner((Parent as TabItem).Parent as TabControl);
                };

                Mouse.SetCursor(Cursors.Wait);
                // Expects this control to sit in a TabItem inside a TabControl whose parent is a
                // Grid; the adorner covers the TabControl and is placed on the Grid's adorner
                // layer.
                ShowBusyAdorner(((Parent as TabItem).Parent as TabControl), (((Parent as TabItem).Parent as TabControl).Parent as Grid));
                worker.RunWorkerAsync();
            }
        }
        #region BusyAdorner for loading
        /// <summary>
        /// Keeps the new adorner in busyAdorner so RemoveBusyAdorner can take it off later; if no
        /// adorner layer is found, nothing is shown.
        /// </summary>
        private void ShowBusyAdorner(UIElement adornedElement, Visual parent) {
            busyAdorner = new BusyAdorner(adornedElement);
            busyAdorner.Margin = new Thickness(0, 0, 0, 0);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);
            if (layer != null)
                layer.Add(busyAdorner);
        }

        /// <summary>
        /// Does nothing when no adorner is showing, so calling it twice is harmless.
        /// </summary>
        private void RemoveBusyAdorner(Visual parent) {
            if (busyAdorner != null) {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);
                if (layer != null)
                    layer.Remove(busyAdorner);
                busyAdorner = null;
            }
        }
        #endregion BusyAdorner for loading

        /// <summary>
        /// Decides whether a band's trace covers a 35 dB range measured from its first sample.
        /// Impulse data must rise at least 35 dB above the first value; interrupted data must fall
        /// at least 35 dB below it. Example: with a first sample of 90 dB, an interrupted trace is
        /// valid once any sample is 55 dB or lower. An empty or unknown band is invalid.
        /// </summary>
        private bool ValidCheck(string dataType) {
            var vaild = false;
            IList<float> Data;
            double sampleRate;
            if (dataType.Contains("Hz")) {

                RawData(out Data, out sampleRate, dataType);
            }
            else {
                RawData(out Data, out sampleRate, dataType);
            }
            if (Data.Count == 0) return vaild;
            if (impulse) {
                for (int i = 0; i < Data.Count(); i++) {
                    if (Data[i] >= Data[0] + 35) {
                        vaild = true;
                        break;
                    }
                }
            }
            else if (!impulse){
                for (int i = 0; i < Data.Count(); i++) {
                    if (Data[i] <= Data[0] - 35) {
                        vaild = true;
                        break;
                    }
                }
            }
            return vaild;
        }

        /// <summary>
        /// Gives the band's source level. For interrupted noise it is the energy mean of the first
        /// sampleRate × sourceLength samples, converted back to dB. For an impulse it is the
        /// highest sample, found by scanning from 0, so it is never below 0.
        /// </summary>
        private float CalculateSourceAverage(string dataType) {
            double sampleRate;
            IList<float> Data;
            RawData(out Data, out sampleRate, dataType);
            if (!impulse) {
                var values = new List<float>();
                // Example: at 100 samples per second with sourceLength 1, samples 0 to 99 are
                // averaged. This assumes the trace holds at least that many samples.
                for (int i = 0; i < sampleRate * sourceLength; i++) {
                    values.Add(ReverberationHelper.dB2Energy(Data[i]));
                }
                // Averaging is done in energy, not in dB, so loud samples weigh as they do
                // physically.
                return ReverberationHelper.Energy2dB(values.Sum() / values.Count());
            }
            else {
                float max = 0;
                foreach (var d in Data) {
                    if (d > max) max = d;
                }
                return max;
            }
        }

        /// <summary>
        /// Gives the band's background level as the energy mean of the trace's last samples.
        /// </summary>
        private float CalculateBackgroundAverage(string dataType) {
            double sampleRate;
            IList<float> Data;

            RawData(out Data, out sampleRate, dataType);

            var values = new List<float>();
            // The loop starts sampleRate × backgroundLength samples before the last index.
            // Example: 1000 samples at 100 per second with backgroundLength 1 starts at index 899
            // and averages samples 899 to 999, which is 101 values.
            for (int i = (int)(Data.Count() - 1 - sampleRate * backgroundLength); i < Data.Count(); i++) {
                values.Add(ReverberationHelper.dB2Energy(Data[i]));
            }
            return ReverberationHelper.Energy2dB(values.Sum() / values.Count());
        }

        /// <summary>
        /// Builds the band list from scratch. It keeps the bands that pass ValidCheck and colours
        /// them, then keeps those whose source is at least 35 dB above background and whose T20 fit
        /// succeeds. Finally it refreshes the graphs for ticked bands, fills the side panel and
        /// computes uncertainties.
        /// </summary>
        private void PopulateDataLists() {
            var availableData = ReverberationHelper.GetAvailableTimeHistoryByCategory(groupData);
            var leqTypes = new List<GraphData>();
            var octaveTypes = new List<GraphData>();
            var thirdTypes = new List<GraphData>();

            // The helper returns broadband, octave and third-octave bands as Item1, Item2 and
            // Item3.
            foreach (var item in availableData.Item1) {
                if (ValidCheck(item.Name)) {
                    leqTypes.Add(item);
                }
            }
            foreach (var item in availableData.Item2) {
                if (ValidCheck(item.Name)) {
                    octaveTypes.Add(item);
                }
            }
            foreach (var item in availableData.Item3) {
                if (ValidCheck(item.Name)) {
                    thirdTypes.Add(item);
                }
            }

            // If no band passes, the results are hidden, an invalid message for the current mode
            // is shown, and data keeps whatever it held before.
            if (thirdTypes.Count() + octaveTypes.Count() + leqTypes.Count() == 0) {
                Valid.Visibility = Visibility.Collapsed;
                Report.Visibility = Visibility.Collapsed;

                if (impulse) {
                    Invalid.Text = RTModule.Language.InvalidDataMeasNotimpluse;
                }
                else {
                    Invalid.Text = RTModule.Language.InvalidDataMeasNotInter;
                }
                return;
            }

            // The palette is sized to the number of valid bands, so each one gets its own hue.
            FillPalete(thirdTypes.Count() + octaveTypes.Count() + leqTypes.Count());

            // One running index across the three lists, taken in third, octave, broadband order,
            // keeps the colours distinct across categories.
            int colourIndex = 0;
            foreach (var item in thirdTypes) {
                item.Colour = GetNextColour(colourIndex);
                colourIndex++;
            }
            foreach (var item in octaveTypes) {
                item.Colour = GetNextColour(colourIndex);
                colourIndex++;
            }
            foreach (var item in leqTypes) {
                item.Colour = GetNextColour(colourIndex);
                colourIndex++;
            }

            data = new List<GraphData>();
            foreach (var i in leqTypes) {
                AssignGraphDatasBackgroundAndSource(i);
                // A band goes into data only with 35 dB of source-to-background margin and a T20
                // series; ticked bands are drawn at once.
                if ((i.Source - 35) >= i.Background && i.Source != null && i.Background != null) {
                    CalculateThAndTValue(i);
                    if (i.T20 != null) {
                        data.Add(i);
                        if (i.ShowT) {
                            UpdateGraphs(i);
                        }
                    }
                }
            }
            // Drops the bands that failed from the category list, so FillPanel shows only bands
            // that are in data.
            leqTypes.RemoveAll(d => (d.Source - 35) <= d.Background || d.T20 == null);

            foreach (var i in octaveTypes) {
                AssignGraphDatasBackgroundAndSource(i);
                if ((i.Source - 35) >= i.Background && i.Source != null && i.Background != null) {
                    CalculateThAndTValue(i);
                    if (i.T20 != null) {
                        data.Add(i);

                        if (i.ShowT) {
                            UpdateGraphs(i);
                        }
                    }
                }
            }
            octaveTypes.RemoveAll(d => (d.Source - 35) <= d.Background || d.T20 == null);

            foreach (var i in thirdTypes) {
                AssignGraphDatasBackgroundAndSource(i);
                if ((i.Source - 35) >= i.Background && i.Source != null && i.Background != null) {
                    CalculateThAndTValue(i);
                    if (i.T20 != null) {
                        data.Add(i);

                        if (i.ShowT) {
                            UpdateGraphs(i);
                        }
                    }
                }
            }
            thirdTypes.RemoveAll(d => (d.Source - 35) <= d.Background || d.T20 == null);

            FillPanel(leqTypes, octaveTypes, thirdTypes);

            UpdateUncertity();
        }


        /// <summary>
        /// Fills in the band's source and background levels and re-ticks it if its name was
        /// selected before. The tick is only ever set here, never cleared.
        /// </summary>
        private void AssignGraphDatasBackgroundAndSource(GraphData gd) {
			gd.Source = CalculateSourceAverage(gd.Name);
			gd.Background = CalculateBackgroundAverage(gd.Name);
            if (dataTypesSelected.Contains(gd.Name)) {
                gd.ShowT = true;
            }
        }


        /// <summary>
        /// Builds the band's time-history series Th and its T20 and T30 fit series, then derives
        /// decay durations and reliability flags from them.
        /// </summary>
        private void CalculateThAndTValue(GraphData i) {
            double rate;
            IList<float> gg;
            // Gets back the values LoadSeries drew, already integrated for impulse data, so the
            // fits use the same curve as the time history.
            i.Th = LoadSeries(i.Name, out rate, i.Colour, out gg);
            i.Source = CalculateSourceAverage(i.Name);
            i.Background = CalculateBackgroundAverage(i.Name);
            // Impulse fits start at sample 0. Interrupted fits skip the source window of rate ×
            // sourceLength samples; only the last argument differs between line-of-best-fit on and
            // off.
            if (impulse) {
                i.T20 = AddTData(rate, i.Colour, ReverberationHelper.GetT20Data(gg.ToArray(), 0, 0));
                i.T30 = AddTData(rate, i.Colour, ReverberationHelper.GetT30Data(gg.ToArray(), 0, 0));
            }
            else if(lineofBestFit) {
                i.T20 = AddTData(rate, i.Colour, ReverberationHelper.GetT20Data(gg.ToArray(), (int)(rate * sourceLength), (int)rate));
                i.T30 = AddTData(rate, i.Colour, ReverberationHelper.GetT30Data(gg.ToArray(), (int)(rate * sourceLength), (int)rate));
            }
            else {
                i.T20 = AddTData(rate, i.Colour, ReverberationHelper.GetT20Data(gg.ToArray(), (int)(rate * sourceLength), 0));
                i.T30 = AddTData(rate, i.Colour, ReverberationHelper.GetT30Data(gg.ToArray(), (int)(rate * sourceLength), 0));
            }

            // Duration is the number of point gaps divided by the rate. Example: 201 points at 100
            // per second give 2.0 s, so T6020Total is 6.0 s, because a 20 dB decay is scaled by 3
            // to reach 60 dB.
            if (i.T20 != null) {
                i.T20Total = (float)((i.T20.DataPoints.Count - 1) / rate);
                i.T6020Total = i.T20Total * 3;
                i.T20Reliable = ReverberationHelper.ReliableCheck(i.Name, i.T20Total.Value * 3, impulse);
            }
            // A 30 dB decay is scaled by 2 to reach 60 dB. Example: 151 points at 100 per second
            // give 1.5 s and a T6030Total of 3.0 s.
            if (i.T30 != null) {
                i.T30Total = (float)((i.T30.DataPoints.Count - 1) / rate);
                i.T6030Total = i.T30Total * 2;
                i.T30Reliable = ReverberationHelper.ReliableCheck(i.Name, i.T30Total.Value * 2, impulse);
            }

        }

        /// <summary>
        /// Computes T20 and T30 uncertainties for every kept band from its centre frequency, the
        /// group's counts of decays, source positions and microphone positions, and the band's
        /// decay duration.
        /// </summary>
        public void UpdateUncertity() {
            foreach (var d in data) {
                var floatBand = ReverberationHelper.BandMiddleValue(d.Name);

                d.T20Uncertanty = ReverberationHelper.UncertantyT20(impulse, floatBand, groupData.NumberOfDecaysInEachPosition, groupData.NumberOfSourcePosition, groupData.NumberOfMicPosition, d.T20Total);
                d.T30Uncertanty = ReverberationHelper.UncertantyT30(impulse, floatBand, groupData.NumberOfDecaysInEachPosition, groupData.NumberOfSourcePosition, groupData.NumberOfMicPosition, d.T30Total);

            }
        }

        /// <summary>
        /// Looks up a band's samples by exact name in groupData. A name containing "Hz" uses the
        /// octave sample rate, any other name uses the general rate, and an unknown name yields an
        /// empty list.
        /// </summary>
        public void RawData(out IList<float> values, out double sampleRate, string dataType) {
            values = new List<float>();
            sampleRate = groupData.SampleRate();
            if (dataType.Contains("Hz")) {
                sampleRate = groupData.OctaveSampleRate();
            }
            foreach (var data in groupData.Data) {
                if (data.Item1 == dataType) {
                    values = data.Item2;
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the given item's ShowT onto the entry with the same name in data and keeps
        /// dataTypesSelected free of duplicates. It then asks all three graphs to redraw that
        /// entry; a null item does nothing.
        /// </summary>
        private void UpdateGraphs(GraphData item, bool recal = false) {
            if (item != null) {
                foreach (var d in data) {
                    if (d.Name == item.Name) {
                        d.ShowT = item.ShowT;
                        if (d.ShowT) {
                            if (!dataTypesSelected.Contains(d.Name)) {
                                dataTypesSelected.Add(d.Name);
                            }
                        }
                        else {
                            if (dataTypesSelected.Contains(d.Name)) {
                                dataTypesSelected.Remove(d.Name);
                            }
                        }
                        graph.UpdateSeries(d);
                        T20Graph.UpdateSeries(d);
                        T30Graph.UpdateSeries(d);
                    }
                }
            }
        }

        private void ClearGraphs() {
            graph.Clear();
            T20Graph.Clear();
            T30Graph.Clear();
        }

        /// <summary>
        /// Each line is 120 points at x = 0 to 119 with a constant y of sourceLength or
        /// backgroundLength; the background start and end lines receive the same values.
        /// </summary>
        private void AddSourceAndBackgroundLines(IList<float> values, double sampleRate) {
            if (values.Count() == 0) {
                return;
            }
            var length = 120;
            IList<float> valuesY = new List<float>();
            IList<float> valuesX = new List<float>();
            for (int i = 0; i < length; i++) {
                valuesY.Add(sourceLength);
                valuesX.Add(i);
            }
            graph.UpdateSourceLine(valuesY, valuesX);

            valuesY.Clear();
            valuesX.Clear();
            for (int i = 0; i < length; i++) {
                valuesY.Add(backgroundLength);
                valuesX.Add(i);
            }
            graph.UpdateBackgroundStartLine(valuesY, valuesX);
            graph.UpdateBackgroundEndLine(valuesY, valuesX);
        }

        /// <summary>
        /// Impulse data is replaced by its integrated decay before plotting; the resulting values
        /// go back to the caller through the out parameter.
        /// </summary>
        private ScatterLineSeries LoadSeries(string dataType, out double sampleRate, SolidColorBrush col, out IList<float> values) {

            RawData(out values, out sampleRate, dataType);

            if (impulse) {
                values = ReverberationHelper.IntegerationOfTheImpulseResponce(values.ToArray()).ToList();
            }
            return AddTData(sampleRate, col, values);
        }

        /// <summary>
        /// Turns samples into a chart series spaced 1 / rate seconds apart. A null input returns
        /// null, and CalculateThAndTValue treats that as a failed fit.
        /// </summary>
        private ScatterLineSeries AddTData(double thSampleRate, SolidColorBrush col, IList<float> values) {
            if (values == null) {
                return null;
            }
            var series = new ScatterLineSeries();
            series.Stroke = col;
            series.StrokeThickness = 1;

            for (int i = 0; i < values.Count(); i++) {
                ScatterDataPoint dp = new ScatterDataPoint();
                // Example: at 100 samples per second, point 50 sits at x = 0.5 s.
                dp.XValue = (double)(1 / thSampleRate) * i;
                dp.YValue = values[i];
                series.DataPoints.Add(dp);
            }
            return series;
        }

        /// <summary>
        /// Expanders are added in third-octave, octave, broadband order, and an empty category gets
        /// no expander.
        /// </summary>
        private void FillPanel(List<GraphData> leqTypes, List<GraphData> octaveTypes, List<GraphData> thirdTypes) {
            pnlTypesList.Children.Clear();

            if (thirdTypes.Count > 0) {
                var expander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
                pnlTypesList.Children.Add(expander);
            }

            if (octaveTypes.Count > 0) {
                var expander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
                pnlTypesList.Children.Add(expander);
            }

            if (leqTypes.Count > 0) {
                var expander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
                pnlTypesList.Children.Add(expander);
            }
        }
        /// <summary>
        /// Sorts the given list in place by band name, shows it with the THEditItemTemplate
        /// resource, and adds a context menu whose handlers find this expander through the menu's
        /// PlacementTarget.
        /// </summary>
        private Expander CreateSidePanelExpander(string label, List<GraphData> types) {

            types.Sort((x, y) => SortHelper.CompareValues(x.Name, y.Name));
            ItemsControl itemsControl = new ItemsControl();
            itemsControl.ItemTemplate = (DataTemplate)this.Resources["THEditItemTemplate"];
            itemsControl.ItemsSource = types;
            Expander expander = new Expander() { Header = label, IsExpanded = true, Margin = new Thickness(5), Content = itemsControl };
            var menu = new ContextMenu();
            var SelectAll = new MenuItem();
            SelectAll.Header = String.Format(RTModule.Language.SelectAll_Values, label);
            SelectAll.Click += select_Click;
            menu.Items.Add(SelectAll);
            var DeSelectAll = new MenuItem();
            DeSelectAll.Header = String.Format(RTModule.Language.DeselectAll_Values, label);
            DeSelectAll.Click += deselect_Click;
            menu.Items.Add(DeSelectAll);
            expander.ContextMenu = menu;
            return expander;
        }

        /// <summary>
        /// Handles check changes coming from the item template's checkboxes. The checkbox's
        /// DataContext is the band's GraphData, and UpdateGraphs reads its current ShowT.
        /// </summary>
        private void SidePanel_CheckedUnchecked(object sender, RoutedEventArgs e) {
            if (e.OriginalSource is CheckBox) {
                GraphData item = ((FrameworkElement)e.OriginalSource).DataContext as GraphData;
                UpdateGraphs(item);
            }
        }

        /// <summary>
        /// Builds one brush per step of an evenly divided hue circle.
        /// </summary>
        private void FillPalete(int values) {
            colours = new List<SolidColorBrush>();
            for (int i = 0; i < values; i++) {
                colours.Add(new SolidColorBrush(Rainbow(values, i)));
            }
        }

        public Color Rainbow(int numOfSteps, int step) {
            // Generates evenly spaced colours (no clustering) so that the series are easy to tell apart.
            // HSV to RBG adapted from: http://en.wikipedia.org/wiki/HSL_and_HSV#From_HSV
            double r = 0.0;
            double g = 0.0;
            double b = 0.0;
            // h is the step's share of the circle, i the sixth it falls in and f the position
            // within that sixth. Example: 4 steps, step 1 gives h = 0.25, i = 1 and f = 0.5, so r
            // = 0.5, g = 1, b = 0.
            double h = (double)step / numOfSteps;
            int i = (int)(h * 6);
            double f = h * 6 - i;
            double q = 1 - f;

            switch (i % 6) {
                case 0:
                    r = 1.0;
                    g = f;
                    b = 0.0;
                    break;
                case 1:
                    r = q;
                    g = 1.0;
                    b = 0.0;
                    break;
                case 2:
                    r = 0.0;
                    g = 1.0;
                    b = f;
                    break;
                case 3:
                    r = 0.0;
                    g = q;
                    b = 1.0;
                    break;
                case 4:
                    r = f;
                    g = 0.0;
                    b = 1.0;
                    break;
                case 5:
                    r = 1.0;
                    g = 0.0;
                    b = q;
                    break;
            }
            // Each channel is subtracted from 255, so the final colour is the complement of the
            // hue computed above; in the example (0.5, 1, 0) becomes (127, 0, 255).
            return System.Windows.Media.Color.FromRgb((byte)(255 - r * 255.0), (byte)(255 - g * 255.0), (byte)(255 - b * 255.0));
        }

        /// <summary>
        /// An index past the palette's end falls back to the first colour instead of throwing.
        /// </summary>
        private SolidColorBrush GetNextColour(int nextColourIndex = 0) {
            if (colours.Count() <= nextColourIndex) {
                nextColourIndex = 0;
            }
            return colours[nextColourIndex];
        }
        #region Click functions
        /// <summary>
        /// Opens the settings dialog modally and hands it this control, whose public fields hold
        /// the analysis settings.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e) {
            var dialog = new GroupSettings(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Visibility is restored before repopulating, because PopulateDataLists hides the results
        /// again if nothing passes. This runs on the UI thread and keeps dataTypesSelected, so
        /// previous ticks come back.
        /// </summary>
        public void UpdateFromSettingsChange() {
            Valid.Visibility = Visibility.Visible;
            Report.Visibility = Visibility.Visible;

            Invalid.Text = "";
            ClearGraphs();
            PopulateDataLists();
            NewTables.Setup(data);
        }

        /// <summary>
        /// Renders the report for the current mode to a temporary PDF on a background worker and
        /// opens it with the system's default handler.
        /// </summary>
        private void Report_Click(object sender, RoutedEventArgs e) {
            if (!reportClicked) {
                reportClicked = true;
                T20Graph.Visibility = Visibility.Visible;

                var worker = new System.ComponentModel.BackgroundWorker();

                // The report-data object is built on the UI thread because it reads controls such
                // as reportGraph.graph; the instance is not kept here.
                worker.DoWork += (sender2, e2) => {
                    string reportPath = "";

                    if (!impulse) {
                        Dispatcher.Invoke(() => {
                            var test = new InterruptedReverberationReportData(this, reportGraph.graph);
                        });

                        // The suffix is appended to a temporary file name, which gives a separate
                        // path with a .pdf extension.
                        reportPath = Path.GetTempFileName() + "Interupt.pdf";

                        InteruptReport Report = new InteruptReport();
                        var reportProcessor = new Telerik.Reporting.Processing.ReportProcessor();
                        var instanceReportSource = new Telerik.Reporting.InstanceReportSource();
                        instanceReportSource.ReportDocument = Report;

                        // Renders the report document as PDF with no report parameters, and the
                        // bytes are written to the path.
                        Telerik.Reporting.Processing.RenderingResult result = reportProcessor.RenderReport("PDF", instanceReportSource, new System.Collections.Hashtable());

                        using (FileStream fs = new FileStream(reportPath, FileMode.Create)) {
                            fs.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                        }
                        Process.Start(reportPath);
                    }
                    else {
                        Dispatcher.Invoke(() => {
                            var test = new ImpulseReverberationReportData(this, reportGraph.graph);
                        });

                        reportPath = Path.GetTempFileName() + "Impulse.pdf";

                        ImpulseReport Report = new ImpulseReport();
                        var reportProcessor = new Telerik.Reporting.Processing.ReportProcessor();
                        var instanceReportSource = new Telerik.Reporting.InstanceReportSource();
                        instanceReportSource.ReportDocument = Report;

                        Telerik.Reporting.Processing.RenderingResult result = reportProcessor.RenderReport("PDF", instanceReportSource, new System.Collections.Hashtable());

                        using (FileStream fs = new FileStream(reportPath, FileMode.Create)) {
                            fs.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                        }
                        Process.Start(reportPath);
                    }
                };

                // Clears the busy state and the guard flag whether rendering succeeded or failed.
                worker.RunWorkerCompleted += (sender2, e2) => {
                    Mouse.SetCursor(Cursors.Arrow);
                    RemoveBusyAdorner((Parent as TabItem).Parent as TabControl);
                    reportClicked = false;
                };

                Mouse.SetCursor(Cursors.Wait);
                ShowBusyAdorner(((Parent as TabItem).Parent as TabControl), (((Parent as TabItem).Parent as TabControl).Parent as Grid));
                worker.RunWorkerAsync();
            }

        }

        /// <summary>
        /// Clears the ticks for the category of the expander whose menu was used, then rebuilds the
        /// side panel from data.
        /// </summary>
        private void deselect_Click(object sender, RoutedEventArgs e) {
            var menu = ((MenuItem)sender).Parent as ContextMenu;
            var expander = ((Expander)menu.PlacementTarget);
            // Headers are matched case-insensitively against the localized labels. Third-octave is
            // tested first, so a header that contains both labels counts as third-octave.
            if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.ThirdOctave.ToUpper())) {
                foreach (var d in data) {
                    // Band names ending in "3" are third-octave and those ending in "z" are
                    // octave; all other names are broadband.
                    if (d.Name.EndsWith("3")) {
                        d.ShowT = false;
                        UpdateGraphs(d);
                    }
                }
            }
            else if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.Octave.ToUpper())) {
                foreach (var d in data) {
                    if (d.Name.EndsWith("z")) {
                        d.ShowT = false;
                        UpdateGraphs(d);
                    }
                }
            }
            else {
                foreach (var d in data) {
                    // Matches names not ending in "z", which also takes in every name ending in
                    // "3".
                    if ((!d.Name.EndsWith("z")) || (d.Name.EndsWith("3"))) {
                        d.ShowT = false;
                        UpdateGraphs(d);
                    }
                }
            }

            // The side panel is regrouped from data rather than from the lists built in
            // PopulateDataLists.
            var leqTypes = new List<GraphData>();
            var octaveTypes = new List<GraphData>();
            var thirdTypes = new List<GraphData>();
            foreach (var d in data) {
                if (d.Name.EndsWith("3")) {
                    thirdTypes.Add(d);
                }
                else if (d.Name.EndsWith("z")) {
                    octaveTypes.Add(d);
                }
                else {
                    leqTypes.Add(d);
                }

            }
            pnlTypesList.Children.Clear();

            if (thirdTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (octaveTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (leqTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
                pnlTypesList.Children.Add(expanderss);
            }
        }

        /// <summary>
        /// Mirror of deselect_Click that sets ShowT on for the chosen category, then rebuilds the
        /// side panel the same way.
        /// </summary>
        private void select_Click(object sender, RoutedEventArgs e) {
            var menu = ((MenuItem)sender).Parent as ContextMenu;
            var expander = ((Expander)menu.PlacementTarget);
            if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.ThirdOctave.ToUpper())) {
                foreach (var d in data) {
                    if (d.Name.EndsWith("3")) {
                        d.ShowT = true;
                        UpdateGraphs(d);
                    }
                }
            }
            else if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.Octave.ToUpper())) {
                foreach (var d in data) {
                    if (d.Name.EndsWith("z")) {
                        d.ShowT = true;
                        UpdateGraphs(d);
                    }
                }
            }
            else {
                foreach (var d in data) {
                    if ((!d.Name.EndsWith("z")) || (d.Name.EndsWith("3"))) {
                        d.ShowT = true;
                        UpdateGraphs(d);
                    }
                }
            }

            var leqTypes = new List<GraphData>();
            var octaveTypes = new List<GraphData>();
            var thirdTypes = new List<GraphData>();
            foreach (var d in data) {
                if (d.Name.EndsWith("3")) {
                    thirdTypes.Add(d);
                }
                else if (d.Name.EndsWith("z")) {
                    octaveTypes.Add(d);
                }
                else {
                    leqTypes.Add(d);
                }

            }
            pnlTypesList.Children.Clear();

            if (thirdTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (octaveTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (leqTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
                pnlTypesList.Children.Add(expanderss);
            }
        }

        /// <summary>
        /// Ticks every kept band, redraws each one, then rebuilds the side panel grouped by name
        /// suffix.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e) {
            foreach (var d in data) {

                d.ShowT = true;
                UpdateGraphs(d);
            }
            var leqTypes = new List<GraphData>();
            var octaveTypes = new List<GraphData>();
            var thirdTypes = new List<GraphData>();
            foreach (var d in data) {
                if (d.Name.EndsWith("3")) {
                    thirdTypes.Add(d);
                }
                else if (d.Name.EndsWith("z")) {
                    octaveTypes.Add(d);
                }
                else {
                    leqTypes.Add(d);
                }

            }
            pnlTypesList.Children.Clear();

            if (thirdTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (octaveTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (leqTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
                pnlTypesList.Children.Add(expanderss);
            }
        }

        /// <summary>
        /// Unticks every kept band, redraws each one, then rebuilds the side panel the same way.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e) {
            foreach (var d in data) {
                d.ShowT = false;
                UpdateGraphs(d);
            }

            var leqTypes = new List<GraphData>();
            var octaveTypes = new List<GraphData>();
            var thirdTypes = new List<GraphData>();
            foreach (var d in data) {
                if (d.Name.EndsWith("3")) {
                    thirdTypes.Add(d);
                }
                else if (d.Name.EndsWith("z")) {
                    octaveTypes.Add(d);
                }
                else {
                    leqTypes.Add(d);
                }

            }
            pnlTypesList.Children.Clear();

            if (thirdTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (octaveTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
                pnlTypesList.Children.Add(expanderss);
            }

            if (leqTypes.Count > 0) {
                var expanderss = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
                pnlTypesList.Children.Add(expanderss);
            }
        }
        #endregion Click functions

    }
}
