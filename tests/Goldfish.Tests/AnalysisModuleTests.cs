using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    }
}
