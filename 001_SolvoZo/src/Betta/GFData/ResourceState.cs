namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// State of an instrument resource (preamplifier, power input, calibration ...) as the
    /// instrument reports it: 100000 failed, 100004 disconnected, 102000-102002 preamplifier
    /// connected (upright, tilted, tilted with windshield), 200000 connected and idle. The
    /// calibration states follow from 300000.
    /// </summary>
    public enum ResourceState
    {
        CalibrationInProgress = 300000,
        CalibrationSuccess = 300001,
        CalibrationFailed = 300002,
        /// <summary>The calibration could not adjust the level, but the level measured is within the limits.</summary>
        CalibrationFailedAndInLimits = 300003,
        CalibrationDisabled = 300004,
    }

    /// <summary>
    /// The outcome of a preamplifier calibration attempt, as a resource state.
    /// </summary>
    public static class CalibrationStatus
    {
        /// <summary>The attempt adjusted the calibration.</summary>
        public const ResourceState CALIBRATED_ATTEMPT = ResourceState.CalibrationSuccess;
        /// <summary>The attempt verified the calibration: the level was within the limits.</summary>
        public const ResourceState CALIBRATION_VERIFIED_ATTEMPT = ResourceState.CalibrationFailedAndInLimits;
    }

    /// <summary>
    /// A command to the instrument, written to its settings file; the codes travel as numbers
    /// (see the CMD_ constants of the instruments).
    /// </summary>
    public enum CmdInstruction : uint
    {
    }

    /// <summary>
    /// The sequence duration an overview record carries for the instrument's repeating modes.
    /// </summary>
    public enum OvrSeqDuration : uint
    {
        Hourly = 3600,
        Daily = 86400,
        Continuous = 0xFFFFFFFF,
    }

    /// <summary>
    /// The sub number an overview record of an hourly or daily sequence carries once the whole
    /// period is in it.
    /// </summary>
    public enum OvrSubDuration : uint
    {
        Complete = 0,
    }
}
