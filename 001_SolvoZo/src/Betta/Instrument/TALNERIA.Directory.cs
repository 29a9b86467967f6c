/*
 * Builds the list of measurement rows for an instrument from a downloaded directory tree whose
 * sub-folders each hold numbered sequences of files. When an OVER folder exists and the
 * overviewError field is not set, rows come from overview files, after checking that their
 * sequence numbers agree with the SPL folder. Any failed check or read sets overviewError and
 * calls the method again, so the retry takes the per-measurement path. That path pairs each SPL
 * sequence with the LEQPEAK, LEQ, PEAK, OCT and RECORD sequences of the same number. A calibration
 * row from the settings file is appended last, and SplitSequence cuts one sequence in two while
 * keeping its number list in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.API;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Instrument {
    internal partial class TALNERIA : SLM, IInstrument {
        private IList<Measurement> ProcessDirectory(string path)
        {
            List<Measurement> rows = new List<Measurement>();
            // Each data kind lives in its own sub-folder of path; only SPL is required, the others
            // are read only when present.
            string pathOver = path + Path.DirectorySeparatorChar + "OVER", pathSpl = path + Path.DirectorySeparatorChar + "SPL", pathLeq = path + Path.DirectorySeparatorChar + "LEQ", pathPeak = path + Path.DirectorySeparatorChar + "PEAK", pathLeqPeak = path + Path.DirectorySeparatorChar + "LEQPEAK", pathOctave = path + Path.DirectorySeparatorChar + "OCT", pathAudio = path + Path.DirectorySeparatorChar + "RECORD";
            // Without an SPL folder, an empty result is returned at once, before progress is
            // reported and before the settings file is read.
            if (!Directory.Exists(pathSpl))
            {
                return rows.ToArray();
            }

            statusMessage = "FetchingMeasurementList_";
            // Progress is started once here; both branches then report InProgress percentages for
            // the same "Measurement" item.
            InvokeDownloadProgress("Measurement", DownloadStatus.Started);

            // overviewError is instance state. Every failure below sets it and recurses, and the
            // recursive call then skips this branch. Nothing in this method clears it, so later
            // calls on the same instance also use the per-measurement path.
            if (Directory.Exists(pathOver) && !overviewError)
            {
                try
                {
                    // The file lists and overviewsNumber are built as parallel lists, so entry n
                    // of one belongs with entry n of the other; the code below keeps them aligned
                    // by adding to both together.
                    List<List<string>> overviews = FindSequences(Directory.GetFiles(pathOver, "*.dat"), out List<int> overviewsNumber);
                    string[] files = Directory.GetFiles(pathOver, "[Busy]*.fil");
                    // A busy file is used only when there is exactly one. With none or several,
                    // only the finished .dat sequences are read.
                    if (files.Length == 1)
                    {
                        string dest = CachePath + SerialNumber + Path.DirectorySeparatorChar;
                        Directory.CreateDirectory(dest);
                        dest += "overview_busy.dat";
                        // The busy file is copied into a per-serial cache folder. The header is
                        // restored on the copy, and only the copy is added as a one-file sequence.
                        RetryCopy(files[0], dest);
                        GFWaveStream.RestoreHeader(dest);
                        overviews.Add(new List<string> { dest });
                        files[0] = Path.GetFileNameWithoutExtension(files[0]);
                        int start = files[0].IndexOf('(');
                        int end = files[0].IndexOf(' ', start);
                        // The number is the text between the first '(' and the next space. For a
                        // name such as "x(12 y)", start is 1, end is 4, and the substring "12"
                        // parses to 12. A name without '(' makes IndexOf throw
                        // ArgumentOutOfRangeException, which the ArgumentException handler below
                        // turns into the fallback.
                        int num = Int32.Parse(files[0].Substring(start + 1, end - (start + 1)));
                        overviewsNumber.Add(num);
                    }
                    List<int> splsNumber;
                    // Only the SPL sequence numbers are needed here, to compare their range with
                    // the overview numbers.
                    FindSequences(Directory.GetFiles(pathSpl, "*.dat"), out splsNumber);
                    // If there are no SPL sequences, these keep their sentinel values. Then the
                    // range test below passes only when no overview sequence numbers were found
                    // either.
                    int minSplSub = Int32.MaxValue;
                    int maxSplSub = Int32.MinValue;
                    for (int i = 0; i < splsNumber.Count; i++)
                    {
                        if (splsNumber[i] > maxSplSub)
                        {
                            maxSplSub = splsNumber[i];
                        }
                        if (splsNumber[i] < minSplSub)
                        {
                            minSplSub = splsNumber[i];
                        }
                    }
                    // Holds the sequence number of every OvrA chunk, in file order and then chunk
                    // order; the continuity check below depends on that order.
                    List<int> overviewsSub = new List<int>();
                    // An ArgumentException during this scan ends it quietly. The numbers gathered
                    // so far are kept and still go through the checks that follow.
                    try
                    {
                        for (int i = 0; i < overviews.Count; i++)
                        {
                            for (int j = 0; j < overviews[i].Count; j++)
                            {
                                using (OverviewStream stm = RetryOpen<OverviewStream>(overviews[i][j]))
                                {
                                    foreach (object chunk in stm.Content)
                                    {
                                        if (chunk is OvrAChunk)
                                        {
                                            OvrAChunk c = (OvrAChunk)chunk;
                                            overviewsSub.Add((Int32)c.Sequence.sequenceNumber);
                                            // A Continuous sequence, or an Hourly or Daily one
                                            // whose subNumber is not Complete, cannot be used from
                                            // overviews, so the whole directory is reread by the
                                            // per-measurement path.
                                            if (c.Sequence.duration == (UInt32)OvrSeqDuration.Continuous || ((c.Sequence.duration == (UInt32)OvrSeqDuration.Hourly || c.Sequence.duration == (UInt32)OvrSeqDuration.Daily) && c.Sequence.subNumber != (UInt32)OvrSubDuration.Complete))
                                            {
                                                overviewError = true;
                                                // The recursive call sees overviewError set and
                                                // returns the result of the per-measurement path.
                                                // This call contributes nothing more.
                                                return ProcessDirectory(path);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    int lastSub = 0;
                    int minOvrSub = Int32.MaxValue;
                    int maxOvrSub = Int32.MinValue;
                    // bug: for some reason the CR123 dat files end up not all being written -> the following line is a fix
                    for (int i = 0; i < overviewsSub.Count; i++)
                    {
                        // Outside IsInvictus, consecutive chunk numbers must rise by exactly one.
                        // For 5, 6, 8, the step 8 - 6 = 2 triggers the fallback. A previous value
                        // of 0 skips the test for that step.
                        if (!IsInvictus && lastSub != 0 && (overviewsSub[i] - lastSub) != 1)
                        {
                            overviewError = true;
                            return ProcessDirectory(path);
                        }
                        lastSub = overviewsSub[i];
                        if (overviewsSub[i] > maxOvrSub)
                        {
                            maxOvrSub = overviewsSub[i];
                        }
                        if (overviewsSub[i] < minOvrSub)
                        {
                            minOvrSub = overviewsSub[i];
                        }
                    }

                    // The SPL numbers must lie within the overview range and end at the same
                    // maximum. SPL 3..7 against overviews 1..7 passes, while SPL 3..8 against 1..7
                    // fails. On IsInvictus instruments a mismatch is ignored.
                    if (minSplSub < minOvrSub || maxSplSub != maxOvrSub)
                    {
                        if (!IsInvictus)
                        {
                            overviewError = true;
                            return ProcessDirectory(path);
                        }
                    }

                    // Files are counted first so each processed file can report a percentage of
                    // the total. For example, 3 of 4 gives 75. With no files the loop below never
                    // divides.
                    int total = 0, done = 0;
                    for (int i = 0; i < overviews.Count; i++)
                    {
                        total += overviews[i].Count;
                    }
                    for (int i = 0; i < overviews.Count; i++)
                    {
                        for (int j = 0; j < overviews[i].Count; j++)
                        {
                            // Each overview file adds its rows to the shared rows list.
                            ProcessOverviewFile(rows, overviews[i][j]);
                            ++done;
                            statusMessage = "FetchingMeasurementListPercent;" + Math.Round((float)done / total * 100).ToString();
                            InvokeDownloadProgress("Measurement", DownloadStatus.InProgress, (float)done / total * 100f);
                        }
                    }
                }
                catch (IOException ex)
                {
                    // A failure anywhere in this branch, even after some overview files were
                    // already processed, discards those rows. The recursive call builds a fresh
                    // list through the per-measurement path.
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Overview");
                    overviewError = true;
                    return ProcessDirectory(path);
                }
                catch (ArgumentException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Overview");
                    overviewError = true;
                    return ProcessDirectory(path);
                }
            }
            else
            {
                try
                {
                    // The companion number lists stay null when their folder is absent. Each is
                    // used only after its matching sequence list has been checked for null.
                    List<int> splsNumber;
                    List<int> leqsNumber = null;
                    List<int> peaksNumber = null;
                    List<int> leqPeaksNumber = null;
                    List<int> octavesNumber = null;
                    List<int> audioNumber = null;

                    List<List<string>> spls = FindSequences(Directory.GetFiles(pathSpl, "*.dat"), out splsNumber);
                    List<List<string>> leqs = null, peaks = null, leqPeaks = null, octaves = null, audios = null;
                    if (Directory.Exists(pathLeq))
                    {
                        leqs = FindSequences(Directory.GetFiles(pathLeq, "*.dat"), out leqsNumber);
                    }
                    if (Directory.Exists(pathPeak))
                    {
                        peaks = FindSequences(Directory.GetFiles(pathPeak, "*.dat"), out peaksNumber);
                    }
                    if (Directory.Exists(pathLeqPeak))
                    {
                        leqPeaks = FindSequences(Directory.GetFiles(pathLeqPeak, "*.dat"), out leqPeaksNumber);
                    }
                    if (Directory.Exists(pathOctave))
                    {
                        octaves = FindSequences(Directory.GetFiles(pathOctave, "*.dat"), out octavesNumber);
                    }
                    if (Directory.Exists(pathAudio))
                    {
                        // Audio sequences are WAV files in RECORD and use the extra FindSequences
                        // argument that the .dat folders do not pass.
                        audios = FindSequences(Directory.GetFiles(pathAudio, "*.wav"), out audioNumber, true);
                    }

                    //CES-2992 - Checking all .dat files for zero duration bug
                    Dictionary<int, bool> zeroBugs = CheckForZeroDurationBug(spls, leqPeaks, leqs, peaks, octaves);

                    // One row is attempted per SPL sequence. Companion data is matched by sequence
                    // number through IndexOf, not by position, so folders with gaps still pair up
                    // correctly.
                    for (int i = 0; i < spls.Count; i++)
                    {
                        string type = "Basic";
                        DateTime recordingStart = DateTime.Now;
                        int recordingDuration = 0;
                        CalAChunk cal = null;
                        SpOAChunk spoInfo = null;
                        LnOAChunk lnoInfo = null;
                        LnAChunk ln = null;
                        LnAChunk ln2 = null;
                        PosAChunk posInfo = null;
                        IntUserA it2 = null, it3 = null;
                        LqOAChunk lqoInfo = null;
                        PkOAChunk pkoInfo = null;
                        OcOAChunk ocoInfo = null;
                        Oc3AChunk oc3Info = null;
                        WetAChunk wetInfo = null;
                        MaOAChunk maoInfo = null;
                        MovAChunk movInfo = null;
                        // An empty SPL sequence produces no row and no progress update.
                        if (spls[i].Count > 0)
                        {
                            // Only the last file of the sequence is opened to read its start time,
                            // duration and summary chunks.
                            SplStream splStream = RetryOpen<SplStream>(spls[i][spls[i].Count - 1]);
                            recordingStart = splStream.Sequence.StartTime;
                            recordingDuration = (int)splStream.Sequence.duration;

                            // cal and spo are read without a ContainsKey check, while pos, ln, ln2
                            // and lno are optional and stay null when absent.
                            cal = (CalAChunk)splStream.Chunks["cal"];
                            spoInfo = (SpOAChunk)splStream.Chunks["spo"];

                            if (splStream.Chunks.ContainsKey("pos"))
                            {
                                posInfo = (PosAChunk)splStream.Chunks["pos"];
                            }

                            if (splStream.Chunks.ContainsKey("ln "))
                            {
                                ln = (LnAChunk)splStream.Chunks["ln "];
                            }

                            if (splStream.Chunks.ContainsKey("ln2"))
                            {
                                ln2 = (LnAChunk)splStream.Chunks["ln2"];
                            }

                            if (splStream.Chunks.ContainsKey("lno"))
                            {
                                lnoInfo = (LnOAChunk)splStream.Chunks["lno"];
                            }
                            splStream.Dispose();

                            int k = -1;
                            // When a LEQPEAK sequence exists it supplies the leq, peak and
                            // optional weather, mao and mov chunks. In that case the LEQ and PEAK
                            // folders are not read at all.
                            if (leqPeaks != null)
                            {
                                if ((k = leqPeaksNumber.IndexOf(splsNumber[i])) >= 0)
                                {
                                    try
                                    {
                                        // A matching but empty companion sequence skips this SPL
                                        // sequence entirely, with no row and no progress update.
                                        // The same applies to the Leq, Peak and Octave checks
                                        // below.
                                        if (leqPeaks[k].Count == 0)
                                        {
                                            continue;
                                        }
                                        using (LeqPeakStream stream = RetryOpen<LeqPeakStream>(leqPeaks[k][leqPeaks[k].Count - 1]))
                                        {
                                            lqoInfo = (LqOAChunk)stream.Chunks["lqo"];
                                            it2 = (IntUserA)stream.Chunks["it2"];
                                            it3 = (IntUserA)stream.Chunks["it3"];
                                            pkoInfo = (PkOAChunk)stream.Chunks["pko"];
                                            if (stream.Chunks.ContainsKey("wet"))
                                            {
                                                wetInfo = (WetAChunk)stream.Chunks["wet"];
                                            }
                                            if (stream.Chunks.ContainsKey("mao"))
                                            {
                                                maoInfo = (MaOAChunk)stream.Chunks["mao"];
                                            }
                                            if (stream.Chunks.ContainsKey("mov"))
                                            {
                                                movInfo = (MovAChunk)stream.Chunks["mov"];
                                            }
                                        }
                                    }
                                    catch (IOException ex)
                                    {
                                        // Read failures are only logged. The row is still built
                                        // with whatever chunks were assigned before the exception
                                        // and nulls for the rest.
                                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Missing LeqPeak");
                                    }
                                    catch (ArgumentException ex)
                                    {
                                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - LeqPeak");
                                    }
                                }
                                else
                                {
                                    // A missing companion sequence is logged, and the row is built
                                    // without its chunks.
                                    Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing leqpeak.");
                                }
                            }
                            else
                            {
                                // The separate Leq and Peak folders are the source only when no
                                // LEQPEAK folder was found; each is optional on its own.
                                if (leqs != null)
                                {
                                    if ((k = leqsNumber.IndexOf(splsNumber[i])) >= 0)
                                    {
                                        try
                                        {
                                            if (leqs[k].Count == 0)
                                            {
                                                continue;
                                            }
                                            using (LeqStream stream = RetryOpen<LeqStream>(leqs[k][leqs[k].Count - 1]))
                                            {
                                                lqoInfo = (LqOAChunk)stream.Chunks["lqo"];
                                                it2 = (IntUserA)stream.Chunks["it2"];
                                                it3 = (IntUserA)stream.Chunks["it3"];
                                            }
                                        }
                                        catch (IOException ex)
                                        {
                                            Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Missing Leq");
                                        }
                                        catch (ArgumentException ex)
                                        {
                                            Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Leq");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing leq.");
                                    }
                                }
                                if (peaks != null)
                                {
                                    if ((k = peaksNumber.IndexOf(splsNumber[i])) >= 0)
                                    {
                                        try
                                        {
                                            if (peaks[k].Count == 0)
                                            {
                                                continue;
                                            }
                                            using (PeakStream stream = RetryOpen<PeakStream>(peaks[k][peaks[k].Count - 1]))
                                            {
                                                pkoInfo = (PkOAChunk)stream.Chunks["pko"];
                                            }
                                        }
                                        catch (IOException ex)
                                        {
                                            Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Missing Peak");
                                        }
                                        catch (ArgumentException ex)
                                        {
                                            Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Peak");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing peak.");
                                    }
                                }
                            }

                            if (octaves != null)
                            {
                                if ((k = octavesNumber.IndexOf(splsNumber[i])) >= 0)
                                {
                                    try
                                    {
                                        // type becomes "Octave" before the file is opened, so a
                                        // failed octave read still leaves the row typed as Octave.
                                        type = "Octave";
                                        if (octaves[k].Count == 0)
                                        {
                                            continue;
                                        }
                                        using (OctaveStream stream = RetryOpen<OctaveStream>(octaves[k][octaves[k].Count - 1]))
                                        {
                                            ocoInfo = (OcOAChunk)stream.Chunks["oco"];
                                            if (stream.Chunks.ContainsKey("oc3"))
                                            {
                                                // An oc3 chunk marks third-octave data and replaces
                                                // the Octave type.
                                                type = "ThirdOctave";
                                                oc3Info = (Oc3AChunk)stream.Chunks["oc3"];
                                            }
                                        }
                                    }
                                    catch (IOException ex)
                                    {
                                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Missing Octave");
                                    }
                                    catch (ArgumentException ex)
                                    {
                                        Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Octave");
                                    }
                                }
                                else
                                {
                                    Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing octaves.");
                                }
                            }

                            if (audios != null && (k = audioNumber.IndexOf(splsNumber[i])) >= 0)
                            {
                                try
                                {
                                    bool isVoiceTag = false;
                                    bool isNonEmptyAudio = false;

                                    // Files without a tag chunk are skipped. The scan stops at the
                                    // first measurement-audio file with nonzero length, so voice
                                    // tags in later files are not seen.
                                    for (int x = 0; x < audios[k].Count; ++x)
                                    {
                                        using (GFWaveStream stream = RetryOpen<GFWaveStream>(audios[k][x]))
                                        {
                                            if (!stream.Chunks.ContainsKey("tag")) continue;

                                            TagAChunk tag = (TagAChunk)stream.Chunks["tag"];
                                            if (tag.IsVoiceTag)
                                                isVoiceTag = true;
                                            else if (tag.IsMeasurementAudio && stream.Length > 0)
                                            {
                                                isNonEmptyAudio = true;
                                                break;
                                            }
                                        }
                                    }

                                    // Audio is appended to octave types and replaces Basic. For
                                    // example, octave data with audio and an earlier voice tag
                                    // becomes "OctaveAudioVT", while basic data with only a voice
                                    // tag becomes "BasicVT".
                                    if (isNonEmptyAudio)
                                    {
                                        if (type == "Octave" || type == "ThirdOctave")
                                            type += "Audio";
                                        else
                                            type = "Audio";
                                    }

                                    if (isVoiceTag)
                                        type += "VT";
                                }
                                catch (IOException ex)
                                {
                                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Missing Audio");
                                }
                                catch (ArgumentException ex)
                                {
                                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Audio");
                                }
                            }

                            try
                            {
                                // The zero-duration flag is looked up by SPL index and is false
                                // when the index has no entry. A KeyNotFoundException from the
                                // call is logged instead of ending the loop.
                                ProcessChunksForceStoreCal(rows, type, recordingStart, recordingDuration, splsNumber[i], 0, splStream.Sequence, cal, spoInfo, lnoInfo, ln, ln2, null, posInfo, null, lqoInfo, pkoInfo, it2, it3, ocoInfo, oc3Info, null, wetInfo, maoInfo, movInfo, zeroBugs.ContainsKey(i) && zeroBugs[i]);
                            }
                            catch (KeyNotFoundException ex)
                            {
                                Logger.Information(ex, LOGGER_CATEGORY_INFO, "Key not found in zeroBug dictionary", "size: " + zeroBugs.Count + "  key: " + i);
                            }

                            // The percentage uses the index before this row is counted. For
                            // example, the third of four sequences (i = 2) reports 50.
                            statusMessage = "FetchingMeasurementListPercent;" + Math.Round((float)i / spls.Count * 100).ToString();
                            InvokeDownloadProgress("Measurement", DownloadStatus.InProgress, (float)i / spls.Count * 100f);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG");
                }
                catch (ArgumentException ex)
                {
                    Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG");
                }
            }

            // Runs after either branch. When the overview branch recursed, this block runs inside
            // the recursive call, whose result is returned, so the calibration row is added once.
            if (!IsInvictus)
            {
                try
                {
                    // The settings file sits directly under path and is opened for reading only.
                    using (SettingsStream stm = CreateSettingsStream(path + Path.DirectorySeparatorChar + "setting", FileAccess.Read))
                    {
                        if (stm.Chunks.ContainsKey("cal"))
                        {
                            CalAChunk cal = (CalAChunk)stm.Chunks["cal"];

                            // Builds a Calibration row from the settings cal chunk, with the
                            // expected level rounded to two decimals (93.9999 becomes 94) and the
                            // gain converted to an offset in dB.
                            var calRow = new BasicMeasurement();
                            calRow.TypeName = "Calibration";
                            calRow.Add(new BasicValue("Instrument", SerialNumber));
                            calRow.Add(new BasicValue("LastFactoryCal", cal.LastFactoryCalibration));
                            calRow.Add(new BasicValue("Time", cal.LastUserCalibration));
                            calRow.Add(new AcousticValue("Level", Math.Round(cal.expectedCalLevel, 2), "dB"));
                            calRow.Add(new AcousticValue("Offset", GainToOffset(cal.calGain), "dB"));

                            // The row is added only when CheckCalibrationExists reports no
                            // matching calibration already in rows.
                            if (!CheckCalibrationExists(rows, calRow))
                                rows.Add(calRow);
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
                catch (ArgumentException ex)
                {
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
            }

            // On the overview path without failures, this holds the overview rows plus the
            // optional calibration row.
            return rows;
        }


        /// <summary>
        /// Splits sequences[num] at position subNum into a first part and the rest, removes the
        /// original, and appends both parts at the end of sequences. subNum must be between 0 and
        /// the sequence's file count, because a larger value gives the second list a negative
        /// capacity and throws.
        /// </summary>
        private void SplitSequence(List<List<string>> sequences, List<Int32> seqNums, int num, int subNum)
        {
            List<string> first = new List<string>(subNum);
            List<string> second = new List<string>(sequences[num].Count - subNum);
            for (int i = 0; i < sequences[num].Count; i++)
            {
                if (i < subNum)
                {
                    first.Add(sequences[num][i]);
                }
                else
                {
                    second.Add(sequences[num][i]);
                }
            }
            // Removing the sequence and adding the two parts shifts later indices, so seqNums is
            // changed in the same way just below to keep both lists parallel.
            sequences.RemoveAt(num);
            sequences.Add(first);
            sequences.Add(second);
            Int32 seqNum = seqNums[num];
            seqNums.RemoveAt(num);
            // The two parts get the original number plus 1000000 and plus 2000000. For example,
            // sequence 7 with five files and subNum 2 becomes 1000007 with two files and 2000007
            // with three.
            seqNums.Add(seqNum + 1000000);
            seqNums.Add(seqNum + 2000000);
        }
    }
}
