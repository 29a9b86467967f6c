using System.Collections.Generic;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// Written for MeasurementReportGenerator (no part held it): report data for the moving
	/// average page of a measurement report, with its moving-average time-history series.
	/// </summary>
	public class MovingAverageReport : Betta.Report.ReportData
	{
		public GoldfishMeasurement Measurement { get; set; }
		public List<SeriesBase> Series { get; set; }

		public MovingAverageReport()
		{
		}

		/// <summary>
		/// Builds an instance from the stored report data for this id.
		/// </summary>
		public MovingAverageReport(int reportId)
		{
			MovingAverageReport data = Betta.Report.ReportDataManager.Get<MovingAverageReport>(reportId);
			this.CopyFrom(data);
			this.Measurement = data.Measurement;
			this.Series = data.Series;
		}
	}
}
