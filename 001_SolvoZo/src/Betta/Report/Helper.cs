using System.Globalization;
using Telerik.Reporting;

namespace SolvoZo.Betta.Report
{
	/// <summary>
	/// Report helpers shared by the report generators and report data.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// Sets every item of the report to a font that holds the script of the user interface
		/// language where the report's own fonts do not (Chinese, Korean); other languages keep
		/// the report's fonts.
		/// </summary>
		public static void OverrideFonts(Telerik.Reporting.Report report)
		{
			string font;
			switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
			{
				case "zh":
					font = "Microsoft YaHei";
					break;
				case "ko":
					font = "Malgun Gothic";
					break;
				default:
					return;
			}
			report.Style.Font.Name = font;
			foreach (ReportItemBase item in report.Items.Find(typeof(ReportItemBase), true))
			{
				item.Style.Font.Name = font;
			}
		}
	}
}
