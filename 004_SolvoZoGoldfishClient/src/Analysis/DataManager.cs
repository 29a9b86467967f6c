/*
 * Wraps a GoldfishCore for analysis plugins. It turns stored time-history blocks into continuous
 * per-sample lists that start at the measurement start, passes level calculations to Converter,
 * and runs periodic calculations through one engine built in the constructor. It also answers
 * questions about instruments and markers. Each time-history method takes timestamped blocks from
 * the core, fills the gap before each block with placeholder samples, then appends that block's
 * values. PeriodicCalculation returns the engine's Results right after each Calculate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using SolvoZo.Goldfish.Data;
using SolvoZo.SMS.Error;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Goldfish.Client.Analysis
{
    public class DataManager
    {
        private GoldfishCore core;
        /// <summary>
        /// Created once per DataManager and reused by every PeriodicCalculation call.
        /// </summary>
        private SolvoZo.Betta.PeriodicCalculation.Engine pcEngine;

        internal DataManager(GoldfishCore core)
        {
            this.core = core;
            this.pcEngine = new SolvoZo.Betta.PeriodicCalculation.Engine(core);
        }
        /// <summary>
        /// Gets the time history data, padding gaps between stored blocks.
        /// </summary>
        public IList<float> GetTimeHistory(GoldfishMeasurement measurement, string type, out double storageRate)
        {
            var list = new List<float>();

            List<Marker> markers = new List<Marker>();
            // Each tuple holds a block's start time and its stored samples. The storageRate
            // returned by the core sets the sample spacing used below.
            IList<Tuple<DateTime, IList<float>>> timeHistory = core.GetTimeHistory(measurement, type, out storageRate, markers);
            if (timeHistory != null && timeHistory.Count > 0)
            {
                DateTime prev = measurement.StartTime;
                // v is the sample interval in seconds, rounded to four decimals. For example, a
                // storage rate of 8 per second gives v = 0.125.
                double v = Math.Round(1.0 / storageRate, 4);
                foreach (var data in timeHistory)
                {

                    var dt = data.Item1;
                    var l = data.Item2;

                    // secs counts the sample slots between the end of the previous block and the
                    // start of this one. For example, prev 10:00:00 and dt 10:00:01 with v = 0.125
                    // gives 8 padding samples. Because the loop runs while i < secs, a fraction
                    // rounds up (8.2 gives 9), and a zero or negative gap adds none.
                    var secs = dt.Subtract(prev).TotalSeconds / v;
                    for (int i = 0; i < secs; i++)
                    {
                        // Gaps in the broadband history are filled with 0.
                        list.Add(0f);
                    }
                    list.AddRange(l);
                    // prev moves to the end of this block, which is its start plus v times its
                    // sample count. For example, 80 samples at 0.125 s end 10 s after dt.
                    prev = Converter.AddSecondsAccurately(dt, (v * l.Count));
                }
            }

            return list;
        }
        /// <summary>
        /// Gets the octave time history data, padding gaps between stored blocks.
        /// </summary>
        public IList<IList<float>> GetOctaveTimeHistory(GoldfishMeasurement measurement, out string[] bands, out double storageRate)
        {
            var list = new List<IList<float>>();

            string obands;
            // Follows the same grid logic as GetTimeHistory. Here each block's raw data is first
            // decoded into per-band level rows using the band description obands.
            var timeHistory = core.GetOctaveTimeHistory(measurement, out storageRate, out obands);
            bands = OctaveHelper.GetOctaveBands(obands).Select(x => x.FullName).ToArray();
            // This single zero-filled array, one value per band, is added for every padding row,
            // so all padding rows are the same object.
            var nans = new float[bands.Length];
            if (timeHistory != null && timeHistory.Count > 0)
            {
                DateTime prev = measurement.StartTime;
                double v = Math.Round(1.0 / storageRate, 4);
                foreach (var data in timeHistory)
                {

                    var dt = data.Item1;
                    var d = data.Item2;

                    var secs = dt.Subtract(prev).TotalSeconds / v;
                    for (int i = 0; i < secs; i++)
                    {
                        list.Add(nans);
                    }
                    var l = OctaveTHHelper.ReadLevels(d, obands);
                    list.AddRange(l);
                    // prev advances by the number of decoded rows, so each row is taken to fill
                    // one sample interval.
                    prev = Converter.AddSecondsAccurately(dt, (v * l.Count));
                }
            }

            return list;
        }

        /// <summary>
        /// Gets the third octave time history data, padding gaps between stored blocks.
        /// </summary>
        public IList<IList<float>> GetThirdOctaveTimeHistory(GoldfishMeasurement measurement, out string[] bands, out double storageRate, bool useFullName3 = false)
        {
            var list = new List<IList<float>>();

            string obands;
            var timeHistory = core.GetThirdOctaveTimeHistory(measurement, out storageRate, out obands);
            // useFullName3 only chooses which band label is returned; the levels are unaffected.
            if (useFullName3)
            {
                bands = OctaveHelper.GetThirdOctaveBands(obands).Select(x => x.FullName3).ToArray();
            }
            else
            {
                bands = OctaveHelper.GetThirdOctaveBands(obands).Select(x => x.FullName).ToArray();
            }

            var nans = new float[bands.Length];
            if (timeHistory != null && timeHistory.Count > 0)
            {
                DateTime prev = measurement.StartTime;
                double v = Math.Round(1.0 / storageRate, 4);
                foreach (var data in timeHistory)
                {

                    var dt = data.Item1;
                    var d = data.Item2;

                    var secs = dt.Subtract(prev).TotalSeconds / v;
                    for (int i = 0; i < secs; i++)
                    {
                        list.Add(nans);
                    }
                    var l = OctaveTHHelper.ReadLevels(d, obands);
                    list.AddRange(l);
                    prev = Converter.AddSecondsAccurately(dt, (v * l.Count));
                }
            }

            return list;
        }

        public float CalculateLeq(IList<float> data)
        {
            return Converter.RecalculateLeq(data, data.Count, 0, data.Count, false)[0];
        }

        /// <summary>
        /// Calculates an overall level by combining the given levels.
        /// </summary>
        public float CalculateLeq(IList<Tuple<float, float>> data)
        {
            return Converter.CombineLeq(data);
        }

        public IList<SolvoZo.Betta.PeriodicCalculation.Result> PeriodicCalculation(SolvoZo.Betta.PeriodicCalculation.PeriodType periodType, 
            TimeSpan repeatPeriod, IList<TimeSpan?> fixedPeriods, 
            IList<SolvoZo.Betta.PeriodicCalculation.Calculation> calculations, IList<GoldfishMeasurement> measurements)
        {
            // st starts at MaxValue and et at MinValue so the first measurement sets both. With an
            // empty list they keep these extremes and are passed on as they are.
            DateTime st = DateTime.MaxValue;
            DateTime et = System.DateTime.MinValue;
            foreach (var item in measurements)
            {
                if (item.StartTime < st)
                {
                    st = item.StartTime;
                }
                if (item.EndTime > et)
                {
                    et = item.EndTime;
                }
            }

            DateTime calcSt = st;
            if (periodType == SolvoZo.Betta.PeriodicCalculation.PeriodType.Periodic)
            {
                double min = repeatPeriod.TotalMinutes;
                // For Periodic, calcSt moves forward to the next multiple of the repeat period
                // counted from midnight. For example, a start of 10:07 with 15 minutes gives 607 %
                // 15 = 7, diff = 8, calcSt = 10:15. A start already on a boundary, such as 10:15,
                // gives diff = 15 and moves a full period to 10:30.
                double diff = min - ((st.TimeOfDay.TotalMinutes) % min);
                calcSt = calcSt.AddMinutes(diff);
            }
            // Both the earliest data start st and the aligned start calcSt are passed, and marker
            // usage is NONE.
            pcEngine.Calculate(
                st,
                calcSt,
                et,
                periodType,
                repeatPeriod,
                fixedPeriods,
                SolvoZo.Betta.PeriodicCalculation.MarkerUsage.NONE,
                false,
                null,
                calculations,
                measurements.ToList<MeasurementBase>());

            return pcEngine.Results;
        }

        public bool UsedClass2Optimus(GoldfishMeasurement meas)
        {
            string type = core.AllInstrumentsDict[meas.Instrument].type;
            // Any type containing the character "2" counts as class 2, as do the exact types
            // listed.
            if (type.Contains("2") || type == "CR:191" || type == "CR:194BE" || type == "CR:199D" || type == "NNR-P-A2" ||
               type == "NNR-L-A2")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool UsedClass1Optimus(GoldfishMeasurement meas)
        {
            // Class 1 is defined as every instrument that is not class 2.
            return !UsedClass2Optimus(meas);

        }

        public string GetInstrumentTypeString(GoldfishMeasurement measurement)
        {
            // Splits the instrument description on commas and returns the second field with
            // leading spaces trimmed. If there is no comma, the result is empty.
            var vals = measurement.GetInstrumentWithType(core.AllInstrumentsDict).Split(',');
            if (vals.Count() > 1)
            {
                return vals[1].TrimStart(' ');
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns a list of all the markers contained in the measurement.
        /// </summary>
        public List<Marker> GetMarkersFromMeasurement(GoldfishMeasurement measurement)
        {
            return measurement.GetTHAudioMarkers(this.core, false);
        }

        /// <summary>
        /// Returns TH markers of type User.
        /// </summary>
        public List<Marker> GetUserMarkersFromMeasurement(GoldfishMeasurement measurement)
        {
            // Uses the same marker list as GetMarkersFromMeasurement, keeping only markers of type
            // User.
            return measurement.GetTHAudioMarkers(this.core, false).Where(x => (x.MarkerType == Marker.Type.User)).ToList();
        }
    }
}
