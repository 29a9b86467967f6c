/*
 * Holds the data behind a group report: the group, its measurements, per-measurement series and
 * markers, the summary view layout and a location image. Loading by report ID copies a stored
 * instance from ReportDataManager. The summary table is then expanded into column names, with
 * averaged and dose values split into one column per non-Leq integrator. MeasurementList,
 * SummaryGraphData and Calibrations turn this data into table rows, graph points and before/after
 * calibration lines. The ten SummaryValueNName properties give localised headers, each empty when
 * no measurement has that column's value. The reportId overloads fetch the stored instance and
 * delegate to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Data;
using System.Collections;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Report
{
    public class GroupBasicReportData : ReportData
    {
        public GoldfishGroup Group { get; set; }
        public IList<GoldfishMeasurement> Measurements { get; set; }
        public GroupSummaryViewInfo SummaryView { get; set; }
        public Dictionary<GoldfishMeasurement, List<Betta.Drawing.SeriesBase>> Series { get; set; }
        public Dictionary<GoldfishMeasurement, List<Marker>> Markers { get; set; }
        /// <summary>
        /// Expanded summary column names in display order. It stays null until ProcessSummaryTable
        /// runs, which the reportId constructor and MeasurementList both trigger.
        /// </summary>
        private IList<string> ProcessedSummaryTable { get; set; }

        public byte[] LocationImage { get; set;}

        public GroupBasicReportData() { }

        /// <summary>
        /// After CopyFrom, the stored report's fields are assigned one by one and the column list
        /// is built. The collections are shared with the stored instance, not duplicated.
        /// </summary>
        public GroupBasicReportData(int reportId)
        {
            var rd = ReportDataManager.Get<GroupBasicReportData>(reportId);
            CopyFrom(rd);
            this.Group = rd.Group;
            this.Measurements = rd.Measurements;
            this.SummaryView = rd.SummaryView;
            this.Series = rd.Series;
            this.Markers = rd.Markers;
            this.LocationImage = rd.LocationImage;
            ProcessSummaryTable();
        }

        /// <summary>
        /// Each table entry whose culture condition is empty or passes becomes one column. Lavg,
        /// Dose, EstDose and TWA instead become one column per non-Leq integrator. For example,
        /// with two such integrators whose suffixes are X and Y, "Dose" yields "DoseX" and "DoseY".
        /// With no such integrators, those entries add no column.
        /// </summary>
        private void ProcessSummaryTable()
        {
            ProcessedSummaryTable = new List<string>();
            IList<Betta.Data.Calculation.Integrator> allIntegrators = GetAllIntegrators();
            foreach (SummaryViewInfo.Panel.OptionalDataType item in SummaryView.Table)
            {
                if (string.IsNullOrEmpty(item.CultureCondition) || item.CheckCultureCondition())
                {
                    if (item.Primary == "Lavg" || item.Primary == "Dose" || item.Primary == "EstDose" || item.Primary == "TWA")
                    {
                        foreach(Betta.Data.Calculation.Integrator integrator in allIntegrators)
                        {
                            if(!integrator.IsLeqIntegrator)
                            {
                                string value = item.Primary + integrator.AppendTypeString;
                                ProcessedSummaryTable.Add(value);
                            }
                        }
                    }
                    else
                    {
                        ProcessedSummaryTable.Add(item.Primary);
                    }
                }
            }
        }

        public string Name
        {
            get
            {
                return Group.Name;
            }
        }

        /// <summary>
        /// The before calibration comes from the measurement that starts first, and the after
        /// calibration from the one that ends last. The comparisons are strict, so on a tie the
        /// measurement earlier in the list wins. If the chosen measurement has no calibration
        /// object, that line is left out. An empty group gives an empty list. Offsets print with
        /// two decimals, so 0.2 becomes "0.20 dB".
        /// </summary>
        public IList<Tuple<string, string, string, string>> Calibrations()
        {
            Calibration before = null;
            Calibration after = null;
            DateTime beforeDate = DateTime.MaxValue, afterDate = DateTime.MinValue;
            foreach (GoldfishMeasurement gm in Measurements)
            {
                if (gm.StartTime < beforeDate)
                {
                    beforeDate = gm.StartTime;
                    before = gm.CalibrationBeforeObject;
                }
                if (gm.EndTime > afterDate)
                {
                    afterDate = gm.EndTime;
                    after = gm.CalibrationAfterObject;
                }
            }
            List<Tuple<string, string, string, string>> result = new List<Tuple<string, string, string, string>>();
            if (before != null)
            {
                result.Add(new Tuple<string, string, string, string>(Language.CalibrationBefore, before.Time.ToString(), Language.Offset, before.Offset.ToString("0.00") + " dB"));
            }
            if (after != null)
            {
                result.Add(new Tuple<string, string, string, string>(Language.CalibrationAfter, after.Time.ToString(), Language.Offset, after.Offset.ToString("0.00") + " dB"));
            }
            return result;
        }

        /// <summary>
        /// presentData records, for each of the ten header slots, whether the slot holds a column
        /// that some measurement actually has. Each row receives it together with the raw
        /// SummaryView.Table and that measurement's series and markers, which are null when the
        /// dictionaries lack the measurement.
        /// </summary>
        public IList<MeasurementListItem> MeasurementList()
        {
            if (ProcessedSummaryTable == null)
            {
                ProcessSummaryTable();
            }
            IList<Betta.Data.Calculation.Integrator> allIntegrators = GetAllIntegrators();
            List<bool> presentData = new List<bool>();
            for (int c = 0; c < 10; c++)
            {
                presentData.Add(GetSummaryValueName(c).Length > 0);
            }
            List<MeasurementListItem> result = new List<MeasurementListItem>();
            foreach (GoldfishMeasurement gm in Measurements)
            {
                IList<SeriesBase> graphData = null;
                if (Series.ContainsKey(gm)) graphData = Series[gm];
                IList<Marker> markerData = null;
                if (Markers.ContainsKey(gm)) markerData = Markers[gm];
                result.Add(new MeasurementListItem(gm, SummaryView.Table, graphData, markerData, allIntegrators, presentData));
            }
            return result;
        }

        /// <summary>
        /// Each graph value becomes two points per measurement, at its start and at its end, with
        /// the same value, giving one flat segment per measurement. Only Lavg and TWA are expanded
        /// per integrator here, and a value a measurement lacks adds no points.
        /// </summary>
        public IList<MeasurementGraphItem> SummaryGraphData()
        {
            List<MeasurementGraphItem> result = new List<MeasurementGraphItem>();
            foreach (SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType item in SummaryView.Graph)
            {
                if (string.IsNullOrEmpty(item.CultureCondition) || item.CheckCultureCondition())
                {
                    var values = new List<string>();
                    if (item.Primary == "Lavg" || item.Primary == "TWA")
                    {
                        foreach (Betta.Data.Calculation.Integrator integrator in GetAllIntegrators())
                        {
                            if (!integrator.IsLeqIntegrator)
                            {
                                var val = item.Primary + integrator.AppendTypeString;
                                values.Add(val);
                            }
                        }
                    }
                    else
                    {
                        values.Add(item.Primary);
                    }

                    foreach (string value in values)
                    {
                        foreach (GoldfishMeasurement gm in Measurements)
                        {
                            SolvoZo.Betta.Data.AcousticValue av = gm.GetValue(value);
                            if (av != null)
                            {
                                float v = ValueHelper.ToSingle(av);
                                result.Add(new MeasurementGraphItem() { Series = av.Name, Time = gm.StartTime, Value = v });
                                result.Add(new MeasurementGraphItem() { Series = av.Name, Time = gm.EndTime, Value = v });
                            }
                        }
                    }
                }
            }

            // Adjacent points are nudged apart: a point at the same time as the next one, or up to
            // 5 s after it, moves to 1 s before it. For example, an end at 10:00:02 followed by a
            // start at 10:00:00 moves the end to 09:59:59. Only neighbours in list order are
            // compared, including across series boundaries.
            for (int c = 0; c < result.Count - 1; c++)
            {
                if (result[c].Time.Subtract(result[c + 1].Time).TotalSeconds >= 0 && result[c].Time.Subtract(result[c + 1].Time).TotalSeconds < 5)
                {
                    result[c].Time = result[c + 1].Time.AddSeconds(-1);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the distinct integrators across all measurements, compared with
        /// CompleteEqualityComparer, in first-seen order. That order fixes the order of the
        /// expanded columns and graph series.
        /// </summary>
        private IList<Betta.Data.Calculation.Integrator> GetAllIntegrators()
        {
            IList<Betta.Data.Calculation.Integrator> allIntegrators = new List<Betta.Data.Calculation.Integrator>();
            foreach (GoldfishMeasurement gm in Measurements)
            {
                foreach (Betta.Data.Calculation.Integrator integrator in gm.Integrators)
                {
                    if (!allIntegrators.Contains(integrator, new Betta.Data.Calculation.Integrator.CompleteEqualityComparer()))
                    {
                        allIntegrators.Add(integrator);
                    }
                }
            }
            return allIntegrators;
        }

        /// <summary>
        /// These overloads ignore this instance's state and work on the stored report with the
        /// given ID.
        /// </summary>
        public IList<Tuple<string, string, string, string>> Calibrations(int reportId)
        {
            return ReportDataManager.Get<GroupBasicReportData>(reportId).Calibrations();
        }

        public IList<MeasurementListItem> MeasurementList(int reportId)
        {
            return ReportDataManager.Get<GroupBasicReportData>(reportId).MeasurementList();
        }

        public IList<MeasurementGraphItem> SummaryGraphData(int reportId)
        {
            return ReportDataManager.Get<GroupBasicReportData>(reportId).SummaryGraphData();
        }

        /// <summary>
        /// Only these exact names get a localised label and unit. Any other name, including one
        /// with an integrator suffix appended, is returned unchanged, and an empty name stays
        /// empty.
        /// </summary>
        private string LocalisedAndUnitAddedToHeaders(string value)
        {
            if (value == "Lavg")
            {
                return Languages.Language.Lavg + " (dB)";
            }
            else if (value == "LAeq")
            {
                return Squid.Languages.Language.LAeq + " (dB)";
            }
            else if (value == "LCPeak")
            {
                return Languages.Language.LCPeak + " (dB)";
            }
            else if (value == "Dose")
            {
                return Languages.Language.Dose + " (%)";
            }
            else if (value == "EstDose")
            {
                return Languages.Language.EstDose + " (%)";
            }
            else if (value == "TWA")
            {
                return Languages.Language.TWA + " (dB)";
            }
            return value;
        }

        /// <summary>
        /// The ten header properties read fixed slots 0 to 9 of the expanded table. A slot past its
        /// end, or one with no data, gives an empty header.
        /// </summary>
        public string SummaryValue1Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(0));
            }
        }

        public string SummaryValue2Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(1));
            }
        }

        public string SummaryValue3Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(2));
            }
        }

        public string SummaryValue4Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(3));
            }
        }

        public string SummaryValue5Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(4));
            }
        }

        public string SummaryValue6Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(5));
            }
        }

        public string SummaryValue7Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(6));
            }
        }

        public string SummaryValue8Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(7));
            }
        }

        public string SummaryValue9Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(8));
            }
        }

        public string SummaryValue10Name
        {
            get
            {
                return LocalisedAndUnitAddedToHeaders(GetSummaryValueName(9));
            }
        }

        /// <summary>
        /// Returns the column name only if at least one measurement has a value for it, otherwise
        /// an empty string. ProcessedSummaryTable must already be built, and each name must be at
        /// least two characters long for the prefix test.
        /// </summary>
        private string GetSummaryValueName(int index)
        {
            if (index >= this.ProcessedSummaryTable.Count)
            {
                return "";
            }
            String value = this.ProcessedSummaryTable[index];
            bool present = false;
            foreach (GoldfishMeasurement m in Measurements)
            {
                if (value.Substring(0, 2) == "Ln")
                {
                    //index is next element after string
                    int v = int.Parse(value.Substring(2)) - 1;
                    if (!float.IsNaN(m.Lns[v].ToSingle()))
                    {
                        present = true;
                        break;
                    }
                }
                else
                {
                    // Other names are matched against AcousticValue.Name, not against the Detail
                    // key.
                    foreach (KeyValuePair<string, AcousticValue> av in m.Detail)
                    {
                        if (av.Value.Name == value)
                        {
                            present = true;
                            break;
                        }
                    }
                }
                if (present)
                {
                    break;
                }
            }
            if (!present)
            {
                return "";
            }
            return value;
        }
    }
}
