namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// How an instrument is calibrated: with an acoustic calibrator, with its actuator, by
    /// sensitivity, electrically (instrument only), or (a preamplifier calibration the
    /// instrument records) in the free field.
    /// </summary>
    public enum CalibrationType
    {
        Acoustic,
        Actuator,
        Sensitivity,
        InstrumentOnly,
        FREE_FIELD,
    }
}
