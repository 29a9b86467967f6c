namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The frequency weighting an integrator or a level is measured with.
    /// </summary>
    public enum FrequencyWeighting
    {
        A,
        C,
        Z,
        /// <summary>No weighting is known or applied.</summary>
        NoWeighting,
        /// <summary>A-weighted, Fast time weighting (the instruments' custom preset).</summary>
        LAF,
    }
}
