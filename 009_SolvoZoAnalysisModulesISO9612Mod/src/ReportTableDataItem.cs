using System;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Written for the plug-in: one row of the ISO 9612 report tables, either a measurement or marker
    /// (name, levels, duration, task header) or a task (its levels, LEX,8h, uncertainty and duration
    /// in hours), as the result pages fill them into ReportData.
    /// </summary>
    public class ReportTableDataItem
    {
        public string Name { get; set; }
        public double LCPeak { get; set; }
        public double LAeq { get; set; }
        public TimeSpan Duration { get; set; }
        public string GroupHeader { get; set; }
        public double LEX8h { get; set; }
        public string TaskName { get; set; }
        public double InstrumentUncertainty { get; set; }
        public double TaskDuration { get; set; }

        public ReportTableDataItem(string name, double lcpeak, double laeq, TimeSpan duration)
        {
            Name = name;
            LCPeak = lcpeak;
            LAeq = laeq;
            Duration = duration;
        }

        public ReportTableDataItem(string name, double lcpeak, double laeq, TimeSpan duration, string groupHeader)
            : this(name, lcpeak, laeq, duration)
        {
            GroupHeader = groupHeader;
        }

        public ReportTableDataItem(double lcpeak, double laeq, double lex8h, string taskName, double instrumentUncertainty, double taskDuration)
        {
            LCPeak = lcpeak;
            LAeq = laeq;
            LEX8h = lex8h;
            TaskName = taskName;
            InstrumentUncertainty = instrumentUncertainty;
            TaskDuration = taskDuration;
        }
    }

    /// <summary>
    /// One row of the report's instrument list (instrument and its type).
    /// </summary>
    public class InstrumentDetailsTableItem
    {
        public string Instrument { get; set; }
        public string Type { get; set; }

        public InstrumentDetailsTableItem(string instrument, string type)
        {
            Instrument = instrument;
            Type = type;
        }
    }
}
