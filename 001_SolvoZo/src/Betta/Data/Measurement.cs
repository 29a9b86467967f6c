using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A record that a download or an import yields for storing: a measurement's values
    /// (BasicMeasurement), a time history (TimeHistoryMeasurement) or an audio file
    /// (AudioMeasurement). TypeName says what it is ("Measurement", "Calibration", "Event",
    /// "Alarm", "TimeHistory", "Audio" ...); MeasurementID links the records of one measurement.
    /// </summary>
    [Serializable]
    public abstract class Measurement
    {
        public string TypeName { get; set; }
        public int MeasurementID { get; set; }
        /// <summary>The database ID of the instrument the record came from.</summary>
        public int InstrumentID { get; set; }
        /// <summary>';'-separated flags and settings of the record.</summary>
        public string ParameterData { get; set; }

        public override string ToString()
        {
            return TypeName + " " + MeasurementID;
        }
    }
}
