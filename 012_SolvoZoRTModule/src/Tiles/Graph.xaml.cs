/*
 * Plots reverberation curves and key-point marker lines on a Telerik chart, and fits the Y axis to
 * the plotted data. Call Setup first to pick the tile's GraphType. UpdateSeries then adds or
 * removes the matching series of a GraphData and rescales the axis from all unnamed scatter
 * series. The Update*Line methods put in named black marker lines, and each new line replaces any
 * line of the same name. The axis scan skips these named lines, so they never widen the range.
 */
using SolvoZo.Betta.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace SolvoZo.RTModule.Tiles
{
    public enum GraphType
    {
        TimeHistory,
        T20,
        T30
    }

    /// <summary>
    /// Interaction logic for GraphTile.xaml
    /// </summary>
    public partial class GraphTile : UserControl
    {
        /// <summary>
        /// Defaults to TimeHistory, the enum's zero value, until Setup assigns it.
        /// </summary>
        GraphType type;
        /// <summary>
        /// Step that the axis limits are rounded to in RoundUpToNearest and RoundDownToNearest.
        /// </summary>
        int roundTo = 10;

        public GraphTile()
        {
            this.InitializeComponent();
            graphExport.Header = RTModule.Language.Export;
        }
        public void Setup(GraphType type)
        {
            this.type = type;
        }

        public void Clear()
        {

            // Removes every series, including the named key-point lines.
            this.graph.Series.Clear();
        }

        /// <summary>
        /// Adds or removes one item's series, then recomputes the axis from every unnamed scatter
        /// series on the chart. A null item skips straight to the rescale.
        /// </summary>
        public void UpdateSeries(GraphData item)
        {
            if (item != null)
            {
                if (item.ShowT)
                {
                    // Nothing is added unless Th is set, even when the tile shows T20 or T30.
                    if (item.Th != null)
                        switch (type)
                        {
                            case GraphType.T20:
                                // The Contains check stops repeated calls from adding the same
                                // series twice.
                                if (!graph.Series.Contains(item.T20) && item.T20 != null)
                                    graph.Series.Add(item.T20);

                                break;
                            case GraphType.T30:
                                if (!graph.Series.Contains(item.T30) && item.T30 != null)
                                    graph.Series.Add(item.T30);
                                break;

                            case GraphType.TimeHistory:
                                if (!graph.Series.Contains(item.Th) && item.Th != null)
                                    graph.Series.Add(item.Th);
                                break;
                        }
                }
                else
                {
                    switch (type)
                    {
                        case GraphType.T20:
                            graph.Series.Remove(item.T20);
                            break;
                        case GraphType.T30:
                            graph.Series.Remove(item.T30);
                            break;
                        case GraphType.TimeHistory:
                            graph.Series.Remove(item.Th);
                            break;

                    }
                }
            }


            // Seeds for the scan; with no unnamed scatter series, these seeds become the axis
            // limits.
            int max = 0;
            int min = 140;


            foreach (var line in graph.Series)
            {
                // Marker lines are given names, so this test leaves them out of the range.
                if (string.IsNullOrWhiteSpace(line.Name) && line is ScatterLineSeries)
                {
                    var points = new ScatterDataPoint[(line as ScatterLineSeries).DataPoints.Count];
                    (line as ScatterLineSeries).DataPoints.CopyTo(points, 0);
                    // Max over nullable values returns null for an empty list or all-null values,
                    // hence the HasValue checks.
                    var items = (points as IEnumerable<ScatterDataPoint>).Max(p => p.YValue);
                    if (items.HasValue && items.Value > max)
                    {
                        // Example: a peak of 47.3 becomes 50 and a low of 42 becomes 40.
                        max = (int)RoundUpToNearest(items.Value);
                    }
                    items = (points as IEnumerable<ScatterDataPoint>).Min(p => p.YValue);

                    if (items.HasValue && items.Value < min)
                    {
                        min = (int)RoundDownToNearest(items.Value);
                    }
                }
            }

            yAxis.Minimum = min;
            yAxis.Maximum = max;
        }

        public void UpdateSourceLine(IList<float> xValues, IList<float> yValues)
        {
            var newline = CreateScatterLineForMarkingKeyPoints(xValues, yValues);
            newline.Name = "source";
            UpdateKeyPointLine(newline);
        }

        public void UpdateBackgroundStartLine(IList<float> xValues, IList<float> yValues)
        {
            var newline = CreateScatterLineForMarkingKeyPoints(xValues, yValues);
            newline.Name = "backgroundStart";
            UpdateKeyPointLine(newline);
        }

        public void UpdateBackgroundEndLine(IList<float> xValues, IList<float> yValues)
        {
            var newline = CreateScatterLineForMarkingKeyPoints(xValues, yValues);
            newline.Name = "backgroundEnd";
            UpdateKeyPointLine(newline);
        }

        /// <summary>
        /// Removes all series named like Line, then adds Line, so at most one line of each name
        /// remains. Matches are collected first because removing from Series while looping over it
        /// would break the enumeration.
        /// </summary>
        public void UpdateKeyPointLine(ScatterLineSeries Line)
        {
            List<ScatterLineSeries> lsToDelete = new List<ScatterLineSeries>();
            foreach (ScatterLineSeries ls in graph.Series)
            {
                if (ls.Name == Line.Name)
                {
                    lsToDelete.Add(ls);
                }
            }
            foreach (ScatterLineSeries ls in lsToDelete)
            {
                graph.Series.Remove(ls);
            }
            graph.Series.Add(Line);
        }

        private ScatterLineSeries CreateScatterLineForMarkingKeyPoints(IList<float> xvalues, IList<float> yvalues)
        {
            // A null list gives a null line instead of a series.
            if (xvalues == null || yvalues == null)  return null;
            ScatterLineSeries scatterLine = new ScatterLineSeries();
            scatterLine.Stroke = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            scatterLine.StrokeThickness = 2;
            scatterLine.StrokeThickness = 1;

            // yvalues must hold at least as many entries as xvalues, since both are read at index
            // j.
            for (int j = 0; j < xvalues.Count(); j++)
            {
                var dp = new ScatterDataPoint();
                dp.XValue = xvalues[j];
                dp.YValue = yvalues[j];
                scatterLine.DataPoints.Add(dp);
            }
            return scatterLine;
        }

        private void graphExport_Click(object sender, RoutedEventArgs e)
        {
            // Passes the whole chart to ExportHelper.
            ExportHelper.ExportFromGraph(graph);
        }

        /// <summary>
        /// Example: 42 gives 42/10=4.2, which rounds to 4, so 40; since 42&gt;40 the result is 50.
        /// A value of 47.3 rounds to 50 and stays 50. Math.Round uses banker's rounding, so 45
        /// first gives 40, then 50.
        /// </summary>
        public int RoundUpToNearest(double i)
        {
            int x = (int)(Math.Round(i / (float)roundTo) * roundTo);
            if (i > x)
                x += roundTo;
            return x;
        }

        /// <summary>
        /// Example: 47.3 first rounds to 50; since 47.3&lt;50 the result is 40. A value of -3 gives
        /// 0, then -10.
        /// </summary>
        public int RoundDownToNearest(double i)
        {
            int x = (int)(Math.Round(i / (float)roundTo) * roundTo);
            if (i < x)
                x -= roundTo;
            return x;
        }
    }
}
