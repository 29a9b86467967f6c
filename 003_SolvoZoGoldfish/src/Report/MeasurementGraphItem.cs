/*
 * Holds one time-stamped value for a named series on a measurement graph.
 */
using System;

namespace SolvoZo.Goldfish.Report
{
    public class MeasurementGraphItem
    {
        public MeasurementGraphItem()
        {
        }

        public string Series { get; set; }

        public DateTime Time { get; set; }

        public double Value { get; set; }
    }
}
