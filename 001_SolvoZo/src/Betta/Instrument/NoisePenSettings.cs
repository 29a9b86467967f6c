/*
 * Settings object for the NoisePen type, reusing CR120Settings with only the type name changed.
 */
namespace SolvoZo.Betta.Instrument
{
    class NoisePenSettings : CR120Settings
    {
        #region Constructors

        public NoisePenSettings()
        {
            type = "NoisePen";
        }
        
        #endregion
    }
}
