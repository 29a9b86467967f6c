using System;
using System.Drawing;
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
    }
}
