using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.PeriodicCalculation;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The periodic calculation over a measurement's time history, period by period.
    /// </summary>
    public class PeriodicCalculationTests
    {
        /// <summary>
        /// 10:07 is not on a quarter hour, so the first period is cut short to 8 minutes, 10:07 to
        /// 10:15. The zero seconds line each minute's first 30 samples up with the 70 dB half.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 7, 0);

        /// <summary>A measurement whose time history is held in memory.</summary>
        private class MemoryMeasurement : MeasurementBase
        {
            public List<Marker> Markers = new List<Marker>();
            public override DateTime StartTime { get; set; }
            public override DateTime EndTime { get; set; }
            public override IList<Integrator> Integrators { get { return new List<Integrator>(); } }
            public override List<Marker> GetTHAudioMarkers(Core core, bool forceReload = false) { return Markers; }
        }

        /// <summary>A core that gives the LAeq history of the measurements: 60 dB, except 70 dB in the
        /// first 30 s of every minute.</summary>
        private class HistoryCore : Core
        {
            public override IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase measurement, string type, out double sampleRate, IList<Marker> markers)
            {
                // One value a second, so the history of 38 minutes holds 2280 values.
                sampleRate = 1;
                // Only LAeq has a history here; any other type gives an empty list.
                if (type != "LAeq")
                    return new List<Tuple<DateTime, IList<float>>>();
                int seconds = (int)(measurement.EndTime - measurement.StartTime).TotalSeconds;
                var values = new List<float>();
                for (int i = 0; i < seconds; i++)
                    values.Add(measurement.StartTime.AddSeconds(i).Second < 30 ? 70f : 60f);
                return new List<Tuple<DateTime, IList<float>>> { Tuple.Create(measurement.StartTime, (IList<float>)values) };
            }
        }

        [Fact]
        public void PeriodicLeqMaxAndLn_ArePerPeriod_WithTheExcludedDataLeftOut()
        {
            var measurement = new MemoryMeasurement { StartTime = T0, EndTime = T0.AddMinutes(38) };
            // 10:20:00 .. 10:20:30 (70 dB) is marked to be excluded.
            measurement.Markers.Add(new Marker(T0.AddSeconds(13 * 60), T0.AddSeconds(13 * 60 + 30), "x", new Colour(255, 0, 0, 0), Marker.Type.User, true));
            var leq = new Calculation { DataType = "LAeq", CalcType = CalculationType.Leq };
            var max = new Calculation { DataType = "LAeq", CalcType = CalculationType.Max };
            // L90 goes through Ln01 with Ln = 90.
            var l90 = new Calculation { DataType = "LAeq", CalcType = CalculationType.Ln01, Ln = 90 };
            var engine = new Engine(new HistoryCore());

            // 15 minute periods aligned to the quarter hour: 10:07-10:15, 10:15-10:30, 10:30-10:45.
            engine.Calculate(T0, new DateTime(2024, 5, 1, 10, 15, 0), T0.AddMinutes(38), PeriodType.Periodic, TimeSpan.FromMinutes(15),
                null, MarkerUsage.Default, false, null, new List<Calculation> { leq, max, l90 }, new List<MeasurementBase> { measurement });

            Result[] results = engine.Results;
            // The first period starts at the start time, not at 10:00.
            Assert.Equal(new[] { T0, new DateTime(2024, 5, 1, 10, 15, 0), new DateTime(2024, 5, 1, 10, 30, 0) }, results.Select(r => r.StartTime));
            // The last period ends at the end time, 10:45, which here falls on a quarter hour.
            Assert.Equal(T0.AddMinutes(38), results[2].EndTime);
            // Half the time at 70 dB, half at 60 dB: 10 log10((10^7 + 10^6) / 2) = 67.40 dB; in the
            // second period 30 s at 70 dB are excluded: 10 log10((420*10^7 + 450*10^6) / 870) = 67.28 dB.
            Assert.Equal(67.40, results[0].GetValue(leq), 2);
            Assert.Equal(67.28, results[1].GetValue(leq), 2);
            Assert.Equal(67.40, results[2].GetValue(leq), 2);
            foreach (Result result in results)
            {
                // Every period still has other 70 dB minutes, so the excluded half minute does not
                // lower the maximum.
                Assert.Equal(70f, result.GetValue(max));
                // About half of every period is at 60 dB, far more than the 10 % below L90, so L90
                // is 60 dB.
                Assert.Equal(60f, result.GetValue(l90));
                // Even the 8 minute first period gives 480 samples, enough for L90 with no
                // warning.
                Assert.False(result.LnAccuracyWarning);
            }
        }

        [Fact]
        public void FixedTimesOfDay_CutThePeriods_AndAPeriodWithoutDataHasNoValue()
        {
            // The null time of day adds no cut: only 07:00 and 23:00 cut the periods.
            var periods = Engine.GetPeriods(new DateTime(2024, 5, 1, 5, 0, 0), new DateTime(2024, 5, 1, 5, 0, 0), new DateTime(2024, 5, 2, 8, 0, 0),
                PeriodType.Fixed, TimeSpan.Zero, new TimeSpan?[] { TimeSpan.FromHours(23), TimeSpan.FromHours(7), null });
            // The first period runs from the start to the first time of day, and the last ends at
            // the end time, 08:00.
            Assert.Equal(new[] { "01 05-07", "01 07-23", "01 23-07", "02 07-08" },
                periods.Select(p => p.Item1.ToString("dd HH") + "-" + p.Item2.ToString("HH")));

            bool warning;
            // With no samples, Leq is NaN rather than a level.
            Assert.True(float.IsNaN(Engine.Calculate(new Calculation { CalcType = CalculationType.Leq }, new List<Tuple<DateTime, float>>(), 1, out warning)));
            // L99 of 20 samples rests on less than one sample.
            var samples = Enumerable.Range(0, 20).Select(i => Tuple.Create(T0.AddSeconds(i), 50f + i)).ToList();
            // 1 % of 20 samples is 0.2 of a sample: the value is the lowest sample, 50 dB, and the
            // warning is set.
            Assert.Equal(50f, Engine.Calculate(new Calculation { CalcType = CalculationType.Ln, Ln = 99 }, samples, 1, out warning));
            Assert.True(warning);
        }
    }
}
