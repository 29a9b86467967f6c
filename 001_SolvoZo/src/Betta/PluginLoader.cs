using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Betta
{
    /// <summary>
    /// Finds the instrument, connection, container and settings-window types that the program
    /// holds and makes one of each; the core and the windows ask these for the real ones
    /// (Create, ListDevices, ...). The noise system says which program the instruments serve.
    /// </summary>
    public class PluginLoader
    {
        public PluginLoader(NoiseSystem noiseSystem)
        {
            this.NoiseSystem = noiseSystem;
            this.InstrumentPlugins = new List<InstrumentBase>();
            this.ConnectionPlugins = new List<Connection>();
            this.InstrumentContainerPlugins = new List<InstrumentContainer>();
            this.InstrumentSettingsPlugins = new List<InstrumentSettings>();
        }

        public NoiseSystem NoiseSystem { get; private set; }

        public IList<InstrumentBase> InstrumentPlugins { get; private set; }

        /// <summary>The connection types, the highest Priority first.</summary>
        public IList<Connection> ConnectionPlugins { get; private set; }

        public IList<InstrumentContainer> InstrumentContainerPlugins { get; private set; }

        public IList<InstrumentSettings> InstrumentSettingsPlugins { get; private set; }

        /// <summary>The assemblies the plug-ins come from, as "name version".</summary>
        public IList<string> AssemblyList
        {
            get
            {
                return InstrumentPlugins.Cast<object>().Concat(ConnectionPlugins).Concat(InstrumentContainerPlugins).Concat(InstrumentSettingsPlugins)
                    .Select(x => x.GetType().Assembly).Distinct().Select(Describe).ToList();
            }
        }

        /// <summary>Every assembly the program has loaded, as "name version", by name.</summary>
        public static IList<string> ListAllAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(Describe).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Describe(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            return name.Name + " " + name.Version;
        }

        /// <summary>
        /// Makes one of every concrete type of the four kinds that has a public constructor
        /// without parameters; one whose constructor fails is logged and left out.
        /// </summary>
        public virtual void Load()
        {
            Type[] types = typeof(PluginLoader).Assembly.GetTypes();
            this.InstrumentPlugins = Make<InstrumentBase>(types);
            this.ConnectionPlugins = Make<Connection>(types).OrderByDescending(x => x.Priority).ToList();
            this.InstrumentContainerPlugins = Make<InstrumentContainer>(types);
            this.InstrumentSettingsPlugins = Make<InstrumentSettings>(types);
        }

        private static IList<T> Make<T>(IEnumerable<Type> types) where T : class
        {
            List<T> plugins = new List<T>();
            foreach (Type type in types.Where(x => typeof(T).IsAssignableFrom(x) && !x.IsAbstract && !x.IsGenericTypeDefinition && x.GetConstructor(Type.EmptyTypes) != null))
            {
                try
                {
                    plugins.Add((T)Activator.CreateInstance(type));
                }
                catch (TargetInvocationException ex)
                {
                    // A plug-in that cannot be made is left out; the others still load.
                    SMS.Error.Logger.Exception(ex.InnerException ?? ex, "Error.PluginLoader");
                }
            }
            return plugins;
        }
    }
}
