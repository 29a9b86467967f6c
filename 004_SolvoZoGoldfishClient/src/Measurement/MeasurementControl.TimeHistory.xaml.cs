/*
 * Builds and drives the time-history views of one measurement: a tabular detail view of octave or
 * third-octave levels, and a graph whose series the user picks from a checkbox panel. bw2_DoWork
 * and bw3_DoWork fill the shared detailTHValues rows and detailTHColumns headers from time-stamped
 * byte blocks, inserting zero-level rows where samples are missing. pnlTHEditList_Loaded starts a
 * BackgroundWorker whose DoWork loads the available type names and reports progress 1, so the UI
 * thread groups them into expanders, before it loads octave data and markers. RunWorkerCompleted
 * then applies saved or default selections and starts a repeating timer that calls
 * HideTimeHistorySelection. pnlTHEditList_CheckedUnchecked adds and removes time-history and
 * overall series, keeps timeHistorySelected in step with them, and stops that timer.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using static SolvoZo.Betta.Data.Calculation.OctaveHelper;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Goldfish.Data;
using SolvoZo.Localisation;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;

#endregion

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// Runs on a BackgroundWorker thread. It writes the same detailTHValues and detailTHColumns
        /// fields as bw3_DoWork, so whichever of the two ran last decides what those fields hold.
        /// </summary>
        private void bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            // The row list is reused across runs. Clearing it first keeps rows from an earlier
            // octave or third-octave load from mixing with this one.
            if (detailTHValues != null)
            {
                detailTHValues.Clear();
            }
            else
            {
                detailTHValues = new List<IList<object>>();
            }

            double octaveSampleRate;
            string octaveParameterData;
            // Each tuple pairs a timestamp with a raw byte block of levels. The sample rate and
            // the parameter string come back alongside, and the parameter string describes the
            // band layout used to decode the blocks.
            IList<Tuple<DateTime, byte[]>> octaveTHData = core.GetOctaveTimeHistory(measurement, out octaveSampleRate, out octaveParameterData);
            // No octave data at all disables the detail button. This setter is run on the UI
            // thread through the Dispatcher.
            if (octaveTHData == null)
            {
                this.Dispatcher.Invoke(() => { btnLoadOTHDetail.IsEnabled = false; });
                return;
            }

            // The band list comes from the same parameter string that ReadLevels decodes with, so
            // the band header columns built at the end follow the same layout as the decoded
            // levels.
            OctaveBand[] octaveBands = OctaveHelper.GetOctaveBands(octaveParameterData);

            // recordDateTime is the time at which the next row is expected to start. It begins at
            // the measurement start and is advanced past each block once that block's rows are
            // added.
            DateTime recordDateTime = measurement.StartTime;
            // The gap count and the running time both use the exact sample rate, so the two stay
            // consistent.
            int index = 0;
            foreach (Tuple<DateTime, byte[]> blockItem in octaveTHData)
            {
                DateTime blockEndTime = blockItem.Item1;
                byte[] timeHistory = blockItem.Item2;

                // Number of samples missing between the expected time and this block's timestamp.
                // Example: expected 10:00:00, block at 10:00:02, rate 8 per second gives diff 16,
                // so 16 filler rows are added. A fractional diff such as 2.5 yields 3 rows,
                // because the loop runs while i < diff. A zero or negative diff adds no rows.
                double diff = (blockEndTime.Subtract(recordDateTime).TotalSeconds * octaveSampleRate);
                if (diff > 0)
                {
                    for (int i = 0; i < diff; i++)
                    {
                        IList<object> values;
                        if (detailTHValues.Count > index && detailTHValues[index] != null)
                        {
                            values = detailTHValues[index];
                        }
                        else
                        {
                            // Capacity covers the band values plus the three extra cells: date,
                            // time and status.
                            values = new List<object>(octaveBands.Length + 3);
                            // AddDetailDateTime is given the row index and the sample rate and
                            // runs before any level is appended. This keeps the leading cells
                            // ahead of the band cells, matching the header order built below.
                            AddDetailDateTime(octaveSampleRate, index, values);
                            detailTHValues.Add(values);
                        }

                        for (int j = 0; j < octaveBands.Length; j++)
                        {
                            // Gap rows get one zero level per band, formatted the same way as real
                            // levels, so every row has the same number of cells.
                            values.Add(core.ShowDecimalPlaces(0f));
                        }

                        index++;
                    }
                }

                // Decodes the byte block into one inner list of levels per sample. Each inner list
                // becomes one row.
                IList<IList<float>> levels = OctaveTHHelper.ReadLevels(timeHistory, octaveParameterData);
                foreach (IList<float> levelItem in levels)
                {
                    IList<object> values;
                    if (detailTHValues.Count > index && detailTHValues[index] != null)
                    {
                        values = detailTHValues[index];
                    }
                    else
                    {
                        values = new List<object>(octaveBands.Length + 3);
                        AddDetailDateTime(octaveSampleRate, index, values);
                        detailTHValues.Add(values);
                    }

                    foreach (float level in levelItem)
                    {
                        // Levels are appended in decode order. The band header columns are in the
                        // band order from GetOctaveBands.
                        values.Add(core.ShowDecimalPlaces(level));
                    }

                    index++;
                }

                // The block's timestamp is treated as the time of its first row, so the next
                // expected time is that timestamp plus the block's duration. Example: 16 rows at 8
                // per second moves recordDateTime 2 seconds past the block time. The division is
                // floating-point because the rate is a double.
                recordDateTime = Converter.AddSecondsAccurately(blockEndTime, (levels.Count / octaveSampleRate));
            }

            // The header list is rebuilt on every run in the order Date, Time, one column per
            // band, Status.
            detailTHColumns = new List<String>();
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Date);
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Time);
            detailTHColumns.AddRange(octaveBands.Select(x => x.FullName));
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Status);

            // Runs after all rows exist and uses the same rate as the rows, so it can work on the
            // complete table.
            AddStatusFromMarkers(measurement, detailTHValues, octaveSampleRate);
        }

        /// <summary>
        /// Follows the same steps as bw2_DoWork, but for third-octave data. Only the data source,
        /// the band type and the button disabled when no data exists differ.
        /// </summary>
        private void bw3_DoWork(object sender, DoWorkEventArgs e)
        {
            if (detailTHValues != null)
            {
                detailTHValues.Clear();
            }
            else
            {
                detailTHValues = new List<IList<object>>();
            }

            double thirdOctaveSampleRate;
            string thirdOctaveParameterData;
            IList<Tuple<DateTime, byte[]>> thirdOctaveTHData = core.GetThirdOctaveTimeHistory(measurement, out thirdOctaveSampleRate, out thirdOctaveParameterData);
            if (thirdOctaveTHData == null)
            {
                // With no third-octave data, the third-octave detail button is disabled on the UI
                // thread and the table is left empty.
                this.Dispatcher.Invoke(() => { btnLoadTOTHDetail.IsEnabled = false; });
                return;
            }

            ThirdOctaveBand[] thirdOctaveBands = OctaveHelper.GetThirdOctaveBands(thirdOctaveParameterData);

            DateTime recordDateTime = measurement.StartTime;
            int index = 0;
            foreach (Tuple<DateTime, byte[]> blockItem in thirdOctaveTHData)
            {
                DateTime blockEndTime = blockItem.Item1;
                byte[] timeHistory = blockItem.Item2;

                // Gap count in samples, as in bw2_DoWork. Example: a 1-second gap at rate 10 adds
                // 10 zero rows.
                double diff = (blockEndTime.Subtract(recordDateTime).TotalSeconds * thirdOctaveSampleRate);
                if (diff > 0)
                {
                    for (int i = 0; i < diff; i++)
                    {
                        IList<object> values;
                        if (detailTHValues.Count > index && detailTHValues[index] != null)
                        {
                            values = detailTHValues[index];
                        }
                        else
                        {
                            values = new List<object>(thirdOctaveBands.Length + 3);
                            AddDetailDateTime(thirdOctaveSampleRate, index, values);
                            detailTHValues.Add(values);
                        }

                        for (int j = 0; j < thirdOctaveBands.Length; j++)
                        {
                            values.Add(core.ShowDecimalPlaces(0f));
                        }

                        index++;
                    }
                }

                IList<IList<float>> levels = OctaveTHHelper.ReadLevels(timeHistory, thirdOctaveParameterData);
                foreach (IList<float> levelItem in levels)
                {
                    IList<object> values;
                    if (detailTHValues.Count > index && detailTHValues[index] != null)
                    {
                        values = detailTHValues[index];
                    }
                    else
                    {
                        values = new List<object>(thirdOctaveBands.Length + 3);
                        AddDetailDateTime(thirdOctaveSampleRate, index, values);
                        detailTHValues.Add(values);
                    }

                    foreach (float level in levelItem)
                    {
                        values.Add(core.ShowDecimalPlaces(level));
                    }

                    index++;
                }

                // Advances the expected time by the duration of this block's rows, using the
                // third-octave rate.
                recordDateTime = Converter.AddSecondsAccurately(blockEndTime, (levels.Count / thirdOctaveSampleRate));
            }

            detailTHColumns = new List<String>();
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Date);
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Time);
            // Each third-octave band is cast to OctaveBand to get FullName for the column header.
            // The selection panel instead shows FullName3 for these bands.
            detailTHColumns.AddRange(thirdOctaveBands.Select(x => ((OctaveBand)x).FullName));
            detailTHColumns.Add(SolvoZo.Squid.Languages.Language.Status);

            // Status is filled last, timed with the third-octave rate.
            AddStatusFromMarkers(measurement, detailTHValues, thirdOctaveSampleRate);
        }

        /// <summary>
        /// Shows a wait cursor and a busy overlay while a BackgroundWorker loads the data.
        /// WorkerReportsProgress must be true, because the selection panel is built from the
        /// progress callback.
        /// </summary>
        private void pnlTHEditList_Loaded(object sender, RoutedEventArgs e)
        {
            Mouse.SetCursor(Cursors.Wait);

            ShowBusyAdorner(gridTimeHistory, gridTimeHistory);
            BackgroundWorker bw1 = new BackgroundWorker();
            bw1.DoWork += bwLoadTimeHist_DoWork;
            bw1.RunWorkerCompleted += bwLoadTimeHist_RunWorkerCompleted;
            bw1.ProgressChanged += bwLoadTimeHist_ProgressChanged;
            bw1.WorkerReportsProgress = true;
            bw1.RunWorkerAsync();

            // The graph stays hidden until bwLoadTimeHist_RunWorkerCompleted makes it visible
            // again.
            graphMainTimeHistory.Visibility = Visibility.Hidden;

            // Loaded can fire again whenever the panel is re-attached to the visual tree.
            // Unsubscribing here means the load starts only once per control.
            pnlTHEditList.Loaded -= pnlTHEditList_Loaded;
        }

        /// <summary>
        /// Raised on the UI thread when the worker was started from it, so the panel can be changed
        /// here. Progress value 1 is the only value DoWork reports, and it signals that
        /// availableTimeHistory is filled.
        /// </summary>
        private void bwLoadTimeHist_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
            {
                List<TimeHistoryGraphDataType> leqTypes;
                List<TimeHistoryGraphDataType> splTypes;
                List<TimeHistoryGraphDataType> peakTypes;
                List<TimeHistoryGraphDataType> movAvgTypes;
                List<TimeHistoryGraphDataType> octaveTypes;
                List<TimeHistoryGraphDataType> thirdTypes;
                List<TimeHistoryGraphDataType> lnsTypes;
                List<TimeHistoryGraphDataType> taktmaxTypes;
                List<TimeHistoryGraphDataType> miscTypes;
                GetAvailableTimeHistoryByCategory(out leqTypes, out splTypes, out peakTypes, out movAvgTypes, out octaveTypes, out thirdTypes, out lnsTypes, out taktmaxTypes, out miscTypes);

                // The panel is rebuilt from scratch so that a second report cannot duplicate
                // expanders.
                pnlTHEditList.Children.Clear();

                // Expanders appear in this fixed order, regardless of the order of the out
                // parameters. An empty category gets no expander.
                if (leqTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector("Leq", leqTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (peakTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage.Peak, peakTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (splTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector("SPL", splTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (movAvgTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage.MovingAverage, movAvgTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (lnsTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage.StatisticalLevels_Ln, lnsTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (taktmaxTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector("Takt-maximal", taktmaxTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (miscTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage.Miscellaneous, miscTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (octaveTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage._11Octave, octaveTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
                if (thirdTypes.Count > 0)
                {
                    RadExpander rExp = CreateTimeHistoryTypeSelector(GoldfishLanguage._13Octave, thirdTypes);
                    pnlTHEditList.Children.Add(rExp);
                }
            }
        }

        /// <summary>
        /// Sorts each available type name into a category list and picks the default type if none
        /// is set yet. Within the first loop the checks run in order and the first match wins.
        /// "LAeq" ends with "eq" and goes to Leq, "LAeqT1" fails that test and goes to moving
        /// average, "LCPeak" goes to Peak, and anything else, such as "LAF", goes to SPL.
        /// </summary>
        private void GetAvailableTimeHistoryByCategory(out List<TimeHistoryGraphDataType> leqTypes, out List<TimeHistoryGraphDataType> splTypes, out List<TimeHistoryGraphDataType> peakTypes, out List<TimeHistoryGraphDataType> movAvgTypes, out List<TimeHistoryGraphDataType> octaveTypes, out List<TimeHistoryGraphDataType> thirdTypes, out List<TimeHistoryGraphDataType> lnsTypes, out List<TimeHistoryGraphDataType> taktmaxTypes, out List<TimeHistoryGraphDataType> miscTypes)
        {
            leqTypes = new List<TimeHistoryGraphDataType>();
            splTypes = new List<TimeHistoryGraphDataType>();
            peakTypes = new List<TimeHistoryGraphDataType>();
            movAvgTypes = new List<TimeHistoryGraphDataType>();
            octaveTypes = new List<TimeHistoryGraphDataType>();
            thirdTypes = new List<TimeHistoryGraphDataType>();
            lnsTypes = new List<TimeHistoryGraphDataType>();
            taktmaxTypes = new List<TimeHistoryGraphDataType>();
            miscTypes = new List<TimeHistoryGraphDataType>();

            foreach (string item in availableTimeHistory)
            {
                // Names starting with "Lavg" or "TWA" count as Leq whatever their suffix.
                if (item.EndsWith("eq") || item.EndsWith("eqI") || item.StartsWith("Lavg") || item.StartsWith("TWA"))
                {
                    leqTypes.Add(new TimeHistoryGraphDataType(item, true, true));
                    if (item == "LAeq")
                    {
                        // LAeq is set as the default unconditionally, so it wins even when LAF
                        // came earlier in the list.
                        defaultAvailableTimeHistory = item;
                    }
                }
                else if (item.EndsWith("eqT1") || item.EndsWith("eqT2"))
                {
                    // The moving-average display name is built from the stored parameters for that
                    // type, so the label depends on the measurement.
                    string typeName = MovingAverageHelper.GetTypeName_Display(item, core.GetTimeHistoryParameters(measurement, item));
                    movAvgTypes.Add(new TimeHistoryGraphDataType(item, typeName, true, true));
                }
                else if (item.EndsWith("Peak"))
                {
                    peakTypes.Add(new TimeHistoryGraphDataType(item, true, true));
                }
                else
                {
                    // An SPL type is paired with a display name made by appending "Max". For
                    // example, "LAF" is shown as "LAFMax".
                    splTypes.Add(new TimeHistoryGraphDataType(item, item + "Max", true, true));
                    // LAF becomes the default only when nothing has been set yet. The field keeps
                    // its value across calls, so an earlier default is not replaced here.
                    if (defaultAvailableTimeHistory == null && item == "LAF")
                    {
                        defaultAvailableTimeHistory = item;
                    }
                }
            }
            foreach (string item in availableOctaveTimeHistory)
            {
                // "thirdoctave" is tested first because such names also contain "octave".
                // Reversing the checks would file third-octave entries as whole octaves.
                if (item.Contains("thirdoctave") && HasThirdOctave)
                {
                    // Each entry found adds one item per band. The HasThirdOctave and HasOctave
                    // flags must be true for the bands to be listed at all.
                    foreach (ThirdOctaveBand band in thirdOctaveBands)
                    {
                        thirdTypes.Add(new TimeHistoryGraphDataType(((OctaveBand)band).StorageName, band.FullName3, true, true));
                    }
                }
                else if (item.Contains("octave") && HasOctave)
                {
                    foreach (OctaveBand band in octaveBands)
                    {
                        octaveTypes.Add(new TimeHistoryGraphDataType(band.StorageName, band.FullName, true, true));
                    }
                }
            }
            // Probes Ln1 through Ln14 on the measurement and lists only those present. Each is
            // labelled with the stored value's Name.
            for (int i = 1; i <= 14; i++)
            {
                AcousticValue items = measurement.GetValue("Ln" + i);
                if (items != null)
                {
                    lnsTypes.Add(new TimeHistoryGraphDataType("Ln" + i, items.Name, false, true));
                }
            }

            // Takt-max types are offered only under the de-DE culture. Only LAFT3eq is checked for
            // presence, and when it exists all four variants are added.
            if (LocalisationHelper.GetCurrentCulture().Name == "de-DE")
            {
                if (measurement.GetValue("LAFT3eq") != null)
                {
                    taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT3eq", "LAFT3eq", false, true));
                    taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT5eq", "LAFT5eq", false, true));
                    taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT3eq", "LAIT3eq", false, true));
                    taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT5eq", "LAIT5eq", false, true));
                }
            }

            AcousticValue lae = measurement.GetValue("LAE");
            if (lae != null)
            {
                miscTypes.Add(new TimeHistoryGraphDataType(lae.Name, lae.Name, false, true));
            }

            // Last fallback: the first available type. If nothing is available, the default stays
            // null.
            if (defaultAvailableTimeHistory == null && availableTimeHistory.Count > 0)
            {
                defaultAvailableTimeHistory = availableTimeHistory[0];
            }
        }

        /// <summary>
        /// Sorts the given list in place by DataType and uses that same list as the ItemsSource.
        /// Enumerating the control's Items later therefore yields these same
        /// TimeHistoryGraphDataType objects.
        /// </summary>
        private RadExpander CreateTimeHistoryTypeSelector(string label, List<TimeHistoryGraphDataType> types)
        {
            types.Sort((x, y) => SortHelper.CompareValues(x.DataType, y.DataType));
            ItemsControl lstBox = new ItemsControl()
            {
                ItemTemplate = (DataTemplate)Resources["THEditItemTemplate"],
                ItemsSource = types,
                Background = Brushes.White,
                Margin = new Thickness(-5, 5, -5, 0),
                Padding = new Thickness(10, 0, 5, 10)
            };

            RadExpander rExp = new RadExpander()
            {
                Header = label,
                IsExpanded = true,
                Margin = new Thickness(5, 0, 5, 5),
                Content = lstBox
            };

            return rExp;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends. It returns early if the graph is gone, as
        /// DoWork also checks.
        /// </summary>
        private void bwLoadTimeHist_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (graphMainTimeHistory == null)
            {
                return;
            }

            graphMainTimeHistory.Visibility = Visibility.Visible;
            Mouse.SetCursor(Cursors.Arrow);

            RemoveBusyAdorner(gridTimeHistory);

            // With no audio snippets, rows 1 and 2 of the grid collapse to zero height. MinHeight
            // is cleared as well, so row 2 cannot keep any minimum height.
            if (snippets.Count == 0)
            {
                gridTimeHistory.RowDefinitions[1].Height = new GridLength(0);
                gridTimeHistory.RowDefinitions[2].Height = new GridLength(0);
                gridTimeHistory.RowDefinitions[2].MinHeight = 0;
            }

            List<String> formStateSelected = new List<string>();
            if (formState.State.ContainsKey("TimeHistoryTypes"))
            {
                // The saved state holds comma-separated DataType names, and empty entries are
                // dropped. For example, "LAeq,,LAF" restores LAeq and LAF.
                string[] items = formState.State["TimeHistoryTypes"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                formStateSelected.AddRange(items);
            }
            if (formStateSelected.Count == 0)
            {
                // Without saved names, only the default type is selected. If no default exists
                // this adds null, which matches no item.
                formStateSelected.Add(defaultAvailableTimeHistory);
            }
            foreach (RadExpander expander in pnlTHEditList.Children)
            {
                foreach (TimeHistoryGraphDataType item in ((ItemsControl)expander.Content).Items)
                {
                    bool selected = formStateSelected.Contains(item.DataType);
                    // Every item in every expander is set explicitly, so any item not named in the
                    // saved state is deselected.
                    item.ShowTimeHistory = selected;
                }
                ((ItemsControl)expander.Content).Items.Refresh();
            }

            // NoiseMonitoringMultiple is tested first and so wins when both flags are set. Each
            // type gets its own fixed axis range.
            if (measurement.Type.HasFlag(GoldfishMeasurementType.NoiseMonitoringMultiple))
            {
                graphMainTimeHistory.OverrideAxis(70, 150);
            }
            else if (measurement.Type.HasFlag(GoldfishMeasurementType.AircraftNoiseMonitoring))
            {
                graphMainTimeHistory.OverrideAxis(60, 150);
            }

            // The timer is created at ApplicationIdle priority, so it starts only after pending
            // layout and rendering work. System.Timers.Timer repeats by default, so the hide call
            // recurs every 4 seconds until the timer is stopped.
            Action action = () =>
            {
                hideTimeHistoryTimer = new Timer();
                hideTimeHistoryTimer.Elapsed += hideTimeHistoryTimer_Elapsed;
                hideTimeHistoryTimer.Interval = 4000;
                hideTimeHistoryTimer.Start();
            };
            this.Dispatcher.BeginInvoke(action, DispatcherPriority.ApplicationIdle);
        }

        private void hideTimeHistoryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread, so the UI change is marshalled onto the
            // Dispatcher.
            this.Dispatcher.Invoke(HideTimeHistorySelection);
        }

        /// <summary>
        /// Runs on the worker thread. The list of available types is fetched only when not already
        /// cached, and the same fetch also sets thSampleRate.
        /// </summary>
        private void bwLoadTimeHist_DoWork(object sender, DoWorkEventArgs e)
        {
            if (availableTimeHistory == null)
            {
                availableTimeHistory = core.GetAvailableTimeHistory(measurement, out thSampleRate);
            }

            ((BackgroundWorker)sender).ReportProgress(1);

            // The flags record which octave kinds are present. "thirdoctave" is checked first
            // because it also contains "octave".
            bool hasOctaveUnchecked = false;
            bool hasThirdOctaveUnchecked = false;
            foreach (String item in availableOctaveTimeHistory)
            {
                if (item.Contains("thirdoctave"))
                {
                    hasThirdOctaveUnchecked = true;
                }
                else if (item.Contains("octave"))
                {
                    hasOctaveUnchecked = true;
                }
            }

            if (hasThirdOctaveUnchecked && hasOctaveUnchecked)
            {
                // When both kinds are present, one call loads both.
                core.GetOctaveAndThirdTimeHistory(measurement, out octaveTHData, out thirdoctaveTHData, out octaveSampleRate, out octaveParameterData, out thirdoctaveParameterData);
            }
            else if (hasThirdOctaveUnchecked)
            {
                // When only third-octave data exists, its rate is written to the shared
                // octaveSampleRate field.
                thirdoctaveTHData = core.GetThirdOctaveTimeHistory(measurement, out octaveSampleRate, out thirdoctaveParameterData);
            }
            else if (hasOctaveUnchecked)
            {
                octaveTHData = core.GetOctaveTimeHistory(measurement, out octaveSampleRate, out octaveParameterData);
            }

            #region Loading Markers

            // The graph can be gone if the control was torn down during loading. Both this check
            // and the one after LoadMarkers stop before markers are assigned.
            if (graphMainTimeHistory == null)
            {
                return;
            }

            LoadMarkers();
            if (graphMainTimeHistory == null)
            {
                return;
            }
            // The main graph and the three snippet graphs all receive the same marker collection.
            graphMainTimeHistory.Markers = markers;
            graphAudioSnippets.Markers = markers;
            graphAudioSnippets2.Markers = markers;
            graphAudioSnippets3.Markers = markers;

            #endregion
        }

        /// <summary>
        /// Markers are loaded once and cached. CheckMarkers runs only after a fresh load.
        /// </summary>
        private void LoadMarkers()
        {
            if (markers == null)
            {
                markers = measurement.GetTHAudioMarkers(core, true);
                CheckMarkers();
            }
        }

        /// <summary>
        /// Handles check-box changes from anywhere in the panel. Only events that originate from a
        /// CheckBox whose DataContext is a TimeHistoryGraphDataType are processed.
        /// </summary>
        private void pnlTHEditList_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is CheckBox)
            {
                TimeHistoryGraphDataType item = ((FrameworkElement)e.OriginalSource).DataContext as TimeHistoryGraphDataType;
                if (item != null)
                {
                    // Series are matched by label against DisplayName. SingleOrDefault throws if
                    // two series of the same kind share a label, so each label may appear at most
                    // once per kind.
                    TimeHistorySeries series = (TimeHistorySeries)graphMainTimeHistory.Series.SingleOrDefault(s => s is TimeHistorySeries && s.Label == item.DisplayName);
                    OverallSeries overallSeries = (OverallSeries)graphMainTimeHistory.Series.SingleOrDefault(s => s is OverallSeries && s.Label == item.DisplayName);
                    if (item.ShowTimeHistory)
                    {
                        if (series == null)
                        {
                            TimeHistorySeries newSeries = LoadTimeHistorySeries(item.DataType, item.DisplayName);
                            if (newSeries != null)
                            {
                                System.Drawing.Color colour;
                                // A new time-history series takes the colour of an overall series
                                // already shown for the same item. The overall line's single block
                                // is then stretched to end at the latest block end of the time
                                // history.
                                if (overallSeries != null)
                                {
                                    colour = overallSeries.Colour;
                                    DateTime maxEndTime = newSeries.Blocks.Max(x => x.EndTime);
                                    overallSeries.Blocks[0].ChangeEndTime(maxEndTime);
                                }
                                else
                                {
                                    colour = graphMainTimeHistory.GetNextPalletteColour();
                                }

                                newSeries.ChangeColour(colour);
                                // The System.Drawing colour is copied into a WPF colour from red,
                                // green and blue only, so the item's colour is fully opaque.
                                item.Colour = Color.FromRgb(newSeries.Colour.R, newSeries.Colour.G, newSeries.Colour.B);

                                // An item stays in timeHistorySelected while either its time
                                // history or its overall series is shown.
                                if (!timeHistorySelected.Contains(item))
                                {
                                    timeHistorySelected.Add(item);
                                }
                                graphMainTimeHistory.Series.Add(newSeries);
                            }
                        }
                    }
                    else
                    {
                        if (series != null)
                        {
                            // The item is removed from the selected list only when both flags are
                            // off. Otherwise its other series keeps it listed.
                            if (!item.ShowTimeHistory && !item.ShowOverall)
                            {
                                timeHistorySelected.Remove(item);
                            }
                            graphMainTimeHistory.Series.Remove(series);
                        }
                    }

                    // The overall series is handled the same way as the time history, with colour
                    // and end time taken from an existing time-history series if one is shown.
                    if (item.ShowOverall)
                    {
                        if (overallSeries == null)
                        {
                            OverallSeries newOverallSeries = LoadOverallSeries(item.DataType, item.DisplayName);
                            if (newOverallSeries != null)
                            {
                                System.Drawing.Color colour;
                                if (series != null)
                                {
                                    colour = series.Colour;
                                    DateTime maxEndTime = series.Blocks.Max(x => x.EndTime);
                                    newOverallSeries.Blocks[0].ChangeEndTime(maxEndTime);
                                }
                                else
                                {
                                    colour = graphMainTimeHistory.GetNextPalletteColour();
                                }

                                newOverallSeries.ChangeColour(colour);
                                item.Colour = Color.FromRgb(newOverallSeries.Colour.R, newOverallSeries.Colour.G, newOverallSeries.Colour.B);

                                if (!timeHistorySelected.Contains(item))
                                {
                                    timeHistorySelected.Add(item);
                                }
                                graphMainTimeHistory.Series.Add(newOverallSeries);
                                // An Ln overall value needs its source time history for
                                // recalculation. That series is loaded once per Ln type and stored
                                // in extraRecalculationData under the type name, and the
                                // dictionary is handed to the graph again after each addition.
                                if (CalcHelper.IsLnType(item.DisplayName))
                                {
                                    String lnType;
                                    CalcHelper.GetLnIndexAndType(newOverallSeries.Label, out lnType);
                                    if (!extraRecalculationData.ContainsKey(lnType))
                                    {
                                        TimeHistorySeries lnSeries = LoadTimeHistorySeries(lnType, lnType);
                                        extraRecalculationData.Add(lnType, lnSeries);
                                        graphMainTimeHistory.ExtraRecalculationData = extraRecalculationData;
                                    }
                                }
                                else if (CalcHelper.IsTaktMaxType(item.DisplayName))
                                {
                                    int seconds;
                                    // For takt-max values, the helper returns the source type
                                    // name, and the seconds are read but not used here.
                                    string measPointTaktType = CalcHelper.GetTaktMaxTypeAndTime(newOverallSeries.Label, out seconds);
                                    if (!extraRecalculationData.ContainsKey(measPointTaktType))
                                    {
                                        TimeHistorySeries taktSeries = LoadTimeHistorySeries(measPointTaktType, measPointTaktType);
                                        extraRecalculationData.Add(measPointTaktType, taktSeries);
                                        graphMainTimeHistory.ExtraRecalculationData = extraRecalculationData;
                                    }
                                }
                                else if (item.DisplayName == "LAE")
                                {
                                    // LAE recalculates from LAeq. An LAeq series already on the
                                    // graph is reused, and one is loaded only when none is shown.
                                    if (!extraRecalculationData.ContainsKey("LAeq"))
                                    {
                                        TimeHistorySeries laeqSeries = graphMainTimeHistory.Series.FirstOrDefault(x => x is TimeHistorySeries && x.Label == "LAeq") as TimeHistorySeries;
                                        if (laeqSeries == null)
                                        {
                                            laeqSeries = LoadTimeHistorySeries("LAeq", "LAeq");
                                        }
                                        extraRecalculationData.Add("LAeq", laeqSeries);
                                        graphMainTimeHistory.ExtraRecalculationData = extraRecalculationData;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (overallSeries != null)
                        {
                            if (!item.ShowTimeHistory && !item.ShowOverall)
                            {
                                timeHistorySelected.Remove(item);
                            }
                            graphMainTimeHistory.Series.Remove(overallSeries);
                        }
                    }

                    // When the last series is removed, the graph is cleared before it is drawn.
                    if (graphMainTimeHistory.Series.Count == 0)
                    {
                        graphMainTimeHistory.Clear();
                    }
                    graphMainTimeHistory.Draw();

                    timeHistorySelected.Sort((x, y) => SortHelper.CompareValues(x.DataType, y.DataType));
                    // The sorted list is reassigned and refreshed because the list object itself
                    // is changed in place.
                    lstTimeHistorySelected.ItemsSource = timeHistorySelected;
                    lstTimeHistorySelected.Items.Refresh();

                    // The same axis ranges set on load are applied again after every change.
                    if (measurement.Type.HasFlag(GoldfishMeasurementType.NoiseMonitoringMultiple))
                    {
                        graphMainTimeHistory.OverrideAxis(70, 150);
                    }
                    else if (measurement.Type.HasFlag(GoldfishMeasurementType.AircraftNoiseMonitoring))
                    {
                        graphMainTimeHistory.OverrideAxis(60, 150);
                    }

                    CheckGraphApproximation();

                    // Any selection change cancels the automatic hiding of the selection panel,
                    // and the timer is disposed so it cannot fire again.
                    if (hideTimeHistoryTimer != null)
                    {
                        hideTimeHistoryTimer.Stop();
                        hideTimeHistoryTimer.Dispose();
                        hideTimeHistoryTimer = null;
                    }
                }
            }
        }
    }
}
