using System;
using System.Collections.Generic;

namespace SolvoZo.Ics.Data
{
    /// <summary>
    /// One download the server ran for an instrument: when it ran, the job it ran (a basic,
    /// timed or limited job; the others are null), and how many records of each type
    /// ("Measurement", ...) it gave. RecordCount is null while nothing is known yet.
    /// </summary>
    public class DownloadJobResult
    {
        public DateTime Time { get; set; }

        public DownloadJob BasicJob { get; set; }

        public TimedDownloadJob TimedJob { get; set; }

        public LimitedDownloadJob LimitedJob { get; set; }

        public Dictionary<string, int> RecordCount { get; set; }
    }
}
