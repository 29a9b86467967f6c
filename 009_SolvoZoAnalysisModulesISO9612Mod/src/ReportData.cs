/*
 * Holds the values of one report in static fields and exposes them through read-only instance
 * properties, grouped by report page. Because the state is static, every ReportData instance reads
 * the same values. Code in the assembly must assign the internal fields before the properties are
 * read; until then the strings and arrays are null and the numbers are zero.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Security.AccessControl;
using Telerik.Charting;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    public class ReportData
    {
        internal static string name;
        /// <summary>
        /// Stored in hours; the Duration property formats it as a clock time.
        /// </summary>
        internal static double duration;
        internal static string chosenStrategy;
        internal static double overallLEX8h;
        internal static double overallLCPeak;
        internal static double combinedStandardUncertainty;
        internal static double instrumentUncertainty;
        internal static double uncertaintyContribution;
        internal static ReportTableDataItem[] valueDataMeasurements;
        internal static ReportTableDataItem[] valueDataMarkers;
        internal static string taskNames;
        internal static double combinedStandardUncertaintyDuration;
        internal static ReportTableDataItem[] tasksValueData;
        internal static CategoricalDataPoint[] lex8hDataPoints;
        internal static CategoricalDataPoint[] lcpeakDataPoints;
        internal static InstrumentDetailsTableItem[] instrumentDetails;

        #region Overview Page Data
        public string Name
        {
            get { return name; }
        }

        public string Duration
        {
            // The value is converted from hours to a TimeSpan and formatted with the custom "hh"
            // specifier, which shows only the hours part of the day. For example, 1.5 gives
            // "01:30:00", but 25.5 becomes 1.01:30:00 and prints as "01:30:00".
            get { return (TimeSpan.FromHours(duration)).ToString("hh\\:mm\\:ss"); }
        }

        public string ChosenStrategy
        {
            get { return chosenStrategy; }
        }

        public double OverallLEX8h
        {
            get { return overallLEX8h; }
        }

        public double OverallLCPeak
        {
            get { return overallLCPeak; }
        }

        public double CombinedStandardUncertainty
        {
            get { return combinedStandardUncertainty; }
        }

        public double InstrumentUncertainty
        {
            get { return instrumentUncertainty; }
        }

        public double SamplingUncertainty
        {
            // This property reads the uncertaintyContribution field; no field is named after
            // sampling.
            get { return uncertaintyContribution; }
        }

        public ReportTableDataItem[] ValueDataMeasurements
        {
            // These array properties return the stored array itself, not a copy. Element changes
            // made through any instance are seen by all readers.
            get { return valueDataMeasurements; }
        }

        public ReportTableDataItem[] ValueDataMarkers
        {
            get { return valueDataMarkers; }
        }

        public ReportTableDataItem[] TasksValueData
        {
            get { return tasksValueData; }
        }

        public string TaskNames
        {
            get { return taskNames; }
        }

        public double CombinedStandardUncertaintyDuration
        {
            get { return combinedStandardUncertaintyDuration; }
        }
        #endregion



        #region MeasurementDetailsChartPage Data
        public CategoricalDataPoint[] LEX8hDataPoints
        {
            get { return lex8hDataPoints; }
        }

        public CategoricalDataPoint[] LCPeakDataPoints
        {
            get { return lcpeakDataPoints; }
        }
        #endregion

        #region InstrumentDetailsPage Data
        public InstrumentDetailsTableItem[] InstrumentDetails
        {
            get { return instrumentDetails; }
        }
        #endregion
    }
}
