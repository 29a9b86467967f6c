using Telerik.Reporting;
using SquidLanguage = SolvoZo.Squid.Languages.Language;

namespace SolvoZo.AnalysisModules
{
    /// <summary>
    /// Written for the plug-in: the Ln report of the octave bands, in its plainest form: the
    /// measurement's (or group's) name, start, duration and instrument, the table title, the Ln
    /// rows per band and the graph points, all read from ThirdLnReportData (the report's data source)
    /// when the report is made.
    /// The display page relabels the start and duration boxes for a group and hides the instrument.
    /// </summary>
    public class OctaveLnReport : Report
    {
        public TextBox txtStartTime;
        public TextBox txtDuration;
        public TextBox txtDurationOutput;
        public TextBox txtInstrument;
        public TextBox txtInstrumentOutput;

        public OctaveLnReport() : this("StandardColumns")
        {
        }

        protected OctaveLnReport(string columnsMember)
        {
            DocumentName = "Ln";
            DataSource = new ObjectDataSource(typeof(ThirdLnReportData), null);
            txtStartTime = new TextBox { Name = "txtStartTime", Value = SquidLanguage.StartTime };
            txtDuration = new TextBox { Name = "txtDuration", Value = SquidLanguage.Duration };
            txtDurationOutput = new TextBox { Name = "txtDurationOutput", Value = "=Fields.Duration" };
            txtInstrument = new TextBox { Name = "txtInstrument", Value = SquidLanguage.Instrument };
            txtInstrumentOutput = new TextBox { Name = "txtInstrumentOutput", Value = "=Fields.Instrument" };

            DetailSection detail = new DetailSection { Name = "detail" };
            detail.Items.AddRange(new ReportItemBase[]
            {
                new TextBox { Name = "txtName", Value = "=Fields.Name" },
                txtStartTime, new TextBox { Name = "txtStartTimeOutput", Value = "=Fields.StartTime" },
                txtDuration, txtDurationOutput,
                txtInstrument, txtInstrumentOutput,
                new TextBox { Name = "txtTableTitle", Value = "=Fields.TableTitle" },
                new Table { Name = "tblLn", DataSource = new ObjectDataSource(typeof(ThirdLnReportData), columnsMember) },
                new Table { Name = "tblGraph", DataSource = new ObjectDataSource(typeof(ThirdLnReportData), "GraphData") },
            });
            Items.Add(detail);
        }
    }

    /// <summary>
    /// The same Ln report for the third-octave bands.
    /// </summary>
    public class ThirdOctaveLnReport : OctaveLnReport
    {
        public ThirdOctaveLnReport() : base("StandardColumnsThirds")
        {
        }
    }
}
