using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// Written for MeasurementReportGenerator (no part held it): report data for the tonal page of
	/// a measurement report, with the weightings (A, Z) whose tones are shown.
	/// </summary>
	public class TonalReport : Betta.Report.ReportData
	{
		public GoldfishMeasurement Measurement { get; set; }
		public bool ToneA { get; set; }
		public bool ToneZ { get; set; }

		public TonalReport()
		{
		}

		/// <summary>
		/// Builds an instance from the stored report data for this id.
		/// </summary>
		public TonalReport(int reportId)
		{
			TonalReport data = Betta.Report.ReportDataManager.Get<TonalReport>(reportId);
			this.CopyFrom(data);
			this.Measurement = data.Measurement;
			this.ToneA = data.ToneA;
			this.ToneZ = data.ToneZ;
		}
	}
}
