using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Report
{
	/// <summary>
	/// Holds the data of the reports generated in this run, by report id: a generator takes a new
	/// id, binds the report's data sources to it and adds one data object per source; the data
	/// sources then find theirs by id and type. Data is kept so that a report can be shown again
	/// without being queried again.
	/// </summary>
	public static class ReportDataManager
	{
		private static readonly object sync = new object();
		private static readonly Dictionary<int, List<ReportData>> reports = new Dictionary<int, List<ReportData>>();
		private static int lastId;

		/// <summary>
		/// A report id not used before in this run (ids start at 1).
		/// </summary>
		public static int CreateId()
		{
			lock (sync)
			{
				lastId++;
				reports[lastId] = new List<ReportData>();
				return lastId;
			}
		}

		public static void Add(int reportId, ReportData data)
		{
			lock (sync)
			{
				List<ReportData> list;
				if (!reports.TryGetValue(reportId, out list))
				{
					list = new List<ReportData>();
					reports[reportId] = list;
				}
				list.Add(data);
			}
		}

		/// <summary>
		/// True once data has been added under the id.
		/// </summary>
		public static bool Contains(int reportId)
		{
			lock (sync)
			{
				List<ReportData> list;
				return reports.TryGetValue(reportId, out list) && list.Count > 0;
			}
		}

		/// <summary>
		/// The data of type T stored under the id (the first, if there are several); null if none.
		/// </summary>
		public static T Get<T>(int reportId) where T : ReportData
		{
			lock (sync)
			{
				List<ReportData> list;
				return reports.TryGetValue(reportId, out list) ? list.OfType<T>().FirstOrDefault() : null;
			}
		}

		public static IList<ReportData> GetAll(int reportId)
		{
			lock (sync)
			{
				List<ReportData> list;
				return reports.TryGetValue(reportId, out list) ? list.ToList() : new List<ReportData>();
			}
		}
	}
}
