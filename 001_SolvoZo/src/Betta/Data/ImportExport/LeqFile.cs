using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// A time history of one-second Leq levels that goes with a measurement (the ".leq" files of
    /// the Deaf Defier exports). The file is text: the start time, the frequency weighting of the
    /// channel (A, C or Z), then one level in dB a line; empty lines are skipped. A line that is no
    /// level stops the import with a FormatException that names the line. The levels are handed
    /// to SaveToDatabase in tenths of a dB, which stores them as the measurement's time history.
    /// </summary>
    public class LeqFile
    {
        protected string fileName;
        protected DBConnection database;
        protected int instrument;
        protected int measurement;

        public virtual void SetupImport(IDictionary properties)
        {
            if (properties["FileName"] is string)
                this.fileName = (string)properties["FileName"];
            if (properties["Database"] is DBConnection)
                this.database = (DBConnection)properties["Database"];
            if (properties["Instrument"] is int)
                this.instrument = (int)properties["Instrument"];
            if (properties["MeasurementId"] is int)
                this.measurement = (int)properties["MeasurementId"];
            if (this.fileName == null)
                throw new ArgumentNullException("FileName");
        }

        public void DoImport()
        {
            string[] lines = File.ReadAllLines(this.fileName);
            if (lines.Length < 2)
                throw new FormatException(this.fileName + ": no start time and weighting");

            DateTime start;
            if (!DateTime.TryParse(lines[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
                throw new FormatException(this.fileName + " line 1: not a start time: " + lines[0]);
            string weighting = lines[1].Trim();
            if (weighting != "A" && weighting != "C" && weighting != "Z")
                throw new FormatException(this.fileName + " line 2: not a weighting: " + lines[1]);

            List<ushort> levels = new List<ushort>();
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                double level;
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out level) || level < 0 || level * 10 > ushort.MaxValue)
                    throw new FormatException(this.fileName + " line " + (i + 1) + ": not a level: " + lines[i]);
                levels.Add((ushort)Math.Round(level * 10));
            }

            SaveToDatabase(start, start.AddSeconds(levels.Count), weighting, new List<Measurement>(), levels.ToArray());
        }

        /// <summary>
        /// Stores the levels (tenths of a dB, one a second) as the time history of the measurement.
        /// </summary>
        protected virtual void SaveToDatabase(DateTime time, DateTime end, string channelWeighting, List<Measurement> markers, ushort[] timeHistory)
        {
            byte[] data = new byte[timeHistory.Length * 2];
            for (int i = 0; i < timeHistory.Length; i++)
            {
                data[i * 2] = (byte)(timeHistory[i] & 0xFF);
                data[i * 2 + 1] = (byte)(timeHistory[i] >> 8);
            }
            TimeHistoryMeasurement th = new TimeHistoryMeasurement("L" + channelWeighting + "eq", "dB", time, end, 1000);
            th.SetData(data);
            th.ParameterData = "ushort*10";
            th.MeasurementID = this.measurement;

            List<Measurement> records = new List<Measurement>(markers);
            records.Add(th);
            MeasurementManager.Store(this.database, records, null);
        }
    }
}
