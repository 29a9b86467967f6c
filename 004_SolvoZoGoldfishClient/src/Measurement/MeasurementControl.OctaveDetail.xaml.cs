using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// The members of MeasurementControl that its other parts call and no part held: the octave
    /// view and its time-history range, the detail table's date, time and status cells, and the
    /// handlers of the time history and summary previews.
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        #region Time history

        /// <summary>The check boxes of the third-octave traces in the time history edit list.</summary>
        private IEnumerable<CheckBox> thThirdOctavesList
        {
            get
            {
                return pnlTHEditList.Children.OfType<RadExpander>()
                    .Where(x => Equals(x.Header, Goldfish.Languages.Language._13Octave))
                    .SelectMany(x => x.ChildrenOfType<CheckBox>());
            }
        }

        /// <summary>
        /// Shows the time history tab; with reload set, the time history is loaded again (after a
        /// partial download brought in more data).
        /// </summary>
        private void ShowTimeHistory(bool reload)
        {
            if (reload)
            {
                timeHistoryLoaded = false;
                // The download brought time histories that the view read when it opened: they are
                // read again, and the tab, removed when there were none, comes back in its place.
                bool hadOctaveTimeHistory = HasOctaveTimeHistory;
                availableTimeHistory = core.GetAvailableTimeHistory(measurement, out thSampleRate);
                availableOctaveTimeHistory = core.GetAvailableOctaveTimeHistory(measurement, out octaveSampleRate);
                HasTimeHistory = availableTimeHistory.Count > 0 || availableOctaveTimeHistory.Count > 0;
                HasOctaveTimeHistory = availableOctaveTimeHistory.Count > 0;
                if (HasOctaveTimeHistory && !hadOctaveTimeHistory)
                {
                    graphMainTimeHistory.GotoFrequencyClicked += new SolvoZo.Betta.GUI.Drawing.GraphUI.GotoFrequencyClickedHandler(graphMainTimeHistory_GotoFrequencyClicked);
                }
                if (HasTimeHistory && !tabMain.Items.Contains(tabTimeHistory))
                {
                    tabMain.Items.Insert(1, tabTimeHistory);
                }
                // The snippets, which only the summary's time history branch read, are read again and
                // handed to the three snippet graphs as after an audio download.
                DownloadAudioFinished(true);
                summaryLoaded = false;
            }
            gridDownloadTimeHist.Visibility = Visibility.Collapsed;
            // Going through -1 makes the tab load again even when it is already selected.
            tabMain.SelectedIndex = -1;
            tabMain.SelectedItem = tabTimeHistory;
        }

        #endregion

        #region Detail table

        /// <summary>Adds the date and the time of sample index (counted from the start) to a row.</summary>
        private void AddDetailDateTime(double sampleRate, int index, IList<object> values)
        {
            DateTime time = Converter.AddSecondsAccurately(measurement.StartTime, index / sampleRate);
            values.Add(time.ToShortDateString());
            values.Add(time.ToLongTimeString());
        }

        /// <summary>
        /// Adds the status cell to each row: the names of the markers that cover the row's time,
        /// or an empty cell.
        /// </summary>
        private void AddStatusFromMarkers(GoldfishMeasurement source, List<IList<object>> rows, double sampleRate)
        {
            List<Marker> rowMarkers = source.GetTHAudioMarkers(core) ?? new List<Marker>();
            for (int i = 0; i < rows.Count; i++)
            {
                DateTime time = Converter.AddSecondsAccurately(source.StartTime, i / sampleRate);
                rows[i].Add(string.Join(", ", rowMarkers.Where(m => m.Start <= time && time < m.End).Select(m => m.Name)));
            }
        }

        /// <summary>Fills the detail table with the octave time history, sample by sample.</summary>
        private void btnLoadOTHDetail_Click(object sender, RoutedEventArgs e)
        {
            LoadDetailTimeHistory(bw2_DoWork);
        }

        /// <summary>Fills the detail table with the third-octave time history, sample by sample.</summary>
        private void btnLoadTOTHDetail_Click(object sender, RoutedEventArgs e)
        {
            LoadDetailTimeHistory(bw3_DoWork);
        }

        private void LoadDetailTimeHistory(DoWorkEventHandler work)
        {
            Mouse.SetCursor(Cursors.Wait);
            lstDetailTimeHistory.IsEnabled = false;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += work;
            bw.RunWorkerCompleted += bwDetail_RunWorkerCompleted;
            bw.RunWorkerAsync();
        }

        /// <summary>One column for each name in detailTHColumns, bound to the same cell of each row.</summary>
        private void bwDetail_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
            lstDetailTimeHistory.IsEnabled = true;
            if (e.Error != null || detailTHColumns == null)
            {
                return;
            }
            lstDetailTimeHistory.ItemsSource = null;
            lstDetailTimeHistory.Columns.Clear();
            for (int i = 0; i < detailTHColumns.Count; i++)
            {
                lstDetailTimeHistory.Columns.Add(new GridViewDataColumn { Header = detailTHColumns[i], DataMemberBinding = new System.Windows.Data.Binding("[" + i + "]") });
            }
            lstDetailTimeHistory.ItemsSource = detailTHValues;
        }

        #endregion

        #region Octave view

        /// <summary>
        /// Draws the band chart from octaveGraphData in the chosen frequency weighting (A, C or
        /// else Z), marking the highest band and the tonal bands as the view settings ask.
        /// </summary>
        private void RefreshOctaveView()
        {
            if (octaveGraphSeries == null || octaveGraphData == null)
            {
                return;
            }

            bool third = radOctave13.IsChecked == true;
            OctaveHelper.OctaveBand[] bands = third ? thirdOctaveBands : octaveBands;
            List<float> values;
            List<bool> tones;
            int highest;
            Brush fill;
            if (chkOctaveA.IsChecked == true)
            {
                values = octaveGraphData.Values_A;
                tones = octaveGraphData.Tone_A;
                highest = octaveGraphData.Highest_A;
                fill = third ? BarGraph.ThirdOctaveBarBrush_A : BarGraph.OctaveBarBrush_A;
            }
            else if (chkOctaveC.IsChecked == true)
            {
                values = octaveGraphData.Values_C;
                tones = new List<bool>();
                highest = octaveGraphData.Highest_C;
                fill = third ? BarGraph.ThirdOctaveBarBrush_C : BarGraph.OctaveBarBrush_C;
            }
            else
            {
                values = octaveGraphData.Values_Z;
                tones = octaveGraphData.Tone_Z;
                highest = octaveGraphData.Highest_Z;
                fill = third ? BarGraph.ThirdOctaveBarBrush_Z : BarGraph.OctaveBarBrush_Z;
            }

            NameValueTypeSeriesItem item = new NameValueTypeSeriesItem(typeof(BarSeries));
            int count = bands == null ? 0 : Math.Min(bands.Length, values.Count);
            for (int x = 0; x < count; x++)
            {
                bool isHighest = showHighestHighlighting && x == highest;
                bool isTone = showToneHighlighting && x < tones.Count && tones[x];
                Brush stroke = isHighest && isTone ? BarGraph.BarStroke_Tone_Highest : isHighest ? BarGraph.BarStroke_Highest : isTone ? BarGraph.BarStroke_Tone : BarGraph.BarStroke;
                item.DataPoints.Add(new NameValueBarDataPoint(bands[x].ShortName, values[x], fill, stroke, isHighest || isTone ? 2 : 1));
            }

            octaveGraphSeries.Clear();
            if (count > 0)
            {
                octaveGraphSeries.Add(item);
            }
        }

        /// <summary>
        /// Fills the band list and octaveGraphData with the energy average of each band over the
        /// time history samples start to end (end not included), then redraws the chart.
        /// </summary>
        private void RefreshOctaveTimeHistory(int start, int end, bool octave)
        {
            IList<Tuple<DateTime, byte[]>> data = octave ? octaveTHData : thirdoctaveTHData;
            string parameterData = octave ? octaveParameterData : thirdoctaveParameterData;
            OctaveHelper.OctaveBand[] bands = octave ? octaveBands : (OctaveHelper.OctaveBand[])thirdOctaveBands;
            if (data == null || bands == null)
            {
                return;
            }

            double[] energy = new double[bands.Length];
            int samples = 0;
            int index = 0;
            foreach (Tuple<DateTime, byte[]> block in data)
            {
                foreach (IList<float> levels in OctaveTHHelper.ReadLevels(block.Item2, parameterData))
                {
                    if (index >= start && index < end)
                    {
                        for (int b = 0; b < bands.Length && b < levels.Count; b++)
                        {
                            energy[b] += Math.Pow(10, levels[b] / 10.0);
                        }
                        samples++;
                    }
                    index++;
                }
            }

            octaveGraphData.Clear();
            List<OctaveListItem> aoi = new List<OctaveListItem>();
            for (int b = 0; b < bands.Length; b++)
            {
                float z = samples > 0 ? (float)(10 * Math.Log10(energy[b] / samples)) : 0;
                float a = z + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, bands[b]);
                float c = z + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.C, bands[b]);
                octaveGraphData.Values_Z.Add(z);
                octaveGraphData.Values_A.Add(a);
                octaveGraphData.Values_C.Add(c);
                OctaveListItem listItem = AcousticValueToOctaveListItem(new AcousticValue(bands[b].FullName, z, "dB"));
                listItem.A = core.ShowDecimalPlaces(a);
                listItem.C = core.ShowDecimalPlaces(c);
                aoi.Add(listItem);
            }

            if (aoi.Count > 0)
            {
                octaveGraphData.Highest_Z = octaveGraphData.Values_Z.IndexOf(octaveGraphData.Values_Z.Max());
                octaveGraphData.Highest_A = octaveGraphData.Values_A.IndexOf(octaveGraphData.Values_A.Max());
                octaveGraphData.Highest_C = octaveGraphData.Values_C.IndexOf(octaveGraphData.Values_C.Max());
                aoi[octaveGraphData.Highest_Z].IsHighest = true;
                aoi[octaveGraphData.Highest_A].IsHighestA = true;
                aoi[octaveGraphData.Highest_C].IsHighestC = true;

                // Tones are found in third octaves only, as in the overall view.
                if (!octave)
                {
                    octaveGraphData.Tone_Z.AddRange(measurement.DetectTone(octaveGraphData.Values_Z, false));
                    octaveGraphData.Tone_A.AddRange(measurement.DetectTone(octaveGraphData.Values_A, true));
                    for (int x = 0; x < aoi.Count; x++)
                    {
                        aoi[x].IsTone = x < octaveGraphData.Tone_Z.Count && octaveGraphData.Tone_Z[x];
                        aoi[x].IsToneA = x < octaveGraphData.Tone_A.Count && octaveGraphData.Tone_A[x];
                    }
                }
            }

            lstOctaves.ItemsSource = aoi;
            RefreshOctaveView();
        }

        /// <summary>Loads the octave (argument true) or third-octave time history in the background.</summary>
        private void bwOctave_DoWork(object sender, DoWorkEventArgs e)
        {
            bool octave = (bool)e.Argument;
            if (octave && octaveTHData == null)
            {
                octaveTHData = core.GetOctaveTimeHistory(measurement, out octaveSampleRate, out octaveParameterData);
            }
            else if (!octave && thirdoctaveTHData == null)
            {
                thirdoctaveTHData = core.GetThirdOctaveTimeHistory(measurement, out octaveSampleRate, out thirdoctaveParameterData);
            }

            IList<Tuple<DateTime, byte[]>> data = octave ? octaveTHData : thirdoctaveTHData;
            string parameterData = octave ? octaveParameterData : thirdoctaveParameterData;
            int count = 0;
            if (data != null)
            {
                foreach (Tuple<DateTime, byte[]> block in data)
                {
                    count += OctaveTHHelper.ReadLevels(block.Item2, parameterData).Count;
                }
            }
            e.Result = Tuple.Create(octave, count);
        }

        /// <summary>Sets the time range slider over all samples and shows their average.</summary>
        private void bwOctave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
            RemoveBusyAdorner(gridOctave);
            if (e.Error != null || scrlOctaveTime == null)
            {
                return;
            }

            Tuple<bool, int> result = (Tuple<bool, int>)e.Result;
            octaveTHLoaded = true;
            scrlOctaveTime.Minimum = 0;
            scrlOctaveTime.Maximum = result.Item2;
            scrlOctaveTime.SelectionStart = 0;
            scrlOctaveTime.SelectionEnd = result.Item2;
            RefreshOctaveTimeHistory(0, result.Item2, result.Item1);
        }

        private void scrlOctaveTime_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (octaveTHLoaded && radOctaveTimeHistory.IsChecked == true)
            {
                RefreshOctaveTimeHistory((int)scrlOctaveTime.SelectionStart, (int)scrlOctaveTime.SelectionEnd, radOctave11.IsChecked == true);
            }
        }

        /// <summary>Moves the audio snippets of the octave tab to the range chosen on the slider.</summary>
        private void scrlOctaveTime_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!octaveTHLoaded || octaveSampleRate <= 0)
            {
                return;
            }
            DateTime start = Converter.AddSecondsAccurately(measurement.StartTime, scrlOctaveTime.SelectionStart / octaveSampleRate);
            DateTime end = Converter.AddSecondsAccurately(measurement.StartTime, scrlOctaveTime.SelectionEnd / octaveSampleRate);
            graphAudioSnippets2.Shift(start, end, false);
        }

        /// <summary>A click on a bar selects the same band in the band list.</summary>
        private void graphOctave_SelectionChanged(object sender, ChartSelectionChangedEventArgs e)
        {
            if (e.AddedPoints == null || e.AddedPoints.Count == 0)
            {
                return;
            }
            NameValueBarDataPoint point = e.AddedPoints[0].DataItem as NameValueBarDataPoint;
            IList<OctaveListItem> items = lstOctaves.ItemsSource as IList<OctaveListItem>;
            if (point == null || items == null || octaveGraphSeries.Count == 0)
            {
                return;
            }
            int index = octaveGraphSeries[0].DataPoints.IndexOf(point);
            if (index >= 0 && index < items.Count)
            {
                lstOctaves.SelectedItem = items[index];
            }
        }

        #endregion

        #region Summary previews

        /// <summary>
        /// Another summary view picked from the list becomes the current one (kept for the
        /// family when the control unloads), and the summary tab is built again with it.
        /// </summary>
        private void lstSummaryView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SummaryViewInfo view = lstSummaryView.SelectedItem as SummaryViewInfo;
            if (view == null || view == lblSummaryView.Tag)
            {
                return;
            }
            CurrentSummary = view;
            summaryLoaded = false;
            tabMain.SelectedIndex = -1;
            tabMain.SelectedItem = tabSummary;
        }

        /// <summary>Draws the time history preview again at the image's new size.</summary>
        private void imgTimeHistory_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (graphTimeHistory != null && e.NewSize.Width >= 1 && e.NewSize.Height >= 1)
            {
                graphTimeHistory.Width = (int)e.NewSize.Width;
                graphTimeHistory.Height = (int)e.NewSize.Height;
                imgTimeHistory.Source = graphTimeHistory.DrawBitmapSource();
            }
        }

        /// <summary>Draws the audio snippet preview again at the image's new size.</summary>
        private void imgAudioSnippets_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (snippetGraph != null && e.NewSize.Width >= 1 && e.NewSize.Height >= 1)
            {
                snippetGraph.Width = (int)e.NewSize.Width;
                snippetGraph.Height = (int)e.NewSize.Height;
                imgAudioSnippets.Source = snippetGraph.DrawBitmapSource();
            }
        }

        #endregion
    }
}
