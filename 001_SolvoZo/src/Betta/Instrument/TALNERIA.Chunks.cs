using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using RestSharp;
using System.Security;
using SolvoZo.SMS.Error;
using SolvoZo.API;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Instrument
{
    partial class TALNERIA : SLM, IInstrument
    {
        /// <summary>
        /// Process a list of GF Chunks and turn them into CelestAPI measurements.
        /// </summary>
        /// <param name="measurements">Output of the measurements</param>
        /// <param name="type">Type of the measurement</param>
        /// <param name="start">Start time</param>
        /// <param name="duration">Duration</param>
        /// <param name="sequenceNum">Sequence number</param>
        /// <param name="friendlyMeasNumber">Friendly measurement number</param>
        /// <param name="sequence">Sequence block</param>
        /// <param name="calibration">Calibration block</param>
        /// <param name="splOverall">SPL block</param>
        /// <param name="lnOverall">Ln block (#1)</param>
        /// <param name="lnSettings">Ln block (#2)</param>
        /// <param name="gps">GPS Block</param>
        /// <param name="sensor">Sensor block</param>
        /// <param name="leqOverall">Overall Leq block</param>
        /// <param name="peakOverall">Overall Peak SPL block</param>
        /// <param name="integrator2">Integrator 2 settings</param>
        /// <param name="integrator3">Integrator 3 settings</param>
        /// <param name="octaveOverall">Octave spectrum block</param>
        /// <param name="thirdOctaveOverall">Third Octave spectrum block</param>
        /// <param name="zeroBugFound">Flag whether we found any time-shift bugs</param>
        /// <param name="storeCalibration">Save the calibration data as well</param>
        private void ProcessChunks(IList<Measurement> measurements, string type, DateTime start, int duration, int sequenceNum
                , int friendlyMeasNumber
                , SeqAChunk sequence, CalAChunk calibration
                , SpOAChunk splOverall
                , LnOAChunk lnOverall, LnAChunk lnSettings, LnAChunk ln2Settings, TonAChunk toneSettings
                , PosAChunk gps, SnsAChunk sensor
                , LqOAChunk leqOverall, PkOAChunk peakOverall, IntUserA integrator2, IntUserA integrator3
                , OcOAChunk octaveOverall, Oc3AChunk thirdOctaveOverall
                , OrdAChunk order, WetAChunk weatherChunk, MaOAChunk movAvgOverall, MovAChunk movAvgSettings
                , bool zeroBugFound, bool storeCalibration)
        {
            // If requested, we first add fully a calibration.  There are two possible ways calibration is stored: the Calibration chunk
            // reports the Last User Calibration time and the Calibration Record Chunks have the other details.  But, we don't know if 
            // calibration data has already been passed to the database.  The best way is to store the calibration now and if it already
            // exists in the list, we just discard it.
            if (storeCalibration)
            {
                // The calibration record is only ever added when no calibration with the same
                // "Time" is already in measurements, so calling this for every measurement of a
                // download adds it once.
                var calMeas = new BasicMeasurement();
                calMeas.TypeName = "Calibration";
                calMeas.Add(new BasicValue("Time", calibration.LastUserCalibration));
                // NR-240: add instrument to calibration
                if (CurrentNoiseSystem == NoiseSystem.SoundLevelMeter)
                {
                    calMeas.Add(new BasicValue("Instrument", SerialNumber));
                    calMeas.Add(new BasicValue("LastFactoryCal", calibration.LastFactoryCalibration));
                }
                else if (CurrentNoiseSystem == NoiseSystem.NSM100)
                {
                    // For the NSM100 the instrument is linked by database ID instead of by a
                    // serial number value.
                    calMeas.InstrumentID = instrumentDatabaseID;
                }

                calMeas.Add(new AcousticValue("Level", calibration.expectedCalLevel, "dB"));
                // NR-199: the GainToOffset function works differently in 3.0 then what we expected, this fixes the calibration level shift between the begin and end of a measurement 
                calMeas.Add(new AcousticValue("Offset", GainToOffset(calibration.calGain), "dB"));
                // If the calibration is already passed, we discard it (we assume unchanged calibration)
                if (!CheckCalibrationExists(measurements, calMeas))
                {

                    measurements.Add(calMeas);
                }
            }
            // **** Measurement ****
            {
                var measurement = new BasicMeasurement();
                measurement.TypeName = "Measurement";
                measurement.Add(new BasicValue("StartTime", start));
                // EndTime is StartTime plus duration in seconds; for example, 10:00:00 and 3600
                // give 11:00:00.
                measurement.Add(new BasicValue("EndTime", start.AddSeconds(duration)));

                // Only add sequence and last cal for SLM's... NSM100 doesn't have these chunks
                if (CurrentNoiseSystem == NoiseSystem.SoundLevelMeter)
                {
                    // Add integration duration for the XLS format (can be queried by /extra/sequenceb)
                    if (sequence is SeqBChunk)
                    {
                        // Only the B version of the sequence chunk carries an integration
                        // duration; older chunks simply omit this value.
                        measurement.Add(new BasicValue("IntegrationDuration", ((SeqBChunk)sequence).IntegrationDuration));
                    }
                    measurement.Add(new BasicValue("Type", type));
                    measurement.Add(new BasicValue("Instrument", SerialNumber));

                    measurement.Add(new BasicValue("LastFactoryCal", calibration.LastFactoryCalibration));
                    measurement.Add(new BasicValue("CalibrationBefore", calibration.LastUserCalibration));

                    measurement.Add(new BasicValue("SequenceNum", sequenceNum));

                    // NR-364: Store friendly measurement number in CelestAPI as '.Name', for lack of a better name.
                    if (friendlyMeasNumber > 0)
                    {
                        // Zero or negative means no friendly number, and then "Name" is not stored
                        // at all.
                        measurement.Add(new BasicValue("Name", friendlyMeasNumber));
                    }
                }
                else if (CurrentNoiseSystem == NoiseSystem.NSM100)
                {
                    measurement.InstrumentID = instrumentDatabaseID;

                    measurement.Add(new BasicValue("SequenceNum", sequenceNum));
                }

                // For the XLS interface, we need the max-values
                measurement.AddRange(AcousticValue.CreateMultiple(new string[] { "LAFMax", "LCFMax", "LZFMax",
                    "LASMax", "LCSMax", "LZSMax", "LAIMax", "LCIMax", "LZIMax" },
                    new double[] { Math.Round(splOverall.lAFMax,2), Math.Round(splOverall.lCFMax,2), Math.Round(splOverall.lZFMax,2),
                        Math.Round(splOverall.lASMax,2), Math.Round(splOverall.lCSMax,2), Math.Round(splOverall.lZSMax,2),
                        Math.Round(splOverall.lAIMax,2), Math.Round(splOverall.lCIMax,2), Math.Round(splOverall.lZIMax,2) }, "dB", 1));

                measurement.AddRange(AcousticValue.CreateMultiple(new string[] { "LAFMin", "LCFMin", "LZFMin", //we need to call these fields in all caps per CelestAPI conventions wide 
                    "LASMin", "LCSMin", "LZSMin", "LAIMin", "LCIMin", "LZIMin" }, //we need to round these, as this data was mal-formatted in 2.3 and causes an error (NR-115)
                    new double[] { Math.Round(splOverall.lAFMin,2), Math.Round(splOverall.lCFMin,2), Math.Round(splOverall.lZFMin,2),
                        Math.Round(splOverall.lASMin,2), Math.Round(splOverall.lCSMin,2), Math.Round(splOverall.lZSMin,2),
                        Math.Round(splOverall.lAIMin,2), Math.Round(splOverall.lCIMin,2), Math.Round(splOverall.lZIMin,2) }, "dB", 2));

                // Process "noOL" flags for firmware later than 3.0.1.4 (after this it becomes a proper chunk)
                if (splOverall is SpOBChunk)
                {
                    // This assigns rather than appends, so ParameterData starts with "NoOL" only
                    // for SpOB chunks. Every later step appends with ";" separators.
                    measurement.ParameterData = "NoOL";
                    if (((SpOBChunk)splOverall).Overload)
                    {
                        measurement.ParameterData += ";Overload";
                    }
                }

                // Store version in parameter data, makes API less responsible
                if (this.FirmwareVersion != new Version())
                {
                    measurement.ParameterData = measurement.ParameterData + ";Version=" + this.FirmwareVersion.ToString();
                }

                if (CurrentNoiseSystem == NoiseSystem.SoundLevelMeter)
                {
                    // Add GPS info if a true event
                    if (gps != null)
                    {
                        // A fix is accepted only when the horizontal DOP is above 0 and at most
                        // the threshold: 20 normally, or 50 with the u-blox receiver. A DOP of 0
                        // means no fix, so nothing is stored.
                        int dopThreshold = 20;

                        if (hasUbloxGps)
                        {
                            dopThreshold = 50;
                        }

                        if (gps.Position.HorizontalDop > 0 && gps.Position.HorizontalDop <= dopThreshold)
                        {
                            measurement.Add(new BasicValue("Latitude", gps.Position.Latitude));
                            measurement.Add(new BasicValue("Longitude", gps.Position.Longitude));
                            measurement.ParameterData = measurement.ParameterData + ";DOP=" + gps.Position.HorizontalDop.ToString("0.0");
                            measurement.ParameterData = measurement.ParameterData + ";Altitude=" + gps.Position.Altitude.ToString("0.0");
                        }
                    }

                    // Add order-setting data
                    if (order != null)
                    {
                        // This requires Partition to hold at least 4 entries, or 5 when a third
                        // octave spectrum is present.
                        measurement.ParameterData = measurement.ParameterData + ";OW" + order.Partition[0];
                        measurement.ParameterData = measurement.ParameterData + ";OS" + order.Partition[1];
                        measurement.ParameterData = measurement.ParameterData + ";OL" + order.Partition[2];

                        // With a third octave spectrum present, the octave order comes from slot 4
                        // instead of slot 3.
                        if (thirdOctaveOverall != null)
                        {
                            measurement.ParameterData = measurement.ParameterData + ";OO" + order.Partition[4];
                        }
                        else
                        {
                            measurement.ParameterData = measurement.ParameterData + ";OO" + order.Partition[3];
                        }
                    }

                    // A time bug was found in SLM2.30.5.1 and NSM3.0.7.3 - warn just in case
                    if (zeroBugFound)
                    {
                        measurement.ParameterData += ";BUG-0";
                    }
                }

                // **** Broadband Levels ****
                List<string> dataPoints = new List<string>();
                // The seven fixed Ln percentiles map in order to Set1Fixed[0..6]: 1, 5, 10, 50,
                // 90, 95 and 99.
                if (lnOverall != null && lnSettings != null)
                {
                    string lnType = lnSettings.GetLnTypeString();

                    measurement.Add(new AcousticValue(lnType + "1", Math.Round(lnOverall.Set1Fixed[0], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "5", Math.Round(lnOverall.Set1Fixed[1], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "10", Math.Round(lnOverall.Set1Fixed[2], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "50", Math.Round(lnOverall.Set1Fixed[3], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "90", Math.Round(lnOverall.Set1Fixed[4], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "95", Math.Round(lnOverall.Set1Fixed[5], 2), "dB", 3));
                    measurement.Add(new AcousticValue(lnType + "99", Math.Round(lnOverall.Set1Fixed[6], 2), "dB", 3));

                    // Knowing the six default Ln values, store names in a list to prevent
                    // duplicate Ln's
                    dataPoints.AddRange(new[] { lnType + "1", lnType + "5", lnType + "10", lnType + "50", lnType + "90", lnType + "95", lnType + "99" });

                    // Cycle through the custom settings (we just re-use ln variable here)
                    int customLnCountIndex = 0;
                    foreach (float ln in lnSettings)
                    {
                        // Check if we still have "active" settings (value 0 means unused setting)
                        if (!(ln > 0f))
                        {
                            break;
                        }

                        // Check if the c# float to string will have the same outcome as the cpp float to string
                        // checks out for L1/L5/L10, which are usually custom to R/T. I do have my doubts about the other
                        // custom settings though.
                        string dbString = lnType + Math.Round(ln, 1).ToString(Converter.INTERNAL_CULTURE);

                        // Check for duplicates before adding to the list
                        if (!dataPoints.Contains(dbString))
                        {
                            dataPoints.Add(dbString);

                            // Add value to measurement
                            measurement.Add(new AcousticValue(dbString, Math.Round(lnOverall.Set1Custom[customLnCountIndex], 2), "dB", 3));
                        }

                        // The index advances even for a skipped duplicate, so Set1Custom stays
                        // aligned with the position in lnSettings.
                        customLnCountIndex++;
                    }
                }


                // Only continue if 1) we do have a second setting (not always true) and 2) the second setting is supported 
                // (2.19.5 and up, also creates discrepancy between SLM and NSM100) and 
                // 3) it's different from the first one

                // NR-583: Added a try-catch block, which wasn't here previously. Exceptions should
                // pass this creating a partially full measurement.
                try
                {
                    // The second set is used only when the chunk is the B version, which carries
                    // Set2, and the settings differ from the first set.
                    if (lnOverall != null && ln2Settings != null && lnOverall is LnOBChunk && !ln2Settings.Equals(lnSettings))
                    {
                        var lnOverall2 = (LnOBChunk)lnOverall;
                        string lnType = ln2Settings.GetLnTypeString();

                        // Is total different, use only this one
                        if (!(ln2Settings.AreSettingsIdentical(lnSettings)))
                        {
                            measurement.Add(new AcousticValue(lnType + "1", Math.Round(lnOverall2.Set2Fixed[0], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "5", Math.Round(lnOverall2.Set2Fixed[1], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "10", Math.Round(lnOverall2.Set2Fixed[2], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "50", Math.Round(lnOverall2.Set2Fixed[3], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "90", Math.Round(lnOverall2.Set2Fixed[4], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "95", Math.Round(lnOverall2.Set2Fixed[5], 2), "dB", 4));
                            measurement.Add(new AcousticValue(lnType + "99", Math.Round(lnOverall2.Set2Fixed[6], 2), "dB", 4));

                            // Knowing the six default Ln values, store names in a list to prevent
                            // duplicate Ln's
                            dataPoints.Clear();
                            dataPoints.AddRange(new[] { lnType + "1", lnType + "5", lnType + "10", lnType + "50", lnType + "90", lnType + "95", lnType + "99" });
                        }

                        // Cycle through the custom settings (we just re-use ln variable here)
                        int customLnCountIndex = 0;
                        foreach (float ln in ln2Settings)
                        {
                            // Check if we still have "active" settings (value 0 means unused setting)
                            if (!(ln > 0f))
                            {
                                break;
                            }

                            // Check if the c# float to string will have the same outcome as the cpp float to string
                            // checks out for L1/L5/L10, which are usually custom to R/T. I do have my doubts about the other
                            // custom settings though.
                            string dbString = lnType + Math.Round(ln, 1).ToString(Converter.INTERNAL_CULTURE);

                            // Check for duplicates before adding to the list
                            if (!dataPoints.Contains(dbString))
                            {
                                dataPoints.Add(dbString);

                                // Add value to measurement
                                measurement.Add(new AcousticValue(dbString, Math.Round(lnOverall2.Set2Custom[customLnCountIndex], 2), "dB", 4));
                            }

                            customLnCountIndex++;
                        }
                    }
                }
                catch (ArgumentException ae)
                {
                    SolvoZo.SMS.Error.Logger.Warning(ae, LOGGER_CATEGORY_WARNING, "Problem storing second set of Lns, possibly same type at different rate.");
                }

                if (leqOverall != null)
                {
                    measurement.Add(new AcousticValue("LAeq", Math.Round(leqOverall.lAeq1, 2), "dB", 5));
                    measurement.Add(new AcousticValue("LCeq", Math.Round(leqOverall.lCeq1, 2), "dB", 5));
                    measurement.Add(new AcousticValue("LZeq", Math.Round(leqOverall.lZeq1, 2), "dB", 5));

                    // For some reason this is an extended chunk...
                    if (leqOverall is LqOBChunk)
                    {
                        // The B version of the chunk adds the impulse Leq, and the C version adds
                        // the Takt-max Leqs. Each is checked separately, so a type that satisfies
                        // both checks gets both.
                        measurement.Add(new AcousticValue("LAeqI", Math.Round(((LqOBChunk)leqOverall).lAeqI, 2), "dB", 5));
                    }
                    if (leqOverall is LqOCChunk)
                    {
                        var extChunk = (LqOCChunk)leqOverall;
                        measurement.Add(new AcousticValue("LAIT3eq", Math.Round(extChunk.lATM3Ieq, 2), "dB", 6));
                        measurement.Add(new AcousticValue("LAIT5eq", Math.Round(extChunk.lATM5Ieq, 2), "dB", 6));
                        measurement.Add(new AcousticValue("LAFT3eq", Math.Round(extChunk.lATM3Feq, 2), "dB", 6));
                        measurement.Add(new AcousticValue("LAFT5eq", Math.Round(extChunk.lATM5Feq, 2), "dB", 6));
                    }
                }

                if (peakOverall != null)
                {
                    measurement.Add(new AcousticValue("LCPeak", Math.Round(peakOverall.lCPeak, 2), "dB", 5));
                    measurement.Add(new AcousticValue("LZPeak", Math.Round(peakOverall.lZPeak, 2), "dB", 5));

                    if (peakOverall is PkOBChunk)
                    {
                        measurement.Add(new AcousticValue("LAPeak", Math.Round(((PkOBChunk)peakOverall).lAPeak, 2), "dB", 5));
                    }
                }

                if (leqOverall != null)
                {
                    // Integrator objects are compared by reference, so integrator 3 is skipped
                    // only when it is the very same object as integrator 2. If integrator 2 was
                    // absent, integrator2Obj stays null.
                    Integrator integrator2Obj = null;
                    Integrator integrator3Obj = null;

                    // Try to add the second integration time Leq (if applicable)
                    if (integrator2 != null)
                    {
                        integrator2Obj = integrator2.ToIntegratorObject();

                        if (integrator2Obj.IsLavgIntegrator)
                        {
                            try
                            {
                                // An ArgumentException, for example because this Leq name already
                                // exists, skips both the Leq and its max count.
                                var leq2Value = new AcousticValue(integrator2Obj.LeqTypeString, Math.Round(leqOverall.leq2, 2), "dB", integrator2Obj.ToDBParamData());

                                measurement.Add(leq2Value);

                                AddMaxCountValue(leqOverall.MaxCount2, integrator2, measurement);
                            }
                            catch (ArgumentException)
                            {
                            }
                        }
                    }

                    // Try to add the third integration time Leq (if applicable)
                    if (integrator3 != null)
                    {
                        integrator3Obj = integrator3.ToIntegratorObject();

                        if (integrator3Obj.IsLavgIntegrator && integrator3Obj != integrator2Obj)
                        {
                            try
                            {
                                var leq3Value = new AcousticValue(integrator3Obj.LeqTypeString, Math.Round(leqOverall.leq3, 2), "dB", integrator3Obj.ToDBParamData());

                                measurement.Add(leq3Value);

                                AddMaxCountValue(leqOverall.MaxCount3, integrator3, measurement);
                            }
                            catch (ArgumentException)
                            {
                            }
                        }
                    }
                }

                // Exponential averaging (12+)
                if (movAvgOverall != null && movAvgSettings != null && movAvgSettings is MovBChunk && CurrentNoiseSystem == NoiseSystem.SoundLevelMeter)
                {
                    // Both periods share one frequency weighting, for example "Period=1;FW=A",
                    // followed by the pause flags.
                    string paramData = "Period=" + movAvgSettings.avgPeriod1 + ";FW=" + movAvgSettings.freqWeighting;
                    string paramData2 = "Period=" + movAvgSettings.avgPeriod2 + ";FW=" + movAvgSettings.freqWeighting;

                    if (((MovBChunk)movAvgSettings).IgnorePause)
                    {
                        paramData += ";IgnorePause";
                        paramData2 += ";IgnorePause";
                    }

                    // Also specifying if paused or not
                    if (((MovBChunk)movAvgSettings).StopWhenPaused)
                    {
                        paramData += ";StopWhenPaused";
                        paramData2 += ";StopWhenPaused";
                    }

                    measurement.Add(new AcousticValue("LeqT1Max", Math.Round(movAvgOverall.LeqT1Max, 2), "dB", paramData));
                    measurement.Add(new AcousticValue("LeqT2Max", Math.Round(movAvgOverall.LeqT2Max, 2), "dB", paramData2));


                    // Capture times  - not all moving average calculation integrate...so times are easier here than on the server
                    measurement.Add(new AcousticValue("LeqT1MaxTime", movAvgOverall.LeqT1MaxTime.ToString(Converter.INTERNAL_CULTURE), "", paramData));
                    measurement.Add(new AcousticValue("LeqT2MaxTime", movAvgOverall.LeqT2MaxTime.ToString(Converter.INTERNAL_CULTURE), "", paramData2));
                    measurement.Add(new AcousticValue("LASMaxTime", movAvgOverall.LASMaxTime.ToString(Converter.INTERNAL_CULTURE), ""));
                }



                // Process the octave spectrum in here
                if (octaveOverall != null)
                {
                    // Round the octave spectrum values first
                    for (int oct = 0; oct < octaveOverall.leq.Length; oct++)
                    {
                        // The rounding is done in place on the chunk's array, so the caller's
                        // chunk also holds the rounded values afterwards.
                        octaveOverall.leq[oct] = (float)Math.Round(octaveOverall.leq[oct], 2);
                    }

                    string[] bandCenterNames = OctaveHelper.GetOctaveBands().Select(x => x.StorageName).ToArray();
                    // Band names and levels are paired by position, so the array length must match
                    // the band list from OctaveHelper.
                    measurement.AddRange(AcousticValue.CreateMultiple(bandCenterNames, octaveOverall.leq, "dB", 7));
                }

                // Process the third octave spectrum
                if (thirdOctaveOverall != null)
                {
                    for (int third = 0; third < thirdOctaveOverall.leq.Length; third++)
                    {
                        thirdOctaveOverall.leq[third] = (float)Math.Round(thirdOctaveOverall.leq[third], 2);
                    }

                    string[] bandCenterNames = OctaveHelper.GetThirdOctaveBands().Select(x => x.StorageName).ToArray();

                    // the "type" of the 1/3 spectrum is the "tone settings" to distinguish it
                    if (toneSettings != null)
                    {
                        measurement.AddRange(AcousticValue.CreateMultiple(bandCenterNames, thirdOctaveOverall.leq, "dB", toneSettings.ToString(), 8));
                    }
                    else
                    {
                        measurement.AddRange(AcousticValue.CreateMultiple(bandCenterNames, thirdOctaveOverall.leq, "dB", 8));
                    }
                }

                // The measurement is added after any calibration record, so the calibration
                // precedes the measurement it belongs to in the list.
                measurements.Add(measurement);
            }

            /*  We do not know if this is actually used: some measurements have weather data that is neither NaN
             *  or Infinite (e.g. "7F800000"), but are actually 0.  Seen in measurements with durations smaller
             *  than a second.  No issues in 'older' measurements when this chunk is missing.  Disabled the chunk
             *  here to avoid writing incorrect weather data.
             *  NR-87.
             */
            if (CurrentNoiseSystem == NoiseSystem.NSM100)
            {
                if (weatherChunk != null)
                {
                    // A weather record is written only when at least one basic field is nonzero.
                    // An all-zero block counts as no data, as seen in very short measurements.
                    if (weatherChunk.basic.wWindSpeed != 0 ||
                        weatherChunk.basic.wWindDirection != 0 ||
                        weatherChunk.basic.wTemperature != 0 ||
                        weatherChunk.basic.wHumidity != 0 ||
                        weatherChunk.basic.wPressure != 0 ||
                        weatherChunk.basic.wRainfall != 0)
                    {
                        var weather = new BasicMeasurement();
                        weather.TypeName = "Weather";
                        weather.InstrumentID = instrumentDatabaseID;

                        weather.Add(new BasicValue("StartTime", start));
                        weather.Add(new BasicValue("EndTime", start.AddSeconds(duration)));
                        // Raw values are scaled integers: wind speed is in hundredths and the
                        // other fields are in tenths. For example, 523 becomes 5.23 m/s and 215
                        // becomes 21.5 °C. Wind direction is stored unscaled.
                        weather.Add(new BasicValue("WindSpeed", weatherChunk.basic.wWindSpeed / 100.0f));
                        weather.Add(new BasicValue("WindDirection", weatherChunk.basic.wWindDirection));
                        weather.Add(new BasicValue("AirTemperature", weatherChunk.basic.wTemperature / 10.0f));
                        weather.Add(new BasicValue("Humidity", weatherChunk.basic.wHumidity / 10.0f));
                        weather.Add(new BasicValue("Pressure", weatherChunk.basic.wPressure / 10.0f));
                        weather.Add(new BasicValue("Rainfall", weatherChunk.basic.wRainfall / 10.0f));

                        // Add the parameter data as well
                        weather.Add(new AcousticValue("MinWindSpeed", weatherChunk.minmax.wWindSpeedLow / 100.0f, "ms", 1));
                        weather.Add(new AcousticValue("MaxWindSpeed", weatherChunk.minmax.wWindSpeedHigh / 100.0f, "ms", 1));
                        weather.Add(new AcousticValue("MinAirTemperature", weatherChunk.minmax.wTemperatureLow / 10.0f, "°C", 2));
                        weather.Add(new AcousticValue("MaxAirTemperature", weatherChunk.minmax.wTemperatureHigh / 10.0f, "°C", 2));
                        weather.Add(new AcousticValue("MinPressure", weatherChunk.minmax.wPressureLow / 10.0f, "mbar", 3));
                        weather.Add(new AcousticValue("MaxPressure", weatherChunk.minmax.wPressureHigh / 10.0f, "mbar", 3));
                        weather.Add(new AcousticValue("MinHumidity", weatherChunk.minmax.wHumidityLow / 10.0f, "%", 4));
                        weather.Add(new AcousticValue("MaxHumidity", weatherChunk.minmax.wHumidityHigh / 10.0f, "%", 4));

                        measurements.Add(weather);
                    }
                }
            }
        }
        /// <summary>
        /// Stores how many seconds the level stayed above the integrator's max flag threshold.
        /// Example: time weighting LAF with flag 85 and 120 s gives "LAFAbove85" = 120 s.
        /// </summary>
        private void AddMaxCountValue(int countSeconds, IntUserA integrator, BasicMeasurement meas)
        {
            // Determine the range in decibels
            string lafLeq = "";
            // If the weighting matches none of these cases, the name starts with just "Above", for
            // example "Above85".
            switch (integrator.maxFlagTimeWeighting)
            {
                case IntegratorTimeWeighting.FLAG_LAEQ:
                    lafLeq = "LAeq";
                    break;
                case IntegratorTimeWeighting.FLAG_LAF:
                    lafLeq = "LAF";
                    break;
                case IntegratorTimeWeighting.FLAG_LAS:
                    lafLeq = "LAS";
                    break;
            }
            lafLeq += "Above";
            lafLeq += ((int)integrator.maxFlag).ToString();

            try
            {
                // AcousticValue or Add can throw ArgumentException, for instance when the name is
                // already in the measurement. In that case the count is silently skipped so the
                // rest of the measurement survives.
                meas.Add(new AcousticValue(lafLeq, countSeconds, "s", 11));
            }
            catch (ArgumentException)
            {

            }
        }
        /// <summary>
        /// Builds one Calibration record from a calibration record chunk. When the calibration
        /// succeeded, it also sets the offset and, for free field, a CalibrationExtra record with
        /// the raw response curves. preampCal and preampInfo must not be null.
        /// </summary>
        private void ProcessCalRecordChunks(IList<Measurement> measurements, CalAChunk calibration, IcrAChunk preampCal, IpiAChunk preampInfo)
        {
            var calMeas = new BasicMeasurement();
            calMeas.TypeName = "Calibration";
            calMeas.InstrumentID = instrumentDatabaseID;
            calMeas.Add(new BasicValue("Time", preampCal.Time));
            calMeas.Add(new BasicValue("Type", preampCal.calibrationType.ToString()));
            calMeas.Add(new BasicValue("Status", DecodeCalibrationStatus(preampCal.calibrationStatus)));
            calMeas.Add(new BasicValue("PreampType", preampInfo.preampType));
            calMeas.Add(new BasicValue("PreampSerial", preampInfo.preampSerial));
            calMeas.Add(new BasicValue("MicType", preampInfo.microphoneType));
            calMeas.Add(new BasicValue("MicSerial", preampInfo.microphoneSerial));

            // A free field calibration uses the preamp's own expected level. All other types use
            // the level from the instrument's calibration chunk, so the calibration chunk must be
            // non-null for those types.
            if (preampCal.calibrationType == CalibrationType.FREE_FIELD)
            {
                calMeas.Add(new AcousticValue("Level", preampInfo.expectedCalLevel, "dB"));
            }
            else
            {
                calMeas.Add(new AcousticValue("Level", calibration.expectedCalLevel, "dB"));
            }

            // The temperature however is not always reliable: at a disconnected resource status it indicates a
            // bogus value.  We simply do not store it in that case.
            if ((int)preampCal.calibrationStatus != RESOURCE_STATE_DISCONNECTED)
            {
                calMeas.Add(new AcousticValue("Temperature", Math.Round(preampCal.Temperature, 1), "°C"));
            }

            // Try to add it, if it's not added, we just move on (adding it possible twice)
            if (CheckCalibrationExists(measurements, calMeas))
            {
                return;
            }
            else
            {
                measurements.Add(calMeas);
            }

            // Add offset for succesful calibration record chunks: FREE_FIELD and REFERENCE.  We can only verify
            // free field calibrations.
            if (preampCal.calibrationStatus == CalibrationStatus.CALIBRATION_VERIFIED_ATTEMPT ||
                preampCal.calibrationStatus == CalibrationStatus.CALIBRATED_ATTEMPT)
            {
                // The offset is added after calMeas is already in the list, which still works
                // because the list holds the same object. Moving the Add above the duplicate check
                // would not change what is stored, but it would change what CheckCalibrationExists
                // sees.
                calMeas.Add(new AcousticValue("Offset", preampCal.MeasuredOffset, "dB"));

                // Add info related to details of this calibration (free field only!)
                if (preampCal.calibrationType == CalibrationType.FREE_FIELD)
                {
                    var calExtra = new BasicMeasurement();
                    calExtra.TypeName = "CalibrationExtra";

                    // Measurement index, always directly after the module... we should store at least 2: White noise and FFR
                    calExtra.Add(new BasicValue("Measurement", 0));
                    calExtra.Add(new BasicValue("Time", preampCal.Time));

                    // Specify the actual measurement
                    calExtra.Add(new BasicValue("Name", "WhiteNoise;FactoryWhiteNoise;FreeField"));

                    // Merge to buffer
                    byte[] buffer = new byte[(preampCal.whiteNoiseResponse.Length + preampInfo.factoryWhiteNoiseResponse.Length + preampInfo.factoryFreeFieldResponse.Length) * 2];
                    int index = 0;
                    for (int i = 0; i < preampCal.whiteNoiseResponse.Length; i++)
                    {
                        // Only the two lowest bytes from BitConverter are kept, in the machine's
                        // byte order (little-endian on the platforms .NET Framework runs on). This
                        // is exact for 16-bit sample types; any wider type would be truncated.
                        byte[] wnbuffer = BitConverter.GetBytes(preampCal.whiteNoiseResponse[i]);
                        buffer[index] = wnbuffer[0];
                        buffer[index + 1] = wnbuffer[1];
                        index += 2;
                    }
                    for (int i = 0; i < preampInfo.factoryWhiteNoiseResponse.Length; i++)
                    {
                        byte[] wnbuffer = BitConverter.GetBytes(preampInfo.factoryWhiteNoiseResponse[i]);
                        buffer[index] = wnbuffer[0];
                        buffer[index + 1] = wnbuffer[1];
                        index += 2;
                    }
                    for (int i = 0; i < preampInfo.factoryFreeFieldResponse.Length; i++)
                    {
                        byte[] wnbuffer = BitConverter.GetBytes(preampInfo.factoryFreeFieldResponse[i]);
                        buffer[index] = wnbuffer[0];
                        buffer[index + 1] = wnbuffer[1];
                        index += 2;
                    }
                    calExtra.Add(new BasicValue("Value", buffer));

                    measurements.Add(calExtra);
                }
            }
        }

        private bool CheckCalibrationExists(IList<Measurement> measurements, BasicMeasurement cal)
        {
            // Get the time of this measurement and compare it to all the measurements in the list
            DateTime thisTime = (DateTime)cal.Get<BasicValue>("Time").Value;

            // Only entries typed "Calibration" are compared; "CalibrationExtra" and "Measurement"
            // entries in the same list are ignored. An empty list always gives false.
            return measurements.Any(m => {
                if (m.TypeName == "Calibration")
                {
                    // Any "Calibration" entry in the list is assumed to be a BasicMeasurement with
                    // a DateTime "Time"; a different Measurement type here would throw
                    // InvalidCastException.
                    DateTime otherTime = (DateTime)((BasicMeasurement)m).Get<BasicValue>("Time").Value;

                    return thisTime.Equals(otherTime);
                }
                else
                {
                    return false;
                }
            });
        }
    }
}
