using System;
using System.Drawing;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The value of a time history over a selection or marker, as the chart's tooltip and the
    /// report legend show it.
    /// </summary>
    public class DrawingTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        private static TimeHistorySeries Series(GraphRecalculationType recalculation)
        {
            var series = new TimeHistorySeries("LAeq", GraphLineStyle.Line, Graph.LineWidthTimeHistory, Color.Black,
                GraphApproximationType.NoApproximation, recalculation, null);
            // Two blocks of 1 s samples with a gap between them; 0 stands for no data.
            series.AddBlock(T0.AddSeconds(10), 1, new float[] { 80, 0, 90 });
            series.AddBlock(T0, 1, new float[] { 60, 70, 60, 70 });
            return series;
        }

        [Fact]
        public void RecalculatedValue_IsTheLeqOfTheSamplesInTheSpan()
        {
            bool calculated = false;
            // 10:00:00 .. 10:00:04 holds 60, 70, 60, 70: Leq = 10 log10((2*10^6 + 2*10^7)/4) = 67.40 dB.
            float? leq = Graph.GetRecalculatedValue(Series(GraphRecalculationType.Lave), T0, T0.AddSeconds(4), 0f, ref calculated);
            Assert.Equal(67.40, leq.Value, 2);
            Assert.True(calculated);

            // Across the gap, leaving out the empty sample: 70, 60, 70, 80, 90.
            calculated = false;
            float? max = Graph.GetRecalculatedValue(Series(GraphRecalculationType.Max), T0.AddSeconds(1), T0.AddSeconds(13), 0f, ref calculated);
            Assert.Equal(90f, max);

            // One sample is taken as it is.
            calculated = false;
            Assert.Equal(70f, Graph.GetRecalculatedValue(Series(GraphRecalculationType.Lave), T0.AddSeconds(1), T0.AddSeconds(2), 0f, ref calculated));
            Assert.False(calculated);

            // No data in the span.
            Assert.Null(Graph.GetRecalculatedValue(Series(GraphRecalculationType.Lave), T0.AddSeconds(5), T0.AddSeconds(9), 0f, ref calculated));
        }

        [Fact]
        public void ReportChart_DrawsTheLevelsAtTheirHeightAndShadesTheMarkers()
        {
            var series = new TimeHistorySeries("LAeq", GraphLineStyle.Line, 3, Color.Red,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            series.AddBlock(T0, 1, new float[60]);
            for (int i = 0; i < 60; i++) series.Blocks[0].Values[i] = 80;

            using (var graph = new Graph(400, 200))
            {
                graph.ShowLegend = false;
                graph.ShowGrid = false;
                graph.AxisScaling = Graph.AxisScalingMode.Override;
                graph.MinimumLevel = 60;
                graph.MaximumLevel = 100;
                graph.Series.Add(series);
                graph.Markers = new System.Collections.Generic.List<Marker> { new Marker(T0.AddSeconds(40), T0.AddSeconds(50), "m", Color.Blue, Marker.Type.User) };
                graph.Shift(T0, T0.AddSeconds(60), false);

                using (Bitmap bitmap = graph.DrawBitmap(96))
                {
                    Assert.Equal(400, bitmap.Width);
                    // 80 dB is half way up between 60 and 100 dB.
                    int x = graph.GraphAreaLeft + graph.GraphAreaWidth / 4;
                    int y = graph.GraphAreaTop + graph.GraphAreaHeight / 2;
                    Color line = bitmap.GetPixel(x, y);
                    Assert.True(line.R > 200 && line.G < 100 && line.B < 100, "line at " + line);
                    Color above = bitmap.GetPixel(x, graph.GraphAreaTop + graph.GraphAreaHeight / 4);
                    Assert.Equal(Color.White.ToArgb(), above.ToArgb());
                    // The marker (40 .. 50 s) is shaded in its colour; before it the chart is white.
                    Color marked = bitmap.GetPixel(graph.GraphAreaLeft + graph.GraphAreaWidth * 3 / 4, graph.GraphAreaTop + graph.GraphAreaHeight / 4);
                    Assert.True(marked.B > marked.R, "marker at " + marked);
                }
            }
        }
    }
}
