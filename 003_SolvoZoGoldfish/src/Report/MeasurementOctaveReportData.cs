using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// Written for MeasurementReportGenerator (no part held it): report data for the octave and
	/// third-octave page of a measurement report, with the bands shown.
	/// </summary>
	public class MeasurementOctaveReportData : Betta.Report.ReportData
	{
		public GoldfishMeasurement Measurement { get; set; }

		public OctaveHelper.OctaveBand[] OctaveBands { get; set; }

		public OctaveHelper.ThirdOctaveBand[] ThirdBands { get; set; }

		public bool SummaryShowThirds { get; set; }

		public MeasurementOctaveReportData()
		{
		}

		/// <summary>
		/// Builds an instance from the stored report data for this id.
		/// </summary>
		public MeasurementOctaveReportData(int reportId)
		{
			MeasurementOctaveReportData data = Betta.Report.ReportDataManager.Get<MeasurementOctaveReportData>(reportId);
			this.CopyFrom(data);
			this.Measurement = data.Measurement;
			this.OctaveBands = data.OctaveBands;
			this.ThirdBands = data.ThirdBands;
			this.SummaryShowThirds = data.SummaryShowThirds;
		}
	}
}
