/*
 * Exports measurement data chosen by the user to files: a grid goes to CSV or Excel XML, any other
 * visual goes to an image through a save window, and time-history series go to a CSV with one row
 * per timestamp and one column per series. GetTimeHistoryExportData builds the table in memory,
 * WriteTimeHistoryFile writes it out, and ExportTimeHistory joins the two behind a save dialog.
 * Every save dialog starts in LastExportDirectory, and each successful export moves it to the
 * folder just used. After writing, the file is opened with its default program when one exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Squid.Languages;
using SolvoZo.Betta.Extra;
using SolvoZo.Localisation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Helper class for handling export functions from RadGrid, RadGraph and other sources.
    /// </summary>
    public static class ExportHelper
    {
        /// <summary>
        /// Shared by every export in this class for the life of the process, so each save dialog
        /// opens where the last successful export went.
        /// </summary>
        public static string LastExportDirectory
        {
            get;
            set;
        }

        static ExportHelper()
        {
            // Starts in the user's personal (documents) folder until an export succeeds somewhere
            // else.
            LastExportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Exports the grid view to csv or Excel XML including headers.
        /// </summary>
        /// <param name="gridView">The gridview</param>
        public static void ExportFromGridView(RadGridView gridView)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.InitialDirectory = LastExportDirectory;
            dialog.AddExtension = true;
            dialog.DefaultExt = ".csv";
            // The filter order puts CSV first, so the dialog offers CSV unless the user switches
            // to Excel XML.
            dialog.Filter = "CSV files (*.csv)|*.csv|Excel XML files (*.xml)|*.xml";

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    String extension = Path.GetExtension(dialog.FileName);

                    // An existing file is deleted before File.Create, so a file that is open
                    // elsewhere throws IOException here and nothing is written.
                    if (File.Exists(dialog.FileName))
                    {
                        File.Delete(dialog.FileName);
                    }

                    using (FileStream stream = File.Create(dialog.FileName))
                    {
                        // Only a ".xml" extension produces ExcelML; any other extension falls
                        // through to the CSV branch.
                        if (extension == ".xml")
                        {
                            ((GridViewDataControl)gridView).Export(stream, new GridViewExportOptions
                            {
                                Format = ExportFormat.ExcelML,
                                ShowColumnHeaders = true,
                                ShowGroupFooters = false,
                                ShowColumnFooters = false
                            });
                        }
                        else
                        {
                            string delimiter = ",";

                            // In a culture whose decimal separator is a comma, a value such as
                            // "3,5" would split into two columns, so the delimiter switches to a
                            // semicolon.
                            if (LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == delimiter)
                            {
                                delimiter = ";";
                            }

                            ((GridViewDataControl)gridView).Export(stream, new GridViewCsvExportOptions
                            {
                                ShowColumnHeaders = true,
                                ShowGroupFooters = false,
                                ShowColumnFooters = false,
                                ColumnDelimiter = delimiter,
                                Encoding = Encoding.UTF8,
                            });
                        }
                    }

                    // Reached only when the write succeeded, so a failed export leaves the
                    // remembered folder unchanged.
                    LastExportDirectory = Path.GetDirectoryName(dialog.FileName);

                    // Open the exported file in the default program
                    try
                    {
                        // Opening the file is a convenience, so its failure is ignored after a
                        // successful export.
                        Process.Start(dialog.FileName);
                    }
                    catch (Exception)
                    {
                        // There is no program to view it!
                    }
                }
                // Most likely this is because the file is open
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)// When an exclusive lock cannot be obtained [#1465]
                {
                }
            }
        }

        /// <summary>
        /// Exports RadGraph to an image.
        /// </summary>
        public static void ExportFromGraph(FrameworkElement visual)
        {
            SaveVisualToImage saveWindow = new SaveVisualToImage(visual);
            saveWindow.ShowDialog();
        }

        /// <summary>
        /// Exports TimeHistorySeries to file.
        /// </summary>
        /// <param name="graph">The graph.</param>
        public static void ExportTimeHistory(Graph graph)
        {
            // Uses the graph's visible time window and its markers, so the export covers what is
            // on screen.
            ExportTimeHistory(graph.SortedSeries.ToList(), graph.Markers, graph.ViewStartTime, graph.ViewEndTime);
        }

        /// <summary>
        /// Exports TimeHistorySeries to file.
        /// </summary>
        /// <param name="sortedSeries">The sorted series list.</param>
        /// <param name="markers">The markers list.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        public static void ExportTimeHistory(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime)
        {
            // With no series there is nothing to export, so no dialog is shown.
            if (sortedSeries.Count == 0)
            {
                return;
            }

            System.Windows.Forms.SaveFileDialog sfdlg = new System.Windows.Forms.SaveFileDialog();
            sfdlg.DefaultExt = "csv";
            sfdlg.Filter = string.Format(Language.ExportFilter, "CSV");
            sfdlg.InitialDirectory = LastExportDirectory;

            if (sfdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The table is built only after the user picks a file, so cancelling the dialog
                // costs nothing.
                List<List<string>> exportData = GetTimeHistoryExportData(sortedSeries, markers, startTime, endTime);

                // Write errors are swallowed inside WriteTimeHistoryFile, so the code below runs
                // even when the file was not written.
                WriteTimeHistoryFile(sfdlg.FileName, exportData);

                LastExportDirectory = Path.GetDirectoryName(sfdlg.FileName);

                try
                {
                    Process.Start(sfdlg.FileName);
                }
                catch (Exception)
                {
                    // There is no program to view it!
                }
            }
        }

        /// <summary>
        /// Writes csv data to the given filename.
        /// </summary>
        public static void WriteTimeHistoryFile(string filename, List<List<string>> exportData)
        {
            string delimiter = ",";

            // Uses the same comma-or-semicolon rule as the grid CSV export, so both kinds of CSV
            // open the same way in the current locale.
            if (LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == delimiter)
            {
                delimiter = ";";
            }

            try
            {
                // File.Create truncates any existing file of that name.
                StreamWriter writer = new StreamWriter(File.Create(filename), Encoding.UTF8);

                foreach (var rowOfValues in exportData)
                {
                    // Each value is followed by the delimiter, so every line, including the
                    // header, ends with one.
                    foreach (var value in rowOfValues)
                    {
                        writer.Write(value);
                        writer.Write(delimiter);
                    }

                    writer.WriteLine();
                }

                // Write errors skip these lines and leave the writer to the garbage collector, and
                // the caller gets no indication that the file was not written.
                writer.Close();
                writer.Dispose();
            }
            catch (ArgumentException)
            {
                // Let this exception pass (Happened in some test runs)
            }
            catch (IOException)
            {
                // Let this exception pass (Most likely this is because the file is open)
            }
            catch (UnauthorizedAccessException)
            {
                // Let this exception pass (When an exclusive lock cannot be obtained [#1465])
            }
            catch (NullReferenceException)
            {
                // Let this exception pass (On rare occasions this exception may trigger while writing)
            }
        }

        /// <summary>
        /// Get's the TimeHistory export data between the given start and end time, and represents this data as a 2d list.
        /// </summary>
        public static List<List<string>> GetTimeHistoryExportData(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime, Action<double> progress = null)
        {
            // Returns an empty table rather than a header-only one when there are no series.
            if (sortedSeries.Count == 0)
            {
                return new List<List<string>>();
            }

            // 10,000,000 ticks are one second, so this drops the sub-second part: a start of
            // 12:00:05.300 becomes 12:00:05.
            DateTime startTimeTrimmed = new DateTime(startTime.Ticks / 10000000L * 10000000L);
            DateTime endTimeTrimmed = new DateTime(endTime.Ticks / 10000000L * 10000000L);
            // The end is rounded up instead, so 12:00:07.250 becomes 12:00:08 and the last partial
            // second stays inside the window.
            if (endTime.Millisecond > 0)
            {
                endTimeTrimmed = endTimeTrimmed.AddSeconds(1);
            }

            // Progress runs in four phases of 0–10, 10–20, 20–80 and 80–100 percent, each reported
            // as phase start plus fraction × 100 × weight.
            var progressValue = 0d;
            var progressWeight = 0.1;
            // Only TimeHistorySeries get columns, so other series types in the list are skipped in
            // every pass below.
            var total = sortedSeries.Count(x => x is TimeHistorySeries);

            //Get all the existing times between the given start and end times.
            List<DateTime> times = new List<DateTime>();
            double maxSampleRate = 0;
            int seriesCount = 0;
            int start = 0;
            // GetDrawingParameters fills start and count2 with the range of sample indices in a
            // block that lies inside the window, and the loops below iterate exactly that range.
            int count2 = 0;
            foreach (var series in sortedSeries)
            {
                if (series is TimeHistorySeries serie)
                {
                    // Tracks the next expected timestamp within this series. MinValue marks that
                    // no block has been seen yet, and it is reset for each series.
                    DateTime timeIncrementing = DateTime.MinValue;
                    foreach (TimeHistoryBlock block in serie.FindBlocks(startTimeTrimmed, endTimeTrimmed))
                    {
                        if (block.HasData)
                        {
                            Graph.GetDrawingParameters(block, startTimeTrimmed, endTimeTrimmed, ref start, ref count2);

                            //Fix [#2241]
                            if (timeIncrementing == DateTime.MinValue)
                            {
                                // The first block with data anchors the cursor at the trimmed
                                // start, so a gap before that block is filled from the window
                                // start.
                                timeIncrementing = startTimeTrimmed;
                            }

                            //Fill gap.
                            if (timeIncrementing < block.StartTime)
                            {
                                // Inserts one row per whole second of gap. With a start of
                                // 10:00:00 and a block starting at 10:00:03, rows for :00, :01 and
                                // :02 are added.
                                for (int seconds = (int)block.StartTime.Subtract(timeIncrementing).TotalSeconds; seconds > 0; seconds--)
                                {
                                    DateTime lastTime2 = timeIncrementing;
                                    times.Add(lastTime2);
                                    timeIncrementing = lastTime2.AddSeconds(1);
                                }
                            }
                            for (int i = start; i < start + count2; i++)
                            {
                                // Sample i lies i × (1/rate) seconds after the block start, with
                                // the interval rounded to 4 decimals. At 4 Hz, sample 3 lies 0.75
                                // s in. Pass 3 repeats this exact computation so its lookups hit
                                // these keys.
                                DateTime lastTime = Converter.AddSecondsAccurately(block.StartTime, Math.Round(1 / block.SampleRate, 4) * i);
                                times.Add(lastTime);

                                double sampleFrequency = Math.Round(1 / block.SampleRate, 4);
                                timeIncrementing = Converter.AddSecondsAccurately(lastTime, sampleFrequency);
                            }

                            // The highest rate over all blocks decides the time column's
                            // formatting below.
                            maxSampleRate = Math.Max(maxSampleRate, block.SampleRate);
                        }
                    }

                    seriesCount++;

                    if (progress != null)
                    {
                        // Example: after 2 of 4 series, progress is 0 + (2/4 × 100) × 0.1 = 5.
                        progress(progressValue + (((double)seriesCount / (double)total) * 100) * progressWeight);
                    }
                }
            }

            //Sort by date and remove duplicate dates.
            times.Sort();
            // Series sharing a timestamp yield one row. Distinct keeps the first occurrence of
            // each value, so the sorted order survives.
            times = times.Distinct().ToList();

            var total2 = times.Count;
            progressValue = 10;
            progressWeight = 0.1;
            // Maps each timestamp to its position in times. The table row is that position plus
            // one because row 0 is the header.
            var dateIndex = new Dictionary<DateTime, int>(times.Count);
            int count3 = 0;
            foreach (var v in times)
            {
                dateIndex.Add(v, count3++);

                if (progress != null)
                {
                    // The divisor is twice the number of timestamps, so this loop and the
                    // row-creation loop below together cover the 10–20 phase, with count3 carrying
                    // on between them.
                    progress(progressValue + ((count3 / (double)(total2 * 2)) * 100) * progressWeight);
                }
            }

            List<List<string>> exportData = new List<List<string>>();

            // The header order must match the cell order below: Date, Time, one label per
            // TimeHistorySeries in list order, then Status.
            List<string> headerRow = new List<string>(sortedSeries.Count + 2);
            headerRow.Add(Language.Date);
            headerRow.Add(Language.Time);

            foreach (var series in sortedSeries)
            {
                if (series is TimeHistorySeries)
                {
                    headerRow.Add(series.Label);
                }
            }

            headerRow.Add(Language.Status);

            exportData.Add(headerRow);

            foreach (var v in times)
            {
                List<string> row = new List<string>(sortedSeries.Count + 3);
                row.Add(v.ToShortDateString());
                // Passing the highest sample rate lets the time text carry the sub-second
                // precision that the fastest series needs.
                row.Add(Converter.TimeSpanToString(v.TimeOfDay, maxSampleRate, true));

                exportData.Add(row);

                count3++;

                if (progress != null)
                {
                    progress(progressValue + ((count3 / (double)(total2 * 2)) * 100) * progressWeight);
                }
            }

            //Add rows.
            progressValue = 20;
            progressWeight = 0.6;
            // Expected total of data cells, one per row for each TimeHistorySeries, used as the
            // denominator for the 20–80 phase.
            long total3 = sortedSeries.Count(x => x is TimeHistorySeries) * total2;
            long progressCount3 = 0;
            start = 0;
            count2 = 0;
            foreach (var series in sortedSeries)
            {
                if (series is TimeHistorySeries serie)
                {
                    // Next table row still lacking a cell in this series' column. It starts at 1
                    // to skip the header, and every row below it must be padded before a value is
                    // placed.
                    int seriesRow = 1;

                    foreach (var block in serie.FindBlocks(startTimeTrimmed, endTimeTrimmed))
                    {
                        if (block.HasData)
                        {
                            IList<float> values = block.Values;

                            Graph.GetDrawingParameters(block, startTimeTrimmed, endTimeTrimmed, ref start, ref count2);

                            if (dateIndex.ContainsKey(block.StartTime))
                            {
                                // When the block start is a known row, blank cells fill this
                                // column up to that row, so a series with no samples there stays
                                // aligned.
                                int blockStart2 = dateIndex[block.StartTime] + 1;
                                for (int row = seriesRow; row < blockStart2; row++)
                                {
                                    exportData[row].Add("");
                                    progressCount3++;

                                    if (progress != null)
                                    {
                                        progress(progressValue + ((double)progressCount3 / total3) * 100 * progressWeight);
                                    }
                                }
                                seriesRow = blockStart2;
                            }

                            for (int i = start; i < start + count2; i++)
                            {
                                double sampleFrequency = Math.Round(1 / block.SampleRate, 4);
                                DateTime time = Converter.AddSecondsAccurately(block.StartTime, sampleFrequency * i);

                                // Samples whose computed time has no row are skipped. In practice
                                // every key exists because pass 1 added the same times.
                                if (dateIndex.ContainsKey(time))
                                {
                                    int row = dateIndex[time] + 1;
                                    // Pads rows inside this series' range that belong to other
                                    // series' timestamps, so each row gets exactly one cell per
                                    // series before the next value lands.
                                    for (int blankRow = seriesRow; blankRow < row; blankRow++)
                                    {
                                        exportData[blankRow].Add("");
                                        progressCount3++;
                                    }
                                    // Writes the value with the current culture's ToString, so
                                    // decimal separators follow the locale, which the delimiter
                                    // choice accounts for.
                                    exportData[row].Add(values[i].ToString());
                                    seriesRow = row + 1;
                                    progressCount3++;

                                    if (progress != null)
                                    {
                                        progress(progressValue + ((double)progressCount3 / total3) * 100 * progressWeight);
                                    }
                                }
                            }

                            // seriesRow already points at the row after the last filled sample.
                        }
                    }

                    //Add the blank columns if there isn't data.
                    for (int row = seriesRow; row < exportData.Count; row++)
                    {
                        // Pads the rows after this series' last sample, so every row ends this
                        // pass with the same cell count before Status is appended.
                        exportData[row].Add("");
                        progressCount3++;

                        if (progress != null)
                        {
                            progress(progressValue + ((double)progressCount3 / total3) * 100 * progressWeight);
                        }
                    }
                }
            }

            progressValue = 80;
            progressWeight = 0.2;
            //Add trips.
            StringBuilder markerBuffer = new StringBuilder();
            for (int row = 0; row < times.Count; row++)
            {
                var time = times[row];

                // Only Trip markers whose start and end enclose the timestamp are considered.
                // Subtypes other than Pause, Erase and NormalHighVoltage add no text.
                foreach (var marker in markers.Where(m => m.MarkerType == Marker.Type.Trip && m.Start <= time && m.End >= time))
                {
                    if (marker.MarkerSubType == Marker.SubType.Pause)
                    {
                        markerBuffer.Append(Goldfish.Languages.Language.Pause);
                        markerBuffer.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.Erase)
                    {
                        markerBuffer.Append(Goldfish.Languages.Language.BackErase);
                        markerBuffer.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.NormalHighVoltage)
                    {
                        markerBuffer.Append(Language.Overload);
                        markerBuffer.Append('|');
                    }
                }

                // Row offset by one for the header. With several matches the texts join with '|',
                // for example Pause|Overload, and the trailing separator is trimmed. A row with no
                // marker gets an empty cell.
                exportData[row + 1].Add(markerBuffer.ToString().TrimEnd('|'));

                if (progress != null)
                {
                    progress(progressValue + ((double)(row / (double)total2) * 100 * progressWeight));
                }

                // The buffer is reused across rows, so it must be cleared or one row's text would
                // carry into the next.
                markerBuffer.Clear();
            }

            return exportData;
        }
    }
}
