using System.Collections.Generic;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// Written for MeasurementReportGenerator (no part held it): report data for the hearing
	/// protector page of a measurement report: the selected protector, the measured levels it is
	/// judged on, the derating and protection limits, and the protectors found suitable.
	/// </summary>
	public class MeasurementDefenderReportData : Betta.Report.ReportData
	{
		public GoldfishMeasurement Measurement { get; set; }
		public HearingDefender Defender { get; set; }
		public float[] MeasuredValues { get; set; }
		public IList<HearingDefender> Defenders { get; set; }
		public IList<HearingDefender> SuitableDefenders { get; set; }
		public bool UseModifier { get; set; }
		public float Modifier { get; set; }
		public float OverProtection { get; set; }
		public float UnderProtection { get; set; }
		public IList<Marker> Markers { get; set; }
		public Marker Marker { get; set; }

		public MeasurementDefenderReportData()
		{
		}

		/// <summary>
		/// Builds an instance from the stored report data for this id.
		/// </summary>
		public MeasurementDefenderReportData(int reportId)
		{
			MeasurementDefenderReportData data = Betta.Report.ReportDataManager.Get<MeasurementDefenderReportData>(reportId);
			this.CopyFrom(data);
			this.Measurement = data.Measurement;
			this.Defender = data.Defender;
			this.MeasuredValues = data.MeasuredValues;
			this.Defenders = data.Defenders;
			this.SuitableDefenders = data.SuitableDefenders;
			this.UseModifier = data.UseModifier;
			this.Modifier = data.Modifier;
			this.OverProtection = data.OverProtection;
			this.UnderProtection = data.UnderProtection;
			this.Markers = data.Markers;
			this.Marker = data.Marker;
		}

		/// <summary>
		/// The selected protector, as the one row of the protector report's table (none if none
		/// is selected).
		/// </summary>
		public IList<HearingDefender> SelectedDefender(int reportId)
		{
			HearingDefender defender = Betta.Report.ReportDataManager.Get<MeasurementDefenderReportData>(reportId).Defender;
			return defender == null ? new List<HearingDefender>() : new List<HearingDefender> { defender };
		}

		/// <summary>
		/// The protectors found suitable (the protector list report's table).
		/// </summary>
		public IList<HearingDefender> SuitableDefenderList(int reportId)
		{
			return Betta.Report.ReportDataManager.Get<MeasurementDefenderReportData>(reportId).SuitableDefenders;
		}

		/// <summary>
		/// The markers the protectors are judged on (the marker list report's table).
		/// </summary>
		public IList<Marker> MarkerList(int reportId)
		{
			return Betta.Report.ReportDataManager.Get<MeasurementDefenderReportData>(reportId).Markers;
		}
	}
}
