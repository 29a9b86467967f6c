namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// The time weighting of an integrator. The order is the order the settings windows list and
    /// write (index + 1), so it must not change.
    /// </summary>
    public enum TimeWeighting
    {
        Fast,
        Slow,
        /// <summary>No time weighting (plain energy average).</summary>
        Normal,
    }
}
