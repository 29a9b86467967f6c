/*
 * Assembles an exposure report from a list of selected measurement items. Each item is wrapped in
 * a per-row ExposureListItem, and the values across all items are combined into report totals:
 * daily and weekly exposure, an overall level, an optional assumed level under hearing protection,
 * the highest peak and maximum, and the total duration. The labels shown for the exposure figures
 * depend on the data type of the first item and on the current culture. Fixed action levels and a
 * peak limit are exposed as constants for the report template. Everything is calculated when it is
 * read, from the Measurements list and the UseAssumedLevel flag.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Report
{
    public class ExposureReportData : ReportData
    {

        /// <summary>
        /// List of measurements whose exposure is available
        /// </summary>
        public IList<ExposureMeasurementItem> Measurements { get; set; }

        /// <summary>
        /// Passed to every ExposureListItem. It also decides whether the report-level AssumedLevel
        /// is calculated or left as NaN.
        /// </summary>
        public bool UseAssumedLevel { get; set; }

        public ExposureReportData()
        {
        }

        /// <summary>
        /// Constructor which loads values using the id of a previous report
        /// </summary>
        /// <param name="reportId">Id of a previous exposure report</param>
        public ExposureReportData(int reportId)
        {
            // Same reload pattern as the comparison report: CopyFrom restores the base state, and
            // the two subclass properties are assigned explicitly.
            ExposureReportData rData = ReportDataManager.Get<ExposureReportData>(reportId);

            CopyFrom(rData);

            Measurements = rData.Measurements;
            UseAssumedLevel = rData.UseAssumedLevel;
        }

        /// <summary>
        /// Creates a IList of ExposureListItems for each measurement
        /// </summary>
        public IList<ExposureListItem> MeasurementList()
        {
            // Creates new wrappers on each call, in the same order as Measurements, all sharing
            // the current UseAssumedLevel value.
            List<ExposureListItem> list = new List<ExposureListItem>();

            foreach (ExposureMeasurementItem emi in Measurements)
            {
                list.Add(new ExposureListItem(emi, UseAssumedLevel));
            }

            return list;
        }

        /// <summary>
        /// Helper function which returns the MeasurementList for another exposure report.
        /// </summary>
        /// <param name="reportId">Id of another exposure report</param>
        /// <returns>The MeasurementList for the other report</returns>
        public IList<ExposureListItem> MeasurementList(int reportId)
        {
            return ReportDataManager.Get<ExposureReportData>(reportId).MeasurementList();
        }

        /// <summary>
        /// The number of meaurements which have been selected
        /// </summary>
        public int MeasurementCount
        {
            get { return Measurements.Count; }
        }

        /// <summary>
        /// Total daily exposure, which is a combination of the daily exposures
        /// available from the individual measurements
        /// </summary>
        public double DailyExposure
        {
            get
            {
                // The first argument selects the daily total here (true) and the weekly total
                // below (false). The combining itself is done by
                // ExposureMeasurementItem.TotalExposure.
                return ExposureMeasurementItem.TotalExposure(true, Measurements);
            }
        }

        /// <summary>
        /// Total weekly exposure, which is a combination of the weekly exposures
        /// available from the individual measurements
        /// </summary>
        public double WeeklyExposure
        {
            get
            {
                return ExposureMeasurementItem.TotalExposure(false, Measurements);
            }
        }

        /// <summary>
        /// The label depends only on the first measurement. A data type beginning with "Lavg" gives
        /// TWA. Otherwise the en-GB culture gets LEPd and every other culture gets an LEX label
        /// with hours appended. With no measurements, the label falls back to LEPd.
        /// </summary>
        public string DailyExposureName
        {
            get
            {
                if (Measurements != null && Measurements.Count > 0)
                {
                    if (Measurements[0].DataType.StartsWith("Lavg"))
                    {
                        return Languages.Language.TWA;
                    }
                    else
                    {
                        if (LocalisationHelper.GetCurrentCulture().Name == "en-GB")
                        {
                            return Languages.Language.LEPd;
                        }
                        else
                        {
                            // Divides Maximum by 3600 to get the hours suffix. For example, a
                            // Maximum of 28800 produces "LEX,8".
                            return "LEX," + (Measurements[0].Maximum/3600).ToString();
                        }
                    }
                }
                else
                {
                    return Languages.Language.LEPd;
                }
            }
        }

        /// <summary>
        /// Follows the same selection as DailyExposureName, but the non-en-GB label is plain "LEX"
        /// with no hours suffix.
        /// </summary>
        public string WeeklyExposureName
        {
            get
            {
                if (Measurements != null && Measurements.Count > 0)
                {
                    if (Measurements[0].DataType.StartsWith("Lavg"))
                    {
                        return Languages.Language.TWA;
                    }
                    else
                    {
                        if (LocalisationHelper.GetCurrentCulture().Name == "en-GB")
                        {
                            return Languages.Language.LEPw;
                        }
                        else
                        {
                            return "LEX";
                        }
                    }
                }
                else
                {
                    return Languages.Language.LEPw;
                }
            }
        }

        /// <summary>
        /// Pairs each measurement's level with its duration in seconds and lets
        /// Converter.CombineLeq merge the pairs. Every measurement contributes here, whatever its
        /// data type.
        /// </summary>
        public double Level
        {
            get
            {
                List<Tuple<float, float>> combineArray = new List<Tuple<float, float>>();

                foreach (var measurement in Measurements)
                {
                    combineArray.Add(Tuple.Create(measurement.Level, (float)measurement.Duration.TotalSeconds));
                }

                return Converter.CombineLeq(combineArray);
            }
        }

        /// <summary>
        /// Uses the first measurement's data type as the label for Level, and "LAeq" when the list
        /// is null or empty.
        /// </summary>
        public string LevelName
        {
            get
            {
                if(Measurements!=null && Measurements.Count > 0)
                {
                    return Measurements[0].DataType;
                }
                else
                {
                    return "LAeq";
                }
            }
        }

        public double AssumedLevel
        {
            get
            {
                // With the flag off, NaN is returned without looking at the measurements.
                if (!UseAssumedLevel)
                {
                    return double.NaN;
                }

                List<Tuple<float, float>> combineArray = new List<Tuple<float, float>>();

                foreach (var measurement in Measurements)
                {
                    // Measurements with no selected defender, or whose defender's assumed level is
                    // NaN, are left out. Only the remaining levels and durations are combined.
                    if(measurement.Measurement.SelectedDefender!=null && 
                        !float.IsNaN(measurement.Measurement.SelectedDefender.AssumedLevel))
                    {
                        combineArray.Add(
                            Tuple.Create(
                                measurement.Measurement.SelectedDefender.AssumedLevel, (float)measurement.Duration.TotalSeconds));
                    }
                }

                return Converter.CombineLeq(combineArray);
            }
        }

        /// <summary>
        /// Highest peak among the underlying measurements. Unlike Level, no duration weighting is
        /// applied.
        /// </summary>
        public double LCPeak
        {
            get
            {
                return Measurements.Max(x => x.Measurement.LCPeak);
            }
        }

        public double LAFMax
        {
            get
            {
                return Measurements.Max(x => x.Measurement.LAFMax);
            }
        }

        /// <summary>
        /// Sum of the item durations in seconds. An empty list gives TimeSpan.Zero.
        /// </summary>
        public override TimeSpan Duration { 
            get
            {
                return TimeSpan.FromSeconds(Measurements.Sum(x => x.Duration.TotalSeconds));
            }
        }

        /// <summary>
        /// The exposure limit at which employees are provided with hearing protection
        /// </summary>
        public double LowerExposureAL
        {
            // Fixed value, independent of culture and of the selected measurements, as are the
            // other action levels and limits below.
            get
            {
                return 80;
            }
        }

        /// <summary>
        /// The exposure limit at which a hearing protection zone exists and employees must
        /// wear hearing protection
        /// </summary>
        public double UpperExposureAL
        {
            get
            {
                return 85;
            }
        }

        /// <summary>
        /// The peak limit at which employees are provided with hearing protection
        /// </summary>
        public double LowerPeakAL
        {
            get
            {
                return 135;
            }
        }

        /// <summary>
        /// The peak limit at which a hearing protection zone exists and employees must
        /// wear hearing protection
        /// </summary>
        public double UpperPeakAL
        {
            get
            {
                return 137;
            }
        }

        /// <summary>
        /// Fixed constant with the same form as the action levels above.
        /// </summary>
        public double PeakLimit
        {
            get
            {
                return 140;
            }
        }
    }

    /// <summary>
    /// Read-only row view over one ExposureMeasurementItem. Each property reads through to the
    /// wrapped item when it is accessed, so later changes to that item show up in the row.
    /// </summary>
    public class ExposureListItem
    {
        private ExposureMeasurementItem emi;
        private bool useAssumedLevel;
        public ExposureListItem(ExposureMeasurementItem emi, bool useAssumedLevel)
        {
            this.emi = emi;
            this.useAssumedLevel = useAssumedLevel;
        }

        public string Name
        {
            get
            {
                return emi.Measurement.Name;
            }
        }

        public double Exposure
        {
            get
            {
                // Returns the item's Lex value under the name Exposure.
                return emi.Lex;
            }
        }

        public double FractionalExposure
        {
            get
            {
                return emi.FracExposure;
            }
        }

        public double Level
        {
            get
            {
                return emi.Level;
            }
        }

        public string LevelName
        {
            get
            {
                return emi.DataType;
            }
        }

        public bool UseAssumedLevel {
            get { return useAssumedLevel; }
        }

        /// <summary>
        /// NaN unless assumed levels are enabled for the report and the measurement has a selected
        /// defender. A defender's own NaN level is passed through unchanged.
        /// </summary>
        public double AssumedLevel
        {
            get
            {
                if (useAssumedLevel && emi.Measurement.SelectedDefender != null)
                {
                    return emi.Measurement.SelectedDefender.AssumedLevel;
                }
                else
                {
                    return double.NaN;
                }
            }
        }

        public double LCPeak
        {
            get
            {
                return emi.Measurement.LCPeak;
            }
        }

        public double LAFMax
        {
            get
            {
                return emi.Measurement.LAFMax;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return emi.Duration;
            }
        }

        public string Defender
        {
            get
            {
                // Comes from the item's own SelectedDefender value, not from the measurement's
                // SelectedDefender object that AssumedLevel reads.
                return emi.SelectedDefender;
            }
        }
    }
}
