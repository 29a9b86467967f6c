using Telerik.Reporting;

namespace SolvoZo.RTModule
{
    /// <summary>
    /// Written for the plug-in: the report of an interrupted-noise reverberation measurement, in its
    /// plainest form: it shows what InterruptedReverberationReportData holds (the report data object
    /// is made through its parameterless constructor, which takes the values last set).
    /// </summary>
    public class InteruptReport : Report
    {
        public InteruptReport()
        {
            DocumentName = RTModule.Language.Reverberation;
            DataSource = new ObjectDataSource { DataSource = typeof(InterruptedReverberationReportData) };
        }
    }

    /// <summary>
    /// The report of an impulse reverberation measurement, from
    /// ImpulseReverberationReportData, in the same plainest form.
    /// </summary>
    public class ImpulseReport : Report
    {
        public ImpulseReport()
        {
            DocumentName = RTModule.Language.Reverberation;
            DataSource = new ObjectDataSource { DataSource = typeof(ImpulseReverberationReportData) };
        }
    }
}
