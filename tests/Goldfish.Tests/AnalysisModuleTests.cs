using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolvoZo.AnalysisModules;
using SolvoZo.AnalysisModules.ISO9612Module;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The analysis plug-ins as the program loads them: the Splash has ModuleController
    /// load every dll in plugins/ beside the program, and Main initialises each module type found.
    /// The build copies the plug-ins from bin/Debug/plugins to plugins/ beside the tests. The loader
    /// looks beside the process's program, so it runs in a process of GoldfishCoreHost, which stands
    /// there too.
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class AnalysisModuleTests
    {
        [Fact]
        public void ModuleController_FindsTheModulesOfThePluginsFolder()
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoldfishCoreHost.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : host, (mono ? "\"" + host + "\" " : "") + "modules")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);

                Assert.Equal(new[] { "SolvoZo.AnalysisModules.ISO9612Module.ISO9612Module ISO9612 Exposure", "SolvoZo.AnalysisModules.ThirdLnModule ThirdLn", "SolvoZo.RTModule.ReverberationModule ReverberationTime" },
                    output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
            }
        }

        /// <summary>
        /// c1u1 of ISO 9612 Table C.4 as the job and full-day result page takes it: tabulated values,
        /// linear between columns (from 0 dB at u1 = 0) and between rows, the table's edge beyond it.
        /// </summary>
        [Fact]
        public void ISO9612_C1U1_FromTableC4()
        {
            Assert.Equal(3.3, ISO9612ResultsHelper.GetUncertaintyFromNandU1(5, 3.0), 6);
            Assert.Equal(0.9, ISO9612ResultsHelper.GetUncertaintyFromNandU1(4, 1.0), 6);
            Assert.Equal(0.15, ISO9612ResultsHelper.GetUncertaintyFromNandU1(5, 0.25), 6);
            Assert.Equal(3.85, ISO9612ResultsHelper.GetUncertaintyFromNandU1(5, 3.25), 6);
            Assert.Equal(0.85, ISO9612ResultsHelper.GetUncertaintyFromNandU1(11, 2.0), 6);
            Assert.Equal(2.0, ISO9612ResultsHelper.GetUncertaintyFromNandU1(40, 9.0), 6);
            Assert.Equal(46.5, ISO9612ResultsHelper.GetUncertaintyFromNandU1(2, 7.0), 6);
        }

        /// <summary>
        /// The job-based expanded uncertainty of five samples, by hand from ISO 9612 (C.1 with c1u1 of
        /// Table C.4, u2 of the instruments, u3 = 1 dB as the result page holds it): levels 84, 86, 88, 90
        /// and 92 dB give u1 = sqrt(40 / 4) = 3.162 dB, c1u1 = 3.3 + 0.162 / 0.5 * 1.1 = 3.657 dB; on class 1
        /// meters u2 = 0.7 dB and U = 1.65 sqrt(3.657² + 0.7² + 1²) = 6.36 dB; one class 2 meter makes u2 1.5 dB.
        /// </summary>
        [Fact]
        public void ISO9612_JobBasedUncertainty_AsWorkedByHand()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                GoldfishCore core = GoldfishCoreTests.StartCore();
                core.AllInstrumentsDict["A1"] = new GoldfishInstrument("A1", "CR:171A", false, null);
                core.AllInstrumentsDict["B2"] = new GoldfishInstrument("B2", "CR:172B", false, null);
                var dataManager = new DataManager(core);
                var classOne = new List<GoldfishMeasurement> { new GoldfishMeasurement { Instrument = "A1" }, new GoldfishMeasurement { Instrument = "A1" } };

                double c1u1 = ISO9612ResultsHelper.GetUncertaintyFromNandU1(5, Math.Sqrt(10));
                double u2 = ISO9612ResultsHelper.getInstrumentUncertaintyFromMeasurements(classOne, dataManager);

                Assert.Equal(3.657, c1u1, 3);
                Assert.Equal(0.7, u2);
                Assert.Equal(6.36, 1.65 * Math.Sqrt(c1u1 * c1u1 + u2 * u2 + 1), 2);
                classOne.Add(new GoldfishMeasurement { Instrument = "B2" });
                Assert.Equal(1.5, ISO9612ResultsHelper.getInstrumentUncertaintyFromMeasurements(classOne, dataManager));
            });
        }

        /// <summary>
        /// A core whose third-octave time history is given: "thirdoctave;ushort*100;NoOL", one sample
        /// a second, the band levels of each sample one after the other, as stored.
        /// </summary>
        private class ThirdOctaveCore : GoldfishCore
        {
            public byte[] Data;

            public override IList<Tuple<DateTime, byte[]>> GetThirdOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
            {
                sampleRate = 1;
                parameterData = "thirdoctave;ushort*100;NoOL";
                return new List<Tuple<DateTime, byte[]>> { Tuple.Create(measurement.StartTime, Data) };
            }
        }

        [Fact]
        public void ThirdLn_LnOfEachThirdOctaveBand_InTheReportColumns()
        {
            // The core finds its folders beside the program: it runs in the core's domain.
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // 100 one-second samples; in band b (0 = 6.3 Hz ... 22 = 1 kHz ... 35 = 20 kHz) sample k is
                // 20 + b + k/2 dB. Sorted from the highest, Ln is the sample at n % (index ceil(n) - 1): by
                // hand L10 = 20 + b + 45 = 65 + b (k = 90), L50 = 45 + b (k = 50), L90 = 25 + b (k = 10).
                DateTime start = new DateTime(2024, 6, 1, 12, 0, 0);
                var data = new List<byte>();
                for (int k = 0; k < 100; k++)
                    for (int b = 0; b < 36; b++)
                        data.AddRange(BitConverter.GetBytes((ushort)((20 + b + k / 2.0) * 100)));
                var dataManager = new DataManager(new ThirdOctaveCore { Data = data.ToArray() });
                var measurement = new GoldfishMeasurement { StartTime = start, EndTime = start.AddSeconds(100) };

                // The display page's calculations (third octaves, Ln major, fast), over the whole time.
                float[] chosenLns = { 90, 10, 50 };
                var bands = OctaveHelper.GetThirdOctaveBands();
                var calculations = chosenLns.SelectMany(ln => bands.Select(band =>
                    new Calculation { DataType = band.FullName3, CalcType = CalculationType.Ln, Ln = ln, TimeWeighting = TimeWeighting.Fast })).ToList();
                IList<Result> results = dataManager.PeriodicCalculation(PeriodType.None, new TimeSpan(), null, calculations, new[] { measurement });

                // A report column an Ln, its values the bands in order (unweighted: rounded to 0.1 dB).
                var columns = chosenLns.Select((ln, j) => (ThirdOctaveBandColumn)Activator.CreateInstance(typeof(ThirdOctaveBandColumn),
                    new object[] { "L" + ln }.Concat(bands.Select((band, i) => (object)(float)Math.Round(results[0].GetValue(calculations[j * bands.Length + i]), 1))).ToArray()))
                    .OrderBy(column => column.lValue).ToList();

                Assert.Equal(new[] { "L10", "L50", "L90" }, columns.Select(c => c.name));
                Assert.Equal(new[] { 65f, 45f, 25f }, columns.Select(c => c.band6pt3));
                Assert.Equal(new[] { 87f, 67f, 47f }, columns.Select(c => c.band1k));
                Assert.Equal(new[] { 100f, 80f, 60f }, columns.Select(c => c.band20k));
            });
        }

        /// <summary>
        /// The band names of a stored third-octave time history that the reverberation module asks for
        /// (with FullName3) and the periodic calculation lists: its modules take a name ending "Hz3" as a
        /// third-octave band, its group lists "1 kHz3", and the engine reads the band of that name.
        /// </summary>
        [Fact]
        public void ThirdOctaveBandNames_EndInHz3_AndTheEngineReadsThem()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                DateTime start = new DateTime(2024, 6, 1, 12, 0, 0);
                var data = new List<byte>();
                for (int k = 0; k < 10; k++)
                    for (int b = 0; b < 36; b++)
                        data.AddRange(BitConverter.GetBytes((ushort)((20 + b + k) * 100)));
                var dataManager = new DataManager(new ThirdOctaveCore { Data = data.ToArray() });
                var measurement = new GoldfishMeasurement { StartTime = start, EndTime = start.AddSeconds(10) };

                dataManager.GetThirdOctaveTimeHistory(measurement, out string[] bands, out double rate, true);

                Assert.All(bands, band => Assert.EndsWith("hz3", band.ToLower()));
                Assert.Equal("1 kHz3", bands[22]);
                Assert.Equal(OctaveHelper.GetThirdOctaveBands().Select(b => b.FullName3), bands);
                var max = new Calculation { DataType = "1 kHz3", CalcType = CalculationType.Max };
                IList<Result> results = dataManager.PeriodicCalculation(PeriodType.None, new TimeSpan(), null, new List<Calculation> { max }, new[] { measurement });
                Assert.Equal(51f, results[0].GetValue(max));
            });
        }

        /// <summary>A core with the given third-octave time history and no octave one.</summary>
        private class ThirdOctaveOnlyCore : ThirdOctaveCore
        {
            public override IList<Tuple<DateTime, byte[]>> GetOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
            {
                sampleRate = 1;
                parameterData = "octave";
                return new List<Tuple<DateTime, byte[]>>();
            }
        }

        /// <summary>
        /// A reverberation group whose bands hold a steady 60 dB and never fall: after its settings are
        /// overridden the group is invalid, with the reason, as the group tab reads it.
        /// </summary>
        [Fact]
        public void Reverberation_SettingsOverride_GroupWithoutDecay_IsInvalid()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                DateTime start = new DateTime(2024, 6, 1, 12, 0, 0);
                var data = new List<byte>();
                for (int k = 0; k < 10; k++)
                    for (int b = 0; b < 36; b++)
                        data.AddRange(BitConverter.GetBytes((ushort)(60 * 100)));
                var dataManager = new DataManager(new ThirdOctaveOnlyCore { Data = data.ToArray() });
                var measurement = new GoldfishMeasurement { StartTime = start, EndTime = start.AddSeconds(10) };
                var group = new SolvoZo.RTModule.GroupData(dataManager, new List<GoldfishMeasurement> { measurement }, false);

                group.UpdateDueToSettingsOverride();

                Assert.False(group.Valid);
                Assert.Equal(SolvoZo.RTModule.Language.NotInterruptData, group.InvalidReason);
            });
        }
    }
}
