using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A time history record: the levels of one type (e.g. "LAeq") from Start to End, one sample
    /// each Interval milliseconds, kept as the stored bytes (Data) whose format ParameterData names
    /// ("ushort*100": little-endian 16-bit values of level × 100).
    /// </summary>
    [Serializable]
    public class TimeHistoryMeasurement : Measurement
    {
        private const string USHORT_FORMAT = "ushort*100";

        public string Name { get; set; }
        public string Units { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>The time between samples in milliseconds.</summary>
        public double Interval { get; set; }
        public byte[] Data { get; private set; }

        /// <param name="interval">The time between samples in milliseconds.</param>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, double interval)
        {
            TypeName = "TimeHistory";
            Name = name;
            Units = units;
            Start = start;
            End = end;
            Interval = interval;
            ParameterData = "";
        }

        /// <param name="storageRate">Samples per second.</param>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, byte[] data, float storageRate)
            : this(name, units, start, end, 1000.0 / storageRate)
        {
            SetData(data);
        }

        /// <summary>
        /// A time history of levels, stored as "ushort*100".
        /// </summary>
        /// <param name="storageRate">Samples per second.</param>
        public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, IEnumerable<float> levels, float storageRate)
            : this(name, units, start, end, 1000.0 / storageRate)
        {
            List<byte> bytes = new List<byte>();
            foreach (float level in levels)
            {
                double scaled = Math.Round(level * 100.0);
                ushort v = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, scaled));
                bytes.Add((byte)(v & 0xFF));
                bytes.Add((byte)(v >> 8));
            }
            SetData(bytes.ToArray());
            ParameterData = USHORT_FORMAT;
        }

        public void SetData(byte[] data)
        {
            Data = data;
        }
    }
}
