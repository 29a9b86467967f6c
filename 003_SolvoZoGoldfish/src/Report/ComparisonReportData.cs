/*
 * Turns two stored measurements into the data a comparison report binds to: name, instrument,
 * start time and duration for each side, an octave or third-octave band chart, and a table of
 * matching values with their differences. The chart data is rebuilt from MeasurementLeft and
 * MeasurementRight on every call, and ShowThird picks which band set is used. The table starts
 * from the options in SummaryView.Table. Options that accept an integrator are expanded once for
 * each distinct integrator found in either measurement. A row is kept only when both measurements
 * hold the value. The overloads that take a report id load another stored report through
 * ReportDataManager and run the same calculation on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Report;
using static SolvoZo.Betta.Data.SummaryViewInfo.Panel;
using SolvoZo.Goldfish.Data;
using System.Windows.Controls;
using System.Windows;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Report
{
    public class ComparisonReportData : ReportData
    {
        /// <summary>
        /// Left-hand side of the comparison. The L-suffixed properties and the chart and table
        /// builders read it directly, so it must be set before any of them is used.
        /// </summary>
        public GoldfishMeasurement MeasurementLeft {get;set;}

        /// <summary>
        /// Right-hand side of the comparison. ComparisonList subtracts the left value from this
        /// one.
        /// </summary>
        public GoldfishMeasurement MeasurementRight {get;set;}

        /// <summary>
        /// When true, OctaveGraphData uses third-octave bands and series names beginning with
        /// "Third". Otherwise it uses whole-octave bands and names beginning with "Octave".
        /// </summary>
        public bool ShowThird {get;set;}

        /// <summary>
        /// Its Table decides which values ComparisonList looks up and in what order.
        /// </summary>
        public GroupSummaryViewInfo SummaryView {get;set;}

        /// <summary>
        /// Leaves every property unset, so the measurements, ShowThird and SummaryView must be
        /// assigned before the report data is read.
        /// </summary>
        public ComparisonReportData()
        {
        }

        /// <summary>
        /// Constructor which loads values using the id of a previous report
        /// </summary>
        /// <param name="reportId">Id of a previous comparison report</param>
        public ComparisonReportData(int reportId)
        {
            // CopyFrom restores the base ReportData state. This class's own properties are
            // assigned one by one below, so any property added to the class must also be added
            // here or it is lost when a report is reloaded.
            ComparisonReportData rData = ReportDataManager.Get<ComparisonReportData>(reportId);

            CopyFrom(rData);

            MeasurementLeft = rData.MeasurementLeft;
            MeasurementRight = rData.MeasurementRight;
            ShowThird = rData.ShowThird;
            SummaryView = rData.SummaryView;
        }

        public IList<OctaveGraphItem> octaveGraphDataList;

        /// <summary>
        /// The octave data for the compared measurements.
        /// </summary>
        public IList<OctaveGraphItem> OctaveGraphDataList
        {
            // Calls OctaveGraphData on every read and does not cache the result, so the list
            // always reflects the current measurements and ShowThird.
            get
            {
                return OctaveGraphData();
            }
        }
                
        public string NameL
        {
            get { return MeasurementLeft.Name; }
        }

        public string InstrumentL
        {
            get { return MeasurementLeft.Instrument; }
        }

        public DateTime TimeL
        {
            get { return MeasurementLeft.StartTime; }
        }

        public TimeSpan DurationL
        {
            get { return MeasurementLeft.Duration; }
        }

        public string NameR
        {
            get { return MeasurementRight.Name; }
        }

        public string InstrumentR
        {
            get { return MeasurementRight.Instrument; }
        }

        public DateTime TimeR
        {
            get { return MeasurementRight.StartTime; }
        }

        public TimeSpan DurationR
        {
            get { return MeasurementRight.Duration; }
        }

        /// <summary>
        /// Adds three series per band set, in this order: every left value, then every right value,
        /// then the lower of the two for each band. For example, a band read as 62.0 on the left
        /// and 58.5 on the right gives a Min entry of 58.5.
        /// </summary>
        public IList<OctaveGraphItem> OctaveGraphData()
        {
            List<OctaveGraphItem> charData = new List<OctaveGraphItem>();

            if (ShowThird)
            {
                OctaveHelper.ThirdOctaveBand[] thirdBands = OctaveHelper.GetThirdOctaveBands();

                foreach (var band in thirdBands)
                {
                    // A band missing from a measurement still produces an entry, with whatever
                    // ValueHelper.ToSingle returns for that value.
                    AcousticValue av = MeasurementLeft.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "ThirdLeft", Band = band.FullName, Value = ValueHelper.ToSingle(av) });
                }
                foreach (var band in thirdBands)
                {
                    AcousticValue av = MeasurementRight.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "ThirdRight", Band = band.FullName, Value = ValueHelper.ToSingle(av) });
                }
                foreach (var band in thirdBands)
                {
                    AcousticValue avL = MeasurementLeft.GetValue(band.StorageName);
                    AcousticValue avR = MeasurementRight.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "ThirdMin", Band = band.FullName, Value = Math.Min(ValueHelper.ToSingle(avL), ValueHelper.ToSingle(avR)) });
                }
            }
            else
            {
                OctaveHelper.OctaveBand[] bands = OctaveHelper.GetOctaveBands();

                foreach (var band in bands)
                {
                    AcousticValue av = MeasurementLeft.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "OctaveLeft", Band = band.FullName, Value = ValueHelper.ToSingle(av) });
                }

                foreach (var band in bands)
                {
                    AcousticValue av = MeasurementRight.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "OctaveRight", Band = band.FullName, Value = ValueHelper.ToSingle(av) });
                }

                foreach (var band in bands)
                {
                    AcousticValue avL = MeasurementLeft.GetValue(band.StorageName);
                    AcousticValue avR = MeasurementRight.GetValue(band.StorageName);
                    charData.Add(new OctaveGraphItem() { Series = "OctaveMin", Band = band.FullName, Value = Math.Min(ValueHelper.ToSingle(avL), ValueHelper.ToSingle(avR)) });
                }
            }

            // Becomes true as soon as any entry, in any series, is above zero.
            bool shouldClear = false;

            foreach (var octaveGraphItem in charData)
            {
                if (octaveGraphItem.Value > 0)
                {
                    shouldClear = true;
                    break;
                }
            }

            // If no entry is positive, the whole list is emptied, so the caller receives no series
            // rather than a chart of zero or negative bands.
            if (!shouldClear)
            {
                charData.Clear();
            }

            return charData;
        }

        /// <summary>
        /// Merges the integrators of both measurements, left first, keeping the first of any pair
        /// that Integrator.CompleteEqualityComparer treats as equal. The result therefore holds
        /// each configuration once, in first-seen order.
        /// </summary>
        private IList<Integrator> GetAllIntegrators()
        {
            GoldfishMeasurement[] measurements = new GoldfishMeasurement[] { MeasurementLeft, MeasurementRight };
            List<Integrator> allIntegrators = new List<Integrator>();

            // Need all distinct integrator (but not its specific values)
            foreach (var measurement in measurements)
            {
                foreach (Integrator integrator in measurement.Integrators)
                {
                    if (!allIntegrators.Contains(integrator, new Integrator.CompleteEqualityComparer()))
                    {
                        allIntegrators.Add(integrator);
                    }
                }
            }

            return allIntegrators;
        }

        /// <summary>
        /// Builds one row per summary value that both measurements contain. Rows follow the order
        /// of SummaryView.Table, and each expanded option follows integrator order.
        /// </summary>
        public IList<ComparisonTableValue> ComparisonList()
        {
            IList<Integrator> allIntegrators = GetAllIntegrators();

            // Get relevant data for each option in summary table
            List<string> tmpSummaryTable = new List<string>();
            foreach (OptionalDataType option in SummaryView.Table)
            {
                // Check for culture conditions
                if (string.IsNullOrEmpty(option.CultureCondition) || option.CheckCultureCondition())
                {
                    // These names can be provided with an integrator, so need to check that there
                    // is one before using them, and apply to all
                    if ((option.Primary == "Lavg" || option.Primary == "Dose" ||
                        option.Primary == "EstDose" || option.Primary == "TWA"))
                    {
                        foreach (Integrator integrator in allIntegrators)
                        {
                            // Can't add leq types
                            if (!integrator.IsLeqIntegrator)
                            {
                                string itemName = option.Primary + integrator.AppendTypeString;
                                tmpSummaryTable.Add(itemName);
                            }
                        }
                    }
                    else
                    {
                        tmpSummaryTable.Add(option.Primary);
                    }
                }
            }

            List<ComparisonTableValue> returnValues = new List<ComparisonTableValue>();

            // A name missing from either measurement is skipped, so the table can be shorter than
            // the expanded list of names.
            foreach (string name in tmpSummaryTable)
            {
                AcousticValue left = MeasurementLeft.GetValue(name);
                AcousticValue right = MeasurementRight.GetValue(name);

                if (left != null && right != null)
                {
                    // The row label is the localised name of the left value. Its units are
                    // appended in parentheses unless they are an empty string.
                    string valueName = StringManager.GetString(left.Name);
                    if (left.Units != "")
                    {
                        valueName += " (" + left.Units + ")";
                    }
                    // Diff is right minus left. For example, a left value of 85.2 and a right
                    // value of 88.0 give 2.8, and a quieter right side gives a negative value.
                    returnValues.Add(new ComparisonTableValue(
                        valueName,
                        ValueHelper.ToSingle(left),
                        ValueHelper.ToSingle(right),
                        ValueHelper.ToSingle(right) - ValueHelper.ToSingle(left)
                        ));
                }
            }

            return returnValues;
        }

        /// <summary>
        /// Helper function which returns the OctaveGraphData list for another comparison report.
        /// </summary>
        /// <param name="reportId">Id of another comparison report</param>
        /// <returns>The OctaveGraphData list for the other report</returns>
        public IList<OctaveGraphItem> OctaveGraphData(int reportId)
        {
            // Loads a separate stored report and builds its chart, without using or changing this
            // instance.
            return ReportDataManager.Get<ComparisonReportData>(reportId).OctaveGraphData();
        }

        /// <summary>
        /// Helper function which returns the comparison list for another comparison report.
        /// </summary>
        /// <param name="reportId">Id of another comparison report</param>
        /// <returns>The ComparisonList for the other report</returns>
        public IList<ComparisonTableValue> ComparisonList(int reportId)
        {
            // Loads a separate stored report and builds its table, without using or changing this
            // instance.
            return ReportDataManager.Get<ComparisonReportData>(reportId).ComparisonList();
        }
    }

    /// <summary>
    /// One row of the comparison table: Value1 comes from the left measurement, Value2 from the
    /// right, and Diff is Value2 minus Value1 as set by ComparisonList.
    /// </summary>
    public class ComparisonTableValue
    {
        public string Name { get; set; }
        public double Value1 { get; set; }
        public double Value2 { get; set; }
        public double Diff { get; set; }

        public ComparisonTableValue(string name, double value1, double value2, double diff)
        {
            Name = name;
            Value1 = value1;
            Value2 = value2;
            Diff = diff;
        }
    }
}
