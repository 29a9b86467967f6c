/*
 * Builds the measurement view's marker table and handles a few of its commands. ShowMarkersList
 * rebuilds the grid's columns and rows, with either one row per marker group or one row per
 * visible marker, plus a dB column for each eligible time-history series. Once the time history is
 * loaded, it finishes by calling ShowMarkersListTotals. That method fills the footer rows with
 * remainder and marker totals. It then writes changed exclusion flags to the database by comparing
 * against the prevMarkers snapshot, and refreshes that snapshot. The remaining handlers rebuild
 * the list, enable and run WAV export of audio snippets matching selected markers, and open the
 * octave tab for the current view range.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Forms = System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Measurement
{
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// Rebuilds lstMarkers from nothing on each call. The order in which columns are added
        /// matters, because ShowMarkersListTotals places its footers by fixed column index.
        /// </summary>
        private void ShowMarkersList()
        {
            // Until the time history has loaded, nothing is touched and the grid keeps whatever it
            // showed before.
            if (!this.timeHistoryLoaded)
                return;

            // Columns, sorting and rows are all cleared first, so repeated calls do not stack
            // duplicate columns or sort descriptors.
            this.lstMarkers.Columns.Clear();
            this.lstMarkers.SortDescriptors.Clear();
            this.lstMarkers.ItemsSource = null;

            if (this.chkCombineMarkers.IsChecked.Value)
            {
                // Combined layout: column 0 is the colour box, 1 the label, 2 the duration and 3
                // the count, with series columns from index 4 on; the combined footer code relies
                // on these positions.
                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate)this.Resources["colourBoxTemplate"] });
                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.Label, DataMemberBinding = new System.Windows.Data.Binding("Name") });
                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.Duration, DataMemberBinding = new System.Windows.Data.Binding("Duration") });
                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.Count, DataMemberBinding = new System.Windows.Data.Binding("Count") });

                if (this.timeHistoryLoaded)
                {
                    int i = 0;

                    foreach (SeriesBase series in this.graphMainTimeHistory.SortedSeries)
                    {
                        //don't include any complex series such as headphone correction
                        if (!series.Label.Contains(","))
                        {
                            // Non-overall series are always included, while overall series are
                            // included only when they are Ln or TaktMax types or are labelled LAE.
                            if (!(series is OverallSeries) || CalcHelper.IsLnType(series.Label) || CalcHelper.IsTaktMaxType(series.Label) || series.Label == "LAE")
                            {
                                // The counter advances only when a column is added, so the k-th
                                // series column binds to position k of the row's indexer; skipped
                                // series leave no gaps.
                                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = series.Label + " (dB)", DataMemberBinding = new System.Windows.Data.Binding(".[" + i.ToString() + "]"), DataFormatString = "0.0#" });
                                i++;
                            }
                        }
                    }
                }

                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate)this.Resources["includeButton"] });

                // Groups come only from marker types whose visibility flag is on in the graph.
                IList<Marker> groups = MarkerGroup.GetMarkerGroups(this.markers, this.graphMainTimeHistory.ShowUserMarkers, this.graphMainTimeHistory.ShowAudioMarkers, this.graphMainTimeHistory.ShowTriggerMarkers, false);
                var markerGroups = new List<MarkerGroup>(groups.Count);
                // This flag is declared once outside the group loop and passed by ref, rather than
                // being reset for each group.
                bool overallIncrease = false;
                // The ref duration total is shared across every group's summary call.
                double groupTotalD = 0;

                foreach (Marker group in groups)
                {
                    int totalD = 0;

                    List<Marker> markers = new List<Marker>();

                    // Members are found by matching type, name and colour against the full marker
                    // list, and each match is stored as a copy.
                    foreach (Marker marker in this.markers)
                    {
                        if (marker.MarkerType == group.MarkerType && marker.Name == group.Name && marker.Colour == group.Colour)
                        {
                            markers.Add(new Marker(marker));
                            // Each duration is truncated to whole seconds before it is added, so
                            // markers of 2.7 s and 3.6 s give a group duration of 5 s, not 6 s.
                            totalD += (int)marker.Duration.TotalSeconds;
                        }
                    }

                    IList<AcousticValue> summaryValues = new List<AcousticValue>();
                    bool lnAccuracySmall = false;

                    if (this.timeHistoryLoaded)
                    {
                        summaryValues = Graph.GetMarkerGroupSummaryValues(markers, this.graphMainTimeHistory.SortedSeries, false, 0, ref lnAccuracySmall, ref overallIncrease, this.extraRecalculationData, ref groupTotalD);

                        if (overallIncrease)
                        {
                            // When the flag is set, the LnAccuracy banner gets 20 px of height and
                            // the list is moved down by the same 20 px so the two do not overlap.
                            this.LnAccuracy.Height = 20;
                            this.lstMarkers.Margin = new Thickness(0, 20, 0, 25);
                        }
                        else
                        {
                            this.LnAccuracy.Height = 0;
                            this.lstMarkers.Margin = new Thickness(0, 0, 0, 25);
                        }
                    }

                    MarkerGroup grp = new MarkerGroup(group, markers, TimeSpan.FromSeconds(totalD), summaryValues);
                    markerGroups.Add(grp);
                }

                // ItemsSource is assigned only after every group is built, and sorting by Name is
                // added afterwards.
                this.lstMarkers.ItemsSource = markerGroups;

                this.lstMarkers.SortDescriptors.Add(new SortDescriptor() { Member = "Name" });
            }
            else
            {
                // The measurement counts as multi-day when its start and end fall on different
                // calendar dates, for example a run from 23:00 to 01:00.
                bool multiDay = this.measurement.StartTime.Date != this.measurement.EndTime.Date;

                // Single-day layout: 0 colour, 1 start, 2 end, 3 label, series from 4. Multi-day
                // inserts the two date columns: 0 colour, 1 start date, 2 start, 3 end date, 4
                // end, 5 label, series from 6.
                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate)this.Resources["colourBoxTemplate"] });

                if (multiDay)
                    this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.StartDate, DataMemberBinding = new System.Windows.Data.Binding("Start"), DataFormatString = "{0:d}" });

                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.Start, DataMemberBinding = new System.Windows.Data.Binding("Start"), DataFormatString = "{0:T}" });

                if (multiDay)
                    this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.EndDate, DataMemberBinding = new System.Windows.Data.Binding("End"), DataFormatString = "{0:d}" });

                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.End, DataMemberBinding = new System.Windows.Data.Binding("End"), DataFormatString = "{0:T}" });

                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = Squid.Languages.Language.Label, DataMemberBinding = new System.Windows.Data.Binding("Name") });

                if (this.timeHistoryLoaded)
                {
                    int j = 0;

                    foreach (SeriesBase series in this.graphMainTimeHistory.SortedSeries)
                    {
                        //don't include any complex series such as headphone correction
                        if (!series.Label.Contains(","))
                        {
                            if (!(series is OverallSeries) || CalcHelper.IsLnType(series.Label) || CalcHelper.IsTaktMaxType(series.Label) || series.Label == "LAE")
                            {
                                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = series.Label + " (dB)", DataMemberBinding = new System.Windows.Data.Binding(".[" + j.ToString() + "]"), DataFormatString = "0.0#" });
                                j++;
                            }
                        }
                    }
                }

                this.lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate)this.Resources["includeButton"] });

                var markerDetails = new List<MarkerDetail>(this.markers.Count);
                bool anyOverallIncrease = false;

                // Rows are limited to visible marker types; Exclude is not checked here, so
                // excluded markers still get rows.
                for (int i = 0; i < this.markers.Count; i++)
                {
                    if ((this.markers[i].MarkerType == Marker.Type.Audio && this.graphMainTimeHistory.ShowAudioMarkers) ||
                        (this.markers[i].MarkerType == Marker.Type.Trigger && this.graphMainTimeHistory.ShowTriggerMarkers) ||
                        (this.markers[i].MarkerType == Marker.Type.User && this.graphMainTimeHistory.ShowUserMarkers))
                    {
                        // This stays null when the time history is not loaded, and the detail row
                        // is built with it anyway.
                        IList<AcousticValue> summaryValues = null;
                        bool incompleteOverallSeries = false;

                        if (this.timeHistoryLoaded)
                        {
                            // This flag is new for each marker, so it is added to
                            // anyOverallIncrease: as in the combined branch, the banner stays
                            // shown once any visible marker sets it.
                            var overallIncrease = false;
                            summaryValues = Graph.GetMarkerSummaryValues(this.markers[i], this.graphMainTimeHistory.SortedSeries, 0, out incompleteOverallSeries, out overallIncrease, this.extraRecalculationData);
                            anyOverallIncrease |= overallIncrease;

                            // The banner state is set again after every visible marker, so it ends
                            // up reflecting all markers processed so far.
                            if (anyOverallIncrease)
                            {
                                this.LnAccuracy.Height = 20;
                                this.lstMarkers.Margin = new Thickness(0, 20, 0, 25);
                            }
                            else
                            {
                                this.LnAccuracy.Height = 0;
                                this.lstMarkers.Margin = new Thickness(0, 0, 0, 25);
                            }
                        }

                        var detail = new MarkerDetail(this.markers[i], summaryValues);
                        markerDetails.Add(detail);
                    }
                }

                this.lstMarkers.ItemsSource = markerDetails;
                
                // For multi-day data the date sort is added first, so it ranks ahead of the time
                // sort.
                if (multiDay)
                    this.lstMarkers.SortDescriptors.Add(new SortDescriptor() { Member = "StartDate" });

                this.lstMarkers.SortDescriptors.Add(new SortDescriptor() { Member = "Start" });
            }

            this.ShowMarkersListTotals();
        }

        /// <summary>
        /// Fills the footer rows with the Remainder line above the Total line, then saves any
        /// changed exclusion flags. It depends on the column layout that ShowMarkersList has just
        /// built.
        /// </summary>
        private void ShowMarkersListTotals()
        {
            bool missingOverall = false;
            bool lnAccuracySmall;
            DateTime endTime;

            if (!this.timeHistoryLoaded)
                return;

            this.lstMarkers.ShowColumnFooters = true;

            // Only markers that are visible and not excluded count toward the totals, and each is
            // copied.
            var markers = new List<Marker>();

            for (int i = 0; i < this.markers.Count; i++)
            {
                if ((this.markers[i].MarkerType == Marker.Type.Audio && this.graphMainTimeHistory.ShowAudioMarkers) ||
                    (this.markers[i].MarkerType == Marker.Type.Trigger && this.graphMainTimeHistory.ShowTriggerMarkers) ||
                    (this.markers[i].MarkerType == Marker.Type.User && this.graphMainTimeHistory.ShowUserMarkers))
                {
                    if (!this.markers[i].Exclude)
                        markers.Add(new Marker(this.markers[i]));
                }
            }

            // The end of the graph's data is used while the graph has series; otherwise the
            // measurement's recorded end time is used.
            if (this.graphMainTimeHistory.Series.Count > 0)
            {
                endTime = this.graphMainTimeHistory.DataEndTime;
            }
            else
            {
                endTime = this.measurement.EndTime;
            }

            lnAccuracySmall = false;

            // The intervals produced by inverting the kept markers between the measurement start
            // and endTime feed the Remainder footer row.
            List<Marker> invertedMarkers = Marker.InvertMarkers(markers, this.measurement.StartTime, endTime);
            double remainderTotalD = 0;
            double markerTotalD = 0;

            // The two calls differ only in their third argument. They share the lnAccuracySmall
            // and missingOverall flags but write their durations to separate totals.
            IList<AcousticValue> totalRemainderSummaryValues = Graph.GetMarkerGroupSummaryValues(invertedMarkers, this.graphMainTimeHistory.SortedSeries, false, 0, ref lnAccuracySmall, ref missingOverall, this.extraRecalculationData, ref remainderTotalD);
            IList<AcousticValue> totalMarkerSummaryValues = Graph.GetMarkerGroupSummaryValues(markers, this.graphMainTimeHistory.SortedSeries, true, 0, ref lnAccuracySmall, ref missingOverall, this.extraRecalculationData, ref markerTotalD);

            if (this.chkCombineMarkers.IsChecked.Value)
            {
                var headerLabel = new StackPanel();
                headerLabel.Margin = new Thickness(2);
                headerLabel.ToolTip = Goldfish.Languages.Language.MarkerDetailsFooterTooltip;
                headerLabel.Children.Add(new TextBlock() { Text = Goldfish.Languages.Language.Remainder });
                headerLabel.Children.Add(new TextBlock() { Text = Squid.Languages.Language.Total, Margin = new Thickness(0, 5, 0, 0) });
                // In the combined layout, the footer captions go under the label column (index 1).
                this.lstMarkers.Columns[1].Footer = headerLabel;

                var outputT = new StackPanel();
                outputT.Margin = new Thickness(2);
                // The seconds are turned into TimeSpan text, so 3725 seconds shows as 01:02:05.
                outputT.Children.Add(new TextBlock() { Text = TimeSpan.FromSeconds(remainderTotalD).ToString() });
                outputT.Children.Add(new TextBlock() { Text = TimeSpan.FromSeconds(markerTotalD).ToString(), Margin = new Thickness(0, 5, 0, 0) });
                this.lstMarkers.Columns[2].Footer = outputT;

                // The loop is bounded by the remainder list's count but also indexes the marker
                // list with the same j. Column j + 4 is the first series column in the combined
                // layout.
                for (int j = 0; j < totalRemainderSummaryValues.Count; j++)
                {
                    var outputTR = new StackPanel();
                    outputTR.Margin = new Thickness(2);

                    // A NaN summary value is shown as "0" instead of "NaN".
                    if (!float.IsNaN(ValueHelper.ToSingle(totalRemainderSummaryValues[j])))
                        outputTR.Children.Add(new TextBlock() { Text = ValueHelper.ToSingle(totalRemainderSummaryValues[j]).ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) });
                    else
                        outputTR.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) });

                    if (!float.IsNaN(ValueHelper.ToSingle(totalMarkerSummaryValues[j])))
                        outputTR.Children.Add(new TextBlock() { Text = ValueHelper.ToSingle(totalMarkerSummaryValues[j]).ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) });
                    else
                        outputTR.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) });

                    this.lstMarkers.Columns[j + 4].Footer = outputTR;
                }
            }
            else
            {
                bool multiDay = this.measurement.StartTime.Date != this.measurement.EndTime.Date;

                // Index 3 is the label column in the single-day layout and 5 in the multi-day one;
                // the series footers start one column to the right.
                int startColumnIndex = 3;

                if (multiDay)
                    startColumnIndex = 5;

                var headerLabel = new StackPanel();
                headerLabel.Margin = new Thickness(2);
                headerLabel.ToolTip = Goldfish.Languages.Language.MarkerDetailsFooterTooltip;
                headerLabel.Children.Add(new TextBlock() { Text = Goldfish.Languages.Language.Remainder });
                headerLabel.Children.Add(new TextBlock() { Text = Squid.Languages.Language.Total, Margin = new Thickness(0, 5, 0, 0) });
                this.lstMarkers.Columns[startColumnIndex].Footer = headerLabel;

                for (int j = 0; j < totalRemainderSummaryValues.Count; j++)
                {
                    var outputT = new StackPanel();
                    outputT.Margin = new Thickness(2);

                    if (!float.IsNaN(ValueHelper.ToSingle(totalRemainderSummaryValues[j])))
                        outputT.Children.Add(new TextBlock() { Text = ValueHelper.ToSingle(totalRemainderSummaryValues[j]).ToString("0.0#") });
                    else
                        outputT.Children.Add(new TextBlock() { Text = "0" });

                    if (!float.IsNaN(ValueHelper.ToSingle(totalMarkerSummaryValues[j])))
                        outputT.Children.Add(new TextBlock() { Text = ValueHelper.ToSingle(totalMarkerSummaryValues[j]).ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) });
                    else
                        outputT.Children.Add(new TextBlock() { Text = "0" });

                    // For a single-day layout with j = 0 this writes to column 4, the first series
                    // column.
                    this.lstMarkers.Columns[j + startColumnIndex + 1].Footer = outputT;
                }
            }

            bool saveFailed = false;

            // Exclusion changes are persisted only when there are markers; otherwise the snapshot
            // is simply reset below.
            if (this.markers != null && this.markers.Count > 0)
            {
                // A copied connection is used for this save and is closed and disposed in the
                // finally block.
                DBConnection communicationConnection = this.connection.Copy();

                try
                {
                    communicationConnection.Open();

                    try
                    {
                        for (int i = 0; i < this.markers.Count; i++)
                        {
                            // Markers are compared with the snapshot by position. A change is
                            // written only when the same ID sits at the same index, and markers
                            // past the snapshot's length are skipped.
                            if (i < this.prevMarkers.Count)
                            {
                                Marker currentMarker = this.markers[i];
                                Marker previousMarker = this.prevMarkers[i];

                                if (currentMarker.ID == previousMarker.ID && currentMarker.Exclude != previousMarker.Exclude)
                                {
                                    // ID and Exclude are passed as command parameters, not built
                                    // into the SQL text.
                                    var command = new DBCommand("UPDATE THAudioMarker SET Exclude = @Exclude WHERE ID = @ID");
                                    command.AddParameter("@ID", currentMarker.ID);
                                    command.AddParameter("@Exclude", currentMarker.Exclude);

                                    communicationConnection.Execute(command);
                                }
                            }
                        }
                    }
                    catch (IndexOutOfRangeException) { }
                    catch (ArgumentOutOfRangeException) { }
                }
                catch (DBException ex) { saveFailed = true; Forms.MessageBox.Show(ex.Message, Goldfish.Languages.Language.NoiseTools, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error); }
                finally
                {
                    // The finally block runs whether Open or Execute succeeded, so the copied
                    // connection is released on every path.
                    communicationConnection.Close();
                    communicationConnection.Dispose();
                }
            }

            // The snapshot is kept when the database update failed, so an exclusion change that
            // did not save is retried on the next refresh.
            if (saveFailed)
                return;

            // The snapshot is rebuilt holding only each marker's ID and Exclude, which is all the
            // comparison above reads.
            this.prevMarkers.Clear();

            for (int i = 0; i < this.markers.Count; i++)
            {
                this.prevMarkers.Add(new Marker());
                this.prevMarkers[i].ID = this.markers[i].ID;
                this.prevMarkers[i].Exclude = this.markers[i].Exclude;
            }
        }

        private void chkCombineMarkers_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking the combine box switches the grid back to one row per marker.
            this.ShowMarkersList();
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Export is offered only when audio markers are shown and the list is not combined,
            // because the export handler acts only on MarkerDetail rows.
            if (this.graphMainTimeHistory.ShowAudioMarkers && !this.chkCombineMarkers.IsChecked.Value)
                this.mnuExportAudio.IsEnabled = true;
            else
                this.mnuExportAudio.IsEnabled = false;
        }

        private void mnuExportAudio_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, no folder dialog is shown.
            if (this.lstMarkers.SelectedItems.Count <= 0)
            {
                return;
            }

            var dlg = new Forms.FolderBrowserDialog();
            dlg.Description = Goldfish.Languages.Language.SelectFolderAudioExport;
            dlg.RootFolder = Environment.SpecialFolder.Desktop;

            if (dlg.ShowDialog() == Forms.DialogResult.OK)
            {
                foreach (object item in this.lstMarkers.SelectedItems)
                {
                    // Selected rows that are not MarkerDetail items, or whose marker is not an
                    // audio marker, are skipped without notice.
                    MarkerDetail markerDetail = item as MarkerDetail;

                    if (markerDetail != null && markerDetail.Marker.MarkerType == Marker.Type.Audio)
                    {
                        AudioSnippet snippet = null;

                        foreach (AudioSnippet snip in this.snippets)
                        {
                            // The offsets are snippet time minus marker time, in seconds; a
                            // positive start offset means the snippet starts after the marker.
                            double markerStartOffset = snip.StartTime.Subtract(markerDetail.Marker.Start).TotalSeconds;
                            double markerEndOffset = snip.EndTime.Subtract(markerDetail.Marker.End).TotalSeconds;

                            // A snippet matches when its start lies between 60 s before and 5 s
                            // after the marker start, and its end between 10 s before and 30 s
                            // after the marker end. For a marker 10:00:00–10:00:20 and a snippet
                            // 09:59:30–10:00:40, the offsets are −30 and +20, so it matches.
                            if (markerStartOffset > -60 && markerStartOffset < 5 && markerEndOffset > -10 && markerEndOffset < 30)
                            {
                                snippet = snip;
                                // The first matching snippet in list order is used.
                                break;
                            }
                        }

                        // Snippets flagged NotDownloaded are skipped.
                        if (snippet != null && !snippet.NotDownloaded)
                        {
                            try
                            {
                                // The name is the instrument, a space and the snippet start as
                                // year-month-day hour-minute-second. Two exports with the same
                                // instrument and start second therefore target the same file.
                                string filename = dlg.SelectedPath + Path.DirectorySeparatorChar + this.measurement.Instrument + " " + snippet.StartTime.ToString("yyyy-MM-dd HH-mm-ss") + ".wav";

                                // Any existing file of that name is deleted before the export
                                // writes a new one.
                                if (File.Exists(filename))
                                    File.Delete(filename);

                                // The audio manager is opened for each exported snippet. IO and
                                // access errors from the delete or the export are swallowed and
                                // that snippet is skipped.
                                this.audioManager.Open();
                                this.audioManager.Export(snippet, filename);
                            }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }

                            try
                            {
                                // Close is still attempted after a swallowed export error; a
                                // failure to close is logged and does not stop the remaining
                                // items.
                                this.audioManager.Close();
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "Problem closing audio manager");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the octave tab. When the octave time history is loaded and the overall mode is not
        /// selected, it first switches to time-history mode and selects the main graph's visible
        /// time range.
        /// </summary>
        private void graphMainTimeHistory_GotoFrequencyClicked()
        {
            // If no octave time history is loaded, or overall mode is already selected, only the
            // tab changes.
            if (!this.octaveTHLoaded || this.radOctaveOverall.IsChecked.Value)
            {
                this.tabMain.SelectedItem = this.tabOctave;
            }
            else
            {
                // noOctaveRefresh is raised only while the two radio buttons change state, and is
                // lowered again before the tab switch.
                this.noOctaveRefresh = true;
                this.radOctaveOverall.IsChecked = false;
                this.radOctaveTimeHistory.IsChecked = true;
                this.noOctaveRefresh = false;

                this.tabMain.SelectedItem = this.tabOctave;

                // The calling thread is blocked for one second before the selection is set.
                Thread.Sleep(1000);

                // The start is moved to the minimum before the new end is written, and the real
                // start is written last.
                this.scrlOctaveTime.SelectionStart = this.scrlOctaveTime.Minimum;

                // Positions are seconds from the measurement start multiplied by octaveSampleRate,
                // then truncated. With a view from 300 s to 600 s and a rate of 2, the end is 1200
                // and the start is 600.
                this.scrlOctaveTime.SelectionEnd = (int)((this.graphMainTimeHistory.ViewEndTime.Subtract(this.measurement.StartTime).TotalSeconds) * this.octaveSampleRate);
                this.scrlOctaveTime.SelectionStart = (int)((this.graphMainTimeHistory.ViewStartTime.Subtract(this.measurement.StartTime).TotalSeconds) * this.octaveSampleRate);
            }
        }
    }
}
