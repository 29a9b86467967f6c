/*
 * Runs a periodic calculation over the wizard's measurements on a BackgroundWorker and shows the
 * per-period results in a Telerik grid and a stepped line chart. Refresh starts the worker. DoWork
 * reads the time window, period type and calculation list from the shared wizard data and hands
 * them to the engine. RunWorkerCompleted then builds one grid column per calculation, adds a
 * warning column when a result flags Ln accuracy, and fills one chart series per calculation with
 * rounded axis bounds. The busy adorner shown on load is removed by the completion handler, or by
 * a delayed check that finds the worker already idle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Localisation;
using SolvoZo.Squid.Languages;
using SolvoZo.SMS.Error;

using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
	public partial class PeriodicCalculationResults : Page
	{
		/// <summary>
		/// Settings shared with the wizard; DoWork reads times, period and markers from it, and
		/// Save clears its createMeasurements flag.
		/// </summary>
		PeriodicCalculationWizard.PCWData data;
		PeriodicCalculationWizard wizard;
		Core core;
		/// <summary>
		/// Built in the constructor; its Results feed both the grid and the chart, and null Results
		/// hides the chart.
		/// </summary>
		Betta.PeriodicCalculation.Engine pcEngine;

		/// <summary>
		/// Column headers in calculation order: entry i matches data.calculations[i] and the grid
		/// binding "[i]".
		/// </summary>
		List<String> columnDisplay;

		BusyAdorner busyAdorner;

		BackgroundWorker backgroundWorker;

		public PeriodicCalculationResults(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
		{
			InitializeComponent();

			this.data = data;
			this.wizard = wizard;
			this.core = core;

			this.Title = GoldfishLanguage.Results;
			mnuResultsExport.Header = GoldfishLanguage.ExportTable + "…";
			mnuExportGraph.Header = GoldfishLanguage.ExportGraph + "…";
			graphResults.VerticalAxis.Title = SquidLanguage.Level_dB;
			txtNoData.Text = GoldfishLanguage.GraphNotEnoughData;

			// The warning row stays collapsed until a result reports an Ln accuracy warning.
			rowWarning.Height = new GridLength(0);
			lblLnAccuracy.Text = GoldfishLanguage.LnAccuracyWarning;
			lblLnAccuracyTooltip.Text = GoldfishLanguage.LnAccuracyWarningDescription;
			imgAccuracy.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));

                        this.pcEngine = new Betta.PeriodicCalculation.Engine(core);
		}

		/// <summary>
		/// Converts the click to a chart time and selects the result with the latest StartTime not
		/// after it. With starts 10:00, 10:15 and 10:30 and a click at 10:20, the diffs are 1200,
		/// 300 and -600 seconds, so 10:15 wins. A click before every start leaves the first row
		/// selected. A null ItemsSource or a non-date axis value ends the handler through the catch
		/// blocks.
		/// </summary>
		private void graphResults_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Point mousePos = e.GetPosition(this.graphResults);
				DateTime mousePosTime = (DateTime)this.graphResults.ConvertPointToData(mousePos).FirstValue;

				Result closestItem = ((Result[])this.lstResults.ItemsSource)[0];
				double closestDiff = double.MaxValue;

				foreach (Result result in (Result[])(this.lstResults.ItemsSource))
				{
					if (result != null)
					{
						double diff = mousePosTime.Subtract(result.StartTime).TotalSeconds;
						if (diff < closestDiff && diff >= 0)
						{
							closestItem = result;
							closestDiff = diff;
							// An exact match cannot be beaten, so the scan stops.
							if (diff == 0) { break; }
						}
					}
				}

				this.lstResults.SelectedItem = closestItem;
				this.lstResults.ScrollIntoView(closestItem);
			}
			catch (InvalidCastException) { }
			catch (NullReferenceException) { }
			catch (ArgumentException) { }
		}

		/// <summary>
		/// The adorner goes up at once. After half a second a pool thread clears it only if a
		/// worker exists and is idle; otherwise the completion handler clears it. Dispatcher.Invoke
		/// is needed because the adorner and cursor belong to the UI thread.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			Mouse.SetCursor(Cursors.Wait);

			this.ShowBusyAdorner(this.lstResults, this.gridMain);

			ThreadPool.QueueUserWorkItem(x =>
			{
				Thread.Sleep(500);
				if (this.backgroundWorker != null && !this.backgroundWorker.IsBusy)
				{
					this.Dispatcher.Invoke((Action)delegate
					{
						this.RemoveBusyAdorner(this.gridMain);
						Mouse.SetCursor(Cursors.Arrow);
					});
				}
			});
		}

		/// <summary>
		/// Needs measurements and at least one calculation, otherwise the wizard steps back. Each
		/// call makes a fresh worker, and navigation stays disabled until RunWorkerCompleted turns
		/// it back on.
		/// </summary>
		public void Refresh()
		{
			if (this.data.measurements != null && this.data.calculations.Count > 0)
			{
				wizard.NavigationEnabled = false;

				backgroundWorker = new BackgroundWorker();
				backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
				backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);

				backgroundWorker.RunWorkerAsync();
			}
			else
			{
				this.wizard.Previous();
			}
		}

		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// In this branch the engine is not run; only the flag is cleared, so the next Refresh
			// calculates.
			if (data.createMeasurements)
			{
				this.Save();
			}
			else
			{
				try
				{
					DateTime start = data.overrideTimes ? data.overridenStartTime : data.start;
					DateTime time = data.overrideTimes ? data.overridenStartTime : data.start;
					DateTime end = data.overrideTimes ? data.overridenEndTime : data.end;

					// Spans over 30 days throw here. The catch below shows the message, steps back
					// and sets Cancel, so the completion handler returns at once.
					if (end.Subtract(start).TotalDays > 30)
					{
						throw new InvalidOperationException(GoldfishLanguage.TimeSpanTooGreatForCalcError);
					}

					// Sync moves the first boundary to a multiple of the period since midnight.
					// With a 15-minute period and a 10:07 start, 607 % 15 = 7, diff = 8 and time
					// becomes 10:15; a 10:00 start gives diff = 15, so time is also 10:15.
					if (!data.useFixed && !data.useSingle && data.sync)
					{
						double period = data.period.TotalMinutes;
						double diff = period - (start.TimeOfDay.TotalMinutes % period);
						time = time.AddMinutes(diff);
					}

					// Fixed takes precedence over Single; with neither set, Normal is used.
					PeriodType periodType = PeriodType.Normal;

					if (data.useFixed) { periodType = PeriodType.Fixed; }
					else if (data.useSingle) { periodType = PeriodType.Single; }

					this.pcEngine.Calculate(start, time, end, periodType, data.period, data.tsfixed, data.markerUse, data.excludeUnmarked, data.markers, data.calculations, data.measurements);
				}
				catch (InvalidOperationException ie)
				{
					System.Windows.Forms.MessageBox.Show(ie.Message, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					this.wizard.Previous();
					e.Cancel = true;
					return;
				}
			}
		}

		void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
			{
				return;
			}

			// Columns are cleared first so that repeated runs do not stack duplicate columns.
			this.lstResults.Columns.Clear();

			// With no results the chart stays hidden, and the busy state and navigation are
			// restored here.
			if (this.pcEngine.Results == null)
			{
				this.graphResults.Visibility = Visibility.Collapsed;

				this.RemoveBusyAdorner(this.gridMain);
				Mouse.SetCursor(Cursors.Arrow);
				wizard.NavigationEnabled = true;

				return;
			}

			// Column creator stuff
			{
				double duration;
				string ln1param, ln2param;
				// Ln parameters come from the first measurement's time history and are shown in
				// the LeqT headers.
				core.GetAvailableTimeHistory(data.measurements[0], out duration, out ln1param, out ln2param);

				this.columnDisplay = new List<string>();

				foreach (Calculation calculation in data.calculations)
				{
					// LeqT entries are copied so the header can carry the Ln parameter without
					// changing the stored calculation. LeqT1 takes ln1param and any other LeqT
					// type takes ln2param.
					if (calculation.DataType.StartsWith("LeqT"))
					{
						Calculation tmp = new Calculation(calculation);
						if (tmp.DataType == "LeqT1")
						{
							tmp.Parameters = ln1param;
						}
						else
						{
							tmp.Parameters = ln2param;
						}
						this.columnDisplay.Add(tmp.ToString());
					}
					else
					{
						this.columnDisplay.Add(calculation.ToString());
					}
				}

				GridViewDataColumn tempColumn = new GridViewDataColumn();
				tempColumn.Header = SquidLanguage.StartTime;
				tempColumn.IsReadOnly = true;
				tempColumn.DataMemberBinding = new Binding("StartTime");
				tempColumn.DataFormatString = "G";
				this.lstResults.Columns.Add(tempColumn);

				tempColumn = new GridViewDataColumn();
				tempColumn.Header = SquidLanguage.EndTime;
				tempColumn.IsReadOnly = true;
				tempColumn.DataMemberBinding = new Binding("EndTime");
				tempColumn.DataFormatString = "G";
				this.lstResults.Columns.Add(tempColumn);

				tempColumn = new GridViewDataColumn();
				tempColumn.Header = SquidLanguage.Duration;
				tempColumn.IsReadOnly = true;
				tempColumn.DataMemberBinding = new Binding("Duration");
				tempColumn.DataFormatString = "T";
				this.lstResults.Columns.Add(tempColumn);

				for (int i = 0; i < this.columnDisplay.Count; i++)
				{
					tempColumn = new GridViewDataColumn();
					tempColumn.Header = this.columnDisplay[i];
					tempColumn.IsReadOnly = true;
					// The indexer binding shows result[i], which lines up with columnDisplay[i].
					tempColumn.DataMemberBinding = new Binding("[" + i.ToString() + "]");
					tempColumn.DataFormatString = "0.0#";
					this.lstResults.Columns.Add(tempColumn);
				}
			}

			#region Warning icon for Ln accuracy
			// One flagged result is enough to show the 22-pixel warning row and the extra warning
			// column.
			bool showWarning = false;
			foreach (Result result in this.pcEngine.Results)
			{
				if (result != null)
				{
					if (result.LnAccuracyWarning)
					{
						showWarning = true;
						break;
					}
				}
			}

			if (showWarning)
			{
				this.rowWarning.Height = new GridLength(22);

				GridViewDataColumn tempColumn = new GridViewDataColumn();
				tempColumn.Header = GoldfishLanguage.Warning;
				tempColumn.IsReadOnly = true;
				tempColumn.DataMemberBinding = new Binding("WarningString");
				this.lstResults.Columns.Add(tempColumn);
			}
			else
			{
				this.rowWarning.Height = new GridLength(0);
			}
			#endregion // Warning Icon

			this.lstResults.ItemsSource = this.pcEngine.Results;
			this.graphResults.Visibility = Visibility.Collapsed;

			// peak and valley start at 0 and 100 and only widen from there. Zero values are left
			// out of both bounds.
			float peak = 0f;
			float valley = 100f;
			System.Collections.ObjectModel.ObservableCollection<DateValueSeriesItem> results = new System.Collections.ObjectModel.ObservableCollection<DateValueSeriesItem>();

			for (int i = 0; i < columnDisplay.Count; i++)
			{
				string header = columnDisplay[i];
				DateValueSeriesItem item = new DateValueSeriesItem();

				foreach (Result result in this.pcEngine.Results)
				{
					item.Name = StringManager.GetString(header);

					if (result != null)
					{
						try
						{
							float value = result.GetValue(data.calculations[i]);

							try
							{
								// Each period adds a point at its start and another at its end
								// with the same value, which draws a flat step across the period.
								item.DataPoints.Add(new DateValuePoint(result.StartTime, value));
								item.DataPoints.Add(new DateValuePoint(result.EndTime, value));
							}
							catch (OverflowException) { }

							if (value != 0)
							{
								if (value > peak) { peak = value; }
								if (value < valley) { valley = value; }
							}
						}
						catch (ArgumentException ae)
						{
							Logger.Error("Error.PeriodicCalc", ae.Message, result.ToString());
						}
					}
				}

				results.Add(item);
			}

			this.seriesProviderSummary.Source = results;

			// For end time
			DateTime start = data.overrideTimes ? data.overridenStartTime : data.start;
			DateTime end = data.overrideTimes ? data.overridenEndTime : data.end;
			// range holds the absolute length of the window whatever order start and end are in.
			TimeSpan range = start.Subtract(end);
			if (end > start) { range = end.Subtract(start); }
			this.UpdateDateAxis(range);

			// Rounds the bounds out to tens: a peak of 73.4 becomes 80 and a valley of 41.8
			// becomes 40.
			peak = ((int)(peak / 10) * 10) + 10;
			valley = ((int)(valley / 10) * 10);
			this.axisVertChart.Maximum = peak;
			this.axisVertChart.Minimum = valley;

			this.graphResults.Visibility = Visibility.Visible;

			this.RemoveBusyAdorner(this.gridMain);
			Mouse.SetCursor(Cursors.Arrow);
			wizard.NavigationEnabled = true;
		}

		/// <summary>
		/// The adorner covers adornedElement but is added to the parent's layer. Without a layer
		/// the reference is still kept, so RemoveBusyAdorner clears it later.
		/// </summary>
		private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
		{
			this.busyAdorner = new BusyAdorner(adornedElement);
			AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(parent);
			if (aLayer != null) { aLayer.Add(this.busyAdorner); }
		}
		/// <summary>
		/// The reference is cleared, so a second call does nothing.
		/// </summary>
		private void RemoveBusyAdorner(Visual parent)
		{
			if (this.busyAdorner != null)
			{
				AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(parent);
				if (aLayer != null) { aLayer.Remove(this.busyAdorner); }

				this.busyAdorner = null;
			}
		}

		/// <summary>
		/// Only clears the flag, so the next DoWork runs the engine.
		/// </summary>
		private void Save()
		{
			data.createMeasurements = false;
		}

		private void mnuResultsExport_Click(object sender, RoutedEventArgs e)
		{
			ExportHelper.ExportFromGridView(this.lstResults);
		}

		private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
		{
			// Exports the chart's parent container, which is cast to a Grid.
			ExportHelper.ExportFromGraph((Grid)this.graphResults.Parent);
		}

		/// <summary>
		/// Spans longer than 1.5 days get date labels and shorter ones get time labels, both in the
		/// current culture's patterns; 36 hours is the switch point.
		/// </summary>
		private void UpdateDateAxis(TimeSpan range)
		{
			CultureInfo culture = LocalisationHelper.GetCurrentCulture();
			if (Math.Abs(range.TotalDays) > 1.5)
			{
				this.axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
			}
			else
			{
				this.axisHorChart.LabelFormat = culture.DateTimeFormat.LongTimePattern;
			}
		}

		/// <summary>
		/// Recomputes the label format from the visible range, so zooming into a short span
		/// switches to time labels.
		/// </summary>
		private void graphResults_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
		{
			TimeSpan visibleRange = this.axisHorChart.ActualVisibleRange.Maximum - this.axisHorChart.ActualVisibleRange.Minimum;
			this.UpdateDateAxis(visibleRange);
		}
	}

	/// <summary>
	/// Holds a name paired with a TimeSpan behind plain properties.
	/// </summary>
	public class FixedTimesPeriods
	{
		string name;
		TimeSpan times;
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		public TimeSpan Times
		{
			get
			{
				return times;
			}
			set
			{
				times = value;
			}
		}
	}
}
