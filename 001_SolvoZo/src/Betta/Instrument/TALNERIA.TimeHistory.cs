/*
 * Turns the time-history files downloaded from the instrument into measurement records. For each
 * requested measurement it reads the files of each kind, joins the samples of all files in a
 * sequence, drops leading samples, and wraps each level series, marker and Ln table in a
 * BasicMeasurement. The SPL pass runs first because it settles clippedLength, the count of leading
 * samples that the Leq/peak, Leq, peak and octave passes then also drop, and it collects the
 * paused periods used by the moving-average series. The sample lists are reused between passes and
 * cleared in between, and fileCounter runs across every pass to drive the progress percentage. All
 * records go to InvokeDownloadCompleted in one list at the end, and a cancellation returns before
 * that call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.SMS.Error;
using Logger = SolvoZo.SMS.Error.Logger;

namespace SolvoZo.Betta.Instrument
{
    internal partial class TALNERIA : SLM
    {
        /// <summary>
        /// For each entry of measurementNumbers, looks up its index in each *SeqNums list; the list
        /// of file names at the same index in the matching *Sequences list holds that measurement's
        /// files, so each pair must stay parallel. A null *SeqNums list skips that kind, and a
        /// number missing from a list also skips that kind. fileCount is used only as the
        /// denominator of the progress percentage. When leqPeakSeqNums is not null, the Leq and
        /// peak lists are never read, even for measurements that have no Leq/peak files.
        /// </summary>
        private void ProcessTimeHistoryFiles(int[] measurementNumbers, int fileCount,
            List<int> splSeqNums, List<List<string>> splSequences,
            List<int> leqPeakSeqNums, List<List<string>> leqPeakSequences,
            List<int> leqSeqNums, List<List<string>> leqSequences,
            List<int> peakSeqNums, List<List<string>> peakSequences,
            List<int> octaveSeqNums, List<List<string>> octaveSequences)
        {
            // Counts processed files across all measurements and kinds and is never reset, so the
            // percentage climbs over the whole call. Example: after 3 of 8 files, 3 / 8 * 100 =
            // 37.5, which Math.Round reports as 38.
            int fileCounter = 0;
            // Collects every record built below; nothing is handed over until the loop has
            // finished.
            List<Measurement> returnMeasurements = new List<Measurement>();

            // Runs once over all the sequence lists before any file is opened.
            CheckForZeroDurationBug(splSequences, leqPeakSequences, leqSequences, peakSequences, octaveSequences);

            // Each measurement is handled on its own; all the state below is recreated for every
            // number, so clipping, event names and markers do not carry over from one measurement
            // to the next.
            foreach (int measurementNumber in measurementNumbers)
            {
                // The stream readers get the same lists for every file of a sequence, so the
                // samples of successive files end up one after another. The SPL pass fills
                // timeHistory, auxtimeHistory, laeq and lceq, and the later passes reuse these
                // lists for their own series.
                List<float> timeHistory = new List<float>();
                List<float> auxtimeHistory = new List<float>();
                List<float> laeq = new List<float>();
                List<float> lceq = new List<float>();
                List<float> lzpeak = new List<float>();
                List<float> lcpeak = new List<float>();
                // Holds one flag word per sample and is filled only by RevC SPL files; it drives
                // both clip detection and the markers.
                List<uint> flagBuffer = new List<uint>();
                // Start and end of the Label markers of subtype Pause or BackErase found in the
                // SPL pass; the moving-average series of some models are erased over these
                // periods.
                List<Tuple<DateTime, DateTime>> erasedPeriods = new List<Tuple<DateTime, DateTime>>();
                // Start, sample period and duration are overwritten by each pass from its own
                // final file. The period is in milliseconds, as the 1000 / samplePeriod and
                // samplePeriod / 1000f conversions below show.
                DateTime thStart = new DateTime();
                DateTime thEndTime = new DateTime();
                float samplePeriod = 0;
                double thDuration = 0;
                // Set when any SPL file of the sequence is RevC. It picks the reader that also
                // returns peaks and flags, and it selects the ushort[+50*100];NoOL data format.
                bool isRevC = false;
                // Default back-erase length given to AddMarker for the pause marker; it is
                // replaced by the rec chunk's value when that chunk is a RecBChunk.
                int backErase = 10;
                // Names of the five user events, filled only when the final SPL file has all five
                // et chunks; otherwise they stay null and any event marker gets a null name.
                string[] events = new string[5];
                // Number of leading samples dropped from every series of this measurement. -1
                // means it has not been decided. It is set only in the SPL pass, so a measurement
                // with no SPL files keeps -1 and nothing is clipped in the later passes either.
                int clippedLength = -1;

                if (splSeqNums != null) //Get SPL History
                {
                    // IndexOf returns the first match, so a measurement number listed twice uses
                    // only its first sequence.
                    int seqIndex = splSeqNums.IndexOf(measurementNumber);
                    // Zero-based index of the file being read. It is kept outside the try so the
                    // catch can tell which file failed.
                    int pageNumber = 0;
                    if (seqIndex >= 0) //sequence was found
                    {
                        try
                        {
                            // Files are read in list order and their samples appended, so the
                            // joined series follows the order of the file list.
                            for (var i = 0; i < splSequences[seqIndex].Count; i++) //get the SPL history from each file associated with the measurement
                            {
                                pageNumber = i;
                                // Each file's format revision is checked on its own, but isRevC
                                // stays true once any file in the sequence sets it.
                                SplStream ts = new SplStream(splSequences[seqIndex][i], FileAccess.Read);
                                if (ts.RevC)
                                {
                                    isRevC = true;
                                    ts.ReadLevelsC(ref laeq, ref timeHistory, ref lceq, ref auxtimeHistory, ref lzpeak, ref lcpeak, ref flagBuffer);
                                }
                                else
                                {
                                    ts.ReadLevels(ref laeq, ref timeHistory, ref lceq, ref auxtimeHistory);
                                }

                                //: Get the start and end time of the measurement from the final sequence file
                                if (i == splSequences[seqIndex].Count - 1)
                                {
                                    // Only the final file's header gives the interval, start and
                                    // duration for the whole measurement. The int cast drops any
                                    // fractional part of the duration.
                                    samplePeriod = ts.StorageInterval;
                                    thStart = ts.Sequence.StartTime;
                                    thDuration = (int)ts.Sequence.duration;
                                    thEndTime = thStart.AddSeconds(thDuration);

                                    // The is check guards the cast; a rec chunk of any other type
                                    // leaves backErase at 10.
                                    if (ts.Chunks.ContainsKey("rec") && ts.Chunks["rec"] is RecBChunk)
                                    {
                                        backErase = ((RecBChunk) ts.Chunks["rec"]).BackEraseLength;
                                    }
                                    // All five keys must be present; with fewer than five, every
                                    // name stays null.
                                    if (ts.Chunks.ContainsKey("et1") && ts.Chunks.ContainsKey("et2") && ts.Chunks.ContainsKey("et3") && ts.Chunks.ContainsKey("et4") && ts.Chunks.ContainsKey("et5"))
                                    {
                                        events[0] = ((ETAChunk)ts.Chunks["et1"]).Name;
                                        events[1] = ((ETAChunk)ts.Chunks["et2"]).Name;
                                        events[2] = ((ETAChunk)ts.Chunks["et3"]).Name;
                                        events[3] = ((ETAChunk)ts.Chunks["et4"]).Name;
                                        events[4] = ((ETAChunk)ts.Chunks["et5"]).Name;
                                    }

                                    //: Check the status
                                    if (!ts.Sequence.FileAborted && !ts.Sequence.FileOK)
                                    {
                                        // A status that is neither aborted nor OK is only logged,
                                        // with the status written in hex; the file's samples are
                                        // still used.
                                        Logger.Information(LOGGER_CATEGORY_INFO,
                                            "Time history file status incorrect",
                                            $"fileStatus:{ts.FileName} {ts.Sequence.fileStatus:X}");
                                    }
                                }
                                // The file is disposed before the cancel check. On cancellation
                                // the method returns without calling InvokeDownloadCompleted, so
                                // none of the records built so far are delivered.
                                ts.Dispose();
                                if (cancelDownload) return;
                                fileCounter++;
                                // The progress text is a key and a whole percentage separated by a
                                // semicolon; the unrounded float percentage goes to the progress
                                // event.
                                statusMessage =
                                    "ProcessingTimeHistoryPercent;" +
                                    Math.Round(((float) fileCounter / (float) fileCount) * 100).ToString();
                                this.InvokeDownloadProgress("TimeHistory", DownloadStatus.PROCESSING,
                                    ((float) fileCounter / (float) fileCount) * 100);
                            }
                        }
                        catch (IOException ioe)
                        {
                            // An IOException with exactly this message on the second file
                            // (pageNumber 1) is logged as an overflow, and any other IOException
                            // is logged as a download error. Other exception types are not caught
                            // here.
                            if (ioe.Message == "Invalid file format, no riff chunk" && pageNumber == 1)
                            {
                                Logger.Error(ioe, LOGGER_CATEGORY_ERROR,
                                    "Time history overflow error");
                            }
                            else
                            {
                                Logger.Error(ioe, LOGGER_CATEGORY_ERROR, "Download Error");
                            }
                            // Moves on to the next measurement number. The Leq/peak, Leq, peak and
                            // octave passes for this measurement are skipped as well, and no SPL
                            // records are built for it.
                            continue;
                        }

                        // Expected sample count from the header duration. Example: 60 s at a 100
                        // ms period is 60 * (1000 / 100) = 600 samples.
                        int len = (int) (thDuration * (1000 / samplePeriod));
                        // For RevC files the flags decide. clippedLength becomes the index of the
                        // first sample flagged ClippedSample, or -1 if there is none. An index of
                        // 0 leaves clippedLength at 0, which skips both the fallback below and the
                        // trimming.
                        if (isRevC)
                            clippedLength = flagBuffer.FindIndex((uint x) =>
                                GFWaveStream.CheckFlag((FileReadingFlag) x, FileReadingFlag.ClippedSample));
                        // With no flagged sample, the surplus over the expected count is clipped,
                        // but only when it is at least three seconds' worth. Example at 100 ms:
                        // extraSecs is 30 samples. With 650 read samples, 600 + 30 <= 650, so the
                        // first 50 are dropped; with 620 read samples, clippedLength stays -1.
                        if (clippedLength == -1)
                        {
                            float extraSecs = 3f * (1000 / samplePeriod);
                            if (len + extraSecs <= timeHistory.Count)
                            {
                                clippedLength = timeHistory.Count - len;
                            }
                        }

                        if (clippedLength > 0)
                        {
                            // Samples are removed from the front while thStart is kept, so the
                            // remaining samples are timed from the header start. Every series
                            // loses the same count so that they stay aligned sample for sample.
                            timeHistory.RemoveRange(0, clippedLength);
                            auxtimeHistory.RemoveRange(0, clippedLength);
                            laeq.RemoveRange(0, clippedLength);
                            lceq.RemoveRange(0, clippedLength);

                            // The peak and flag lists are filled only by the RevC reader, so they
                            // are trimmed only in that case.
                            if (isRevC)
                            {
                                lzpeak.RemoveRange(0, clippedLength);
                                lcpeak.RemoveRange(0, clippedLength);
                                flagBuffer.RemoveRange(0, clippedLength);
                            }
                        }

                        thDuration = timeHistory.Count * (samplePeriod / 1000f); // get new duration with clipped samples removed
                        // The end time is rebuilt from the number of samples kept. Example: 600
                        // kept samples at 100 ms give 600 * 0.1 = 60 s after thStart.
                        thEndTime = thStart.AddSeconds(thDuration);

                        // Every series record carries the same start, end, units and StorageRate.
                        // HC records are keyed by measurement number and Fusion records by
                        // instrument database ID; under any other system neither is set.
                        BasicMeasurement m = new BasicMeasurement {TypeName = "TimeHistory"};
                        if (CurrentNoiseSystem == NoiseSystem.HC)
                            m.Add(new BasicValue("Measurement", measurementNumber));
                        else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                            m.InstrumentID = this.instrumentDatabaseID;
                        m.Add(new BasicValue("StartTime", thStart));
                        m.Add(new BasicValue("EndTime", thEndTime));
                        // The bool given to TimeHistoryToBytes goes with the ParameterData format
                        // string: false pairs with ushort[+50*100];NoOL for RevC files, and true
                        // pairs with ushort*100 otherwise. Keep the two in step when changing
                        // either.
                        if (isRevC)
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, false)));
                            m.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, true)));
                            m.ParameterData = "ushort*100";
                        }
                        m.Add(new BasicValue("Name", "LAF"));
                        m.Add(new BasicValue("Units", "dB"));
                        m.Add(new BasicValue("StorageRate", samplePeriod));
                        returnMeasurements.Add(m);

                        // The four SPL series are stored as separate records with identical
                        // timing: timeHistory as LAF, auxtimeHistory as LAS, laeq as LCF and lceq
                        // as LCS.
                        m = new BasicMeasurement {TypeName = "TimeHistory"};
                        if (CurrentNoiseSystem == NoiseSystem.HC)
                            m.Add(new BasicValue("Measurement", measurementNumber));
                        else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                            m.InstrumentID = this.instrumentDatabaseID;
                        m.Add(new BasicValue("StartTime", thStart));
                        m.Add(new BasicValue("EndTime", thEndTime));
                        if (isRevC)
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, false)));
                            m.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, true)));
                            m.ParameterData = "ushort*100";
                        }
                        m.Add(new BasicValue("Name", "LAS"));
                        m.Add(new BasicValue("Units", "dB"));
                        m.Add(new BasicValue("StorageRate", samplePeriod));
                        returnMeasurements.Add(m);

                        m = new BasicMeasurement { TypeName = "TimeHistory" };
                        if (CurrentNoiseSystem == NoiseSystem.HC)
                            m.Add(new BasicValue("Measurement", measurementNumber));
                        else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                            m.InstrumentID = this.instrumentDatabaseID;
                        m.Add(new BasicValue("StartTime", thStart));
                        m.Add(new BasicValue("EndTime", thEndTime));
                        if (isRevC)
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(laeq, false)));
                            m.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(laeq, true)));
                            m.ParameterData = "ushort*100";
                        }
                        m.Add(new BasicValue("Name", "LCF"));
                        m.Add(new BasicValue("Units", "dB"));
                        m.Add(new BasicValue("StorageRate", samplePeriod));
                        returnMeasurements.Add(m);

                        m = new BasicMeasurement { TypeName = "TimeHistory" };
                        if (CurrentNoiseSystem == NoiseSystem.HC)
                            m.Add(new BasicValue("Measurement", measurementNumber));
                        else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                            m.InstrumentID = this.instrumentDatabaseID;
                        m.Add(new BasicValue("StartTime", thStart));
                        m.Add(new BasicValue("EndTime", thEndTime));
                        if (isRevC)
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(lceq, false)));
                            m.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(lceq, true)));
                            m.ParameterData = "ushort*100";
                        }
                        m.Add(new BasicValue("Name", "LCS"));
                        m.Add(new BasicValue("Units", "dB"));
                        m.Add(new BasicValue("StorageRate", samplePeriod));
                        returnMeasurements.Add(m);

                        // RevC files also give lzpeak, stored as LCI, and lcpeak, stored as LAI;
                        // both always use the RevC format string.
                        if (isRevC)
                        {
                            m = new BasicMeasurement { TypeName = "TimeHistory" };
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(lzpeak, false)));
                            m.Add(new BasicValue("Name", "LCI"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            m.ParameterData = "ushort[+50*100];NoOL";
                            returnMeasurements.Add(m);

                            m = new BasicMeasurement { TypeName = "TimeHistory" };
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            m.Add(new BasicValue("Data", TimeHistoryToBytes(lcpeak, false)));
                            m.Add(new BasicValue("Name", "LAI"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            m.ParameterData = "ushort[+50*100];NoOL";
                            returnMeasurements.Add(m);
                            // Receives the finished markers from AddMarker, in the order it adds
                            // them.
                            List<Marker> thParams = new List<Marker>();
                            // One open marker per kind: hardware overload, overload, pause, ADC or
                            // buffer error, and five user events. A variable that is not null
                            // holds a marker opened at a flagged sample that has not yet been
                            // handed back to AddMarker.
                            Marker markerOL = null, markerPS = null, markerSMP = null, markerEA1 = null, markerEA2 = null, markerEA3 = null, markerEA4 = null, markerEA5 = null, markerTLD = null;
                            // Set when any sample carries HarmStartStop. It is passed by ref
                            // together with the pause marker in place of pointWasAdded, so
                            // AddMarker sees it only for the pause marker.
                            bool pauseFound = false;
                            for (int i = 0; i < flagBuffer.Count; i++)
                            {
                                FileReadingFlag tFlag = (FileReadingFlag)flagBuffer[i];
                                // Sample time is the index divided by samples per second. Example:
                                // sample 25 at 100 ms is 25 / 10 = 2.5 s after thStart. Because it
                                // counts from thStart after clipping, it matches the trimmed
                                // lists.
                                DateTime markerTime = thStart.AddSeconds(i / (1000f / samplePeriod));

                                // A marker is created only while its variable is null, so a run of
                                // flagged samples opens one marker at the first sample of the run.
                                if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.HardwareOverload) && markerOL == null)
                                    markerOL = new Marker(markerTime, markerTime, "Marker", Color.FromArgb(80, Color.Blue), Marker.Type.Flag);
                                if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Overload) && markerPS == null)
                                    markerPS = new Marker(markerTime, markerTime, "Overload", Marker.Type.Label, Marker.SubType.Overload);
                                if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.PauseState) && markerSMP == null)
                                    markerSMP = new Marker(markerTime, markerTime, "Pause", Marker.Type.Label, Marker.SubType.Pause);
                                // ADC errors and overwritten buffers share one marker, which
                                // either flag can open.
                                if ((GFWaveStream.CheckFlag(tFlag, FileReadingFlag.ADCError) || GFWaveStream.CheckFlag(tFlag, FileReadingFlag.BuffersOverwritte)) && markerTLD == null)
                                    markerTLD = new Marker(markerTime, markerTime, "", Marker.Type.Error, Marker.SubType.None);
                                // User event markers are opened only under HC; under other systems
                                // those variables stay null when they are passed to AddMarker
                                // below.
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                {
                                    if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event1) && markerEA1 == null)
                                        markerEA1 = new Marker(markerTime, markerTime, events[0], Marker.Type.UserEvent, Marker.SubType.None);
                                    if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event2) && markerEA2 == null)
                                        markerEA2 = new Marker(markerTime, markerTime, events[1], Marker.Type.UserEvent, Marker.SubType.None);
                                    if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event3) && markerEA3 == null)
                                        markerEA3 = new Marker(markerTime, markerTime, events[2], Marker.Type.UserEvent, Marker.SubType.None);
                                    if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event4) && markerEA4 == null)
                                        markerEA4 = new Marker(markerTime, markerTime, events[3], Marker.Type.UserEvent, Marker.SubType.None);
                                    if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event5) && markerEA5 == null)
                                        markerEA5 = new Marker(markerTime, markerTime, events[4], Marker.Type.UserEvent, Marker.SubType.None);
                                }
                                if (GFWaveStream.CheckFlag(tFlag, FileReadingFlag.HarmStartStop))
                                    pauseFound = true;

                                // These checks run after the opening checks above, so a marker
                                // opened at sample i is not passed on at sample i, because its
                                // flag is still set there. On each sample without a kind's flag,
                                // that kind's variable and the current time go to AddMarker. The
                                // back-erase length is 0 for every kind except the pause marker,
                                // which gets backErase. pointWasAdded is reset for every sample
                                // and shared by all the non-pause kinds.
                                bool pointWasAdded = false;
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.HardwareOverload))
                                    AddMarker(markerTime, thParams, 0, ref markerOL, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Overload))
                                    AddMarker(markerTime, thParams, 0, ref markerPS, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.PauseState))
                                    AddMarker(markerTime, thParams, backErase, ref markerSMP, ref pauseFound, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.ADCError) && !GFWaveStream.CheckFlag(tFlag, FileReadingFlag.BuffersOverwritte))
                                    AddMarker(markerTime, thParams, 0, ref markerTLD, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event1))
                                    AddMarker(markerTime, thParams, 0, ref markerEA1, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event2))
                                    AddMarker(markerTime, thParams, 0, ref markerEA2, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event3))
                                    AddMarker(markerTime, thParams, 0, ref markerEA3, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event4))
                                    AddMarker(markerTime, thParams, 0, ref markerEA4, ref pointWasAdded, thStart);
                                if (!GFWaveStream.CheckFlag(tFlag, FileReadingFlag.Event5))
                                    AddMarker(markerTime, thParams, 0, ref markerEA5, ref pointWasAdded, thStart);
                            }
                            // After the last sample, every marker variable is passed once more
                            // with thEndTime, so a flag still set on the final sample yields a
                            // marker that ends at the measurement end. dummyBool only fills the
                            // ref parameter and is not read here.
                            bool dummyBool = false;
                            AddMarker(thEndTime, thParams, 0, ref markerOL, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerPS, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, backErase, ref markerSMP, ref pauseFound, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerTLD, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerEA1, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerEA2, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerEA3, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerEA4, ref dummyBool, thStart);
                            AddMarker(thEndTime, thParams, 0, ref markerEA5, ref dummyBool, thStart);

                            // Each marker becomes its own record. HC uses THAudioMarker with the
                            // measurement number and an Exclude value, and Fusion uses
                            // TimeHistoryMarker with the instrument ID; under any other system
                            // TypeName stays unset.
                            foreach (Marker mm in thParams)
                            {
                                m = new BasicMeasurement();
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                {
                                    m.TypeName = "THAudioMarker";
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                }
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                {
                                    m.TypeName = "TimeHistoryMarker";
                                    m.InstrumentID = this.instrumentDatabaseID;
                                }
                                m.Add(new BasicValue("StartTime", mm.Start));
                                m.Add(new BasicValue("EndTime", mm.End));
                                m.Add(new BasicValue("Type", mm.StoredTypeString));
                                m.Add(new BasicValue("Name", mm.Name));
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Exclude", mm.Exclude));
                                returnMeasurements.Add(m);
                                // Pause and BackErase labels are kept as erased periods for the
                                // LeqT1 and LeqT2 series built later for this same measurement.
                                if (mm.MarkerType == Marker.Type.Label)
                                {
                                    if (mm.MarkerSubType == Marker.SubType.Pause || mm.MarkerSubType == Marker.SubType.BackErase)
                                        erasedPeriods.Add(new Tuple<DateTime, DateTime>(mm.Start, mm.End));
                                }
                            }
                        }
                    }
                }

                // Cleared so the Leq/peak readers start from empty lists and no SPL samples mix
                // into their series. flagBuffer is not needed once the markers are built.
                timeHistory.Clear();
                auxtimeHistory.Clear();
                laeq.Clear();
                lceq.Clear();
                lzpeak.Clear();
                lcpeak.Clear();

                // When a Leq/peak list is given, the Leq and peak passes are not run for any
                // measurement, including ones without Leq/peak files.
                if (leqPeakSeqNums != null) //Leq Peak
                {
                    // is3e marks RevC or RevD files and adds the LZeq, LAeqI and LAPeak series;
                    // is3e2 marks RevD and adds the two moving-average series. Like isRevC, both
                    // stay true once any file of the sequence sets them.
                    bool is3e = false;
                    bool is3e2 = false;
                    // Integrator settings for the third and fourth series, taken from the it2 and
                    // it3 chunks of the final file.
                    IntUserA tintop2 = new IntUserA();
                    IntUserA tintop3 = new IntUserA();

                    //: Extra data that only exists after Rev.3E2
                    List<float> lzeqHistory = new List<float>();
                    List<float> laeqIHistory = new List<float>();
                    List<float> laPeakHistory = new List<float>();
                    List<float> lAeqT1History = new List<float>();
                    List<float> lAeqT2History = new List<float>();
                    // Moving-average settings from the final file's mov chunk, read only for RevD.
                    // While it is null, no LeqT1 or LeqT2 records are built.
                    MovAChunk mov = null;
                    int leqpeakSeqIndex = leqPeakSeqNums.IndexOf(measurementNumber);
                    if (leqpeakSeqIndex >= 0)
                    {
                        try
                        {
                            for (int i = 0; i < leqPeakSequences[leqpeakSeqIndex].Count; i++)
                            {
                                // RevD is tested before RevC. The RevD reader fills the same nine
                                // lists as the RevC reader plus the two moving-average lists, and
                                // the oldest reader fills only the first six.
                                LeqPeakStream ls = new LeqPeakStream(leqPeakSequences[leqpeakSeqIndex][i], FileAccess.Read);
                                if (ls.RevD)
                                {
                                    is3e = true;
                                    is3e2 = true;
                                    ls.ReadLevelsD(ref timeHistory, ref auxtimeHistory, ref laeq, ref lceq, ref lzpeak, ref lcpeak, ref lzeqHistory, ref laeqIHistory,
                                        ref laPeakHistory, ref lAeqT1History, ref lAeqT2History);
                                }
                                else if (ls.RevC)
                                {
                                    is3e = true;
                                    ls.ReadLevelsC(ref timeHistory, ref auxtimeHistory, ref laeq, ref lceq, ref lzpeak, ref lcpeak, ref lzeqHistory, ref laeqIHistory,
                                        ref laPeakHistory);
                                }
                                else
                                {
                                    ls.ReadLevels(ref timeHistory, ref auxtimeHistory, ref laeq, ref lceq, ref lzpeak, ref lcpeak);
                                }
                                // As in the SPL pass, only the final file's header sets the
                                // period, start, duration and chunks. The it2 and it3 chunks are
                                // read by key and cast without a type check.
                                if (i == leqPeakSequences[leqpeakSeqIndex].Count - 1)
                                {
                                    samplePeriod = ls.StorageInterval;
                                    thStart = ls.Sequence.StartTime;
                                    thDuration = (int)ls.Sequence.duration;
                                    thEndTime = thStart.AddSeconds(thDuration);
                                    tintop2 = (IntUserA)ls.Chunks["it2"];
                                    tintop3 = (IntUserA)ls.Chunks["it3"];

                                    if (is3e2 && ls.Chunks.ContainsKey("mov"))
                                    {
                                        mov = (MovAChunk)ls.Chunks["mov"];
                                    }

                                    //: Check the status
                                    if (!ls.Sequence.FileAborted && !ls.Sequence.FileOK)
                                    {
                                        Logger.Information(LOGGER_CATEGORY_INFO,
                                            "Time history file status incorrect",
                                            $"fileStatus:{ls.FileName} {ls.Sequence.fileStatus:X}");
                                    }
                                }
                                ls.Dispose();
                                if (cancelDownload) return;
                                fileCounter++;
                                statusMessage =
                                    "ProcessingTimeHistoryPercent;" +
                                    Math.Round(((float) fileCounter / (float) fileCount) * 100).ToString();
                                this.InvokeDownloadProgress("TimeHistory", DownloadStatus.PROCESSING,
                                    ((float) fileCounter / (float) fileCount) * 100);
                            }
                            // Uses the clippedLength settled by the SPL pass, so these series lose
                            // the same count as the SPL series of this measurement. If that count
                            // exceeds a list's length, RemoveRange throws an ArgumentException,
                            // the catch below logs it, and no Leq/peak records are built for this
                            // measurement.
                            if (clippedLength > 0)
                            {
                                timeHistory.RemoveRange(0, clippedLength);
                                auxtimeHistory.RemoveRange(0, clippedLength);
                                laeq.RemoveRange(0, clippedLength);
                                lceq.RemoveRange(0, clippedLength);
                                lzpeak.RemoveRange(0, clippedLength);
                                lcpeak.RemoveRange(0, clippedLength);
                                // The extra lists are filled only by the newer readers, so they
                                // are trimmed only when their revision flag shows they were
                                // filled.
                                if (is3e)
                                {
                                    lzeqHistory.RemoveRange(0, clippedLength);
                                    laeqIHistory.RemoveRange(0, clippedLength);
                                    laPeakHistory.RemoveRange(0, clippedLength);
                                }
                                if (is3e2)
                                {
                                    lAeqT1History.RemoveRange(0, clippedLength);
                                    lAeqT2History.RemoveRange(0, clippedLength);
                                }
                            }
                            // Duration is rebuilt from the trimmed count of the first series, as
                            // in the SPL pass.
                            thDuration = timeHistory.Count * (samplePeriod / 1000f);
                            thEndTime = thStart.AddSeconds(thDuration);

                            // timeHistory is stored as LAeq and auxtimeHistory as LCeq. is3e picks
                            // the format string and the TimeHistoryToBytes flag, in the same way
                            // isRevC does in the SPL pass.
                            BasicMeasurement m = new BasicMeasurement {TypeName = "TimeHistory"};
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            if (is3e)
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, false)));
                                m.ParameterData = "ushort[+50*100];NoOL";
                            }
                            else
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, true)));
                                m.ParameterData = "ushort*100";
                            }
                            m.Add(new BasicValue("Name", "LAeq"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            returnMeasurements.Add(m);

                            m = new BasicMeasurement {TypeName = "TimeHistory"};
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            if (is3e)
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, false)));
                                m.ParameterData = "ushort[+50*100];NoOL";
                            }
                            else
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, true)));
                                m.ParameterData = "ushort*100";
                            }
                            m.Add(new BasicValue("Name", "LCeq"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            returnMeasurements.Add(m);

                            // laeq holds the series of the it2 integrator. It is stored only when
                            // that integrator is not ISO_LAEQ, under the integrator's own name,
                            // with its database parameters appended after a semicolon.
                            Integrator tInt2 = tintop2.ToIntegratorObject();
                            if (tInt2 != Integrator.ISO_LAEQ)
                            {
                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                if (is3e)
                                {
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(laeq, false)));
                                    m.ParameterData = "ushort[+50*100];NoOL;" + tInt2.ToDBParamData();
                                }
                                else
                                {
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(laeq, true)));
                                    m.ParameterData = "ushort*100;" + tInt2.ToDBParamData();
                                }
                                m.Add(new BasicValue("Name", tInt2.LeqTypeString));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                returnMeasurements.Add(m);
                            }
                            Integrator tInt3 = tintop3.ToIntegratorObject();
                            // lceq holds the it3 series. It is also skipped when its integrator
                            // equals the it2 one, so the same integrator is not stored twice.
                            if (tInt3 != Integrator.ISO_LAEQ && tInt3 != tInt2)
                            {
                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                if (is3e)
                                {
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(lceq, false)));
                                    m.ParameterData = "ushort[+50*100];NoOL;" + tInt3.ToDBParamData();
                                }
                                else
                                {
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(lceq, true)));
                                    m.ParameterData = "ushort*100;" + tInt3.ToDBParamData();
                                }
                                m.Add(new BasicValue("Name", tInt3.LeqTypeString));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                returnMeasurements.Add(m);
                            }
                            
                            // lzpeak and lcpeak are stored as LZPeak and LCPeak for every
                            // revision.
                            m = new BasicMeasurement { TypeName = "TimeHistory" };
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            if (is3e)
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lzpeak, false)));
                                m.ParameterData = "ushort[+50*100];NoOL";
                            }
                            else
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lzpeak, true)));
                                m.ParameterData = "ushort*100";
                            }
                            m.Add(new BasicValue("Name", "LZPeak"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            returnMeasurements.Add(m);

                            m = new BasicMeasurement { TypeName = "TimeHistory" };
                            if (CurrentNoiseSystem == NoiseSystem.HC)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                m.InstrumentID = this.instrumentDatabaseID;
                            m.Add(new BasicValue("StartTime", thStart));
                            m.Add(new BasicValue("EndTime", thEndTime));
                            if (is3e)
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lcpeak, false)));
                                m.ParameterData = "ushort[+50*100];NoOL";
                            }
                            else
                            {
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lcpeak, true)));
                                m.ParameterData = "ushort*100";
                            }
                            m.Add(new BasicValue("Name", "LCPeak"));
                            m.Add(new BasicValue("Units", "dB"));
                            m.Add(new BasicValue("StorageRate", samplePeriod));
                            returnMeasurements.Add(m);

                            // The three extra series exist only for RevC and RevD files, and they
                            // always use the newer format.
                            if (is3e)
                            {
                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lzeqHistory, false)));
                                m.Add(new BasicValue("Name", "LZeq"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort[+50*100];NoOL";
                                returnMeasurements.Add(m);

                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(laeqIHistory, false)));
                                m.Add(new BasicValue("Name", "LAeqI"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort[+50*100];NoOL";
                                returnMeasurements.Add(m);

                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(laPeakHistory, false)));
                                m.Add(new BasicValue("Name", "LAPeak"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort[+50*100];NoOL";
                                returnMeasurements.Add(m);
                            }
                            // The moving-average series need RevD, a mov chunk and the HC system;
                            // under Fusion they are not stored.
                            if (is3e2 && mov != null && (CurrentNoiseSystem == NoiseSystem.HC))
                            {
                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                // Only for these four model numbers are the paused periods from
                                // the SPL markers passed to ErasePausedTH for both series before
                                // conversion. erasedPeriods is empty when the SPL pass built no
                                // RevC markers.
                                if (ModelNumber == "CR:191BE" || ModelNumber == "CR:192BE" || ModelNumber == "CR:193BE" || ModelNumber == "CR:194BE")
                                {
                                    ErasePausedTH(lAeqT1History, erasedPeriods, thStart, samplePeriod);
                                    ErasePausedTH(lAeqT2History, erasedPeriods, thStart, samplePeriod);
                                }
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lAeqT1History, false)));
                                m.Add(new BasicValue("Name", "LeqT1"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                // The averaging period and frequency weighting come from the mov
                                // chunk. A MovBChunk adds IgnorePause and StopWhenPaused according
                                // to its two flags, while any other mov chunk always adds
                                // IgnorePause. Example: a MovBChunk with IgnorePause set and
                                // StopWhenPaused clear ends the string with ;Period=, the first
                                // period, ;FW=, the weighting, and ;IgnorePause.
                                m.ParameterData = "ushort[+50*100];NoOL" + ";Period=" + mov.avgPeriod1.ToString() + ";FW=" + mov.freqWeighting.ToString();
                                if (mov is MovBChunk)
                                {
                                    if (((MovBChunk)mov).IgnorePause)
                                        m.ParameterData += ";IgnorePause";
                                    if (((MovBChunk)mov).StopWhenPaused)
                                        m.ParameterData += ";StopWhenPaused";
                                }
                                else if (mov != null)
                                    m.ParameterData += ";IgnorePause";
                                returnMeasurements.Add(m);

                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(lAeqT2History, false)));
                                m.Add(new BasicValue("Name", "LeqT2"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                // Built like LeqT1 but with the second averaging period.
                                m.ParameterData = "ushort[+50*100];NoOL" + ";Period=" + mov.avgPeriod2.ToString() + ";FW=" + mov.freqWeighting.ToString();
                                if (mov is MovBChunk)
                                {
                                    if (((MovBChunk)mov).IgnorePause)
                                        m.ParameterData += ";IgnorePause";
                                    if (((MovBChunk)mov).StopWhenPaused)
                                        m.ParameterData += ";StopWhenPaused";
                                }
                                else if (mov != null)
                                    m.ParameterData += ";IgnorePause";
                                returnMeasurements.Add(m);
                            }
                        }
                        catch (ArgumentException e)
                        {
                            // Only ArgumentException is handled. Records already added for this
                            // measurement stay in the result, and processing continues with the
                            // Leq-free path skipped and the octave pass.
                            Logger.Error(e, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - LeqPeak");
                        }
                    }
                    // These lists exist only inside this block; clearing them releases their
                    // samples before the octave pass.
                    laeqIHistory.Clear();
                    laPeakHistory.Clear();
                    lAeqT1History.Clear();
                    lAeqT2History.Clear();
                    lzeqHistory.Clear();
                }
                else //According to the revision, create the time histories
                {
                    // Leq and peak histories are kept in separate files here, and they are read
                    // only when no Leq/peak list was given at all.
                    if (leqSeqNums != null) //Get Leq History
                    {
                        IntUserA tintop2 = new IntUserA();
                        IntUserA tintop3 = new IntUserA();

                        int leqSeqIndex = leqSeqNums.IndexOf(measurementNumber);
                        if (leqSeqIndex >= 0) //sequence was found
                        {
                            try
                            {
                                for (var i = 0; i < leqSequences[leqSeqIndex].Count; i++) //get the Leq history from each file associated with the measurement
                                {
                                    // The Leq reader fills the same four lists as the SPL pass,
                                    // which here hold LAeq, LCeq and the it2 and it3 series.
                                    LeqStream ls = new LeqStream(leqSequences[leqSeqIndex][i], FileAccess.Read);
                                    ls.ReadLevels(ref timeHistory, ref auxtimeHistory, ref laeq, ref lceq);

                                    //: Get the start and end time of the measurement from the final sequence file
                                    if (i == leqSequences[leqSeqIndex].Count - 1)
                                    {
                                        samplePeriod = ls.StorageInterval;
                                        thStart = ls.Sequence.StartTime;
                                        thDuration = (int)ls.Sequence.duration;
                                        thEndTime = thStart.AddSeconds(thDuration);
                                        // Read by key and cast without a type check, as in the
                                        // Leq/peak pass.
                                        tintop2 = (IntUserA)ls.Chunks["it2"];
                                        tintop3 = (IntUserA)ls.Chunks["it3"];

                                        //: Check the status
                                        if (!ls.Sequence.FileAborted && !ls.Sequence.FileOK)
                                        {
                                            Logger.Information(LOGGER_CATEGORY_INFO,
                                                "Time history file status incorrect",
                                                $"fileStatus:{ls.FileName} {ls.Sequence.fileStatus:X}");
                                        }
                                    }
                                    ls.Dispose();
                                    if (cancelDownload) return;
                                    fileCounter++;
                                    statusMessage =
                                        "ProcessingTimeHistoryPercent;" +
                                        Math.Round(((float)fileCounter / (float)fileCount) * 100).ToString();
                                    this.InvokeDownloadProgress("TimeHistory", DownloadStatus.PROCESSING,
                                        ((float)fileCounter / (float)fileCount) * 100);
                                }
                                // Trimmed by the SPL pass's count; with no SPL files clippedLength
                                // is -1 and nothing is removed.
                                if (clippedLength > 0)
                                {
                                    timeHistory.RemoveRange(0, clippedLength);
                                    auxtimeHistory.RemoveRange(0, clippedLength);
                                    laeq.RemoveRange(0, clippedLength);
                                    lceq.RemoveRange(0, clippedLength);
                                }
                                thDuration = timeHistory.Count * (samplePeriod / 1000f); // refresh the duration with clipped samples removed
                                thEndTime = thStart.AddSeconds(thDuration);

                                BasicMeasurement m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                // This pass always uses the older format: true for
                                // TimeHistoryToBytes, paired with ushort*100.
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, true)));
                                m.Add(new BasicValue("Name", "LAeq"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort*100";
                                returnMeasurements.Add(m);

                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, true)));
                                m.Add(new BasicValue("Name", "LCeq"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort*100";
                                returnMeasurements.Add(m);

                                // The choice here is made on the chunk's name: a name starting
                                // with ISO is not stored. Unlike the Leq/peak pass, the it3 series
                                // is not compared with it2, so both are stored whenever neither
                                // name starts with ISO.
                                if (tintop2.name.StartsWith("ISO") == false)
                                {
                                    Integrator tInt2 = tintop2.ToIntegratorObject();
                                    m = new BasicMeasurement { TypeName = "TimeHistory" };
                                    if (CurrentNoiseSystem == NoiseSystem.HC)
                                        m.Add(new BasicValue("Measurement", measurementNumber));
                                    else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                        m.InstrumentID = this.instrumentDatabaseID;
                                    m.Add(new BasicValue("StartTime", thStart));
                                    m.Add(new BasicValue("EndTime", thEndTime));
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(laeq, true)));
                                    m.Add(new BasicValue("Name", tInt2.LeqTypeString));
                                    m.Add(new BasicValue("Units", "dB"));
                                    m.Add(new BasicValue("StorageRate", samplePeriod));
                                    m.ParameterData = "ushort*100" + ";" + tInt2.ToDBParamData();
                                    returnMeasurements.Add(m);
                                }
                                if (tintop3.name.StartsWith("ISO") == false)
                                {
                                    Integrator tInt3 = tintop3.ToIntegratorObject();
                                    m = new BasicMeasurement { TypeName = "TimeHistory" };
                                    if (CurrentNoiseSystem == NoiseSystem.HC)
                                        m.Add(new BasicValue("Measurement", measurementNumber));
                                    else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                        m.InstrumentID = this.instrumentDatabaseID;
                                    m.Add(new BasicValue("StartTime", thStart));
                                    m.Add(new BasicValue("EndTime", thEndTime));
                                    m.Add(new BasicValue("Data", TimeHistoryToBytes(lceq, true)));
                                    m.Add(new BasicValue("Name", tInt3.LeqTypeString));
                                    m.Add(new BasicValue("Units", "dB"));
                                    m.Add(new BasicValue("StorageRate", samplePeriod));
                                    m.ParameterData = "ushort*100" + ";" + tInt3.ToDBParamData();
                                    returnMeasurements.Add(m);
                                }
                            }
                            catch (ArgumentException e)
                            {
                                // Only ArgumentException is handled; the peak pass still runs
                                // afterwards for this measurement.
                                Logger.Error(e, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Leq");
                            }
                        }
                    }

                    // Cleared so the peak reader appends onto empty lists.
                    timeHistory.Clear();
                    auxtimeHistory.Clear();
                    laeq.Clear();
                    lceq.Clear();
                    lzpeak.Clear();
                    lcpeak.Clear();

                    if (peakSeqNums != null) //Get Peak History
                    {
                        int peakSeqIndex = peakSeqNums.IndexOf(measurementNumber);
                        if (peakSeqIndex >= 0) //sequence was found
                        {
                            try
                            {
                                for (var i = 0; i < peakSequences[peakSeqIndex].Count; i++) //get the Peak history from each file associated with the measurement
                                {
                                    PeakStream ps = new PeakStream(peakSequences[peakSeqIndex][i], FileAccess.Read);
                                    // The peak reader fills only the first two lists, which are
                                    // stored below as LZPeak and LCPeak.
                                    ps.ReadLevels(ref timeHistory, ref auxtimeHistory);

                                    //: Get the start and end time of the measurement from the final sequence file
                                    if (i == peakSequences[peakSeqIndex].Count - 1)
                                    {
                                        samplePeriod = ps.StorageInterval;
                                        thStart = ps.Sequence.StartTime;
                                        thDuration = (int)ps.Sequence.duration;
                                        thEndTime = thStart.AddSeconds(thDuration);

                                        //: Check the status
                                        if (!ps.Sequence.FileAborted && !ps.Sequence.FileOK)
                                        {
                                            Logger.Information(LOGGER_CATEGORY_INFO,
                                                "Time history file status incorrect",
                                                $"fileStatus:{ps.FileName} {ps.Sequence.fileStatus:X}");
                                        }
                                    }
                                    ps.Dispose();
                                    if (cancelDownload) return;
                                    fileCounter++;
                                    statusMessage =
                                        "ProcessingTimeHistoryPercent;" +
                                        Math.Round(((float)fileCounter / (float)fileCount) * 100).ToString();
                                    this.InvokeDownloadProgress("TimeHistory", DownloadStatus.PROCESSING,
                                        ((float)fileCounter / (float)fileCount) * 100);
                                }
                                // Trimmed by the same SPL count as every other pass.
                                if (clippedLength > 0)
                                {
                                    timeHistory.RemoveRange(0, clippedLength);
                                    auxtimeHistory.RemoveRange(0, clippedLength);
                                }
                                thDuration = timeHistory.Count * (samplePeriod / 1000f); // get new duration with clipped samples removed
                                thEndTime = thStart.AddSeconds(thDuration);

                                BasicMeasurement m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(timeHistory, true)));
                                m.Add(new BasicValue("Name", "LZPeak"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort*100";
                                returnMeasurements.Add(m);

                                m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Data", TimeHistoryToBytes(auxtimeHistory, true)));
                                m.Add(new BasicValue("Name", "LCPeak"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                m.ParameterData = "ushort*100";
                                returnMeasurements.Add(m);
                            }
                            catch (ArgumentException e)
                            {
                                Logger.Error(e, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Peak");
                            }
                        }
                    }
                }

                // The level lists are cleared and released after the last level pass; the octave
                // pass builds its own byte lists.
                timeHistory.Clear();
                auxtimeHistory.Clear();
                laeq.Clear();
                lceq.Clear();
                lzpeak.Clear();
                lcpeak.Clear();
                timeHistory = null;
                auxtimeHistory = null;
                laeq = null;
                lceq = null;
                lzpeak = null;
                lcpeak = null;
                // erasedPeriods is no longer needed once the moving-average series are done.
                erasedPeriods.Clear();
                erasedPeriods = null;

                // LnA and 3rd octave time histories
                bool is3de = false;
                // The octave pass runs for every measurement found in the octave list, whichever
                // level passes ran before it.
                if (octaveSeqNums != null)
                {
                    int octaveSeqIndex = octaveSeqNums.IndexOf(measurementNumber);
                    if (octaveSeqIndex >= 0)
                    {
                        try
                        {
                            // they are both in the same file, just get it once
                            LnAChunk ln3 = null;
                            O3LAChunk o3l = null;

                            // The final file is opened first on its own to get the period, start,
                            // duration, the RevDE flag and the Ln chunks before any data is read.
                            // It is opened again in the loop below.
                            OctaveStream octs = new OctaveStream(octaveSequences[octaveSeqIndex][octaveSequences[octaveSeqIndex].Count - 1], FileAccess.Read);
                            
                            if (octs.RevDE)
                            {
                                is3de = true;
                            }

                            samplePeriod = octs.StorageInterval;
                            thStart = octs.Sequence.StartTime;
                            thDuration = (int)octs.Sequence.duration;
                            thEndTime = thStart.AddSeconds(thDuration);

                            // Both chunks must be present; otherwise the Ln record is not built.
                            if (octs.Chunks.ContainsKey("ln3") && octs.Chunks.ContainsKey("o3l"))
                            {
                                ln3 = (LnAChunk)octs.Chunks["ln3"];
                                o3l = (O3LAChunk)octs.Chunks["o3l"];
                            }

                            //: Check the status
                            if (!octs.Sequence.FileAborted && !octs.Sequence.FileOK)
                            {
                                Logger.Information(LOGGER_CATEGORY_INFO, "Time history file status incorrect", string.Format("fileStatus:{0} {1}", octs.FileName, octs.Sequence.fileStatus.ToString("X")));
                            }

                            octs.Dispose();
                            // A cancellation here returns before any octave data is read, and this
                            // first opening does not count toward progress.
                            if (cancelDownload) return;

                            // The expected byte counts size the buffers. Example: 60 s at 100 ms
                            // is 600 samples, which gives 600 * 40 = 24000 bytes with capacity
                            // 25200, and 600 * 144 = 86400 third-octave bytes with capacity 90720.
                            // Capacity is only a starting size; the lists grow if more data is
                            // read.
                            int tlength = (int)(thDuration * (1000 / samplePeriod));
                            int length = tlength * (10 * 4);
                            int tlength3 = tlength * (36 * 4);

                            List<byte> fullhistory = new List<byte>((int)(length * 1.05f)); // allow 5% overflow incase of errors
                            List<byte> fullhistory3 = new List<byte>((int)(tlength3 * 1.05f));// allow 5% overflow incase of errors

                            // Every file of the sequence, including the final one already opened
                            // above, is read in order and appended. Third-octave data is appended
                            // only from files that have it, and only these reads count toward
                            // progress.
                            for (int i = 0; i < octaveSequences[octaveSeqIndex].Count; i++)
                            {
                                octs = new OctaveStream(octaveSequences[octaveSeqIndex][i], FileAccess.Read);
                                fullhistory.AddRange(octs.ReadData());
                                if (octs.HasThirdOctaveTimeHistory)
                                    fullhistory3.AddRange(octs.ReadThirdData());
                                octs.Dispose();
                                if (cancelDownload) return;
                                fileCounter++;
                                statusMessage = "ProcessingTimeHistoryPercent;" + Math.Round(((float)fileCounter / (float)fileCount) * 100).ToString();
                                this.InvokeDownloadProgress("TimeHistory", DownloadStatus.PROCESSING, ((float)fileCounter / (float)fileCount) * 100);
                            }
                            // The SPL clip count is applied in bytes: 40 per sample for the octave
                            // data and 144 per sample for the third-octave data. Example: 50
                            // clipped samples drop 2000 and 7200 bytes.
                            if (clippedLength > 0)
                            {
                                fullhistory.RemoveRange(0, clippedLength * (10 * 4));
                            }
                            if (fullhistory3.Count > 0 && clippedLength > 0)
                            {
                                fullhistory3.RemoveRange(0, clippedLength * (36 * 4));
                            }

                            // Duration comes from the octave byte count at 40 bytes per sample.
                            // Example: 24000 bytes / 40 = 600 samples, times 0.1 s, gives 60 s.
                            // When no octave data was read this is 0, the end equals the start,
                            // and the third-octave record also gets that end.
                            thDuration = fullhistory.Count / 40d * (samplePeriod / 1000f); // get new duration with clipped samples removed
                            thEndTime = thStart.AddSeconds(thDuration);

                            // The octave record is skipped when no data was read or when
                            // IsInvictus is set; the third-octave record does not check
                            // IsInvictus.
                            if (fullhistory.Count > 0 && IsInvictus == false)
                            {
                                BasicMeasurement m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                // is3de picks the format and the conversion flag, in the same way
                                // isRevC does for the level series, with an octave prefix in
                                // ParameterData.
                                if (is3de)
                                {
                                    m.Add(new BasicValue("Data", OctaveTimeHistoryToBytes(fullhistory, false)));
                                    m.ParameterData = "octave;ushort[+50*100];NoOL";
                                }
                                else
                                {
                                    m.Add(new BasicValue("Data", OctaveTimeHistoryToBytes(fullhistory, true)));
                                    m.ParameterData = "octave;ushort*100";
                                }
                                m.Add(new BasicValue("Name", "Leq"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                returnMeasurements.Add(m);
                            }
                            if (fullhistory3.Count > 0)
                            {
                                BasicMeasurement m = new BasicMeasurement { TypeName = "TimeHistory" };
                                if (CurrentNoiseSystem == NoiseSystem.HC)
                                    m.Add(new BasicValue("Measurement", measurementNumber));
                                else if (CurrentNoiseSystem == NoiseSystem.Fusion)
                                    m.InstrumentID = this.instrumentDatabaseID;
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                // Both records are named Leq; the octave and thirdoctave prefixes
                                // in ParameterData tell them apart.
                                if (is3de)
                                {
                                    m.Add(new BasicValue("Data", OctaveTimeHistoryToBytes(fullhistory3, false)));
                                    m.ParameterData = "thirdoctave;ushort[+50*100];NoOL";
                                }
                                else
                                {
                                    m.Add(new BasicValue("Data", OctaveTimeHistoryToBytes(fullhistory3, true)));
                                    m.ParameterData = "thirdoctave;ushort*100";
                                }
                                
                                m.Add(new BasicValue("Name", "Leq"));
                                m.Add(new BasicValue("Units", "dB"));
                                m.Add(new BasicValue("StorageRate", samplePeriod));
                                returnMeasurements.Add(m);
                            }

                            if (ln3 != null && o3l != null)
                            {
                                // The record name lists the Ln labels in the same order as the
                                // stored values: the seven fixed percentiles first, then the
                                // custom ones.
                                string tString = ln3.GetThirdOctLnTypeString();
                                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                sb.Append(tString + "1;");
                                sb.Append(tString + "5;");
                                sb.Append(tString + "10;");
                                sb.Append(tString + "50;");
                                sb.Append(tString + "90;");
                                sb.Append(tString + "95;");
                                sb.Append(tString + "99");

                                // Indices into each LnData16.Ln array, in output order. Indices 0
                                // to 6 are the fixed percentiles, and custom entry i is read from
                                // index 7 + i.
                                List<int> order = new List<int>();
                                order.AddRange(new int[] { 0, 1, 2, 3, 4, 5, 6 });

                                List<string> orderStrings = new List<string>(7);
                                orderStrings.AddRange(new string[] { tString + "1", tString + "5", tString + "10", tString + "50", tString + "90", tString + "95", tString + "99" });
                                // Custom values above 0 are rounded to one decimal and formatted
                                // with Converter.INTERNAL_CULTURE. A label equal to one already
                                // listed is skipped, so no column repeats. Example: a custom 95.0
                                // gives a label ending in 95, which is already present, so it is
                                // dropped; 33.33 as entry 1 gives a label ending in 33.3 with
                                // index 8.
                                for (int i = 0; i < ln3.CustomLnCount; i++)
                                {
                                    if (ln3[i] > 0)
                                    {
                                        string t = (tString + Math.Round(ln3[i], 1).ToString(Converter.INTERNAL_CULTURE));
                                        if (orderStrings.Contains(t) == false)
                                        {
                                            sb.Append(';');
                                            sb.Append(t);
                                            order.Add(7 + i);
                                            orderStrings.Add(t);
                                        }
                                    }
                                }

                                // The capacity is only a starting size; the list grows with
                                // however many entries o3l yields.
                                List<byte> t3lnHistory = new List<byte>(36 * order.Count * 2);
                                // For each entry of o3l, one Int16 is written per selected index,
                                // rounded to one decimal and scaled by 10, so the rows follow the
                                // label order. Example: 45.67 rounds to 45.7 and is stored as 457.
                                // BitConverter writes the bytes in the machine's byte order.
                                foreach (LnData16 tData in o3l)
                                {
                                    foreach (int tIndex in order)
                                    {
                                        byte[] b16 = System.BitConverter.GetBytes((Int16)(Math.Round(tData.Ln[tIndex], 1) * 10));
                                        t3lnHistory.AddRange(b16);
                                    }
                                }

                                // The Ln table is stored as a MeasurementExtra keyed by
                                // measurement number under every system, with the labels in Name
                                // and the raw bytes in Value.
                                BasicMeasurement m = new BasicMeasurement { TypeName = "MeasurementExtra" };
                                m.Add(new BasicValue("Measurement", measurementNumber));
                                m.Add(new BasicValue("StartTime", thStart));
                                m.Add(new BasicValue("EndTime", thEndTime));
                                m.Add(new BasicValue("Name", "3OctLn;" + sb.ToString()));
                                m.Add(new BasicValue("Value", t3lnHistory.ToArray()));

                                returnMeasurements.Add(m);
                            }
                        }
                        catch (ArgumentException e)
                        {
                            // As in the level passes, only ArgumentException is handled, and the
                            // loop moves on to the next measurement.
                            Logger.Error(e, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Octave");
                        }
                    }
                }
            }
            // Reached only when no cancellation occurred; the records of all measurements are
            // delivered together in one call.
            statusMessage = "Done";
            this.InvokeDownloadCompleted("TimeHistory", true, returnMeasurements);
        }
    }
}
