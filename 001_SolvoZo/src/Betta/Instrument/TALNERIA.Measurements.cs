/*
 * Turns requests for sound level meter measurements into queued DownloadTask entries, and works
 * out which stored sequence and file ordinals match a requested time span. GetMeasurement either
 * hands the request to an ICS server job, inspects files on a mounted USB mass-storage device, or
 * queries the instrument with file-transfer commands; the local paths end by calling a
 * GetMeasurements overload that enqueues work on downloadTasks. The file commands share state:
 * fileTransfer is set to InProgress, a File request is issued, FileWait is called, and result
 * fields such as fileLastOrdNo, fileFindSeqNo and fileTransferBlockList are read afterwards. The
 * helpers repair grouped file sequences, build markers, retry file access and pack float levels
 * into two-byte values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using SolvoZo.API;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Ics.Data;
using SolvoZo.Ics.Hubs;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;


using Telerik.Windows.Data;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Underlying object to control a Class 1 SLM
    /// </summary>
    internal partial class TALNERIA : SLM, IInstrument
    {
        #region Private Data Declarations

        /// <summary>
        /// Overwrites with NaN every time-history sample that falls inside a pause window, so those
        /// samples can be told apart from real levels. Each pause is a (start, end) pair of
        /// absolute times. Each time is turned into a sample index relative to measStart, using
        /// storageRate as milliseconds per sample. The list is changed in place and keeps its
        /// length.
        /// </summary>
        private void ErasePausedTH(List<float> timeHistory, List<Tuple<DateTime, DateTime>> pauseMarkersTimes, DateTime measStart, float storageRate)
        {
            foreach (var pauseTimes in pauseMarkersTimes)
            {
                // 1000/storageRate is float division, giving samples per second. For example, with
                // storageRate 100 and a pause from 5 s to 7.5 s after measStart, the indices are
                // 50 and 75. The cast truncates toward zero.
                int startPausedIndex = (int) (pauseTimes.Item1.Subtract(measStart).TotalSeconds*(1000/storageRate));
                int endPausedIndex = (int) (pauseTimes.Item2.Subtract(measStart).TotalSeconds*(1000/storageRate));

                // A pause that began before the measurement starts erasing from sample 0.
                if (startPausedIndex < 0)
                {
                    startPausedIndex = 0;
                }

                // The end index is clamped into the list. If the whole pause lies before
                // measStart, both indices become 0 and the loop below still marks sample 0.
                if (endPausedIndex < 0)
                {
                    endPausedIndex = 0;
                }
                else if (endPausedIndex >= timeHistory.Count)
                {
                    // For an empty list this gives -1, and the loop then does nothing.
                    endPausedIndex = timeHistory.Count - 1;
                }

                // The range is inclusive at both ends. The extra Count check covers a start index
                // beyond the data, where the loop simply does not run.
                for (int pi = startPausedIndex; pi <= endPausedIndex && pi < timeHistory.Count; ++pi)
                {
                    // TimeHistoryToBytes later turns these NaN markers into 0 before scaling.
                    timeHistory[pi] = Single.NaN;
                }
            }
        }

        /// <summary>
        /// Requests that the instrument start downloading the specified measurements. This method will return immediately but
        /// DownloadCompleted will be called when the download is done. This method should only be called when the instrument is online.
        /// </summary>
        public override void GetMeasurements(int[] measurementNumbers, string type)
        {
            // Clearing the cancel flag here lets a new request proceed after an earlier download
            // was cancelled.
            this.cancelDownload = false;

            DownloadTask newTask = new DownloadTask();
            newTask.type = type;
            newTask.measurements = measurementNumbers;

            // The method only queues the task and returns; no transfer takes place on this thread.
            downloadTasks.Enqueue(newTask);
        }

        /// <summary>
        /// Requests that the instrument start downloading the specified measurements. This method will return immediately but
        /// DownloadCompleted will be called when the download is done. This method should only be called when the instrument is online.
        /// </summary>
        /// <param name="measurementNumber">The measurement number.</param>
        /// <param name="subNumbers">The sub-number array.</param>
        public override void GetMeasurements(int measurementNumber, int[] subNumbers, string type)
        {
            this.cancelDownload = false;

            DownloadTask newTask = new DownloadTask();
            newTask.type = type;
            // One measurement with explicit sub-numbers, which the audio paths below use as the
            // file ordinals within a recording sequence.
            newTask.measurements = new int[] {measurementNumber};
            newTask.subNumbers = subNumbers;

            downloadTasks.Enqueue(newTask);
        }

        /// <summary>
        /// Requests that the instrument start downloading the specified measurements. This method will return immediately but
        /// DownloadCompleted will be called when the download is done. This method should only be called when the instrument is online.
        /// </summary>
        /// <param name="type">The measurement type.</param>
        /// <param name="extra">Semicolon-separated tags describing the range of audio files.</param>
        public override bool GetMeasurements(string type, string extra)
        {
            // Parse Extra Tags
            string[] extraTags = extra.Split(';');
            // A missing tag leaves its value at 0. Both file indices must be above 0 for anything
            // to be queued, so a string without WSS and WSE returns false.
            int startSameFileIndex = 0;
            int endSameFileIndex = 0;
            int startIndex = 0;
            int endIndex = 0;
            foreach (string tag in extraTags)
            {
                if (tag.StartsWith("WSS"))
                {
                    // Each tag is a three-letter prefix followed by an integer. A non-numeric
                    // suffix makes Int32.Parse throw out of this method.
                    startSameFileIndex = Int32.Parse(tag.Substring(3));
                }
                else if (tag.StartsWith("WOS"))
                {
                    startIndex = Int32.Parse(tag.Substring(3));
                }
                else if (tag.StartsWith("WSE"))
                {
                    endSameFileIndex = Int32.Parse(tag.Substring(3));
                }
                else if (tag.StartsWith("WOE"))
                {
                    endIndex = Int32.Parse(tag.Substring(3));
                }
            }

            // When the start and end files differ, the audio spans several recording files. The
            // first file is taken from startIndex to its last ordinal, the files in between are
            // taken whole, and the end file is taken from 0 to endIndex.
            if (startSameFileIndex > 0 && endSameFileIndex > 0)
            {
                if (endSameFileIndex != startSameFileIndex)
                {
                    int lastOrd = 0;

                    // Setting fileTransfer to InProgress before the request lets FileWait's
                    // outcome be judged from fileTransfer afterwards; fileLastOrdNo then holds the
                    // last ordinal of that RECORD file.
                    fileTransfer = FileTransferState.InProgress;
                    FileLast("RECORD", (uint) startSameFileIndex);
                    FileWait();

                    // If the last ordinal of the first file cannot be read, nothing is queued and
                    // the method returns false.
                    if (fileTransfer == FileTransferState.OK)
                    {
                        lastOrd = (int) fileLastOrdNo;
                        // For example, "WSS5;WOS2;WSE7;WOE3", with file 5 ending at ordinal 4,
                        // queues file 5 with [2,3,4], file 6 whole, and file 7 with [0,1,2,3].
                        // Every task is queued as "Audio", whatever type was passed in.
                        GetMeasurements(startSameFileIndex, Enumerable.Range(startIndex, lastOrd + 1 - startIndex).ToArray(), "Audio");

                        for (int i = startSameFileIndex + 1; i < endSameFileIndex; ++i)
                        {
                            int lastOrdNum = 0;

                            fileTransfer = FileTransferState.InProgress;
                            FileLast("RECORD", (uint) i);
                            FileWait();

                            // A middle file whose last ordinal cannot be read is skipped, and the
                            // remaining files are still queued.
                            if (fileTransfer == FileTransferState.OK)
                            {
                                lastOrdNum = (int) fileLastOrdNo;
                                GetMeasurements(i, Enumerable.Range(0, lastOrdNum + 1).ToArray(), "Audio");
                            }
                        }

                        GetMeasurements(endSameFileIndex, Enumerable.Range(0, endIndex + 1).ToArray(), "Audio");
                        return true;
                    }
                }
                else
                {
                    // Within one file the range is startIndex..endIndex inclusive.
                    // Enumerable.Range throws if endIndex is below startIndex - 1, because the
                    // count would be negative.
                    GetMeasurements(startSameFileIndex, Enumerable.Range(startIndex, endIndex + 1 - startIndex).ToArray(), "Audio");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks that a stored measurement matches the requested number and time span, and if so
        /// queues its download. It returns whether a match was found. Under ICS the method instead
        /// runs the server job to the end itself and reports the outcome through
        /// InvokeDownloadCompleted.
        /// </summary>
        public override bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type)
        {
            // Check if we are connected using ICS
            if (IsUsingIcs)
            {
                try
                {
                    LimitedDownloadJob job = new LimitedDownloadJob
                                             {
                                                 SerialNumber = SerialNumber,
                                                 ModelNumber = ModelNumber,
                                                 Types = new string[] {type},
                                                 IdList = new int[] {measurementNumber}
                                             };

                    // .Result blocks this thread until the server replies. Task failures arrive
                    // wrapped in an AggregateException, which is caught below.
                    Guid jobId = this.icsCommand.FindLimitedDownload(job).Result;

                    // A job already on the server for this instrument, type and id is reused: its
                    // results are fetched and reported without starting a new download.
                    if (jobId != Guid.Empty)
                    {
                        // Get existing download
                        job.Id = jobId;
                        var dl = DownloadAndExtractMtp(this.icsCommand.GetDownloadResults(job).Result);
                        InvokeDownloadCompleted(type, true, dl);
                        return true;
                    }

                    // Start the download as normal
                    currentDownloadStatus = DownloadStatusEnum.InProgressDownloading;
                    currentDownloadType = type;

                    jobId = this.icsCommand.StartLimitedDownload(job).Result;
                    if (jobId != Guid.Empty)
                    {
                        // Keep the thread running while the download is going
                        job.Id = jobId;

                        // Give the server time to start the job
                        Thread.Sleep(5000);

                        // Nothing in this loop changes currentDownloadStatus. It ends only when
                        // the field is changed from outside this method, and it checks once per
                        // second.
                        while (currentDownloadStatus.IsQueuedOrInProgress())
                        {
                            Thread.Sleep(1000);
                        }

                        statusMessage = "Done";
                        // Complete and partial results are both extracted and reported as success.
                        // No data is reported as success with null results, and every other final
                        // status is reported as failure.
                        switch (currentDownloadStatus)
                        {
                            case DownloadStatusEnum.FinishedComplete:
                            case DownloadStatusEnum.FinishedPartial:
                                var results = DownloadAndExtractMtp(this.icsCommand.GetDownloadResults(job).Result);
                                InvokeDownloadCompleted(type, true, results);
                                return true;

                            case DownloadStatusEnum.FinishedNoData:
                                InvokeDownloadCompleted(type, true, null);
                                return true;

                            default:
                                InvokeDownloadCompleted(type, false, null);
                                return false;
                        }
                    }
                }
                catch (AggregateException)
                {
                    //  Ignore
                }
                catch (TargetInvocationException)
                {
                    //  Ignore
                }
                catch (IOException)
                {
                    // ignore IO Exceptions
                }
                catch (WebException)
                {
                    // ignore web exceptions
                }

                // Reached when StartLimitedDownload returns an empty Guid or when one of the
                // listed exceptions was caught. Both cases are reported as a failed download.
                statusMessage = "Done";
                InvokeDownloadCompleted(type, false, null);
                return false;
            }

            bool found = false;

            // These three types all come from the instrument's SPL files.
            if (type == "TimeHistory" || type == "ThirdOctave" || type == "TimeHistoryThirdOctave")
            {
                if (connection.Type == "USB-MSD")
                {
                    // With USB mass storage the device appears as a drive, so the SPL folder is
                    // read directly from the file system.
                    String dataDir = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "SPL";

                    List<int> splSeqNums = null;
                    List<List<string>> splSequences = null;

                    if (Directory.Exists(dataDir))
                    {
                        // FindSequences groups the .dat files by sequence. splSeqNums[k] is the
                        // sequence number of the group at splSequences[k].
                        splSequences = FindSequences(Directory.GetFiles(dataDir, "*.dat"), out splSeqNums, false);
                    }

                    if (splSeqNums != null)
                    {
                        int matchingSeqNumIndex = splSeqNums.IndexOf(measurementNumber);

                        if (matchingSeqNumIndex >= 0)
                        {
                            // Only the last file of the matching group is opened. Its sequence
                            // number, its start time, and its start time plus duration must all
                            // equal the request exactly.
                            using (SplStream stream = new SplStream(splSequences[matchingSeqNumIndex][splSequences[matchingSeqNumIndex].Count - 1], FileAccess.Read))
                            {
                                if (stream.Sequence.sequenceNumber == measurementNumber && stream.Sequence.StartTime == startTime)
                                {
                                    if (stream.Sequence.StartTime.AddSeconds(stream.Sequence.duration) == endTime)
                                    {
                                        found = true;
                                    }
                                }
                            }
                        }
                    }

                    if (found)
                    {
                        GetMeasurements(new int[] { measurementNumber }, type);
                    }
                }
                else
                {
                    try
                    {
                        List<byte> data;

                        // Over the instrument link, only file ordinal 0 of the SPL sequence is
                        // fetched, and only its sequence number and start time are compared;
                        // endTime is not checked on this path.
                        if (DownloadFile("SPL", (uint)measurementNumber, 0, out data, null, false, false) == FileTransferState.OK)
                        {
                            using (SplStream stream = new SplStream(new MemoryStream(data.ToArray())))
                            {
                                if (stream.Sequence.sequenceNumber == measurementNumber && stream.Sequence.StartTime == startTime)
                                {
                                    found = true;
                                }
                            }

                            if (found)
                            {
                                GetMeasurements(new int[] { measurementNumber }, type);
                            }
                        }
                    }
                    catch (CommunicationException)
                    {
                    }

                }

            }
            else if (type == "Audio")
            {
                if (connection.Type == "USB-MSD")
                {
                    // Audio is kept in the RECORD folder as .wav files grouped into sequences.
                    String dataDir = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "RECORD";

                    List<int> audioSeqNums = null;
                    List<List<string>> audioSequences = null;

                    if (Directory.Exists(dataDir))
                    {
                        audioSequences = FindSequences(Directory.GetFiles(dataDir, "*.wav"), out audioSeqNums, false);
                    }

                    int foundMsmtOrdNumber = 0;

                    if (audioSeqNums != null)
                    {
                        int matchingSeqNumIndex = audioSeqNums.IndexOf(measurementNumber);

                        if (matchingSeqNumIndex >= 0)
                        {
                            // The first file is taken whose window, from 3 s before its start to
                            // its start plus duration, contains startTime. For example, a file
                            // starting at 100 s with duration 60 accepts a startTime from 97 s to
                            // 160 s.
                            for (int i = 0; i < audioSequences[matchingSeqNumIndex].Count; ++i)
                            {
                                using (GFWaveStream stream = new GFWaveStream(audioSequences[matchingSeqNumIndex][i], FileAccess.Read))
                                {
                                    if (stream.Sequence.sequenceNumber == measurementNumber)
                                    {
                                        if (stream.Sequence.StartTime.AddSeconds(-3) <= startTime)
                                        {
                                            if (stream.Sequence.StartTime.AddSeconds(stream.Sequence.duration) >= startTime)
                                            {
                                                found = true;
                                                foundMsmtOrdNumber = i;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (found)
                    {
                        // Only the single matching file ordinal is queued, not the files that
                        // follow it.
                        GetMeasurements(measurementNumber, new int[] { foundMsmtOrdNumber }, type);
                    }
                }
                else
                {
                    try
                    {
                        fileTransfer = FileTransferState.InProgress;
                        // FileFind is given startTime as whole seconds since 1970-01-01. The cast
                        // drops the fraction, and the instrument answers with the sequence,
                        // ordinal and start time of the file it found.
                        FileFind("RECORD", (uint)startTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                        FileWait();

                        DateTime foundStartTime = new DateTime(1970, 1, 1).AddSeconds(fileFindFoundTime);

                        // The found file must belong to the requested measurement and must have
                        // started no more than 30 s before startTime.
                        if (fileTransfer == FileTransferState.OK && fileFindSeqNo == measurementNumber && foundStartTime <= startTime && foundStartTime.AddSeconds(30) >= startTime)
                        {
                            List<int> foundMsmtOrdNumbers = new List<int>();
                            uint fileOrd = fileFindOrdNo;

                            bool continues = true;

                            // Starting at the found ordinal, each next file's header is checked.
                            // Matching ordinals are collected until a file marks the end of the
                            // measurement audio or a check fails.
                            while (continues)
                            {
                                List<byte> accData1Buffer = null;
                                continues = false;

                                fileTransfer = FileTransferState.InProgress;
                                FileOpen("RECORD", (uint)measurementNumber, fileOrd);
                                FileWait();

                                if (fileTransfer == FileTransferState.OK)
                                {
                                    fileTransfer = FileTransferState.InProgress;
                                    // Only the first 2048 bytes are fetched, which is enough for
                                    // GFWaveStream to read the header chunks without downloading
                                    // the whole file.
                                    fileSupportsQuickQuit = true;
                                    fileLength = 2048;
                                    fileProgress = null;
                                    FileDownload(0, 2048);       // to see the headers (note: for all headers not included here)
                                    FileWait();
                                }

                                if (fileTransfer == FileTransferState.OK)
                                {
                                    accData1Buffer = new List<byte>();

                                    // The received blocks are joined under fileTransferLock,
                                    // because the block list is shared with the transfer code.
                                    if (fileTransferBlockList.Count > 0)
                                        lock (fileTransferLock)
                                        {
                                            foreach (var block in fileTransferBlockList)
                                            {
                                                accData1Buffer.AddRange(block);
                                            }
                                        }
                                }

                                // The block list is cleared on every pass, even after a failure,
                                // so the next file's header does not pick up old blocks.
                                lock (fileTransferLock)
                                {
                                    fileTransferBlockList.Clear();
                                }

                                if (fileTransfer == FileTransferState.OK)
                                {
                                    using (GFWaveStream audioStream = new GFWaveStream(new MemoryStream(accData1Buffer.ToArray())))
                                    {
                                        // A file counts only if it carries the same sequence
                                        // number, is not empty and has a "tag" chunk. Otherwise
                                        // continues stays false and the search ends.
                                        if (audioStream.Sequence.sequenceNumber == measurementNumber && audioStream.Length > 0 && audioStream.Chunks.ContainsKey("tag"))
                                        {
                                            foundMsmtOrdNumbers.Add((int) fileOrd);

                                            found = true;
                                            fileOrd++;
                                            continues = true;

                                            TagAChunk chunk = (TagAChunk)audioStream.Chunks["tag"];
                                            // A tag that marks measurement audio without the
                                            // Continues flag is the last file of the recording. It
                                            // is still added, but no further ordinal is tried.
                                            if (chunk.IsMeasurementAudio && !chunk.Continues)
                                            {
                                                continues = false;
                                            }
                                        }
                                    }
                                }
                            }

                            if (found)
                            {
                                GetMeasurements(measurementNumber, foundMsmtOrdNumbers.ToArray(), type);
                            }
                        }
                    }
                    catch (CommunicationException)
                    {
                    }
                }
            }

            // True means that a matching download was queued; in the USB mass-storage paths, that
            // a match was also confirmed on disk.
            return found;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Drops the last file of any multi-file sequence whose stored duration is 0, 1 or 2, for
        /// each of the five data kinds. The lists are changed in place. The result maps sequence
        /// positions to true.
        /// </summary>
        private static Dictionary<int, bool> CheckForZeroDurationBug(List<List<string>> splSequences, List<List<string>> leqPeakSequences,
                                                                     List<List<string>> leqSequences, List<List<string>> peakSequences, List<List<string>> octaveSequences)
        {
            Dictionary<int, bool> needWaveFix = new Dictionary<int, bool>();

            if (splSequences != null)
            {
                for (int i = 0; i < splSequences.Count; ++i)
                {
                    try
                    {
                        // A single-file sequence is left alone, so the removal below never empties
                        // a group.
                        if (splSequences[i].Count == 1)
                        {
                            continue;
                        }

                        int index = splSequences[i].Count - 1;

                        using (GFWaveStream stream = new SplStream(splSequences[i][index], FileAccess.Read))
                        {
                            // Only the last file is checked, and at most one file is removed per
                            // sequence on each call.
                            if (stream.Sequence.duration == 0 || stream.Sequence.duration == 1 || stream.Sequence.duration == 2)
                            {
                                splSequences[i].RemoveAt(splSequences[i].Count - 1);

                                // The key is the position i within each kind's list, not a
                                // sequence number. So a short tail at the same position in several
                                // kinds gives one entry.
                                if (!needWaveFix.ContainsKey(i))
                                {
                                    needWaveFix.Add(i, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The leq-peak, leq, peak and octave groups follow the same rule. Any kind may be null
            // and is then skipped, and a file that fails to open is ignored for that sequence.
            if (leqPeakSequences != null)
            {
                for (int i = 0; i < leqPeakSequences.Count; ++i)
                {
                    try
                    {
                        if (leqPeakSequences[i].Count == 1)
                        {
                            continue;
                        }

                        int index = leqPeakSequences[i].Count - 1;

                        using (GFWaveStream stream = new LeqPeakStream(leqPeakSequences[i][index], FileAccess.Read))
                        {
                            if (stream.Sequence.duration == 0 || stream.Sequence.duration == 1 || stream.Sequence.duration == 2)
                            {
                                leqPeakSequences[i].RemoveAt(leqPeakSequences[i].Count - 1);

                                if (!needWaveFix.ContainsKey(i))
                                {
                                    needWaveFix.Add(i, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (leqSequences != null)
            {
                for (int i = 0; i < leqSequences.Count; ++i)
                {
                    try
                    {
                        if (leqSequences[i].Count == 1)
                        {
                            continue;
                        }

                        int index = leqSequences[i].Count - 1;

                        using (GFWaveStream stream = new LeqStream(leqSequences[i][index], FileAccess.Read))
                        {
                            if (stream.Sequence.duration == 0 || stream.Sequence.duration == 1 || stream.Sequence.duration == 2)
                            {
                                leqSequences[i].RemoveAt(leqSequences[i].Count - 1);

                                if (!needWaveFix.ContainsKey(i))
                                {
                                    needWaveFix.Add(i, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (peakSequences != null)
            {
                for (int i = 0; i < peakSequences.Count; ++i)
                {
                    try
                    {
                        if (peakSequences[i].Count == 1)
                        {
                            continue;
                        }

                        int index = peakSequences[i].Count - 1;

                        using (GFWaveStream stream = new PeakStream(peakSequences[i][index], FileAccess.Read))
                        {
                            if (stream.Sequence.duration == 0 || stream.Sequence.duration == 1 || stream.Sequence.duration == 2)
                            {
                                peakSequences[i].RemoveAt(peakSequences[i].Count - 1);

                                if (!needWaveFix.ContainsKey(i))
                                {
                                    needWaveFix.Add(i, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (octaveSequences != null)
            {
                for (int i = 0; i < octaveSequences.Count; ++i)
                {
                    try
                    {
                        if (octaveSequences[i].Count == 1)
                        {
                            continue;
                        }

                        int index = octaveSequences[i].Count - 1;

                        using (GFWaveStream stream = new OctaveStream(octaveSequences[i][index], FileAccess.Read))
                        {
                            if (stream.Sequence.duration == 0 || stream.Sequence.duration == 1 || stream.Sequence.duration == 2)
                            {
                                octaveSequences[i].RemoveAt(octaveSequences[i].Count - 1);

                                if (!needWaveFix.ContainsKey(i))
                                {
                                    needWaveFix.Add(i, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return needWaveFix;
        }

        /// <summary>
        /// This function will fix the restart bug on instruments. It will find a sequence where duration gets shorter and break it into 2 or more sequences depending on how many times the
        /// duration has changed. Will also add in and make fake wave files seamlessly.
        /// </summary>
        private void FixRestartBug(List<List<string>> splSequences, List<int> splSeqNums,
                                   List<List<string>> leqPeakSequences, List<int> leqPeakSeqNums,
                                   List<List<string>> leqSequences, List<int> leqSeqNums,
                                   List<List<string>> peakSequences, List<int> peakSeqNums,
                                   List<List<string>> octaveSequences, List<int> octaveSeqNums,
                                   List<List<string>> waveSequences, List<int> waveSeqNums)
        {
            // Splits a sequence wherever a file's stored duration drops below an earlier file's,
            // as after an instrument restart. SplitSequence changes the list and its matching
            // sequence-number list. splSequences must not be null, unlike the other kinds, because
            // it is read outside any check.
            for (int i = 0; i < splSequences.Count; i++)
            {
                try
                {
                    // dur is the largest duration seen so far in this group. For example,
                    // durations 10, 20, 30, 5 trigger a split at segment 3.
                    uint dur = 0;

                    for (int seg = 0; seg < splSequences[i].Count; seg++)
                    {
                        using (SplStream stream = RetryOpen<SplStream>(splSequences[i][seg]))
                        {
                            // An equal duration matches neither branch, so it neither raises dur
                            // nor causes a split.
                            if (stream.Sequence.duration > dur)
                            {
                                dur = stream.Sequence.duration;
                            }
                            else if (stream.Sequence.duration < dur)
                            {
                                SplitSequence(splSequences, splSeqNums, i, seg);

                                // The wave group at position i is moved to the end twice, with
                                // sequence numbers offset by 1000000 and 2000000. This keeps one
                                // wave entry for each half of the split. waveSeqNums must line up
                                // with waveSequences.
                                if (waveSequences != null)
                                {
                                    List<string> seqToMake = waveSequences[i];
                                    waveSequences.RemoveAt(i);
                                    waveSequences.Add(seqToMake);
                                    waveSequences.Add(seqToMake);

                                    int seqNumToMake = waveSeqNums[i];
                                    waveSeqNums.RemoveAt(i);
                                    waveSeqNums.Add(seqNumToMake + 1000000);
                                    waveSeqNums.Add(seqNumToMake + 2000000);
                                }

                                --i; // this sequence is now split so we need to test it again (in-case it has already been broken up).
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that still cannot be opened after RetryOpen's retries abandons only
                    // this sequence; the loop moves on to the next one.
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
            }

            // For the other kinds only the data lists are split; the wave lists are left
            // unchanged.
            if (leqPeakSequences != null)
            {
                for (int i = 0; i < leqPeakSequences.Count; i++)
                {
                    try
                    {
                        uint dur = 0;

                        for (int seg = 0; seg < leqPeakSequences[i].Count; seg++)
                        {
                            using (LeqPeakStream stream = RetryOpen<LeqPeakStream>(leqPeakSequences[i][seg]))
                            {
                                if (stream.Sequence.duration > dur)
                                {
                                    dur = stream.Sequence.duration;
                                }
                                else if (stream.Sequence.duration < dur)
                                {
                                    SplitSequence(leqPeakSequences, leqPeakSeqNums, i, seg);
                                    --i; // this sequence is now split so we need to test it again (in-case it has already been broken up).
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
            }


            if (leqSequences != null)
            {
                for (int i = 0; i < leqSequences.Count; i++)
                {
                    try
                    {
                        uint dur = 0;

                        for (int seg = 0; seg < leqSequences[i].Count; seg++)
                        {
                            using (LeqStream stream = RetryOpen<LeqStream>(leqSequences[i][seg]))
                            {
                                if (stream.Sequence.duration > dur)
                                {
                                    dur = stream.Sequence.duration;
                                }
                                else if (stream.Sequence.duration < dur)
                                {
                                    SplitSequence(leqSequences, leqSeqNums, i, seg);
                                    --i; // this sequence is now split so we need to test it again (in-case it has already been broken up).
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
            }


            if (peakSequences != null)
            {
                for (int i = 0; i < peakSequences.Count; i++)
                {
                    try
                    {
                        uint dur = 0;

                        for (int seg = 0; seg < peakSequences[i].Count; seg++)
                        {
                            using (PeakStream stream = RetryOpen<PeakStream>(peakSequences[i][seg]))
                            {
                                if (stream.Sequence.duration > dur)
                                {
                                    dur = stream.Sequence.duration;
                                }
                                else if (stream.Sequence.duration < dur)
                                {
                                    SplitSequence(peakSequences, peakSeqNums, i, seg);
                                    --i; // this sequence is now split so we need to test it again (in-case it has already been broken up).
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
            }

            if (octaveSequences != null)
            {
                for (int i = 0; i < octaveSequences.Count; i++)
                {
                    try
                    {
                        uint dur = 0;

                        for (int seg = 0; seg < octaveSequences[i].Count; seg++)
                        {
                            using (OctaveStream stream = RetryOpen<OctaveStream>(octaveSequences[i][seg]))
                            {
                                if (stream.Sequence.duration > dur)
                                {
                                    dur = stream.Sequence.duration;
                                }
                                else if (stream.Sequence.duration < dur)
                                {
                                    SplitSequence(octaveSequences, octaveSeqNums, i, seg);
                                    --i; // this sequence is now split so we need to test it again (in-case it has already been broken up).
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a calibration resource state to a short status word. The first two cases are
        /// integer constants cast to ResourceState, so they match codes that may have no named
        /// member. Any state not listed gives "Unknown".
        /// </summary>
        private string DecodeCalibrationStatus(ResourceState resourceState)
        {
            switch (resourceState)
            {
                case (ResourceState)RESOURCE_STATE_FAILED:
                case (ResourceState)RESOURCE_STATE_DISCONNECTED:
                case ResourceState.CalibrationFailed:
                    return "Error";

                case ResourceState.CalibrationDisabled:
                case ResourceState.CalibrationInProgress:
                    return "Skipped";

                case ResourceState.CalibrationFailedAndInLimits:
                    return "ErrorLimits";

                case ResourceState.CalibrationSuccess:
                    return "Success";

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Converts a linear gain to decibels, 20·log10(gain), rounded to three decimals. A gain of
        /// 2 gives 6.021 and a gain of 1 gives 0. A gain of 0 gives negative infinity, and a
        /// negative gain gives NaN.
        /// </summary>
        protected float GainToOffset(float gain)
        {
            return (float)Math.Round(Math.Log10(gain) * 20, 3);
        }

        /// <summary>
        /// Closes the open marker at end and appends it to markers, then clears the caller's
        /// reference. If a back-erase is pending, a BackErase marker covering the seconds before
        /// the marker is appended first. A null marker does nothing and leaves backErase set.
        /// </summary>
        private static void AddMarker(DateTime end, List<Marker> markers, int backEraseTime, ref Marker marker, ref bool backErase, DateTime measStart)
        {
            if (marker != null)
            {
                marker.End = end;

                if (backErase)
                {
                    // For example, a marker starting 30 s into the measurement with backEraseTime
                    // 10 erases back to 20 s. That point is raised to measStart if it would fall
                    // before the measurement.
                    DateTime backEraseEnd = marker.Start.AddSeconds(-backEraseTime);
                    if (backEraseEnd < measStart)
                    {
                        backEraseEnd = measStart;
                    }

                    if (markers.Count > 0)
                    {
                        Marker lastMarker = markers[markers.Count - 1];
                        // A back-erase never reaches back into a pause that was just recorded. If
                        // the previous marker is a pause ending at 25 s, the erase begins at 25 s
                        // instead of 20 s.
                        if (lastMarker.MarkerType == Marker.Type.Interaction && lastMarker.MarkerSubType == Marker.SubType.InteractionPause)
                        {
                            if (backEraseEnd < lastMarker.End)
                            {
                                backEraseEnd = lastMarker.End;
                            }
                        }
                    }

                    markers.Add(new Marker(backEraseEnd, marker.Start, "BackErase", Marker.Type.Interaction, Marker.SubType.BackErase));

                    backErase = false;
                }

                markers.Add(marker);
                marker = null;
            }
        }

        /// <summary>
        /// Copies a file with up to 12 attempts 5 s apart, roughly a minute in all, to ride out a
        /// device that drops off briefly. Other exception types, such as access errors, are not
        /// caught and propagate at once.
        /// </summary>
        protected static void RetryCopy(string source, string dest)
        {
            const int MAX_RETRY_ATTEMPTS       = 12;
            const int MILLISECOND_WAIT         = 5000;
            
            for (int i = 0; i < MAX_RETRY_ATTEMPTS; ++i)
            {
                try
                {
                    // The destination is overwritten if it already exists.
                    System.IO.File.Copy(source, dest, true);
                    return;
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (IOException ex)
                {
                    // FileNotFoundException and DirectoryNotFoundException derive from IOException
                    // and are caught above, so only the other I/O errors are logged.
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }

                // Disconnected Perhaps?
                Thread.Sleep(MILLISECOND_WAIT);
            }
            
            // After the last failed attempt and its wait, FileNotFoundException is thrown even if
            // the failures were other I/O errors.
            throw new FileNotFoundException(source);
        }

        /// <summary>
        /// Retry helper function.
        /// </summary>
        protected static T RetryOpen<T>(string fileName) where T : GFWaveStream, new()
        {
            // Opens a data file as a T with the same retry scheme as RetryCopy, 12 tries 5 s
            // apart. The returned stream belongs to the caller, which disposes it, as the using
            // blocks above do.
            const int MAX_NUMBER_OF_INTERVALS       = 12;
            const int MILLISECONDS_BETWEEN_POLLS    = 5000;
            
            for (int i = 0; i < MAX_NUMBER_OF_INTERVALS; ++i)
            {
                T newObject = new T();
                try
                {
                    // The file is opened read-only and allows other readers. SequentialScan hints
                    // that the data will be read front to back.
                    newObject.Open(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.SequentialScan));
                    return newObject;
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (IOException ex)
                {
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }

                // Each failed attempt waits before its unused object is disposed. Errors from
                // Dispose are ignored, so cleanup never ends the retries early.
                Thread.Sleep(MILLISECONDS_BETWEEN_POLLS);

                // Dispose of the object before the next loop through
                try
                {
                    newObject.Dispose();
                }
                catch (Exception)
                {}
            }

            throw new FileNotFoundException(fileName);
        }

        /// <summary>
        /// Ordinal, case-sensitive substring test: a path containing CachePath anywhere counts as
        /// cached.
        /// </summary>
        protected bool IsFileCached(string file)
        {
            return file.Contains((CachePath));
        }

        /// <summary>
        /// Packs raw little-endian float32 levels into two-byte values, so the output is half the
        /// input length. Each level is stored in hundredths. Without checkOverload it is shifted up
        /// by 50 first; with checkOverload a negative value is stored as its magnitude plus 256.
        /// </summary>
        private static byte[] OctaveTimeHistoryToBytes(List<byte> data, bool checkOverload)
        {
            byte[] results = new byte[data.Count / 2];

            byte[] floatBytes = new byte[4];
            // Each 4-byte float yields 2 output bytes at offset i/2, so input offset 8 writes
            // output bytes 4 and 5.
            for (int i = 0; i < data.Count; i += 4)
            {
                floatBytes[0] = data[i];
                floatBytes[1] = data[i + 1];
                floatBytes[2] = data[i + 2];
                floatBytes[3] = data[i + 3];

                float dataValue = BitConverter.ToSingle(floatBytes, 0);

                if (checkOverload)
                {
                    if (dataValue < 0)
                    {
                        // For example, -70 becomes 326 and is stored as 32600. Values below 256
                        // are plain levels, and anything at or above 256 carries the flag.
                        dataValue = (-dataValue) + 256;
                    }
                }
                else
                {
                    // For example, 60.5 becomes 110.5 and is stored as 11050. The shift lets
                    // levels down to -50 stay non-negative.
                    dataValue += 50;
                }

                // The scaled value fits a ushort only while it is below 65536, which means the
                // adjusted level must be below 655.36. The bytes follow BitConverter's machine
                // byte order.
                byte[] val = BitConverter.GetBytes((ushort)(dataValue * 100));

                results[i / 2] = val[0];
                results[i / 2 + 1] = val[1];
            }

            return results;
        }

        /// <summary>
        /// Same encoding as OctaveTimeHistoryToBytes, but for values already decoded to floats,
        /// giving two bytes per sample.
        /// </summary>
        private static byte[] TimeHistoryToBytes(List<float> data, bool checkOverload)
        {
            byte[] results = new byte[data.Count * 2];

            for (int i = 0; i < data.Count; i++)
            {
                float dataValue = data[i];
                // NaN samples, such as those erased by ErasePausedTH, are written as 0. Without
                // checkOverload that is stored as 5000.
                if (float.IsNaN(dataValue))
                {
                    dataValue = 0;
                }

                if (checkOverload)
                {
                    if (dataValue < 0)
                    {
                        dataValue = - dataValue + 256;
                    }
                }
                else
                {
                    dataValue += 50;
                }

                byte[] val = BitConverter.GetBytes((ushort)(dataValue * 100));

                results[i * 2] = val[0];
                results[i * 2 + 1] = val[1];
            }

            return results;
        }

        #endregion
    }
}
