/*
 * Builds the group view's marker table in a Telerik grid. It shows either one row per marker or
 * one row per group of markers that share type, name and colour, plus one dB column for each kept
 * time-history series. ShowMarkersList lays out the columns and rows from the shared markers list
 * and the graph's show flags, then calls ShowMarkersListTotals. That method fills the column
 * footers with a Remainder row and a Total row, which Graph computes from the shown markers and
 * from their inverted list over the measurement span. The footers are placed by column index, so
 * the totals must run after the layout they index into has been built. The totals pass also writes
 * changed Exclude flags to the database by comparing against the prevMarkers snapshot it keeps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

using SolvoZo;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Data;
using SquidLanguage = SolvoZo.Squid.Languages.Language;

namespace SolvoZo.Goldfish.Client.Group
{
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Rebuilds the whole grid on each call. Nothing is shown until the time history has
        /// loaded, because every row value and footer comes from the loaded series.
        /// </summary>
        private void ShowMarkersList()
        {
            if (!timeHistLoaded) { return; }

            //Adjust data
            lstMarkers.Columns.Clear();
            // Columns, sorting and rows are all reset so nothing from the other layout carries
            // over; the combined layout binds MarkerGroup rows and the per-marker layout binds
            // MarkerDetail rows.
            lstMarkers.SortDescriptors.Clear();
            lstMarkers.ItemsSource = null;

            // Combined layout: colour box, Name, Duration and Count fill columns 0 to 3, series
            // columns start at 4, and the include button comes last. ShowMarkersListTotals relies
            // on these positions for its footers.
            if (chkCombineMarkers.IsChecked.Value)
            {
                GridViewDataColumn colourBoxColumn = new GridViewDataColumn();
                colourBoxColumn.Header = "";
                colourBoxColumn.CellTemplate = (DataTemplate)this.Resources["colourBoxTemplate"];
                lstMarkers.Columns.Add(colourBoxColumn);

                GridViewDataColumn ColumnName = new GridViewDataColumn();
                ColumnName.Header = SquidLanguage.Label;
                ColumnName.DataMemberBinding = new System.Windows.Data.Binding("Name");
                lstMarkers.Columns.Add(ColumnName);

                GridViewDataColumn ColumnDuration = new GridViewDataColumn();
                ColumnDuration.Header = SquidLanguage.Duration;
                ColumnDuration.DataMemberBinding = new System.Windows.Data.Binding("Duration");
                lstMarkers.Columns.Add(ColumnDuration);

                GridViewDataColumn ColumnCount = new GridViewDataColumn();
                ColumnCount.Header = SquidLanguage.Count;
                ColumnCount.DataMemberBinding = new System.Windows.Data.Binding("Count");
                lstMarkers.Columns.Add(ColumnCount);

                // i counts only the series that are kept, so the indexer bindings have no gaps.
                // With series A, "B,C" and D, column A binds ".[0]" and column D binds ".[1]".
                int i = 0;
                foreach(SeriesBase series in graphTimeHistories.SortedSeries)
                {
                    // Labels containing a comma are dropped, and an overall series is kept only if
                    // it is an Ln type, a TaktMax type or LAE. The per-marker branch applies the
                    // same filter, so both layouts get the same series columns.
                    if (series.Label.Contains(",")) { continue; }
                    if (series is OverallSeries
                        && !CalcHelper.IsLnType(series.Label)
                        && !CalcHelper.IsTaktMaxType(series.Label)
                        && series.Label != "LAE") { continue; }
                    GridViewDataColumn column = new GridViewDataColumn();
                    column.Header = series.Label + " (dB)";
                    column.DataMemberBinding = new System.Windows.Data.Binding(".[" + i + "]");
                    // "0.0#" shows one or two decimals, so 63.456 displays as "63.46" and 63
                    // displays as "63.0".
                    column.DataFormatString = "0.0#";
                    lstMarkers.Columns.Add(column);
                    i++;
                }
                GridViewDataColumn ColumnIncludeButton = new GridViewDataColumn();
                ColumnIncludeButton.Header = "";
                ColumnIncludeButton.CellTemplate = (DataTemplate)this.Resources["includeButton"];
                lstMarkers.Columns.Add(ColumnIncludeButton);

                // Yields one representative marker per group, limited to the marker types the
                // graph currently shows.
                IList<Marker> markerGroups = MarkerGroup.GetMarkerGroups(markers, graphTimeHistories.ShowUserMarkers, graphTimeHistories.ShowAudioMarkers, graphTimeHistories.ShowTriggerMarkers, false);

                bool overlapsFlag = false;
                bool hasAttenuatedAndNonAttenuatedChannels = false;
                List<MarkerGroup> markerGroupItemsSource = new List<MarkerGroup>(markerGroups.Count);
                foreach(Marker marker in markerGroups)
                {
                    // Reset for each group, then filled by reference in the summary call, so every
                    // row gets its own duration.
                    double roundedDuration = 0;
                    //Find all the markers in this group
                    List<Marker> markersInGroup = new List<Marker>();
                    // Collects copies of every marker in the full list that matches the
                    // representative's type, name and colour; these copies are the group's
                    // members.
                    foreach(Marker markerCheck in markers)
                    {
                        if (markerCheck.MarkerType == marker.MarkerType && markerCheck.Name == marker.Name && markerCheck.Colour == marker.Colour)
                        {
                            markersInGroup.Add(new Marker(markerCheck));
                        }
                    }

                    IList<AcousticValue> combinedValues = new List<AcousticValue>();
                    if (timeHistLoaded)
                    {
                        // GetMarkerGroupSummaryValues only sets overlapsFlag, never clears it, so
                        // the warning below shows when any group sets it.
                        combinedValues = Graph.GetMarkerGroupSummaryValues(
                            markersInGroup
                          , graphTimeHistories.SortedSeries
                          , false
                          , 0, ref overlapsFlag, ref hasAttenuatedAndNonAttenuatedChannels
                          , extraRecalculationData
                          , ref roundedDuration
                            );
                    }
                    // The int cast drops fractional seconds, so a rounded duration of 12.7 s
                    // displays as 00:00:12.
                    MarkerGroup markerGroupItem = new MarkerGroup(marker, markersInGroup, TimeSpan.FromSeconds((int)roundedDuration), combinedValues);
                    markerGroupItemsSource.Add(markerGroupItem);
                }

                lstMarkers.ItemsSource = markerGroupItemsSource;

                // Rows are ordered by group name.
                lstMarkers.SortDescriptors.Add(new SortDescriptor { Member = "Name" });

                // Visibility is set both ways on every rebuild, so the warning hides again once no
                // group reports an overlap.
                if (overlapsFlag)
                {
                    lblOverlapWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    lblOverlapWarning.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Per-marker layout: colour box, start date, start time, end date, end time and
                // Name fill columns 0 to 5, series columns start at 6, and the include button
                // comes last. The totals footer uses 5 as its offset.
                GridViewDataColumn colourBoxColumn = new GridViewDataColumn();
                colourBoxColumn.Header = "";
                colourBoxColumn.CellTemplate = (DataTemplate)this.Resources["colourBoxTemplate"];
                lstMarkers.Columns.Add(colourBoxColumn);

                GridViewDataColumn columnStartDate = new GridViewDataColumn();
                columnStartDate.Header = SquidLanguage.StartDate;
                columnStartDate.DataMemberBinding = new System.Windows.Data.Binding("Start");
                // Start is bound twice; "{0:d}" shows the short date here and "{0:T}" shows the
                // long time in the next column, splitting one DateTime across two columns. End is
                // split the same way.
                columnStartDate.DataFormatString = "{0:d}";
                lstMarkers.Columns.Add(columnStartDate);

                GridViewDataColumn columnStart = new GridViewDataColumn();
                columnStart.Header = SquidLanguage.Start;
                columnStart.DataMemberBinding = new System.Windows.Data.Binding("Start");
                columnStart.DataFormatString = "{0:T}";
                lstMarkers.Columns.Add(columnStart);

                GridViewDataColumn columnEndDate = new GridViewDataColumn();
                columnEndDate.Header = SquidLanguage.EndDate;
                columnEndDate.DataMemberBinding = new System.Windows.Data.Binding("End");
                columnEndDate.DataFormatString = "{0:d}";
                lstMarkers.Columns.Add(columnEndDate);

                GridViewDataColumn columnEnd = new GridViewDataColumn();
                columnEnd.Header = SquidLanguage.End;
                columnEnd.DataMemberBinding = new System.Windows.Data.Binding("End");
                columnEnd.DataFormatString = "{0:T}";
                lstMarkers.Columns.Add(columnEnd);

                GridViewDataColumn columnName = new GridViewDataColumn();
                columnName.Header = SquidLanguage.Label;
                columnName.DataMemberBinding = new System.Windows.Data.Binding("Name");
                lstMarkers.Columns.Add(columnName);

                int columnIndex = 0;
                foreach(SeriesBase series in graphTimeHistories.SortedSeries)
                {
                    if (series.Label.Contains(",")) { continue; }
                    if (series is OverallSeries 
                        && !CalcHelper.IsLnType(series.Label) 
                        && !CalcHelper.IsTaktMaxType(series.Label)
                        && series.Label != "LAE") { continue; }
                    GridViewDataColumn column = new GridViewDataColumn();
                    column.Header = series.Label + " (dB)";
                    column.DataMemberBinding = new System.Windows.Data.Binding(".[" + columnIndex + "]");
                    column.DataFormatString = "0.0#";
                    lstMarkers.Columns.Add(column);
                    columnIndex++;
                }
                GridViewDataColumn ColumnIncludeButton = new GridViewDataColumn();
                ColumnIncludeButton.Header = "";
                ColumnIncludeButton.CellTemplate = (DataTemplate)this.Resources["includeButton"];
                lstMarkers.Columns.Add(ColumnIncludeButton);

                bool overlapsFlag = false;
                bool hasAttenuatedAndNonAttenuatedChannels = false;
                
                List<MarkerDetail> combinedMarkersList = new List<MarkerDetail>(markers.Count);
                for (int i = 0; i < markers.Count; i++)
                {
                    // A marker gets a row only if the graph currently shows its type and it is not
                    // excluded.
                    if (markers[i].MarkerType == Marker.Type.Audio && graphTimeHistories.ShowAudioMarkers
                        || markers[i].MarkerType == Marker.Type.Trigger && graphTimeHistories.ShowTriggerMarkers
                        || markers[i].MarkerType == Marker.Type.User && graphTimeHistories.ShowUserMarkers)
                    {
                        //Add the markers

                        if (!markers[i].Exclude)
                        {
                            IList<AcousticValue> rawValues = null;
                            if (timeHistLoaded)
                            {
                                // GetMarkerSummaryValues sets its flag for this marker alone, so it
                                // is added to overlapsFlag: the warning shows when any marker sets it,
                                // as in the grouped case.
                                bool markerOverlaps;
                                rawValues = Graph.GetMarkerSummaryValues(markers[i], graphTimeHistories.SortedSeries, 0f, out markerOverlaps, out hasAttenuatedAndNonAttenuatedChannels, extraRecalculationData);
                                overlapsFlag |= markerOverlaps;
                            }
                            MarkerDetail combinedMarker = new MarkerDetail(markers[i], rawValues);
                            combinedMarkersList.Add(combinedMarker);
                        }
                    }
                }

                lstMarkers.ItemsSource = combinedMarkersList;

                // Two descriptors give a primary sort by StartDate and then a secondary sort by
                // Start within the same date.
                lstMarkers.SortDescriptors.Add(new SortDescriptor { Member = "StartDate" });
                lstMarkers.SortDescriptors.Add(new SortDescriptor { Member = "Start" });



                if (overlapsFlag)
                {
                    lblOverlapWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    lblOverlapWarning.Visibility = Visibility.Collapsed;
                }
            }

            // Must run after the columns above exist, because the footers are assigned by column
            // index.
            ShowMarkersListTotals();
        }

        /// <summary>
        /// Fills the Remainder and Total footers and saves Exclude changes. It also returns early
        /// when no time history is loaded; in that case prevMarkers is left as it was.
        /// </summary>
        private void ShowMarkersListTotals()
        {
            if (!timeHistLoaded) { return; }
            lstMarkers.ShowColumnFooters = true;

            // Uses the same show-flag and Exclude filter as the per-marker rows, so the Total row
            // covers exactly the markers that the per-marker layout lists.
            List<Marker> combinedMarkersList = new List<Marker>();
            for (int i = 0; i < markers.Count; i++)
            {
                if (markers[i].MarkerType == Marker.Type.Audio && graphTimeHistories.ShowAudioMarkers
                    || markers[i].MarkerType == Marker.Type.Trigger && graphTimeHistories.ShowTriggerMarkers
                    || markers[i].MarkerType == Marker.Type.User && graphTimeHistories.ShowUserMarkers)
                {
                    //Add the markers

                    if (!markers[i].Exclude)
                    {
                        combinedMarkersList.Add(new Marker(markers[i]));
                    }
                }
            }

            // The span starts at the first measurement's start. It ends at the graph's data end
            // when the graph has series, and otherwise at the last measurement's end.
            DateTime measurementStartTime = measurements[0].StartTime;

            DateTime measurementEndTime;
            if (graphTimeHistories.Series.Count > 0)
            {
                measurementEndTime = graphTimeHistories.DataEndTime;
            }
            else
            {
                measurementEndTime = measurements[measurements.Count - 1].EndTime;
            }


            //Calculate remainder values

            bool overlaps = false;
            // The list inverted over that span feeds the Remainder row, and the shown markers
            // themselves feed the Total row.
            List<Marker> invertedMarkers = Marker.InvertMarkers(combinedMarkersList, measurementStartTime, measurementEndTime);
            double invertedRoundedDuration = 0;
            // Each row keeps its own duration and its own attenuation flag, so the two footer
            // durations are filled independently.
            double roundedDuration = 0;
            bool invertedHasAttenuatedAndNonAttenuatedChannels = false, hasAttenuatedAndNonAttenuatedChannels = false;
            IList<AcousticValue> remainingValues = Graph.GetMarkerGroupSummaryValues(invertedMarkers, graphTimeHistories.SortedSeries, false, 0, ref overlaps, ref invertedHasAttenuatedAndNonAttenuatedChannels, extraRecalculationData, ref invertedRoundedDuration);
            IList<AcousticValue> totalValues = Graph.GetMarkerGroupSummaryValues(combinedMarkersList, graphTimeHistories.SortedSeries, true, 0, ref overlaps, ref hasAttenuatedAndNonAttenuatedChannels, extraRecalculationData, ref roundedDuration);
            // The non-short-circuit | evaluates both flags. If either is set, the LnAccuracy row
            // becomes 20 high and the grid moves down 20 to make room, keeping its bottom margin
            // of 25.
            if (invertedHasAttenuatedAndNonAttenuatedChannels | hasAttenuatedAndNonAttenuatedChannels)
            {
                LnAccuracy.Height = 20;
                lstMarkers.Margin = new Thickness(0, 20, 0, 25);
            }
            else
            {
                LnAccuracy.Height = 0;
                lstMarkers.Margin = new Thickness(0, 0, 0, 25);
            }

            // Combined layout: the labels go under Name (column 1), the durations under Duration
            // (column 2), and the values under the series columns from index 4.
            if (chkCombineMarkers.IsChecked.Value)
            {
                StackPanel stackPanelFooterRow = new StackPanel();
                stackPanelFooterRow.Margin = new Thickness(2);
                stackPanelFooterRow.ToolTip = Goldfish.Languages.Language.MarkerDetailsFooterTooltip;
                stackPanelFooterRow.Children.Add(new TextBlock() { Text = Goldfish.Languages.Language.Remainder });
                stackPanelFooterRow.Children.Add(new TextBlock() { Text = SquidLanguage.Total, Margin = new Thickness(0, 5, 0, 0) });
                lstMarkers.Columns[1].Footer = stackPanelFooterRow;

                StackPanel stackPanelFooterRowDurations = new StackPanel();
                stackPanelFooterRowDurations.Margin = new Thickness(2);
                // These durations are not cast to int the way the row durations are, so fractional
                // seconds can appear in the footer text.
                stackPanelFooterRowDurations.Children.Add(new TextBlock() { Text = TimeSpan.FromSeconds(invertedRoundedDuration).ToString() });
                stackPanelFooterRowDurations.Children.Add(new TextBlock() { Text = TimeSpan.FromSeconds(roundedDuration).ToString(), Margin = new Thickness(0, 5, 0, 0) });
                lstMarkers.Columns[2].Footer = stackPanelFooterRowDurations;

                for (int i = 0; i < remainingValues.Count; i++)
                {
                    StackPanel stackPanelLnFooter = new StackPanel();
                    stackPanelLnFooter.Margin = new Thickness(2);
                    // Each footer stacks the remainder value above the total value. A NaN value
                    // displays as "0" instead of "NaN".
                    if (!float.IsNaN(remainingValues[i].ToSingle())) { stackPanelLnFooter.Children.Add(new TextBlock() { Text = remainingValues[i].ToSingle().ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) }); }
                    else { stackPanelLnFooter.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) }); }
                    if (!float.IsNaN(totalValues[i].ToSingle())) { stackPanelLnFooter.Children.Add(new TextBlock() { Text = totalValues[i].ToSingle().ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) }); }
                    else { stackPanelLnFooter.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) }); }
                    // Places value i under the i-th kept series column, which starts at index 4 in
                    // this layout.
                    lstMarkers.Columns[i + 4].Footer = stackPanelLnFooter;
                }
            }
            else
            {
                // 5 is the Name column in the per-marker layout, so the series values start at
                // offset + 1, which is 6.
                int offset = 5;

                StackPanel stackPanelFooterRow = new StackPanel();
                stackPanelFooterRow.Margin = new Thickness(2);
                stackPanelFooterRow.ToolTip = Goldfish.Languages.Language.MarkerDetailsFooterTooltip;
                stackPanelFooterRow.Children.Add(new TextBlock() { Text = Goldfish.Languages.Language.Remainder });
                stackPanelFooterRow.Children.Add(new TextBlock() { Text = SquidLanguage.Total, Margin = new Thickness(0, 5, 0, 0) });
                lstMarkers.Columns[offset].Footer = stackPanelFooterRow;

                for (int i = 0; i < remainingValues.Count; i++)
                {
                    StackPanel stackPanelLnFooter = new StackPanel();
                    stackPanelLnFooter.Margin = new Thickness(2);
                    if (!float.IsNaN(remainingValues[i].ToSingle())) { stackPanelLnFooter.Children.Add(new TextBlock() { Text = remainingValues[i].ToSingle().ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) }); }
                    else { stackPanelLnFooter.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) }); }
                    if (!float.IsNaN(totalValues[i].ToSingle())) { stackPanelLnFooter.Children.Add(new TextBlock() { Text = totalValues[i].ToSingle().ToString("0.0#"), Margin = new Thickness(0, 5, 0, 0) }); }
                    else { stackPanelLnFooter.Children.Add(new TextBlock() { Text = "0", Margin = new Thickness(0, 5, 0, 0) }); }
                    lstMarkers.Columns[i + offset + 1].Footer = stackPanelLnFooter;
                }
            }

            // Exclude changes are saved by position: marker i is compared with snapshot entry i,
            // and a row is written only when the IDs match and the Exclude flag differs.
            if (markers != null && markers.Count > 0)
            {
                DBConnection db = core.MainDatabase;
                try
                {
                    // One connection serves every update. The finally block closes and disposes
                    // it, whether the loop finishes or throws.
                    db.Open();

                    for(int i = 0; i < markers.Count; i++)
                    {
                        Marker markerCheck = markers[i];
                        // If prevMarkers is shorter than markers, for example while the snapshot
                        // is still empty, indexing it throws ArgumentOutOfRangeException. That
                        // exception is caught and ends this loop; updates already executed stay
                        // written.
                        Marker markerOldCheck = prevMarkers[i];

                        if (markerCheck.ID == markerOldCheck.ID && markerCheck.Exclude != markerOldCheck.Exclude)
                        {
                            // The statement is parameterized, so the ID and flag values are passed
                            // as parameters, not spliced into the SQL text.
                            DBCommand command = new DBCommand("UPDATE THAudioMarker SET Exclude = @Exclude WHERE ID = @ID");
                            command.AddParameter("@ID", markerCheck.ID);
                            command.AddParameter("@Exclude", markerCheck.Exclude);
                            db.Execute(command);
                        }
                    }
                }
                catch(IndexOutOfRangeException) {}
                catch (ArgumentOutOfRangeException) { } // edge case where MarkerDetail.Exclude is updated before prevMarkers updates
                catch (DBException ex) { System.Windows.Forms.MessageBox.Show(ex.Message, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); return; }
                finally { db.Close(); db.Dispose(); }
            }

            // The snapshot is rebuilt after the save so the next pass compares against what is now
            // stored; it keeps only ID and Exclude, the two fields the comparison reads. A failed
            // save returns above and keeps the old snapshot, so the change is written on the next
            // pass.
            prevMarkers.Clear();
            // Builds one fresh snapshot entry per marker, in the same order as markers, so the
            // index-based comparison lines up on the next pass.
            for (int i = 0; i < markers.Count; i++)
            {
                prevMarkers.Add(new Marker());
                prevMarkers[i].ID = markers[i].ID;
                prevMarkers[i].Exclude = markers[i].Exclude;
            }
        }

        /// <summary>
        /// Clearing the checkbox rebuilds the grid. Since IsChecked is now false, ShowMarkersList
        /// takes the per-marker branch.
        /// </summary>
        private void chkCombineMarkers_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowMarkersList();
        }
    }
}
