/*
 * Exports time-history data to a file on a BackgroundWorker while this window shows what the
 * export is doing. Bw_DoWork gathers the series, builds the export data, writes the file and, if
 * asked, opens it. It reports each phase through ReportProgress with -1, which turns the bar
 * indeterminate and changes the label. The data-building step reports numeric progress only
 * through the shared dataProgress field, and a 500 ms timer copies that value to the bar on the UI
 * thread. When the worker ends, the timer stops, any error is shown and the window closes.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;


namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Interaction logic for THExportProgress.xaml
    /// </summary>
    partial class THExportProgress : Window {
        GraphUI thGraph;
        AdvancedExport ae;
        Func<string, string, TimeHistorySeries> loadTimeHistorySeries;

        BackgroundWorker bw;
        System.Timers.Timer timer;
        /// <summary>
        /// -1 means no numeric progress is available. The worker's callback writes this field and
        /// the timer thread reads it.
        /// </summary>
        double dataProgress = -1;

        internal THExportProgress(GraphUI thGraph, AdvancedExport ae, Func<string, string, TimeHistorySeries> loadTimeHistorySeries) {
            InitializeComponent();

            this.thGraph = thGraph;
            this.ae = ae;
            this.loadTimeHistorySeries = loadTimeHistorySeries;

            this.Title = Squid.Languages.Language.Export;

            proStatus.IsIndeterminate = true;
            lblStatus.Text = string.Format(Goldfish.Languages.Language.Exporting_, "");

            lblExportType.Text = string.Format(Goldfish.Languages.Language.ExportingXTo, Squid.Languages.Language.TimeHistory);
            lblExportFile.Text = ae.FileName;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += Bw_DoWork;
            bw.ProgressChanged += Bw_ProgressChanged;
            bw.RunWorkerCompleted += Bw_RunWorkerCompleted;

            bw.RunWorkerAsync();

            this.timer = new System.Timers.Timer(500);
            this.timer.Elapsed += timer_Elapsed;
            this.timer.Start();
        }

        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            this.timer.Stop();
            // While dataProgress is -1 the tick leaves the bar alone, so the phase messages from
            // Bw_ProgressChanged keep it indeterminate. The timer is stopped across the Invoke so
            // that ticks do not overlap.
            if (this.dataProgress != -1) {
                this.Dispatcher.Invoke(new Action(() => {
                    this.proStatus.IsIndeterminate = false;
                    this.proStatus.Value = this.dataProgress;
                }));
            }
            this.timer.Start();
        }

        private void Bw_DoWork(object sender, DoWorkEventArgs e) {
            List<SeriesBase> exportingSeries;

            // With no data types chosen, every series already on the graph is exported in its
            // sorted order; otherwise a series is built for each chosen type.
            if (ae.ExportDataTypes == null || ae.ExportDataTypes.Count == 0)
                exportingSeries = thGraph.SortedSeries.ToList();
            else {
                exportingSeries = new List<SeriesBase>();
                bw.ReportProgress(-1, Squid.Languages.Language.LoadingTimeHistory);

                foreach (var item in ae.ExportDataTypes) {
                    // A time-history series already on the graph with the same label is reused
                    // instead of being loaded again. SingleOrDefault throws if two such series
                    // share the label, which ends the worker with an error.
                    var existingSeries = thGraph.Series.SingleOrDefault(s => (s is TimeHistorySeries) && s.Label == item.DisplayName);

                    TimeHistorySeries series;
                    if (existingSeries != null) {
                        series = (TimeHistorySeries)existingSeries;
                    } else {
                        series = loadTimeHistorySeries(item.DataType, item.DisplayName);
                    }


                    // Weighting produces a new series, so a series reused from the graph is never
                    // changed.
                    if (!string.IsNullOrEmpty(item.FrequencyWeighting))
                        series = ApplyFrequencyWeighting(item.DataType, item.FrequencyWeighting, series);

                    exportingSeries.Add(series);
                }
            }

            bw.ReportProgress(-1, String.Format(Goldfish.Languages.Language.Exporting_, Squid.Languages.Language.TimeHistory));
            var data = ExportHelper.GetTimeHistoryExportData(exportingSeries, thGraph.Markers, ae.StartTime, ae.EndTime, new Action<double>(x => {
                this.dataProgress = x;
            }));
            // Reset once the data is built, so the timer stops overriding the indeterminate bar
            // that the following phase messages set.
            this.dataProgress = -1;

            bw.ReportProgress(-1, Goldfish.Languages.Language.SavingFile);
            ExportHelper.WriteTimeHistoryFile(ae.FileName, data);

            // This is set only after the file has been written, so a failed write leaves the last
            // export directory unchanged.
            ExportHelper.LastExportDirectory = Path.GetDirectoryName(ae.FileName);

            if (ae.OpenAfterSaving) {
                bw.ReportProgress(-1, Goldfish.Languages.Language.OpeningFile);
                // A failure to open the file is ignored, because by this point the file has
                // already been written.
                try {
                    Process.Start(ae.FileName);
                }
                catch (Exception) { }
            }
        }

        void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            if (e.ProgressPercentage == -1) {
                this.proStatus.IsIndeterminate = true;
            } else {
                this.proStatus.IsIndeterminate = false;
                this.proStatus.Value = e.ProgressPercentage;
            }
            // UserState is a string on every call here, because each ReportProgress call in
            // Bw_DoWork passes one.
            lblStatus.Text = e.UserState.ToString();
        }

        private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.timer.Stop();
            // An exception thrown in Bw_DoWork arrives here as e.Error and is shown before the
            // window closes.
            if (e.Error != null)
                MessageBox.Show(this, e.Error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e) {
        }



        /// <summary>
        /// Returns a copy of the series with the same style and its label suffixed by the
        /// weighting. Each value is shifted by the weighting offset for the band that the series'
        /// data type names.
        /// </summary>
        private static TimeHistorySeries ApplyFrequencyWeighting(string dataType, string freqWeighting, TimeHistorySeries thSeries) {
            var series = new TimeHistorySeries(
                thSeries.Label + " " + freqWeighting,
                thSeries.LineStyle,
                thSeries.LineThickness,
                thSeries.Colour,
                thSeries.SupportedApproximations,
                thSeries.SupportedRecalculation,
                thSeries.Integrator);

            Betta.Data.Calculation.FrequencyWeighting fw;

            // Only "A" is matched; any other non-empty weighting is treated as C.
            if (freqWeighting == "A")
                fw = Betta.Data.Calculation.FrequencyWeighting.A;
            else
                fw = Betta.Data.Calculation.FrequencyWeighting.C;

            Betta.Data.Calculation.OctaveHelper.OctaveBand ob;

            // Storage names ending in Hz3 are looked up among the third-octave bands, and all
            // others among the octave bands.
            if (dataType.EndsWith("Hz3")) {
                var thirdOctaveBands = Betta.Data.Calculation.OctaveHelper.GetThirdOctaveBands();
                ob = Betta.Data.Calculation.OctaveHelper.GetBand(x => x.StorageName == dataType, thirdOctaveBands);
            } else {
                var octaveBands = Betta.Data.Calculation.OctaveHelper.GetOctaveBands();
                ob = Betta.Data.Calculation.OctaveHelper.GetBand(x => x.StorageName == dataType, octaveBands);
            }

            double offset = Betta.Data.Calculation.OctaveHelper.GetWeightingOffset(fw, ob);

            foreach (TimeHistoryBlock b in thSeries.Blocks) {
                List<float> v2 = new List<float>();
                foreach (var v in b.Values) {
                    // Each value gets the offset and is rounded to two decimals, so 60.123 with an
                    // offset of 1.2 gives 61.32. Block start times and sample rates are kept.
                    v2.Add((float)Math.Round((v + offset), 2));
                }
                var tb2 = new TimeHistoryBlock(b.StartTime, b.SampleRate, v2);
                series.AddBlock(tb2);
            }

            return series;
        }
    }
}
