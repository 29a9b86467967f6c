using System;

namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// A calibration stored in the data file (a Calibration row with its Level and Offset values),
    /// as the calibration list, the measurements it precedes or follows and the reports show it.
    /// </summary>
    public class Calibration
    {
        /// <summary>The ID of its Calibration row; 0 for none.</summary>
        public int Id { get; set; }
        /// <summary>The serial of the instrument calibrated.</summary>
        public string Instrument { get; set; }
        public DateTime Time { get; set; }
        public string Notes { get; set; }
        public Place Place { get; set; }
        /// <summary>The level of the calibrator in dB.</summary>
        public float Level { get; set; }
        /// <summary>The offset the calibration applied in dB.</summary>
        public float Offset { get; set; }
    }
}
