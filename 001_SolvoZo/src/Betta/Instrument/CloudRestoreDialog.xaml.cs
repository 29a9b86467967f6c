/*
 * Lets the user pick a cloud-stored settings backup for one serial number by day and time, then
 * extracts it into a temporary file. Each time the calendar shows a new month, that month's backup
 * timestamps are loaded from core once, grouped by day, and days without backups are blacked out.
 * Picking a day fills the time list. Confirming downloads the chosen archive, writes its
 * "/settings.bin" entry to a temp file, deletes the archive and closes with DialogResult true.
 * Callers then read GetFile and GetTime.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using SolvoZo.Squid.Languages;
using Ionic.Zip;

#endregion

namespace SolvoZo.Betta.Instrument
{
	public partial class CloudRestoreDialog
	{
		#region Fields

		private Core core;
		/// <summary>
		/// Maps each day at midnight to that day's backup timestamps. A month counts as loaded once
		/// any of its days is a key.
		/// </summary>
		private Dictionary<DateTime, IList<DateTime>> datesAndTimes;
		/// <summary>
		/// Given to the calendar as its blackout collection, so days added here can't be selected.
		/// </summary>
		private ObservableCollection<DateTime> disabledDates;
		private String file;
		private String serialNumber;
		private DateTime time;

		#endregion

		#region Ctors

		public CloudRestoreDialog(Core core, String serialNumber)
		{
			InitializeComponent();

			this.core = core;
			this.serialNumber = serialNumber;

			datesAndTimes = new Dictionary<DateTime, IList<DateTime>>();
			disabledDates = new ObservableCollection<DateTime>();

			Title = Squid.Languages.Language.RestoreSettingsCloud;
			Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			GlassHelper.AllGlass(this);
		}

		#endregion

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Keeps both selection and browsing at today or earlier.
			calDate.SelectableDateEnd = DateTime.Now.Date;
			calDate.DisplayDateEnd = DateTime.Now.Date;
			calDate.BlackoutDates = disabledDates;

			// Called directly so the first month shown gets loaded; the handler ignores both
			// arguments.
			calDate_DisplayDateChanged(null, null);
		}

		private void calDate_DisplayDateChanged(object sender,
		                                        Telerik.Windows.Controls.Calendar.CalendarDateChangedEventArgs e)
		{
			DateTime date = calDate.DisplayDate;

			// Skips the core query when the displayed month already has entries.
			if (datesAndTimes.Keys.Any(x => (x.Year == date.Year) && (x.Month == date.Month)))
			{
				return;
			}

			foreach (DateTime d in core.ListCloudBackupSettings(serialNumber, date.Year, date.Month))
			{
				IList<DateTime> times;

				if (datesAndTimes.ContainsKey(d.Date))
				{
					times = datesAndTimes[d.Date];
				}
				else
				{
					times = new List<DateTime>();
					datesAndTimes[d.Date] = times;
				}

				// Example: backups at 10:00 and 15:30 on the 3rd both go into the list stored
				// under the 3rd at 00:00.
				times.Add(d);
			}

			int daysInMonth = LocalisationHelper.GetCurrentCulture().Calendar.GetDaysInMonth(date.Year, date.Month);
			// Walks every day of the month, for example 1 to 29 for February 2024 in a Gregorian
			// calendar.
			for (int i = 1; i <= daysInMonth; i++)
			{
				DateTime month = new DateTime(date.Year, date.Month, i);

				if (!datesAndTimes.ContainsKey(month))
				{
					disabledDates.Add(month);
				}
			}
		}

		private void calDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only a single added day updates the time list.
			if (e.AddedItems.Count == 1)
			{
				var date = (DateTime) e.AddedItems[0];

				if (datesAndTimes.ContainsKey(date.Date))
				{
					lstTime.ItemsSource = datesAndTimes[date.Date];
					lstTime.IsEnabled = true;
				}
				else
				{
					lstTime.ItemsSource = null;
					lstTime.IsEnabled = false;
				}
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			time = (DateTime) lstTime.SelectedItem;

			String path = core.GetCloudBackupSettings(serialNumber, time);

			using (var zip = ZipFile.Read(path))
			{
				// A new temp file is created here and handed to the caller through GetFile.
				file = Path.GetTempFileName();
				Stream stream = File.OpenWrite(file);
				zip["/settings.bin"].Extract(stream);
				stream.Dispose();
			}
			// Removes the downloaded archive once its entry has been extracted.
			File.Delete(path);

			DialogResult = true;
			Close();
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		#region Methods for other classes

		/// <summary>
		/// Null unless the dialog was confirmed.
		/// </summary>
		internal String GetFile()
		{
			return file;
		}

		internal DateTime GetTime()
		{
			return time;
		}

		#endregion
	}
}
