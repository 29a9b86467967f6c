/*
 * ReloadOctaveView rebuilds the octave panel of the measurement control from the current
 * measurement and the radio buttons: overall or time history, and 1/1 or 1/3 octave bands. It
 * first sets which panels are visible, then clears the shared octaveGraphData and refills it
 * together with the list of OctaveListItem rows. In the overall modes it reads a Z value per band,
 * adds A and C weighting offsets, marks the highest band of each, and adds NR and NC (1/1) or tone
 * flags (1/3) before handing off to RefreshOctaveView. In time history mode it fills zero
 * placeholders and starts a BackgroundWorker that runs bwOctave_DoWork and
 * bwOctave_RunWorkerCompleted. The lists in octaveGraphData stay index-aligned with the band array
 * in use and with the list rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Threading;
using System.ServiceModel.Discovery;
using System.Timers;
using System.Threading;
using Telerik.Windows.Controls;

using Microsoft.AspNetCore.SignalR.Client;

using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using static SolvoZo.Betta.Data.Calculation.OctaveHelper;
using SolvoZo.Goldfish.Data;

using LibLineSeries = Telerik.Windows.Controls.ChartView.LineSeries;
using LibBarSeries = Telerik.Windows.Controls.ChartView.BarSeries;
using LibTooltip = System.Windows.Controls.ToolTip;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        #region Variables


        #endregion
        #region Octave

        private void ReloadOctaveView()
        {
            // Returns without changing anything while any of these controls or the measurement is
            // null, or while noOctaveRefresh is set.
            if (lstOctaves == null || chartOctave == null || measurement == null || noOctaveRefresh)
                return;

            // The NR/NC border shows only for overall plus 1/1, which is the only branch below
            // that computes NR and NC.
            if (radOctaveOverall.IsChecked.Value && radOctave11.IsChecked.Value)
                bdrNRNC.Visibility = Visibility.Visible;
            else
                bdrNRNC.Visibility = Visibility.Collapsed;

            // The tone grid is hidden for 1/1 because tone detection runs only in the 1/3 overall
            // branch.
            if (radOctave11.IsChecked.Value)
                grdTone.Visibility = Visibility.Collapsed;
            else
                grdTone.Visibility = Visibility.Visible;

            // Stops and discards any existing octaveTimer before the data it could act on is
            // cleared below.
            if (octaveTimer != null)
            {
                octaveTimer.Stop();
                octaveTimer = null;
            }

            if (measurement.Overload)
                lblOverloadOctave.Visibility = Visibility.Visible;
            else
                lblOverloadOctave.Visibility = Visibility.Collapsed;

            // For Optimization measurements NR/NC is disabled here and also skipped at the NR/NC
            // step. Nothing in this method enables it again.
            if (measurement.Type.HasFlag(GoldfishMeasurementType.Optimization))
                bdrNRNC.IsEnabled = false;

            lstOctaves.SelectedItem = null;
            // The value lists below are only appended to, so without this Clear the values of an
            // earlier reload would stay in front and every band index would shift.
            octaveGraphData.Clear();

            if (radOctaveOverall.IsChecked.Value && radOctave11.IsChecked.Value)
            {
                // Set lstOctaves
                List<OctaveListItem> aoi = new List<OctaveListItem>();
                // Starts at 0, so if no band is above 0 dB, Highest_Z stays 0 and the first band
                // is marked. For example, values -3 and -1 leave index 0.
                float highestValue = 0;

                try
                {
                    int x = 0;
                    octaveGraphData.Highest_Z = 0;

                    foreach (var band in octaveBands)
                    {
                        // A band with no stored value is shown as 0 dB, so Values_Z and aoi still
                        // get one entry per band and stay aligned with octaveBands.
                        AcousticValue av = measurement.GetValue(band.StorageName);
                        if (av != null)
                            octaveGraphData.Values_Z.Add(av.ToSingle());
                        else
                        {
                            av = new AcousticValue(band.FullName, 0, "dB");
                            octaveGraphData.Values_Z.Add(0);
                        }

                        // The row is rebuilt with band.FullName, so the list shows the band's full
                        // name whatever name the stored value carries.
                        aoi.Add(AcousticValueToOctaveListItem(new AcousticValue(band.FullName, av.Value, av.Units)));

                        
                        // Strict > keeps the first of equal maxima. For example, 40, 52, 52 gives
                        // Highest_Z = 1.
                        if (octaveGraphData.Values_Z[x] > highestValue)
                        {
                            octaveGraphData.Highest_Z = x;
                            highestValue = octaveGraphData.Values_Z[x];
                        }
                        x++;
                    }

                    aoi[octaveGraphData.Highest_Z].IsHighest = true;

                    if (!measurement.Type.HasFlag(GoldfishMeasurementType.Optimization))
                    {
                        // NR and NC
                        OctaveBand nrTopBand, ncTopBand;
                        // NR and NC rows are appended after the band rows, so aoi ends up two
                        // items longer than Values_Z. The A and C loops run only to
                        // Values_Z.Count, so these two rows get no A or C value.
                        aoi.Add(AcousticValueToOctaveListItem(new AcousticValue("NR", OctaveHelper.FindNR(out nrTopBand, octaveGraphData.Values_Z, octaveBands), "dB")));
                        aoi.Add(AcousticValueToOctaveListItem(new AcousticValue("NC", OctaveHelper.FindNC(out ncTopBand, octaveGraphData.Values_Z, octaveBands), "dB")));

                        // Stores the index of the band that FindNR and FindNC reported through
                        // their out parameter, for use when the chart is drawn.
                        octaveGraphData.CriticalBand_NR = OctaveHelper.GetBandIndex(b => b == nrTopBand, octaveBands);
                        octaveGraphData.CriticalBand_NC = OctaveHelper.GetBandIndex(b => b == ncTopBand, octaveBands);
                    }

                    // If a NullReferenceException is caught before this line, the handler
                    // empties the list and the chart and stops, so no partial aoi is indexed.
                    lstOctaves.ItemsSource = aoi;
                }
                catch (NullReferenceException)
                {
                    // On a NullReferenceException the list and the graph data are emptied and an
                    // empty view is drawn. The method then returns before the A and C steps, which
                    // index aoi.
                    lstOctaves.ItemsSource = null;
                    octaveGraphData.Clear();
                    RefreshOctaveView();
                    return;
                }

                // Calculate A
                highestValue = 0;
                octaveGraphData.Highest_A = 0;
                for (int x = 0; x < octaveGraphData.Values_Z.Count; x++)
                {
                    // The A value is Z plus the A-weighting offset of the same band. For example,
                    // 60 dB with an offset of -16 gives 44 dB. Values_A is appended in band order,
                    // so its index x matches Values_Z and aoi.
                    octaveGraphData.Values_A.Add(octaveGraphData.Values_Z[x] + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, octaveBands[x]));
                    // Only the band rows get this formatted A text. The NR and NC rows lie beyond
                    // Values_Z.Count and are not reached.
                    aoi[x].A = core.ShowDecimalPlaces(octaveGraphData.Values_A[x]);

                    if (octaveGraphData.Values_A[x] > highestValue)
                    {
                        octaveGraphData.Highest_A = x;
                        highestValue = octaveGraphData.Values_A[x];
                    }

                }
                // Marks the row with the highest A value. As with Z, ties keep the first index and
                // an all-negative set marks index 0.
                aoi[octaveGraphData.Highest_A].IsHighestA = true;

                // Calculate C
                highestValue = 0;
                octaveGraphData.Highest_C = 0;
                for (int x = 0; x < octaveGraphData.Values_Z.Count; x++)
                {
                    // The C values are derived in the same way as A, using the C-weighting offset
                    // for each band.
                    octaveGraphData.Values_C.Add(octaveGraphData.Values_Z[x] + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.C, octaveBands[x]));
                    aoi[x].C = core.ShowDecimalPlaces(octaveGraphData.Values_C[x]);

                    if (octaveGraphData.Values_C[x] > highestValue)
                    {
                        octaveGraphData.Highest_C = x;
                        highestValue = octaveGraphData.Values_C[x];
                    }

                }
                aoi[octaveGraphData.Highest_C].IsHighestC = true;

                RefreshOctaveView();
            }
            else if (radOctaveOverall.IsChecked.Value && radOctave13.IsChecked.Value)
            {
                // Set lstOctaves
                List<OctaveListItem> aoi = new List<OctaveListItem>();
                float highestValue = 0;

                try
                {
                    int x = 0;
                    octaveGraphData.Highest_Z = 0;

                    // Same read as the 1/1 branch but over thirdOctaveBands, and with no NR or NC
                    // rows. aoi therefore has exactly one row per third-octave band.
                    foreach (var band in thirdOctaveBands)
                    {
                        AcousticValue av = measurement.GetValue(band.StorageName);
                        if (av != null)
                            octaveGraphData.Values_Z.Add(av.ToSingle());
                        else
                        {
                            av = new AcousticValue(band.FullName, 0, "dB");
                            octaveGraphData.Values_Z.Add(0);
                        }

                        aoi.Add(AcousticValueToOctaveListItem(new AcousticValue(band.FullName, av.Value, av.Units)));

                        if (octaveGraphData.Values_Z[x] > highestValue)
                        {
                            octaveGraphData.Highest_Z = x;
                            highestValue = octaveGraphData.Values_Z[x];
                        }
                        x++;
                    }

                    aoi[octaveGraphData.Highest_Z].IsHighest = true;

                    lstOctaves.ItemsSource = aoi;
                }
                catch (NullReferenceException)
                {
                    lstOctaves.ItemsSource = null;
                    octaveGraphData.Clear();
                    RefreshOctaveView();
                    return;
                }

                // Calculate A
                octaveGraphData.Highest_A = 0;
                highestValue = 0;
                for (int x = 0; x < octaveGraphData.Values_Z.Count; x++)
                {
                    octaveGraphData.Values_A.Add(octaveGraphData.Values_Z[x] + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, thirdOctaveBands[x]));
                    aoi[x].A = core.ShowDecimalPlaces(octaveGraphData.Values_A[x]);

                    if (octaveGraphData.Values_A[x] > highestValue)
                    {
                        octaveGraphData.Highest_A = x;
                        highestValue = octaveGraphData.Values_A[x];
                    }
                }
                aoi[octaveGraphData.Highest_A].IsHighestA = true;

                // Calculate C
                octaveGraphData.Highest_C = 0;
                highestValue = 0;
                for (int x = 0; x < octaveGraphData.Values_Z.Count; x++)
                {
                    octaveGraphData.Values_C.Add(octaveGraphData.Values_Z[x] + (float)OctaveHelper.GetWeightingOffset(FrequencyWeighting.C, thirdOctaveBands[x]));
                    aoi[x].C = core.ShowDecimalPlaces(octaveGraphData.Values_C[x]);

                    if (octaveGraphData.Values_C[x] > highestValue)
                    {
                        octaveGraphData.Highest_C = x;
                        highestValue = octaveGraphData.Values_C[x];
                    }

                }
                aoi[octaveGraphData.Highest_C].IsHighestC = true;

                // DetectTone runs on the Z values (false) and then on the A values (true). Each
                // run fills its own tone list.
                try
                {
                    // Detect Tone
                    octaveGraphData.Tone_Z.AddRange(measurement.DetectTone(octaveGraphData.Values_Z, false));

                    // Assumes Tone_Z has at least aoi.Count entries. If it is shorter, the
                    // out-of-range exception is caught and empty-handled: rows before the failing
                    // index keep their new flag, and rows after it are left as they were.
                    for (int x = 0; x < aoi.Count; x++)
                        aoi[x].IsTone = octaveGraphData.Tone_Z[x];
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                try
                {
                    // Detect Tone A
                    octaveGraphData.Tone_A.AddRange(measurement.DetectTone(octaveGraphData.Values_A, true));

                    // Same rule as for Tone_Z. A short Tone_A result leaves the later rows'
                    // IsToneA untouched, without an error.
                    for (int x = 0; x < aoi.Count; x++)
                        aoi[x].IsToneA = octaveGraphData.Tone_A[x];
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                RefreshOctaveView();

                // Tone border and text are made visible after a 1/3 overall reload. Other branches
                // here do not hide them.
                bdrTone.Visibility = Visibility.Visible;
                txtTone.Visibility = Visibility.Visible;
            }
            else if (radOctaveTimeHistory.IsChecked.Value)
            {
                // Wait cursor and busy adorner on the chart are shown before the background work
                // starts, while the list holds only placeholders.
                Mouse.SetCursor(Cursors.Wait);
                ShowBusyAdorner(chartOctave, gridOctave);

                // Set lstOctaves
                List<OctaveListItem> aoi = new List<OctaveListItem>();
                octaveGraphData.Clear();
                if (radOctave13.IsChecked.Value)
                {
                    // Each band gets a zero value in Z, C and A and a false tone flag. This way
                    // every list has one entry per band before the worker's results arrive, and
                    // index-based access does not fail meanwhile.
                    foreach (var band in thirdOctaveBands)
                    {
                        aoi.Add(new OctaveListItem { Type = band.FullName, Units = "dB" });
                        octaveGraphData.Values_Z.Add(0);
                        octaveGraphData.Values_C.Add(0);
                        octaveGraphData.Values_A.Add(0);
                        octaveGraphData.Tone_Z.Add(false);
                        octaveGraphData.Tone_A.Add(false);
                    }
                }
                else
                {
                    foreach (var band in octaveBands)
                    {
                        aoi.Add(new OctaveListItem { Type = band.FullName, Units = "dB" });
                        octaveGraphData.Values_Z.Add(0);
                        octaveGraphData.Values_C.Add(0);
                        octaveGraphData.Values_A.Add(0);
                        octaveGraphData.Tone_Z.Add(false);
                        octaveGraphData.Tone_A.Add(false);
                    }
                }
                lstOctaves.ItemsSource = aoi;

                // Retrieve octave timer
                var bw = new BackgroundWorker();
                // Both handlers are attached before RunWorkerAsync so that neither the work nor
                // its completion is missed.
                bw.RunWorkerCompleted += bwOctave_RunWorkerCompleted;
                bw.DoWork += bwOctave_DoWork;
                // The 1/1 choice is read here on the UI thread and passed as the worker argument,
                // because the worker thread must not read the WPF radio button itself.
                bw.RunWorkerAsync(radOctave11.IsChecked.Value);

            }
        }
            
        #endregion
    }
}
