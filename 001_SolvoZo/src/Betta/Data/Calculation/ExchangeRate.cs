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
