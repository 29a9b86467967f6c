using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;

namespace Goldfish.Tests.Host
{
    /// <summary>
    /// Does nothing: executed in a test's application domain only to become its entry assembly.
    /// Started as a process with the argument "modules", it loads the analysis modules from
    /// plugins/ beside it as the Splash does (ModuleController looks beside the process's program) and
    /// writes each module type found and its name, one a line. With "drives" it lists the
    /// instruments on USB mass-storage drives as the core's search does (each instrument plug-in that
    /// takes that connection, with the connection plug-ins of its types), one "type drive" a line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "modules")
            {
                Type controller = Type.GetType("SolvoZo.Goldfish.Client.Analysis.ModuleController, AnalyzerPlus", true);
                object modules = Activator.CreateInstance(controller);
                controller.GetMethod("Load").Invoke(modules, null);
                foreach (Type module in (IList<Type>)controller.GetProperty("Modules").GetValue(modules, null))
                {
                    Console.WriteLine(module.FullName + " " + controller.GetMethod("GetName").Invoke(null, new object[] { module }));
                }
            }
            else if (args.Length == 1 && args[0] == "drives")
            {
                PluginLoader plugins = new PluginLoader(NoiseSystem.Class2);
                plugins.Load();
                foreach (SLM plugin in plugins.InstrumentPlugins.OfType<SLM>().Where(x => x.SupportedConnectionTypes.Contains("USB-MSD")))
                {
                    List<Connection> connections = plugins.ConnectionPlugins.Where(x => plugin.SupportedConnectionTypes.Contains(x.Type)).ToList();
                    foreach (SLM found in plugin.ListInstruments(null, connections))
                    {
                        Console.WriteLine(found.InstrumentTypeName + " " + found.Connection.ConnectionInfo.DeviceName);
                    }
                }
            }
        }
    }
}
