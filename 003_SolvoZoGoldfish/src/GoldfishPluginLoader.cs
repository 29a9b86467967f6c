/*
 * Loads the Betta plugins, passing the A noise system to the base loader.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;

namespace SolvoZo.Goldfish
{
    public class GoldfishPluginLoader : SolvoZo.Betta.PluginLoader
    {
        public GoldfishPluginLoader() : base(NoiseSystem.A) { }

        public override void Load()
        {
            base.Load();
        }
    }
}
