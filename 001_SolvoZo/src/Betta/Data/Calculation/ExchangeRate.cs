namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The exchange rate (doubling rate) q of an integrator, in dB: the level rise that doubles
    /// the dose. The value is the number of dB, so an imported doubling value casts straight to it.
    /// </summary>
    public enum ExchangeRate
    {
        Three_dB = 3,
        Four_dB = 4,
        Five_dB = 5,
    }
}

namespace SolvoZo.Betta.Data.Calculation
{
    public static class ExchangeRateExtensions
    {
        /// <summary>
        /// The exchange rate Q in dB (3, 4 or 5).
        /// </summary>
        public static int ToBigQ(this ExchangeRate rate)
        {
            return (int)rate;
        }
    }
}
