/*
 * Reuses the CR247 settings unchanged, tagging them with type "CR:365".
 */
namespace SolvoZo.Betta.Instrument
{
    internal class CR365Settings : CR247Settings
    {
        public CR365Settings()
        {
            type = "CR:365";
        }

    }
}
