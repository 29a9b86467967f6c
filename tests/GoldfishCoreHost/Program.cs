using System;
using System.Collections.Generic;

namespace Goldfish.Tests.Host
{
    /// <summary>
    /// Does nothing: executed in a test's application domain only to become its entry assembly.
    /// Started as a process with the argument "modules" (issue 15), it loads the analysis modules from
    /// plugins/ beside it as the Splash does (ModuleController looks beside the process's program) and
    /// writes each module type found and its name, one a line.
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
        }
    }
}
