using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RestSharp;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Data;
using Telerik.Reporting;
using SolvoZo.Goldfish.Languages;
using ReportDataManager = SolvoZo.Betta.Report.ReportDataManager;
using ReportGenerator = SolvoZo.Betta.Report.ReportGenerator;
using Graph = SolvoZo.Betta.Drawing.Graph;

#pragma warning disable 1591

namespace SolvoZo.Goldfish.Report
{
	/// <summary>
	/// This class encapsulates the logic responsible for generating measurement report.
	/// </summary>
	public class MeasurementReportGenerator : ReportGenerator
	{
		#region Fields

		private const string LOGGER_CATEGORY_ERROR = "Error.ReportGenerator";
		protected DBConnection connection;

		// Time history start time
		private DateTime thStart;
		// Time history end time
		private DateTime thEnd;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the GoldFish measurement data
		/// </summary>
		public GoldfishMeasurement Measurement { get; set; }

		/// <summary>
		/// Gets or sets the selected defender
		/// </summary>
		public HearingDefender SelectedDefender { get; set; }

		/// <summary>
		/// Gets or sets the measured results for defender calculations
		/// </summary>
		public float[] DefenderMeasured { get; set; }

		/// <summary>
		/// Should the derating factor be used in defender calculations
		/// </summary>
		public bool DefenderUseDeratingFactor { get; set; }

		/// <summary>
		/// Gets or sets the defender derating factor
		/// </summary>
		public float DefenderDeratingFactor { get; set; }

		/// <summary>
		/// Gets or sets the defender over protection value
		/// </summary>
		public float DefenderOverProtection { get; set; }

		/// <summary>
		/// Gets or sets the defender under protection value
		/// </summary>
		public float DefenderUnderProtection { get; set; }

		/// <summary>
		/// Gets or sets the list of suitable defenders
		/// </summary>
		public IList<HearingDefender> SuitableDefenders { get; set; }

		/// <summary>
		/// Gets a list of selected markers in defender speedy
		/// </summary>
		public IList<Marker> DefenderMarkers { get; set; }

		/// <summary>
		/// What should be included in the summary report
		/// </summary>
		public SummaryViewInfo SummaryStyle { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether the report has time history data.
		/// </summary>
		/// <value>
		/// <c>true</c> if the report has time history data; otherwise, <c>false</c>.
		/// </value>
		public bool HasTimeHistory { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether the report has octave data.
		/// </summary>
		/// <value>
		/// <c>true</c> if the report has octave data; otherwise, <c>false</c>.
		/// </value>
		public bool HasOctave { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether the report has third octave data.
		/// </summary>
		/// <value>
		/// <c>true</c> if the report has third octave data; otherwise, <c>false</c>.
		/// </value>
		public bool HasThirdOctave { get; set; }
		/// <summary>
		/// Gets or sets the custom data types.
		/// </summary>
		/// <value>
		/// The custom data types.
		/// </value>
		public IList<Tuple<string, string>> CustomDataTypes { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether [show user markers].
		/// </summary>
		/// <value>
		///   <c>true</c> if [show user markers]; otherwise, <c>false</c>.
		/// </value>
		public bool ShowUserMarkers { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether [show trigger markers].
		/// </summary>
		/// <value>
		///   <c>true</c> if [show trigger markers]; otherwise, <c>false</c>.
		/// </value>
		public bool ShowTriggerMarkers { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether [show audio markers].
		/// </summary>
		/// <value>
		///   <c>true</c> if [show audio markers]; otherwise, <c>false</c>.
		/// </value>
		public bool ShowAudioMarkers { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this [tone A].
		/// </summary>
		/// <value>
		///   <c>true</c> if [tone A]; otherwise, <c>false</c>.
		/// </value>
		public bool ToneA { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this [tone Z].
		/// </summary>
		/// <value>
		///   <c>true</c> if [tone Z]; otherwise, <c>false</c>.
		/// </value>
		public bool ToneZ { get; set; }
		/// <summary>
		/// Gets or sets the annotations.
		/// </summary>
		/// <value>
		/// The annotations.
		/// </value>
		public List<Annotation> Annotations { get; set; }

		/// <summary>
		/// Gets or sets the snippets.
		/// </summary>
		/// <value>
		/// The snippets.
		/// </value>
		public IList<AudioSnippet> snippets { get; set; }
		#endregion

		#region Constructor

		public MeasurementReportGenerator(string reportName, GoldfishCore core)
			: base(reportName, core)
		{
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Sets the TH start and end.
		/// </summary>
		/// <param name="start">The start time.</param>
		/// <param name="end">The end time.</param>
		public void SetTHStartEnd(DateTime start, DateTime end)
		{
			thStart = start;
			thEnd = end;
		}

		/// <summary>
		/// Generates report with specified parameters.
		/// </summary>
		/// <returns></returns>
		public override Telerik.Reporting.Report Generate()
		{
			Telerik.Reporting.Report report = base.Generate();
			// A ReportId greater than 0 that is already in ReportDataManager means the data was
			// built on an earlier Generate call. Only the general fields such as logo, notes and
			// tracking code are refreshed, and nothing is queried again.
			if (ReportId > 0 && ReportDataManager.Contains(ReportId))
			{
				// All the report data has already been added, just pass it to the generated report by setting new DataSourceIdGetter
				ReportGenerator.SetDataSourceReportId(report, ReportId);
				foreach (var item in ReportDataManager.GetAll(ReportId))
				{
					SetGeneralReportData(item);
				}
			}
			else
			{
				// Report data has not been added yet (first report generation)
				int reportId = ReportDataManager.CreateId();
				// The new ID is bound to the report's data sources before any data is added. Each
				// source type below is stored under this same reportId.
				ReportGenerator.SetDataSourceReportId(report, reportId);

				// This connection is opened and closed only around the calibration queries, and it
				// is disposed once after the loop.
				connection = core.MainDatabaseReadOnly;

				foreach (var source in Sources)
				{
					if (source == "MeasurementBasicReportData")
					{
						// BASIC REPORT DATA
						MeasurementBasicReportData reportData = new MeasurementBasicReportData();
						reportData.Measurement = Measurement;
						reportData.SummaryView = SummaryStyle;
						// Casting core to GoldfishCore throws InvalidCastException if the
						// generator was built with a different core type. The same holds for every
						// cast below.
						reportData.QRCodeData = ((GoldfishCore)core).GetQRCodeData(Measurement);

						if (ShowLocation)
						{
							SetGpsMapAndAddress(reportData, Measurement.Position);
						}
						if (SummaryStyle != null)
						{
							reportData.HasThirdOctave = SummaryStyle.ShowThirdOctave && HasThirdOctave;
							reportData.HasOctave = SummaryStyle.ShowOctave && HasOctave;
						}

						// Open and Close are not in a try/finally. GetCalibration handles
						// DBException itself, but any other exception would leave the connection
						// open until the Dispose call after the loop is reached.
						connection.Open();
						reportData.CalibrationBefore = GetCalibration(Measurement.CalibrationBefore, connection);
						reportData.CalibrationAfter = GetCalibration(Measurement.CalibrationAfter, connection);
						connection.Close();

						// Set general report data and add the report data to the report data manager
						SetGeneralReportData(reportData);
						ReportDataManager.Add(reportId, reportData);
						HasData = true;
					}
					else if (source == "MeasurementOctaveReportData")
					{
						MeasurementOctaveReportData reportData = new MeasurementOctaveReportData();
						reportData.Measurement = Measurement;

						// DoseBadge2 measurements use a band set given by this format string. All
						// other measurements use the default octave bands.
						if (Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag))
						{
							reportData.OctaveBands = OctaveHelper.GetOctaveBands("octave;Band:63+8");
						}
						else
						{
							reportData.OctaveBands = OctaveHelper.GetOctaveBands();
						}
						reportData.ThirdBands = OctaveHelper.GetThirdOctaveBands();

						if (SummaryStyle != null)
						{
							reportData.SummaryShowThirds = SummaryStyle.ShowThirdOctave && HasThirdOctave;
						}

						SetGeneralReportData(reportData);
						ReportDataManager.Add(reportId, reportData);
						HasData = true;
					}
					else if (source == "MeasurementSummaryTimeHistoryReportData")
					{
						if (SummaryStyle != null)
						{
							MeasurementSummaryTimeHistoryReportData reportData = new MeasurementSummaryTimeHistoryReportData();
							// SummaryTimeHistory report data

							List<string> availableTypes = new List<string>(core.GetAvailableTimeHistory(Measurement, out double sampleRate));
							List<Marker> markers = new List<Marker>();
							List<SeriesBase> series = new List<SeriesBase>();

							// Create new  list with expnaded Lavg bands
							List<SummaryViewInfo.TimeHistoryDisplay> expandedList = new List<SummaryViewInfo.TimeHistoryDisplay>();
							// A single "Lavg" entry becomes one series for each integrator except
							// ISO_LAEQ, and each keeps the requested display type. All other
							// entries are passed on unchanged.
							foreach (SummaryViewInfo.TimeHistoryDisplay newType in SummaryStyle.TimeHistoryTypes)
							{
								if (newType.DataType == "Lavg")
								{
									foreach (Integrator integrator in Measurement.Integrators)
									{
										if (integrator != Integrator.ISO_LAEQ)
										{
											expandedList.Add(
											new SummaryViewInfo.TimeHistoryDisplay()
											{
												DataType = $"Lavg{integrator.AppendTypeString}",
												DisplayType = newType.DisplayType
											});
										}
									}
								}
								else
								{
									expandedList.Add(newType);
								}
							}

							// Build time history series
							foreach (SummaryViewInfo.TimeHistoryDisplay type in expandedList)
							{
								GraphApproximationType approxType = GraphApproximationType.NoApproximation;
								GraphRecalculationType recalculationType = GraphRecalculationType.Lave;
								var origType = type.DataType;
								var rootType = type.DataType;
								// A trailing "Max" is removed to get the stored type name, and the
								// series then shows and recalculates the maximum for each display
								// interval.
								if (rootType.EndsWith("Max"))
								{
									rootType = rootType.Replace("Max", "");
									approxType = GraphApproximationType.Max;
									recalculationType = GraphRecalculationType.Max;
								}
								// Peak types always use max approximation, with or without the
								// "Max" suffix, so averaging never lowers a peak.
								if (rootType.EndsWith("Peak"))
									// Details param might contain something depending on the device we are using (ex: threshold for type1/type2 devices)
									// We are interested only in the peak values, we shouln't use the "LCPeakMax" calculation for models A/B
								{
									approxType = GraphApproximationType.Max;
									recalculationType = GraphRecalculationType.Max;
								}

								// Requested types that the measurement does not store are skipped
								// without any error.
								if (availableTypes.Contains(rootType))
								{
									// Add time history series
									GraphLineStyle lineStyle;

									// if this measurement contains a DoseBadgeMarker, we then need to use GraphLineStyle.Step on this specific series
									// otherwise, there will be inaccurate level display in the widget (LCPeak or LLinPeak)
									if (Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag) && type.DisplayType == SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Max)
									{
										lineStyle = GraphLineStyle.Step;
									}
									else
									{
										lineStyle = GraphLineStyle.Graphed;
									}

									Integrator integrator = null;
									// The integrator is looked up from the full type name, such as
									// "Lavg" plus its suffix, which was built in the expansion
									// above.
									if (origType.StartsWith("Lavg"))
									{
										integrator = Integrator.GetIntegratorByTypeString(origType, Measurement.Integrators);
									}
									TimeHistorySeries timeHistorySeries = new TimeHistorySeries(origType, lineStyle, Graph.LineWidthTimeHistory,
										Color.Black, approxType, recalculationType, integrator);
									// GetTimeHistory also appends markers to the shared list, so
									// markers from every series collect in one place.
									foreach (var block in core.GetTimeHistory(Measurement, rootType, out sampleRate, markers))
									{
										timeHistorySeries.AddBlock(block.Item1, sampleRate, block.Item2);
									}
									series.Add(timeHistorySeries);
								}
							}
							// Audio markers are added after all series are built, and they are not
							// range-filtered or sorted in this summary path.
							markers.AddRange(Measurement.GetTHAudioMarkers(core, false));

							reportData.Measurement = Measurement;
							reportData.Series = series;
							reportData.markers = markers;
							SetGeneralReportData(reportData);

							string peakDetails = "";
							// LCPeak is preferred over LLinPeak when both exist. If neither
							// exists, no peak counts are produced.
							if (Measurement.Detail.ContainsKey("LCPeak"))
							{
								peakDetails = "LCPeak";
							}
							else if (Measurement.Detail.ContainsKey("LLinPeak"))
							{
								peakDetails = "LLinPeak";
							}
							if (peakDetails != "")
							{
								try
								{
									IList<Marker> peakMarkers = new List<Marker>();
									foreach (var timeHistory in ((GoldfishCore)core).GetTimeHistory(Measurement, peakDetails, out double dummy2, peakMarkers))
									{
										// Loop through every value in this particular peak TH
										foreach (var val in timeHistory.Item2)
										{
											// If the peak level is greater than 140 dBC (type 1), mark it
											if (val > (float)140)
											{
												reportData.peak140Count += 1;
											}
											// if the peak level is greater than 137 dBC (type 2), mark it
											if (val > (float)137)
											{
												reportData.peak137Count += 1;
											}
											//if the peak level is in the range of 137 dBC to 135 dBC (type 2), mark it
											else if (val >= 135)
											{
												reportData.peak135_137Count += 1;
											}
										}
									}
								}
								catch (NullReferenceException e)
								{
									// When the trend is enabled, there is a possibility of discrepancies between the fixed time corresponding to each value and the time recorded on training, as this type of data is stored differently. The consequence is that in certain cases, this causes core to pass through a 'NullReferenceException' that will be caught and processed
								}
							}
							ReportDataManager.Add(reportId, reportData);
							HasData = true;
						}
					}
					else if (source == "MeasurementTimeHistoryReportData")
					{
						// TIME HISTORY REPORT DATA (individual time histories, used in A4 portrait etc)
						if (thStart != DateTime.MinValue && thEnd != DateTime.MinValue)
						{
							// Make sure time history is set and custom data types are not empty
							if (CustomDataTypes != null && CustomDataTypes.Count > 0)
							{
								// Only do the calculation when time history is set and custom data types are not empty
								MeasurementTimeHistoryReportData reportData = new MeasurementTimeHistoryReportData();

								List<string> availableTypes = new List<string>(core.GetAvailableTimeHistory(Measurement, out double sampleRate));

								List<SeriesBase> series = new List<SeriesBase>();
								List<Marker> markers = new List<Marker>();
								OctaveHelper.OctaveBand[] octaveBands = new OctaveHelper.OctaveBand[0];
								OctaveHelper.ThirdOctaveBand[] thirdBands = new OctaveHelper.ThirdOctaveBand[0];
								List<SeriesBase> overallSeries = new List<SeriesBase>();
								Dictionary<string, TimeHistorySeries> lnSeries = new Dictionary<string, TimeHistorySeries>();
								double octaveSampleRate;

					// Get the list of octave bands that are actually available
					foreach (var availableTimeHistory in new List<string>(core.GetAvailableOctaveTimeHistory(Measurement, out octaveSampleRate)))
					{
						if (availableTimeHistory.Contains("thirdoctave"))
						{
							thirdBands = OctaveHelper.GetThirdOctaveBands(availableTimeHistory.Split(',')[1]);
						}
						else if (availableTimeHistory.Contains("octave"))
						{
							octaveBands = OctaveHelper.GetOctaveBands(availableTimeHistory.Split(',')[1]);
						}
					}

								// Make time history series
								foreach (var customDataType in CustomDataTypes)
								{
									GraphApproximationType approxType = GraphApproximationType.NoApproximation;
									GraphRecalculationType recalculationType = GraphRecalculationType.Lave;
									var origType = customDataType.Item1;
									// Item1 is the stored or lookup name and Item2 is the name
									// shown on the series. Unlike in the summary path, the "Max"
									// suffix is not removed before the lookup.
									var rootType = customDataType.Item2;
									if (rootType.EndsWith("Max"))
									{
										approxType = GraphApproximationType.Max;
										recalculationType = GraphRecalculationType.Max;
									}
									if (origType.EndsWith("Peak"))
									{
										// Details param might contain something depending on the device we are using (ex: threshold for type1/type2 devices)
										// We are interested only in the peak values, we shouln't use the "LCPeakMax" calculation for models A/B
										approxType = GraphApproximationType.Max;
										recalculationType = GraphRecalculationType.Max;
									}

									// Ln percentile and takt-max types have no time history of
									// their own. They are drawn as one flat value over the whole
									// measurement, and their base time history is kept in lnSeries
									// for the marker statistics.
									if (CalcHelper.IsLnType(rootType) || CalcHelper.IsTaktMaxType(rootType))
									{
										// Overall (no time history) data is not available
										OverallSeries overall = new OverallSeries(rootType, GraphLineStyle.Step,
											Graph.LineWidthTimeHistory, Color.Black);
										AcousticValue overallVal = Measurement.GetValue(origType);

										overall.AddValue(Measurement.StartTime, Measurement.EndTime, ValueHelper.ToSingle(overallVal));
										overallSeries.Add(overall);

										if (CalcHelper.IsLnType(rootType))
										{
											CalcHelper.GetLnIndexAndType(rootType, out string lnType);
											// add time history data for the Ln percentile types
											if (!lnSeries.ContainsKey(lnType))
											{
												TimeHistorySeries lnTHSeries = new TimeHistorySeries(lnType, GraphLineStyle.Graphed,
													Graph.LineWidthTimeHistory, Color.Black, GraphApproximationType.Average,
													GraphRecalculationType.NoRecalculation, null);

												foreach (var block in core.GetTimeHistory(Measurement, lnType, out sampleRate, markers))
												{
													lnTHSeries.AddBlock(block.Item1, sampleRate, block.Item2);
												}
												lnSeries.Add(lnType, lnTHSeries);
											}
										}
										else if (CalcHelper.IsTaktMaxType(rootType))
										{
											// add time history data for the takt types
											int seconds = 0;
											var type = CalcHelper.GetTaktMaxTypeAndTime(rootType, out seconds);
											if (!lnSeries.ContainsKey(type))
											{
												TimeHistorySeries takts = new TimeHistorySeries(type, GraphLineStyle.Graphed,
													Graph.LineWidthTimeHistory, Color.Black, GraphApproximationType.Average,
													GraphRecalculationType.NoRecalculation, null);

												foreach (var block in core.GetTimeHistory(Measurement, type, out sampleRate, markers))
												{
													takts.AddBlock(block.Item1, sampleRate, block.Item2);
												}

												lnSeries.Add(type, takts);
											}
										}
									}
									else if (availableTypes.Contains(origType))
									{
										// Add time history series
										GraphLineStyle lineStyle = GraphLineStyle.Graphed;
										// if this measurement contains a DoseBadgeMarker, we then need to use GraphLineStyle.Step on this specific series
										// otherwise, there will be inaccurate level display in the widget (LCPeak or LLinPeak)
										if (Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag))
										{
											if (origType == "LCPeak" || origType == "LLinPeak")
											{
												lineStyle = GraphLineStyle.Step;
											}
										}

										Integrator integrator = null;
										if (rootType.StartsWith("Lavg"))
										{
											integrator = Integrator.GetIntegratorByTypeString(rootType, Measurement.Integrators);
										}
										TimeHistorySeries timeHistorySeries = new TimeHistorySeries(rootType, lineStyle,
											Graph.LineWidthTimeHistory, Color.Black, approxType, recalculationType, integrator);
										foreach (var block in core.GetTimeHistory(Measurement, origType, out sampleRate, markers))
										{
											timeHistorySeries.AddBlock(block.Item1, sampleRate, block.Item2);
										}
										series.Add(timeHistorySeries);
									}
									else
									{
										// Check if it is an octave bands
										foreach (var oct in octaveBands)
										{
											if (oct.StorageName == origType)
											{
												GraphLineStyle lineStyle = GraphLineStyle.Graphed;
												Integrator integrator = null;
												TimeHistorySeries timeHistorySeries = new TimeHistorySeries(rootType,
													lineStyle, Graph.LineWidthTimeHistory, Color.Black, GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, integrator);
												// The full octave time history is loaded for each
												// matching band. Only the one band at bandIndex is
												// read from each block.
												var blocksOct = core.GetOctaveTimeHistory(Measurement, out octaveSampleRate, out string octaveFormat);
												// Get the current oct values
												var bandIndex = OctaveHelper.GetBandIndex(x => x == oct, octaveBands);
												foreach (var block in blocksOct)
												{
													var levels = OctaveTHHelper.ReadLevels(bandIndex, block.Item2, octaveFormat);
													timeHistorySeries.AddBlock(block.Item1, octaveSampleRate, levels);
												}
												series.Add(timeHistorySeries);
												break;
											}
										}
										// Check if it is a third octave bands
										foreach (var oct in thirdBands)
										{
											if (oct.StorageName == origType)
											{
												GraphLineStyle lineStyle = GraphLineStyle.Graphed;
												Integrator integrator = null;
												TimeHistorySeries timeHistorySeries = new TimeHistorySeries(rootType,
													lineStyle, Graph.LineWidthTimeHistory, Color.Black, GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, integrator);
												var blocksOct = core.GetThirdOctaveTimeHistory(Measurement, out var thirdSampleRate, out string thirdFormat);
												// Get the current oct values
												var bandIndex = OctaveHelper.GetBandIndex(x => x == oct, thirdBands);
												foreach (var block in blocksOct)
												{
													var levels = OctaveTHHelper.ReadLevels(bandIndex, block.Item2, thirdFormat);
													timeHistorySeries.AddBlock(block.Item1, thirdSampleRate, levels);
												}

												series.Add(timeHistorySeries);
												break;
											}
										}
									}
								}

								// Prepare all the series
								List<SeriesBase> allSeries = new List<SeriesBase>();
								// Overall series are added after the time-history series. Marker
								// statistics use both, but only the time-history series are stored
								// for display.
								allSeries.AddRange(series);
								allSeries.AddRange(overallSeries);

								// Load the audio snippets (if any)
								var audioMarkers = Measurement.GetTHAudioMarkers(core, false);
								markers.AddRange(audioMarkers);

								// Assemble audio markers and all markers, filter those outside of range, and sort them by start
								markers = FilterMarkers(markers, thStart, thEnd);
								markers.Sort((m1, m2) => m1.Start.CompareTo(m2.Start));

								// Calculate the stats for all markers
								Dictionary<Marker, List<AcousticValue>> markerValues = new Dictionary<Marker, List<AcousticValue>>();
								bool calculationIsSevereStar = false;
								bool calculationIsSevere = false;
								double calculationSevereStar = 0;
								foreach (Marker m in markers)
								{
									// Only marker types that are switched on get per-marker
									// values, and only the first 10 values are kept. The same
									// marker instance added twice would throw in Dictionary.Add.
									if ((m.MarkerType == Marker.Type.Audio && ShowAudioMarkers) ||
										(m.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers) ||
										(m.MarkerType == Marker.Type.User && ShowUserMarkers))
									{
										IList<AcousticValue> values = Graph.GetMarkerSummaryValues(m, allSeries, 0f,
											out calculationIsSevereStar, out calculationIsSevere, lnSeries);
										markerValues.Add(m, values.Take(10).ToList());
									}
								}

								// Prepare the marker groups for the marker statistics
								List<Marker> filteredMarkers = new List<Marker>();

								for (int i = 0; i < markers.Count; i++)
								{
									// Audio markers and markers flagged Exclude are left out of
									// the total and remainder groups, which are built from copies.
									if (markers[i].MarkerType == Marker.Type.Trigger && ShowTriggerMarkers ||
										markers[i].MarkerType == Marker.Type.User && ShowUserMarkers)
									{
										if (!markers[i].Exclude)
											filteredMarkers.Add(new Marker(markers[i]));
									}
								}

								List<string> totalLevels = new List<string>();
								List<string> remainderLevels = new List<string>();

								// The remainder covers the parts of the window not covered by the
								// kept markers, and the total covers the kept markers themselves.
								// Both use the same series.
								IList<AcousticValue> remainderGraphResults = Graph.GetMarkerGroupSummaryValues(Marker.InvertMarkers(filteredMarkers, thStart, thEnd), allSeries,
									false, 0, ref calculationIsSevereStar, ref calculationIsSevere, lnSeries, ref calculationSevereStar);
								IList<AcousticValue> totalGraphResults = Graph.GetMarkerGroupSummaryValues(filteredMarkers, allSeries, true, 0,
									ref calculationIsSevereStar, ref calculationIsSevere, lnSeries, ref calculationSevereStar);
								// This loop assumes totalGraphResults is at least as long as
								// remainderGraphResults. NaN is shown as "0", and other values use
								// "0.0#", so 72.456 is shown as 72.46 and 72 as 72.0.
								for (int i = 0; i < remainderGraphResults.Count; i++)
								{
									if (float.IsNaN(ValueHelper.ToSingle(remainderGraphResults[i])))
									{
										remainderLevels.Add("0");
									}
									else
									{
										remainderLevels.Add(ValueHelper.ToSingle(remainderGraphResults[i]).ToString("0.0#"));
									}

									if (float.IsNaN(ValueHelper.ToSingle(totalGraphResults[i])))
									{
										totalLevels.Add("0");
									}
									else
									{
										totalLevels.Add(ValueHelper.ToSingle(totalGraphResults[i]).ToString("0.0#"));
									}
								}

								// Prepare the individual marker groups for the calculated data at the bottom for long form reports
								List<Marker> markerGroups = new List<Marker>(MarkerGroup.GetMarkerGroups(markers,
									ShowUserMarkers,
									ShowAudioMarkers,
									ShowTriggerMarkers,
									false));
								List<Tuple<Marker, IList<AcousticValue>, int, int>> markerGroupValues = new List<Tuple<Marker, IList<AcousticValue>, int, int>>();

								foreach (Marker mg in markerGroups)
								{
									int totalGroups = 0;
									List<Marker> groupList = new List<Marker>();
									foreach (Marker m in markers)
									{
										if ((m.MarkerType == Marker.Type.Audio && ShowAudioMarkers) ||
											(m.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers) ||
											(m.MarkerType == Marker.Type.User && ShowUserMarkers))
										{
											// A group is made of markers with the same type, name
											// and colour. Its duration is the sum of whole seconds
											// truncated per marker, so 2.9 s plus 2.9 s gives 4.
											if (m.MarkerType == mg.MarkerType && m.Name == mg.Name && m.Colour == mg.Colour)
											{
												groupList.Add(new Marker(m));
												totalGroups += (int)m.Duration.TotalSeconds;
											}
										}
									}
									IList<AcousticValue> values = new List<AcousticValue>();
									// The severe-star flag is reset for each group.
									// calculationIsSevere and calculationSevereStar carry over
									// from earlier calls.
									calculationIsSevereStar = false;
									values = Graph.GetMarkerGroupSummaryValues(groupList, allSeries,
										false, 0f, ref calculationIsSevereStar, ref calculationIsSevere, lnSeries, ref calculationSevereStar);

									markerGroupValues.Add(new Tuple<Marker, IList<AcousticValue>, int, int>(mg, values, groupList.Count, totalGroups));
								}

								reportData.Measurement = Measurement;
								reportData.Series = series;
								reportData.markers = markers;
								reportData.markerValues = markerValues;
								reportData.annotations = Annotations;
								reportData.thStart = thStart;
								reportData.thEnd = thEnd;
								reportData.showUserMarkers = ShowUserMarkers;
								reportData.showAudioMarkers = ShowAudioMarkers;
								reportData.showTriggerMarkers = ShowTriggerMarkers;
								reportData.groupMarkers = markerGroups;
								reportData.groupMarkerValues = markerGroupValues;
								reportData.remainder = remainderLevels;
								reportData.total = totalLevels;

								SetGeneralReportData(reportData);
								ReportDataManager.Add(reportId, reportData);
								HasData = true;
							}
						}
					}
					else if (source == "MeasurementDefenderReportData")
					{
						MeasurementDefenderReportData reportData = new MeasurementDefenderReportData();
						reportData.Measurement = Measurement;
						reportData.Defender = SelectedDefender;
						reportData.MeasuredValues = DefenderMeasured;
						reportData.Defenders = ((GoldfishCore)core).LoadHearingDefenders();
						reportData.SuitableDefenders = SuitableDefenders;
						reportData.UseModifier = DefenderUseDeratingFactor;
						reportData.Modifier = DefenderDeratingFactor;
						reportData.OverProtection = DefenderOverProtection;
						reportData.UnderProtection = DefenderUnderProtection;
						reportData.Markers = DefenderMarkers;
						// Null when no defender markers are given. If the list is empty,
						// FirstOrDefault also gives null.
						reportData.Marker = DefenderMarkers?.FirstOrDefault();

						SetGeneralReportData(reportData);
						ReportDataManager.Add(reportId, reportData);
						HasData = true;
					}
					else if (source == "OverallReport")
					{
						OverallReport or = new OverallReport();
						or.Measurement = Measurement;
						SetGeneralReportData(or);
						ReportDataManager.Add(reportId, or);
						HasData = true;
					}
					else if (source == "TonalReport")
					{
						TonalReport or = new TonalReport();
						or.Measurement = Measurement;

						// A stored "1KHz3" value whose parameter data starts with "Standard"
						// forces A-weighted tone only. "Improved", or no parameter data at all,
						// uses the caller's ToneA and ToneZ. Any other prefix leaves both at their
						// defaults.
						AcousticValue prevAudioTone = Measurement.GetValue("1KHz3");
						if (prevAudioTone.ParameterData != null)
						{
							var split = prevAudioTone.ParameterData.Split(';');
							if (split[0] == "Improved")
							{
								or.ToneA = ToneA;
								or.ToneZ = ToneZ;
							}
							else if (split[0] == "Standard")
							{
								or.ToneA = true;
								or.ToneZ = false;
							}
						}
						else
						{
							or.ToneA = ToneA;
							or.ToneZ = ToneZ;
						}

						SetGeneralReportData(or);
						ReportDataManager.Add(reportId, or);
						HasData = true;
					}
					else if (source == "MovingAverageReport")
					{
						MovingAverageReport mar = new MovingAverageReport();
						mar.Measurement = Measurement;
						List<string> availableTypes = new List<string>(core.GetAvailableTimeHistory(Measurement, out double sampleRate));
						List<SeriesBase> series = new List<SeriesBase>();
						foreach (string MATH in availableTypes)
						{
								GraphApproximationType approxType = GraphApproximationType.NoApproximation;
								GraphRecalculationType recalculationType = GraphRecalculationType.Lave;
								// Any stored type name that contains '2' is shown as the 3600 s
								// moving average, and every other name as the 900 s one.
								var type = MATH.Contains('2')
									? MovingAverageHelper.GetTypeName_Display("LeqT2", "Period=3600")
									: MovingAverageHelper.GetTypeName_Display("LeqT1", "Period=900");
								Integrator integrator = null;
								GraphLineStyle lineStyle = GraphLineStyle.Graphed;
								if (MATH == "LeqT1" || MATH == "LeqT2")
                                {
									// Add time history series
									TimeHistorySeries timeHistorySeries = new TimeHistorySeries(type, lineStyle,
										Graph.LineWidthTimeHistory, Color.Black, approxType, recalculationType, integrator);
									foreach (var block in core.GetTimeHistory(Measurement, MATH, out sampleRate, null))
									{
										timeHistorySeries.AddBlock(block.Item1, sampleRate, block.Item2);
									}
									series.Add(timeHistorySeries);
								}
						}
						mar.Series = series;

						SetGeneralReportData(mar);
						ReportDataManager.Add(reportId, mar);
						HasData = true;
					}
				}

				// Disposed only on first generation. Cached regenerations never set connection
				// here.
				SolvoZo.Betta.Database.DBConnection.Dispose(connection);

				// Header and footer visibility follow HideHeaderFooter. Fonts are overridden only
				// when the data is first built, and ReportId is set last so a failure above does
				// not leave a half-filled cache marked as ready.
				foreach (ReportItemBase item in report.Items.Find(typeof(PageSection), true))
				{
					if (item is PageHeaderSection)
					{
						item.Visible = !HideHeaderFooter;
					}
					else if (item is PageFooterSection)
					{
						item.Visible = !HideHeaderFooter;
					}
				}
				Helper.OverrideFonts(report);
				ReportId = reportId;
			}

			return report;
		}

		/// <summary>
		/// Setups common report data fields which act on the same for all reports. It uses
		///  generation parameters specified as the generator properties.
		/// </summary>
		/// <param name="reportData">The report data.</param>
		private void SetGeneralReportData(ReportData reportData)
		{
			reportData.Logo = SolvoZo.GUILibrary.Resources.ImageManager.LoadImage("logo");
			if (CustomLogo != null)
			{
				try
				{
					// A CustomLogo that cannot be loaded as a bitmap leaves CustomLogo unset, so
					// the report is still built.
					reportData.CustomLogo = new Bitmap(CustomLogo);
				}
				catch (Exception)
				{
					// Exception was thrown when loading bitmap - leave it unset
				}
			}
			reportData.Notes = Notes;
			reportData.Start = Measurement.StartTime;
			reportData.End = Measurement.EndTime;
			// Instrument data
			reportData.Instrument = Measurement.GetInstrumentWithType(((GoldfishCore)core).AllInstrumentsDict);
			// Report parameters
			reportData.ShowPerson = ShowPerson;
			reportData.ShowPlace = ShowPlace;
			reportData.ShowProject = ShowProject;
			reportData.ShowFooter = !HideHeaderFooter;
			reportData.Footer = Language.RenriTecNoiseTools;
			reportData.ShowQr = ShowQRCode;
			reportData.TrackingCode = ((GoldfishCore)core).GetTrackingCode(Measurement);
			reportData.ShowLocation = ShowLocation;
		}
		internal object ShowValue(AcousticValue aVal)
		{
			try
			{
				// Numbers, and strings that parse as float in the internal culture, are formatted
				// with the core's decimal places. Everything else is returned unchanged.
				if (aVal.Value is float ||
					aVal.Value is double ||
					aVal.Value is decimal ||
					(aVal.Value is string && float.TryParse((string)aVal.Value, System.Globalization.NumberStyles.Float, Converter.INTERNAL_CULTURE, out float n)))
				{
					return core.ShowDecimalPlaces((ValueHelper.ToSingle(aVal)));
				}
				return aVal.Value;
			}
			catch (FormatException)
			{
				return aVal.Value;
			}
		}

		private void SetGpsMapAndAddress(MeasurementBasicReportData reportData, GpsPosition position)
		{
			// Without a position, no web request is made and the map and address stay unset.
			if (position == null) return;

			var client = new RestClient("https://mapservice.example/");

			// Get the map
			var request = new RestRequest(FormattableString.Invariant($"GetStaticMap?code=YOUR_FUNCTION_KEY&type=NoiseTools-MeasurementReport&lat={position.Latitude}&lon={position.Longitude}"));
			IRestResponse response = client.Get(request);
			// On a failed response, the image and address are left unset and no exception is
			// thrown.
			if (response.IsSuccessful)
			{
				reportData.LocationImage = response.RawBytes;
				// The address comes from a response header. It is null when that header is
				// missing.
				reportData.LocationAddress = response.Headers.FirstOrDefault(x => x.Name == "X-Gps-Location-Address")?.Value?.ToString();
			}
		}

		#endregion

		#region Helper methods

		public static float Calc_LE(float leq, int runDurationSeconds)
		{
			if (leq == 0 || runDurationSeconds == 0)
				// Log10 is not defined for 0
				return 0f;

			return (float)(leq + 10 * Math.Log10(runDurationSeconds));
		}

		/// <summary>
		/// Calculates approximate max values from data block by using specified <paramref name="combineCount"/>.
		/// </summary>
		/// <param name="data">Data block to approximate from.</param>
		/// <param name="dataApprox">Output float array of approximate max values.</param>
		/// <param name="combineCount">Combine count to use to approximate by.</param>
		private static void CalculateMax(IList<float> data, out IList<float> dataApprox, int combineCount)
		{
			// Capacity is only a size hint. A combineCount of 0 throws DivideByZeroException here,
			// before any data is read.
			dataApprox = new List<float>(data.Count / combineCount + 1);
			float pom = float.MinValue;
			for (int i = 0; i < data.Count; i++)
			{
				pom = Math.Max(pom, data[i]);
				// Index 0 is never a reset point, so the first group holds combineCount + 1 values
				// and later groups hold combineCount. With combineCount 3 and 8 values, groups are
				// indices 0-3, 4-6 and 7.
				if ((i > 0) && ((i % combineCount) == 0))
				{
					// Reset max every <combineCount> iterations
					dataApprox.Add(pom);
					pom = float.MinValue;
				}
			}
			// Check if there are remaing items to add
			if (pom > float.MinValue)
			{
				dataApprox.Add(pom);
			}
		}

		/// <summary>
		/// Filters the list of provided markers to only include those within specified start and end range
		/// </summary>
		/// <param name="list">Marker list to filter</param>
		/// <param name="start">Filter start</param>
		/// <param name="end">Filter end</param>
		/// <returns>Filtered marker list</returns>
		private static List<Marker> FilterMarkers(List<Marker> list, DateTime start, DateTime end)
		{
			// If either bound is unset, the same list instance is returned unfiltered, not a copy.
			if (start == DateTime.MinValue || end == DateTime.MinValue)
				return list;

			var ret = new List<Marker>();

			foreach(var marker in list)
			{
				// The four cases are tested in order and each one ends with continue, so a marker
				// is added at most once. Markers wholly before start or after end match no case
				// and are dropped.
				if (marker.Start <= end && marker.Start >= start && marker.End <= end && marker.End >= start)
				{
					// Marker fits within the start/end bounds, have it pass
					ret.Add(marker);
					continue;
				}
				// Clipped markers are new Marker instances that keep name, colour, type and
				// Exclude. The caller's markers are never modified.
				if (marker.Start <= start && marker.End >= start && marker.End <= end)
				{
					// Marker start is outside of bounds, marker end is inside of bounds - have the intersection pass
					ret.Add(new Marker(start, marker.End, marker.Name, marker.Colour, marker.MarkerType, marker.Exclude));
					continue;
				}
				if (marker.Start >= start && marker.Start <= end && marker.End >= end)
				{
					// Marker start is inside of bounds, marker end is outside of bounds - have the intersection pass
					ret.Add(new Marker(marker.Start, end, marker.Name, marker.Colour, marker.MarkerType, marker.Exclude));
					continue;
				}
				if (marker.Start <= start && marker.End >= end)
				{
					// Marker start is outside of bounds, marker end is outside of bounds - have the intersection pass
					ret.Add(new Marker(start, end, marker.Name, marker.Colour, marker.MarkerType, marker.Exclude));
					continue;
				}
			}

			return ret;
		}


		#endregion

		/// <summary>
		/// Gets the calibration.
		/// </summary>
		/// <param name="calId">The calibration ID.</param>
		/// <param name="connection">The database connection.</param>
		/// <returns></returns>
		internal static Calibration GetCalibration(int calId, DBConnection connection)
		{
			Calibration cal = null;
			try
			{
				// Calibration.ID is joined to CalibrationValue.Measurement. Each row carries one
				// Name/Value pair, and the time is repeated on every row.
				DBCommand c = new DBCommand();
				c.CommandText = "SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement WHERE Calibration.ID = @ID";
				c.AddParameter("@ID", calId);
				DBReader r = connection.ExecuteReader(c);
				// Returns null when the ID has no rows, or when a DBException is thrown before the
				// first row is read. Callers must accept a null calibration.
				while (r.Read())
				{
					// The time is taken from the first row only, because all rows share the same
					// calibration.
					if (cal == null)
					{
						cal = new Calibration();
						cal.Time = r.GetDateTime(0);
					}
					// With the LEFT JOIN, a calibration with no values still gives one row, where
					// Name and Value come from the outer join. How GetString treats those columns
					// is up to DBReader.
					string name = r.GetString(1);
					string val = r.GetString(2);
					if (name == "Offset")
					{
						try
						{
							// The offset is rounded to 2 decimals and the level at 1021 to 1
							// decimal. A value that fails to convert leaves that field at its
							// default and does not stop the read.
							cal.Offset = (float)Math.Round(Converter.StringToFloat(val), 2);
						}
						catch (ConversionException) { /* Not critical */ }
					}
					else if (name == "Level")
					{
						try
						{
							cal.Level = (float)Math.Round(Converter.StringToFloat(val), 1);
						}
						catch (ConversionException) { /* Not critical */ }
					}
				}
				// Skipped if the read throws a DBException, because the catch below covers the
				// whole block.
				r.Close();
				r.Dispose();
			}
			catch (DBException) { /* Not critical */ }
			return cal;
		}
	}
}
