/*
 * Builds graph series for the measurement view from stored time-history and octave band data,
 * drives the slide-out time-history selection panel, and routes graph and menu actions to markers,
 * reports, exports and tab switches. LoadTimeHistorySeries serves the main graph and is also
 * handed to the export progress dialog as its series loader. Overload markers found while loading
 * are merged into graphMainTimeHistory.Markers without duplicates. Markers created or removed by
 * the user are also stored in or deleted from the THAudioMarker table. thStart and thEnd hold the
 * time range a time-history report uses; zoom and pan, the graph's report command and the
 * quick-report menu set them before ShowReport sets quickReport and switches to the reports tab.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolvoZo.Goldfish.Client.Measurement
{
	public partial class MeasurementControl
    {
        #region Time History Editing

        #region Loading Data

        /// <summary>
        /// Picks the data source from the suffix of dataType: "Hz" means an octave band, "Hz3" a
        /// third-octave band, and anything else a broadband value read through core. An octave
        /// request returns null when its band data has not been loaded. The line style,
        /// approximation, recalculation and integrator chosen here shape how the graph thins and
        /// recombines samples when zoomed out.
        /// </summary>
        private TimeHistorySeries LoadTimeHistorySeries(string dataType, string displayName)
        {
            GraphLineStyle lineStyle = GraphLineStyle.CurveFit;
            Integrator integrator = null;
            GraphApproximationType approximation = GraphApproximationType.None;
            GraphRecalculationType recalculation = GraphRecalculationType.None;

            double sampleRate = 1.0;
           
            // "Hz3" does not end in "Hz", so the two band branches never overlap.
            if (dataType.EndsWith("Hz"))
            {
                if (octaveTHData != null)
                {
                    OctaveHelper.OctaveBand[] octaveBands = OctaveHelper.GetOctaveBands(octaveParameterData);
                    // The band is found by matching dataType against each band's StorageName, so
                    // dataType must be the exact storage name of a band in the current parameter
                    // set.
                    int bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == dataType, octaveBands);

                    // Band data comes in at the fixed octave sample rate, not the 1.0 default set
                    // above.
                    sampleRate = octaveSampleRate;
                    approximation = GraphApproximationType.LowPass;
                    recalculation = GraphRecalculationType.PeakLeq;

                    TimeHistorySeries ths = new TimeHistorySeries(displayName, lineStyle, Graph.LineWidthTimeHistory, System.Drawing.Color.Black, approximation, recalculation, integrator);
                    foreach (Tuple<DateTime, byte[]> dataBlock in octaveTHData)
                    {
                        // Each stored block is a raw byte array holding all bands; only the level
                        // of the requested band is decoded from it.
                        IList<float> values = OctaveTHHelper.ReadLevels(bandIndex, dataBlock.Item2, octaveParameterData);

                        // Overload checking is skipped when the parameter data carries the "NoOL"
                        // flag.
                        if (!octaveParameterData.Contains("NoOL"))
                        {
                            // CheckOverload takes values by ref, so it may change the levels
                            // before they are added to the series. The markers it returns are
                            // merged into the graph.
                            List<SolvoZo.Betta.Data.Marker> markers = GoldfishCore.CheckOverload(ref values, dataBlock.Item1, sampleRate);
                            AddOverloadMarkersNoDuplicates(markers);
                        }
                        ths.AddBlock(dataBlock.Item1, sampleRate, values);
                    }

                    return ths;
                }
            }
            else if (dataType.EndsWith("Hz3"))
            {
                if (thirdoctaveTHData != null)
                {
                    OctaveHelper.ThirdOctaveBand[] thirdOctaveBands = OctaveHelper.GetThirdOctaveBands(thirdoctaveParameterData);
                    int bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == dataType, thirdOctaveBands);

                    sampleRate = octaveSampleRate;
                    approximation = GraphApproximationType.LowPass;
                    recalculation = GraphRecalculationType.PeakLeq;

                    TimeHistorySeries ths = new TimeHistorySeries(displayName, lineStyle, Graph.LineWidthTimeHistory, System.Drawing.Color.Black, approximation, recalculation, integrator);
                    foreach (Tuple<DateTime, byte[]> dataBlock in thirdoctaveTHData)
                    {
                        // Mirrors the octave branch, but decodes with the third-octave parameter
                        // set so that band indices line up.
                        IList<float> values = OctaveTHHelper.ReadLevels(bandIndex, dataBlock.Item2, thirdoctaveParameterData);

                        if (!thirdoctaveParameterData.Contains("NoOL"))
                        {
                            List<SolvoZo.Betta.Data.Marker> markers = GoldfishCore.CheckOverload(ref values, dataBlock.Item1, sampleRate);
                            AddOverloadMarkersNoDuplicates(markers);
                        }
                        ths.AddBlock(dataBlock.Item1, sampleRate, values);
                    }

                    return ths;
                }
            }
            else
            {
                List<SolvoZo.Betta.Data.Marker> markers = new List<SolvoZo.Betta.Data.Marker>();
                // sampleRate is an out argument here, so the graph uses whatever rate core reports
                // for this data type. The markers list is filled by the same call.
                IList<Tuple<DateTime, IList<float>>> timeHistoryData = core.GetTimeHistory(measurement, dataType, out sampleRate, markers);

                if (dataType.StartsWith("Lavg") || dataType.StartsWith("TWA"))
                {
                    // Only Lavg and TWA series carry an integrator. It is looked up from the type
                    // string among the measurement's configured integrators.
                    integrator = Integrator.GetIntegratorByTypeString(dataType, measurement.Integrators);
                }

                if (measurement.Type.HasFlag(GoldfishMeasurementType.Statistic))
                {
                    // For statistic measurements the peak series are drawn as vertical lines, not
                    // as a fitted curve.
                    if (dataType == "LCPeak" || dataType == "LLinPeak")
                    {
                        lineStyle = GraphLineStyle.Vertical;
                    }
                }

                // Precedence is (contains "eq" and not "eqT") or starts with "Lavg". "LAeq"
                // therefore gets low-pass/PeakLeq handling. "LAeqT1" falls to RootMs. "LavgX" is
                // low-pass in every case.
                if (dataType.Contains("eq") && !dataType.Contains("eqT") || dataType.StartsWith("Lavg"))
                {
                    approximation = GraphApproximationType.LowPass;
                    recalculation = GraphRecalculationType.PeakLeq;
                }
                else
                {
                    approximation = GraphApproximationType.RootMs;
                    recalculation = GraphRecalculationType.RootMs;
                }

                // Markers from core are merged before the series is built, so the graph shows
                // overloads for this data type even when the series has no blocks.
                AddOverloadMarkersNoDuplicates(markers);

                TimeHistorySeries ths = new TimeHistorySeries(displayName, lineStyle, Graph.LineWidthTimeHistory, System.Drawing.Color.Black, approximation, recalculation, integrator);
                foreach (Tuple<DateTime, IList<float>> dataBlock in timeHistoryData)
                {
                    ths.AddBlock(dataBlock.Item1, sampleRate, dataBlock.Item2);
                }
                return ths;
            }

            return null;
        }

        
        /// <summary>
        /// Returns a single horizontal line spanning the whole measurement, or null when the
        /// measurement has no stored value under the derived name.
        /// </summary>
        private OverallSeries LoadOverallSeries(string dataType, string displayName)
        {
            string valueType = dataType;
            // Takes the maximum variant when the display name asks for one or the type is a T1/T2
            // eq interval. For example, dataType "LAeqT1" reads the stored value "LAeqT1Max".
            if (displayName.EndsWith("Max"))
            {
                valueType += "Max";
            }
            else if (valueType.EndsWith("eqT1") || valueType.EndsWith("eqT2"))
            {
                valueType += "Max";
            }

            SolvoZo.Betta.Data.AcousticValue aVal = measurement.GetValue(valueType);
            
            if (aVal != null)
            {
                OverallSeries os = new OverallSeries(displayName, GraphLineStyle.Horizontal, Graph.LineWidthOverall, System.Drawing.Color.Black);
                // The value is converted to float through ValueHelper, so non-float stored types
                // are accepted as long as that conversion succeeds.
                os.AddValue(measurement.StartTime, measurement.EndTime, SolvoZo.Betta.Data.ValueHelper.ToSingle(aVal));
                return os;
            }
            return null;
        }

        #endregion

        #region Selecting Time History

        private void bdrTHSelected_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the collapsed selection border opens the selection panel; clicking the edit
            // panel or the graph closes it.
            ShowTimeHistorySelection();
        }

        private void bdrTHEdit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            HideTimeHistorySelection();
        }

        private void graphMainTimeHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            HideTimeHistorySelection();
        }

        private void ShowTimeHistorySelection()
        {
            // A non-zero width means the panel is already open or still opening, so a second
            // animation is not started.
            if (bdrTHEdit.Width > 0)
            {
                return;
            }

            Storyboard sb = new Storyboard();
            // Slides the panel from zero to its MaxWidth over 0.3 s. The animation targets Width
            // on bdrTHEdit itself.
            DoubleAnimation da = new DoubleAnimation(0, bdrTHEdit.MaxWidth, new Duration(TimeSpan.FromSeconds(0.3)));
            sb.Children.Add(da);
            Storyboard.SetTargetProperty(da, new PropertyPath(WidthProperty));
            sb.Begin(bdrTHEdit);
        }

        private void HideTimeHistorySelection()
        {
            // A pending delayed hide is cancelled and disposed first, so a timer firing later
            // cannot close the panel a second time.
            if (hideTimeHistoryTimer != null)
            {
                hideTimeHistoryTimer.Stop();
                hideTimeHistoryTimer.Dispose();
                hideTimeHistoryTimer = null;
            }

            // A click that came from inside the checkbox list leaves the panel open. The flag is
            // cleared at the end either way, so only that one click is ignored.
            if (!inThCheckboxListSection)
            {
                int selected = 0;
                foreach (TimeHistoryGraphDataType type in timeHistorySelected)
                {
                    if (type.ShowTimeHistory || type.ShowOverall)
                    {
                        selected++;
                    }
                }

                // With nothing selected for time-history or overall display, the panel stays open
                // so the user can still pick something.
                if (selected == 0)
                {
                    return;
                }

                // don't hide it again if it's already hidden
                if (bdrTHEdit.Width < bdrTHEdit.MaxWidth)
                {
                    return;
                }

                Storyboard sb = new Storyboard();
                // Collapses the panel over 0.5 s, slower than it opens.
                DoubleAnimation da = new DoubleAnimation(bdrTHEdit.MaxWidth, 0, new Duration(TimeSpan.FromSeconds(0.5)));
                sb.Children.Add(da);
                Storyboard.SetTargetProperty(da, new PropertyPath(WidthProperty));
                sb.Begin(bdrTHEdit);
            }

            inThCheckboxListSection = false;
        }

        #endregion

        /// <summary>
        /// A marker counts as a duplicate when its type, start and end all equal those of a marker
        /// already on the graph. Each new marker is added at once, so duplicates within the same
        /// batch are also dropped.
        /// </summary>
        private void AddOverloadMarkersNoDuplicates(IEnumerable<SolvoZo.Betta.Data.Marker> markers)
        {
            foreach (var marker in markers)
            {
                if (!graphMainTimeHistory.Markers.Exists(m => marker.MarkerType == m.MarkerType && marker.Start == m.Start && marker.End == m.End))
                {
                    graphMainTimeHistory.Markers.Add(marker);
                }
            }
        }

        private void scrPan_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            // Scroll and zoom events that arrive before the time history has loaded are ignored,
            // so the graph is not set up from an empty state.
            if (!timeHistoryLoaded)
            {
                return;
            }
            graphMainTimeHistory.Pan = scrPan.Value;
        }

        private void graph_ZoomPanChanged(object sender, EventArgs e)
        {
            if (!timeHistoryLoaded)
            {
                return;
            }

            graphMainTimeHistory.SetupScrollBar(scrPan);

            // Row 2 holds the audio snippets graph; it is only shifted to the new view when that
            // row is visible, meaning its height is above zero.
            if (gridTimeHistory.RowDefinitions[2].Height.Value > 0)
            {
                graphAudioSnippets.Shift(graphMainTimeHistory.ViewStartTime, graphMainTimeHistory.ViewEndTime, false);
            }

            // update values for report
            this.thStart = graphMainTimeHistory.ViewStartTime;
            this.thEnd = graphMainTimeHistory.ViewEndTime;

            // The zoom level decides whether the graph is approximating, so the list flags are
            // refreshed after every zoom or pan.
            CheckGraphApproximation();
        }

        private void CheckGraphApproximation()
        {
            // While approximating, only types that have a time history are flagged. When it stops,
            // every type is cleared.
            if (graphMainTimeHistory.IsApproximating)
            {
                foreach (TimeHistoryGraphDataType type in timeHistorySelected)
                {
                    if (type.HasTimeHistory)
                    {
                        type.IsApproximate = true;
                    }
                }
                // Items.Refresh is needed because the list does not otherwise redraw after
                // IsApproximate changes on items it already shows.
                lstTimeHistorySelected.Items.Refresh();
                lstTimeHistorySelected.ToolTip = Goldfish.Languages.Language.ApproxTimeHistoryTooltip1;
            }
            else
            {
                foreach (TimeHistoryGraphDataType type in timeHistorySelected)
                {
                    type.IsApproximate = false;
                }
                lstTimeHistorySelected.Items.Refresh();
                lstTimeHistorySelected.ToolTip = null;
            }
        }

        private void graph_MarkerCreated(SolvoZo.Betta.Data.Marker marker)
        {
            // The dialog receives the existing marker groups and the full data range, so the user
            // can group the new marker and adjust its times within the recorded data.
            SolvoZo.Betta.GUI.MarkerDialog m = new SolvoZo.Betta.GUI.MarkerDialog(SolvoZo.Betta.Data.MarkerGroup.GetMarkerGroups(graphMainTimeHistory.Markers),
                marker, graphMainTimeHistory.DataStartTime, graphMainTimeHistory.DataEndTime);
            if (m.ShowDialog() == true)
            {
                // The marker added is the one returned by the dialog, which may differ from the
                // one the graph passed in.
                markers.Add(m.Marker);

                // store in the database
                SolvoZo.Betta.Data.BasicMeasurement measurement = new SolvoZo.Betta.Data.BasicMeasurement();
                measurement.TypeName = "THAudioMarker";
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("StartTime", m.Marker.Start));
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("EndTime", m.Marker.End));
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("Type", m.Marker.StoredTypeString));
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("Name", m.Marker.Name));
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("Label", m.Marker.Description));
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("Measurement", this.measurement.Id));
                // A new marker is stored as not excluded.
                measurement.Add(new SolvoZo.Betta.Data.BasicValue("Exclude", false));

                var conn = core.MainDatabase;
                try
                {
                    conn.Open();
                    // A database failure is caught and ignored, so the marker stays in the
                    // in-memory list even when it was not stored.
                    SolvoZo.Betta.Data.MeasurementManager.QuickStore(measurement, conn, false);
                }
                catch (SolvoZo.Betta.Database.DBException)
                {
                    // it didn't work.
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            // The snippet graphs and the marker list are redrawn even when the dialog was
            // cancelled.
            graphAudioSnippets.Draw();
            graphAudioSnippets2.Draw();
            graphAudioSnippets3.Draw();

            this.ShowMarkersList();
        }

        private void graph_MarkerRemoved(IList<SolvoZo.Betta.Data.Marker> selectedMarkers)
        {
            if (selectedMarkers == null || selectedMarkers.Count == 0) return;

            // Several selected markers go to a dialog that calls RemoveMarker for each marker the
            // user confirms. A single marker is removed directly.
            if (selectedMarkers.Count > 1)
            {
                SolvoZo.Betta.GUI.Drawing.RemoveMarkersDialog rmd = new SolvoZo.Betta.GUI.Drawing.RemoveMarkersDialog(selectedMarkers, RemoveMarker, measurement.StartTime);
                rmd.ShowDialog();
            }
            else
            {
                this.RemoveMarker(selectedMarkers[0]);
            }

            graphAudioSnippets.Draw();
            graphAudioSnippets2.Draw();
            graphAudioSnippets3.Draw();

            this.ShowMarkersList();
        }

        public void RemoveMarker(SolvoZo.Betta.Data.Marker marker)
        {
            // The marker leaves the in-memory list before the database is touched, so it
            // disappears from the view even if the delete fails.
            markers.Remove(marker);
            var conn = core.MainDatabase;
            try
            {
                conn.Open();
                SolvoZo.Betta.Database.DBCommand cmd = new SolvoZo.Betta.Database.DBCommand();
                // Rows are matched with a 5 ms tolerance on both start and end. This allows for
                // times that come back from the database slightly rounded. For example, a stored
                // start of 12:00:00.003 still matches a marker starting at 12:00:00.000.
                cmd.CommandText = "DELETE FROM THAudioMarker WHERE ABS(DATEDIFF(ms, StartTime, @Start)) < 5 AND ABS(DATEDIFF(ms, EndTime, @End)) < 5 AND Measurement = @Measurement";
                cmd.AddParameter("@Start", marker.Start);
                cmd.AddParameter("@End", marker.End);
                cmd.AddParameter("@Measurement", measurement.Id);
                conn.Execute(cmd);
            }
            catch (SolvoZo.Betta.Database.DBException)
            {
                // it didn't work.
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }
        }

        private void graphMainTimeHistory_GenerateReport(DateTime start, DateTime end)
        {
            // The range is stored before switching tabs so the report is built for the span the
            // graph asked for.
            thStart = start;
            thEnd = end;
            ShowReport("TimeHistoryReport");
        }

        private void graphMainTimeHistory_GotoClicked(object sender, EventArgs e)
        {
            SolvoZo.GUILibrary.DateTimeDialog dtd = new SolvoZo.GUILibrary.DateTimeDialog(SolvoZo.Squid.Languages.Language.GotoTimeDescription, SolvoZo.Squid.Languages.Language.GotoTime);

            dtd.StartTime = measurement.StartTime;
            dtd.EndTime = measurement.EndTime;
            // The picker is bounded by the measurement's start and end times and opens at the
            // start.
            dtd.SelectedTime = measurement.StartTime;

            if (dtd.ShowDialog() == true)
            {
                graphMainTimeHistory.Centre(dtd.SelectedTime);
            }
        }

        public void graph_ExportClicked(object sender, EventArgs e)
        {
            List<TimeHistoryGraphDataType> laeqTypes, taktMaxTypes, slowTypes, fastTypes, impulseTypes, peakTypes, lavgTypes, eqTypes, eqTTypes;
            // The out arguments are filled in a different order from their declaration; the names,
            // not the positions, carry the categories.
            GetAvailableTimeHistoryByCategory(out laeqTypes, out slowTypes, out fastTypes, out impulseTypes, out peakTypes, out taktMaxTypes, out eqTypes, out eqTTypes, out lavgTypes);

            AdvancedExport export = new AdvancedExport(laeqTypes, slowTypes, fastTypes, impulseTypes, peakTypes, taktMaxTypes);
            export.ExportDataTypes = null;
            // The export range defaults to the span visible in the graph and can be changed only
            // within the recorded data range.
            export.StartTime = graphMainTimeHistory.ViewStartTime;
            export.EndTime = graphMainTimeHistory.ViewEndTime;
            export.SetMinMaxTimes(graphMainTimeHistory.DataStartTime, graphMainTimeHistory.DataEndTime);

            if (export.ShowDialog() == true)
            {
                // The progress window receives LoadTimeHistorySeries so it can load each chosen
                // data type itself, using the same loading rules as the graph.
                THExportProgress exportProgress = new THExportProgress(graphMainTimeHistory, export, LoadTimeHistorySeries);
                exportProgress.ShowDialog();
            }
        }

        private void SetOctavePosition(double pos)
        {
            try
            {
                // When called from a background thread, the method re-enters itself on the GUI
                // thread through the Dispatcher. Dispatcher.Invoke blocks until the scroll bar has
                // been updated.
                if (scrlOctaveTime.CheckAccess()) // set scroll bar if Gui thread
                {
                    // The position is scaled by the octave sample rate and truncated to give a
                    // one-step selection. For example, pos 2.5 at rate 8 selects 20 to 21. End is
                    // set before start.
                    scrlOctaveTime.SelectionEnd = (int)(pos * octaveSampleRate) + 1;
                    scrlOctaveTime.SelectionStart = (int)(pos * octaveSampleRate);
                }
                else // delegate task to Gui thread
                {
                    SetOctavePos d = new SetOctavePos(SetOctavePosition);
                    this.Dispatcher.Invoke(d, new object[] { pos });
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        void o3d_ScrollChanged(DateTime start, DateTime end)
        {
            // The third snippet graph follows the 3D octave view only while octave audio is not
            // playing and audio is stopped.
            if (!octavePlayAudio && audioStop)
            {
                graphAudioSnippets3.Shift(start, end, false);
            }
        }

        #endregion

        #region Functions accessible from outside

        public IList<Tuple<string, string>> TimeHistoryTypes
        {
            get
            {
                // On the summary tab the types come from the current summary. On any other tab
                // they come from the ticked entries in the edit panel's expander lists.
                List<Tuple<string, string>> types = new List<Tuple<string, string>>();
                if (previousTab == tabSummary)
                {
                    foreach (var item in CurrentSummary.TimeHistoryTypes)
                    {
                        string dataType = item.DataType;
                        // "LAFMax" becomes the pair ("LAF", "LAFMax"). Replace removes every "Max"
                        // in the name, not only the trailing one.
                        if (dataType.EndsWith("Max")) // for Lmax-OL, just show Lmax to start with
                        {
                            dataType = dataType.Replace("Max", "");
                        }
                        types.Add(Tuple.Create(dataType, item.DataType));
                    }
                }
                else
                {
                    foreach (var item in pnlTHEditList.Children)
                    {
                        foreach (TimeHistoryGraphDataType th in ((System.Windows.Controls.ItemsControl)((Telerik.Windows.Controls.RadExpander)item).Content).Items)
                        {
                            if (th.ShowTimeHistory)
                            {
                                types.Add(Tuple.Create(th.DataType, th.DisplayName));
                            }
                            if (th.ShowOverall)
                            {
                                // Overall-only entries are listed only for Ln and TaktMax types.
                                if (CalcHelper.IsLnType(th.DisplayName) || CalcHelper.IsTaktMaxType(th.DisplayName))
                                {
                                    types.Add(Tuple.Create(th.DataType, th.DisplayName));
                                }
                            }
                        }
                    }
                }

                // An empty selection still yields one entry, LAeq, so callers always get at least
                // one type.
                if (types.Count == 0)
                {
                    return new Tuple<string, string>[] { Tuple.Create("LAeq", "LAeq") };
                }
                
                return types;
            }
        }

        internal HearingDefender GetSelectedDefender(ref bool useDeratingFactor, ref float deratingFactor, ref float overProtectionLevel, ref float underProtectionLevel)
        {
            // Without a defender selector the ref arguments keep their incoming values and null is
            // returned.
            if (defSelector != null)
            {
                useDeratingFactor = defSelector.UseDeratingFactor;
                deratingFactor = defSelector.DeratingFactor;
                overProtectionLevel = defSelector.OverProtectionLevel;
                underProtectionLevel = defSelector.UnderProtectionLevel;
                return defSelector.SelectedDefender;
            }
            return null;
        }

        internal void GetTimeHistoryStartEnd(out DateTime start, out DateTime end)
        {
            start = thStart;
            end = thEnd;
        }

        internal void ShowReport(string reportName)
        {
            // quickReport must be set before the tab changes, since it names the report the
            // reports tab should show.
            quickReport = reportName;
            tabMain.SelectedItem = tabReports;
        }

        #endregion

        #region Detailed Data


        private void btnQuickReport_Click(object sender, RoutedEventArgs e)
        {
            ShowReport("MeasurementSummaryReport");
        }

        private void mnuQuickReport_Click(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedItem == tabSummary)
            {
                ShowReport("MeasurementSummaryReport");
            }
            else if (tabMain.SelectedItem == tabOctave)
            {
                // Third-octave takes priority over NC, and NC over NR. With none of them checked,
                // the plain octave report is used.
                if (radOctave13.IsChecked.HasValue)
                {
                    if (radOctave13.IsChecked.Value)
                    {
                        ShowReport("ThirdOctaveReport");
                        return;
                    }
                }
                if (btnOctaveNC.IsChecked.HasValue)
                {
                    if (btnOctaveNC.IsChecked.Value)
                    {
                        ShowReport("OctaveNCReport");
                        return;
                    }
                }
                if (btnOctaveNR.IsChecked.HasValue)
                {
                    if (btnOctaveNR.IsChecked.Value)
                    {
                        ShowReport("OctaveNRReport");
                        return;
                    }
                }

                ShowReport("OctaveReport");
            }
            else if (tabMain.SelectedItem == tabTimeHistory)
            {
                // The report range is refreshed from the current view, because the stored range
                // may still hold an earlier span.
                thStart = graphMainTimeHistory.ViewStartTime;
                thEnd = graphMainTimeHistory.ViewEndTime;
                ShowReport("TimeHistoryReport");
            }
            else if (tabMain.SelectedItem == tabHearingDefenders)
            {
                // Multi-marker mode wins over a single selected defender. With neither, the
                // defender list report is shown.
                if (defSelector.MultiMarkerMode)
                {
                    ShowReport("HearingDefenderMarkerListReport");
                }
                else if (defSelector.SelectedDefender != null)
                {
                    ShowReport("HearingDefenderReport");
                }
                else
                {
                    ShowReport("HearingDefenderListReport");
                }
            }
            else
            {
                // Any other tab passes a null report name.
                ShowReport(null);
            }
        }

        private void mnuDetailExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstDetail);
        }

        private void mnuInfoExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstInfo);
        }

        private void mnuDetailTHExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstDetailTimeHistory);
        }

        private void mnuTHBinaryExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports each column from index 2 up to, but not including, the last column. Each
            // goes to its own "<column>.bin" file on the desktop, and an existing file of that
            // name is replaced.
            for (int k = 2; k < detailTHColumns.Count - 1; k++)
            {
                string name = detailTHColumns[k];

                var bw = new System.IO.BinaryWriter(System.IO.File.Create(Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) 
                    + System.IO.Path.DirectorySeparatorChar + name + ".bin"));
                
                for (int i = 0; i < detailTHValues.Count; i++)
                {
                    float value = (float)detailTHValues[i][k];
                    // Each value is stored as an unsigned 16-bit integer after adding 50 and
                    // multiplying by 100, with truncation. For example, 63.25 becomes 11325. The
                    // encoding covers values from -50 up to 605.35.
                    bw.Write((ushort)((value + 50) * 100));
                }

                bw.Close();
                bw.Dispose();
            }
        }

        #endregion

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens the general export window with only this measurement preselected.
            Export exportWin = new Export(core, new GoldfishMeasurement[] { measurement });
            exportWin.Show();
        }

        private void mnuExportTHSum_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.SaveGraphToImage sgti = new SolvoZo.Betta.GUI.SaveGraphToImage(graphTimeHistory, measurement.Name, true, false);
            sgti.ShowDialog();
        }

        #region Octave Panel

        private void mnuExportOctaveChart_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGraph((System.Windows.Controls.Grid)chartOctave.Parent);
        }

        private void mnuOctaveViewSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits the chart and the two highlighting flags. The flags are copied back
            // and the view redrawn only when the dialog returns true.
            SolvoZo.GUILibrary.Graphs.BarGraphSettings bgs = new SolvoZo.GUILibrary.Graphs.BarGraphSettings(chartOctave, showHighestHighlighting, showToneHighlighting);
            bool? dialogResult = bgs.ShowDialog();
            if (dialogResult == true)
            {
                showHighestHighlighting = bgs.ShowHighest;
                showToneHighlighting = bgs.ShowTone;
                RefreshOctaveView();
            }
        }

        private void mnuExportOctSum_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGraph((System.Windows.Controls.Grid)chartOctaveSum.Parent);
        }

        private void mnuOctaveExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstOctaves);
        }

        private void mnuGoToOctave_Click(object sender, RoutedEventArgs e)
        {
            tabMain.SelectedItem = tabOctave;
        }

        private void chartOctaveSum_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tabMain.SelectedItem = tabOctave;
        }

        private void imgTimeHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tabMain.SelectedItem = tabTimeHistory;
        }

        private void mnuGoToTimeHistory_Click(object sender, RoutedEventArgs e)
        {
            tabMain.SelectedItem = tabTimeHistory;
        }

        #endregion

        #region Busy Adorner

        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            // Any existing adorner is removed first, so only one busy overlay is active at a time.
            RemoveBusyAdorner(parent);
            busyAdorner = new SolvoZo.Betta.GUI.Helper.BusyAdorner(adornedElement);
            System.Windows.Documents.AdornerLayer al = System.Windows.Documents.AdornerLayer.GetAdornerLayer(parent);
            // With no adorner layer above parent, the adorner is still kept in busyAdorner but is
            // not displayed.
            if (al != null)
            {
                al.Add(busyAdorner);
            }
        }

        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                // The layer is looked up from parent again, so parent must be the same visual that
                // was passed to ShowBusyAdorner.
                System.Windows.Documents.AdornerLayer al = System.Windows.Documents.AdornerLayer.GetAdornerLayer(parent);
                if (al != null)
                {
                    al.Remove(busyAdorner);
                }
                busyAdorner = null;
            }
        }

        #endregion

        // Helpers ==========================================

        #region Helpers

        private static string ShowIntegrator(Integrator i)
        {
            // Builds one line per integrator setting, separated by "\n". Threshold, criterion time
            // and criterion level are formatted with the invariant culture.
            StringBuilder sb = new StringBuilder();
            sb.Append(Goldfish.Languages.Language.ExchangeRate + ": ");
            sb.Append(i.exchangeRate);
            sb.Append("\n" + SolvoZo.Squid.Languages.Language.Threshold + ": ");
            sb.Append(i.threshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(" dB");
            sb.Append("\n" + Goldfish.Languages.Language.TimeWeighting + ": ");
            sb.Append(i.timeWeighting);
            sb.Append("\n" + Goldfish.Languages.Language.CriterionTime + ": ");
            sb.Append(i.CriterionTimeHours.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(" h");
            sb.Append("\n" + Goldfish.Languages.Language.CriterionLevel + ": ");
            sb.Append(i.criterionLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(" dB");
            sb.Append("\n" + Goldfish.Languages.Language.FrequencyWeighting + ": ");
            sb.Append(i.freqWeighting);
            return sb.ToString();
        }

        private SimpleListItem AcousticValueToSimpleListItem(SolvoZo.Betta.Data.AcousticValue aVal)
        {
            return AcousticValueToSimpleListItem(aVal, "");
        }

        public SimpleListItem AcousticValueToSimpleListItem(SolvoZo.Betta.Data.AcousticValue aVal, string category)
        {
            // The name is localised through the string manager. A unit of "Time" is shown as "s"
            // and every other unit is passed through unchanged.
            string tp = SolvoZo.Localisation.StringManager.GetString(aVal.Name);
            object vl = ShowValue(aVal);
            string un = aVal.Units;
            if (aVal.Units == "Time") un = "s";
            return new SimpleListItem() { Type = tp, Value = vl, Units = un, Category = category };
        }

        public OctaveListItem AcousticValueToOctaveListItem(SolvoZo.Betta.Data.AcousticValue aVal)
        {
            string tp = SolvoZo.Localisation.StringManager.GetString(aVal.Name);
            object vl = ShowValue(aVal);
            string un = aVal.Units;
            if (aVal.Units == "Time") un = "s";
            return new OctaveListItem() { Type = tp, Value = vl, Units = un };
        }

        internal object ShowValue(SolvoZo.Betta.Data.AcousticValue aVal)
        {
            try
            {
                float f;
                // Floats, doubles, decimals and strings that parse as floats in the internal
                // culture are shown with the core's decimal-place setting. Any other value is
                // returned unchanged.
                if (aVal.Value is float ||
                    aVal.Value is double ||
                    aVal.Value is decimal ||
                    aVal.Value is string && float.TryParse((string)aVal.Value, System.Globalization.NumberStyles.Float, Converter.INTERNAL_CULTURE, out f))
                {
                    return core.ShowDecimalPlaces(SolvoZo.Betta.Data.ValueHelper.ToSingle(aVal));
                }
                return aVal.Value;
            }
            catch (FormatException)
            {
                return aVal.Value;
            }
        }

        #endregion
	}
}
