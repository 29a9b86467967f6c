/*
 * Responds to a change of the selected tab in a measurement view by filling that tab's content,
 * mostly only on the first visit. Each built-in tab has its own loaded flag (summaryLoaded,
 * detailsLoaded, octaveLoaded, ss3dLoaded, defendersLoaded, timeHistoryLoaded, reportsLoaded), so
 * its heavy work is done once. Later visits only rerun the cheap per-visit steps. The branches
 * share state held on the control: the measurement, core, the available time-history name lists,
 * markers, the snippets field and the cached slider bitmap. A value one branch stores, such as
 * snippets or a cleared HasOctave, can therefore change what a later tab shows. After the branch
 * runs, the handler remembers the tab being left and, the first time only, takes a snapshot of
 * each marker's ID and Exclude flag into prevMarkers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.Betta.Report;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Database;
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Report;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Betta.GUI;
using Telerik.Windows.Controls;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Localisation;
using NAudio.Wave;
using System.Windows.Media;
using Microsoft.Win32;
using SolvoZo.GUILibrary;
using System.Windows.Interop;
using System.Diagnostics.CodeAnalysis;
using SolvoZo.Goldfish.Languages;
using System.Windows;
using SolvoZo.Squid.Languages;
using NAudio.Wave.SampleProviders;
using NAudio.Dsp;
using SolvoZo.Betta.Data.Calculation;
using System.Web;

namespace SolvoZo.Goldfish.Client.Measurement
{
	/// <summary>
	/// Interaction logic for MeasurementControl.xaml
	/// </summary>
	public partial class MeasurementControl : UserControl
	{
		#region Eventhandlers

		private void tabControl2_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Nothing is loaded without a measurement. SelectionChanged is a bubbling routed
			// event, so selection changes from nested list boxes or combo boxes inside the tabs
			// also arrive here. Only events raised by a TabControl are handled. A
			// NullReferenceException thrown during these checks is caught, and processing then
			// goes on.
			try
			{
				if (measurement == null)
					return;

				if (!(e.Source is TabControl))
					return;
			}
			catch (NullReferenceException)
			{}
			if (e != null && e.RemovedItems.Count >= 1)
			{
				// Keeps the tab being left so other code can refer to the previously shown tab.
				previousTab = e.RemovedItems[0] as TabItem;
			}

			if (tabMain.SelectedItem == tabSummary)
			{
				if (!summaryLoaded)
				{

					// Builds a date-time format from the current localisation culture: its
					// month-day pattern, a four-digit year, then its long time pattern.
					DateTimeFormatInfo dtInfo = LocalisationHelper.GetCurrentCulture().DateTimeFormat;
					string s = dtInfo.MonthDayPattern + " yyyy " + dtInfo.LongTimePattern;
					txtTime.Text = measurement.StartTime.ToString(s);
					txtTime2.Text = measurement.EndTime.ToString(s);

					txtDuration.Text = DisplayHelper.TimeSpanToString(measurement.Duration);
					// For AirBlastOctave measurements with a recorded integration time, the
					// duration label gets an asterisk and a tooltip when total and integration
					// durations differ by at least one second. For example, a total of 10:00 and
					// an integration of 9:58 differ by 2 s and are marked, while 10:00 against
					// 9:59.5 is not.
					if(((GoldfishMeasurementType)measurement.Type).HasFlag(GoldfishMeasurementType.AirBlastOctave) && measurement.IntegrationDuration != TimeSpan.Zero)
					{
						TimeSpan ts = measurement.TotalDuration;
						ts = ts.Subtract(measurement.IntegrationDuration);
						if (Math.Abs(ts.TotalSeconds) >= 1)
						{
							lblDuration.Content = Squid.Languages.Language.Duration + "*";
							lblDuration.ToolTip = Goldfish.Languages.Language.ExcludingPause;
							txtDuration.ToolTip = Goldfish.Languages.Language.ExcludingPause;
						}
					}
					// The second instrument is appended after " - " only when the measurement has
					// one.
					txtInstrument.Text = measurement.GetInstrumentWithType(core.AllInstrumentsDict);
					if (measurement.Instrument2 != null)
					{
						txtInstrument.Text += " - " + measurement.GetInstrument2WithType(core.AllInstrumentsDict);
					}
					lblOverloadSummary.Visibility = Visibility.Collapsed;
					// A CalibrationBefore value of 0 means there is no calibration, and "None" is
					// shown. Otherwise the calibration time is read from the database by ID.
					if (measurement.CalibrationBefore != 0)
					{
						// If no row matches or a DBException is raised, d keeps the default
						// DateTime, and that default value is what gets displayed.
						DateTime d = new DateTime();
						try
						{
							connection.Open();

							DBCommand cmd = new DBCommand();
							cmd.CommandText = "SELECT [Time] FROM Calibration WHERE Calibration.ID = @ID";
							cmd.AddParameter("@ID", measurement.CalibrationBefore);

							DBReader r = connection.ExecuteReader(cmd);

							if (r.Read())
							{
								d = r.GetDateTime(0);
							}
							r.Close();
							r.Dispose();
						}
						catch (DBException)
						{}
						finally
						{
							// The connection is closed in finally, so it is released whether or
							// not the query succeeded.
							connection.Close();
						}
						lblCalibration1.Text = Goldfish.Languages.Language.Before + ": " + d.ToString() + " ";
					}
					else
					{
						lblCalibration1.Text = Goldfish.Languages.Language.Before + ": " + Squid.Languages.Language.None;
					}
					// Same lookup as above for the calibration done after the measurement, written
					// to the second calibration label.
					if (measurement.CalibrationAfter != 0)
					{
						DateTime d = new DateTime();
						try
						{
							connection.Open();

							DBCommand cmd = new DBCommand();
							cmd.CommandText = "SELECT [Time] FROM Calibration WHERE Calibration.ID = @ID";
							cmd.AddParameter("@ID", measurement.CalibrationAfter);

							DBReader r = connection.ExecuteReader(cmd);

							if (r.Read())
							{
								d = r.GetDateTime(0);
							}
							r.Close();
							r.Dispose();
						}
						catch (DBException)
						{}
						finally
						{
							connection.Close();
						}
						lblCalibration2.Text = Goldfish.Languages.Language.After + ": " + d.ToString();
					}
					else
					{
						lblCalibration2.Text = Goldfish.Languages.Language.After + ": " + Squid.Languages.Language.None;
					}
					// The overload label was collapsed above and is shown again only for
					// overloaded measurements.
					if (measurement.Overload)
					{lblOverloadSummary.Visibility = Visibility.Visible;}

					// The summary layout decides which value panels appear and whether a
					// third-octave or octave chart, time-history series and audio row are shown.
					SummaryViewInfo currentSummary = CurrentSummary;
					ShowSummaryPanel(currentSummary.Panel1, bdrSummary1, pnlSummary1, lblSummary1);
					ShowSummaryPanel(currentSummary.Panel2, bdrSummary2, pnlSummary2, lblSummary2);
					ShowSummaryPanel(currentSummary.Panel3, bdrSummary3, pnlSummary3, lblSummary3);
					ShowSummaryPanel(currentSummary.Panel4, bdrSummary4, pnlSummary4, lblSummary4);
					ShowSummaryPanel(currentSummary.Panel5, bdrSummary5, pnlSummary5, lblSummary5);
					ShowSummaryPanel(currentSummary.Panel6, bdrSummary6, pnlSummary6, lblSummary6);
					// The third-octave chart takes priority. The octave chart is used only when
					// third-octave display is off or there is no third-octave data.
					if (currentSummary.ShowThirdOctave && HasThirdOctave)
					{
						chartOctaveSum.Visibility = Visibility.Visible;
						chartOctaveSum.ShowDecoration();
						ObservableCollection<NameValueTypeSeriesItem> list = new ObservableCollection<NameValueTypeSeriesItem>();
						NameValueTypeSeriesItem item = new NameValueTypeSeriesItem(typeof(Telerik.Windows.Controls.ChartView.BarSeries));

						try //Rychlý fix - pokaždé se to stromovat na nějakej null reference exception
						{
							// Every band gets a bar, so the x axis always lists the full band set.
							// A band with no stored value is drawn at 0.
							foreach (OctaveHelper.ThirdOctaveBand band in thirdOctaveBands)
							{
								AcousticValue v = measurement.GetValue(band.StorageName);
								if (v != null)
								{
									item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, ValueHelper.ToSingle(v),
										BarGraph.ThirdOctaveBarBrush_Z, BarGraph.BarStroke, 1));
								}
								else
								{
									item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, 0, BarGraph.ThirdOctaveBarBrush_Z,
										BarGraph.BarStroke, 1));
								}
							}
						}
						catch (NullReferenceException)
						{}
						list.Add(item);
						chartOctaveSum.Data = list;
					}
					else if (currentSummary.ShowOctave && HasOctave)
					{
						chartOctaveSum.Visibility = Visibility.Visible;
						chartOctaveSum.ShowDecoration();
						ObservableCollection<NameValueTypeSeriesItem> list = new ObservableCollection<NameValueTypeSeriesItem>();
						NameValueTypeSeriesItem item = new NameValueTypeSeriesItem(typeof(Telerik.Windows.Controls.ChartView.BarSeries));
						try
						{
							foreach (OctaveHelper.OctaveBand band in octaveBands)
							{
								AcousticValue v = measurement.GetValue(band.StorageName);
								if (v != null)
								{
									item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, ValueHelper.ToSingle(v),
										BarGraph.OctaveBarBrush_Z, BarGraph.BarStroke, 1));
								}
								else
								{
									item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, 0, BarGraph.OctaveBarBrush_Z,
										BarGraph.BarStroke, 1));
								}
							}
						}
						catch (NullReferenceException)
						{}
						// AirBlastOctave measurements use a fixed 60–150 dB range on the octave
						// chart.
						if (((GoldfishMeasurementType)measurement.Type).HasFlag(GoldfishMeasurementType.AirBlastOctave))
						{
							chartOctaveSum.Minimum = 60;
							chartOctaveSum.Maximum = 150;
						}

						list.Add(item);
						chartOctaveSum.Data = list;

						// If no octave bar is above zero, the octave data is treated as empty.
						// HasOctave is cleared, and the detail and octave-tab branches below read
						// that flag later.
						bool someNotZero = false;
						foreach (NameValueBarDataPoint dp in item.DataPoints)
						{
							if (dp.Value > 0)
							{
								someNotZero = true;
								break;
							}
						}

						if (!someNotZero)
						{
							HasOctave = false;
						}
					}

					// Without filter data, the time-history image widens to span four grid
					// columns, taking the space of the hidden octave grid.
					if (!HasFilters)
					{
						imgTimeHistory.SetValue(Grid.ColumnSpanProperty, 4);
						OctGrid.Visibility = Visibility.Collapsed;
												
					}

					// With no time history of either kind, the time-history image and the audio
					// row (grid row 4) are hidden. A download option is offered only when
					// SequenceNum is zero or greater.
					if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0)
					{
						if (measurement.SequenceNum >= 0)
						{
							gridDownloadTimeHist.Visibility = Visibility.Visible;
						}
						else
						{
							gridDownloadTimeHist.Visibility = Visibility.Hidden;
						}
						imgTimeHistory.Visibility = Visibility.Collapsed;
						gridSummary.RowDefinitions[4].Height = new GridLength(0);
						LoadMarkers();
					}
					else
					{
						gridDownloadTimeHist.Visibility = Visibility.Hidden;

						// Before layout has run, ActualWidth and ActualHeight are 0, so a 600×300
						// graph is used in their place.
						if(imgTimeHistory.ActualWidth == 0 || imgTimeHistory.ActualHeight == 0)
						{
							graphTimeHistory = new SolvoZo.Betta.Drawing.Graph(600, 300);
						}
						else
						{
							graphTimeHistory = new SolvoZo.Betta.Drawing.Graph((int)imgTimeHistory.ActualWidth, (int)imgTimeHistory.ActualHeight);
						}
						List<Betta.Data.Marker> tempMarkers = new List<Betta.Data.Marker>();
						double samplingInterval = 1;

						List<SummaryViewInfo.TimeHistoryDisplay> timeHistoryTypes = new List<SummaryViewInfo.TimeHistoryDisplay>();
						// Each "Lavg" entry in the layout expands into one entry per integrator
						// other than ISO_LAEQ, named "Lavg" plus that integrator's
						// AppendTypeString. All other entries pass through unchanged.
						foreach (SummaryViewInfo.TimeHistoryDisplay th in currentSummary.TimeHistoryTypes)
						{
							//hack for multiple Lavg
							if (th.DataType == "Lavg")
							{
								foreach (Integrator itg in measurement.Integrators)
								{
									if (itg != Integrator.ISO_LAEQ)
									{
										SummaryViewInfo.TimeHistoryDisplay newTH = new SummaryViewInfo.TimeHistoryDisplay();
										newTH.DataType = "Lavg" + itg.AppendTypeString;
										newTH.DisplayType = th.DisplayType;
										timeHistoryTypes.Add(newTH);
									}
								}
							}
							else
							{
								timeHistoryTypes.Add(th);
							}
						}
						
						foreach (SummaryViewInfo.TimeHistoryDisplay th in timeHistoryTypes)
						{
							// A name ending in "Max" has that suffix removed to find the stored
							// series and is drawn with max approximation; for example, "LAFMax"
							// reads "LAF" data. A name ending in "Peak" keeps its name but also
							// uses max. All other names use avg.
							GraphApproximationType timehistoryApproximation = GraphApproximationType.avg;
							string timehistoryType = th.DataType;
							string originalTimehistoryType = th.DataType;
							if (timehistoryType.EndsWith("Max"))
							{
								timehistoryType = timehistoryType.Replace("Max", "");
								timehistoryApproximation = GraphApproximationType.max;
							}
							if (timehistoryType.EndsWith("Peak"))
							{
								timehistoryApproximation = GraphApproximationType.max;
							}

							// Entries whose stored name is not in availableTimeHistory are skipped
							// without adding a series.
							if (availableTimeHistory.Contains(timehistoryType))
							{
								GraphLineStyle style = GraphLineStyle.Solid;
								// AirBlast measurements drawn as steps use the non-interpolating
								// average style. Everything else is drawn as a solid interpolated
								// line.
								if (measurement.Type.HasFlag(GoldfishMeasurementType.AirBlast) && th.DisplayType == 
									Betta.Data.SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Step)
								{
									//Step
									style = GraphLineStyle.NoInterpolationAverage;
								}
								else
								{
									//line
									style = GraphLineStyle.Solid;
								}
								// Only Lavg series carry an integrator, found by its type string
								// among the measurement's integrators.
								Integrator integratorP = null;
									if (timehistoryType.StartsWith("Lavg"))
									{
										integratorP = Integrator.GetIntegratorByTypeString(timehistoryType, measurement.Integrators);
									}

								TimeHistorySeries ths = new TimeHistorySeries(originalTimehistoryType, style, Graph.LineWidthTimeHistory,
									graphTimeHistory.GetNextPalletteColour(), timehistoryApproximation,
									GraphRecalculationType.Automatic, integratorP);
								// The series keeps the full display name, so "Max" stays in its
								// label. Data is read under the stripped name as blocks of start
								// time plus values, and each block uses the sampling interval
								// returned for it.
								foreach (Tuple<DateTime, IList<float>> th2 in core.GetTimeHistory(measurement, timehistoryType, out samplingInterval, tempMarkers))
								{
									ths.AddBlock(th2.Item1, samplingInterval, th2.Item2);
								}
								graphTimeHistory.Series.Add(ths);
							}
						}


						// The default level range is 20–140 dB. AirBlast is checked first, so a
						// measurement with both AirBlast flags gets 70–150, not 60–150.
						graphTimeHistory.AxisScaling = Graph.AxisScalingMode.Combined;

						graphTimeHistory.MinimumLevel = 20;
						graphTimeHistory.MaximumLevel = 140;

						// Markers are loaded and handed to the graph, but audio, user and trigger
						// markers are all switched off on this summary graph.
						LoadMarkers();
						graphTimeHistory.Markers = markers;

						graphTimeHistory.ShowAudioMarkers = false;
						graphTimeHistory.ShowUserMarkers = false;
						graphTimeHistory.ShowTriggerMarkers = false;

						if (measurement.Type.HasFlag(GoldfishMeasurementType.AirBlast))
						{
							graphTimeHistory.MinimumLevel = 70;
							graphTimeHistory.MaximumLevel = 150;
						}
						else if (measurement.Type.HasFlag(GoldfishMeasurementType.AirBlastOctave))
						{
							graphTimeHistory.MinimumLevel = 60;
							graphTimeHistory.MaximumLevel = 150;
						}

						imgTimeHistory.Source = graphTimeHistory.DrawBitmapSource();
						// The image is drawn in every case but shown only when at least one series
						// was added.
						if (graphTimeHistory.Series.Count > 0)
						{
							imgTimeHistory.Visibility = Visibility.Visible;
						}
						else
						{
							imgTimeHistory.Visibility = Visibility.Collapsed;
						}
						// The snippets field is stored here and later read by the 3D tab branch.
						snippets = core.GetAudioSnippets(measurement);
						CheckMarkers();

						// With no audio snippets, the audio row is collapsed.
						if (snippets.Count == 0)
						{
							gridSummary.RowDefinitions[4].Height = new GridLength(0);
						}
						else
						{
							// The busy popup covers only the SetSnippets call on the summary
							// snippet graph.
							BusyPopup.SetState(true);

							if(imgAudioSnippets.ActualWidth == 0 || imgAudioSnippets.ActualHeight == 0)
							{
								snippetGraph = new SolvoZo.Betta.GUI.Drawing.SnippetGraph(600, 300);
							}
							else
							{
								snippetGraph = new SolvoZo.Betta.GUI.Drawing.SnippetGraph((int)imgAudioSnippets.ActualWidth, (int)imgAudioSnippets.ActualHeight);
							}
							bool dummyTestIfSnippetsAreChanged = snippetGraph.SetSnippets(snippets, audioManager);

							BusyPopup.SetState(false);

							// The three snippet graphs share the same snippets, the marker list of
							// the main time-history graph, and the measurement's start and end
							// times.
							graphAudioSnippets.SetSnippets(snippets, audioManager);
							graphAudioSnippets.Markers = graphMainTimeHistory.Markers;
							graphAudioSnippets.DataTimeSet(measurement.StartTime, measurement.EndTime);

							graphAudioSnippets2.SetSnippets(snippets, audioManager);
							graphAudioSnippets2.Markers = graphMainTimeHistory.Markers;
							graphAudioSnippets2.DataTimeSet(measurement.StartTime, measurement.EndTime);

							graphAudioSnippets3.SetSnippets(snippets, audioManager);
							graphAudioSnippets3.Markers = graphMainTimeHistory.Markers;
							graphAudioSnippets3.DataTimeSet(measurement.StartTime, measurement.EndTime);

							// SetSnippets' return value decides how StoreThumbnails behaves.
							StoreThumbnails(dummyTestIfSnippetsAreChanged);

							// The snippet image is offset by the difference in left plot-area
							// margins, so its time axis lines up with the time-history graph above
							// it.
							double shift = graphTimeHistory.GraphAreaLeft - snippetGraph.GraphAreaLeft;
							imgAudioSnippets.Margin = new Thickness(shift, 0, 0, 0);
							snippetGraph.Shift(measurement.StartTime, measurement.EndTime, false);

							imgAudioSnippets.Source = snippetGraph.DrawBitmapSource();

							// The audio row gets 40 px only when the layout asks for audio.
							// Otherwise it is collapsed even though snippets exist.
							if (!currentSummary.ShowAudio)
							{
								gridSummary.RowDefinitions[4].Height = new GridLength(0);
							}
							else
							{
								gridSummary.RowDefinitions[4].Height = new GridLength(40);
							}
						}
					}

					// Shows the stored thumbnail if there is one. Otherwise it hides the thumbnail
					// and shows the placeholder image and text.
					if (measurement.PictureThumbnail != null)
					{
						imgPictureThumbnail.Source = measurement.PictureThumbnail;
						imgPicture.Visibility = Visibility.Collapsed;
						txtPicture.Visibility = Visibility.Collapsed;
					}
					else
					{
						imgPictureThumbnail.Source = null;
						imgPicture.Visibility = Visibility.Visible;
						txtPicture.Visibility = Visibility.Visible;
					}

					// Map and find-place commands are offered only when the measurement has a
					// position.
					if (measurement.Position != null)
					{
						btnMap.Visibility = Visibility.Visible;
						mnuFindPlace.Visibility = Visibility.Visible;
						mnuFindPlace2.IsEnabled = true;
					}

					else
					{
						btnMap.Visibility = Visibility.Collapsed;
						mnuFindPlace.Visibility = Visibility.Collapsed;
						mnuFindPlace2.IsEnabled = false;
					}
                        summaryLoaded = true;
				}

				// These two run on every visit to the summary tab, not only on first load.
				CheckAuditStore();
				ShowPPP();
			}

			else if (tabMain.SelectedItem == tabDetail)
			{
				if (!detailsLoaded)
				{
					// l holds the measured values shown in lstDetail. l2 holds storage,
					// calibration, position and settings information shown in lstInfo.
					List<SimpleListItem> l = new List<SimpleListItem>();
					List<SimpleListItem> l2 = new List<SimpleListItem>();
					l.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Date,
						measurement.StartTime.ToShortDateString(), ""), Squid.Languages.Language.General));
					l.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Time,
						measurement.StartTime.ToLongTimeString(), ""), Squid.Languages.Language.General));
					l.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Duration,
						measurement.TotalDuration.ToString(), ""), Squid.Languages.Language.General));
					// The duration excluding pause is listed only when it differs from the total
					// by at least one second, using the same test as the summary asterisk.
					if (measurement.IntegrationDuration != TimeSpan.Zero)
					{
						TimeSpan ts = measurement.TotalDuration;
						ts = ts.Subtract(measurement.IntegrationDuration);
						if (Math.Abs(ts.TotalSeconds) >= 1)
						{
							l.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.DurationExcludingPause,
								measurement.IntegrationDuration.ToString(), ""), Squid.Languages.Language.General));
						}
					}
					string yesNo = Goldfish.Languages.Language.No;
					if (measurement.Overload)
					{ yesNo = Goldfish.Languages.Language.Yes; }
					l.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Overload,
						yesNo, ""), Squid.Languages.Language.General));
					// Detail values are filtered by culture. The four T3/T5 values appear only
					// under de-DE and LEPd only under en-GB, while Temperature is never listed.
					// Each remaining value is converted and routed by its isStorageValue flag.
					foreach (AcousticValue av in measurement.Detail.Values)
					{
                                                if ((av.Name == "LAFT3eq" || av.Name == "LAFT5eq" || av.Name == "LAIT3eq" || av.Name == "LAIT5eq") && LocalisationHelper.GetCurrentCulture().Name != "de-DE")
                                                    {
                                                        continue;
                                                    }
                                                if (av.Name == "LEPd" && LocalisationHelper.GetCurrentCulture().Name != "en-GB")
                                                    {
                                                        continue;
                                                    }

						if (av.Name == "Temperature")
						{
							continue;
						}

						string category;
						bool isStorageValue;
						AcousticValue convertedValue = GoldfishMeasurement.GetDetailCategoryAndConvertValue(av, out category, out isStorageValue, measurement.Integrators);

						if (isStorageValue)
						{
							l2.Add(AcousticValueToSimpleListItem(convertedValue, category));
						}
						else
						{
							l.Add(AcousticValueToSimpleListItem(convertedValue, category));
						}
					}
					// Band levels are read in band order. Missing bands stay 0 in the array used
					// for NR and NC.
					if (HasOctave)
					{
						OctaveHelper.OctaveBand[] bands = octaveBands;
						float[] values = new float[bands.Length];
						try
						{
							for (int i = 0; i < bands.Length; i++)
							{
								AcousticValue av = measurement.GetValue(bands[i].StorageName);
								if (av != null)
								{
									values[i] = ValueHelper.ToSingle(av);
								}
							}
						}
						catch (NullReferenceException)
						{}
						// NR and NC are listed under the 1/1 octave category except for
						// AirBlastOctave measurements.
						if (!measurement.Type.HasFlag(GoldfishMeasurementType.AirBlastOctave))
						{
							l.Add(AcousticValueToSimpleListItem(new AcousticValue("NR",
								SolvoZo.Betta.Data.Calculation.OctaveHelper.FindNR(values, bands), "dB"), Goldfish.Languages.Language._11Octave));
							l.Add(AcousticValueToSimpleListItem(new AcousticValue("NC",
								SolvoZo.Betta.Data.Calculation.OctaveHelper.FindNC(values, bands), "dB"), Goldfish.Languages.Language._11Octave));
						}
					}
					if (HasThirdOctave)
					{
						OctaveHelper.ThirdOctaveBand[] bands = thirdOctaveBands;
						float[] values = new float[bands.Length];
						try
						{
							for (int i = 0; i < bands.Length; i++)
							{
								AcousticValue av = measurement.GetValue(bands[i].StorageName);
								if (av != null)
								{
									values[i] = ValueHelper.ToSingle(av);
								}
							}
						}
						catch (NullReferenceException)
						{}
						// The low-frequency sums run over the third-octave bands from "20Hz3" to
						// "200Hz3" inclusive.
						int start = OctaveHelper.GetBandIndex(
						    delegate(OctaveHelper.ThirdOctaveBand x)
						    {
						        return x.StorageName == "20Hz3";
						    }, bands);
						int end = OctaveHelper.GetBandIndex(
						    delegate(OctaveHelper.ThirdOctaveBand x)
						    {
						        return x.StorageName == "200Hz3";
						    }, bands);
						// Leq,LF is the energy sum of those bands: 10·log10(Σ 10^(L/10)). For
						// example, two bands at 60 dB give 10·log10(2·10^6) ≈ 63.0 dB. Missing
						// bands contribute 10^0 = 1 rather than nothing.
						double lin = 0;
						for (int i = start; i <= end; i++)
						{
							lin += Math.Pow(10, (double)(values[i] / 10));
						}
						double leq = 10 * Math.Log10(lin);
						double lin2 = 0;
						for (int i = start; i <= end; i++)
						{
							// LAeq,LF adds the A-weighting correction at the same index before
							// summing. This relies on A_WEIGHTING_THIRD being indexed like the
							// thirdOctaveBands array.
							lin2 += Math.Pow(10, ((double)values[i] + OctaveHelper.A_WEIGHTING_THIRD[i]) / 10);
						}
						double laeq = 10 * Math.Log10(lin2);
						l.Add(AcousticValueToSimpleListItem(new AcousticValue("Leq,LF",
							leq, "dB"), Goldfish.Languages.Language._13Octave));
						l.Add(AcousticValueToSimpleListItem(new AcousticValue("LAeq,LF",
							laeq, "dB"), Goldfish.Languages.Language._13Octave));
					}

					// Only the measured-values list is sorted, by category and then type. l2 keeps
					// its insertion order.
					l.Sort(
					    delegate(SimpleListItem x, SimpleListItem y)
					    {
					        return SortHelper.CompareBoth(x.Category, x.Type, y.Category, y.Type);
					    });
					lstDetail.ItemsSource = l;

					bool hasOctaveTHView = false;
					bool hasThirdOctaveTHView = false;
					// Octave time-history names are classified by substring. "thirdoctave" is
					// tested first, because it also contains "octave".
					foreach (string s in availableOctaveTimeHistory)
					{
						if (s.Contains("thirdoctave"))
						{
							hasThirdOctaveTHView = true;
						}
						else if (s.Contains("octave"))
						{
							hasOctaveTHView = true;
						}
					}

					btnLoadTHDetail.IsEnabled = availableTimeHistory.Count > 0;
					btnLoadOTHDetail.IsEnabled = hasOctaveTHView;
					btnLoadTOTHDetail.IsEnabled = hasThirdOctaveTHView;
					if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0)
					{
						lstDetailTimeHistory.IsEnabled = false;
					}
					else
					{
						lstDetailTimeHistory.IsEnabled = true;
					}

					//Storage
					l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Instrument,
						measurement.GetInstrumentWithType(core.AllInstrumentsDict), ""), Goldfish.Languages.Language.Storage));
					if (measurement.Instrument2 != null)
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Instrument,
							measurement.GetInstrument2WithType(core.AllInstrumentsDict), ""), Goldfish.Languages.Language.Storage));
					}
					if (HasTimeHistory)
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.TimeHistoryRate,
							SampleRateToString(thSampleRate), ""), Goldfish.Languages.Language.Storage));
					}
					if (HasOctaveTimeHistory && (octaveSampleRate != thSampleRate))
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.TimeHistoryRate_Octave,
							SampleRateToString(octaveSampleRate), ""), Goldfish.Languages.Language.Storage));
					}
					// This local list is separate from the snippets field. Audio quality is taken
					// from the first snippet and shown only when bits and rate are both positive.
					// For example, 16 bits at 48000 Hz shows as "16 bit, 48 kHz".
					IList<AudioSnippet> snippets = core.GetAudioSnippets(measurement);
					if (snippets.Count > 0)
					{
						if (snippets[0].BitsPerSample > 0 && snippets[0].SampleRate > 0)
						{
							l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.AudioQuality,
							snippets[0].BitsPerSample.ToString() + " bit, " + (snippets[0].SampleRate / 1000).ToString() + " kHz", ""), Goldfish.Languages.Language.Storage));
						}
					}
					// A factory calibration date of 1 January 1970 is treated as not set and is
					// not listed.
					if (measurement.LastFactoryCalibration != new DateTime(1970, 1, 1))
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.LastFactoryCalibration,
							measurement.LastFactoryCalibration.ToShortDateString(), ""), Squid.Languages.Language.Calibration));
					}
					// Calibration details use the read-only main database connection, which is
					// closed and disposed afterwards. A DBException means those calibration rows
					// are left out.
					DBConnection conn = core.MainDatabaseReadOnly;
					try
					{
						conn.Open();
						DisplayCalibration(measurement.Instrument, measurement.CalibrationBefore, conn, core, l2, Goldfish.Languages.Language.CalibrationBefore);
						DisplayCalibration(measurement.Instrument, measurement.CalibrationAfter, conn, core, l2, Goldfish.Languages.Language.CalibrationAfter);
					}
					catch (DBException)
					{}
					finally
					{
						conn.Close();
						conn.Dispose();

					}
					if (measurement.Position != null)
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Latitude,
							measurement.Position.LatitudeDegMinSec, ""), Goldfish.Languages.Language.Position));
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Longitude,
							measurement.Position.LongitudeDegMinSec, ""), Goldfish.Languages.Language.Position));
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Altitude,
							measurement.Position.Altitude.ToString() + "m", ""), Goldfish.Languages.Language.Position));
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Accuracy,
							StringManager.GetString(measurement.Position.Accuracy.ToString()), ""), Goldfish.Languages.Language.Position));
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue("DOP",
							measurement.Position.HorizontalDop, ""), Goldfish.Languages.Language.Position));
					}
					if (measurement.LowBattery)
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.LowBattery,
							Goldfish.Languages.Language.Yes, ""), Goldfish.Languages.Language.Miscellaneous));
					}
					foreach (Integrator itg in measurement.Integrators)
					{
						l2.Add(AcousticValueToSimpleListItem(new AcousticValue(itg.FriendlyName, itg.AbridgedParam, ""), Goldfish.Languages.Language.Integrators));
					}
					// Tone-detection settings are read from the 1KHz3 value's ParameterData, split
					// on ';'. For "Improved", the next five fields are read as integer thresholds
					// for the five frequency ranges. A non-numeric field makes int.Parse throw,
					// and there is no catch here.
					if (HasThirdOctave)
					{
						AcousticValue kHz3 = measurement.GetValue("1KHz3");
						if (kHz3 != null && kHz3.ParameterData != null)
						{
							string[] p = kHz3.ParameterData.Split(';');
							if (p[0] == "Improved")
							{
								int p63 = int.Parse(p[1]);
								int p125 = int.Parse(p[2]);
								int p400 = int.Parse(p[3]);
								int p10k = int.Parse(p[4]);
								int p20k = int.Parse(p[5]);

								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.Method, Goldfish.Languages.Language.Improved, ""), Goldfish.Languages.Language.ToneDetection));
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Threshold + " (6.3-20 Hz)", p63 + " dB", ""), Goldfish.Languages.Language.ToneDetection));
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Threshold + " (25-125 Hz)", p125 + " dB", ""), Goldfish.Languages.Language.ToneDetection));
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Threshold + " (160-400 Hz)", p400 + " dB", ""), Goldfish.Languages.Language.ToneDetection));
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Threshold + " (500 Hz-10 kHz)", p10k + " dB", ""), Goldfish.Languages.Language.ToneDetection));
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Squid.Languages.Language.Threshold + " (12.5-20 kHz)", p20k + " dB", ""), Goldfish.Languages.Language.ToneDetection));
							}
							else if (p[0] == "Standard")
							{
								l2.Add(AcousticValueToSimpleListItem(new AcousticValue(Goldfish.Languages.Language.Method, "ISO 1996-2:2007", ""), Goldfish.Languages.Language.ToneDetection));
							}
						}
					}

					lstInfo.ItemsSource = l2;

					detailsLoaded = true;
				}
				// Invokes the same handlers as when the name and notes boxes lose focus, on every
				// visit to this tab.
				txtName_LostFocus(sender, e);
				txtNotes_LostFocus(sender, e);
			}

			else if (tabMain.SelectedItem == tabOctave)
			{
				if (!octaveLoaded)
				{
					// Radio buttons are enabled to match the available data. HasOctave may have
					// been cleared by the summary branch.
					radOctave11.IsEnabled = HasOctave;
					radOctave13.IsEnabled = HasThirdOctave;
					radOctaveTimeHistory.IsEnabled = availableOctaveTimeHistory.Count > 0;

					// Overall view is selected unless time-history view is already checked.
					// Third-octave is preferred over octave when both are enabled.
					if (radOctaveTimeHistory.IsChecked == false)
					{
						radOctaveOverall.IsChecked = true;
					}

					if (radOctave13.IsEnabled)
					{
						radOctave13.IsChecked = true;
					}
					else if (radOctave11.IsEnabled)
					{
						radOctave11.IsChecked = true;
					}

					if(HasTimeHistory)
					{
						if (availableTimeHistory.Contains("LAeq"))
						{
							// The slider background is generated once and cached in
							// bmpSliderTHBackground. The 3D tab reuses the same bitmap.
							if(bmpSliderTHBackground == null)
							{
								bmpSliderTHBackground = GenerateSliderTHBackground();
							}

							imgOctTHSlider.Source = bmpSliderTHBackground;
							imgOctTHSlider.Visibility = Visibility.Visible;
						}
						else
						{
							imgOctTHSlider.Visibility = Visibility.Collapsed;
						}
					}

					InitAudioPlayback();
					// A fresh, empty buffer is assigned before the octave view is reloaded.
					octaveValues = new List<Tuple<DateTime, IList<IList<float>>>>();
					ReloadOctaveView();
					octaveLoaded = true;
				}
				txtName_LostFocus(sender, e);
				txtNotes_LostFocus(sender, e);
			}
			else if (tabMain.SelectedItem == tab3D)
			{
				if (!ss3dLoaded)
				{
					// The 3D view gets the measurement, audio manager, octave time-history names
					// and this control. Its scroll events are routed back here.
					o3d = new Octave3D(core, measurement, audioManager, availableOctaveTimeHistory, this, formState);
					o3d.ScrollChanged += new Octave3D.SS3DScrollChangedHandler(o3d_ScrollChanged);
					grid3D.Children.Add(o3d);

					// When the snippets field is empty, the two audio rows of the 3D grid are
					// collapsed to zero height, including their minimum height.
					if (snippets.Count == 0)
					{
						grid3D.RowDefinitions[1].Height = new GridLength(0);
						grid3D.RowDefinitions[2].Height = new GridLength(0);
						grid3D.RowDefinitions[2].MinHeight = 0;
					}
					if (graphAudioSnippets != null)
					{
						// Reuses the snippets already set on graphAudioSnippets, if that graph
						// exists.
						o3d.Snippets = graphAudioSnippets.Snippets;
					}

					if(HasTimeHistory)
					{
						// Only a measurement with LAeq time history generates the slider bitmap
						// here. Otherwise the cached value is passed as it is, which may be null.
						if (availableTimeHistory.Contains("LAeq") && bmpSliderTHBackground == null)
						{
							bmpSliderTHBackground = GenerateSliderTHBackground();
						}
						o3d.SetSliderBackground(bmpSliderTHBackground);
					}

					InitAudioPlayback();

					// Left margin of 55 is set before the 3D view loads.
					graphAudioSnippets3.SetLeftMarginWidth(55);

					o3d.Load();
					ss3dLoaded = true;
				}
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
			else if (tabMain.SelectedItem == tabHearingDefenders)
			{
				if (!defendersLoaded)
				{
					// The defender selector control is created and placed in the tab once. Load
					// runs only on the first visit, because of defendersLoaded.
					if (defSelector == null)
					{
						defSelector = new DefenderSelector();
						tabHearingDefenders.Content = defSelector;
					}
					defSelector.Load(core, measurement, this);
					defendersLoaded = true;
				}
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
			else if (tabMain.SelectedItem == tabTimeHistory)
			{
				if (!timeHistoryLoaded)
				{
					// Configures the main time-history graph for advanced mode, with user markers
					// and no legend, titled with the measurement name. Audio markers are turned on
					// only for instruments whose family is "NoiseNuisance".
					graphMainTimeHistory.SimpleMode = false;
					graphMainTimeHistory.AdvancedMode = true;
					graphMainTimeHistory.NoiseToolsMode = true;
					graphMainTimeHistory.ShowUserMarkers = true;
					graphMainTimeHistory.ShowLegend = false;
					graphMainTimeHistory.Title = measurement.Name;
					graphMainTimeHistory.NoiseToolsMode = false;
					graphMainTimeHistory.SeriesComparer = new SortHelper.ValueComparer();
					if (measurement.GetInstrumentFamily(core.AllInstrumentsDict) == "NoiseNuisance")
					{
						graphMainTimeHistory.ShowAudioMarkers = true;
					}

					// The edit-panel Loaded handler is subscribed once, since this block is
					// guarded by timeHistoryLoaded.
					pnlTHEditList.Loaded += new RoutedEventHandler(pnlTHEditList_Loaded);

					LoadMarkers();
					// Marker list and combine option are disabled when the measurement has no time
					// history of either kind.
					if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0)
					{
						lstMarkers.IsEnabled = false;
						chkCombineMarkers.IsEnabled = false;
					}
					else
					{
						lstMarkers.IsEnabled = true;
						chkCombineMarkers.IsEnabled = true;
					}

					timeHistoryLoaded = true;
				}

				// Audio playback is initialised on every visit to this tab, not only the first.
				InitAudioPlayback();

				// Index 0 of the view selector shows the graph. Any other index shows the markers
				// list and collapses the edit border to zero width.
				if (lstTimeHistoryView.SelectedIndex == 0)
				{
					gridTimeHistory.Visibility = Visibility.Visible;
					grdMarkers.Visibility = Visibility.Collapsed;
				}
				else
				{
					gridTimeHistory.Visibility = Visibility.Collapsed;
					grdMarkers.Visibility = Visibility.Visible;
					ShowMarkersList();
					bdrTHEdit.Width = 0;
				}

				txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
			else if (tabMain.SelectedItem == tabReports)
			{
				if (!reportsLoaded)
				{
					// On the first visit, the reports page is built with filter, enable, create
					// and init callbacks, and the wizard is started from it. Each report generator
					// is created for this core.
					Func<string, IList<string>, bool> filterReports = FilterReports;
					Func<string, IList<string>, bool> enableReports = EnableReports;
					Func<string, ReportGenerator> CreateReport = delegate(string name)
					{
						return new MeasurementReportGenerator(name, core);
					};
					Func<ReportWizardData, ReportWizardData> InitReport = InitReportGenerator;
                    reportsPage1 = new ReportsPage1(core, quickReport, false, filterReports, enableReports, CreateReport, InitReport);
					
					wizReports.Init(reportsPage1);
					// The pending quick report is used once. It is cleared after it is handed to
					// the page, on both the first and later visits.
					quickReport = null;
					reportsLoaded = true;
				}
				else
				{
					// On later visits, the existing page gets the current quick report and the
					// wizard returns to its start.
					reportsPage1.QuickReport = quickReport;
					wizReports.Reset();

					quickReport = null;
				}
				txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
			else if (tabMain.SelectedItem == tabPeriodCalc)
			{
				// The period calculation is reinitialised on every visit, since there is no loaded
				// flag for this tab.
				pcw.Init(measurement, core);
				txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
			else
			{
				// Any other tab whose content is a TabContentControl belongs to an analysis module
				// and is refreshed on each visit.
				TabItem currentTab = tabMain.SelectedItem as TabItem;
				if (currentTab != null && currentTab.Content is TabContentControl)
				{
					TabContentControl tabContent = currentTab.Content as TabContentControl;
					try
					{
						tabContent.Refresh();
					}
					catch (Exception ex)
					{
						// If the module's refresh throws, the error is logged under the module's
						// name, its tab is removed, the view switches to the summary tab, and the
						// user is warned that the module was disabled.
						Logger.Exception(ex, "MODULE." + tabContent.AnalysisModule.Name);
						tabMain.Items.Remove(tabMain.SelectedItem);
						tabMain.SelectedItem = tabSummary;
						System.Windows.Forms.MessageBox.Show
						(
							String.Format("The {0} module caused an error and has been disabled.\nIf this problem persists contact the author.", tabContent.AnalysisModule.Name),
							Goldfish.Languages.Language.NoiseTools,
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning
						);
					}
				}
				txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }

			// The first time this handler gets this far, a copy of each marker's ID and Exclude
			// flag is stored. It is never overwritten afterwards, so it reflects the markers as
			// they were on that first pass.
			if (prevMarkers == null)
			{
				prevMarkers = new List<Betta.Data.Marker>();
				for (int i = 0; i < markers.Count; i++)
				{
					prevMarkers.Add(new Betta.Data.Marker());

					prevMarkers[i].ID = markers[i].ID;
					prevMarkers[i].Exclude = markers[i].Exclude;
				}
			}
		}

		#endregion
	}
}
