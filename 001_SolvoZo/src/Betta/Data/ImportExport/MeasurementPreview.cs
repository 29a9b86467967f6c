using System;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// What a measurement package shows of a measurement before it is imported.
    /// </summary>
    public class MeasurementPreview
    {
        public string Name { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Instrument { get; set; }
        public TimeSpan Duration { get { return End - Start; } }
    }
}
