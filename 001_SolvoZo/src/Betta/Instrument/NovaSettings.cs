/*
 * Reuses CR100Settings unchanged except for tagging the type as Nova.
 */
namespace SolvoZo.Betta.Instrument
{
    class NovaSettings : CR100Settings
    {
        public NovaSettings()
        {
            type = "Nova";
        }
    }
}
