using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// A wrapper around the built in leq file import
    /// that collects the imported time-history as a
    /// single measurement.
    /// </summary>
    public class LeqImport : LeqFile
    {
        /// <summary> The container for the imported measurements. </summary>
        internal List<Measurement> measurements = new List<Measurement>();
        
        /// <summary>
        /// The id of the measurement the import belongs to, must be specified.
        /// </summary>
        private int measurementId = 0;

        /// <summary>
        /// Sets up the import and reads the required measurement id.
        /// </summary>
        public override void SetupImport(IDictionary properties)
        {
            base.SetupImport(properties);

            // A missing key or a value that is not a boxed int leaves measurementId at 0, which
            // the next check rejects.
            if(properties["MeasurementId"] is int)
            {
                measurementId = (int)properties["MeasurementId"];
            }

            // Zero marks "not set", so an explicit MeasurementId of 0 is also refused.
            if(measurementId == 0)
            {
                throw new ArgumentNullException("required parameter not set");
            }
        }

        /// <summary>
        /// Saves the time-history to a single measurement,
        /// adds the measurement to a list of measurements.
        /// </summary>
        protected override void SaveToDatabase(DateTime time, DateTime end, string channelWeighting, List<Measurement> markers, ushort[] timeHistory)
        {
            // The list is replaced on each save, so after an import it holds only the last
            // time-history saved.
            measurements = new List<Measurement>();
            double scale = 1000;

            // Each ushort sample becomes two bytes in BitConverter order, which is little-endian
            // on Windows. For example, 3 samples give 6 bytes.
            byte[] th = new byte[timeHistory.Length * 2];

            for (int i = 0; i < timeHistory.Length; i++)
            {
                byte[] bytes = BitConverter.GetBytes(timeHistory[i]);
                th[i * 2] = bytes[0];
                th[i * 2 + 1] = bytes[1];
            }

            // The name is built from the weighting. For example, "A" gives "LAeq".
            TimeHistoryMeasurement m = new TimeHistoryMeasurement("L" + channelWeighting + "eq", "dB", time, end, (float)scale);
            m.TypeName = "TimeHistory";
            m.SetData(th);
            m.ParameterData = "ushort*10";

            this.measurements.Add(m);
        }
    }
}
