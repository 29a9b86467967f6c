/*
 * Drives the time-history graph's series picker, the detail table, the comparison columns and the
 * exposure list of a group view. Ticking or unticking a type in the picker updates the shared
 * timeHistorySelected list, removes the matching graph series and redraws once timeHistLoaded is
 * set. The detail table is built in two steps: lstDetail_Loaded starts a BackgroundWorker whose
 * DoWork fills the columns and detailData fields, and RunWorkerCompleted, raised back on the UI
 * thread, turns them into grid columns bound by index. Exposure items are kept sorted and chained
 * to their neighbours on every addition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using static SolvoZo.Betta.Data.SummaryViewInfo.Panel;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.GUILibrary;
using SolvoZo.Localisation;
using Telerik.Windows.Controls;
using Language = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Goldfish.Client.Group
{
	/// <summary>
	/// Interaction logic for GroupControl.xaml
	/// </summary>
	public partial class GroupControl : UserControl
	{
		/// <summary>
		/// Reconciles both flags of the toggled type in turn, so one checkbox event can drop either
		/// series. A type stays in timeHistorySelected while ShowTimeHistory or ShowOverall is set,
		/// and leaves it only when both are clear.
		/// </summary>
		private void pnlTHEditList_CheckedUnchecked(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is CheckBox)
			{
				// The checkbox's DataContext is the item bound through THEditItemTemplate; any
				// other data context makes the handler do nothing.
				var dt = (e.OriginalSource as CheckBox).DataContext as TimeHistoryGraphDataType;
			
				if (dt != null)
				{
					if (dt.ShowTimeHistory)
					{
						if (!timeHistorySelected.Contains(dt))
						{
							timeHistorySelected.Add(dt);
						}
					}
					else
					{
						if (timeHistorySelected.Contains(dt))
						{
							// With time history unticked but overall still ticked, the type stays
							// listed and only its TimeHistorySeries is taken off the graph.
							if (!dt.ShowTimeHistory && !dt.ShowOverall)
							{
								timeHistorySelected.Remove(dt);
							}

							// SingleOrDefault expects at most one TimeHistorySeries with this
							// label; when it finds none, the loop below searches again.
							var series = graphTimeHistories.Series.SingleOrDefault(s => s is TimeHistorySeries && s.Label == dt.DisplayName);
							if (series == null)
							{
								// Sometimes duplicate names are created which causes problems, so
								// match by position in list
								for (int i = 0; i < graphTimeHistories.Series.Count; i++)
								{
									// The fallback matches on label alone, whatever the series
									// type, and takes the first hit in series order.
									if (graphTimeHistories.Series[i].Label == dt.DisplayName)
									{
										series = graphTimeHistories.Series[i];
										break;
									}
								}
							}
							if (series != null)
							{
								graphTimeHistories.Series.Remove(series);
							}
						}
					}

					if (dt.ShowOverall)
					{
						if (!timeHistorySelected.Contains(dt))
						{
							timeHistorySelected.Add(dt);
						}
					}
					else
					{
						if (timeHistorySelected.Contains(dt))
						{
							if (!dt.ShowTimeHistory && !dt.ShowOverall)
							{
								timeHistorySelected.Remove(dt);
							}

							// Overall series are looked up by type and label only, with no
							// positional fallback.
							var series = graphTimeHistories.Series.SingleOrDefault(s => s is OverallSeries && s.Label == dt.DisplayName);
							if (series != null)
							{
								graphTimeHistories.Series.Remove(series);
							}
						}
					}

					// List<T> raises no change notifications, so after sorting by DataType the
					// list is reassigned and refreshed for the ListBox to show the new contents.
					timeHistorySelected.Sort((x, y) => SortHelper.CompareValues(x.DataType, y.DataType));
					lstTimeHistorySelected.ItemsSource = timeHistorySelected;
					lstTimeHistorySelected.Items.Refresh();

					// Once the last series has been removed, Clear resets the graph rather than
					// leaving an empty plot with stale state.
					if (graphTimeHistories.Series.Count == 0)
					{
						// Reset the graph
						graphTimeHistories.Clear();
					}

					// Redraw
					if (timeHistLoaded)
					{
						// Before the first load there is nothing to redraw; the same
						// timeHistLoaded flag also guards the pan and zoom handlers.
						ReloadTimeHistory();
					}

					// A change cancels any pending hideTimeHistoryTimer, tearing it down the same
					// way HideTimeHistorySelection does.
					if (hideTimeHistoryTimer != null)
					{
						hideTimeHistoryTimer.Stop();
						hideTimeHistoryTimer.Dispose();
						hideTimeHistoryTimer = null;
					}
				}
			}
		}

		/// <summary>
		/// Sorts the caller's list in place by DataType, then wraps a checkbox ItemsControl in an
		/// expander that starts open.
		/// </summary>
		private RadExpander CreateTimeHistoryTypeSelector(string label, List<TimeHistoryGraphDataType> types)
		{
			types.Sort((x, y) => SortHelper.CompareValues(x.DataType, y.DataType));

			ItemsControl ic = new ItemsControl 
			{ 
				ItemTemplate = (DataTemplate)Resources["THEditItemTemplate"], 
				ItemsSource = types,
				Background = System.Windows.Media.Brushes.White,
				Margin = new Thickness(-5, 5, -5, 0),
				Padding = new Thickness(10, 0, 5, 10)
			};

			return new RadExpander()
			{
				Header = label,
				IsExpanded = true,
				Margin = new Thickness(5, 0, 5, 5),
				Content = ic,
			};
		}

		private void bdrTHSelected_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			ShowTimeHistorySelection();
		}

		private void bdrTHEdit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			HideTimeHistorySelection();
		}

		private void graphMainTimeHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			HideTimeHistorySelection();
		}

		/// <summary>
		/// Slides the edit border open from 0 to MaxWidth over 0.4 s. A width above zero means it
		/// is open or already opening, so a second click does not restart it.
		/// </summary>
		private void ShowTimeHistorySelection()
		{
			if (bdrTHEdit.Width > 0)
				return;

			Storyboard storyboard = new Storyboard();

			DoubleAnimation daTHChanges = new DoubleAnimation(
				0,
				bdrTHEdit.MaxWidth,
				new Duration(TimeSpan.FromSeconds(0.4)));
			storyboard.Children.Add(daTHChanges);
			Storyboard.SetTargetProperty(daTHChanges, new PropertyPath(FrameworkElement.WidthProperty));

			// The default HoldEnd fill keeps the animated width, and reading Width returns that
			// animated value, which is what the checks here and in HideTimeHistorySelection rely
			// on.
			storyboard.Begin(bdrTHEdit);
		}

		/// <summary>
		/// Closes the edit border unless the click was flagged by pnlTHEditList_MouseLeftButtonUp.
		/// That flag suppresses only one hide, because it is cleared at the end either way.
		/// </summary>
		private void HideTimeHistorySelection()
		{
			if (hideTimeHistoryTimer != null)
			{
				hideTimeHistoryTimer.Stop();
				hideTimeHistoryTimer.Dispose();
				hideTimeHistoryTimer = null;
			}

			if (!inThCheckboxListSection)
			{
				int checkedCount = 0;
				foreach (TimeHistoryGraphDataType dt in timeHistorySelected)
				{
					if (dt.ShowTimeHistory || dt.ShowOverall)
					{
						checkedCount++;
					}
				}

				// Keeps the panel open while no selected type has either flag set.
				if (checkedCount == 0)
					return;

				// Hides only from fully open; during the opening animation the width is still
				// below MaxWidth, so the click is ignored.
				if (bdrTHEdit.Width < bdrTHEdit.MaxWidth)
					return;

				Storyboard storyboard = new Storyboard();

				// Closing runs over 0.8 s, twice as long as opening.
				DoubleAnimation daTHChanges = new DoubleAnimation(
					bdrTHEdit.MaxWidth,
					0,
					new Duration(TimeSpan.FromSeconds(0.8)));
				storyboard.Children.Add(daTHChanges);
				Storyboard.SetTargetProperty(daTHChanges, new PropertyPath(FrameworkElement.WidthProperty));

				storyboard.Begin(bdrTHEdit);
			}

			inThCheckboxListSection = false;
		}

		/// <summary>
		/// Treats a marker as a duplicate when its type, start and end all match an existing one.
		/// Because markersList grows during the loop, duplicates inside markers itself are also
		/// dropped.
		/// </summary>
		private void AddMarkersNoDuplicates(List<Marker> markersList, IEnumerable<Marker> markers)
		{
			foreach (Marker marker in markers)
			{
				if (!markersList.Exists(m => marker.MarkerType == m.MarkerType
					&& marker.Start == m.Start && marker.End == m.End))
				{
					markersList.Add(marker);
				}
			}
		}

		private void scrPan_Scroll(object sender, ScrollEventArgs e)
		{
			if (!timeHistLoaded)
				return;

			// The scrollbar value is fed straight into Pan; SetupScrollBar keeps the two in step
			// whenever zoom or pan changes.
			graphTimeHistories.Pan = scrPan.Value;
		}

		private void graph_ZoomPanChanged(object sender, EventArgs e)
		{
			if (!timeHistLoaded)
				return;

			// After each zoom or pan the scrollbar range is re-derived and the approximation
			// markers are re-checked, because the view may now be drawn approximately.
			graphTimeHistories.SetupScrollBar(scrPan);
			CheckGraphApproximation();
		}

		/// <summary>
		/// While the graph approximates, only types that have time history are marked approximate;
		/// otherwise every selected type is cleared. Items.Refresh re-renders the list so the
		/// change shows, and the tooltip is set or removed to match.
		/// </summary>
		private void CheckGraphApproximation()
		{
			if (graphTimeHistories.IsApproximating)
			{
				foreach (TimeHistoryGraphDataType dt in timeHistorySelected)
				{
					if (dt.HasTimeHistory)
					{
						dt.IsApproximate = true;
					}
				}

				lstTimeHistorySelected.Items.Refresh();
				lstTimeHistorySelected.ToolTip = SolvoZo.Goldfish.Languages.Language.ApproxTimeHistoryTooltip2;
			}
			else
			{
				foreach (TimeHistoryGraphDataType dt in timeHistorySelected)
				{
					dt.IsApproximate = false;
				}

				lstTimeHistorySelected.Items.Refresh();
				lstTimeHistorySelected.ToolTip = null;
			}
		}

		private void graph_GotoClicked(object sender, EventArgs e)
		{
			var view = sender as GraphUI;
			// Only a GraphUI sender is handled; the graph is centred only when the dialog returns
			// true, not on false or null.
			if (view != null)
			{
				// Show an input box for the time then goto that time
				var ib = new InputBox();
				ib.InputMode = InputBox.Mode.Time;
				var show = ib.ShowDialog(SolvoZo.Squid.Languages.Language.GotoTime, SolvoZo.Squid.Languages.Language.GotoTime);
				if (show.HasValue && show.Value)
				{
					view.Centre(ib.Time);
				}
			}
		}

		private void pnlTHEditList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			inThCheckboxListSection = true;
		}

		/// <summary>
		/// Offers export of the first six categories, with the window preset to the visible range
		/// and limited to the full data range. Each series is reloaded through
		/// LoadTimeHistorySeries; the markers it collects are discarded.
		/// </summary>
		private void graph_ExportClicked(object sender, EventArgs e)
		{
			List<TimeHistoryGraphDataType> wTypes, whTypes, polyTypes, frTypes, octTypes, oldOctTypes;
			List<TimeHistoryGraphDataType> lacTypes, oldlacTypes, ifftTypes;
			GetAvailableTimeHistoryByCategory(out wTypes, out whTypes, out polyTypes, out frTypes,
				out octTypes, out oldOctTypes, out lacTypes, out oldlacTypes, out ifftTypes);

			var export = new AdvancedExport(wTypes, whTypes, polyTypes, frTypes, octTypes, oldOctTypes);
			export.ExportDataTypes = null;
			export.StartTime = graphTimeHistories.ViewStartTime;
			export.EndTime = graphTimeHistories.ViewEndTime;
			export.SetMinMaxTimes(graphTimeHistories.DataStartTime, graphTimeHistories.DataEndTime);
			var show = export.ShowDialog();
			if (show.HasValue && show.Value)
			{
				var progress = new THExportProgress(graphTimeHistories, export, (path, name) =>
				{
					var markers = new List<Marker>();
					return LoadTimeHistorySeries(path, name, markers);
				});

				progress.ShowDialog();
			}
		}

		/// <summary>
		/// Loaded can fire again when the control is re-shown, so the handler unsubscribes itself
		/// and the table is built only once. The grid stays hidden until RunWorkerCompleted fills
		/// it.
		/// </summary>
		private void lstDetail_Loaded(object sender, RoutedEventArgs e)
		{
			Mouse.SetCursor(Cursors.Wait);
			ShowBusyAdorner(gridDetail, gridDetail);

			// Do the work on a background thread so the queue comes through and is not blocked
			var bw = new BackgroundWorker();
			bw.DoWork += bwDetail_DoWork;
			bw.RunWorkerCompleted += bwDetail_RunWorkerCompleted;
			bw.RunWorkerAsync();

			lstDetail.Visibility = Visibility.Hidden;
			lstDetail.Loaded -= lstDetail_Loaded;
		}

		/// <summary>
		/// Columns bind to "[i]" of each object[] row, so column i must be the same index DoWork
		/// wrote into. Both come from the one columns list, which keeps them in step. Groups are
		/// added once each, in order of first appearance.
		/// </summary>
		private void bwDetail_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (lstDetail == null)
				return;

			lstDetail.Columns.Clear();
			lstDetail.ColumnGroups.Clear();

			for (int i = 0; i < columns.Count; i++)
			{
				var col = new GridViewDataColumn();
				col.Header = columns[i].Item2;
				col.ColumnGroupName = columns[i].Item3;
				col.IsReadOnly = true;
				col.DataMemberBinding = new Binding("[" + i.ToString() + "]");
				lstDetail.Columns.Add(col);
			}

			var groups = new List<string>();
			foreach (var col in columns)
			{
				if (!groups.Contains(col.Item3))
					groups.Add(col.Item3);
			}

			foreach (var group in groups)
			{
				lstDetail.ColumnGroups.Add(new GridViewColumnGroup() { Name = group, Header = group });
			}

			lstDetail.ItemsSource = detailData;
			lstDetail.Visibility = Visibility.Visible;
			Mouse.SetCursor(Cursors.Arrow);
			RemoveBusyAdorner(gridDetail);
		}

		/// <summary>
		/// Runs off the UI thread and only writes the columns and detailData fields, which the
		/// completion handler reads. Because columns are sorted by key, every cell position is
		/// looked up by key rather than assumed.
		/// </summary>
		private void bwDetail_DoWork(object sender, DoWorkEventArgs e)
		{
			detailData = new List<object[]>();
			columns = CreateDetailColumns(measurements);

			foreach (GoldfishMeasurement meas in measurements)
			{
				var row = new object[columns.Count];
				row[columns.FindIndex(t => t.Item1 == "Instrument")] = meas.Instrument;
				row[columns.FindIndex(t => t.Item1 == "Name")] = meas.Name;
				row[columns.FindIndex(t => t.Item1 == "Date")] = meas.StartTime.ToShortDateString();
				row[columns.FindIndex(t => t.Item1 == "Time")] = meas.StartTime.ToShortTimeString();
				row[columns.FindIndex(t => t.Item1 == "Duration")] = meas.TotalDuration.ToString();
				// The IntegrationDuration column exists only when some measurement has a non-zero
				// integration duration, so FindIndex below always finds it here.
				if (meas.IntegrationDuration != TimeSpan.Zero)
				{
					var sub = meas.TotalDuration.Subtract(meas.IntegrationDuration);
					// The pause-free duration is shown only when it differs by at least one
					// second. For example, total 01:00:00 and integration 00:59:30 differ by 30 s
					// and are shown; a 0.5 s difference leaves the cell empty.
					if (Math.Abs(sub.TotalSeconds) >= 1)
					{
						row[columns.FindIndex(t => t.Item1 == "IntegrationDuration")] = meas.IntegrationDuration.ToString();
					}
				}

				string yesNo = SolvoZo.Goldfish.Languages.Language.No;
				if (meas.Overload)
				{
					yesNo = SolvoZo.Goldfish.Languages.Language.Yes;
				}

				row[columns.FindIndex(t => t.Item1 == "Overload")] = yesNo;

				// These filters must match CreateDetailColumns. A value whose converted name has
				// no column is dropped silently by the index check below.
				foreach (AcousticValue val in meas.Detail.Values)
				{
					if (val.Name == "LAFT3eq" || val.Name == "LAFT5eq"
						|| val.Name == "LAIT3eq" || val.Name == "LAIT5eq")
					{
						if (LocalisationHelper.GetCurrentCulture().Name != "de-DE")
						{
							// Skip THR for non-German clients
							continue;
						}
					}
					if (val.Name == "LEPd")
					{
						if (LocalisationHelper.GetCurrentCulture().Name != "en-GB")
						{
							// Skip LEPd THR for non-British clients
							continue;
						}
					}

					if (val.Name == "Temperature")
						continue;

					string category;
					bool skipped;
					var newVal = GoldfishMeasurement.GetDetailCategoryAndConvertValue(val, out category, out skipped, meas.Integrators);
					if (skipped)
						continue;

					// Columns are keyed by the converted name, and the cell shows the converted
					// value through ShowValue.
					int index = columns.FindIndex(c => c.Item1 == newVal.Name);
					if (index >= 0)
					{
						row[index] = ShowValue(newVal);
					}
				}

				if (meas.Position != null)
				{
					// Position columns are created whenever any measurement has a position, so
					// both lookups succeed for this one.
					row[columns.FindIndex(t => t.Item1 == "Latitude")] = meas.Position.LatitudeDegMinSec;
					row[columns.FindIndex(t => t.Item1 == "Longitude")] = meas.Position.LongitudeDegMinSec;
				}

				detailData.Add(row);
			}
		}

		/// <summary>
		/// Builds (key, header, group) triples: fixed general columns, then one column per distinct
		/// converted value name in order of first appearance, then latitude and longitude if any
		/// measurement has a position. The final sort by key decides the display order, so
		/// insertion order does not.
		/// </summary>
		private static List<Tuple<string, string, string>> CreateDetailColumns(IList<GoldfishMeasurement> measurements)
		{
			var columns = new List<Tuple<string, string, string>>();

			bool hasPos = false;
			columns.Add(new Tuple<string, string, string>("Instrument", SolvoZo.Squid.Languages.Language.Instrument, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("Name", SolvoZo.Squid.Languages.Language.Measurement, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("Date", SolvoZo.Squid.Languages.Language.Date, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("Time", SolvoZo.Squid.Languages.Language.Time, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("Duration", SolvoZo.Squid.Languages.Language.Duration, SolvoZo.Squid.Languages.Language.General));
			if (measurements.Any(m => m.IntegrationDuration != TimeSpan.Zero))
			{
				columns.Add(new Tuple<string, string, string>("IntegrationDuration", SolvoZo.Goldfish.Languages.Language.DurationExcludingPause, SolvoZo.Squid.Languages.Language.General));
			}
			columns.Add(new Tuple<string, string, string>("Overload", SolvoZo.Squid.Languages.Language.Overload, SolvoZo.Squid.Languages.Language.General));

			foreach (GoldfishMeasurement meas in measurements)
			{
				foreach (AcousticValue val in meas.Detail.Values)
				{
					if (val.Name == "LAFT3eq" || val.Name == "LAFT5eq"
						|| val.Name == "LAIT3eq" || val.Name == "LAIT5eq")
					{
						if (LocalisationHelper.GetCurrentCulture().Name != "de-DE")
						{
							// Skip THR for non-German clients
							continue;
						}
					}
					if (val.Name == "LEPd")
					{
						if (LocalisationHelper.GetCurrentCulture().Name != "en-GB")
						{
							// Skip LEPd THR for non-British clients
							continue;
						}
					}

					if (val.Name == "Temperature")
						continue;
					
					string category;
					bool skipped;
					var newVal = GoldfishMeasurement.GetDetailCategoryAndConvertValue(val, out category, out skipped, meas.Integrators);
					if (skipped)
						continue;
					
					if (!columns.Exists(c => c.Item1 == newVal.Name))
					{
						string name = StringManager.GetString(newVal.Name);
						// The header is the localised name plus a units suffix; "Time" units are
						// shown as seconds, and empty units add no suffix.
						if (newVal.Units != "")
						{
							if (newVal.Units == "Time")
							{
								name += " (s)";
							}
							else
							{
								name += " (" + newVal.Units + ")";
							}
						}
						columns.Add(new Tuple<string, string, string>(newVal.Name, name, category));
					}
				}

				if (meas.Position != null)
					hasPos = true;
			}

			if (hasPos)
			{
				// Position data for maps
				columns.Add(new Tuple<string, string, string>("Latitude", SolvoZo.Squid.Languages.Language.Latitude, SolvoZo.Goldfish.Languages.Language.Position));
				columns.Add(new Tuple<string, string, string>("Longitude", SolvoZo.Squid.Languages.Language.Longitude, SolvoZo.Goldfish.Languages.Language.Position));
			}

			columns.Sort((x, y) => SortHelper.CompareValues(x.Item1, y.Item1));
			return columns;
		}

		/// <summary>
		/// Like CreateDetailColumns, but the value names come either from each measurement's own
		/// values or from the summary table. A third position column is added for the distance
		/// between the two compared measurements.
		/// </summary>
		private List<Tuple<string, string, string>> CreateComparisonColumns(IList<GoldfishMeasurement> measurements,
			bool showAllValues, GroupSummaryViewInfo summary)
		{
			var columns = new List<Tuple<string, string, string>>();

			bool hasPos = false;
			// Keyed as ShowCompareMeasurement and ShowCompareTwoResult fill the rows; "params" is the
			// row heading the values, whose difference cell ShowCompareTwoResult clears.
			columns.Add(new Tuple<string, string, string>("compoDate", SolvoZo.Squid.Languages.Language.Date, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("compoTime", SolvoZo.Squid.Languages.Language.Time, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("compoDuration", SolvoZo.Squid.Languages.Language.Duration, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("overload", SolvoZo.Squid.Languages.Language.Overload, SolvoZo.Squid.Languages.Language.General));
			columns.Add(new Tuple<string, string, string>("params", SolvoZo.Goldfish.Languages.Language.MeasurementValues, SolvoZo.Squid.Languages.Language.General));

			var integrators = GetAllIntegrators();
			// Parse summary into list of values for easy comparision
			var summaryVals = new List<string>();
			if (!showAllValues)
			{
				foreach (OptionalDataType opt in summary.Table)
				{
					// Options with a culture condition that fails for the current culture are
					// dropped; those with no condition are always kept.
					if (!String.IsNullOrEmpty(opt.CultureCondition)
						&& !opt.CheckCultureCondition())
						continue;

					// These primaries expand into one tag per integrator that is not an Leq
					// integrator. For example, two such integrators turn "Dose" into two tags:
					// "Dose" followed by each integrator's AppendTypeString.
					if (opt.Primary == "Lavg" || opt.Primary == "Dose" || opt.Primary == "EstDose" || opt.Primary == "TWA")
					{
						foreach (Integrator integ in integrators)
						{
							if (integ.IsLeqIntegrator)
								continue;

							string tag = opt.Primary + integ.AppendTypeString;
							summaryVals.Add(tag);
						}
					}
					else
					{
						summaryVals.Add(opt.Primary);
					}
				}
			}

			foreach (GoldfishMeasurement meas in measurements)
			{
				IEnumerable<string> vals;
				if (showAllValues)
				{
					vals = meas.Detail.Values.Select(d => d.Name);
				}
				else
				{
					vals = summaryVals;
				}

				foreach (string name in vals)
				{
					if (name == "Temperature")
						continue;

					// Summary tags the measurement does not carry return null and get no column.
					var val = meas.GetValue(name);
					if (val == null)
						continue;

					string category;
					bool skipped;
					var newVal = GoldfishMeasurement.GetDetailCategoryAndConvertValue(val, out category, out skipped, meas.Integrators);
					if (skipped)
						continue;

					if (!columns.Exists(c => c.Item1 == newVal.Name))
					{
						string name2 = StringManager.GetString(newVal.Name);
						if (newVal.Units != "")
						{
							if (newVal.Units == "Time")
							{
								name2 += " (s)";
							}
							else
							{
								name2 += " (" + newVal.Units + ")";
							}

						}
						columns.Add(new Tuple<string, string, string>(newVal.Name, name2, category));
					}
				}

				if (meas.Position != null)
					hasPos = true;
			}

			if (hasPos)
			{
				// Position data for maps; the distance of the two compared (ShowCompareTwoResult)
				columns.Add(new Tuple<string, string, string>("positionLat", SolvoZo.Squid.Languages.Language.Latitude, SolvoZo.Goldfish.Languages.Language.Position));
				columns.Add(new Tuple<string, string, string>("positionLng", SolvoZo.Squid.Languages.Language.Longitude, SolvoZo.Goldfish.Languages.Language.Position));
				columns.Add(new Tuple<string, string, string>("positionMeter", SolvoZo.Goldfish.Languages.Language.Position + " (m)", SolvoZo.Goldfish.Languages.Language.Position));
			}

			columns.Sort((x, y) => SortHelper.CompareValues(x.Item1, y.Item1));
			return columns;
		}

		/// <summary>
		/// Formats float, double and decimal values, and strings that parse as float in
		/// Converter.INTERNAL_CULTURE, through core.ShowDecimalPlaces. Other values, integers
		/// included, are returned unchanged, and a FormatException during conversion also falls
		/// back to the raw value.
		/// </summary>
		internal object ShowValue(AcousticValue aVal)
		{
			try
			{
				float val;
				if (aVal.Value is float || aVal.Value is double
					|| aVal.Value is decimal || (aVal.Value is String
						&& float.TryParse((String)aVal.Value,
						NumberStyles.Float, Converter.INTERNAL_CULTURE, out val)))
				{
					return core.ShowDecimalPlaces(ValueHelper.ToSingle(aVal));
				}
				else
				{
					return aVal.Value;
				}
			}
			catch (FormatException)
			{
				return aVal.Value;
			}
		}

		#region Events

		/// <summary>
		/// Takes the adorner off gridMain's layer and clears the field, so a second call does
		/// nothing.
		/// </summary>
		private void RemoveAdorner()
		{
			if (adorner != null)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(gridMain);
				layer.Remove(adorner);
				adorner = null;
			}
		}

		#endregion

		#region Exposure


		/// <summary>
		/// Adds a measurement bounded to 0..exposurePeriod, marked daily when the first exposure
		/// type is selected. Sorts the list and rebuilds the whole Previous/Next chain, so every
		/// item is linked in sorted order.
		/// </summary>
		private void ExposureAdd(GoldfishMeasurement meas)
		{
			var lmi1 = new ExposureMeasurementItem(meas);
			lmi1.Minimum = 0;
			lmi1.Maximum = exposurePeriod;
			lmi1.Daily = cmbExpoType.SelectedIndex == 0;
			lmi1.PropertyChanged += lmi1_PropertyChanged;
			exposureList.Add(lmi1);
			exposureList.Sort();

			// Chain the exposures
			ExposureMeasurementItem last = null;
			foreach (ExposureMeasurementItem mi in exposureList)
			{
				mi.Previous = last;
				mi.Next = null;
				if (last != null)
				{
					last.Next = mi;
				}
				last = mi;
			}

			lstExposure.ItemsSource = exposureList;
			lstExposure.Rebind();

			foreach (ExposureMeasurementItem mi in exposureList)
			{
				// Init runs only after the chain is rebuilt and the grid rebound, so each item can
				// see its current neighbours.
				mi.Init();
				mi.UseAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
			}

			// Test for compatible integrators
			IList<Integrator> intes = null;
			// Integrators are compared with the first item's. On the first mismatch one warning is
			// shown and the loop stops, but the new item stays in the list.
			if (exposureList.Count > 0)
			{
				intes = exposureList[0].Measurement.Integrators;
			}
			foreach (ExposureMeasurementItem mi in exposureList)
			{
				if (intes != null && !intes.SequenceEqual(mi.Measurement.Integrators))
				{
					System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.WarningDifferentIntegrators,
						SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return;
				}
			}
		}

		private void lmi1_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only Duration and Lex changes affect the total, which is recomputed from every item
			// using the current daily or weekly choice.
			if (e.PropertyName == "Duration" || e.PropertyName == "Lex")
			{
				txtTotalLex.Text = ExposureMeasurementItem.TotalExposure(
					cmbExpoType.SelectedIndex == 0, exposureList.ToArray()).ToString();
			}
		}

		#endregion
	}
}
