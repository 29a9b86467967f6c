using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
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

		/// <summary>
		/// The measurement's level in each octave band (the octave reports' table), from the data
		/// stored for the id.
		/// </summary>
		public IList<OctaveGraphItem> OctaveGraphData(int reportId)
		{
			MeasurementOctaveReportData data = Betta.Report.ReportDataManager.Get<MeasurementOctaveReportData>(reportId);
			return data.OctaveBands.Select(band => new OctaveGraphItem { Series = "Octave", Band = band.FullName, Value = ValueHelper.ToSingle(data.Measurement.GetValue(band.StorageName)) }).ToList();
		}

		/// <summary>
		/// The measurement's level in each third-octave band (the third-octave report's table).
		/// </summary>
		public IList<OctaveGraphItem> ThirdOctaveGraphData(int reportId)
		{
			MeasurementOctaveReportData data = Betta.Report.ReportDataManager.Get<MeasurementOctaveReportData>(reportId);
			return data.ThirdBands.Select(band => new OctaveGraphItem { Series = "Third", Band = band.FullName, Value = ValueHelper.ToSingle(data.Measurement.GetValue(band.StorageName)) }).ToList();
		}
	}
}
