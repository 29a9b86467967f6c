using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Betta.Instrument.Badger
{
	/// <summary>
	/// Adds a scheduled measurement of the noise pen (CR120Settings' "new schedule"): its start
	/// date and time and its duration; OK adds it to the list the window was given, numbered
	/// after the ones there, and closes. Written in code, in its plainest form.
	/// </summary>
	public class BadgerSchedule : Window
	{
		/// <summary>One scheduled measurement: start and end, as times and as seconds since 1970.</summary>
		public class ScheduleMeasurementItem
		{
			public uint StartTimeStamp { get; set; }
			public uint EndTimeStamp { get; set; }
			public DateTime ScheduleStartDateTime { get; set; }
			public DateTime ScheduleEndDateTime { get; set; }
			public int ScheduleNumber { get; set; }
			public TimeSpan Duration { get; set; }
		}

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

		private readonly ObservableCollection<ScheduleMeasurementItem> schedules;
		private readonly DatePicker date = new DatePicker() { SelectedDate = DateTime.Today.AddDays(1) };
		private readonly TextBox time = new TextBox() { Text = "08:00", Margin = new Thickness(0, 5, 0, 0) };
		private readonly TextBox hours = new TextBox() { Text = "8", Margin = new Thickness(0, 5, 0, 0) };

		public BadgerSchedule(ObservableCollection<ScheduleMeasurementItem> schedules)
		{
			this.schedules = schedules;
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ResizeMode = ResizeMode.NoResize;

			StackPanel panel = new StackPanel() { Margin = new Thickness(10), MinWidth = 220 };
			panel.Children.Add(date);
			panel.Children.Add(time);
			panel.Children.Add(hours);
			Button ok = new Button() { Content = "OK", IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
			ok.Click += Ok_Click;
			panel.Children.Add(ok);
			Content = panel;
		}

		private void Ok_Click(object sender, RoutedEventArgs e)
		{
			TimeSpan startOfDay;
			double length;
			if (date.SelectedDate == null
				|| !TimeSpan.TryParse(time.Text, CultureInfo.CurrentCulture, out startOfDay)
				|| !double.TryParse(hours.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out length) || length <= 0)
			{
				return;
			}
			DateTime start = date.SelectedDate.Value.Date + startOfDay;
			DateTime end = start.AddHours(length);
			schedules.Add(new ScheduleMeasurementItem()
			{
				ScheduleStartDateTime = start,
				ScheduleEndDateTime = end,
				StartTimeStamp = (uint)(start - Epoch).TotalSeconds,
				EndTimeStamp = (uint)(end - Epoch).TotalSeconds,
				ScheduleNumber = schedules.Count + 1,
				Duration = end - start,
			});
			DialogResult = true;
		}
	}
}
