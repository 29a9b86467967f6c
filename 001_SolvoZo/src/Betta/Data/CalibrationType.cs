namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// How an instrument is calibrated: with an acoustic calibrator, with its actuator, by
    /// sensitivity, or electrically (instrument only).
    /// </summary>
    public enum CalibrationType
    {
        Acoustic,
        Actuator,
        Sensitivity,
        InstrumentOnly,
    }
}
