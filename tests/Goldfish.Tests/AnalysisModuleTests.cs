using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolvoZo.AnalysisModules;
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
    /// The analysis plug-ins (issue 15) as the program loads them: the Splash has ModuleController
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

                // The ISO 9612 plug-in's module class is not yet in its assembly (README).
                Assert.Equal(new[] { "SolvoZo.AnalysisModules.ThirdLnModule ThirdLn", "SolvoZo.RTModule.ReverberationModule ReverberationTime" },
                    output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
            }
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
    }
}
