/*
 * Builds the time-history tab of the group control. It sorts each measurement's stored types into
 * selection categories, then loads the selected ones as graph series on a background worker.
 * ReloadTimeHistory hides the graph and starts a BackgroundWorker. Its DoWork adds time-history
 * and overall series and fills the shared fields extraRecalculationData, markers and prevMarkers.
 * The completion handler redraws on the UI thread and arms a timer that hides the selection panel.
 * LoadTimeHistorySeries reads per-measurement blocks through core, taking a broadband, octave or
 * third-octave path by the type's suffix. GetSerieTypesFromName chooses logarithmic or linear
 * handling the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using System.Drawing;
using SolvoZo.Betta;
using SolvoZo.Localisation;
using System.Timers;

namespace SolvoZo.Goldfish.Client.Group
{
	/// <summary>
	/// Interaction logic for GroupControl.xaml
	/// </summary>
	public partial class GroupControl : UserControl
	{
		/// <summary>
		/// Walks every measurement and puts each type name into one category list, skipping a
		/// DataType already present, so a type stored by several measurements is offered once. It
		/// also sets defaultAvailableTimeHistory, which is never cleared here. LAeq overwrites it
		/// when first added, LAF fills it only if it is still null, and otherwise it takes a
		/// measurement's first type. Example: types ["LAF","LAeq"] first set LAF, then LAeq
		/// replaces it.
		/// </summary>
		private void GetAvailableTimeHistoryByCategory(out List<TimeHistoryGraphDataType> leqTypes, out List<TimeHistoryGraphDataType> splTypes, out List<TimeHistoryGraphDataType> peakTypes, out List<TimeHistoryGraphDataType> movAvgTypes, out List<TimeHistoryGraphDataType> octaveTypes, out List<TimeHistoryGraphDataType> thirdTypes, out List<TimeHistoryGraphDataType> lnsTypes, out List<TimeHistoryGraphDataType> taktmaxTypes, out List<TimeHistoryGraphDataType> miscTypes)
		{
			leqTypes = new List<TimeHistoryGraphDataType>();
			splTypes = new List<TimeHistoryGraphDataType>();
			peakTypes = new List<TimeHistoryGraphDataType>();
			movAvgTypes = new List<TimeHistoryGraphDataType>();
			octaveTypes = new List<TimeHistoryGraphDataType>();
			thirdTypes = new List<TimeHistoryGraphDataType>();
			lnsTypes = new List<TimeHistoryGraphDataType>();
			taktmaxTypes = new List<TimeHistoryGraphDataType>();
			miscTypes = new List<TimeHistoryGraphDataType>();
			foreach (var m in measurements)
			{
				if (availableTimeHistory.ContainsKey(m))
				{
					foreach (var type in availableTimeHistory[m])
					{
						// The tests run in order, so "LAeqT1" (which does not end in "eq") falls
						// through to the moving-average branch and "LCPeak" to peak. Every
						// unmatched name becomes an SPL type.
						if (type.EndsWith("eq") || type.EndsWith("eqI") || type.StartsWith("Lavg") || type.StartsWith("TWA"))
						{
							if (!leqTypes.Exists(x => x.DataType == type))
							{
								leqTypes.Add(new TimeHistoryGraphDataType(type, true, true));
								if (type == "LAeq")
									defaultAvailableTimeHistory = type;
							}
						}
						else if (type.EndsWith("eqT1") || type.EndsWith("eqT2"))
						{
							if (!movAvgTypes.Exists(x => x.DataType == type))
							{
								var displayName = MovingAverageHelper.GetTypeName_Display(type, core.GetTimeHistoryParameters(m, type));

								movAvgTypes.Add(new TimeHistoryGraphDataType(type, displayName, true, true));
							}
						}
						else if (type.EndsWith("Peak"))
						{
							if (!peakTypes.Exists(x => x.DataType == type))
							{
								peakTypes.Add(new TimeHistoryGraphDataType(type, true, true));
							}
						}
						else if (!splTypes.Exists(x => x.DataType == type))
						{
							// The SPL display name gets a "Max" suffix, and DoWork turns that
							// suffix into a read of the DataType plus "Max" for the overall bar.
							// Example: "LAF" is shown as "LAFMax" and its overall reads "LAFMax".
							splTypes.Add(new TimeHistoryGraphDataType(type, type + "Max", true, true));
							if (defaultAvailableTimeHistory == null && type == "LAF")
								defaultAvailableTimeHistory = type;
						}
					}
					if (defaultAvailableTimeHistory == null && availableTimeHistory[m].Count > 0)
						defaultAvailableTimeHistory = availableTimeHistory[m][0];
				}

				if (availableOctaveTimeHistory.ContainsKey(m))
				{
					foreach (var type in availableOctaveTimeHistory[m])
					{
						// "thirdoctave" also contains "octave", so this test must come before the
						// octave one. The text after the first comma names the band set passed to
						// OctaveHelper.
						if (type.Contains("thirdoctave"))
						{
							// The presence of the "1KHz3" band marks the third-octave list as
							// filled, so only the first measurement's band set is expanded.
							if (!thirdTypes.Exists(x => x.DataType == "1KHz3"))
							{
								foreach (var band in OctaveHelper.GetThirdOctaveBands(type.Split(',')[1]))
								{
									thirdTypes.Add(new TimeHistoryGraphDataType(band.StorageName, band.FullName3, true, true));
								}
							}
						}
						else if (type.Contains("octave"))
						{
							// The octave list uses the same guard with "1KHz".
							if (!octaveTypes.Exists(x => x.DataType == "1KHz"))
							{
								foreach (var band in OctaveHelper.GetOctaveBands(type.Split(',')[1]))
								{
									octaveTypes.Add(new TimeHistoryGraphDataType(band.StorageName, band.FullName, true, true));
								}
							}
						}
					}
				}
				// Offers Ln1 to Ln14, each only where a measurement holds that value, using the
				// value's own Name for display.
				for (int i = 1; i <= 14; i++)
				{
					var acValue = m.GetValue("Ln" + i.ToString());
					if (acValue != null)
					{
						if (!lnsTypes.Exists(x => x.DataType == "Ln" + i.ToString()))
						{
							lnsTypes.Add(new TimeHistoryGraphDataType("Ln" + i.ToString(), acValue.Name, false, true));
						}
					}
				}
				// Applies only under the de-DE culture and only until the list is filled once. One
				// measurement holding LAFT3eq adds all four types, whether or not it holds the
				// other three.
				if (LocalisationHelper.GetCurrentCulture().Name == "de-DE" && taktmaxTypes.Count == 0)
				{
					if (m.GetValue("LAFT3eq") != null)
					{
						if (!taktmaxTypes.Exists(x => x.DataType == "LAFT3eq"))
						{
							taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT3eq", "LAFT3eq", false, true));
							taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT5eq", "LAFT5eq", false, true));
							taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT3eq", "LAIT3eq", false, true));
							taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT5eq", "LAIT5eq", false, true));
						}
					}
				}
				// LAE, when present, is the only entry of the misc category.
				AcousticValue avLae = m.GetValue("LAE");
				if (avLae != null)
				{
					if (!miscTypes.Exists(x => x.DataType == avLae.Name))
					{
						miscTypes.Add(new TimeHistoryGraphDataType(avLae.Name, avLae.Name, false, true));
					}
				}
			}
		}

		/// <summary>
		/// The graph is hidden while the worker runs and shown again only by a completion without
		/// error.
		/// </summary>
		private void ReloadTimeHistory()
		{
			Mouse.SetCursor(Cursors.Wait);
			ShowBusyAdorner(gridTimeHistory, gridTimeHistory);
			var bwLoadTimeHist = new BackgroundWorker();
			bwLoadTimeHist.DoWork += new DoWorkEventHandler(bwLoadTimeHist_DoWork);
			bwLoadTimeHist.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwLoadTimeHist_RunWorkerCompleted);
			bwLoadTimeHist.RunWorkerAsync();
			graphTimeHistories.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// BackgroundWorker raises this on the context that called RunWorkerAsync, here the UI
		/// thread. On error the cursor and adorner are reset, but the graph stays hidden and
		/// timeHistLoaded stays unchanged.
		/// </summary>
		private void bwLoadTimeHist_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (graphTimeHistories == null)
				return;
			if (e.Error != null)
			{
				Mouse.SetCursor(Cursors.Arrow);
				RemoveBusyAdorner(gridTimeHistory);
				return;
			}
			graphTimeHistories.Visibility = Visibility.Visible;
			graphTimeHistories.Draw();
			lstTimeHistorySelected.Items.Refresh();
			Mouse.SetCursor(Cursors.Arrow);
			RemoveBusyAdorner(gridTimeHistory);
			timeHistLoaded = true;
			// The totals under the list read the first measurement; a group emptied on another tab has none.
			if (measurements.Count > 0)
				ShowMarkersList();
			graphTimeHistories.SetupScrollBar(scrPan);
			CheckGraphApproximation();
			// Any earlier timer is stopped and disposed first, so at most one hide countdown is
			// pending. Posting at ApplicationIdle starts the countdown only after the draw has
			// been processed.
			Action doHideControlDelayed = new Action(() =>
			{
				if (hideTimeHistoryTimer != null)
				{
					hideTimeHistoryTimer.Stop();
					hideTimeHistoryTimer.Dispose();
				}
				hideTimeHistoryTimer = new Timer();
				hideTimeHistoryTimer.Elapsed += new ElapsedEventHandler(hideTimeHistoryTimer_Elapsed);
				// AutoReset is left at its default, so Elapsed repeats every 4000 ms unless the
				// timer is stopped.
				hideTimeHistoryTimer.Interval = 4000;
				hideTimeHistoryTimer.Start();
			});
			this.Dispatcher.BeginInvoke(doHideControlDelayed, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void hideTimeHistoryTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// System.Timers.Timer raises Elapsed on a thread-pool thread, so the hide is
			// marshalled onto the UI dispatcher.
			this.Dispatcher.Invoke(new Action(HideTimeHistorySelection));
		}

		/// <summary>
		/// For each selected type, adds a time-history series and an overall series only when the
		/// graph has none with that label, so existing series and their colours are kept. Markers
		/// returned by series loads collect in markersList.
		/// </summary>
		private void bwLoadTimeHist_DoWork(object sender, DoWorkEventArgs e)
		{
			List<Marker> markersList = new List<Marker>();
			foreach (var thType in timeHistorySelected)
			{
				//Check if timeHistory is in the graph and return it.
				var series = (TimeHistorySeries)graphTimeHistories.Series.SingleOrDefault(s => s is TimeHistorySeries && s.Label == thType.DisplayName);
				var overallSeries = (OverallSeries)graphTimeHistories.Series.SingleOrDefault(s => s is OverallSeries && s.Label == thType.DisplayName);

				if (series == null && thType.ShowTimeHistory)
				{
					TimeHistorySeries newSeries = LoadTimeHistorySeries(thType.DataType, thType.DisplayName, markersList);

					if (newSeries != null)
					{
						//Set the overlap to the overall shading
						System.Drawing.Color thisColour = overallSeries != null ? overallSeries.Colour : graphTimeHistories.GetNextPalletteColour();
						if (overallSeries != null)
						{
							foreach (TimeHistoryBlock thBlock in newSeries.Blocks)
							{
								// Stretches each overall bar to end where the time-history block
								// with the same start time ends, so the shading covers the loaded
								// data.
								var overallBlock = overallSeries.FindBlockByStartTime(thBlock.StartTime);
								if (overallBlock != null)
									overallBlock.ChangeEndTime(thBlock.EndTime);
							}
						}

						newSeries.ChangeColour(thisColour);
						thType.Colour = System.Windows.Media.Color.FromRgb(newSeries.Colour.R, newSeries.Colour.G, newSeries.Colour.B);
						graphTimeHistories.Series.Add(newSeries);
					}
				}

				if (overallSeries == null && thType.ShowOverall)
				{
					//Give the overal series the same colour as the timehistories
					System.Drawing.Color thisColour = series != null ? series.Colour : graphTimeHistories.GetNextPalletteColour();
					var newSeries = new OverallSeries(thType.DisplayName, GraphLineStyle.Bar, Graph.LineWidthOverall, thisColour);
					
					//Take the colour of the series for display in the list
					thType.Colour = System.Windows.Media.Color.FromRgb(newSeries.Colour.R, newSeries.Colour.G, newSeries.Colour.B);

					foreach (var m in measurements)
					{
						string dataType = thType.DataType;
						if (thType.DisplayName.EndsWith("Max"))
							dataType += "Max";

						// Uses the existing time-history block's end when one starts with the
						// measurement, otherwise the measurement's end time.
						DateTime endTime = m.EndTime;
						if (series != null)
						{
							var block = series.FindBlockByStartTime(m.StartTime);
							if (block != null)
								endTime = block.EndTime;
						}
						AcousticValue avOverall = m.GetValue(dataType);

						// Measurements that lack the value add no bar.
						if (avOverall != null)
						{
							newSeries.AddValue(m.StartTime, endTime, avOverall.ToSingle());
						}
					}
					
					graphTimeHistories.Series.Add(newSeries);
					// Ln overalls need their base time history to be recalculated. It is loaded
					// once per base type into the extraRecalculationData cache, which persists
					// across reloads.
					if (CalcHelper.IsLnType(newSeries.Label))
					{
						string baseDataType;
						CalcHelper.GetLnIndexAndType(newSeries.Label, out baseDataType);
						if (!extraRecalculationData.ContainsKey(baseDataType))
						{
							TimeHistorySeries recalcSeries = new TimeHistorySeries(baseDataType, GraphLineStyle.Line, Graph.LineWidthTimeHistory, thisColour, GraphApproximationType.none, GraphRecalculationType.none);
							foreach (GoldfishMeasurement m in measurements)
							{
								double interval = 1.0;
								var markersArray = new Marker[] { };
								var timeHistory = core.GetTimeHistory(m, baseDataType, out interval, markersArray);
								foreach (var timeHist in timeHistory)
								{
									recalcSeries.AddBlock(timeHist.Item1, interval, timeHist.Item2);
								}
							}
							extraRecalculationData.Add(baseDataType, recalcSeries);
						}
						graphTimeHistories.ExtraRecalculationData = extraRecalculationData;
					}
					else if (CalcHelper.IsTaktMaxType(newSeries.Label))
					{
						int time;
						// TaktMax overalls cache their underlying type's time history the same
						// way, keyed by the type returned from the label.
						string type = CalcHelper.GetTaktMaxTypeAndTime(newSeries.Label, out time);
						if (!extraRecalculationData.ContainsKey(type))
						{
							TimeHistorySeries recalcSeries = new TimeHistorySeries(type, GraphLineStyle.Line, Graph.LineWidthTimeHistory, thisColour, GraphApproximationType.none, GraphRecalculationType.none);
							foreach (GoldfishMeasurement m in measurements)
							{
								double interval = 1.0;
								var markersArray = new Marker[] { };
								var timeHistory = core.GetTimeHistory(m, type, out interval, markersArray);
								foreach (var timeHist in timeHistory)
								{
									recalcSeries.AddBlock(timeHist.Item1, interval, timeHist.Item2);
								}
							}
							extraRecalculationData.Add(type, recalcSeries);
						}
						graphTimeHistories.ExtraRecalculationData = extraRecalculationData;
					}
					else if (thType.DisplayName == "LAE")
					{
						// LAE recalculation needs LAeq. It reuses an LAeq series already on the
						// graph, otherwise it loads one without adding it to the graph.
						if (!extraRecalculationData.ContainsKey("LAeq"))
						{
							TimeHistorySeries leq = graphTimeHistories.Series.FirstOrDefault(x => x is TimeHistorySeries && x.Label == "LAeq") as TimeHistorySeries;
							if (leq == null)
								leq = LoadTimeHistorySeries("LAeq", "LAeq", markersList);
							extraRecalculationData.Add("LAeq", leq);
							graphTimeHistories.ExtraRecalculationData = extraRecalculationData;
						}
					}
				}
			}

			// Markers are read from core only while the field is null, so later reloads reuse the
			// first list.
			if (markers == null)
			{
				markers = new List<Marker>();
				foreach (GoldfishMeasurement m in measurements)
				{
					Marker[] mm = new Marker[] { };
					core.LoadMarkers(m, ref mm);
					foreach (Marker mt in mm)
					{
						markers.Add(mt);
					}
				}
			}

			// Merges the markers collected from series loads into the shared list before it is
			// handed to the graph.
			AddMarkersNoDuplicates(markers, markersList);
			graphTimeHistories.Markers = markers;
			// Snapshots each marker's ID and Exclude flag, index-aligned with markers.
			prevMarkers = new List<Marker>();
			for (int i = 0; i < markers.Count; i++)
			{
				prevMarkers.Add(new Marker());
				prevMarkers[i].ID = markers[i].ID;
				prevMarkers[i].Exclude = markers[i].Exclude;
			}
		}

		/// <summary>
		/// Creates the series in black. DoWork recolours the series it shows before adding them to
		/// the graph.
		/// </summary>
		private TimeHistorySeries LoadTimeHistorySeries(string dataType, string displayName, List<Marker> markersList)
		{
			GraphApproximationType approxType = GraphApproximationType.none;
			GraphRecalculationType recalcType = GraphRecalculationType.none;
			GetSerieTypesFromName(dataType, out approxType, out recalcType);
			Integrator integrator = null;
			// Lavg and TWA series take their integrator from the first measurement, so
			// measurements must not be empty here.
			if (dataType.StartsWith("Lavg") || dataType.StartsWith("TWA"))
				integrator = Integrator.GetIntegratorByTypeString(dataType, measurements[0].Integrators);

			TimeHistorySeries newSeries = new TimeHistorySeries(displayName, GraphLineStyle.Line, Graph.LineWidthTimeHistory, System.Drawing.Color.Black, approxType, recalcType, integrator);
			foreach (GoldfishMeasurement m in measurements)
			{
				double interval = 1.0;
				var markersArray = new Marker[] { };

				// "Hz3" does not end with "Hz", so the octave and third-octave branches never
				// overlap. The band index is found by matching dataType to a band's StorageName in
				// the measurement's band set.
				if (dataType.EndsWith("Hz"))
				{
					string octaveType;
					var series = core.GetOctaveTimeHistory(m, out interval, out octaveType);
					if (series != null)
					{
						var octaveBands = OctaveHelper.GetOctaveBands(octaveType);
						var bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == dataType, octaveBands);

						foreach (var currSeries in series)
						{
							IList<float> levels = OctaveTHHelper.ReadLevels(bandIndex, currSeries.Item2, octaveType);
							// Overload checking is skipped for stored octave types whose name
							// contains "NoOL".
							if (!octaveType.Contains("NoOL"))
								GoldfishCore.CheckOverload(ref levels, currSeries.Item1, interval);
							newSeries.AddBlock(currSeries.Item1, interval, levels);
						}
						markersList.AddRange(markersArray);
					}
				}
				else if (dataType.EndsWith("Hz3"))
				{
					string thirdOctaveType;
					var series = core.GetThirdOctaveTimeHistory(m, out interval, out thirdOctaveType);
					if (series != null)
					{
						var octaveBands = OctaveHelper.GetThirdOctaveBands(thirdOctaveType);
						var bandIndex = OctaveHelper.GetBandIndex(x => x.StorageName == dataType, octaveBands);

						foreach (var currSeries in series)
						{
							IList<float> levels = OctaveTHHelper.ReadLevels(bandIndex, currSeries.Item2, thirdOctaveType);
							if (!thirdOctaveType.Contains("NoOL"))
								GoldfishCore.CheckOverload(ref levels, currSeries.Item1, interval);
							newSeries.AddBlock(currSeries.Item1, interval, levels);
						}
						markersList.AddRange(markersArray);
					}
				}
				else
				{
					foreach (Tuple<DateTime, IList<float>> ts in core.GetTimeHistory(m, dataType, out interval, markersArray))
					{
						newSeries.AddBlock(ts.Item1, interval, ts.Item2);
					}
					markersList.AddRange(markersArray);
				}
			}

			return newSeries;
		}

		/// <summary>
		/// Octave, third-octave, names ending in "eq" and Lavg types get logarithmic approximation
		/// and recalculation, and everything else gets linear. Example: "LAeq" is logarithmic,
		/// while "TWA…", "LAeqI" and "LAeqT1" are linear because they neither end in "eq" nor start
		/// with Lavg.
		/// </summary>
		private static void GetSerieTypesFromName(string type, out GraphApproximationType approxType, out GraphRecalculationType recalcType)
		{
			approxType = GraphApproximationType.none;
			recalcType = GraphRecalculationType.none;
			if (type.EndsWith("Hz"))
			{
				approxType = GraphApproximationType.logarithmic;
				recalcType = GraphRecalculationType.logarithmic;
			}
			else if (type.EndsWith("Hz3"))
			{
				approxType = GraphApproximationType.logarithmic;
				recalcType = GraphRecalculationType.logarithmic;
			}
			else if (type.EndsWith("eq") || type.StartsWith("Lavg"))
			{
				approxType = GraphApproximationType.logarithmic;
				recalcType = GraphRecalculationType.logarithmic;
			}
			else
			{
				approxType = GraphApproximationType.linear;
				recalcType = GraphRecalculationType.linear;
			}
		}
	} 
}
