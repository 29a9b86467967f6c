/*
 * Imports doseBadge readings into the main database and turns each raw time-history text block
 * into stored channel and marker records. StoreDoseBadgeMeasurements stores the calibrations first
 * and relinks each measurement to their main-database ids. It then stores the measurements and
 * attaches their time-history items under the new ids before storing those items. TimeHistory
 * parses one block into samples, pause and overload markers and, on request, a running TWA
 * channel, all encoded as ushort (dB + 50) * 100. The DbDataReader extensions return a
 * caller-given default for null columns.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    public static class DoseBadgeDataHelper
    {
        /// <summary>
        /// Peak samples below this level, after any peak offset is taken off, are stored as 0 by
        /// TimeHistory.
        /// </summary>
        public const float PEAK_UNDERRANGE = 120;

        /**
     * 
     *--------
     * Stores a file of doseBadge measurements and downloads all the time history data to Goldfish
     */
        public static void StoreDoseBadgeMeasurements(GoldfishCore core, List<DoseBadgeMeasurement> measurements, string fileName)
        {
            var dBase = core.MainDatabase;

            // Calibrations are gathered once each, deduplicated by their Time value, so a
            // calibration shared as one measurement's cal2 and the next one's cal1 is stored only
            // once.
            var tempList = new List<Measurement>();

            foreach (var measurement in measurements)
            {
                AddCal(measurement.cal1, tempList);
                AddCal(measurement.cal2, tempList);
            }
            

            //The ids of the calibration in serial database and main Database aren't the same.
            //So store them seperatly and then find them again in the main data
            MeasurementManager.Store(dBase, tempList, core);

            // first starts at the current time and last at DateTime.MinValue, so the first
            // calibration time moves both; with no calibrations the range stays at those starting
            // values.
            DateTime first = DateTime.Now;
            DateTime last = new DateTime();
            foreach (Measurement item in tempList)
            {
                var time = MeasurementManager.GetTime(item);
                if (time < first)
                {
                    first = time;

                }
                if (time > last)
                {
                    last = time;
                }
            }

            // The just-stored calibrations are read back over the span they cover, so FindCal can
            // match them by time and instrument and use their main-database ids.
            var calList = new List<Calibration>(core.LoadCalibrations(first, last));

            var tempList2 = new List<Measurement>();

            foreach (var measurement in measurements)
            {
                var cal = FindCal(calList, measurement.cal1);

                // Any calibration link carried over from the source is removed first; FindCal
                // returns null only when cal1 itself is null, so the link is left out only in that
                // case.
                measurement.measurement.Remove("CalibrationBefore");
                if (cal != null)
                {
                    measurement.measurement.Add(new BasicValue("CalibrationBefore", cal.Id));
                }
                cal = FindCal(calList, measurement.cal2);

                measurement.measurement.Remove("CalibrationAfter");
                if (cal != null)
                {
                    measurement.measurement.Add(new BasicValue("CalibrationAfter", cal.Id));
                }
                tempList2.Add(measurement.measurement);
            }

            // The loop below reads idMap by list position, treating idMap[m] as the stored id of
            // measurements[m], since tempList2 keeps the same order; a missing key throws
            // KeyNotFoundException.
            var idMap = new Dictionary<int, int>();
            MeasurementManager.Store(dBase, tempList2, core, true, ref idMap);

            var tempTHList = new List<Measurement>();
            var tempAudioList = new List<Measurement>();

            for (int m = 0; m < measurements.Count; m++)
            {
                var measurement = measurements[m];
                var measId = idMap[m];
                // Only measurements stored with an id above 0 get their time-history items
                // attached.
                if (measId > 0)
                {
                    foreach (var timeHistoryItem in measurement.timeHistory)
                    {
                        // Channels carry the parent id in MeasurementID, while marker records
                        // carry it as a "Measurement" value.
                        if (timeHistoryItem is TimeHistoryMeasurement)
                        {
                            timeHistoryItem.MeasurementID = measId;
                            tempTHList.Add(timeHistoryItem);

                        }
                        else if (timeHistoryItem is BasicMeasurement)
                        {
                            var basicItem = timeHistoryItem as BasicMeasurement;
                            basicItem.Add(new BasicValue("Measurement", measId));
                            tempAudioList.Add(basicItem);
                        }
                    }
                }
            }

            

            // The import is labelled by whether the file name ends in "dbd".
            if (fileName.EndsWith("dbd"))
            {
                core.AddRecentlyImported("doseBadge Database", fileName, idMap.Values.ToArray());
            }
            else
            {
                core.AddRecentlyImported("dBLink", fileName, idMap.Values.ToArray());
            }


            // Time-history and marker items are stored last because they need the measurement ids
            // assigned above.
            MeasurementManager.Store(dBase, tempTHList, core);
            MeasurementManager.Store(dBase, tempAudioList, core);
        }

        /// <summary>
        /// Token 1 names the channel, token 2 holds the sample interval in seconds at characters
        /// 8-9, tokens 4 and 5 give the start and samples begin at token 6. Adds marker records,
        /// then one channel, plus a TWA channel when requested; a null or empty block, a Battery
        /// channel or a block with no samples adds nothing.
        /// </summary>
        public static void TimeHistory(string thBlock, List<Measurement> timeHistory, string peakType, Integrator int1, Integrator int2, bool processTWAChannel = false, float overallPeak = float.MaxValue)
        {
            float peakOffset = 0;
            if (thBlock == null || thBlock.Length == 0) return;

            var block = thBlock.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Integrator intData = null;

            // Lavg and Ch2 take their integrator and type name from int1 and int2; any other name
            // besides Peak keeps its text and has no integrator, so processTWAChannel only applies
            // to Lavg or Ch2.
            string type = block[1];
            if (type == "Battery")
            {
                return;
            }
            else if (type == "Lavg")
            {
                intData = int1;
                type = intData.LeqTypeString;
            }
            else if (type == "Peak")
            {
                float peak = 0;
                type = peakType;
                // Finds the highest peak in the block, skipping time tokens and stripping the O
                // and P flags.
                for (int a = 6; a < block.Length; a++)
                {
                    if (!(block[a].StartsWith("time")))
                    {
                        var peakVal = float.Parse(block[a].Trim('O', 'P'), Converter.INTERNAL_CULTURE);
                        if (peakVal > peak)
                        {
                            peak = peakVal;
                        }
                    }
                }
                // Example: overallPeak 140 and a block maximum of 142.5 give an offset of 2.5
                // taken off every peak sample; a maximum of 146 or one not above 140 leaves the
                // offset at 0.
                if (peak > overallPeak && peak - overallPeak < 5)
                {
                    peakOffset = peak - overallPeak;
                }
            }
            else if (type == "Ch2")
            {
                intData = int2;
                type = intData.LeqTypeString;
            }

            int sampleInterval = int.Parse(block[2].Substring(8, 2), Converter.INTERNAL_CULTURE);
            // The start is read from tokens 4 and 5 joined, in the form date:d, two-digit day, m,
            // two-digit month, y, four-digit year, time:h, two-digit hour, n, two-digit minute.
            DateTime start = DateTime.ParseExact(block[4] + block[5], "\\da\\te:\\ddd\\mMM\\yyyyy\\ti\\me:\\hHHnmm", null);

            List<Marker> markers = new List<Marker>();
            Marker currMarker = null;
            //Flag to exit processing of dBx+0.1 values present when calculations are restarted
            bool inPausePeriod = false;
            // Two time tokens in a row set finishProcessing; from then on every time token is
            // skipped with no padding or pause marker, while numeric tokens are still appended.
            bool finishProcessing = false;

            List<float> fTHData = new List<float>(block.Length - 5);
            for (int a = 6; a < block.Length; a++)
            {

                if (block[a].StartsWith("time"))
                {

                    if (inPausePeriod)
                    {
                        //a second pause has been been reached in the input, so stop processing. This occurs when the calculations were restarted
                        finishProcessing = true;
                    }

                    if (!finishProcessing)
                    {
                        inPausePeriod = true;

                        if (currMarker != null)
                        {
                            // An overload run cut by a pause ends one sample interval after the
                            // pause start.
                            currMarker.End = start.AddSeconds((fTHData.Count + 1) * sampleInterval);
                            markers.Add(currMarker);
                            currMarker = null;
                        }
                        // The resume time is the hour at characters 6-7 and the minute at 9-10 of
                        // the time token.
                        var gotoHr = int.Parse(block[a].Substring(6, 2), Converter.INTERNAL_CULTURE);
                        var gotoMin = int.Parse(block[a].Substring(9, 2), Converter.INTERNAL_CULTURE);
                        DateTime pauseStart = start.AddSeconds(fTHData.Count * sampleInterval);
                        // Example: start 08:00, interval 60 s and 10 samples give pauseStart
                        // 08:10; resume 09:00 adds 3600 / 60 = 60 zeros, and resume 07:00 rolls to
                        // the next day.
                        DateTime pauseEnd = pauseStart.Date.AddHours(gotoHr).AddMinutes(gotoMin);
                        pauseEnd = pauseEnd.AddDays(pauseEnd < pauseStart ? 1 : 0);

                        var seconds = (pauseEnd.Subtract(pauseStart)).TotalSeconds;
                        int numPoints = (int)(seconds / sampleInterval);
                        Pad(fTHData, numPoints);
                        Marker pause = new Marker(pauseStart, pauseEnd, Language.Pause, Marker.Type.EXCLUDE, Marker.SubType.PAUSE);
                        markers.Add(pause);
                    }
                }
                else
                {
                    inPausePeriod = false;

                    // P flags are dropped from sample values.
                    if (block[a].Contains('P'))
                    {
                        block[a] = block[a].Replace("P", "");
                    }

                    float val;

                    // A trailing O marks an overload; consecutive overloaded samples share one
                    // marker opened at the first of them.
                    if (block[a].EndsWith("O"))
                    {
                        val = float.Parse(block[a].TrimEnd('O'), Converter.INTERNAL_CULTURE);
                        if (currMarker == null)
                        {
                            currMarker = new Marker(start.AddSeconds(fTHData.Count * sampleInterval), new DateTime(), SolvoZo.Squid.Languages.Language.Overload, Marker.Type.EXCLUDE, Marker.SubType.OVERLOAD);
                        }
                    }
                    else
                    {
                        val = float.Parse(block[a], Converter.INTERNAL_CULTURE);

                        // The open overload marker ends at the time of the first in-range sample.
                        if (currMarker != null)
                        {
                            currMarker.End = start.AddSeconds(fTHData.Count * sampleInterval);
                            markers.Add(currMarker);
                            currMarker = null;
                        }
                    }
                    // Only peak channels get the offset and the underrange cut.
                    if (type == peakType)
                    {
                        val -= peakOffset;

                        if (val < PEAK_UNDERRANGE)
                        {
                            val = 0;
                        }
                    }
                    fTHData.Add(val);
                }
            }
            // An overload still open at the end of the block is closed at the end of the data.
            if (currMarker != null)
            {
                currMarker.End = start.AddSeconds(fTHData.Count * sampleInterval);
                markers.Add(currMarker);
                currMarker = null;
            }


            // With no samples the block is dropped, markers included.
            if (fTHData.Count == 0)
            {
                return;
            }
            // Each marker becomes a THAudioMarker record, added to timeHistory ahead of the
            // channel.
            foreach (var marker in markers)
            {

                var audioMeasurement = new BasicMeasurement();
                audioMeasurement.TypeName = "THAudioMarker";
                audioMeasurement.Add(new BasicValue("StartTime", marker.Start));
                audioMeasurement.Add(new BasicValue("EndTime", marker.End));
                audioMeasurement.Add(new BasicValue("Type", marker.StoredTypeString));
                audioMeasurement.Add(new BasicValue("Name", marker.Name));
                audioMeasurement.Add(new BasicValue("Exclude", marker.Exclude));
                timeHistory.Add(audioMeasurement);

            }

            var data = new List<byte>();
            foreach (float val in fTHData)
            {
                // Example: 85.3 dB gives (85.3 + 50) * 100 = 13530; a 0 sample stores 5000. The
                // ushort range covers -50 to 605.35 dB.
                var bytes = BitConverter.GetBytes((ushort)((val + 50) * 100));
                data.Add(bytes[0]);
                data.Add(bytes[1]);
            }
            var byteData = data.ToArray();

            // The channel ends one interval per sample after start; the interval is passed in
            // milliseconds.
            var tHMeasurement = new TimeHistoryMeasurement(type, "dB", start, start.AddSeconds(fTHData.Count * sampleInterval), sampleInterval * 1000);
            tHMeasurement.TypeName = "TimeHistory";
            tHMeasurement.SetData(byteData);

            if (intData != null)
            {
                tHMeasurement.ParameterData = "ushort[+50*100];NoOL;" + intData.ToDBParamData();
            }
            else
            {
                tHMeasurement.ParameterData = "ushort[+50*100];NoOL";
            }

            timeHistory.Add(tHMeasurement);


            if (processTWAChannel)
            {

                double totalExposure = 0;
                float twa = 0;
                List<float> twaData = new List<float>();
                int numTWA = 0;

                // The exchange rate sets the doubling step, 3 dB unless the integrator says 5 or
                // 4.
                var tw = 3;
                if (intData.exchangeRate == ExchangeRate.Five_dB)
                {
                    tw = 5;
                }
                else if (intData.exchangeRate == ExchangeRate.Four_dB)
                {
                    tw = 4;
                }

                for (int a = 0; a < fTHData.Count; a++)
                {
                    // Zero samples (pause padding, underrange peaks) are left out of the average
                    // and repeat the last TWA value.
                    if (fTHData[a] != 0)
                    {
                        numTWA++;

                        totalExposure += Math.Pow(2, fTHData[a] / tw);
                        // Example: with tw 3 and samples 85 and 85, totalExposure is 2 * 2^(85/3)
                        // and 3 * log2(total / 2) gives Lavg 85, converted to TWA over 2 *
                        // sampleInterval seconds and rounded to 0.1.
                        twa = (float)Math.Round(CalcHelper.GetTwaFromLavg((float)(tw * Math.Log(totalExposure / (numTWA), 2)), numTWA * sampleInterval, intData), 1);
                    }
                    twaData.Add(twa);
                }

                // The TWA values use the same (value + 50) * 100 ushort encoding as the main
                // channel, built up as chars.
                StringBuilder myStr = new StringBuilder();
                foreach (float val in twaData)
                {
                    var bytes = BitConverter.GetBytes((ushort)((val + 50) * 100));
                    myStr.Append((char)bytes[0]);
                    myStr.Append((char)bytes[1]);
                }

                {
                    var byteDataTWA = Converter.StringToBytes(myStr.ToString());

                    // The TWA channel name is "TWA" followed by the integrator's AppendTypeString.
                    var tHMeasurementTWA = new TimeHistoryMeasurement("TWA" + intData.AppendTypeString, "dB", start, start.AddSeconds(twaData.Count * sampleInterval), sampleInterval * 1000);
                    tHMeasurementTWA.TypeName = "TimeHistory";
                    tHMeasurementTWA.SetData(byteDataTWA);
                    if (intData != null)
                    {
                        tHMeasurementTWA.ParameterData = "ushort[+50*100];NoOL;" + intData.ToDBParamData();
                    }
                    else
                    {
                        tHMeasurementTWA.ParameterData = "ushort[+50*100];NoOL";
                    }

                    timeHistory.Add(tHMeasurementTWA);
                }
            }

        }

        /// <summary>
        /// Appends len zeros, and a single zero when len is 0 or negative, so every handled pause
        /// adds at least one sample.
        /// </summary>
        private static void Pad(List<float> fData, int len)
        {
            if (len <= 0)
            {
                fData.Add(0);
            }
            else
            {
                for (int a = 0; a < len; a++)
                {
                    fData.Add(0);
                }
            }
        }


        /// <summary>
        /// Matches on both Time and Instrument; with no match a new Calibration is returned, so
        /// null comes back only when cal is null.
        /// </summary>
        public static Calibration FindCal(List<Calibration> calList, BasicMeasurement cal)
        {
            if (cal != null)
            {
                var match = calList.Find(m => (DateTime)cal.Get<BasicValue>("Time").Value == m.Time && (string)cal.Get<BasicValue>("Instrument").Value == m.Instrument);

                if (match == null)
                {
                    match = new Calibration();
                }

                return match;
            }
            return null;
        }

        /// <summary>
        /// Skips null items and any item whose Time equals one already in the list; both items must
        /// be BasicMeasurement for the Time lookup.
        /// </summary>
        public static void AddCal(Measurement item, List<Measurement> tempList)
        {
            if (item != null)
            {
                var exists = tempList.Exists(m => (DateTime)(item as BasicMeasurement).Get<BasicValue>("Time").Value == (DateTime)(m as BasicMeasurement).Get<BasicValue>("Time").Value);

                if (!exists)
                {
                    tempList.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns defaultValue when the column is DBNull, otherwise the typed value; the three
        /// methods below follow the same rule.
        /// </summary>
        public static int GetInt32Default(this DbDataReader reader, int ordinal, int defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
            {
                return reader.GetInt32(ordinal);
            }
            return defaultValue;
        }
        public static double GetDoubleDefault(this DbDataReader reader, int ordinal, double defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
            {
                return reader.GetDouble(ordinal);
            }
            return defaultValue;
        }
        public static bool GetBooleanDefault(this DbDataReader reader, int ordinal, bool defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
            {
                return reader.GetBoolean(ordinal);
            }
            return defaultValue;
        }
        public static string GetStringDefault(this DbDataReader reader, int ordinal, string defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
            {
                return reader.GetString(ordinal);
            }
            return defaultValue;
        }

        /// <summary>
        /// Holder class to hold the combined measurement information together.
        /// </summary>
        public class DoseBadgeMeasurement
        {
            /// <summary>
            /// The measurement record that gets stored and linked to calibrations by id.
            /// </summary>
            public BasicMeasurement measurement;
            /// <summary>
            /// Channels and marker records from TimeHistory, attached to the stored measurement's
            /// id.
            /// </summary>
            public IList<Measurement> timeHistory;
            /// <summary>
            /// Linked as CalibrationBefore; cal2 below is linked as CalibrationAfter.
            /// </summary>
            public BasicMeasurement cal1;
            public BasicMeasurement cal2;
        }
    }
}
