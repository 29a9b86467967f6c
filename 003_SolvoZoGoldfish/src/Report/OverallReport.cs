using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// Written for MeasurementReportGenerator (no part held it): report data for the overall
	/// values page of a measurement report.
	/// </summary>
	public class OverallReport : Betta.Report.ReportData
	{
		public GoldfishMeasurement Measurement { get; set; }

		public OverallReport()
		{
		}

		/// <summary>
		/// Builds an instance from the stored report data for this id.
		/// </summary>
		public OverallReport(int reportId)
		{
			OverallReport data = Betta.Report.ReportDataManager.Get<OverallReport>(reportId);
			this.CopyFrom(data);
			this.Measurement = data.Measurement;
		}
	}
}
