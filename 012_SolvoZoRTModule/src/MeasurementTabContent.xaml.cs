/*
 * Shows one reverberation measurement as a table, a time-history graph and T20/T30 graphs, and can
 * render the result as a PDF report. On the first Refresh a background worker loads the
 * third-octave, octave and broadband time histories into thirdData, ocataveData and leqData, keyed
 * by band name. Back on the UI thread GuessImpulseOrInterupt sets impulse and the
 * source/background windows, and PopulateDataLists turns each band into GraphData with source and
 * background levels and T20/T30 series. The settings dialog, side-panel checkboxes and context
 * menus then rebuild or re-show those results through the same shared fields.
 */
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.RTModule.Tiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using Telerik.Windows.Controls.ChartView;
using Telerik.Charting;
using System.Windows.Media;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using System.IO;
using SolvoZo.Betta.GUI.Helper;

namespace SolvoZo.RTModule
{
	/// <summary>
	/// Interaction logic for MeasurementTabContent.xaml
	/// </summary>
	public partial class MeasurementTabContent : TabContentControl
	{
		/// <summary>
		/// Both fields are given by the constructor and read later: module through AnalysisModule,
		/// dataManager when the background load fetches the histories.
		/// </summary>
		private IAnalysisModuleTab module;
		private DataManager dataManager;

		public GoldfishMeasurement measurement;
		public List<GraphData> data;
		public bool impulse;
		/// <summary>
		/// Source window length in seconds, counted from the start of the history;
		/// GuessImpulseOrInterupt overwrites it and UpdateFromSettingsChange caps it at the
		/// measurement length minus one second.
		/// </summary>
		public double sourceLength = 2;
		/// <summary>
		/// Start and length in seconds of the window averaged for the background level; both are
		/// recomputed from the history length when impulse or interrupt is detected.
		/// </summary>
		public double backgroundStart = 5;
		public double backgroundDuration = 2;
		public int sourcePoints = 1;
		/// <summary>
		/// Level tolerance used when walking forward from the peak of an interrupted-source history
		/// to find where the source stops.
		/// </summary>
		private int wobbleDropOnInteruptedDetection = 1;
		/// <summary>
		/// For interrupted-source histories, picks whether the sample rate or 0 is passed as the
		/// last argument to the T20/T30 helpers.
		/// </summary>
		public bool lineofBestFit = true;

		/// <summary>
		/// Samples per second of each history group, filled by the background load; RawData hands
		/// the rate of the matching group to every calculation.
		/// </summary>
		double thirdSampleRate;
		double leqSampleRate;
		double ocataveSampleRate;
		private string columnSeperator = ",";
		/// <summary>
		/// Each tuple holds a band or broadband name and its level per sample; the band suffix
		/// ("Hz3", "Hz", or neither) decides which list a name is looked up in.
		/// </summary>
		List<Tuple<string, float[]>> thirdData;
		List<Tuple<string, float[]>> ocataveData;
		List<Tuple<string, float[]>> leqData;
		/// <summary>
		/// Names whose T curves are shown; kept in step by UpdateGraphs so a rebuild after a
		/// settings change can show the same curves again.
		/// </summary>
		public List<string> dataTypesSelected;
		List<SolidColorBrush> colours;
		private BusyAdorner busyAdorner;
		/// <summary>
		/// loaded stops Refresh from loading twice, and reportClicked stops a second report from
		/// starting while one is still being made.
		/// </summary>
		bool loaded = false;
		bool reportClicked = false;

		public MeasurementTabContent(IAnalysisModuleTab module, DataManager dataManager, GoldfishMeasurement measurement) : base()
		{
			this.module = module;
			this.dataManager = dataManager;
			this.measurement = measurement;

			this.InitializeComponent();
			// Picks a column separator that differs from the culture's decimal separator, so ","
			// becomes ";" in cultures that write decimals with a comma.
			if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == columnSeperator)
			{
				columnSeperator = ";";
			}


			tiTable.Header = RTModule.Language.Table;
			tiGraph.Header = RTModule.Language.Graph;
			tiT20.Header = RTModule.Language.T20;
			tiT30.Header = RTModule.Language.T30;

			Report.Content = RTModule.Language.Report;

			btnSettings.ToolTip = RTModule.Language.Settings;
			imgConfigure.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("advanced")));
		}

		public override IAnalysisModuleTab AnalysisModule
		{
			get { return this.module; }
		}

		public override void Refresh()
		{
			// The whole load runs once; later calls do nothing after the first load has finished.
			if (!loaded)
			{
				this.graph.Setup(GraphType.TimeHistory);
				this.T20Graph.Setup(GraphType.T20);
				this.T30Graph.Setup(GraphType.T30);

				dataTypesSelected = new List<string>();
				Invalid.Text = "";
				BackgroundWorker backgroundWorker = new BackgroundWorker();
				backgroundWorker.DoWork += (object sender, DoWorkEventArgs e) => 
				{
					string[] thirdDataStrings;
					List<Tuple<string, float[]>> data = new List<Tuple<string, float[]>>();
					// The returned values are indexed first by sample and then by band, so each
					// band's column is gathered into its own time series.
					IList<IList<float>> values = dataManager.GetThirdOctaveTimeHistory(measurement, out thirdDataStrings, out thirdSampleRate, true);

					
					for (int i = 0; i < thirdDataStrings.Count(); i++)
					{
						List<float> d = new List<float>();
						// Bands with no samples are skipped, so thirdData holds only non-empty
						// series.
						for (int j = 0; j < values.Count(); j++)
						{
							d.Add(values[j][i]);
						}

						if (d.Count > 0)
						{
							data.Add(new Tuple<string, float[]>(thirdDataStrings[i], d.ToArray()));
						}
					}

					thirdData = data;

					data = new List<Tuple<string, float[]>>();
					values = dataManager.GetOctaveTimeHistory(measurement, out thirdDataStrings, out ocataveSampleRate);

		
					for (int i = 0; i < thirdDataStrings.Count(); i++)
					{
						List<float> d = new List<float>();
						for (int j = 0; j < values.Count(); j++)
						{
							d.Add(values[j][i]);
						}
						if (d.Count > 0)
						{
							data.Add(new Tuple<string, float[]>(thirdDataStrings[i], d.ToArray()));
						}
					}

					ocataveData = data;

					data = new List<Tuple<string, float[]>>();
					// Only detail entries whose key ends in "eq" or "Max" are read as broadband
					// histories.
					foreach (KeyValuePair<string, AcousticValue> t in measurement.Detail)
					{
						if (t.Key.EndsWith("eq") || t.Key.EndsWith("Max"))
						{
							double rate = 1;

							if (dataManager.GetTimeHistory(measurement, t.Key, out rate).ToList().Count > 0)
							{
								data.Add(new Tuple<string, float[]>(t.Key, dataManager.GetTimeHistory(measurement, t.Key, out rate).ToArray()));
							}
							// leqSampleRate takes the last rate that differs from 1 among the
							// histories read.
							if (rate != 1)
							{
								leqSampleRate = rate;
							}
						}
					}

					leqData = data;


					// The analysis and control updates touch WPF elements, so they run on the UI
					// thread and the worker waits for them to finish.
					Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => 
					{
						GuessImpulseOrInterupt();
						PopulateDataLists();
						NewTables.Setup(this.data);

						loaded = true;

						// Invalid.Text is set by the analysis when the data cannot be used; only
						// an empty message shows the valid marker and the report button.
						if (Invalid.Text == "")
						{
							Valid.Visibility = Visibility.Visible;
							Report.Visibility = Visibility.Visible;
						}

						btnSettings.Visibility = Visibility.Visible;
					}));
				};
				

				backgroundWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
				{
					// An exception from the load is shown with the invalid-measurement text, and
					// the busy overlay is removed either way.
					if (e.Error != null)
					{
						Invalid.Text = RTModule.Language.InvalidMeasurement + Environment.NewLine + e.Error.Message;
					}
					RemoveBusyAdorner((TabControl)((TabItem)Parent).Parent);
				};

				// This cast chain needs the control to sit in a TabItem inside a TabControl whose
				// parent is a Grid; the overlay is drawn in the Grid's adorner layer over the tab
				// control.
				ShowBusyAdorner((TabControl)((TabItem)Parent).Parent, (Grid)((TabControl)((TabItem)Parent).Parent).Parent);
				backgroundWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Keeps the adorner in busyAdorner so RemoveBusyAdorner can take it out; without an
		/// adorner layer nothing is shown, but the field is still set.
		/// </summary>
		private void ShowBusyAdorner(UIElement adornedElement, System.Windows.Media.Visual parent)
		{
			busyAdorner = new BusyAdorner(adornedElement);
			busyAdorner.Margin = new Thickness(0, 0, 0, 0);
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);

			if (layer != null)
			{
				layer.Add(busyAdorner);
			}
		}

		private void RemoveBusyAdorner(System.Windows.Media.Visual parent)
		{
			if (busyAdorner != null)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);

				if (layer != null)
				{
					layer.Remove(busyAdorner);
				}

				busyAdorner = null;
			}
		}

		/// <summary>
		/// Accepts a band only if its history swings 35 from the first sample: upward for impulse
		/// data, downward for interrupted data. Example: first sample 40 and minimum 3 passes the
		/// interrupted test because 3 &lt;= 5.
		/// </summary>
		private bool ValidCheck(string dataType)
		{
			IList<float> values = new float[] { };
			// Names are routed by suffix without regard to case: "hz3" means third-octave, then
			// "hz" means octave, anything else broadband.
			if (dataType.ToLower().EndsWith("hz3"))
			{
				values = thirdData.FirstOrDefault(data => data.Item1 == dataType)?.Item2;
			}
			else if (dataType.ToLower().EndsWith("hz"))
			{
				values = ocataveData.FirstOrDefault(data => data.Item1 == dataType)?.Item2;
			}
			else
			{
				values = leqData.FirstOrDefault(data => data.Item1 == dataType)?.Item2;
			}

			// A name not found in its list, or with an empty series, is rejected.
			if (values == null || values.Count == 0)
			{
				return false;
			}

			if (impulse)
			{
				return values.Max() >= (values[0] + 35);
			}
			return (values.Min() <= (values[0] - 35));
		}

		/// <summary>
		/// Tries one reference band at a time, starting with 1 kHz and then from the lowest band
		/// up. A rise of 35 above the first sample sets impulse; otherwise a fall of 35 counts as
		/// interrupted; if neither occurs it retries with the next index. Whichever test is met,
		/// the source and background windows are then set from that band.
		/// </summary>
		private void GuessImpulseOrInterupt(int index = 0)
		{
			string[] ar;
			float[] values = new float[] { };
			if (thirdData != null && thirdData.Count > 0)
			{
				ar = new string[] {"1 kHz3", "16 Hz3", "20 Hz3", "25 Hz3", "31.5 Hz3", "40 Hz3", "50 Hz3",
				"63 Hz3", "80 Hz3", "100 Hz3", "125 Hz3", "160 Hz3", "200 Hz3", "250 Hz3",
				"315 Hz3", "400 Hz3", "500 Hz3", "630 Hz3", "800 Hz3", "1.25 kHz3", "1.6 kHz3",
				"2 kHz3", "2.5 kHz3", "3.15 kHz3", "4 kHz3", "5 kHz3", "6.3 kHz3", "8 kHz3",
				"10 kHz3", "12.5 kHz3", "16 kHz3", "20 kHz3" };
				
				// Recursion stops, leaving the windows unchanged, once index reaches the last
				// entry of the table, so that entry itself is never tested.
				if (ar.Count() == index + 1)
				{
					return;
				}

				// If the reference band is missing, values stays empty and neither test can pass,
				// so the search moves on to the next name.
				foreach (Tuple<string, float[]> data in thirdData)
				{
					if (data.Item1 == ar[index])
					{
						values = data.Item2;
					}
				}
			}
			else if (ocataveData != null && ocataveData.Count > 0)
			{
				ar = new string[] { "1 kHz", "16 Hz", "31.5 Hz", "63 Hz", "125 Hz", "250 Hz",
								"500 Hz", "2 kHz", "4 kHz", "8 kHz", "16 kHz" };

				if (ar.Count() == index + 1)
				{
					return;
				}

				foreach (Tuple<string, float[]> data in ocataveData)
				{
					if (data.Item1 == ar[index])
					{
						values = data.Item2;
					}
				}
			}
			else
			{
				Invalid.Text = RTModule.Language.InvalidDataMeasNoHaveOctOrThird;
				Valid.Visibility = Visibility.Hidden;
				Report.Visibility = Visibility.Hidden;
				return;
			}

			for (int i = 0; i < values.Count(); i++)
			{
				if (values[i] >= (values[0] + 35))
				{
					impulse = true;
					break;
				}
			}

			if (!impulse)
			{
				bool interupt = false;
				for (int i = 0; i < values.Count(); i++)
				{
					if (values[i] <= (values[0] - 35))
					{
						interupt = true;
						break;
					}
				}

				if (!interupt)
				{
					GuessImpulseOrInterupt(index + 1);
					return;
				}
			}

			CalculateSourceAndBackgroundPionts(ar[index]);
		}

		/// <summary>
		/// Sets sourceLength from the reference band and places the background window 2 seconds
		/// long, ending 1 second before the last sample.
		/// </summary>
		private void CalculateSourceAndBackgroundPionts(string dataType)
		{
			double thSampleRate = 1;
			IList<float> values = new List<float>();
			RawData(out values, out thSampleRate, dataType);


			if (impulse)
			{
				// For impulse data the source ends two samples before the peak. Example: peak at
				// index 12 at 10 samples/s gives sourceLength 1.0 s.
				int maxIndex = values.IndexOf(values.Max());

				sourceLength = (float)((maxIndex - 2) / thSampleRate);
			}
			else
			{
				int maxIndex = values.IndexOf(values.Max());
				float last = 0;
				// Moves maxIndex forward to each sample that is not lower than the previous sample
				// and lies within the tolerance of the current maxIndex level, so the source end
				// follows a plateau that keeps rising or staying level.
				for (int i = maxIndex + 1; i < values.Count; i++)
				{
					if (values[i] >= last && values[i] >= (values[maxIndex] - wobbleDropOnInteruptedDetection))
					{
						maxIndex = i;
					}
					last = values[i];
				}

				sourceLength = (float)(maxIndex / thSampleRate);
			}

			backgroundDuration = 2;
			// Example: 101 samples at 10 samples/s span 10 s, so backgroundStart = 10 - 3 = 7 s
			// and the window covers 7 s to 9 s.
			backgroundStart = ((values.Count() - 1) / thSampleRate) - (backgroundDuration + 1);
		}

		/// <summary>
		/// For impulse data the source level is the highest sample, floored at 0; for interrupted
		/// data it is the energy mean of the first sourceLength seconds, turned back into dB.
		/// </summary>
		private float CalculateSourceAverage(string dataType)
		{
			double thSampleRate;
			IList<float> values;
			RawData(out values, out thSampleRate, dataType);

			if (impulse)
			{
				float v = 0;
				foreach (float s in values)
				{
					if (s > v)
					{
						v = s;
					}
				}

				return v;
			}
			List<float> d = new List<float>();
			// Example: 10 samples/s with sourceLength 2 averages samples 0 to 19; a window longer
			// than the series would index past its end.
			for (int i = 0; i < thSampleRate * sourceLength; i++)
			{
				d.Add(ReverberationHelper.dB2Energy(values[i]));
			}

			return ReverberationHelper.Energy2dB(d.Sum() / d.Count());
		}

		/// <summary>
		/// Averages energy over the background window, converts it to dB and skips indexes past the
		/// end of the series. Example: 10 samples/s, start 5 s, length 2 s covers indexes 50 to 69.
		/// </summary>
		private float CalculateBackgroundAverage(string dataType)
		{
			double thSampleRate;
			IList<float> values;
			RawData(out values, out thSampleRate, dataType);


			List<float> d = new List<float>();
			for (int i = (int)(thSampleRate * backgroundStart); i < (int)(thSampleRate * (backgroundStart + backgroundDuration)); i++)
			{
				if (i < values.Count)
				{
					d.Add(ReverberationHelper.dB2Energy(values[i]));
				}
			}

			return ReverberationHelper.Energy2dB(d.Sum() / d.Count());
		}

		/// <summary>
		/// Rebuilds data and the side panel: keeps bands that pass ValidCheck, colours them,
		/// computes source and background, and keeps only bands whose source is at least 35 above
		/// the background and that yield a T20 series.
		/// </summary>
		private void PopulateDataLists()
		{
			Tuple<List<GraphData>, List<GraphData>, List<GraphData>> availableData = ReverberationHelper.GetAvailableTimeHistoryByCategory(thirdData, ocataveData, leqData);

			List<GraphData> thirdDataList = new List<GraphData>();
			List<GraphData> ocataveDataList = new List<GraphData>();
			List<GraphData> leqDataList = new List<GraphData>();

			foreach (GraphData item in availableData.Item1)
			{
				if (ValidCheck(item.Name))
				{
					thirdDataList.Add(item);
				}
			}

			foreach (GraphData item in availableData.Item2)
			{
				if (ValidCheck(item.Name))
				{
					ocataveDataList.Add(item);
				}
			}

			foreach (GraphData item in availableData.Item3)
			{
				if (ValidCheck(item.Name))
				{
					leqDataList.Add(item);
				}
			}

			// If no band passes, the measurement is marked invalid with a message for the detected
			// type and data is not rebuilt.
			if ((leqDataList.Count() + ocataveDataList.Count() + thirdDataList.Count()) == 0)
			{
				Valid.Visibility = Visibility.Hidden;
				Report.Visibility = Visibility.Hidden;
				if (impulse)
				{
					Invalid.Text = RTModule.Language.InvalidDataMeasNotimpluse;
				}
				else
				{
					Invalid.Text = RTModule.Language.InvalidDataMeasNotInter;
				}

				return;
			}

			// A palette with one colour per accepted band is built, and colours are handed out in
			// a single run over broadband, then octave, then third-octave, so no two bands share a
			// colour.
			FillPalete(leqDataList.Count() + ocataveDataList.Count() + thirdDataList.Count());

			int colourindex = 0;
			foreach (GraphData item in leqDataList)
			{
				item.Colour = GetNextColour(colourindex);
				colourindex++;
			}
			foreach (GraphData item in ocataveDataList)
			{
				item.Colour = GetNextColour(colourindex);
				colourindex++;
			}
			foreach (GraphData item in thirdDataList)
			{
				item.Colour = GetNextColour(colourindex);
				colourindex++;
			}

			data = new List<GraphData>();

			foreach (GraphData item in thirdDataList)
			{
				AssignGraphDatasBackgroundAndSource(item);

				if (((item.Source - 35) >= item.Background))
				{
					CalculateThAndTValue(item);

					if (item.T20 != null)
					{
						data.Add(item);
						if (item.ShowT)
						{ 
							UpdateGraphs(item); 
						}
					}
				}
			}

			// Drops from the panel list the bands whose source is not above the background by more
			// than 35, or that have no T20 series.
			thirdDataList.RemoveAll(d => (((d.Source - 35) <= d.Background) || d.T20 == null));

			foreach (GraphData item in ocataveDataList)
			{
				AssignGraphDatasBackgroundAndSource(item);

				if (((item.Source - 35) >= item.Background))
				{
					CalculateThAndTValue(item);

					if (item.T20 != null)
					{
						data.Add(item);
						if (item.ShowT) 
						{ 
							UpdateGraphs(item);
						}
					}
				}
			}
			ocataveDataList.RemoveAll(d => (((d.Source - 35) <= d.Background) || d.T20 == null));


			foreach (GraphData item in leqDataList)
			{
				AssignGraphDatasBackgroundAndSource(item);

				if (((item.Source - 35) >= item.Background))
				{
					CalculateThAndTValue(item);

					if (item.T20 != null)
					{
						data.Add(item);
						if (item.ShowT) 
						{ 
							UpdateGraphs(item);
						}
					}
				}
			}
			leqDataList.RemoveAll(d => (((d.Source - 35) <= d.Background) || d.T20 == null));

			FillPanel(leqDataList, ocataveDataList, thirdDataList);

			UpdateUncertity();
		}

		/// <summary>
		/// ShowT is switched on again for names left in dataTypesSelected, so a rebuild shows the
		/// curves that were visible before.
		/// </summary>
		private void AssignGraphDatasBackgroundAndSource(GraphData gd)
		{
			gd.Source = CalculateSourceAverage(gd.Name);
			gd.Background = CalculateBackgroundAverage(gd.Name);
			if (dataTypesSelected.Contains(gd.Name)) { gd.ShowT = true; }
		}

		/// <summary>
		/// Loads the plotted decay series, computes T20 and T30 series and their lengths in
		/// seconds, then redraws the source and background marker lines.
		/// </summary>
		private void CalculateThAndTValue(GraphData i)
		{
			double thSampleRate;
			IList<float> values;
			i.Th = LoadSeries(i.Name, out thSampleRate, i.Colour, out values);

			i.Source = CalculateSourceAverage(i.Name);
			i.Background = CalculateBackgroundAverage(i.Name);

			// Impulse data is used from sample 0; interrupted data starts at the sample where the
			// source window ends, for example index 20 at 10 samples/s with a 2 s source.
			if (impulse)
			{
				i.T20 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT20Data(values.ToArray(), 0, 0));
				i.T30 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT30Data(values.ToArray(), 0, 0));

			}
			else
			{
				if (lineofBestFit)
				{
					i.T20 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT20Data(values.ToArray(), (int)(thSampleRate * sourceLength), (int)thSampleRate));
					i.T30 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT30Data(values.ToArray(), (int)(thSampleRate * sourceLength), (int)thSampleRate));
				}
				else
				{
					i.T20 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT20Data(values.ToArray(), (int)(thSampleRate * sourceLength), 0));
					i.T30 = AddTData(thSampleRate, i.Colour, ReverberationHelper.GetT30Data(values.ToArray(), (int)(thSampleRate * sourceLength), 0));
				}
			}

			if (i.T20 != null)
			{
				// T20Total is the span of the fitted series in seconds, (points - 1) / rate; times
				// 3 gives T6020Total, while T30Total is multiplied by 2.
				i.T20Total = (float)((((ScatterPointSeries)i.T20).DataPoints.Count - 1) / thSampleRate);
				i.T6020Total = i.T20Total * 3;
				i.T20Reliable = ReverberationHelper.ReliableCheck(i.Name, (i.T20Total.Value * 3), impulse);
			}
			if (i.T30 != null)
			{
				i.T30Total = (float)((((ScatterPointSeries)i.T30).DataPoints.Count - 1) / thSampleRate);
				i.T6030Total = i.T30Total * 2;
				i.T30Reliable = ReverberationHelper.ReliableCheck(i.Name, (i.T30Total.Value * 2), impulse);
			}

			AddSourceAndBackgroundLines(values, thSampleRate);
		}

		/// <summary>
		/// Recomputes both uncertainties for every band in data from its centre frequency, its T
		/// totals and the current sourcePoints, so it must run after data is rebuilt or
		/// sourcePoints changes.
		/// </summary>
		public void UpdateUncertity()
		{
			foreach (GraphData i in data)
			{
				float freq = ReverberationHelper.BandMiddleValue(i.Name);
				i.T20Uncertanty = ReverberationHelper.UncertantyT20(impulse, freq, 1, sourcePoints, 1, i.T20Total);
				i.T30Uncertanty = ReverberationHelper.UncertantyT30(impulse, freq, 1, sourcePoints, 1, i.T30Total);
			}
		}

		/// <summary>
		/// Finds a named series and its group's sample rate; on duplicate names the last match
		/// wins, and a missing name gives an empty array with the group's rate.
		/// </summary>
		private void RawData(out IList<float> values, out double thSampleRate, string dataType)
		{
			values = new float[] { };
			if (dataType.ToLower().EndsWith("hz3"))
			{
				thSampleRate = thirdSampleRate;

				foreach (Tuple<string, float[]> data in thirdData)
				{
					if (data.Item1 == dataType)
					{
						values = data.Item2;
					}
				}
			}
			else if (dataType.ToLower().EndsWith("hz"))
			{
				foreach (Tuple<string, float[]> data in ocataveData)
				{
					if (data.Item1 == dataType)
					{
						values = data.Item2;
					}
				}
				thSampleRate = ocataveSampleRate;

			}
			else
			{
				thSampleRate = leqSampleRate;
				foreach (Tuple<string, float[]> data in leqData)
				{
					if (data.Item1 == dataType)
					{
						values = data.Item2;
					}
				}
			}
		}

		/// <summary>
		/// Copies ShowT from the given item to the entry of the same name in data, keeps
		/// dataTypesSelected in step, and pushes that entry to all three graphs; a null item does
		/// nothing.
		/// </summary>
		private void UpdateGraphs(GraphData item)
		{
			if (item != null)
			{
				foreach (GraphData gd in data)
				{
					if (gd.Name == item.Name)
					{
						gd.ShowT = item.ShowT;
						if (gd.ShowT)
						{
							if (!dataTypesSelected.Contains(gd.Name))
							{
								dataTypesSelected.Add(gd.Name);
							}
						}
						else
						{
							if (dataTypesSelected.Contains(gd.Name))
							{
								dataTypesSelected.Remove(gd.Name);
							}
						}
						graph.UpdateSeries(gd);
						T20Graph.UpdateSeries(gd);
						T30Graph.UpdateSeries(gd);
					}
				}
			}
		}

		private void ClearGraphs()
		{
			graph.Clear();
			T20Graph.Clear();
			T30Graph.Clear();
		}

		/// <summary>
		/// Sends each of the three marker values, source end, background start and background end,
		/// to the graph as 120 points, refilling the same two lists for each call; an empty series
		/// draws none.
		/// </summary>
		private void AddSourceAndBackgroundLines(IList<float> values, double sampleRate)
		{
			if (values.Count() == 0) { return; }

			int lineTicks = 120;
			IList<float> height = new List<float>();
			IList<float> xValues = new List<float>();

			for (int i = 0; i < lineTicks; i++)
			{
				height.Add((float)sourceLength);
				xValues.Add(i);
			}

			graph.UpdateSourceLine(height, xValues);

			height.Clear();
			xValues.Clear();

			for (int i = 0; i < lineTicks; i++)
			{
				height.Add((float)backgroundStart);
				xValues.Add(i);
			}

			graph.UpdateBackgroundStartLine(height, xValues);

			height.Clear();
			xValues.Clear();

			for (int i = 0; i < lineTicks; i++)
			{
				height.Add((float)(backgroundStart + backgroundDuration));
				xValues.Add(i);
			}

			graph.UpdateBackgroundEndLine(height, xValues);
		}

		/// <summary>
		/// Turns per-sample values into a chart series with x in seconds, i / rate; a null input
		/// gives null, which is how a failed T20/T30 fit is recognised.
		/// </summary>
		private ScatterLineSeries AddTData(double thSampleRate, SolidColorBrush col, IList<float> values)
		{
			if (values == null)
			{ 
				return null; 
			}

			ScatterLineSeries newSeries = new ScatterLineSeries();
			newSeries.Stroke = col;
			newSeries.StrokeThickness = 1;

			for (int i = 0; i < values.Count(); i++)
			{
				ScatterDataPoint newDataPoint = new ScatterDataPoint();
				newDataPoint.XValue = (1 / thSampleRate) * i;
				newDataPoint.YValue = values[i];
				newSeries.DataPoints.Add(newDataPoint);
			}

			return newSeries;
		}

		private ScatterLineSeries LoadSeries(string dataType, out double thSampleRate, SolidColorBrush col, out IList<float> values)
		{
			RawData(out values, out thSampleRate, dataType);

			// Impulse data is integrated before plotting and fitting; interrupted data is used as
			// recorded.
			if (impulse)
			{
				values = ReverberationHelper.IntegerationOfTheImpulseResponce(values.ToArray()).ToList();
			}

			return AddTData(thSampleRate, col, values);
		}

		/// <summary>
		/// The panel lists third-octave, octave and broadband groups in that order, and empty
		/// groups get no expander.
		/// </summary>
		private void FillPanel(List<GraphData> leqTypes, List<GraphData> octaveTypes, List<GraphData> thirdTypes)
		{
			pnlTypesList.Children.Clear();

			if (thirdTypes.Count > 0)
			{
				Expander thirdExpander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
				pnlTypesList.Children.Add(thirdExpander);
			}
			if (octaveTypes.Count > 0)
			{
				Expander ocataveExpander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
				pnlTypesList.Children.Add(ocataveExpander);
			}
			if (leqTypes.Count > 0)
			{
				Expander leqExpander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
				pnlTypesList.Children.Add(leqExpander);
			}
		}

		private Expander CreateSidePanelExpander(string label, List<GraphData> types)
		{
			// Sorts the given list in place, so the list bound to the ItemsControl keeps this
			// order.
			types.Sort((x, y) => SortHelper.CompareValues(x.Name, y.Name));

			ItemsControl list = new ItemsControl();
			list.ItemTemplate = (DataTemplate)Resources["THEditItemTemplate"];
			list.ItemsSource = types;

			Expander ret = new Expander()
			{
				Header = label,
				IsExpanded = true,
				Margin = new Thickness(5),
				Content = list
			};

			ContextMenu menu = new ContextMenu();

			MenuItem selectAll = new MenuItem();
			// Each expander gets its own select/deselect menu; the handlers find the expander
			// again through the menu's placement target.
			selectAll.Header = String.Format(RTModule.Language.SelectAll_Values, label);
			selectAll.Click += select_Click;
			menu.Items.Add(selectAll);

			selectAll = new MenuItem();
			selectAll.Header = String.Format(RTModule.Language.DeselectAll_Values, label);
			selectAll.Click += deselect_Click;
			menu.Items.Add(selectAll);

			ret.ContextMenu = menu;
			return ret;
		}


		/// <summary>
		/// Clears the invalid state, limits the source window to the measurement length minus one
		/// second, and rebuilds graphs, lists and table with the current settings.
		/// </summary>
		public void UpdateFromSettingsChange()
		{
			Valid.Visibility = Visibility.Visible;
			Report.Visibility = Visibility.Visible;
			Invalid.Text = "";
			if (sourceLength > (measurement.Duration.TotalSeconds - 1))
			{
				sourceLength = measurement.Duration.TotalSeconds - 1;
			}
			this.ClearGraphs();
			this.PopulateDataLists();
			this.NewTables.Setup(data);
		}

		private void Report_Click(object sender, RoutedEventArgs e)
		{
			// A new report waits until the previous worker has finished and clears reportClicked.
			if (!reportClicked)
			{
				reportClicked = true;
				T20Graph.Visibility = Visibility.Visible;

				BackgroundWorker backgroundWorker = new BackgroundWorker();
				backgroundWorker.DoWork += (object sender2, DoWorkEventArgs e2) =>
				{
					string filePath = "";
					if (!impulse)
					{
						// The report data object is built on the UI thread because it reads this
						// control and the report graph; the PDF is then rendered on the worker.
						Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
						{
							InterruptedReverberationReportData report = new InterruptedReverberationReportData(this, this.reportGraph.graph);
						}));
						// The PDF name adds a suffix to a fresh temp file name, and the file is
						// then opened with the system's default handler.
						filePath = Path.GetTempFileName() + "Interupt.pdf";

						InteruptReport document = new InteruptReport();
						ReportProcessor reportProcessor = new ReportProcessor();
						RenderingResult result = reportProcessor.RenderReport("PDF", new InstanceReportSource { ReportDocument = document }, new System.Collections.Hashtable());

						using (var fs = new FileStream(filePath, FileMode.Create))
						{
							fs.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
						}

						System.Diagnostics.Process.Start(filePath);
					}
					else
					{
						Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
						{
							ImpulseReverberationReportData report = new ImpulseReverberationReportData(this, this.reportGraph.graph);
						}));
						filePath = Path.GetTempFileName() + "Impulse.pdf";

						ImpulseReport document = new ImpulseReport();
						ReportProcessor reportProcessor = new ReportProcessor();
						RenderingResult result = reportProcessor.RenderReport("PDF", new InstanceReportSource { ReportDocument = document }, new System.Collections.Hashtable());

						using (var fs = new FileStream(filePath, FileMode.Create))
						{
							fs.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
						}

						System.Diagnostics.Process.Start(filePath);
					}
				};

				backgroundWorker.RunWorkerCompleted += (object sender2, RunWorkerCompletedEventArgs e2) =>
				{
					Mouse.SetCursor(Cursors.Arrow);
					RemoveBusyAdorner((TabControl)((TabItem)Parent).Parent);
					reportClicked = false;
				};

				Mouse.SetCursor(Cursors.Wait);
				ShowBusyAdorner((TabControl)((TabItem)Parent).Parent, (Grid)((TabControl)((TabItem)Parent).Parent).Parent);
				backgroundWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Hides the T curves of the group whose expander raised the menu, then rebuilds the side
		/// panel from data so the checkboxes show the change.
		/// </summary>
		private void deselect_Click(object sender, RoutedEventArgs e)
		{
			Expander expander = (Expander)((System.Windows.Controls.Primitives.Popup)((ContextMenu)((MenuItem)sender).Parent).Parent).PlacementTarget;

			// The header is matched against the third-octave label first, so a header containing
			// both labels counts as third-octave.
			if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.ThirdOctave.ToUpper()))
			{
				foreach (GraphData d in data)
				{
					// Names ending in "3" are taken as third-octave, ending in "z" as octave, and
					// all others as broadband; this is a narrower rule than the "hz3"/"hz" suffix
					// test in RawData.
					if (d.Name.EndsWith("3")) 
					{
						d.ShowT = false;
						UpdateGraphs(d);
					}
				}
			}
			else if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.Octave.ToUpper()))
			{
				foreach (GraphData d in data)
				{
					if (d.Name.EndsWith("z"))
					{
						d.ShowT = false;
						UpdateGraphs(d);
					}
				}
			}
			else
			{
				foreach (GraphData d in data)
				{
					if (!d.Name.EndsWith("z") && !d.Name.EndsWith("3"))
					{
						d.ShowT = false;
						UpdateGraphs(d);
					}
				}
			}

			//update lists

			List<GraphData> leqTypes = new List<GraphData>();
			List<GraphData> octaveTypes = new List<GraphData>();
			List<GraphData> thirdTypes = new List<GraphData>();

			foreach (GraphData item in data)
			{
				if (item.Name.EndsWith("3"))
				{
					thirdTypes.Add(item);
				}
				else if (item.Name.EndsWith("z"))
				{
					octaveTypes.Add(item);
				}
				else
				{
					leqTypes.Add(item);
				}
			}

			pnlTypesList.Children.Clear();

			if (thirdTypes.Count > 0)
			{
				Expander thirdExpander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
				pnlTypesList.Children.Add(thirdExpander);
			}
			if (octaveTypes.Count > 0)
			{
				Expander ocataveExpander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
				pnlTypesList.Children.Add(ocataveExpander);
			}
			if (leqTypes.Count > 0)
			{
				Expander leqExpander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
				pnlTypesList.Children.Add(leqExpander);
			}
		}

		/// <summary>
		/// Does the same as deselect_Click but shows the curves of the chosen group.
		/// </summary>
		private void select_Click(object sender, RoutedEventArgs e)
		{
			Expander expander = (Expander)((System.Windows.Controls.Primitives.Popup)((ContextMenu)((MenuItem)sender).Parent).Parent).PlacementTarget;

			if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.ThirdOctave.ToUpper()))
			{
				foreach (GraphData d in data)
				{
					if (d.Name.EndsWith("3"))
					{ 
						d.ShowT = true;
						UpdateGraphs(d);
					}
				}
			}
			else if (expander.Header.ToString().ToUpper().Contains(RTModule.Language.Octave.ToUpper()))
			{
				foreach (GraphData d in data)
				{
					if (d.Name.EndsWith("z"))
					{
						d.ShowT = true;
						UpdateGraphs(d);
					}
				}
			}
			else
			{
				foreach (GraphData d in data)
				{
					if (!d.Name.EndsWith("z") && !d.Name.EndsWith("3"))
					{
						d.ShowT = true;
						UpdateGraphs(d);
					}
				}
			}

			//update lists

			List<GraphData> leqTypes = new List<GraphData>();
			List<GraphData> octaveTypes = new List<GraphData>();
			List<GraphData> thirdTypes = new List<GraphData>();

			foreach (GraphData item in data)
			{
				if (item.Name.EndsWith("3"))
				{
					thirdTypes.Add(item);
				}
				else if (item.Name.EndsWith("z"))
				{
					octaveTypes.Add(item);
				}
				else
				{
					leqTypes.Add(item);
				}
			}

			pnlTypesList.Children.Clear();

			if (thirdTypes.Count > 0)
			{
				Expander thirdExpander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
				pnlTypesList.Children.Add(thirdExpander);
			}
			if (octaveTypes.Count > 0)
			{
				Expander ocataveExpander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
				pnlTypesList.Children.Add(ocataveExpander);
			}
			if (leqTypes.Count > 0)
			{
				Expander leqExpander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
				pnlTypesList.Children.Add(leqExpander);
			}
		}

		/// <summary>
		/// Reacts only to checkboxes from the item template; their DataContext is the band, and a
		/// non-GraphData context becomes null, which UpdateGraphs ignores.
		/// </summary>
		private void SidePanel_CheckedUnchecked(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is System.Windows.Controls.CheckBox)
			{
				GraphData data = ((FrameworkElement)e.OriginalSource).DataContext as GraphData;

				UpdateGraphs(data);
			}
		}

		/// <summary>
		/// Shows the T curves of every band in data and rebuilds the side panel.
		/// </summary>
		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			foreach (GraphData d in data)
			{
				d.ShowT = true;
				UpdateGraphs(d);
			}

			//update lists

			List<GraphData> leqTypes = new List<GraphData>();
			List<GraphData> octaveTypes = new List<GraphData>();
			List<GraphData> thirdTypes = new List<GraphData>();

			foreach (GraphData item in data)
			{
				if (item.Name.EndsWith("3"))
				{
					thirdTypes.Add(item);
				}
				else if (item.Name.EndsWith("z"))
				{
					octaveTypes.Add(item);
				}
				else
				{
					leqTypes.Add(item);
				}
			}

			pnlTypesList.Children.Clear();

			if (thirdTypes.Count > 0)
			{
				Expander thirdExpander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
				pnlTypesList.Children.Add(thirdExpander);
			}
			if (octaveTypes.Count > 0)
			{
				Expander ocataveExpander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
				pnlTypesList.Children.Add(ocataveExpander);
			}
			if (leqTypes.Count > 0)
			{
				Expander leqExpander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
				pnlTypesList.Children.Add(leqExpander);
			}
		}

		/// <summary>
		/// Hides the T curves of every band in data and rebuilds the side panel.
		/// </summary>
		private void MenuItem_Click_1(object sender, RoutedEventArgs e)
		{
			foreach (GraphData d in data)
			{
				d.ShowT = false;
				UpdateGraphs(d);
			}

			//update lists

			List<GraphData> leqTypes = new List<GraphData>();
			List<GraphData> octaveTypes = new List<GraphData>();
			List<GraphData> thirdTypes = new List<GraphData>();

			foreach (GraphData item in data)
			{
				if(item.Name.EndsWith("3"))
				{
					thirdTypes.Add(item);
				}
				else if(item.Name.EndsWith("z"))
				{
					octaveTypes.Add(item);
				}
				else
				{
					leqTypes.Add(item);
				}
			}

			pnlTypesList.Children.Clear();

			if (thirdTypes.Count > 0)
			{
				Expander thirdExpander = CreateSidePanelExpander(RTModule.Language.ThirdOctave, thirdTypes);
				pnlTypesList.Children.Add(thirdExpander);
			}
			if (octaveTypes.Count > 0)
			{
				Expander ocataveExpander = CreateSidePanelExpander(RTModule.Language.Octave, octaveTypes);
				pnlTypesList.Children.Add(ocataveExpander);
			}
			if (leqTypes.Count > 0)
			{
				Expander leqExpander = CreateSidePanelExpander(RTModule.Language.Broadband, leqTypes);
				pnlTypesList.Children.Add(leqExpander);
			}
		}

		private void FillPalete(int values)
		{
			colours = new List<SolidColorBrush>();
			for (int i = 0; i < values; i++)
			{
				colours.Add(new SolidColorBrush(Rainbow(values, i)));
			}
		}

		/// <summary>
		/// Steps the hue evenly round the colour wheel and returns the inverted colour. Example: 4
		/// steps, step 1 gives h = 0.25, sector 1, f = 0.5, so (r, g, b) = (0.5, 1, 0), which
		/// inverts to RGB (127, 0, 255).
		/// </summary>
		public Color Rainbow(int numOfSteps, int step)
		{
			double r = 0;
			double g = 0;
			double b = 0;
			double h = (double)step / numOfSteps;
			int i = (int)(h * 6);
			double f = h * 6 - i;
			double q = 1 - f;

			switch (i % 6)
			{
				case 0:
					r = 1;
					g = f;
					b = 0;
					break;
				case 1:
					r = q;
					g = 1;
					b = 0;
					break;
				case 2:
					r = 0;
					g = 1;
					b = f;
					break;
				case 3:
					r = 0;
					g = q;
					b = 1;
					break;
				case 4:
					r = f;
					g = 0;
					b = 1;
					break;
				case 5:
					r = 1;
					g = 0;
					b = q;
					break;
			}

			return Color.FromRgb((byte)(255 - r * 255), (byte)(255 - g * 255), (byte)(255 - b * 255));
		}

		/// <summary>
		/// An index past the palette falls back to the first colour.
		/// </summary>
		private SolidColorBrush GetNextColour(int nextColourIndex = 0)
		{
			if (colours.Count <= nextColourIndex)
			{
				nextColourIndex = 0;
			}
			return colours[nextColourIndex];
		}

		private void Settings_Click(object sender, RoutedEventArgs e)
		{
			// Opens the settings dialog modally with this control as its argument.
			MeasurementSettings dlg = new MeasurementSettings(this);
			dlg.ShowDialog();
		}
	}
}
