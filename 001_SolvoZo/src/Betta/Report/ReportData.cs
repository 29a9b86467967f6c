using System;
using System.Drawing;

namespace SolvoZo.Betta.Report
{
	/// <summary>
	/// What every report data source carries besides its own data: the logos, notes, the time
	/// span and instrument it covers, the footer and tracking code, and which parts of the page
	/// are shown. The report generators fill these; the report layouts read them by report id
	/// through ReportDataManager.
	/// </summary>
	public class ReportData
	{
		public Image Logo { get; set; }

		/// <summary>
		/// The user's own logo; null when none was chosen or it could not be loaded.
		/// </summary>
		public Image CustomLogo { get; set; }

		public string Notes { get; set; }

		public DateTime Start { get; set; }

		public DateTime End { get; set; }

		/// <summary>
		/// Length of what the report covers; the time from Start to End unless the data knows better.
		/// </summary>
		public virtual TimeSpan Duration
		{
			get { return End - Start; }
		}

		/// <summary>
		/// The instrument with its type, as shown in the header.
		/// </summary>
		public string Instrument { get; set; }

		public bool ShowPerson { get; set; }

		public bool ShowPlace { get; set; }

		public bool ShowProject { get; set; }

		public bool ShowFooter { get; set; }

		public string Footer { get; set; }

		public bool ShowQr { get; set; }

		/// <summary>
		/// The code (shown as QR code) under which the measurement or group can be found again.
		/// </summary>
		public string TrackingCode { get; set; }

		public bool ShowLocation { get; set; }

		/// <summary>
		/// Takes over the general fields of another report's data (used when a report is shown
		/// again from data stored under its id).
		/// </summary>
		public void CopyFrom(ReportData data)
		{
			Logo = data.Logo;
			CustomLogo = data.CustomLogo;
			Notes = data.Notes;
			Start = data.Start;
			End = data.End;
			Instrument = data.Instrument;
			ShowPerson = data.ShowPerson;
			ShowPlace = data.ShowPlace;
			ShowProject = data.ShowProject;
			ShowFooter = data.ShowFooter;
			Footer = data.Footer;
			ShowQr = data.ShowQr;
			TrackingCode = data.TrackingCode;
			ShowLocation = data.ShowLocation;
		}
	}
}
