using Telerik.Reporting;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Written for the plug-in: the ISO 9612 reports, in their plainest form. Each reads ReportData
    /// (made through its parameterless constructor when the report is rendered, so it shows what the
    /// result page set last): the overview figures, then the tables; the instruments stand in the
    /// report footer, which the result page shows or hides.
    /// </summary>
    public abstract class ISO9612Report : Report
    {
        public DetailSection detail;
        public ReportFooterSection reportFooterSection1;
        public TextBox txtMarkersHeader;

        protected ISO9612Report()
        {
            DocumentName = "ISO 9612";
            DataSource = new ObjectDataSource { DataSource = typeof(ReportData) };
            detail = new DetailSection { Name = "detail" };
            txtMarkersHeader = new TextBox { Name = "txtMarkersHeader", Value = Goldfish.Languages.Language.Markers };
            reportFooterSection1 = new ReportFooterSection { Name = "reportFooterSection1" };
            reportFooterSection1.Items.Add(Rows("InstrumentDetails"));
            Items.AddRange(new ReportItemBase[] { detail, reportFooterSection1 });
        }

        /// <summary>A table of the rows that ReportData's member gives.</summary>
        protected static Table Rows(string member)
        {
            return new Table { Name = "tbl" + member, DataSource = new ObjectDataSource(typeof(ReportData), member) };
        }
    }

    /// <summary>The report of the task-based strategy.</summary>
    public class TasksReport : ISO9612Report
    {
        public SubReport subReport1;
        public SubReport subReport2;

        public TasksReport()
        {
            subReport1 = new SubReport { Name = "subReport1" };
            subReport2 = new SubReport { Name = "subReport2" };
            detail.Items.AddRange(new ReportItemBase[] { Rows("TasksValueData"), subReport1, txtMarkersHeader, subReport2 });
        }
    }

    /// <summary>The measurements of each task, the first sub-report of TasksReport.</summary>
    public class SubReportGrouping : Report
    {
        public SubReportGrouping()
        {
            Items.Add(new DetailSection { Name = "detail" });
            Items[0].Items.Add(new Table { Name = "tblMeasurements", DataSource = new ObjectDataSource(typeof(ReportData), "ValueDataMeasurements") });
        }
    }

    /// <summary>The markers of each task, the second sub-report of TasksReport.</summary>
    public class SubReportGroupingMarkers : Report
    {
        public SubReportGroupingMarkers()
        {
            Items.Add(new DetailSection { Name = "detail" });
            Items[0].Items.Add(new Table { Name = "tblMarkers", DataSource = new ObjectDataSource(typeof(ReportData), "ValueDataMarkers") });
        }
    }

    /// <summary>The report of the job-based and full-day strategies.</summary>
    public class FullDayOrJobReport : ISO9612Report
    {
        public Table MarkerTable;

        public FullDayOrJobReport()
        {
            MarkerTable = Rows("ValueDataMarkers");
            detail.Items.AddRange(new ReportItemBase[] { Rows("ValueDataMeasurements"), txtMarkersHeader, MarkerTable });
        }
    }
}
