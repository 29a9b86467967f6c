/*
 * Holds the list of hearing defenders for a group report. The constructor that takes an id and
 * SuitableDefenderList(int) both fetch the stored instance for that id from ReportDataManager; the
 * constructor copies its base fields through CopyFrom and then copies the defender list.
 */
using System.Collections.Generic;

using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Report
{
	public class GroupDefenderReportData : Betta.Report.ReportData
	{
		public IList<HearingDefender> SuitableDefenders { get; set; }

		public GroupDefenderReportData()
		{
		}

		public GroupDefenderReportData(int reportId)
		{
			GroupDefenderReportData data = Betta.Report.ReportDataManager.Get<GroupDefenderReportData>(reportId);
			
			this.CopyFrom(data);
			this.SuitableDefenders = data.SuitableDefenders;   
		}

		public IList<HearingDefender> SuitableDefenderList()
		{
			return SuitableDefenders;
		}

		public IList<HearingDefender> SuitableDefenderList(int reportId)
		{
			GroupDefenderReportData data = Betta.Report.ReportDataManager.Get<GroupDefenderReportData>(reportId);

			return data.SuitableDefenderList();
		}
	}
}
