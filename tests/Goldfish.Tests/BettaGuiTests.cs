using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GFData;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// What the shared screens of 008 (BettaGUI) rest on that runs without WPF: the calendar timer
    /// as the instrument settings keep it, and the values of the chart's markers. (The trigger
    /// rules and templates, the calendar items and the periodic calculation pages carry WPF types
    /// in their members; the periodic calculation engine is tested in PeriodicCalculationTests.)
    /// </summary>
    public class BettaGuiTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        /// <summary>An empty settings block: "RIFF", its size, "SET ".</summary>
        private static MemoryStream EmptySettings()
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(Encoding.ASCII.GetBytes("RIFF"), 0, 4);
            stream.Write(BitConverter.GetBytes(4u), 0, 4);
            stream.Write(Encoding.ASCII.GetBytes("SET "), 0, 4);
            return stream;
        }

        [Fact]
        public void CalendarTimer_TemplatesAndSlots_KeepTheirTimesInTheSettingsFile()
        {
            MemoryStream stream = EmptySettings();
            SettingsStream settings = new SettingsStream(stream);
            CdtAChunk cdt = new CdtAChunk();
            CttAChunk ctt = new CttAChunk();
            // Monday to Friday, every week, with a 7 h slot not measuring, a 12 h slot measuring
            // in 1 h periods with the second trigger on, and a 5 h slot of one measurement.
            cdt.Templates[0] = new CalendarTemplate()
            {
                StartTime = new DateTime(2013, 8, 26),
                Duration = 5,
                RepeatPeriod = TimeSpan.FromDays(7),
                HighPriority = true,
                Slots = new ushort[] { 1, 2, 3, 0, 0, 0 }
            };
            cdt.Templates[1] = CalendarTemplate.BLANK;
            ctt.Slots[0] = new CalendarSlot() { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.Zero };
            CalendarSlot repeat = new CalendarSlot() { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) };
            repeat[1] = true;
            ctt.Slots[1] = repeat;
            ctt.Slots[2] = new CalendarSlot() { Duration = TimeSpan.FromHours(5), MeasurementDuration = TimeSpan.MaxValue };
            settings.Chunks["cdt"] = cdt;
            settings.Chunks["ctt"] = ctt;
            settings.Flush();

            SettingsStream read = new SettingsStream(new MemoryStream(stream.ToArray()));
            CdtAChunk cdtRead = (CdtAChunk)read.Chunks["cdt"];
            CttAChunk cttRead = (CttAChunk)read.Chunks["ctt"];

            CalendarTemplate template = cdtRead.Templates[0];
            Assert.True(template.IsEnabled);
            Assert.Equal(new DateTime(2013, 8, 26), template.StartTime);
            Assert.Equal(5, template.Duration);
            Assert.Equal(7, template.RepeatPeriod.Days);
            Assert.True(template.HighPriority);
            Assert.Equal(new ushort[] { 1, 2, 3, 0, 0, 0 }, template.Slots);
            Assert.False(cdtRead.Templates[1].IsEnabled);

            Assert.Equal(TimeSpan.FromHours(7), cttRead.Slots[0].Duration);
            Assert.Equal(TimeSpan.Zero, cttRead.Slots[0].MeasurementDuration);
            Assert.Equal(TimeSpan.FromHours(1), cttRead.Slots[1].MeasurementDuration);
            Assert.False(cttRead.Slots[1][0]);
            Assert.True(cttRead.Slots[1][1]);
            Assert.Equal(TimeSpan.MaxValue, cttRead.Slots[2].MeasurementDuration);
            Assert.Equal(cttRead.Slots[2], ctt.Slots[2]);
        }

        [Fact]
        public void TimeHistoryExport_GivesEveryRowACellForEachSeries_AlsoWhereASeriesEndsEarly()
        {
            TimeHistorySeries laeq = new TimeHistorySeries("LAeq", GraphLineStyle.Line, 1, Color.Black,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            laeq.AddBlock(T0, 1, new float[] { 60, 61, 62, 63 });
            TimeHistorySeries lceq = new TimeHistorySeries("LCeq", GraphLineStyle.Line, 1, Color.Blue,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            lceq.AddBlock(T0, 1, new float[] { 70, 71 });

            var rows = SolvoZo.Betta.GUI.ExportHelper.GetTimeHistoryExportData(new SeriesBase[] { laeq, lceq }, new List<Marker>(), T0, T0.AddSeconds(4));

            // The header (date, time, LAeq, LCeq, status) and 10:00:00 .. 10:00:03; LCeq ends after
            // 2 s, so its last two cells are empty, and the status stays in its own column.
            Assert.Equal(5, rows.Count);
            Assert.All(rows, row => Assert.Equal(5, row.Count));
            Assert.Equal(new[] { "61", "71", "" }, rows[2].Skip(2));
            Assert.Equal(new[] { "63", "", "" }, rows[4].Skip(2));
        }

        [Fact]
        public void MarkerValues_AreTheLeqOverTheMarker_AndTheLnOfTheOverallPeriodItLiesIn()
        {
            TimeHistorySeries laeq = new TimeHistorySeries("LAeq", GraphLineStyle.Line, 1, Color.Black,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            laeq.AddBlock(T0, 1, new float[] { 60, 70, 60, 70, 0, 0, 80, 80 });
            OverallSeries l90 = new OverallSeries("LAF90", GraphLineStyle.Line, 2, Color.Red);
            l90.AddValue(T0, T0.AddSeconds(4), 55f);
            l90.AddValue(T0.AddSeconds(4), T0.AddSeconds(8), 65f);
            OverallSeries leqOverall = new OverallSeries("LAeq overall", GraphLineStyle.Line, 2, Color.Blue);
            leqOverall.AddValue(T0, T0.AddSeconds(8), 70f);
            SeriesBase[] series = { laeq, l90, leqOverall };

            bool incomplete, overallIncrease;
            // 0 .. 4 s: 60, 70, 60, 70 dB, Leq 67.40 dB; the L90 of 0 .. 4 s; the overall Leq is
            // not a marker value.
            var values = Graph.GetMarkerSummaryValues(new Marker(T0, T0.AddSeconds(4), "m", Color.Blue, Marker.Type.User),
                series, 0f, out incomplete, out overallIncrease, null);
            Assert.Equal(2, values.Count);
            Assert.Equal(67.40, ValueHelper.ToSingle(values[0]), 2);
            Assert.Equal(55f, ValueHelper.ToSingle(values[1]));
            Assert.False(incomplete);
            Assert.False(overallIncrease);

            // 4 .. 6 s holds no data, and its L90 is of the longer period 4 .. 8 s.
            values = Graph.GetMarkerSummaryValues(new Marker(T0.AddSeconds(4), T0.AddSeconds(6), "m", Color.Blue, Marker.Type.User),
                series, 0f, out incomplete, out overallIncrease, null);
            Assert.Null(values[0]);
            Assert.Equal(65f, ValueHelper.ToSingle(values[1]));
            Assert.True(incomplete);
            Assert.True(overallIncrease);

            // Across both L90 periods: the one the marker covers most (3 .. 8 s: 1 s and 4 s).
            values = Graph.GetMarkerSummaryValues(new Marker(T0.AddSeconds(3), T0.AddSeconds(8), "m", Color.Blue, Marker.Type.User),
                series, 0f, out incomplete, out overallIncrease, null);
            Assert.Equal(65f, ValueHelper.ToSingle(values[1]));
            Assert.True(incomplete);
        }

        [Fact]
        public void MarkerValues_LeaveOutCommaLabelledSeries_AsTheMarkerListsLeaveOutTheirColumns()
        {
            TimeHistorySeries laeq = new TimeHistorySeries("LAeq", GraphLineStyle.Line, 1, Color.Black,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            laeq.AddBlock(T0, 1, new float[] { 60, 60, 60, 60 });
            TimeHistorySeries moving = new TimeHistorySeries("LAeq,15min", GraphLineStyle.Line, 1, Color.Green,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            moving.AddBlock(T0, 1, new float[] { 50, 50, 50, 50 });
            OverallSeries l90 = new OverallSeries("LAF90", GraphLineStyle.Line, 2, Color.Red);
            l90.AddValue(T0, T0.AddSeconds(4), 55f);
            TimeHistorySeries lceq = new TimeHistorySeries("LCeq", GraphLineStyle.Line, 1, Color.Blue,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            lceq.AddBlock(T0, 1, new float[] { 70, 70, 70, 70 });
            SeriesBase[] series = { laeq, moving, l90, lceq };
            Marker marker = new Marker(T0, T0.AddSeconds(4), "m", Color.Blue, Marker.Type.User);

            // The lists build the columns LAeq, LAF90, LCeq (dB) and bind column i to value [i].
            bool incomplete = false, overallIncrease = false;
            double seconds = 0;
            var values = Graph.GetMarkerSummaryValues(marker, series, 0f, out incomplete, out overallIncrease, null);
            var group = Graph.GetMarkerGroupSummaryValues(new List<Marker> { marker }, series, false, 0f, ref incomplete, ref overallIncrease, null, ref seconds);
            foreach (var list in new[] { values, group })
            {
                Assert.Equal(new[] { "LAeq", "LAF90", "LCeq" }, list.Select(v => v.Name));
                Assert.Equal(new[] { 60.0, 55.0, 70.0 }, list.Select(v => Math.Round(ValueHelper.ToSingle(v), 1)));
            }
        }
    }
}
