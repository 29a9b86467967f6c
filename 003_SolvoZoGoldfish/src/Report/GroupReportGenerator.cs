/*
 * Builds a Telerik report for a group of noise measurements by matching each name in Sources to a
 * report-data object, filling it from this generator's properties, registering it under a report
 * id and binding the report to that id. The GroupBasicReportData branch does most of the work: it
 * reads calibrations through a read-only database connection, builds time-history series and
 * markers for each measurement, and can fetch a static map over REST. SetGeneralReportData stamps
 * the shared logo, note, visibility and tracking settings on every data object. After the data is
 * built, fonts are overridden, the summary graph's time axis is fitted to the measurements' span,
 * and headers and footers are shown or hidden.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Data;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

namespace SolvoZo.Goldfish.Report
{

    public class GroupReportGenerator : ReportGenerator
    {
        /// <summary>
        /// Read-only main database connection, set at the start of each uncached build, opened only
        /// around the calibration lookups and disposed once every source has been handled.
        /// </summary>
        protected Betta.Database.DBConnection connection;

        /// <summary>
        /// Group the report covers; SetGeneralReportData reads it for the QR flag and the tracking
        /// code, so it must be set before Generate.
        /// </summary>
        public GoldfishGroup Group { get; set; }

        /// <summary>
        /// Measurements shown in the basic group data; their earliest start and latest end also set
        /// the summary graph's x-axis range.
        /// </summary>
        public IList<GoldfishMeasurement> Measurements { get; set; }

        public GroupSummaryViewInfo SummaryStyle { get; set; }

        public IList<HearingDefender> SuitableDefenders { get; set; }

        /// <summary>
        /// Passed unchanged to the exposure data source, together with UseAssumedLevel.
        /// </summary>
        public IList<ExposureMeasurementItem> ExposureMeasurements { get; set; }

        public bool UseAssumedLevel { get; set; }

        /// <summary>
        /// The two measurements put side by side in the comparison data source; ComparisonShowThird
        /// is copied alongside them.
        /// </summary>
        public GoldfishMeasurement ComparisonLeft { get; set; }

        public GoldfishMeasurement ComparisonRight { get; set; }

        public bool ComparisonShowThird { get; set; }

        public GroupReportGenerator(string reportName, GoldfishCore core) : base(reportName, core)
        {
        }

        public override Telerik.Reporting.Report Generate()
        {
            var report = base.Generate();

            int reportId;

            // When data for this id is already cached, the report's data sources are pointed at it,
            // only the general settings are reapplied and the method returns at once, so font
            // overrides, axis setup and header visibility below are not run on this path.
            if (ReportId > 0 && ReportDataManager.Contains(ReportId))
            {
                Betta.Report.ReportGenerator.SetDataSourceReportId(report, ReportId);
                foreach (var reportData in ReportDataManager.GetAll(ReportId))
                {
                    SetGeneralReportData(reportData);
                }
                return report;
            }
            else
            {
                // A fresh id is used when ReportId is not positive or nothing is cached for it; it
                // is stored in ReportId only at the end, so later calls with the same generator
                // take the cached path.
                reportId = ReportDataManager.CreateId();
                Betta.Report.ReportGenerator.SetDataSourceReportId(report, reportId);

                connection = core.MainDatabaseReadOnly;

                foreach (var source in Sources)
                {
                    // Names not matched by any branch are skipped, so no data is registered for
                    // them and HasData is not set by them.
                    if (source == "GroupBasicReportData")
                    {
                        var fullReportData = new GroupBasicReportData();
                        fullReportData.Group = this.Group;
                        fullReportData.Measurements = this.Measurements;
                        fullReportData.SummaryView = this.SummaryStyle;
                        // With null or empty Measurements the data object is still registered, but
                        // Start, End, Series, Markers and the map are left unset.
                        if (Measurements != null && Measurements.Count > 0)
                        {
                            fullReportData.Start = Measurements.Min(x => x.StartTime);
                            fullReportData.End = Measurements.Max(x => x.EndTime);

                            if (ShowLocation)
                            {
                                SetGpsMapAndAddress(fullReportData, Measurements.Where(x => null != x.Position).Select(x => x.Position));
                            }

                            // Calibration objecten opstellen
                            connection.Open();
                            foreach (var loopMeasurement in Measurements)
                            {
                                // Each measurement's before and after calibration ids are resolved
                                // into objects and stored on the measurement itself, so the report
                                // can read them from the measurement.
                                loopMeasurement.CalibrationBeforeObject = MeasurementReportGenerator.GetCalibration(loopMeasurement.CalibrationBefore, connection);
                                loopMeasurement.CalibrationAfterObject = MeasurementReportGenerator.GetCalibration(loopMeasurement.CalibrationAfter, connection);
                            }
                            connection.Close();

                            // Series en markers ophalen
                            var series = new Dictionary<GoldfishMeasurement, List<SeriesBase>>();
                            var markers = new Dictionary<GoldfishMeasurement, List<Marker>>();
                            foreach (var measurement in Measurements)
                            {
                                // Only the history types that the core reports as available for
                                // this measurement get a series; the interval found here is
                                // overwritten by GetTimeHistory below.
                                var availableHistoryTypes = new List<String>(core.GetAvailableTimeHistory(measurement, out var interval));
                                var loopSeries = new List<SeriesBase>();
                                var loopMarkers = new List<Marker>();
                                // None of these four names ends in "Max", so the strip step below
                                // leaves loopTypeString equal to fullType for all of them.
                                foreach (var fullType in new string[] { "LAeq", "Lavg", "LCPeak", "LLinPeak" })
                                {
                                    var loopTypeString = fullType;
                                    var typeDescription = fullType;
                                    if (loopTypeString.EndsWith("Max"))
                                    {
                                        loopTypeString = loopTypeString.Replace("Max", "");
                                    }
                                    if (availableHistoryTypes.Contains(loopTypeString))
                                    {
                                        var lineStyle = GraphLineStyle.Line;
                                        // For dose-badge measurements the two peak types are drawn
                                        // as markers rather than lines; every other case keeps a
                                        // plain line.
                                        if (measurement.Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag))
                                        {
                                            if (fullType == "LCPeak" || fullType == "LLinPeak")
                                            {
                                                lineStyle = GraphLineStyle.Marker;
                                            }
                                        }

                                        Betta.Data.Calculation.Integrator integrator = null;
                                        // Only "Lavg" gets an integrator, looked up from the
                                        // measurement's own integrators; the other three series
                                        // are built with a null integrator.
                                        if (typeDescription.StartsWith("Lavg"))
                                        {
                                            integrator = Betta.Data.Calculation.Integrator.GetIntegratorByTypeString(typeDescription, measurement.Integrators);
                                        }

                                        var history = new Betta.Drawing.TimeHistorySeries(typeDescription, lineStyle, Graph.LineWidthTimeHistory, Color.Black, GraphApproximationType.Discontinuous, GraphRecalculationType.Time, integrator);
                                        // Each returned tuple becomes one block of the series,
                                        // using the interval reported by this same call; the
                                        // measurement's marker list is passed in here and later
                                        // stored per measurement.
                                        foreach (var tuple in core.GetTimeHistory(measurement, loopTypeString, out interval, loopMarkers))
                                        {
                                            history.AddBlock(tuple.Item1, interval, tuple.Item2);
                                        }

                                        loopSeries.Add(history);
                                    }
                                }
                                // Both dictionaries are keyed by measurement, so Dictionary.Add
                                // throws if the same measurement occurs twice in Measurements.
                                series.Add(measurement, loopSeries);
                                markers.Add(measurement, loopMarkers);
                            }

                            fullReportData.Series = series;
                            fullReportData.Markers = markers;
                        }
                        // General settings are applied after the branch-specific fields, and the
                        // object is then stored under the new id so a later Generate with that id
                        // can reuse it.
                        SetGeneralReportData(fullReportData);
                        ReportDataManager.Add(reportId, fullReportData);
                        HasData = true;
                    }
                    else if (source == "ExposureReportData")
                    {
                        var exposureReportData = new ExposureReportData();
                        exposureReportData.Measurements = ExposureMeasurements;
                        exposureReportData.UseAssumedLevel = UseAssumedLevel;
                        SetGeneralReportData(exposureReportData);
                        ReportDataManager.Add(reportId, exposureReportData);
                        HasData = true;
                    }
                    else if (source == "ComparisonReportData")
                    {
                        var comparisonReportData = new ComparisonReportData();
                        comparisonReportData.MeasurementLeft = ComparisonLeft;
                        comparisonReportData.MeasurementRight = ComparisonRight;
                        comparisonReportData.ShowThird = ComparisonShowThird;
                        comparisonReportData.SummaryView = this.SummaryStyle;
                        SetGeneralReportData(comparisonReportData);
                        ReportDataManager.Add(reportId, comparisonReportData);
                        HasData = true;
                    }
                    else if (source == "GroupDefenderReportData")
                    {
                        GroupDefenderReportData reportData = new GroupDefenderReportData();
                        reportData.SuitableDefenders = SuitableDefenders;
                        SetGeneralReportData(reportData);
                        ReportDataManager.Add(reportId, reportData);
                        HasData = true;
                    }
                }

                // Disposed even when no basic data source ran and the connection was therefore
                // never opened.
                Betta.Database.DBConnection.Dispose(connection);
            }

            //Fonts
            Helper.OverrideFonts(report);

            //Set x-as min en max van time-history (summary grafiek)
            foreach (Telerik.Reporting.Graph loopGraph in report.Items.Find(typeof(Telerik.Reporting.Graph), true))
            {
                // The graph's data source is taken to be an ObjectDataSource whose DataSource is a
                // Type; its type name and data member pick out the summary graph.
                var dataSourceType = (loopGraph.DataSource as Telerik.Reporting.ObjectDataSource).DataSource as Type;
                string dataSourceTypeName = dataSourceType.Name;
                string dataMember = (loopGraph.DataSource as Telerik.Reporting.ObjectDataSource).DataMember;

                if (dataSourceTypeName == "GroupBasicReportData" && dataMember == "SummaryGraphData" && Measurements != null && Measurements.Count > 0)
                {
                    var xAxis = ((Telerik.Reporting.CartesianCoordinateSystem)loopGraph.CoordinateSystems[0]).XAxis;
                    var xAxisScale = (Telerik.Reporting.DateTimeScale)xAxis.Scale;

                    var minDate = Measurements.Min(x => x.StartTime);
                    var maxDate = Measurements.Max(x => x.EndTime);

                    // Major ticks come from the span in minutes divided by five: measurements from
                    // 10:00 to 12:00 give 120 / 5 = 24, so a tick every 24 minutes.
                    var steps = maxDate.Subtract(minDate).TotalMinutes / 5;

                    // A span under five minutes truncates to 0, for example 3 / 5 = 0.6 gives 0,
                    // so the step falls back to one minute.
                    if ((int)steps > 0)
                    {
                        xAxisScale.MajorStep = (int)steps;
                    }
                    else
                    {
                        xAxisScale.MajorStep = 1;
                    }

                    xAxisScale.Minimum = minDate;
                    xAxisScale.Maximum = maxDate;
                    xAxisScale.MajorUnit = Telerik.Reporting.DateTimeScaleUnits.Minutes;
                }
            }



            // PageSection items are searched recursively, and both header and footer follow
            // HideHeaderFooter, matching the ShowFooter flag set in the data objects.
            foreach (Telerik.Reporting.ReportItemBase item in report.Items.Find(typeof(Telerik.Reporting.PageSection), true))
            {
                if (item is Telerik.Reporting.PageHeaderSection)
                {
                    item.Visible = !HideHeaderFooter;
                }
                else if (item is Telerik.Reporting.PageFooterSection)
                {
                    item.Visible = !HideHeaderFooter;
                }
            }

            ReportId = reportId;
            return report;
        }

        private void SetGpsMapAndAddress(GroupBasicReportData reportData, IEnumerable<GpsPosition> positions)
        {
            // With no positions no request is sent and LocationImage stays unset.
            if (positions == null || positions.Count() == 0)
            {
                return;
            }

            var client = new RestClient("https://mapservice.example/");
            var request = new RestRequest($"GetStaticMap?code=YOUR_FUNCTION_KEY&type=NoiseTools-GroupReport");

            // Positions are sent as a JSON array of "latitude,longitude" strings in the POST body.
            request.AddJsonBody(positions.Select(x => $"{x.Latitude},{x.Longitude}").ToArray());
            var response = client.Post(request);
            // Only a successful response fills LocationImage with the raw response bytes; a
            // failure leaves the report without a map and raises no error here.
            if (response.IsSuccessful)
            {
                reportData.LocationImage = response.RawBytes;
            }
        }

        private void SetGeneralReportData(Betta.Report.ReportData reportData)
        {
            //Universele reportData
            reportData.Logo = SolvoZo.GUILibrary.Resources.ImageManager.LoadImage("logo");
            // If the custom logo cannot be loaded as a bitmap, the exception is swallowed and
            // CustomLogo stays unset, while the standard logo above still appears.
            if (CustomLogo != null)
            {
                try
                {
                    reportData.CustomLogo = new Bitmap(CustomLogo);
                }
                catch (Exception)
                {
                }
            }
            reportData.Notes = Notes;
            reportData.ShowPerson = ShowPerson;
            reportData.ShowPlace = ShowPlace;
            reportData.ShowProject = ShowProject;
            reportData.ShowFooter = !HideHeaderFooter;
            reportData.Footer = Languages.Language.RenriTecNoiseTools;
            // The QR code needs both ShowQRCode and a group that is not temporary.
            reportData.ShowQr = !Group.IsTemporary && ShowQRCode;
            // The core is cast to GoldfishCore to obtain the group's tracking code; this assumes
            // the generator was created with a GoldfishCore, as the constructor requires.
            reportData.TrackingCode = ((GoldfishCore)core).GetTrackingCode(Group);
            reportData.ShowLocation = ShowLocation;
        }
    }
}
