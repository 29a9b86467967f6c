namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// What a calibration does with its result: no correction (a check), a simple correction,
    /// or a close (full) correction.
    /// </summary>
    public enum CalibrationCorrectionType
    {
        None,
        Simple,
        Close,
    }
}
