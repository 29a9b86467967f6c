/*
 * A window that shows audit-store records for one instrument and one year, either measurements or
 * calibrations, as a grid and as a line chart. Window_Loaded fills the filter combo boxes and then
 * clears the loading flag. After that, every filter change calls Refresh, which loads records on a
 * BackgroundWorker and fills the grid and chart when the worker completes. The currentWorker field
 * lets only the most recently started load reach the UI, so fast filter changes cannot overwrite
 * newer data with older data. A change of type rebuilds the grid columns before reloading, and a
 * busy adorner with a wait cursor covers the view while a load runs.
 */
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for AuditStoreList.xaml
	/// </summary>
	public partial class AuditStoreList : Window
	{
		private GoldfishCore core;
		/// <summary>
		/// While true, Refresh returns at once, so selection events raised as Window_Loaded fills
		/// the combo boxes start no load with half-set filters; an unset year would make the (int)
		/// cast in Refresh fail.
		/// </summary>
		private bool loading = true;
		/// <summary>
		/// Holds at most one adorner; ShowBusyAdorner removes the previous one before adding a
		/// new one.
		/// </summary>
		private BusyAdorner busyAdorner;
		/// <summary>
		/// The worker most recently started by Refresh; completion handlers of older workers
		/// compare themselves against it and discard their results.
		/// </summary>
		private BackgroundWorker currentWorker;

		public AuditStoreList(GoldfishCore core)
		{
			InitializeComponent();

			this.core = core;

			Title = Goldfish.Languages.Language.AuditStore;
			Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

			lblInstrument.Content = Squid.Languages.Language.Instrument;
			lblType.Content = Goldfish.Languages.Language.DataType;
			lblTable.Text = Squid.Languages.Language.Table;
			lblGraph.Text = Squid.Languages.Language.Graph;
			lblYear.Content = Goldfish.Languages.Language.FilterByYear;
			txtNoData.Text = Goldfish.Languages.Language.GraphNotEnoughData;

			Betta.Extra.CommonTasks.AddUpdateTask(this.GetType().Name, "", Goldfish.Languages.Language.TaskAuditStoreView, "", "auditstore");
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			GlassHelper.AllGlass(this);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Selecting the first instrument raises cmbInstrument_SelectionChanged, but Refresh
			// returns early because loading is still true.
			RefreshInstrumentList();

			cmbType.Items.Clear();
			cmbType.Items.Add(Squid.Languages.Language.Measurement);
			cmbType.Items.Add(Squid.Languages.Language.Calibration);
			// Index 0 means measurements and 1 means calibrations; Refresh and
			// cmbType_SelectionChanged both branch on these indices. Only Refresh checks loading,
			// so this assignment still builds the grid columns.
			cmbType.SelectedIndex = 0;

			cmbYear.Items.Clear();
			// Offers every year from 2010 through the current year and selects the current year
			// for the first view.
			for (int y = 2010; y <= DateTime.Now.Year; ++y)
				cmbYear.Items.Add(y);
			cmbYear.SelectedItem = DateTime.Now.Year;

			graphAudit.HorizontalAxis.Title = Squid.Languages.Language.Time;
			graphAudit.VerticalAxis.Title = Squid.Languages.Language.Level_dB;

			// All three filters are now set, so this explicit Refresh performs the first load.
			loading = false;
			Refresh();

			btnAnalysis.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void RefreshInstrumentList()
		{
			var list = AuditStore.LoadInstruments(core);
			cmbInstrument.ItemsSource = list;
			// With an empty list nothing is selected, and Refresh returns early, leaving the grid
			// and chart empty; with zero or one instrument there is nothing to choose, so the
			// combo is disabled.
			if (list.Count > 0)
				cmbInstrument.SelectedIndex = 0;

			if (list.Count <= 1)
				cmbInstrument.IsEnabled = false;
		}

		private void mnuGridExportTable_Click(object sender, RoutedEventArgs e)
		{
			ExportHelper.ExportFromGridView(lstData);
		}

		private void cmbInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Refresh();
		}

		private void Refresh()
		{
			if (loading || cmbInstrument.SelectedItem == null)
				return;

			// Filter values are copied into locals on the UI thread so that the DoWork delegate
			// never touches controls.
			var instrument = cmbInstrument.SelectedItem.ToString();
			var loadType = cmbType.SelectedIndex;
			var year = (int)cmbYear.SelectedItem;

			object data = null;
			List<List<DateValuePoint>> chartData = null;
			List<string> chartSerieTitles = new List<string>();

			// Starting at the extremes lets the first record set both bounds; the worker writes
			// them and the completion handler reads them afterwards.
			DateTime firstTime = DateTime.MaxValue;
			DateTime lastTime = DateTime.MinValue;

			// Cleared before loading so that series from the previous filter do not stay visible
			// when the new data is too short to chart.
			graphAudit.Series.Clear();
			graphAudit.LegendItems.Clear();

			BackgroundWorker bw = new BackgroundWorker();
			currentWorker = bw;
			bw.DoWork += new System.ComponentModel.DoWorkEventHandler(
				delegate (object sender, DoWorkEventArgs e)
				{
					if (loadType == 0)	// load measurements
					{
						data = AuditStore.LoadMeasurements(core, instrument, year);

						chartData = new List<List<DateValuePoint>>(3);
						var seriLeq = new List<DateValuePoint>();
						var seriLCPeak = new List<DateValuePoint>();
						var seriLAFMax = new List<DateValuePoint>();

						// Each measurement becomes a flat step of two points with the same level,
						// at its start and at its end. For example, a record at 10:00 lasting 15
						// minutes with LAeq 62 gives (10:00, 62) and (10:15, 62). lastTime
						// therefore follows the end time, not the start.
						foreach (AuditStore.ASMeasurement record in (List<AuditStore.ASMeasurement>)data)
						{
							var end = record.Time.Add(record.Duration);
							seriLeq.Add(new DateValuePoint(record.Time, record.LAeq));
							seriLeq.Add(new DateValuePoint(end, record.LAeq));
							seriLCPeak.Add(new DateValuePoint(record.Time, record.LCPeak));
							seriLCPeak.Add(new DateValuePoint(end, record.LCPeak));
							seriLAFMax.Add(new DateValuePoint(record.Time, record.LAFMax));
							seriLAFMax.Add(new DateValuePoint(end, record.LAFMax));

							if (record.Time < firstTime)
								firstTime = record.Time;
							if (end > lastTime)
								lastTime = end;
						}

						chartData.Add(seriLeq);
						chartData.Add(seriLCPeak);
						chartData.Add(seriLAFMax);

						chartSerieTitles.Add(Squid.Languages.Language.LAeq);
						chartSerieTitles.Add(Goldfish.Languages.Language.LCPeak);
						chartSerieTitles.Add(Goldfish.Languages.Language.LAFMax);

					} else if (loadType == 1)	// load calibrations
					{
						data = AuditStore.LoadCalibrations(core, instrument, year);

						chartData = new List<List<DateValuePoint>>(1);
						var series = new List<DateValuePoint>();

						// Calibrations have no duration, so each record gives one point, and both
						// bounds come from its Time.
						foreach (AuditStore.ASCalibration record in (List<AuditStore.ASCalibration>)data)
						{
							series.Add(new DateValuePoint(record.Time, record.Offset));

							if (record.Time < firstTime)
								firstTime = record.Time;
							if (record.Time > lastTime)
								lastTime = record.Time;
						}

						chartData.Add(series);
						chartSerieTitles.Add(Goldfish.Languages.Language.Offset);
					}
				});
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
				delegate (object sender, RunWorkerCompletedEventArgs e)
				{
					// A newer Refresh has replaced this worker, so its results are stale and
					// dropped; that newer worker also owns the busy adorner.
					if (bw != currentWorker)
						return;
					// On failure only the busy state is cleared; the grid keeps its previous
					// ItemsSource and the chart stays empty.
					if (e.Error != null)
					{
						Mouse.SetCursor(Cursors.Arrow);
						RemoveBusyAdorner(gridMain);
						return;
					}

					// The raw record list feeds the grid, whose columns cmbType_SelectionChanged
					// built for this record type.
					lstData.ItemsSource = data;

					// A chart is drawn only when the first series has at least two points spanning
					// a nonzero time. A single measurement with a positive duration qualifies, but
					// a single calibration gives one point and leaves the chart empty.
					if (chartData[0].Count > 1)
					{
						var range = lastTime - firstTime;
						if (range != default(TimeSpan))
						{
							// Builds one LineSeries per point list, bound to the Date and Value
							// properties of DateValuePoint and titled from chartSerieTitles, which
							// was filled in the same order.
							for (int seri=0; seri < chartData.Count; ++seri)
							{
								var line = new LineSeries();
								line.CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Date" };
								line.ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" };
								line.LegendSettings = new SeriesLegendSettings()
								{
									Title = chartSerieTitles[seri]
								};
								line.ItemsSource = chartData[seri];
								graphAudit.Series.Add(line);
							}

							UpdateDateAxis(range);
						}
					}

					// The vertical range is fixed by type rather than derived from the data: 20 to
					// 140 in steps of 20 for levels, and -3 to 3 in steps of 1 for offsets.
					if (loadType == 0)  // Measurement
					{
						axisVertChart.Minimum = 20;
						axisVertChart.MajorStep = 20;
						axisVertChart.Maximum = 140;
					}
					else if (loadType == 1)  // Calibration
					{
						axisVertChart.Minimum = -3;
						axisVertChart.MajorStep = 1;
						axisVertChart.Maximum = 3;
					}

					Mouse.SetCursor(Cursors.Arrow);
					RemoveBusyAdorner(gridMain);
				});

			Mouse.SetCursor(Cursors.Wait);
			ShowBusyAdorner(tabMain, gridMain);
			bw.RunWorkerAsync();
		}

		/// <summary>
		/// The adorner covers adornedElement but is placed in the adorner layer found for parent,
		/// pushed 25 units down. If no layer is found, the adorner is stored but never shown.
		/// </summary>
		private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
		{
			RemoveBusyAdorner(parent);
			busyAdorner = new BusyAdorner(adornedElement);
			busyAdorner.Margin = new Thickness(0, 25, 0, 0);
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);
			if (layer != null)
				layer.Add(busyAdorner);
		}

		/// <summary>
		/// The layer is looked up from parent, so callers pass the same parent used in
		/// ShowBusyAdorner. The field is cleared even when no layer is found.
		/// </summary>
		private void RemoveBusyAdorner(Visual parent)
		{
			if (busyAdorner != null)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);
				if (layer != null)
					layer.Remove(busyAdorner);
				busyAdorner = null;
			}
		}

		private void btnAnalysis_Click(object sender, RoutedEventArgs e)
		{

		}

		private void cmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The old records are detached before the columns are rebuilt so they never appear
			// under columns meant for the other record type.
			lstData.ItemsSource = null;

			lstData.Columns.Clear();

			if (cmbType.SelectedIndex == 0)
            {
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = Squid.Languages.Language.Time,
					DataMemberBinding = new Binding("Time"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = Squid.Languages.Language.Duration,
					DataMemberBinding = new Binding("Duration"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = "LAeq",
					DataMemberBinding = new Binding("LAeq"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = "LCPeak",
					DataMemberBinding = new Binding("LCPeak"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = "LAFMax",
					DataMemberBinding = new Binding("LAFMax"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = "L10",
					DataMemberBinding = new Binding("L10"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = "L90",
					DataMemberBinding = new Binding("L90"),
				});
			}
			else if (cmbType.SelectedIndex == 1)
            {
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = Squid.Languages.Language.Time,
					DataMemberBinding = new Binding("Time"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = Squid.Languages.Language.Level,
					DataMemberBinding = new Binding("Level"),
				});
				lstData.Columns.Add(new GridViewDataColumn()
				{
					Header = Goldfish.Languages.Language.Offset,
					DataMemberBinding = new Binding("Offset"),
				});
			}

			// Reloads data for the new type; during Window_Loaded this returns immediately because
			// loading is still true.
			Refresh();
		}

		private void cmbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Refresh();
		}

		private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
		{
			ExportHelper.ExportFromGraph((Grid)graphAudit.Parent);
		}

		/// <summary>
		/// Chooses the tick count and label format from the span shown. Spans over one day get 4
		/// ticks with the short date pattern; anything shorter gets 3 ticks with the full date-time
		/// pattern. For example, 36 hours gives 4 short-date ticks, while 2 hours gives 3 full
		/// date-time ticks.
		/// </summary>
		private void UpdateDateAxis(TimeSpan range)
		{
			var culture = LocalisationHelper.GetCurrentCulture();
			if (range > TimeSpan.FromDays(90))
			{
				axisHorChart.MaximumTicks = 4;
				axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
			}
			else if (range > TimeSpan.FromDays(7))
			{
				axisHorChart.MaximumTicks = 4;
				axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
			}
			else if (range > TimeSpan.FromDays(1))
			{
				axisHorChart.MaximumTicks = 4;
				axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
			}
			else if (range > TimeSpan.FromHours(3))
			{
				axisHorChart.MaximumTicks = 3;
				axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
			}
			else
			{
				axisHorChart.MaximumTicks = 3;
				axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
			}
		}

		private void graphAudit_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
		{
			// Uses the span currently visible after zooming, not the full data span, so the labels
			// match the zoomed view.
			var range = axisHorChart.ActualVisibleRange.Maximum - axisHorChart.ActualVisibleRange.Minimum;
			UpdateDateAxis(range);
		}
	}
}
