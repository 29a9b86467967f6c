namespace SolvoZo.Ics.Data
{
    /// <summary>
    /// What the command service knows of an instrument when a client connects to it, in one call.
    /// FirmwareVersion is a dotted version ("1.2.3").
    /// </summary>
    public class ModelDescriptionVersionAndStatus
    {
        public string ModelNumber { get; set; }
        public string Description { get; set; }
        public string FirmwareVersion { get; set; }
        public InstrumentStatus Status { get; set; }
    }

    /// <summary>
    /// The measurement and live data types an instrument supports, in one call.
    /// </summary>
    public class SupportedMeasurementsAndLiveData
    {
        public string[] SupportedMeasurementTypes { get; set; }
        public string[] SupportedLiveDataTypes { get; set; }
    }
}
