/*
 * Shows per-band statistical levels (Ln) for the chosen measurements as a bar chart and a table,
 * and fills the shared report data from the same numbers. When the page loads with the recalculate
 * flag set, it builds one Ln calculation per chosen Ln and band, runs them off the UI thread
 * through the DataManager, and stores the rounded, optionally A- or C-weighted results in a
 * band-by-Ln jagged array. The chart, table and report are all built from that array afterwards,
 * with extra series for the combined Leq and FMax, the overall per-band Leq and, for a single
 * measurement, the highest sample per band. State lives in instance fields between loads, so Clear
 * must empty the lists and chart before the next calculation appends to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.Legend;
using Telerik.Windows.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using SolvoZo.SMS.Error;
using Telerik.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Helper;
using System.Threading.Tasks;
using SolvoZo.AnalysisModules.Languages;
using SolvoZo.Betta.Report;
using static SolvoZo.Betta.Data.Calculation.OctaveHelper;


namespace SolvoZo.AnalysisModules
{	
    public partial class DisplayPage : Page
    {
        /// <summary>
        /// Settings object shared with the wizard; its recalculate and isBusy flags are read and
        /// written here, and it supplies the octave/third choice, the Ln list, the weighting and
        /// the Leq/FMax choices.
        /// </summary>
        WizardControl.LnSettings settings;
        WizardControl wizard;

        /// <summary>
        /// Band counts used to size and walk LnData and the report arrays; they must equal the
        /// lengths of the arrays returned by OctaveHelper, because loops index both with the same
        /// counter, and GetReportColumnsThirds and GetReportColumns read exactly 36 and 10 entries.
        /// </summary>
        const int NUMBER_OF_THIRD_BANDS = 36;
        const int NUMBER_OF_OCTAVE_BANDS = 10;

        DataManager dataManager;
        GoldfishGroup group;
        IList<GoldfishMeasurement> measurements;
        int numberOfLnValues;

        BusyAdorner busyAdorner;

        bool loaded;

        /// <summary>
        /// Band definitions fetched once in the constructor; their order fixes the row order of
        /// LnData, the index of each weighting offset and the order of the calculations.
        /// </summary>
        ThirdOctaveBand[] BandsThirds;
        OctaveBand[] BandsOctaves;
        /// <summary>
        /// Per-band dB offsets, index-aligned with whichever band array is in use; they are static,
        /// so every instance shares them, and Page_Loaded overwrites both before each calculation.
        /// </summary>
        static double[] AWeightingOffsets;
        static double[] CWeightingOffsets;

        /// <summary>
        /// Stays true until the first load finishes, so Clear skips emptying anything that has not
        /// been filled yet.
        /// </summary>
        bool firstCalculation = true;

        /// <summary>
        /// Combined Leq and largest FMax across the measurements, set by AddExtraBars and drawn as
        /// the two extra bars.
        /// </summary>
        float chosenLeq;
        float chosenLFMax;

        /// <summary>
        /// Jagged table with one row per band: element 0 holds the band's FullName and elements
        /// 1..numberOfLnValues hold the levels for each chosen Ln in ChosenLns order. The grid
        /// binds to it directly and the report uses a transposed copy.
        /// </summary>
        object[][] LnData;

        IList<Result> results;

        /// <summary>
        /// Calculations in Ln-major order (all bands for the first Ln, then all bands for the
        /// next); PopulateDataStore relies on this order to find each value by index.
        /// </summary>
        List<Calculation> calculations = new List<Calculation>();

        /// <summary>
        /// Chart values collected for the report while series are built; DisplayGraph and
        /// AddExtraBars append to it, and PrepareReport hands it over.
        /// </summary>
        List<GraphDataObject> graphDataForReport = new List<GraphDataObject>() ;

        /// <summary>
        /// Two report objects, one for octaves and one for thirds; PrepareReport patches labels on
        /// both, and btnReport_Click shows the one matching the current mode.
        /// </summary>
        OctaveLnReport report = new OctaveLnReport();
        ThirdOctaveLnReport reportThirds = new ThirdOctaveLnReport();

        /// <summary>
        /// Stores the collaborators, loads both band tables and sets the localized headers, titles
        /// and warning icon; no calculation happens until Page_Loaded.
        /// </summary>
        public DisplayPage(WizardControl.LnSettings settings, DataManager dataManager, IList<GoldfishMeasurement> list, GoldfishGroup group, WizardControl wizard)
        {
            InitializeComponent();

            this.settings = settings;
            this.group = group;
            this.wizard = wizard;
            this.dataManager = dataManager;
            measurements = list;

            BandsThirds = OctaveHelper.GetThirdOctaveBands();
            BandsOctaves = OctaveHelper.GetOctaveBands();

            tabGraph.Header = Squid.Languages.Language.Graph;
            tabTable.Header = Squid.Languages.Language.Table;
            axisHorChartLn.Title = Goldfish.Languages.Language.Band + " (Hz)";
            axisVertChartLn.Title = Squid.Languages.Language.Level_dB;
            mnuExportOctaveChart.Header = Squid.Languages.Language.Export;
            mnuTable2Export.Header = Squid.Languages.Language.Export;
            btnReport.Content = AnalysisModules.Languages.Language.CreateReport;
            btnSetup.Content = AnalysisModules.Languages.Language.BackToSetup;
            DisplayPg.Title = Squid.Languages.Language.Display;
            lblLnAccuracy.Text = Goldfish.Languages.Language.LnAccuracyWarning;
            lblLnAccuracyTooltip.Text =  Goldfish.Languages.Language.LnAccuracyWarningDescription;
            imgAccuracy.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
        }

        /// <summary>
        /// Rebuilds everything only when settings.recalculate is set, so coming back to this page
        /// without a settings change keeps the previous chart and table. The heavy work runs on a
        /// worker thread, and all control updates happen after the await, back on the UI thread.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (settings.recalculate == true)
            {
                if (loaded == false)
                {
                    loaded = true;
                }

                // Cached because ChosenLns is read by index elsewhere and the count sizes LnData
                // and the report arrays.
                numberOfLnValues = settings.ChosenLns.Count;

                // The offsets must be recomputed for the active band set, because the static
                // arrays may still hold the other mode's 10 or 36 entries from an earlier load.
                if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Octaves)
                {
                    AWeightingOffsets = GetAOffsets(BandsOctaves);
                    CWeightingOffsets = GetCOffsets(BandsOctaves);
                }
                else
                {
                    AWeightingOffsets = GetAOffsetsThirds(BandsThirds);
                    CWeightingOffsets = GetCOffsetsThirds(BandsThirds);
                }

                // Empties the previous run's calculations, columns, series, legend and report
                // data; without it the calculation list would grow, and PopulateDataStore's
                // indexes would still point at the old entries.
                Clear();

                try
                {
                    txtLoading.Text = Squid.Languages.Language.Loading;
                    txtLoading.Visibility = Visibility.Visible;

                    // isBusy stays true from here until the pipeline completes, or until the catch
                    // block resets it on failure.
                    settings.isBusy = true;

                    ShowBusyAdorner(grdMain, grdMain);
                    // Only data work runs on the worker thread; GetData touches no controls, and
                    // the chart and grid are built afterwards on the UI thread.
                    await Task.Run(() =>
                    {
                        GetData();
                    });

                    // Order matters: DisplayGraph and AddExtraBars fill graphDataForReport before
                    // PrepareReport hands it to the report, and every builder reads LnData from
                    // GetData.
                    DisplayGraph();
                    AddExtraBars();
                    if (settings.ShowOverall == true)
                    {
                        AddOverallGraph();
                    }
                    // The highest-sample series needs a single measurement's time history, so it
                    // is added only when exactly one measurement is shown; its values do not go
                    // into the report data.
                    if (settings.ShowMax == true && measurements.Count == 1)
                    {
                        await AddHighestSample();
                    }

                    DisplayTable();
                    PrepareReport();

                    txtLoading.Visibility = Visibility.Hidden;

                    RemoveBusyAdorner(grdMain);
                    settings.isBusy = false;
                    settings.recalculate = false;

                }
                catch (Exception ex)
                {
                    // Any exception thrown anywhere in the pipeline above shows the same warning
                    // text, is logged, clears the busy flag and sends the wizard back to the
                    // previous page; recalculate is left set, so the next load tries again.
                    MessageBox.Show(AnalysisModules.Languages.Language.InvalidMeasurementSampleRates, "NoiseTools", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Logger.Exception(ex, "ThirdLn Module");


                    settings.isBusy = false;
                    wizard.fraPages.GoBack();

                }

                // The warning row is given a height of 21 when at least one result carries
                // LnAccuracyWarning; otherwise its height is left untouched.
                if(results != null)
                {
                    foreach (var m in results)
                    {
                        if (m != null)
                        {
                            if (m.LnAccuracyWarning == true)
                            {
                                rowWarning.Height = new GridLength(21);
                            }
                        }
                    }
                }

                // Set after the first run, whether it succeeded or failed, so every later load
                // clears the old state first.
                firstCalculation = false;
            }
        }

        /// <summary>
        /// On the first call nothing has been built yet, so only later calls empty the calculation
        /// list, grid columns, chart series, legend and report data.
        /// </summary>
        private void Clear()
        {
            if (firstCalculation == false)
            {
                calculations.Clear();
                gridview.Columns.Clear();
                chartLn.Series.Clear();
                Legend.Items.Clear();
                graphDataForReport.Clear();
            }
        }

        /// <summary>
        /// Runs on a worker thread: the calculations must finish before LnData is allocated and
        /// filled from results.
        /// </summary>
        private void GetData()
        {
            DoCalculations();
            SetupDataStore();
            PopulateDataStore();
        }

        /// <summary>
        /// Builds one Ln calculation with fast time weighting for every pair of chosen Ln and band,
        /// Ln in the outer loop. With 2 Lns and octaves this gives 20 calculations: indexes 0–9 for
        /// the first Ln and 10–19 for the second.
        /// </summary>
        private void DoCalculations()
        {
            if (this.settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Octaves)
            {
                foreach (float Ln in settings.ChosenLns)
                {
                    foreach (OctaveBand module in this.BandsOctaves)
                    {
                        this.calculations.Add(new Calculation
                        {
                            DataType = module.FullName,
                            CalcType = CalculationType.Ln, 
                            Ln = Ln,
                            TimeWeighting = TimeWeighting.Fast
                        });
                    }
                }

                // All calculations run in one call over all measurements; only results[0] is read
                // afterwards.
                results = dataManager.PeriodicCalculation(PeriodType.None, new TimeSpan(), null, calculations, measurements);


            }
            else
            {
                foreach (float Ln in settings.ChosenLns)
                {
                    foreach (ThirdOctaveBand module in this.BandsThirds)
                    {
                        this.calculations.Add(new Calculation
                        {
                            DataType = module.FullName3,
                            CalcType = CalculationType.Ln,
                            Ln = Ln,
                            TimeWeighting = TimeWeighting.Fast
                        });

                    }
                }

                results = dataManager.PeriodicCalculation(PeriodType.None, new TimeSpan(), null, calculations, measurements);

            }
        }

        /// <summary>
        /// Allocates one row per band with numberOfLnValues + 1 slots and puts the band's FullName
        /// in slot 0; the level slots are filled by PopulateDataStore.
        /// </summary>
        private void SetupDataStore()
        {
            if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
            {
                this.LnData = new object[NUMBER_OF_THIRD_BANDS][];
                for (int i = 0; i < NUMBER_OF_THIRD_BANDS; i = i + 1)
                {
                    // Example: with 3 chosen Lns each row is [FullName, L1 value, L2 value, L3
                    // value].
                    LnData[i] = new object[numberOfLnValues + 1];
                    this.LnData[i][0] = this.BandsThirds[i].FullName;
                }
            }
            else
            {
                this.LnData = new object[NUMBER_OF_OCTAVE_BANDS][];
                for (int i = 0; i < NUMBER_OF_OCTAVE_BANDS; i = i + 1)
                {
                    LnData[i] = new object[numberOfLnValues + 1];
                    this.LnData[i][0] = this.BandsOctaves[i].FullName;
                }
            }
        }

        /// <summary>
        /// Fills each level slot from results[0], adding the A or C offset of that band when that
        /// weighting is chosen, and rounds to one decimal. Values are stored boxed as float, which
        /// the chart and report code unbox with a float cast.
        /// </summary>
        private void PopulateDataStore()
        {
            int numberOfBands;
            if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Octaves)
            {
                numberOfBands = NUMBER_OF_OCTAVE_BANDS;
            }
            else
            {
                numberOfBands = NUMBER_OF_THIRD_BANDS;
            }


            // j is the LnData slot (1-based), so the matching calculation block starts at (j - 1)
            // * numberOfBands. Example: octaves, j = 2, band i = 3 gives calculation 13, the
            // fourth band of the second Ln.
            for (int j = 1; j <= numberOfLnValues; j = j + 1)
            {
                switch (settings.Weighting)
                {
                    case FrequencyWeighting.A:
                        for (int i = 0; i < numberOfBands; i = i + 1)
                        {
                            // The offset is added before rounding, so a raw 62.34 with an offset
                            // of -1.9 is stored as 60.4.
                            LnData[i][j] = (float)(Math.Round(results[0].GetValue(this.calculations[(((j - 1) * numberOfBands) + i)]) + AWeightingOffsets[i], 1));
                        }
                        break;
                    case FrequencyWeighting.C:
                        for (int i = 0; i < numberOfBands; i = i + 1)
                        {
                            LnData[i][j] = (float)(Math.Round(results[0].GetValue(this.calculations[(((j - 1) * numberOfBands) + i)]) + CWeightingOffsets[i], 1));
                        }
                        break;
                    // Any weighting other than A or C is stored without an offset.
                    default:
                        for (int i = 0; i < numberOfBands; i = i + 1)
                        {
                            LnData[i][j] = (float)Math.Round((double)results[0].GetValue(this.calculations[(((j - 1) * numberOfBands) + i)]), 1);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the grid columns by hand: the first binds to row element 0 (band name), and the
        /// next one binds to element n+1 for the nth chosen Ln, headed "L" plus that Ln value.
        /// </summary>
        private void DisplayTable()
        {
            GridViewDataColumn bandColumn = new GridViewDataColumn();
            bandColumn.Header = Goldfish.Languages.Language.Band;
            bandColumn.ColumnGroupName = "Group";
            bandColumn.IsReadOnly = true;
            // Indexer bindings read directly from each object[] row of LnData, since the rows have
            // no named properties.
            bandColumn.DataMemberBinding = new System.Windows.Data.Binding("[0]");
            bandColumn.DataFormatString = "0.0";
            gridview.Columns.Add(bandColumn);

            for (int LnColumn = 0; LnColumn < numberOfLnValues; LnColumn = LnColumn + 1)
            {
                GridViewDataColumn column = new GridViewDataColumn();

                column.Header = "L" + Convert.ToString(settings.ChosenLns[LnColumn]);
                column.ColumnGroupName = "Group";
                column.IsReadOnly = true;
                column.DataMemberBinding = new System.Windows.Data.Binding(string.Format("[{0}]", LnColumn + 1));
                column.DataFormatString = "0.0";
                gridview.Columns.Add(column);
            }

            // Binding the jagged array makes each band one grid row.
            gridview.ItemsSource = LnData;
            
        }

        /// <summary>
        /// Adds one bar series per chosen Ln, taking its values from slot Ln of every LnData row,
        /// and records the same values in graphDataForReport, labelled with the "L" name of that
        /// Ln. Each series gets a legend entry whose colour is taken from the palette at the same
        /// position.
        /// </summary>
        private void DisplayGraph()
        {
            for (int Ln = 1; Ln <= numberOfLnValues; Ln = Ln + 1)
            {
                string name = "L" + Convert.ToString(settings.ChosenLns[Ln - 1]);

                List<NameValueDataPoint> dataPoints = new List<NameValueDataPoint>();
                BarSeries series = new BarSeries();

                if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
                {
                    for (int band = 0; band < NUMBER_OF_THIRD_BANDS; band++)
                    {
                        // The unbox to float is valid because PopulateDataStore stores float
                        // values in every level slot.
                        dataPoints.Add(new NameValueDataPoint { Name = BandsThirds[band].ShortName, Value = (float)LnData[band][Ln] });
                        graphDataForReport.Add(new GraphDataObject(BandsThirds[band].ShortName, (float)LnData[band][Ln], name));
                    }

                    series.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Name" };
                    series.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
                    series.ItemsSource = dataPoints;
                }
                else
                {

                    for (int band = 0; band < NUMBER_OF_OCTAVE_BANDS; band++)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = BandsOctaves[band].ShortName, Value = (float)LnData[band][Ln] });
                        graphDataForReport.Add(new GraphDataObject(BandsOctaves[band].ShortName, (float)LnData[band][Ln], name));
                    }

                    series.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Name" };
                    series.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
                    series.ItemsSource = dataPoints;
                }

                series.CombineMode = ChartSeriesCombineMode.None;

                // The palette depends only on the mode and the Ln count, so each pass assigns an
                // equivalent palette with one colour per Ln.
                if(settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
                {
                    chartLn.Palette = GreenSetup(numberOfLnValues);
                }
                else
                {
                    chartLn.Palette = BlueSetup(numberOfLnValues);
                }

                chartLn.Series.Add(series);

                LegendItem legendItem = new LegendItem();

                legendItem.Title = name;
                // The legend colour is taken by index, so the palette must have at least
                // numberOfLnValues entries, which GreenSetup and BlueSetup give.
                legendItem.MarkerFill = chartLn.Palette.GlobalEntries[Ln - 1].Fill;

                Legend.Items.Add(legendItem);
            }

        }

        /// <summary>
        /// Adds one extra series with two bars: the Leq combined over all measurements and the
        /// largest FMax among them, each chosen by the settings' strings. Both are also appended to
        /// the report data under the series name "Leq/LFMax".
        /// </summary>
        private void AddExtraBars()
        {
            List<System.Tuple<float, float>> LeqTuples = new List<System.Tuple<float, float>>();
            float maxLFTemp = 0;

            // Any LeqChoice other than "LAeq" or "LCeq" falls through to the Z-weighted Leq.
            if (settings.LeqChoice == "LAeq")
            {
                foreach (var m in measurements)
                {
                    LeqTuples.Add(System.Tuple.Create<float, float>(m.LAeq, (float)m.Duration.TotalSeconds));
                }
                // Each measurement contributes a pair of its level and its duration in seconds,
                // and Converter.CombineLeq turns the list into one level.
                chosenLeq = Converter.CombineLeq(LeqTuples);

            }
            else if (settings.LeqChoice == "LCeq")
            {
                foreach (var m in measurements)
                {
                    LeqTuples.Add(System.Tuple.Create<float, float>(m.LCeq, (float)m.Duration.TotalSeconds));
                }
                chosenLeq = Converter.CombineLeq(LeqTuples);

            }

            else
            {
                foreach (var m in measurements)
                {
                    LeqTuples.Add(System.Tuple.Create<float, float>(m.LZeq, (float)m.Duration.TotalSeconds));
                }
                chosenLeq = Converter.CombineLeq(LeqTuples);

            }


            // FMax is a running maximum that starts at 0, so if there are no measurements, no
            // stored values, or only values at or below 0, the bar shows 0.
            if (settings.LfmaxChoice == "LAFMax")
            {
                foreach (var m in measurements)
                {
                    if (m.LAFMax > maxLFTemp)
                    {
                       maxLFTemp = m.LAFMax;
                    }

                }
                chosenLFMax = maxLFTemp;

            }
            else if (settings.LfmaxChoice == "LCFMax")
            {
                foreach (var m in measurements)
                {
                    // LCFMax and LZFMax are read through GetValue, and measurements that return
                    // null are skipped rather than converted.
                    if (m.GetValue("LCFMax") != null)
                    {
                        if (ValueHelper.ToSingle(m.GetValue("LCFMax")) > maxLFTemp)
                        {
                            maxLFTemp = ValueHelper.ToSingle(m.GetValue("LCFMax"));
                        }
                    }

                }
                chosenLFMax = maxLFTemp;
            }

            else
            {
                foreach (var m in measurements)
                {
                    if (m.GetValue("LZFMax")!=null)
                    {
                        if (ValueHelper.ToSingle(m.GetValue("LZFMax")) > maxLFTemp)
                        {
                            maxLFTemp = ValueHelper.ToSingle(m.GetValue("LZFMax"));
                        }
                    }

                }
                chosenLFMax = maxLFTemp;

            }


            // This series keeps its own point template and the name "extra"; the Leq and FMax bars
            // sit on categories named after the choice strings, beside the band categories.
            BarSeries series1 = new BarSeries();

            List<NameValueDataPoint> dataPoints1 = new List<NameValueDataPoint>();

            dataPoints1.Add(new NameValueDataPoint { Name = settings.LeqChoice, Value = chosenLeq });
            dataPoints1.Add(new NameValueDataPoint { Name = settings.LfmaxChoice, Value = chosenLFMax });

            series1.CombineMode = ChartSeriesCombineMode.None;
            series1.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Name" };
            series1.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
            series1.ItemsSource = dataPoints1;
            series1.PointTemplate = (DataTemplate)this.Resources["lineExtraTemplate"];
            series1.Name = "extra";

            chartLn.Series.Add(series1);

            graphDataForReport.Add(new GraphDataObject(settings.LeqChoice, chosenLeq, "Leq/LFMax"));
            graphDataForReport.Add(new GraphDataObject(settings.LfmaxChoice, chosenLFMax, "Leq/LFMax"));
        }

        /// <summary>
        /// Draws, for each band, the Leq combined over all measurements from each measurement's
        /// stored band level and duration, then adds the band's A or C offset for those weightings.
        /// Weightings other than Z, A or C add no point for that band.
        /// </summary>
        private void AddOverallGraph()
        {
            BarSeries series = new BarSeries();

            List<NameValueDataPoint> dataPoints = new List<NameValueDataPoint>();

            series.PointTemplate = (DataTemplate)this.Resources["lineOverallTemplate"];

            if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
            {
                float Leq;

                // Index i matches the band position in the offset arrays, which Page_Loaded built
                // from the same band array.
                for (int i = 0; i < BandsThirds.Count(); i++)
                {
                    ThirdOctaveBand band = BandsThirds[i];

                    List<Tuple<float, float>> LeqTuples = new List<Tuple<float, float>>();

                    foreach (var m in measurements)
                    {
                        // The stored band value is read by the band's StorageName and converted
                        // with ValueHelper.ToSingle, then paired with the measurement's duration
                        // in seconds.
                        LeqTuples.Add(System.Tuple.Create(ValueHelper.ToSingle(m.GetValue(band.StorageName)), (float)m.Duration.TotalSeconds));
                    }

                        Leq = Converter.CombineLeq(LeqTuples);

                    // Unlike PopulateDataStore, these values are not rounded.
                    if (settings.Weighting == FrequencyWeighting.Z)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq });
                    }
                    else if (settings.Weighting == FrequencyWeighting.A)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq+ AWeightingOffsets[i] });
                    }
                    else if (settings.Weighting == FrequencyWeighting.C)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq+ CWeightingOffsets[i] });
                    }
       
                }
            }
            else
            {
                float Leq;

                for (int i = 0; i < BandsOctaves.Count(); i++)
                {
                    OctaveBand band = BandsOctaves[i];

                    List<Tuple<float, float>> LeqTuples = new List<Tuple<float, float>>();

                    foreach (var m in measurements)
                    {
                        LeqTuples.Add(System.Tuple.Create(ValueHelper.ToSingle(m.GetValue(band.StorageName)), (float)m.Duration.TotalSeconds));
                    }

                    Leq = Converter.CombineLeq(LeqTuples);

                    if (settings.Weighting == FrequencyWeighting.Z)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq });
                    }
                    else if (settings.Weighting == FrequencyWeighting.A)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq + AWeightingOffsets[i] });
                    }
                    else if (settings.Weighting == FrequencyWeighting.C)
                    {
                        dataPoints.Add(new NameValueDataPoint { Name = band.ShortName, Value = Leq + CWeightingOffsets[i] });
                    }

                }
            }    

            series.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Name" };
            series.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
            series.ItemsSource = dataPoints;
            series.Name = "overall";

            chartLn.Series.Add(series);

            LegendItem legendItem = new LegendItem();

            legendItem.Title = AnalysisModules.Languages.Language.OverallLeq;
            legendItem.MarkerFill = new SolidColorBrush(Colors.Orange);

            Legend.Items.Add(legendItem);
        }

        /// <summary>
        /// For one measurement, draws per band the largest level found in its octave or
        /// third-octave time history. The history is loaded and scanned on a worker thread, and the
        /// series is bound after the await on the UI thread.
        /// </summary>
        private async Task AddHighestSample()
        {
            BarSeries series = new BarSeries();

            List<NameValueDataPoint> dataPoints = new List<NameValueDataPoint>();

            series.PointTemplate = (DataTemplate)this.Resources["lineHighestTemplate"];

            series.CombineMode = ChartSeriesCombineMode.None;


            // dataPoints is only filled inside the task and is not read until the task has
            // finished, so the list is never touched from two threads at once.
            await Task.Run(() =>
                {
                    if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
                    {
                        double deltaSecs;
                        string[] thirdBands;
                        IList<IList<float>> spectraL10ArrayTemp = dataManager.GetThirdOctaveTimeHistory(measurements[0], out thirdBands, out deltaSecs, false);

                        for (int i = 0; i < thirdBands.Count(); i++)
                        {
                            // The outer list is walked over its entries and element i is taken
                            // from each, giving the maximum of band i across all time steps. Band
                            // names come from BandsThirds by the same index, so the returned band
                            // count must not exceed that array's length.
                            dataPoints.Add(new NameValueDataPoint { Name = BandsThirds[i].ShortName, Value = spectraL10ArrayTemp.Max(x => x[i]) });
                        }
                    }
                    else
                    {
                        double deltaSecs;
                        string[] octaveBands;
                        IList<IList<float>> spectraL10ArrayTemp = dataManager.GetOctaveTimeHistory(measurements[0], out octaveBands, out deltaSecs);

                        for (int i = 0; i < octaveBands.Count(); i++)
                        {
                            dataPoints.Add(new NameValueDataPoint { Name = BandsOctaves[i].ShortName, Value = spectraL10ArrayTemp.Max(x => x[i]) });
                        }
                    }

                });

            // Bound after the worker finishes, since binding a list while it is still being filled
            // would show partial data.
            series.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Name" };
            series.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
            series.ItemsSource = dataPoints;
            series.Name = "highest";

            chartLn.Series.Add(series);

            LegendItem legendItem = new LegendItem();

            legendItem.Title = AnalysisModules.Languages.Language.HighestSampleInPeriod;
            legendItem.MarkerFill = new SolidColorBrush(Colors.Red);

            Legend.Items.Add(legendItem);
        }

        /// <summary>
        /// Builds num colours stepping from (0,64,64) towards higher values, one step per Ln.
        /// Example: num = 3 gives steps of 64, 63 and 42, so the colours are (0,64,64),
        /// (64,127,106) and (128,190,148).
        /// </summary>
        private static ChartPalette GreenSetup(int num)
        {
            ChartPalette palette = new ChartPalette();

            // Integer division gives the step per channel, so the last colour stays at or below
            // 192, 255 and 192 and the byte casts do not wrap.
            int red = 192 / num;
            int green = 191 / num;
            int blue = 128 / num;

            for (int i = 0; i < num  ; i++)
            {
                Color c = Color.FromRgb((byte)(0 + (i * red)), (byte)(64 + (i * green)), (byte)(64 + (i * blue)));
                SolidColorBrush b = new SolidColorBrush(c);

                palette.GlobalEntries.Add(new PaletteEntry(b));
            }

            return palette;
        }

        /// <summary>
        /// Same scheme starting at (25,25,112). Example: num = 3 gives steps of 63, 67 and 43, so
        /// the colours are (25,25,112), (88,92,155) and (151,159,198).
        /// </summary>
        private static ChartPalette BlueSetup(int num)
        {
            ChartPalette palette = new ChartPalette();

            int red = 190 / num;
            int green = 203 / num;
            int blue = 130 / num;

            for (int i = 0; i < num; i++)
            {
                Color c = Color.FromRgb((byte)(25 + (i * red)), (byte)(25 + (i * green)), (byte)(112 + (i * blue)));
                SolidColorBrush b = new SolidColorBrush(c);

                palette.GlobalEntries.Add(new PaletteEntry(b));
            }

            return palette;
        }

        /// <summary>
        /// Writes the header fields, table title, table columns and graph data into the static
        /// ThirdLnReportData, which both report objects read. A single measurement gives its name,
        /// start time, duration and instrument; a group gives its name and the span from the
        /// earliest start to the latest end.
        /// </summary>
        private void PrepareReport()
        {
            if (measurements.Count == 1)
            {
                ThirdLnReportData.name = measurements[0].Name;
                ThirdLnReportData.startTime = measurements[0].StartTime;
                ThirdLnReportData.duration = measurements[0].EndTime - measurements[0].StartTime;
                ThirdLnReportData.instrument = measurements[0].Instrument;
            }
            else
            {
                // For a group, the duration row of both reports is relabelled as the end time and
                // shows endTime as text, and the instrument row is hidden and emptied, since
                // several instruments may be involved.
                ThirdLnReportData.name = group.Name;
                ThirdLnReportData.startTime = measurements.Min(m => m.StartTime);
                ThirdLnReportData.endTime = measurements.Max(m => m.EndTime);

                report.txtStartTime.Value = Helper.Localise("StartTime");
                report.txtDuration.Value = Helper.Localise("EndTime");
                this.report.txtDurationOutput.Value = ThirdLnReportData.endTime.ToString();
                report.txtInstrument.Visible = false;
                report.txtInstrumentOutput.Visible = false; ;
                report.txtInstrument.Value = "";
                report.txtInstrumentOutput.Value = "";

                reportThirds.txtStartTime.Value = Helper.Localise("StartTime");
                reportThirds.txtDuration.Value = Helper.Localise("EndTime");
                this.reportThirds.txtDurationOutput.Value = ThirdLnReportData.endTime.ToString();
                reportThirds.txtInstrument.Visible = false;
                reportThirds.txtInstrumentOutput.Visible = false; ;
                reportThirds.txtInstrument.Value = "";
                reportThirds.txtInstrumentOutput.Value = "";


            }

            // The title uses the plain band title for Z weighting; for A or C the weighting enum's
            // name is formatted into it.
            if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
            {
                if (settings.Weighting == FrequencyWeighting.Z)
                {
                    ThirdLnReportData.tableTitle = AnalysisModules.Languages.Language._13OctaveBands;
                }
                else
                {
                    ThirdLnReportData.tableTitle = String.Format(AnalysisModules.Languages.Language.XWeightedThirdOctaveBands, settings.Weighting);
                }

                // The report needs one row per Ln rather than one per band, so LnData is
                // transposed first; row 0 of the result holds the band names and is skipped by the
                // column builders.
                object[][] dataArray = BuildArrayForReportThirds(LnData);
                ThirdLnReportData.standardColumnsThirds = GetReportColumnsThirds(dataArray);
            }
            else
            {
                if(settings.Weighting == FrequencyWeighting.Z)
                {
                    ThirdLnReportData.tableTitle = AnalysisModules.Languages.Language._11OctaveBands;
                }
                else
                {
                    ThirdLnReportData.tableTitle = String.Format(AnalysisModules.Languages.Language.XWeightedOctaveBands, settings.Weighting);
                }

                object[][] dataArray = BuildArrayForReport(LnData);
                ThirdLnReportData.standardColumns = GetReportColumns(dataArray);
            }

            // Assigned last, after every series has added its values to the list.
            ThirdLnReportData.graphData = graphDataForReport;
        }

        /// <summary>
        /// Shows the report that matches the current mode; isBusy is set only while
        /// ReportHelper.Display runs.
        /// </summary>
        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            settings.isBusy = true;

            if (settings.OctavesOrThirds == SetupPage.OctavesOrThirds.Thirds)
            {
                ReportHelper.Display(reportThirds);
            }
            else
            {
                ReportHelper.Display(report);
            }

            settings.isBusy = false;

        }

        /// <summary>
        /// Transposes the band-by-Ln table into an Ln-by-band table of numberOfLnValues + 1 rows
        /// with NUMBER_OF_OCTAVE_BANDS columns. Example: with 2 Lns, lnData[3][2] (fourth band,
        /// second Ln) becomes temp[2][3].
        /// </summary>
        private object[][] BuildArrayForReport(object[][] lnData) 
        {
            object[][] temp = new object[this.numberOfLnValues + 1][];

            for (int n = 0; n <= numberOfLnValues; n++)
            {
                temp[n] = new object[NUMBER_OF_OCTAVE_BANDS];
            }

            // lnData must have at most NUMBER_OF_OCTAVE_BANDS rows, each with numberOfLnValues + 1
            // entries, which SetupDataStore guarantees for octave mode.
            for (int m = 0; m < lnData.Count(); m++)
            {
                for (int n = 0; n <= numberOfLnValues; n++)
                { 
                    temp[n][m] = lnData[m][n];               
                }
            }

            return temp;
        }

        /// <summary>
        /// Same transpose as BuildArrayForReport, sized for 36 third-octave bands.
        /// </summary>
        private object[][] BuildArrayForReportThirds(object[][] thirdlnData)
        {
            object[][] temp = new object[this.numberOfLnValues + 1][];

            for (int n = 0; n <= numberOfLnValues; n++)
            { 
                temp[n] = new object[NUMBER_OF_THIRD_BANDS];
            }

            for (int m = 0; m < thirdlnData.Count(); m++)
            {
                for (int n = 0; n <= numberOfLnValues; n++)
                {
                    temp[n][m] = thirdlnData[m][n];
                }
            }

            return temp;
        }

        /// <summary>
        /// Builds one report column per Ln from rows 1 and up of the transposed array, passing all
        /// 36 band values as floats; row 0 (band names) is never cast.
        /// </summary>
        private IOrderedEnumerable<ThirdOctaveBandColumn> GetReportColumnsThirds(object[][] data)
        {
            List<ThirdOctaveBandColumn> columns = new List<ThirdOctaveBandColumn>();

            for (int i = 1; i <= numberOfLnValues; i++)
            {
                columns.Add(new ThirdOctaveBandColumn("L" + Convert.ToString(settings.ChosenLns[i - 1]), (float)data[i][0], (float)data[i][1], (float)data[i][2], (float)data[i][3], (float)data[i][4], (float)data[i][5], (float)data[i][6], (float)data[i][7], (float)data[i][8],
                    (float)data[i][9], (float)data[i][10], (float)data[i][11], (float)data[i][12], (float)data[i][13], (float)data[i][14], (float)data[i][15], (float)data[i][16], (float)data[i][17],
                    (float)data[i][18], (float)data[i][19], (float)data[i][20], (float)data[i][21], (float)data[i][22], (float)data[i][23], (float)data[i][24], (float)data[i][25], (float)data[i][26],
                    (float)data[i][27], (float)data[i][28], (float)data[i][29], (float)data[i][30], (float)data[i][31], (float)data[i][32], (float)data[i][33], (float)data[i][34], (float)data[i][35]));
            }
            // The columns are returned sorted by their lValue, not in the order the Lns were
            // chosen.
            return columns.OrderBy(column => column.lValue);
        }

        private IOrderedEnumerable<OctaveBandColumn> GetReportColumns(object[][] data)
        {
            List<OctaveBandColumn> columns = new List<OctaveBandColumn>();

            for (int i = 1; i <= numberOfLnValues; i++)
            {
                columns.Add(new OctaveBandColumn("L" + Convert.ToString(settings.ChosenLns[i - 1]), (float)data[i][0], (float)data[i][1], (float)data[i][2], (float)data[i][3], (float)data[i][4], (float)data[i][5], (float)data[i][6], (float)data[i][7], (float)data[i][8], (float)data[i][9]));
            }
            return columns.OrderBy(column => column.lValue);
        }

        /// <summary>
        /// Fills an array index-aligned with the given bands, holding the A-weighting value from
        /// OctaveHelper for each band's Frequency; the other three offset builders follow the same
        /// pattern for C weighting and octave bands.
        /// </summary>
        private static double[] GetAOffsetsThirds(ThirdOctaveBand[] Abands)
        {
            int counter = 0;

            double[] offsets = new double[Abands.Count()];

            foreach (ThirdOctaveBand Band in Abands)
            {
                offsets[counter] = OctaveHelper.GetWeighting_A(Band.Frequency);
                counter++;
            }

            return offsets;
        }

        private static double[] GetCOffsetsThirds(ThirdOctaveBand[] Abands)
        {
            int counter = 0;

            double[] offsets = new double[Abands.Count()];

            foreach (ThirdOctaveBand Band in Abands)
            {
                offsets[counter] = OctaveHelper.GetWeighting_C(Band.Frequency);
                counter++;
            }

            return offsets;
        }

        /// <summary>
        /// Octave-band version of the A offsets; its length equals the number of octave bands,
        /// which PopulateDataStore and AddOverallGraph index with the same band counter.
        /// </summary>
        private static double[] GetAOffsets(OctaveBand[] Abands)
        {
            int counter = 0;

            double[] offsets = new double[Abands.Count()];

            foreach (OctaveBand band in Abands)
            {
                offsets[counter] = OctaveHelper.GetWeighting_A(band.Frequency);
                counter++;
            }

            return offsets;
        }

        private static double[] GetCOffsets(OctaveBand[] Abands)
        {
            int counter = 0;

            double[] offsets = new double[Abands.Count()];

            foreach (OctaveBand band in Abands)
            {
                offsets[counter] = OctaveHelper.GetWeighting_C(band.Frequency);
                counter++;
            }

            return offsets;
        }

        /// <summary>
        /// Returns to the setup page in the wizard's frame; this page's state stays in place until
        /// the next load with recalculate set.
        /// </summary>
        private void btnSetup_Click(object sender, RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        /// <summary>
        /// Exports the chart's parent element, so whatever sits beside the chart in that container
        /// is exported with it.
        /// </summary>
        private void mnuExportOctaveChart_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph(chartLn.Parent as FrameworkElement);
        }

        private void mnuDetailExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(gridview);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Any existing adorner is removed first, so only one busy adorner is ever tracked in the
        /// field.
        /// </summary>
        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            RemoveBusyAdorner(parent);
            busyAdorner = new BusyAdorner(adornedElement);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);

            // When the element has no adorner layer the adorner is not shown, but the field still
            // holds it, so RemoveBusyAdorner still clears it later.
            if (layer != null) layer.Add(busyAdorner);
        }

        /// <summary>
        /// Removes the tracked adorner from the parent's layer, if there is one, and clears the
        /// field, so repeated calls do nothing.
        /// </summary>
        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);

                if (layer != null) layer.Remove(busyAdorner);

                busyAdorner = null;
            }
        }

    }

  
}
