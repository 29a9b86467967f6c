namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// The weighting or reference tone of a tone-detection trigger.
    /// </summary>
    public enum ToneWeighting
    {
        AWeight,
        ZWeight,
        A,
        _A,
        Tone1kHz,
        Tone3kHz,
    }
}
