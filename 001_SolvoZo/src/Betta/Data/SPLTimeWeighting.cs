namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// The time weighting of a sound pressure level (Fast 125 ms, Slow 1 s).
    /// </summary>
    public enum SPLTimeWeighting
    {
        Fast,
        Slow,
    }
}
