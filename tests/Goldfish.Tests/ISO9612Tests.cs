using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// ISO 9612 daily noise exposure (issue 15). The ISO 9612 plug-in's result pages (TasksResultsPage,
    /// JobOrFullDayResultsPage) compute the figures they put in ReportData from the chosen measurements:
    /// the measurements that carry an LAeq and an LCPeak, each with its duration in seconds, are combined
    /// by Converter.CombineLeq, and CalcHelper.GetLexFromLeq (ISO integrator, T0 = 8 h) gives the LEX,8h
    /// over the entered duration in whole seconds; for the task-based strategy the tasks' LEX,8h are
    /// summed energetically. The pages themselves are WPF pages (and out of the build, README), so the
    /// tests take those steps over measurements of their own; the figures are worked out by hand from
    /// the standard's formulas: LAeq,T = 10 lg(1/N Σ 10^(0.1 Ln)) over N samples of one length,
    /// LEX,8h = LAeq,Te + 10 lg(Te/T0), and for tasks LEX,8h = 10 lg Σ 10^(0.1 LEX,8h,m).
    /// </summary>
    public class ISO9612Tests
    {
        private static readonly DateTime T0 = new DateTime(2024, 3, 4, 8, 0, 0);

        /// <summary>A measurement whose values are given, as if read from the database.</summary>
        private class SampleMeasurement : GoldfishMeasurement
        {
            private readonly Dictionary<string, AcousticValue> values = new Dictionary<string, AcousticValue>();

            public SampleMeasurement(double laeq, double? lcpeak, int minutes)
            {
                StartTime = T0;
                EndTime = T0.AddMinutes(minutes);
                values["LAeq"] = new AcousticValue("LAeq", laeq, "dB");
                if (lcpeak.HasValue)
                    values["LCPeak"] = new AcousticValue("LCPeak", lcpeak.Value, "dB");
            }

            public override IDictionary<string, AcousticValue> Detail { get { return values; } }
        }

        /// <summary>
        /// The LEX,8h of one task (or of the job) as the result pages take it: the measurements with
        /// both levels, combined, over the mean of the entered durations (hours).
        /// </summary>
        private static double Lex(IEnumerable<GoldfishMeasurement> measurements, params double[] durationsHours)
        {
            var used = measurements.Where(x => x.GetValue("LAeq") != null && x.GetValue("LCPeak") != null);
            float leq = Converter.CombineLeq(used.Select(m => Tuple.Create(m.LAeq, (float)m.Duration.TotalSeconds)).ToList());
            return CalcHelper.GetLexFromLeq(leq, (int)(durationsHours.Average() * 3600.0), Integrator.ISO_LAEQ);
        }

        [Fact]
        public void TaskBased_DailyExposureIsTheEnergySumOfTheTasksLex()
        {
            // Three tasks, each sampled three times for 5 minutes. By hand:
            // milling 2 h, 86/89/92 dB: (3.981 + 7.943 + 15.849)e8 / 3 = 9.258e8, LAeq 89.67 dB,
            //   LEX 89.67 + 10 lg(2/8) = 89.67 - 6.02 = 83.64 dB;
            // assembly 5 h, 80/84/82 dB: (1.000 + 2.512 + 1.585)e8 / 3 = 1.699e8, LAeq 82.30 dB,
            //   LEX 82.30 - 2.04 = 80.26 dB;
            // office 1 h, 70/72/71 dB: (1.000 + 1.585 + 1.259)e7 / 3 = 1.281e7, LAeq 71.08 dB,
            //   LEX 71.08 - 9.03 = 62.05 dB;
            // day: 10 lg(10^8.364 + 10^8.026 + 10^6.205) = 10 lg(2.313e8 + 1.062e8 + 0.016e8) = 85.30 dB.
            double milling = Lex(new[] { 86.0, 89.0, 92.0 }.Select(l => (GoldfishMeasurement)new SampleMeasurement(l, 120, 5)), 2, 2);
            double assembly = Lex(new[] { 80.0, 84.0, 82.0 }.Select(l => (GoldfishMeasurement)new SampleMeasurement(l, 110, 5)), 4.5, 5.5);
            double office = Lex(new[] { 70.0, 72.0, 71.0 }.Select(l => (GoldfishMeasurement)new SampleMeasurement(l, 95, 5)), 1);

            Assert.Equal(83.64, milling, 2);
            Assert.Equal(80.26, assembly, 2);
            Assert.Equal(62.05, office, 2);
            double day = 10.0 * Math.Log10(new[] { milling, assembly, office }.Sum(x => Math.Pow(10.0, 0.1f * x)));
            Assert.Equal(85.30, day, 2);
        }

        [Fact]
        public void JobBased_LexOverTheJobDuration_FromTheSamplesWithBothLevels()
        {
            // Five 15-minute samples of the job, 83/85/84/88/86 dB, and one without an LCPeak, which
            // the pages leave out. By hand: (1.995 + 3.162 + 2.512 + 6.310 + 3.981)e8 / 5 = 3.592e8,
            // LAeq,Te 85.55 dB; Te is the mean of the entered 7 h and 8 h, 7.5 h:
            // LEX,8h = 85.55 + 10 lg(7.5/8) = 85.55 - 0.28 = 85.27 dB.
            var samples = new[] { 83.0, 85.0, 84.0, 88.0, 86.0 }.Select(l => (GoldfishMeasurement)new SampleMeasurement(l, 125, 15)).ToList();
            samples.Add(new SampleMeasurement(99.0, null, 15));

            Assert.Equal(85.27, Lex(samples, 7, 8), 2);
        }
    }
}
